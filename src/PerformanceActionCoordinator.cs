/*
 * Runs automatic performance actions on one thread-pool worker at a time. Queue stores the newest
 * Request and starts Run when idle. Run keeps calling Process until the request it just handled is
 * still the latest, then sets drained. Process sends every Record call into a per-action batch and
 * lets ProcessCore restore visual-effect and retired receipts, then apply the selected per-game
 * actions through Try and Resolve. It then publishes one merged state per action and, for requests
 * with guard or match off, saves the restore outcome that WaitForSessionRestore reports. Published
 * states are kept under gate; the attempt and batch tables are used without the lock, by the
 * worker and by Close once the worker has drained.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace PaviseApp
{
    internal sealed class PerformanceActionCoordinator
    {
        /// <summary>
        /// Inputs of one Queue call. Games is empty when Match is set and is otherwise a sorted
        /// copy. Signature includes the recovery cycle serial and the action selection, so a change
        /// in either makes a new request.
        /// </summary>
        private sealed class Request
        {
            internal bool Guard;
            internal bool Match;
            internal bool VisualMatch;
            internal bool RequireExistingGames;
            internal string[] Games;
            internal string Signature;
            internal long SessionSerial;
        }
        /// <summary>
        /// Retry record for one resolve, apply or restore key. Next is the UTC tick at which the
        /// key is due again. State starts as "" and becomes "resolved", "stopped", "failed",
        /// "unsupported" or the success value passed to Try. A fresh record is due at once because
        /// Next starts at 0.
        /// </summary>
        private sealed class Attempt
        {
            internal long Next;
            internal int Failures;
            /// <summary>
            /// Phase observers captured when a restore reported exhaustion (a trace Next of
            /// long.MaxValue); ReportRestoreSchedule passes them to RecoveryAttemptTrace.Exhausted
            /// on later deferred passes.
            /// </summary>
            internal Func<bool>[] RecoveryObservers;
            internal string Resolved;
            internal string Target;
            internal string Detail;
            internal string State = "";
        }
        /// <summary>
        /// Trace snapshot from the last pass with guard or match off, written and read with
        /// Volatile so WaitForSessionRestore on another thread sees a complete object.
        /// </summary>
        private sealed class RestoreSchedule { internal bool Reported; internal long Due; internal Func<bool>[] Observers; }
        private readonly object gate = new object();
        /// <summary>
        /// Set whenever no worker is running. Queue resets it before starting Run and Run sets it
        /// on exit, so DrainForNvHandoff and Close can wait on it.
        /// </summary>
        private readonly ManualResetEvent drained = new ManualResetEvent(true);
        /// <summary>
        /// Reset by every accepted Queue call and set only at the end of a pass whose request has
        /// guard or match off, so WaitForSessionRestore blocks until such a pass has finished.
        /// </summary>
        private readonly ManualResetEvent sessionRestored = new ManualResetEvent(true);
        private volatile bool sessionRestoreOk = true;
        private RestoreSchedule sessionRestoreSchedule;
        /// <summary>
        /// Last value and normalized detail published per action id, guarded by gate; Publish
        /// compares against them to skip repeated log lines.
        /// </summary>
        private readonly Dictionary<string, string> states = new Dictionary<string, string>();
        private readonly Dictionary<string, string> publishedDetails = new Dictionary<string, string>();
        /// <summary>
        /// Apply and resolve attempts keyed by serial, id, then "apply:target" plus wanted or
        /// "resolve:target", joined by newlines. The leading recovery cycle serial gives every new
        /// cycle fresh attempts.
        /// </summary>
        private readonly Dictionary<string, Attempt> attempts = new Dictionary<string, Attempt>();
        /// <summary>
        /// Restore backoff per receipt, keyed by serial, store slot, original and expected value,
        /// so a receipt with different recorded values gets its own schedule.
        /// </summary>
        private readonly Dictionary<string, Attempt> restoreAttempts = new Dictionary<string, Attempt>();
        /// <summary>
        /// Last failure detail per restore key, replayed as the restore-failed detail while that
        /// receipt is still inside its backoff.
        /// </summary>
        private readonly Dictionary<string, string> restoreDetails = new Dictionary<string, string>();
        /// <summary>
        /// Merged state and distinct details per action, collected while collectingBatch is true
        /// and published together by PublishBatch.
        /// </summary>
        private readonly Dictionary<string, string> batchStates = new Dictionary<string, string>();
        private readonly Dictionary<string, List<string>> batchDetails = new Dictionary<string, List<string>>();
        private bool collectingBatch;
        /// <summary>
        /// Newest request. Current compares by reference, so any later Queue call supersedes work
        /// on an older request.
        /// </summary>
        private Request latest;
        private bool running;
        private bool closing;
        /// <summary>
        /// Values from the previous pass, used by ProcessCore to detect guard turning on or off and
        /// DefenderRunning turning true.
        /// </summary>
        private bool guardWasOn;
        private bool visualWasOn;
        private bool defenderWasRunning;
        /// <summary>
        /// Until this tick, a Queue call with the same signature as latest is ignored; after it,
        /// the same request is accepted again, so it gets rechecked about once a minute.
        /// </summary>
        private long nextCheck;

        /// <summary>
        /// Waits only for the current worker to go idle. It does not block new Queue calls and
        /// returns false on timeout.
        /// </summary>
        internal bool DrainForNvHandoff(int timeout)
        {
            return drained.WaitOne(timeout);
        }

        private long Now()
        {
            return DateTime.UtcNow.Ticks;
        }

        /// <summary>
        /// Returns "" for an action that has never been published.
        /// </summary>
        internal string State(string id)
        {
            string value; lock (gate) return states.TryGetValue(id, out value) ? value : "";
        }

        private void Record(string id, string value) { Record(id, value, null); }
        /// <summary>
        /// Outside a batch this publishes at once. Inside one, states for the same id merge by
        /// severity: restore-failed is never replaced, stopped is replaced only by restore-failed,
        /// and failed only by stopped or restore-failed. Unsupported does not overwrite configured
        /// or applied. For example, failed then configured keeps failed, while failed then stopped
        /// gives stopped. Details are normalized and each is kept once.
        /// </summary>
        private void Record(string id, string value, string detail)
        {
            if (!collectingBatch) { Publish(id, value, detail); return; }
            string old;
            if (batchStates.TryGetValue(id, out old))
            {
                if (old == "restore-failed" || (value != "restore-failed" && (old == "stopped" || (old == "failed" && value != "stopped")))) value = old;
                else if (value == "unsupported" && (old == "configured" || old == "applied")) value = old;
            }
            batchStates[id] = value;
            if (!string.IsNullOrEmpty(detail))
            {
                detail = PsRunner.NormalizeError(detail);
                List<string> details;
                if (!batchDetails.TryGetValue(id, out details)) details = batchDetails[id] = new List<string>();
                if (!details.Contains(detail)) details.Add(detail);
            }
        }
        /// <summary>
        /// Calls Publish once for each action touched in the pass, with its details joined by " ;
        /// ".
        /// </summary>
        private void PublishBatch()
        {
            List<string> details;
            foreach (KeyValuePair<string, string> item in batchStates)
                Publish(item.Key, item.Value, batchDetails.TryGetValue(item.Key, out details) ? string.Join(" ; ", details.ToArray()) : null);
        }
        /// <summary>
        /// Skips both the update and the log line when value and normalized detail match what was
        /// last published. The lock covers only the tables, so logging happens outside it. Failed,
        /// stopped and restore-failed go to the warning log; all other states go to info.
        /// </summary>
        private void Publish(string id, string value, string detail)
        {
            detail = string.IsNullOrEmpty(detail) ? "" : PsRunner.NormalizeError(detail);
            lock (gate)
            {
                string old;
                string oldDetail;
                if (states.TryGetValue(id, out old) && old == value && publishedDetails.TryGetValue(id, out oldDetail) && oldDetail == detail) return;
                states[id] = value;
                publishedDetails[id] = detail;
            }
            PerformanceAction definition = PerformanceActionCatalog.Find(id);
            // "AUTO [token] action | state" is the form the log readers parse; these actions span
            // sessions, so the token is empty.
            string text = "AUTO [] " + (definition == null ? id : definition.Title) + " | " + PerformanceTuning.Label(value);
            if (!string.IsNullOrEmpty(detail)) text += " | " + PsRunner.NormalizeError(detail);
            switch (value)
            {
                case "failed":
                case "stopped":
                case "restore-failed":
                    Logger.Warn(text);
                    break;
                default:
                    Logger.Info(text);
                    break;
            }
        }

        /// <summary>
        /// The games array is ignored when match is set. Otherwise it is copied and sorted, so the
        /// caller cannot change it later and game order does not affect the signature. Closing, or
        /// the same signature inside the one-minute window, drops the call. An accepted call
        /// replaces latest and starts a worker only if none is running.
        /// </summary>
        internal void Queue(bool guard, bool match, string[] games, bool visualMatch = false, bool requireExistingGames = false)
        {
            games = match || games == null ? new string[0] : (string[])games.Clone();
            if (!match) Array.Sort(games, StringComparer.OrdinalIgnoreCase);
            long sessionSerial = PerformanceTuning.RecoveryCycleSerial;
            string signature = sessionSerial + "|" + guard + "|" + match + "|" + visualMatch + "|" + requireExistingGames + "|" + string.Join("\n", games)
                + "|selected:" + PerformanceTuning.ActionSelectionSignature();
            lock (gate)
            {
                long now = Now();
                if (closing || (latest != null && latest.Signature == signature && now < nextCheck)) return;
                latest = new Request { Guard = guard, Match = match, VisualMatch = visualMatch,
                    RequireExistingGames = requireExistingGames, Games = games, Signature = signature,
                    SessionSerial = sessionSerial };
                sessionRestored.Reset();
                nextCheck = now + TimeSpan.FromMinutes(1).Ticks;
                if (!running)
                {
                    running = true;
                    drained.Reset();
                    // If the pool refuses the work item, running and drained are put back; latest
                    // still holds the request.
                    if (!ThreadPool.QueueUserWorkItem(delegate { Run(); }))
                    {
                        running = false;
                        drained.Set();
                    }
                }
            }
        }
        private bool Current(Request request) { lock (gate) return latest == request; }
        /// <summary>
        /// Creates the attempt on first use. It is due when its state is not stopped and its Next
        /// time has passed. When it is not due, any non-resolved cached state is recorded again so
        /// the batch still reports it. A stopped attempt is never due again under the same key; it
        /// goes away only when the key changes, attempts is cleared or DropAction removes it.
        /// </summary>
        private bool Due(string id, string key, out Attempt attempt)
        {
            if (!attempts.TryGetValue(key, out attempt)) attempts[key] = attempt = new Attempt();
            if (attempt.State != "stopped" && Now() >= attempt.Next) return true;
            if (attempt.State != "resolved") Record(id, attempt.State, attempt.Detail);
            return false;
        }
        /// <summary>
        /// Marks the attempt stopped, with the target prefixed to the detail and a default text
        /// when the detail is empty. It then trips the failure ledger for the target and
        /// force-restores that target's receipts, ignoring restore backoff.
        /// </summary>
        private void Failure(string id, Attempt attempt, string detail)
        {
            attempt.Failures++;
            attempt.Next = Now() + TimeSpan.FromMinutes(5).Ticks;
            attempt.State = "stopped";
            attempt.Detail = (string.IsNullOrEmpty(attempt.Target) ? "" : attempt.Target + " | ")
                + (string.IsNullOrEmpty(detail) ? PerformancePolicy.Text("配置未通过确认", "Configuration could not be confirmed") : PsRunner.NormalizeError(detail));
            ActionFailureStore.Trip(id, attempt.Target, detail);
            Record(id, attempt.State, attempt.Detail);
            RestoreSelected(id, delegate(PerformanceActionStore.Receipt receipt)
            {
                return string.Equals(receipt.Target, attempt.Target, StringComparison.OrdinalIgnoreCase);
            }, true);
        }
        /// <summary>
        /// Resets the failure count and rechecks the key after 30 minutes.
        /// </summary>
        private void Unsupported(string id, Attempt attempt, string state)
        {
            attempt.Failures = 0;
            attempt.State = state;
            attempt.Detail = null;
            attempt.Next = Now() + TimeSpan.FromMinutes(30).Ticks;
            Record(id, state);
        }
        /// <summary>
        /// Attempt keys carry the id as their second newline-separated segment. This removes every
        /// key whose remainder starts with the id plus a newline, so a longer id sharing the prefix
        /// is not matched. Backoff entries in restoreAttempts are left as they are.
        /// </summary>
        private void DropAction(string id)
        {
            foreach (string key in new List<string>(attempts.Keys))
                if (key.IndexOf('\n') >= 0 && key.Substring(key.IndexOf('\n') + 1).StartsWith(id + "\n", StringComparison.Ordinal)) attempts.Remove(key);
        }
        /// <summary>
        /// Looks up a value once per recovery cycle and target. While the attempt is not due, the
        /// cached result is returned, and the method returns true only for a resolved state. The
        /// query runs through RestoreWithBudget with a budget of 3, under a receipt id of
        /// "resolve:" plus the action id. An empty answer or NotSupportedException marks the key
        /// unsupported for 30 minutes; a successful answer is cached for 30 minutes; other errors
        /// retry after 5 minutes.
        /// </summary>
        private bool Resolve(string id, string target, Func<string> query, out string resolved)
        {
            string key = PerformanceTuning.RecoveryCycleSerial + "\n" + id + "\nresolve:" + target;
            resolved = null;
            Attempt attempt;
            if (!Due(id, key, out attempt))
            {
                resolved = attempt.Resolved;
                return attempt.State == "resolved";
            }
            attempt.Target = target;
            try
            {
                string queried = null;
                if (!PerformanceTuning.RestoreWithBudget(new PerformanceActionStore.Receipt
                    {
                        Id = "resolve:" + id, Target = target
                    }, 3, delegate(){ queried = query(); return true; }))
                {
                    // The attempt's own Detail is left unchanged, so later passes that replay this
                    // key through Due record stopped with whatever detail it held before.
                    attempt.State = "stopped";
                    Record(id, "stopped", "Query failure budget exhausted");
                    return false;
                }
                resolved = queried;
                if (string.IsNullOrEmpty(resolved))
                {
                    Unsupported(id, attempt, "unsupported");
                    return false;
                }
                attempt.Resolved = resolved;
                attempt.State = "resolved";
                attempt.Failures = 0;
                attempt.Detail = null;
                attempt.Next = Now() + TimeSpan.FromMinutes(30).Ticks;
                return true;
            }
            catch (PerformanceActionBackend.DefenderInactiveException)
            {
                // An inactive or cancelled query drops the attempt, so the next pass queries again
                // without waiting.
                attempts.Remove(key);
                Record(id, "inactive");
            }
            catch (NotSupportedException)
            {
                Unsupported(id, attempt, "unsupported");
            }
            catch (OperationCanceledException)
            {
                attempts.Remove(key);
            }
            catch (Exception error)
            {
                attempt.State = "failed";
                attempt.Detail = PsRunner.NormalizeError(error.Message);
                attempt.Next = Now() + TimeSpan.FromMinutes(5).Ticks;
                Record(id, "failed", attempt.Detail);
            }
            return false;
        }
        /// <summary>
        /// Applies one wanted value for an action on a target under the given request. The retired
        /// Defender ids never apply here, and game-only actions are limited to targets the policy
        /// allows. An isolated target first has its receipts restored; a blocked target is restored
        /// and reported stopped with the ledger reason. Otherwise, when the attempt is due and the
        /// ledger grants a pending apply, the backend applies the value and the ledger completes
        /// it; a success is rechecked after 30 minutes.
        /// </summary>
        private void Try(string id, string target, string wanted, Request request, string success)
        {
            if (id == "AutoDefenderResourcesV1") return;
            if (id == "AutoDefenderSessionV1") return;
            if (!Current(request)) return;
            if ((id == "AutoGameMitigationsV1" || id == "AutoOpenGlThreadsV1")
                && !GamePerformanceTargetPolicy.AllowsGameTarget(target)) return;
            ActionFailureStore.BeginAutomaticCycle(id, target, request.SessionSerial + "\n" + wanted, 1);
            // Includes wanted, so a different value for the same target, such as off32 instead of
            // off64, starts a fresh attempt.
            string key = request.SessionSerial + "\n" + id + "\napply:" + target + "\n" + wanted;
            if (ActionFailureStore.IsIsolated(id, target))
            {
                int restoredCount;
                if (!RestoreSelected(id, delegate(PerformanceActionStore.Receipt receipt)
                    {
                        return string.Equals(receipt.Target, target, StringComparison.OrdinalIgnoreCase);
                    }, false, out restoredCount))
                {
                    Record(id, "restore-failed", target);
                    return;
                }
                // With no receipt for the target to restore, the recorded intent is settled
                // without one.
                if (restoredCount == 0) PerformanceTuning.SettleIntentWithoutReceipt(id, target);
            }
            // Intent is the durable contract: reaching this point must not let
            // a pre-apply failure infer that the machine was never modified.
            ActionFailureStore.BeginAutomaticCycle(id, target, request.SessionSerial + "\n" + wanted, 1);
            if (ActionFailureStore.IsBlocked(id, target))
            {
                /*
                 * The failure ledger may explain why value-based
                 * tools cannot repair this target, but no ledger state is a
                 * receipt. Receipt-backed tools get object-specific recovery;
                 * their other receipts remain intact.
                 */
                bool cleanupOk = RestoreSelected(id, delegate(PerformanceActionStore.Receipt receipt)
                {
                    return string.Equals(receipt.Target, target, StringComparison.OrdinalIgnoreCase);
                }, false);
                Record(id, cleanupOk ? "stopped" : "restore-failed",
                    target + " | " + ActionFailureStore.FailureReason(id, target));
                return;
            }
            // Every apply for this cycle gets its own bounded retry budget.
            Attempt attempt;
            if (!Due(id, key, out attempt)) return;
            attempt.Target = target;
            string pending;
            if (ActionFailureStore.TryBeginApply(id, target, out pending))
            {
                try
                {
                    // The request may have been superseded after the ledger granted the apply; the
                    // pending apply is then cancelled before the backend is touched.
                    if (!Current(request))
                    {
                        ActionFailureStore.CancelApply(id, target);
                        return;
                    }
                    if (!PerformanceActionBackend.Apply(id, target, wanted))
                    {
                        Failure(id, attempt, PerformanceActionBackend.ApplyFailureHint(id, target));
                        return;
                    }
                    if (!ActionFailureStore.CompleteApply(id, target))
                    {
                        Failure(id, attempt, "Isolation record persistence failed");
                        return;
                    }
                    attempt.Next = Now() + TimeSpan.FromMinutes(30).Ticks;
                    attempt.Failures = 0;
                    attempt.State = success;
                    attempt.Detail = null;
                    Record(id, success);
                }
                catch (PerformanceActionBackend.DefenderInactiveException)
                {
                    // The pending apply is cancelled only after the target's receipts are
                    // restored; otherwise CancelAfterRestore trips the ledger instead.
                    CancelAfterRestore(id, target);
                    attempts.Remove(key);
                    Record(id, "inactive");
                }
                catch (NotSupportedException)
                {
                    CancelAfterRestore(id, target);
                    Unsupported(id, attempt, "unsupported");
                }
                catch (OperationCanceledException)
                {
                    CancelAfterRestore(id, target);
                    attempts.Remove(key);
                }
                catch (Exception error)
                {
                    Failure(id, attempt, error.Message);
                }
            }
            else Record(id, "stopped", target + " | " + pending);
        }
        /// <summary>
        /// Force-restores every receipt for the target, ignoring backoff, and cancels the pending
        /// apply only when all of them were restored.
        /// </summary>
        private void CancelAfterRestore(string id, string target)
        {
            if (RestoreSelected(id, delegate(PerformanceActionStore.Receipt receipt)
            {
                return string.Equals(receipt.Target, target, StringComparison.OrdinalIgnoreCase);
            }, true)) ActionFailureStore.CancelApply(id, target);
            else ActionFailureStore.Trip(id, target, "Recovery incomplete after skipped apply");
        }
        private bool RestoreSelected(string id, Predicate<PerformanceActionStore.Receipt> selected, bool force)
        {
            int ignored;
            return RestoreSelected(id, selected, force, out ignored);
        }
        /// <summary>
        /// Restores the receipts of one action that pass selected, where null selects all, and
        /// counts the successes. Returns false when the ledger cannot be read or throws, and when
        /// any receipt fails or is still inside its backoff; force skips the backoff check. An
        /// empty ledger returns true with a count of 0.
        /// </summary>
        private bool RestoreSelected(string id, Predicate<PerformanceActionStore.Receipt> selected,
            bool force, out int count)
        {
            bool ok = true;
            count = 0;
            List<PerformanceActionStore.Receipt> receipts;
            try
            {
                /*
                 * Callers must not mistake an unreadable ledger for
                 * "nothing pending".
                 */
                if (!PerformanceTuning.ReadRecoveryReceipts(out receipts))
                    return false;
            }
            catch (Exception error)
            {
                RestoreFailure(id, "journal:" + id, error.Message);
                return false;
            }
            foreach (PerformanceActionStore.Receipt receipt in receipts)
            {
                if (receipt.Id != id || (selected != null && !selected(receipt))) continue;
                string key = PerformanceTuning.RecoveryCycleSerial + "\n"
                    + PerformanceActionStore.Slot(receipt.Id, receipt.Target)
                    + "\n" + receipt.Original + "\n" + receipt.Expected;
                Attempt attempt;
                if (!restoreAttempts.TryGetValue(key, out attempt)) restoreAttempts[key] = attempt = new Attempt();
                // A receipt still backing off is reported as deferred and as restore-failed with
                // its last detail, and the restore is not called.
                if (!force && Now() < attempt.Next)
                {
                    ReportRestoreSchedule(attempt);
                    ok = false;
                    string existing;
                    restoreDetails.TryGetValue(key, out existing);
                    Record(id, "restore-failed", existing);
                    continue;
                }
                bool restored = false;
                string restoreError = null;
                using (RecoveryAttemptTrace trace = new RecoveryAttemptTrace())
                {
                    try { restored = PerformanceTuning.RestorePerformanceReceipt(receipt); }
                    catch (Exception error) { restoreError = error.Message; }
                    // A trace whose Next is long.MaxValue means the restore reported exhaustion,
                    // so failures jump to the cap and the trace's phase observers are kept for
                    // later reports.
                    if (!restored && trace.Reported && trace.Next == long.MaxValue)
                    {
                        attempt.Failures = 5;
                        attempt.RecoveryObservers = trace.PhaseObservers.ToArray();
                    }
                }
                if (restored)
                {
                    restoreAttempts.Remove(key);
                    restoreDetails.Remove(key);
                    count++;
                    continue;
                }
                ok = false;
                if (attempt.Failures < 5) attempt.Failures++;
                // Backoff doubles from 30 seconds: failures 1 to 5 give 30, 60, 120, 240 and 300
                // seconds, because 30 << 4 = 480 is capped at 300 and failures never exceed 5.
                attempt.Next = Now() + TimeSpan.FromSeconds(Math.Min(300, 30 << (attempt.Failures - 1))).Ticks;
                ReportRestoreSchedule(attempt);
                RestoreFailure(id, key, receipt.Target + " | " + (restoreError ?? PerformancePolicy.Text("配置恢复未完成", "Configuration restore incomplete")));
            }
            return ok;
        }
        /// <summary>
        /// Below five failures the receipt is reported as deferred until Next. At five it is
        /// reported exhausted, with a predicate that turns true once the recovery cycle serial
        /// changes, plus any stored phase observers.
        /// </summary>
        private static void ReportRestoreSchedule(Attempt attempt)
        {
            if (attempt.Failures < 5) { RecoveryAttemptTrace.DeferredUntil(attempt.Next); return; }
            long session = PerformanceTuning.RecoveryCycleSerial;
            RecoveryAttemptTrace.Exhausted(delegate() { return PerformanceTuning.RecoveryCycleSerial != session; });
            if (attempt.RecoveryObservers != null)
                foreach (Func<bool> observer in attempt.RecoveryObservers)
                    RecoveryAttemptTrace.Exhausted(observer);
        }
        /// <summary>
        /// Returns true when the ledger cannot be read or throws, so ProcessCore still calls
        /// DefenderRunning in that case.
        /// </summary>
        private static bool HasRetiredDefenderRecords()
        {
            try
            {
                List<PerformanceActionStore.Receipt> receipts;
                if (!PerformanceTuning.ReadRecoveryReceipts(out receipts)) return true;
                foreach (PerformanceActionStore.Receipt receipt in receipts)
                    if (receipt.Id == "AutoDefenderSessionV1" || receipt.Id == "AutoDefenderResourcesV1")
                        return true;
                return false;
            }
            catch { return true; }
        }
        /// <summary>
        /// Restores every receipt of the three retired actions, records restored for each action
        /// where any receipt succeeded, and drops their attempt keys. The result is false if any
        /// action had a failed or deferred receipt.
        /// </summary>
        private bool RestoreRetired(bool force)
        {
            bool ok = true;
            string[] actions = new string[] { "AutoDefenderSessionV1", "AutoDefenderResourcesV1", "AutoBackgroundFpsV1" };
            int restored;
            foreach (string id in actions)
            {
                ok &= RestoreSelected(id, null, force, out restored);
                if (restored > 0) Record(id, "restored");
                DropAction(id);
            }
            return ok;
        }
        /// <summary>
        /// Keeps the detail under the restore key, so later deferred passes can replay it.
        /// </summary>
        private void RestoreFailure(string id, string key, string detail)
        {
            detail = PsRunner.NormalizeError(detail);
            restoreDetails[key] = detail;
            Record(id, "restore-failed", detail);
        }
        /// <summary>
        /// For requests with guard or match off, sessionRestoreOk is cleared first and set again by
        /// ProcessCore, so an exception midway leaves it false. The finally block ends batching and
        /// publishes even after an exception. It then saves the trace's Reported, Next and
        /// PhaseObservers as the session restore schedule before setting sessionRestored.
        /// </summary>
        private void Process(Request request)
        {
            using (RecoveryAttemptTrace trace = new RecoveryAttemptTrace())
            {
                if (!request.Match || !request.Guard) sessionRestoreOk = false;
                batchStates.Clear(); batchDetails.Clear(); collectingBatch = true;
                try { ProcessCore(request); }
                finally
                {
                    collectingBatch = false;
                    PublishBatch();
                    if (!request.Match || !request.Guard)
                    {
                        Volatile.Write(ref sessionRestoreSchedule,
                            new RestoreSchedule { Reported = trace.Reported, Due = trace.Next,
                                Observers = trace.PhaseObservers.ToArray() });
                        sessionRestored.Set();
                    }
                }
            }
        }

        /// <summary>
        /// Clears all apply and resolve attempts when guard turns on. Every pass restores
        /// visual-effect receipts and the retired actions, forcing the retired restores when guard
        /// has just turned off or DefenderRunning has turned true. Guard-off and superseded
        /// requests stop after that. Listed actions that LegacyActionSelected does not pick are
        /// restored and reported. With match off, the selected per-game actions are then applied to
        /// each filtered game path.
        /// </summary>
        private void ProcessCore(Request request)
        {
            bool transition = guardWasOn && !request.Guard;
            if (request.Guard && !guardWasOn) attempts.Clear();
            guardWasOn = request.Guard;
            bool visualModeEnded = visualWasOn;
            visualWasOn = false;
            bool visualOk = RestoreSelected("MatchVisualEffectsV1", null, visualModeEnded);
            // The visual-effects state is written only when the restore failed, the mode ended or
            // a state was already published, so an action that was never used stays silent.
            if (!visualOk || visualModeEnded || State("MatchVisualEffectsV1").Length > 0)
                Record("MatchVisualEffectsV1", visualOk ? "off" : "restore-failed");
            DropAction("MatchVisualEffectsV1");
            // DefenderRunning is queried only when retired Defender receipts may exist.
            bool defenderRunning = HasRetiredDefenderRecords() && PerformanceActionBackend.DefenderRunning();
            bool defenderReturned = defenderRunning && !defenderWasRunning;
            defenderWasRunning = defenderRunning;
            bool retiredOk = RestoreRetired(defenderReturned || transition);
            if (!request.Match || !request.Guard)
                sessionRestoreOk = retiredOk && visualOk;
            if (!request.Guard || !Current(request)) return;

            string[] unsupported = new string[] { "AutoGameMitigationsV1", "AutoOpenGlThreadsV1", "AutoNtfsShortNamesV1" };
            foreach (string id in unsupported)
            {
                if (PerformanceTuning.LegacyActionSelected(id)) continue;
                int restored;
                if (!RestoreSelected(id, null, false, out restored)) Record(id, "restore-failed");
                else if (restored > 0) Record(id, "restored");
                else if (State(id).Length > 0 && State(id) != "off") Record(id, "off");
                DropAction(id);
            }
            if (request.Match) return;

            bool gpu = PerformanceTuning.ActionSelected("AutoGameMitigationsV1");
            bool gl = PerformanceTuning.LegacyActionSelected("AutoOpenGlThreadsV1");
            bool shortNames = PerformanceTuning.ActionSelected("AutoNtfsShortNamesV1");
            // With no action selected, the game list is not filtered at all.
            if (!gpu && !gl && !shortNames) return;
            string[] games = GamePerformanceTargetPolicy.FilterGameTargets(request.Games, request.RequireExistingGames);
            foreach (string path in games)
            {
                if (!Current(request)) return;
                // 32-bit executables get "off32" and others "off64", each under its own attempt
                // key.
                if (gpu) Try("AutoGameMitigationsV1", path, PerformanceActionBackend.Is32Bit(path) ? "off32" : "off64", request, "configured");
                if (!Current(request)) return;
                if (gl) Try("AutoOpenGlThreadsV1", path, "1", request, "configured");
                if (shortNames)
                {
                    string root;
                    // An invalid path falls back to the path itself as the root. Resolution is
                    // cached per root for the cycle, so later games on the same root reuse the
                    // volume found through the first game's path until the cached result is due
                    // again.
                    try { root = Path.GetPathRoot(path); } catch { root = path; }
                    string volume;
                    if (Resolve("AutoNtfsShortNamesV1", root,
                        delegate() { return PerformanceActionBackend.ShortNameVolume(path); }, out volume))
                        Try("AutoNtfsShortNamesV1", volume, "1", request, "applied");
                }
            }
        }

        /// <summary>
        /// Requests queued during a pass are collapsed, so only the newest is processed next. An
        /// exception from a pass is logged and the loop still checks latest. Running and drained
        /// change under the gate together with that check, so a Queue call made meanwhile is not
        /// missed.
        /// </summary>
        private void Run()
        {
            while (true)
            {
                Request request;
                lock (gate) request = latest;
                try { Process(request); }
                catch (Exception error) { Logger.Warn("性能自动化 | " + error.Message); }
                lock (gate)
                {
                    if (request == latest)
                    {
                        running = false;
                        drained.Set();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Blocks new requests and replaces latest with an all-off request, which makes Current
        /// false for in-flight work; a running worker processes that request before it drains.
        /// After draining within the timeout, retired and visual-effect receipts are force-restored
        /// here. A timeout returns false without restoring.
        /// </summary>
        internal bool Close(int timeout)
        {
            lock (gate)
            {
                closing = true;
                latest = new Request { Guard = false, Match = false, Games = new string[0] };
            }
            if (!drained.WaitOne(timeout)) return false;
            bool retiredOk = RestoreRetired(true);
            bool visualOk = RestoreSelected("MatchVisualEffectsV1", null, true);
            return retiredOk && visualOk;
        }

        /// <summary>
        /// Returns true only when sessionRestored is set, which after any Queue call needs a
        /// completed pass with guard or match off, and that pass restored everything. On failure
        /// the saved schedule is reported again: as exhausted when its Due is long.MaxValue,
        /// otherwise as deferred to at least one second from now. On timeout a one-second deferral
        /// is reported.
        /// </summary>
        internal bool WaitForSessionRestore(int timeout)
        {
            if (sessionRestored.WaitOne(timeout))
            {
                if (sessionRestoreOk) return true;
                RestoreSchedule schedule = Volatile.Read(ref sessionRestoreSchedule);
                if (schedule != null && schedule.Reported)
                {
                    if (schedule.Due == long.MaxValue) RecoveryAttemptTrace.Exhausted(null);
                    else RecoveryAttemptTrace.DeferredUntil(Math.Max(schedule.Due,
                        DateTime.UtcNow.AddSeconds(1).Ticks));
                    if (schedule.Observers != null)
                        foreach (Func<bool> observer in schedule.Observers)
                            RecoveryAttemptTrace.Exhausted(observer);
                }
                return false;
            }
            RecoveryAttemptTrace.DeferredFor(TimeSpan.FromSeconds(1));
            return false;
        }
    }
}
