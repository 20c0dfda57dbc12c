/*
 * Tracks whether a window holds the foreground, and requires two consecutive scans before it
 * declares a switch-out. It also paints the settings workspace's card panels, gear button and line
 * icons, and keeps the program's preferences in a registry store. The tracker is fed one Observe
 * call per scan and answers DebounceElapsed from the timestamp it recorded then. The icon painter
 * draws each key's strokes on a 32-by-32 grid scaled into the caller's bounds. In the store, all
 * registry access goes through one lock around a lazily opened key, and every write bumps a
 * generation counter that empties the in-memory bool cache; a reset can suspend writes before
 * clearing preferences.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PaviseApp {
/// <summary>
/// A return to the window is accepted on the first scan. Leaving it must be seen on
/// SwitchOutConfirmScans consecutive known scans before State changes. SwitchOuts counts confirmed
/// departures and Reset does not clear it.
/// </summary>
internal sealed class SessionForegroundTracker{
    /// <summary>
    /// With 2, one stray non-foreground scan is ignored, and the second consecutive one confirms
    /// the switch-out.
    /// </summary>
    internal const int SwitchOutConfirmScans = 2;

    /// <summary>
    /// Consecutive non-foreground scans since the window was last seen in front; zeroed whenever it
    /// is.
    /// </summary>
    private int misses;
    internal SessionForegroundState State { get; private set; }
    internal long SwitchedOutSinceTicks { get; private set; }
    internal int SwitchOuts { get; private set; }

    /// <summary>
    /// Returns true only when State changes. Scans with an unknown foreground are skipped entirely,
    /// so they neither confirm nor break a run of misses. Example: from Game, known misses at t1
    /// then t2 return false then true, and SwitchedOutSinceTicks becomes t2, not t1.
    /// </summary>
    internal bool Observe(bool gameForeground, bool foregroundKnown, long nowTicks){
        if(!foregroundKnown) return false;
        if(gameForeground){
            misses = 0;
            if(State == SessionForegroundState.Game) return false;
            State = SessionForegroundState.Game;
            SwitchedOutSinceTicks = 0;
            return true;
        }
        // Once switched out, further misses are not counted, so misses keeps its confirming value
        // until the window returns.
        if(State == SessionForegroundState.SwitchedOut) return false;
        misses++;
        if(misses < SwitchOutConfirmScans) return false;
        State = SessionForegroundState.SwitchedOut;
        SwitchedOutSinceTicks = nowTicks;
        SwitchOuts++;
        return true;
    }

    /// <summary>
    /// True when a confirmed switch-out has lasted at least debounceTicks. A zero timestamp, or a
    /// clock earlier than the recorded one, gives false. Example: since=1000, debounce=500:
    /// now=1400 gives false, now=1500 gives true.
    /// </summary>
    internal bool DebounceElapsed(long nowTicks, long debounceTicks){
        return State == SessionForegroundState.SwitchedOut
            && SwitchedOutSinceTicks > 0
            && nowTicks >= SwitchedOutSinceTicks
            && nowTicks - SwitchedOutSinceTicks >= debounceTicks;
    }

    /// <summary>
    /// Drops to Unknown. The next foreground scan then reports a change at once, while a miss still
    /// needs the full confirmation.
    /// </summary>
    internal void Reset(){
        misses = 0;
        State = SessionForegroundState.Unknown;
        SwitchedOutSinceTicks = 0;
    }
}

internal sealed class SettingsAppearanceEditorPanel : DBPanel{
    /// <summary>
    /// Set by layout code; empty bounds make the icon painter draw nothing.
    /// </summary>
    internal Rectangle BackgroundIconBounds, AccentIconBounds;
    internal SettingsAppearanceEditorPanel(){ Tag = "backdrop-card"; }
    protected override void OnPaintBackground(PaintEventArgs e){ DsPaint.CardBackground(e.Graphics, this, Theme.Card); }
    /// <summary>
    /// Icons are drawn after the base paint, so they sit on top of it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e){
        base.OnPaint(e);
        SettingsWorkspaceIcons.Draw(e.Graphics, BackgroundIconBounds, "appearance", Theme.Accent);
        SettingsWorkspaceIcons.Draw(e.Graphics, AccentIconBounds, "general", Theme.Accent);
    }
}

internal sealed class SettingsButton : PillButton{
    private readonly ToolTip tips = new ToolTip();
    /// <summary>
    /// The button text is empty: the gear painted in OnPaint is the visible label, and name and
    /// description serve accessibility and the tooltip.
    /// </summary>
    public SettingsButton(string name, string description) : base(""){
        AccessibleName = name;
        AccessibleDescription = description;
        tips.SetToolTip(this, description);
    }
    protected override void OnPaint(PaintEventArgs e){
        base.OnPaint(e);
        // Centres a square gear. Its colour blends from dim to foreground by the hover value, and
        // a disabled button uses the faint colour.
        int glyph = Theme.S(16);
        Glyphs.Draw(e.Graphics,"gear", new Rectangle((Width-glyph)/2,(Height-glyph)/2,glyph,glyph),
            Enabled ? Col.Lerp(Theme.Dim, Theme.Fg, hover.Value) : Theme.Faint);
    }
    protected override void Dispose(bool disposing){
        // The tooltip belongs to this button and is released with it.
        if(disposing){ tips.Dispose(); }
        base.Dispose(disposing);
    }
}

internal sealed class SettingsWorkspaceCategoryPanel : DBPanel{
    /// <summary>
    /// X of a vertical divider and its bottom end; the line is drawn only when both are positive.
    /// </summary>
    internal int DivisionX, DivisionBottom;
    internal SettingsWorkspaceCategoryPanel(){ Tag = "backdrop-card"; }
    protected override void OnPaintBackground(PaintEventArgs e){ DsPaint.CardBackground(e.Graphics, this, Theme.Card); }
    protected override void OnPaint(PaintEventArgs e){
        base.OnPaint(e);
        if(DivisionX <= 0 || DivisionBottom <= 0) return;
        // The divider is a 62% blend from the card colour toward the stroke colour, so it stays
        // faint on the card.
        using(Pen division = new Pen(Col.Lerp(Theme.Card, Theme.Stroke, 0.62f))) e.Graphics.DrawLine(division, DivisionX, Theme.S(8), DivisionX, DivisionBottom);
    }
}

internal static class SettingsWorkspaceIcons{
    /// <summary>
    /// Shapes are written in units of a 32-by-32 grid. The transform maps that grid onto bounds, so
    /// a 16x16 box halves every coordinate and the 1.8 pen width becomes 0.9 pixels. Keys without a
    /// case fall back to the gear glyph.
    /// </summary>
    internal static void Draw(Graphics graphics, Rectangle bounds, string key, Color ink){
        if(bounds.Width <= 0 || bounds.Height <= 0) return;
        // The caller's transform and smoothing mode are saved and restored in finally, so the
        // Graphics is left as it was even if a draw call throws.
        System.Drawing.Drawing2D.GraphicsState state = graphics.Save();
        try{
            graphics.TranslateTransform(bounds.Left, bounds.Top);
            graphics.ScaleTransform(bounds.Width / 32f, bounds.Height / 32f);
            graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using(Pen pen = new Pen(ink, 1.8f)){
                pen.EndCap = pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                pen.LineJoin = System.Drawing.Drawing2D.LineJoin.Round;
                switch(key){
                    case "startup":
                        graphics.DrawArc(pen, 5, 5, 22, 22, -56, 292);
                        graphics.DrawLine(pen, 16, 2, 16, 15);
                        break;
                    case "hide":
                        graphics.DrawLines(pen, new[]{ new PointF(5,20), new PointF(5,28), new PointF(27,28), new PointF(27,20) });
                        graphics.DrawLine(pen, 16, 3, 16, 21);
                        graphics.DrawLines(pen, new[]{ new PointF(10,15), new PointF(16,21), new PointF(22,15) });
                        break;
                    case "clock":
                        graphics.DrawEllipse(pen, 3, 3, 26, 26);
                        graphics.DrawLine(pen, 16, 8, 16, 16);
                        graphics.DrawLine(pen, 16, 16, 22, 20);
                        break;
                    case "language":
                        graphics.DrawEllipse(pen, 3, 3, 26, 26);
                        graphics.DrawEllipse(pen, 10, 3, 12, 26);
                        graphics.DrawLine(pen, 3, 16, 29, 16);
                        graphics.DrawArc(pen, 4, 7, 24, 8, 0, 180);
                        graphics.DrawArc(pen, 4, 17, 24, 8, 180, 180);
                        break;
                    case "memory":
                        graphics.DrawRectangle(pen, 6, 8, 20, 16);
                        // Draws pins at x = 9, 14 and 19 above and below the body.
                        for(int x = 9; x <= 23; x += 5){ graphics.DrawLine(pen, x, 4, x, 8); graphics.DrawLine(pen, x, 24, x, 28); }
                        graphics.DrawLine(pen, 3, 12, 6, 12); graphics.DrawLine(pen, 3, 20, 6, 20);
                        graphics.DrawLine(pen, 26, 12, 29, 12); graphics.DrawLine(pen, 26, 20, 29, 20);
                        break;
                    case "maintenance":
                    // Both keys share the same drawing.
                    case "repair":
                        graphics.DrawLines(pen, new[]{ new PointF(23,3), new PointF(18,8), new PointF(23,13), new PointF(29,7) });
                        graphics.DrawArc(pen, 16, 2, 14, 14, 28, 257);
                        graphics.DrawLine(pen, 18, 14, 5, 27);
                        graphics.DrawLine(pen, 21, 17, 8, 30);
                        graphics.DrawLine(pen, 5, 27, 8, 30);
                        break;
                    case "appearance":
                        graphics.DrawRectangle(pen, 3, 4, 26, 24);
                        graphics.DrawLine(pen, 3, 10, 29, 10);
                        graphics.DrawLine(pen, 7, 7, 9, 7);
                        break;
                    case "monitoring":
                        graphics.DrawLines(pen, new[]{ new PointF(4,3), new PointF(4,28), new PointF(29,28) });
                        graphics.DrawLine(pen, 10, 22, 10, 13);
                        graphics.DrawLine(pen, 17, 22, 17, 6);
                        graphics.DrawLine(pen, 24, 22, 24, 16);
                        break;
                    case "handheld":
                        graphics.DrawRectangle(pen, 3, 8, 26, 17);
                        graphics.DrawRectangle(pen, 10, 11, 12, 11);
                        graphics.DrawLine(pen, 6, 13, 6, 19); graphics.DrawLine(pen, 4, 16, 8, 16);
                        graphics.DrawEllipse(pen, 25, 13, 1, 1); graphics.DrawEllipse(pen, 25, 19, 1, 1);
                        break;
                    case "reset":
                        graphics.DrawArc(pen, 4, 4, 24, 24, 32, 294);
                        graphics.DrawLines(pen, new[]{ new PointF(28,4), new PointF(28,12), new PointF(20,12) });
                        break;
                    case "uninstall":
                        graphics.DrawRectangle(pen, 7, 9, 18, 20);
                        graphics.DrawLine(pen, 4, 9, 28, 9);
                        graphics.DrawLine(pen, 12, 4, 20, 4);
                        graphics.DrawLine(pen, 13, 14, 13, 24);
                        graphics.DrawLine(pen, 19, 14, 19, 24);
                        break;
                    case "shader":
                        graphics.DrawLines(pen, new[]{ new PointF(16,2), new PointF(29,10), new PointF(29,23), new PointF(16,31), new PointF(3,23), new PointF(3,10), new PointF(16,2) });
                        graphics.DrawLine(pen, 3, 10, 16, 18); graphics.DrawLine(pen, 29, 10, 16, 18); graphics.DrawLine(pen, 16, 18, 16, 31);
                        break;
                    case "logs":
                        graphics.DrawLines(pen, new[]{ new PointF(6,2), new PointF(22,2), new PointF(28,8), new PointF(28,30), new PointF(6,30), new PointF(6,2) });
                        graphics.DrawLine(pen, 11, 12, 23, 12); graphics.DrawLine(pen, 11, 18, 23, 18); graphics.DrawLine(pen, 11, 24, 20, 24);
                        break;
                    default:
                        // Drawn inside the already scaled grid, so the 30-unit square nearly fills
                        // the bounds.
                        Glyphs.Draw(graphics, "gear", new Rectangle(1, 1, 30, 30), ink);
                        break;
                }
            }
        } finally {
            graphics.Restore(state);
        }
    }
}

/// <summary>
/// The program's persistent key/value store: one value per name under HKCU\Software\PaviseAuto.
/// Text is stored as REG_SZ and Save(bool) stores a typed REG_DWORD 0/1. A missing value and an
/// empty text both read as absent. Durable writes are flushed before they return.
/// </summary>
internal static class Settings {
    /// <summary>
    /// Relative to HKEY_CURRENT_USER, as opened by Root.
    /// </summary>
    private const string KeyPath = @"Software\PaviseAuto";
    /// <summary>
    /// gate serialises every use of the shared RegistryKey, including its lazy creation. cacheGate
    /// guards only the bool cache and its generation, so a cache lookup never waits on a registry
    /// call.
    /// </summary>
    private static readonly object gate = new object();
    private static readonly object cacheGate = new object();
    /// <summary>
    /// Slots are the fallback digit followed by the value name, so one name loaded with different
    /// fallbacks gets separate entries.
    /// </summary>
    private static readonly Dictionary<string, bool> cache = new Dictionary<string, bool>(StringComparer.Ordinal);
    private static RegistryKey root;
    /// <summary>
    /// cacheGeneration starts at -1, so the first LoadCached call sees generation 0, clears the
    /// cache and claims it.
    /// </summary>
    private static int generation, cacheGeneration = -1;
    /// <summary>
    /// Volatile, so a suspension set on one thread is seen by writers on other threads without
    /// taking gate.
    /// </summary>
    private static volatile bool suspended;

    /// <summary>
    /// Advances on every write or removal made by this process, so callers can drop cached
    /// values.
    /// </summary>
    internal static int MutationGeneration { get { return Volatile.Read(ref generation); } }

    /// <summary>
    /// Caller holds gate. The key is opened once and kept for the life of the process.
    /// </summary>
    private static RegistryKey Root() {
        // CreateSubKey opens the key or creates it if absent. A null result becomes an
        // IOException, which TryRead and Write catch as a failure. root then stays null, so the
        // next call tries again.
        if (root == null) {
            root = Registry.CurrentUser.CreateSubKey(KeyPath);
            if (root == null) throw new IOException(Lang.T("t.settings.1"));
        }
        return root;
    }

    /// <summary>
    /// False only when the store cannot be read; a missing value gives true with null.
    /// </summary>
    private static bool TryRead(string key, out object value) {
        value = null;
        // Any exception, including failure to open the key, is reported as an unreadable store
        // rather than thrown.
        try { lock (gate) value = Root().GetValue(key); return true; }
        catch (Exception) { return false; }
    }

    private static string Text(object value) {
        if (value == null) return "";
        string text = value as string;
        // Non-string values such as a DWORD become invariant-culture text, so a stored 1 reads as
        // "1".
        return text ?? Convert.ToString(value, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// A typed DWORD, or text "1"/"0"/"true"/"false" in any case. Anything else is not a bool.
    /// </summary>
    private static bool TryBool(object value, out bool result) {
        result = false;
        // A REG_DWORD comes back from GetValue as an int; any non-zero value is true.
        if (value is int) { result = (int)value != 0; return true; }
        string text = value as string;
        if (text == "1" || "true".Equals(text, StringComparison.OrdinalIgnoreCase)) { result = true; return true; }
        // result stays false here, so "0" and "false" report a valid false. Other text, null and
        // other types report not-a-bool.
        return text == "0" || "false".Equals(text, StringComparison.OrdinalIgnoreCase);
    }

    internal static bool TryLoadStr(string key, out string value) {
        object raw;
        bool read = TryRead(key, out raw);
        // On a failed read value is empty text, the same as for a missing value, so only the
        // return value tells the two apart.
        value = read ? Text(raw) : "";
        return read;
    }

    internal static string LoadStr(string key, string fallback) {
        string value;
        // Empty text counts as absent, so "" stored under a key also yields fallback.
        return TryLoadStr(key, out value) && value.Length > 0 ? value : fallback;
    }

    internal static bool Load(string key, bool fallback) {
        bool value;
        // The read result is ignored: an unreadable store and a non-bool value both give fallback.
        TryLoadBool(key, fallback, out value);
        return value;
    }

    /// <summary>
    /// Returns false when the store cannot be read. Otherwise value is the stored bool, or
    /// fallback when none is stored.
    /// </summary>
    internal static bool TryLoadBool(string key, bool fallback, out bool value) {
        object raw;
        value = fallback;
        if (!TryRead(key, out raw)) return false;
        bool stored;
        // A stored value that is not a bool, such as text "yes", keeps fallback but still returns
        // true.
        if (TryBool(raw, out stored)) value = stored;
        return true;
    }

    /// <summary>
    /// True only when a bool is stored under the key.
    /// </summary>
    internal static bool TryLoadStoredBool(string key, out bool value) {
        object raw;
        value = false;
        // Unlike TryLoadBool, this tells a stored false from nothing stored. Missing, non-bool and
        // unreadable values all return false.
        return TryRead(key, out raw) && TryBool(raw, out value);
    }

    /// <summary>
    /// Load, answered from memory until this process next writes the store.
    /// </summary>
    internal static bool LoadCached(string key, bool fallback) {
        // Example: key "X" with fallback true uses slot "1X".
        string slot = (fallback ? "1" : "0") + key;
        int now = MutationGeneration;
        bool value;
        lock (cacheGate) {
            // Any write since the last fill clears every entry before use.
            if (cacheGeneration != now) { cache.Clear(); cacheGeneration = now; }
            if (cache.TryGetValue(slot, out value)) return value;
        }
        // The registry read runs outside cacheGate, so other threads' lookups are not held up by
        // it.
        value = Load(key, fallback);
        // Kept only if the generation did not move during the read, so a value read across a write
        // is not cached under the older generation.
        lock (cacheGate) if (cacheGeneration == now && MutationGeneration == now) cache[slot] = value;
        return value;
    }

    /// <summary>
    /// Returns matching names in ordinal order, and a null prefix matches every name. On failure
    /// names is an empty array and the result is false.
    /// </summary>
    internal static bool TryLoadStoredNames(string prefix, out string[] names) {
        names = new string[0];
        try {
            string[] all;
            lock (gate) all = Root().GetValueNames();
            var matched = new List<string>();
            foreach (string name in all)
                if (name.StartsWith(prefix ?? "", StringComparison.Ordinal)) matched.Add(name);
            matched.Sort(StringComparer.Ordinal);
            names = matched.ToArray();
            return true;
        } catch (Exception) { return false; }
    }

    /// <summary>
    /// A null value removes the key; a value that is already missing counts as removed.
    /// </summary>
    private static bool Write(string key, object value, RegistryValueKind kind, bool durable) {
        // Once suspended, or for a null key, nothing is written and false is returned without
        // logging.
        if (suspended || key == null) return false;
        try {
            lock (gate) {
                RegistryKey store = Root();
                // With false, DeleteValue does not throw when the value is absent.
                if (value == null) store.DeleteValue(key, false);
                else store.SetValue(key, value, kind);
                // Flush commits the key to disk before returning; non-durable writes leave that to
                // the system.
                if (durable) store.Flush();
                // Incremented inside gate only after the change succeeded; this is what
                // invalidates LoadCached entries.
                Interlocked.Increment(ref generation);
            }
            return true;
        } catch (Exception ex) {
            // Only the key and the exception type are logged, never the value.
            Logger.Warn(Lang.T("log.settings.2") + key + " " + ex.GetType().Name);
            return false;
        }
    }

    internal static bool SaveStr(string key, string value) {
        // A null value is stored as empty text, which reads back as absent; the value itself is
        // not removed.
        return Write(key, value ?? "", RegistryValueKind.String, false);
    }

    /// <summary>
    /// Flushed to disk and read back; true only when the stored text equals value.
    /// </summary>
    internal static bool SaveStrDurable(string key, string value) {
        string stored;
        // Compares against the same null-mapped text. If the store cannot be read back after a
        // successful write, the result is still false.
        return Write(key, value ?? "", RegistryValueKind.String, true) && TryLoadStr(key, out stored) && stored == (value ?? "");
    }

    internal static bool Save(string key, bool value) {
        // Stored as DWORD 1 or 0, which TryBool reads back as true or false.
        return Write(key, value ? 1 : 0, RegistryValueKind.DWord, false);
    }

    internal static bool SaveDurable(string key, bool value) {
        bool stored;
        // Read back with TryLoadStoredBool, so this fails unless a bool equal to value is found.
        return Write(key, value ? 1 : 0, RegistryValueKind.DWord, true) && TryLoadStoredBool(key, out stored) && stored == value;
    }

    /// <summary>
    /// FrameCoordinationTrace.IdentityTraceKey, where the trace reads the receipt back.
    /// </summary>
    internal static bool SaveGpuIdentityReceipt(string value) {
        return SaveStrDurable("MonitoringGpuIdentityTraceV1", value);
    }

    /// <summary>
    /// FrameCoordinationTrace.PresentProbeReceiptKey, where the trace reads the receipt back.
    /// </summary>
    internal static bool SavePresentProbeReceipt(string value) {
        return SaveStrDurable("PresentProbeTraceV1", value);
    }

    internal static void Remove(string key) {
        // The removal is not flushed and its result is discarded.
        TryRemove(key, false);
    }

    internal static bool TryRemove(string key, bool durable) {
        // A null value takes Write's delete path, so suspension and the generation bump apply to
        // removals too.
        return Write(key, null, RegistryValueKind.Unknown, durable);
    }

    /// <summary>
    /// From here on every write and removal is refused, so stopping work cannot write back the
    /// preferences a data reset is clearing. Reads still work.
    /// </summary>
    internal static void SuspendWritesForReset() {
        // Nothing in this class clears the flag, so suspension lasts for the rest of the process.
        suspended = true;
    }

    /// <summary>
    /// Deletes every value whose name isUserPreference accepts and flushes. Returns false with
    /// the first failure in error when any value could not be removed.
    /// </summary>
    internal static bool ClearUserPreferencesForReset(Func<string, bool> isUserPreference, out int removed, out string error) {
        removed = 0; error = null;
        int failed = 0;
        try {
            string[] names;
            lock (gate) names = Root().GetValueNames();
            foreach (string name in names) {
                // Names the predicate rejects are left untouched.
                if (!isUserPreference(name)) continue;
                // Each deletion takes gate on its own, so other threads can use the store between
                // deletions. A failure on one name does not stop the rest, and only the first
                // failure is kept in error.
                try { lock (gate) Root().DeleteValue(name, false); removed++; }
                catch (Exception ex) { if (failed++ == 0) error = name + " (" + ex.GetType().Name + ")"; }
            }
            // One flush covers all the deletions.
            lock (gate) Root().Flush();
        } catch (Exception ex) {
            // A failure while listing names or flushing also counts; if a per-name failure came
            // first, error keeps that earlier message.
            if (failed++ == 0) error = ex.GetType().Name;
        }
        // Advances even on failure or when nothing matched, so cached bools are reloaded
        // afterwards. This path deletes without Write, so it still works after writes are
        // suspended.
        Interlocked.Increment(ref generation);
        return failed == 0;
    }
}
}
