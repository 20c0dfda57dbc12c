using System;
using System.Collections.Generic;
using System.Globalization;

namespace PaviseApp
{
    /// <summary>
    /// Recovery across the whole record history for the Win32PrioritySeparation value.
    /// Records are read in order and interpreted relative to the current value:
    ///  * a record whose applied value equals its original value and the current value is
    ///    a base: it is retired;
    ///  * a record whose applied value equals the current value is restored to its
    ///    original value and retired;
    ///  * when no record names the current value, the value was changed by hand since:
    ///    the records are retired without writing.
    /// </summary>
    internal static class QuantumRecovery
    {
        /// <summary>
        /// Settings keys for the two legacy pre-value records; clearing the repair slot also resets
        /// RepairedFlag and removes RetiredModeKey.
        /// </summary>
        internal const string RepairSlot = "PrevPrioritySep";
        internal const string BoostSlot = "PrevWin32PriSep";
        internal const string RepairedFlag = "PrioritySepRepaired";
        internal const string RetiredModeKey = "QuantumMode";
        internal static readonly string Target =
            PerformanceActionBackend.RegistryTarget(
                @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation");

        /// <summary>Unit-separator joins a two-generation legacy record.</summary>
        private const char AppliedSeparator = '\u001F';

        /// <summary>Why the most recent operation failed.</summary>
        [ThreadStatic]
        private static string lastFailure;

        /// <summary>Whether that operation actually wrote the machine value.</summary>
        [ThreadStatic]
        private static bool lastWrote;

        internal static string LastFailure { get { return lastFailure; } }
        internal static bool LastWrote { get { return lastWrote; } }

        internal static bool HasLegacyRecords
        {
            // Stored throws on an unreadable slot, so this property can throw rather than return
            // false.
            get { return Stored(RepairSlot).Length > 0 || Stored(BoostSlot).Length > 0; }
        }

        // The last successfully read value is kept when a read fails.
        private static volatile bool lastLegacyDisplay;

        internal static bool LegacyRecordsForDisplay
        {
            get
            {
                // A failed read leaves the previous answer in place, so the display never flips on
                // a transient error.
                try { lastLegacyDisplay = HasLegacyRecords; } catch { /* keep */ }
                return lastLegacyDisplay;
            }
        }

        internal static bool HasRecords()
        {
            // Legacy slots are checked first; an unreadable slot throws out of this method.
            if (HasLegacyRecords) return true;
            foreach (PerformanceActionStore.Receipt receipt in PerformanceActionStore.All())
            {
                if (receipt.Id == "EnvQuantumProfileV1") return true;
            }
            return false;
        }

        /// <summary>True when the receipt is the quantum profile record itself.</summary>
        internal static bool Chained(PerformanceActionStore.Receipt receipt)
        {
            return receipt != null && receipt.Id == "EnvQuantumProfileV1" && Canonical(receipt);
        }

        /// <summary>Unwind everything.</summary>
        internal static bool RestoreAll()
        {
            return Unwind(null);
        }

        /// <summary>
        /// Unwind down to and including the given record.
        /// </summary>
        internal static bool RestoreThrough(PerformanceActionStore.Receipt receipt)
        {
            return Unwind(receipt);
        }

        private static bool Unwind(PerformanceActionStore.Receipt through)
        {
            lock (gate)
            {
                // The whole unwind is one critical section: no caller can observe or
                // retire another's half-finished layer. Claim the shared token first.
                QuantumLiveUpdate.Begin();
                // UnwindCore takes the same gate again; lock is reentrant on the owning thread, so
                // this does not deadlock.
                bool ok = UnwindCore(through);
                // State is updated only when the machine value was written, not when records were
                // merely retired.
                if (ok && lastWrote)
                {
                    PerformanceTuning.SetState("EnvQuantumProfileV1",
                        QuantumLiveUpdate.Complete(false, "restored"));
                }
                return ok;
            }
        }

        private static bool UnwindCore(PerformanceActionStore.Receipt through)
        {
          lock (gate)
          {
            // Both results are per thread and reset here, so LastFailure and LastWrote describe
            // only this call.
            lastFailure = null;
            lastWrote = false;
            List<Layer> layers = new List<Layer>();
            bool ok = true;
            // With no boundary everything is in scope; otherwise the unwind proceeds only once a
            // canonical record matching the boundary is found.
            bool hasThrough = through == null;
            try
            {
                foreach (PerformanceActionStore.Receipt r in PerformanceActionStore.All())
                {
                    if (r.Id != "EnvQuantumProfileV1") continue;
                    // SameSlot matches on id and target only, so the packed comparison below is
                    // what detects a replaced record.
                    bool same = through != null && SameSlot(r, through);
                    // The boundary is the caller's position in the history; a record
                    // that is not byte-for-byte that receipt was replaced underneath it.
                    if (same && PerformanceActionStore.Pack(r) != PerformanceActionStore.Pack(through))
                        return Fail("Time-slice recovery record changed; newer record retained");
                    if (!Canonical(r))
                    {
                        // A receipt for another target cannot be layered; it is
                        // restored directly when it lies within the unwind.
                        if ((through == null || same) && !RestoreProfile(r))
                            ok = false;
                        continue;
                    }
                    // Values are compared in normalized form; an unrecognized format stops the
                    // whole recovery rather than guessing.
                    string original = Normalize(r.Original);
                    string applied = Normalize(r.Expected);
                    if (original == null || applied == null)
                        return Fail("Time-slice profile record has an unknown value; records retained");
                    layers.Add(new Layer { Receipt = r, Original = original, Applied = applied });
                    if (same) hasThrough = true;
                }

                // Legacy pre-value segments.
                foreach (string slot in new[] { RepairSlot, BoostSlot })
                {
                    string stored = Stored(slot);
                    if (stored.Length == 0) continue;
                    Layer layer = LegacyLayer(slot, stored);
                    if (layer == null)
                        return Fail("Legacy time-slice record is unreadable; records retained");
                    layers.Add(layer);
                }
            }
            catch (Exception ex)
            {
                return Fail("Time-slice recovery records could not be read | " + ex.Message);
            }

            // An empty history, or a boundary that is no longer present, is success without
            // touching the live value.
            if (layers.Count == 0 || !hasThrough)
                return ok;

            string current;
            if (!ReadCurrent(out current))
                return Fail("Current time-slice value could not be read; records retained");

            // Each pass either retires a layer or, when no record names the current
            // value, hands the machine value back. It therefore terminates.
            while (layers.Count > 0)
            {
                Layer baseLayer = null;
                foreach (Layer layer in layers)
                {
                    // A record that changed nothing and matches the live value needs no write; it
                    // is only retired.
                    if (layer.Applied != null && layer.Applied == layer.Original && layer.Applied == current)
                    { baseLayer = layer; break; }
                }
                if (baseLayer != null)
                {
                    if (!Release(baseLayer)) return false;
                    layers.Remove(baseLayer);
                    // Stops as soon as the boundary record itself has been retired.
                    if (IsThrough(baseLayer, through)) return ok;
                    continue;
                }

                Layer unwindable = null;
                int claims = 0;
                foreach (Layer layer in layers)
                {
                    if (layer.Applied != null && layer.Applied == current) { unwindable = layer; claims++; }
                }
                // Two records claiming the current value leave no way to tell which one wrote it.
                if (claims > 1)
                    return Fail("Several time-slice records claim the current value; records retained");
                if (unwindable == null)
                {
                    // Iterates a copy because matching layers are removed inside the loop.
                    foreach (Layer layer in new List<Layer>(layers))
                    {
                        if (layer.Applied == null && layer.Original == current)
                        {
                            // No applied value is recorded; sitting on the current
                            // value is the proof that nothing is left to restore.
                            if (!ClearLegacy(layer)) return false;
                            layers.Remove(layer);
                            continue;
                        }
                    }
                    // Any single-generation legacy record still left cannot be matched to the live
                    // value, so nothing is retired.
                    foreach (Layer layer in layers)
                    {
                        if (layer.Applied == null)
                            return Fail("Legacy time-slice record has no recorded value to compare; records retained");
                    }
                    // None of them names the current value: the value was changed by
                    // hand since these records were written.
                    foreach (Layer layer in new List<Layer>(layers))
                    {
                        // With a boundary, only the matching receipt is released; legacy layers
                        // never match a boundary and stay.
                        if (through == null || IsThrough(layer, through))
                        {
                            if (!Release(layer)) return false;
                            layers.Remove(layer);
                        }
                    }
                    return ok;
                }

                // After a restore the live value is the restored original; it is re-read so the
                // next layer is matched against it.
                if (!RestoreLayer(unwindable, current)) return false;
                layers.Remove(unwindable);
                if (IsThrough(unwindable, through)) return ok;
                // Skips a needless read when nothing is left to match.
                if (layers.Count == 0) return ok;
                if (!ReadCurrent(out current))
                    return Fail("Current time-slice value could not be read; records retained");
            }
            return ok;
          }
        }

        /// <summary>Restore a layer's original and retire its record.</summary>
        private static bool RestoreLayer(Layer layer, string current)
        {
            if (layer.Receipt != null)
            {
                if (!RestoreProfile(layer.Receipt)) return false;
                return true;
            }
            // When the live value already equals the original, no write is made and only the
            // record is cleared.
            if (current != layer.Original)
            {
                string live;
                // The live value and the slot are re-checked just before writing, so a change
                // since the first read aborts the restore.
                if (!ReadCurrent(out live) || live != current)
                    return Fail("Time-slice value changed before restore; records retained");
                try
                {
                    if (Stored(layer.Slot) != layer.Stored)
                        return Fail("Legacy time-slice record changed before restore; record retained");
                }
                catch (Exception ex)
                {
                    return Fail("Legacy time-slice record could not be re-read | " + ex.Message);
                }
                // Set before the write, so a write that throws or only partly succeeds still
                // reports that a write was attempted.
                lastWrote = true;
                bool writeOk;
                try { writeOk = PerformanceActionBackend.Write("EnvQuantumProfileV1", Target, layer.Original); }
                catch { writeOk = false; }
                string after;
                // The write is trusted only when a read-back yields the original.
                if (!writeOk || !ReadCurrent(out after) || after != layer.Original)
                    return Fail("Legacy time-slice value could not be restored; record retained");
            }
            return ClearLegacy(layer);
        }

        private static bool Release(Layer layer)
        {
            if (layer.Receipt == null) return ClearLegacy(layer);
            return RestoreProfile(layer.Receipt);
        }

        private static bool RestoreProfile(PerformanceActionStore.Receipt r)
        {
            try
            {
                if (!PerformanceActionStore.Restore(r,
                        () => PerformanceActionBackend.Read(r.Id, r.Target),
                        value => { lastWrote = true; return PerformanceActionBackend.Write(r.Id, r.Target, value); },
                        value => value == r.Expected))
                    return Fail("Time-slice profile restore incomplete; record retained");
            }
            catch (Exception ex)
            {
                return Fail("Time-slice profile restore failed | " + ex.Message);
            }
            return true;
        }

        /// <summary>Clear one legacy slot, refusing if it changed since it was read.</summary>
        private static bool ClearLegacy(Layer layer)
        {
            try
            {
                string current = Stored(layer.Slot);
                // An already-empty slot counts as cleared, so clearing twice succeeds.
                if (current.Length == 0) return true;
                if (current != layer.Stored)
                    return Fail("Legacy time-slice record changed during recovery; record retained");
                // Read back after saving; a save that reports success but leaves data behind still
                // fails.
                if (!Settings.SaveStr(layer.Slot, "") || Stored(layer.Slot).Length != 0)
                    return Fail("Legacy time-slice record could not be cleared");
            }
            catch (Exception ex)
            {
                return Fail("Legacy time-slice record could not be cleared | " + ex.Message);
            }
            if (layer.Slot == RepairSlot)
            {
                Settings.Save(RepairedFlag, false);
                Settings.Remove(RetiredModeKey);
            }
            return true;
        }

        private static bool ReadCurrent(out string value)
        {
            // A read that throws and a value in an unknown format both yield false.
            try { value = Normalize(PerformanceActionBackend.Read("EnvQuantumProfileV1", Target)); }
            catch { value = null; }
            return value != null;
        }

        /// <summary>Canonical form of a stored time-slice value, or null if it is not one.</summary>
        internal static string Normalize(string value)
        {
            // The absent marker passes through unchanged.
            if (value == "absent") return value;
            int number;
            // Ordinal prefix, invariant digits: "d:007" and "d: +7" both become "d:7"; "D:7" and
            // "x:7" yield null.
            if (value == null || !value.StartsWith("d:", StringComparison.Ordinal)
                || !int.TryParse(value.Substring(2), NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return null;
            return "d:" + number.ToString(CultureInfo.InvariantCulture);
        }

        private static Layer LegacyLayer(string slot, string stored)
        {
            // The last separator splits original from applied; without one, Applied stays null.
            int separator = stored.LastIndexOf(AppliedSeparator);
            string original = LegacyValue(separator < 0 ? stored : stored.Substring(0, separator));
            if (original == null) return null;
            string applied = null;
            if (separator >= 0)
            {
                applied = LegacyValue(stored.Substring(separator + 1));
                if (applied == null) return null;
            }
            return new Layer { Slot = slot, Stored = stored, Original = original, Applied = applied };
        }

        /// <summary>Legacy quoting: "=x" is a readable Long seed, "x" a raw one.</summary>
        private static string LegacyValue(string repr)
        {
            // The legacy absent marker maps to the canonical "absent".
            if (repr == "__pavise_absent__") return "absent";
            if (string.IsNullOrEmpty(repr)) return null;
            long number;
            // "=2" and "2" both yield "d:2"; the int cast keeps the low 32 bits when unchecked, so
            // 4294967298 also yields "d:2".
            if (!long.TryParse(repr[0] == '=' ? repr.Substring(1) : repr,
                    NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return null;
            return "d:" + ((int)number).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>"" when never written. Throws when the record cannot be read.</summary>
        private static string Stored(string slot)
        {
            string value;
            // A failed load throws so callers retain records; a null value reads as never written.
            if (!Settings.TryLoadStr(slot, out value))
                throw new InvalidOperationException("Unreadable legacy time-slice record");
            return value ?? "";
        }

        private static bool Canonical(PerformanceActionStore.Receipt receipt)
        {
            // Targets compare case-insensitively, as registry paths do.
            return string.Equals(receipt.Target, Target, StringComparison.OrdinalIgnoreCase);
        }

        private static bool SameSlot(PerformanceActionStore.Receipt a, PerformanceActionStore.Receipt b)
        {
            return a.Id == b.Id && string.Equals(a.Target, b.Target, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsThrough(Layer layer, PerformanceActionStore.Receipt through)
        {
            return through != null && layer.Receipt != null && SameSlot(layer.Receipt, through);
        }

        private static readonly object gate = new object();

        /// <summary>
        /// Either Receipt is set, or Slot and Stored are; Applied is null only for a
        /// single-generation legacy record.
        /// </summary>
        private sealed class Layer
        {
            internal string Slot;
            internal string Stored;
            internal string Original;
            internal string Applied;
            internal PerformanceActionStore.Receipt Receipt;
        }

        /// <summary>
        /// Always returns false so callers can write "return Fail(...)"; the reason is kept for
        /// this thread only.
        /// </summary>
        private static bool Fail(string reason)
        {
            lastFailure = reason;
            Logger.Warn("时间片恢复 | " + reason);
            return false;
        }
    }
}
