/*
 * Decides which stored record names count as recovery records, and runs keyed recovery routes with
 * retry, dependency and deferral rules. RecoveryRouteSet.Capture registers or refreshes a route
 * and tries it at once through Run, and RetryDue later walks every route in registration order
 * until Complete reports that all are neutral. While a route's work runs, a thread-static
 * RecoveryAttemptTrace lets that work report a deferral time or exhaustion through static calls
 * rather than failing plainly. Run turns such a report into the route's next due time and phase
 * observers, while unreported failures are counted and stop retrying after three.
 */
using System;
using System.Collections.Generic;

namespace PaviseApp
{
    static class RecoveryRecordKeys
    {
        /// <summary>
        /// Matched case-insensitively, and checked before the prefix list.
        /// </summary>
        static readonly HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "PerformanceActionReceiptsV1",
            "NvDrsList",
            "AmdSnap",
            "AppGpuPreferencesV1",
            "NvVrrModeSnap",
            "IntelEnduranceSnap",
            "LaptopPerfSnap",
            "PowerOverlaySnap",
            "PrevPowerPlan",
            "ManagedPlanPolicyV3",
            "ManagedPresetCreationV1",
            "ExtremePowerKnobSnap",
            "CoreParkSnap",
            "PrevTimerTick",
            "PrevRefreshHz",
            "PrevMMAgent",
            "PrevDoBgBw",
            "PrevDoSvcStopped",
            "PrevUpdatePaused",
            "PrevMaintDisabled",
            "PrevOptionalServicesPausedV1",
            "PrevPresenceQos",
            "LinkMetricReceipt",
            "BackgroundCpuCapJobsV1",
            "BackgroundCpuCapGroupsV2",
            "GameAffinityJobReceiptsV1",
            "AutoCoreThreadPlacementV1",
            "FrameCoordinationJournalV1",
            "FrameMemoryProtectionJournalV1",
            "Crash_ThrottleMasks",
            "Crash_BoostMask",
            "Crash_BoostNames",
            "Crash_BoostEntriesV2",
            "Crash_BoostPriorityOwnershipV1",
            "FthExclusionBak",
            "FthCustomBak",
            "MsiList",
            "FsoExeList",
            "LabPowerSnapshotV1",
            "LabGpuPowerReceiptV1",
            "LabGpuClockReceiptV1",
            "LabFileFilterReceiptV1",
            "LabClockRepairReceiptV1",
            "LabAudioEffectsReceiptV1",
            "RtssInstallationOwnerV1",
            "DirectXOwned_SwapEffectUpgradeEnable",
            "DirectXOwned_VRROptimizeEnable",
            "AmdSamPreferenceV2"
        };
        /// <summary>
        /// Any name starting with one of these, in any letter case, also counts, so "prevfoo"
        /// matches through "Prev".
        /// </summary>
        static readonly string[] prefixes = {
            "PerformanceReceipt_",
            "NvDrs_",
            "MsiMk_",
            "Prev",
            "Mmcss_",
            "Msi_",
            "GpuIrqAuto_",
        };

        /// <summary>
        /// Failure and attempt records are rejected first, so "ActionFailure_X" gives false even
        /// though another rule might match it; null and empty also give false.
        /// </summary>
        internal static bool Contains(string name)
        {
            if (string.IsNullOrEmpty(name) || IsFailureRecord(name)) {
                return false;
            }
            if (names.Contains(name)) {
                return true;
            }
            foreach (string prefix in prefixes) {
                if (name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A null name gives false instead of throwing.
        /// </summary>
        internal static bool IsFailureRecord(string name)
        {
            return name != null && (name.StartsWith("ActionFailure_", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("ActionAttempt_", StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// Forms a per-thread stack: the constructor pushes itself as current and Dispose pops back to
    /// the previous one, so traces must be disposed on their own thread in reverse creation order,
    /// as nested using blocks do.
    /// </summary>
    internal sealed class RecoveryAttemptTrace : IDisposable
    {
        /// <summary>
        /// ThreadStatic gives each thread its own current trace, so reports made on another thread
        /// never reach this one.
        /// </summary>
        [ThreadStatic]
        static RecoveryAttemptTrace current;

        readonly RecoveryAttemptTrace previous;
        internal bool Reported;
        /// <summary>
        /// long.MaxValue means no deferral time was reported; DeferredUntil only ever lowers it.
        /// </summary>
        internal long Next = long.MaxValue;
        internal readonly List<Func<bool>> PhaseObservers = new List<Func<bool>>();

        internal RecoveryAttemptTrace()
        {
            previous = current;
            current = this;
        }

        internal static bool Active { get { return current != null; } }

        /// <summary>
        /// Does nothing without an active trace; otherwise keeps the earliest time, so calls with
        /// 500 and then 300 leave Next at 300, and a later 400 changes nothing.
        /// </summary>
        internal static void DeferredUntil(long utcTicks)
        {
            if (current == null) {
                return;
            }
            current.Reported = true;
            if (current.Next > utcTicks) {
                current.Next = utcTicks;
            }
        }

        internal static void DeferredFor(TimeSpan delay)
        {
            // Max(1, delay) puts the due time at least one tick past now, even for a zero or
            // negative delay.
            DeferredUntil(DateTime.UtcNow.Ticks + Math.Max(1L, delay.Ticks));
        }

        /// <summary>
        /// Marks the trace reported without setting a time, so unless a deferral was also reported,
        /// Run gives the route no due time and it waits only on its phase observers.
        /// </summary>
        internal static void Exhausted(Func<bool> phaseChanged = null)
        {
            if (current == null) {
                return;
            }
            current.Reported = true;
            if (phaseChanged != null) {
                current.PhaseObservers.Add(phaseChanged);
            }
        }

        /// <summary>
        /// With limit 3, failures 2 defers until utcDue, while failures 3 reports exhaustion and
        /// utcDue is ignored.
        /// </summary>
        internal static void FailureSchedule(int failures, int limit, long utcDue)
        {
            if (failures >= limit) {
                Exhausted();
            } else {
                DeferredUntil(utcDue);
            }
        }

        /// <summary>
        /// Merges this trace into the enclosing one, marking it reported, lowering its Next and
        /// appending these observers; it does nothing when nothing was reported or there is no
        /// enclosing trace.
        /// </summary>
        internal void Propagate()
        {
            if (previous == null || !Reported) {
                return;
            }
            previous.Reported = true;
            if (previous.Next > Next) {
                previous.Next = Next;
            }
            previous.PhaseObservers.AddRange(PhaseObservers);
        }

        /// <summary>
        /// Only restores the previous trace; merging results is left to Propagate.
        /// </summary>
        public void Dispose()
        {
            current = previous;
        }
    }

    /// <summary>
    /// All route state is guarded by gate, but route work and observers are called outside the
    /// lock.
    /// </summary>
    internal sealed class RecoveryRouteSet
    {
        sealed class Route
        {
            internal Func<bool> Work;
            internal string[] Dependencies;
            internal bool Neutral;
            internal bool Running;
            /// <summary>
            /// A null intent means UpdateIntent never applies to the route; IntentGeneration counts
            /// changes so a run begun under an older intent is not made neutral.
            /// </summary>
            internal bool? Intent;
            internal long IntentGeneration;
            internal int Failures;
            /// <summary>
            /// Tick time when a retry may run: 0 means at once, long.MaxValue means no retry is
            /// scheduled.
            /// </summary>
            internal long Due;
            internal long ProbeDue;
            internal List<Func<bool>> PhaseObservers;
        }

        readonly object gate = new object();
        readonly Dictionary<string, Route> routes = new Dictionary<string, Route>(StringComparer.Ordinal);
        readonly List<string> order = new List<string>();
        readonly Func<long> clock;
        internal readonly long Session;

        internal RecoveryRouteSet(long session, Func<long> utcClock)
        {
            Session = session;
            clock = utcClock;
        }

        /// <summary>
        /// An empty set counts as complete.
        /// </summary>
        internal bool Complete
        {
            get
            {
                lock (gate) {
                    foreach (Route route in routes.Values) {
                        if (!route.Neutral) {
                            return false;
                        }
                    }
                    return true;
                }
            }
        }

        /// <summary>
        /// Counts a finite due time with ready dependencies even if that time has not yet come,
        /// while routes waiting only on observers do not count.
        /// </summary>
        internal bool RetryScheduled
        {
            get
            {
                lock (gate) {
                    foreach (Route route in routes.Values) {
                        if (!route.Neutral && (route.Running || (route.Due != long.MaxValue && DependenciesReady(route)))) {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        /// <summary>
        /// Gives the earliest tick at which RetryDue could act: the minimum over idle, non-neutral,
        /// ready routes of their due time and, if they have observers, their probe time, or
        /// long.MaxValue if none.
        /// </summary>
        internal long Next
        {
            get
            {
                lock (gate) {
                    long next = long.MaxValue;
                    foreach (Route route in routes.Values) {
                        if (!route.Neutral && !route.Running && DependenciesReady(route)) {
                            next = Math.Min(next, Math.Min(route.Due,
                                route.PhaseObservers == null || route.PhaseObservers.Count == 0 ? long.MaxValue : route.ProbeDue));
                        }
                    }
                    return next;
                }
            }
        }

        /// <summary>
        /// Caller must hold gate. "*" requires every other route to be neutral, and a named
        /// dependency that is not registered blocks the route.
        /// </summary>
        bool DependenciesReady(Route route)
        {
            if (route.Dependencies == null) {
                return true;
            }
            foreach (string dependency in route.Dependencies) {
                if (dependency == "*") {
                    foreach (Route sibling in routes.Values) {
                        if (!object.ReferenceEquals(sibling, route) && !sibling.Neutral) {
                            return false;
                        }
                    }
                    continue;
                }
                Route record;
                if (!routes.TryGetValue(dependency, out record) || !record.Neutral) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A new route keeps the intent of its first capture and starts with Due 0, so it runs
        /// immediately. Work and dependencies are replaced only while the route is neither neutral
        /// nor running. Returns true only when the route ends up neutral.
        /// </summary>
        internal bool Capture(string key, Func<bool> work, string[] dependencies = null, bool? intent = null)
        {
            lock (gate) {
                Route route;
                if (!routes.TryGetValue(key, out route)) {
                    routes[key] = route = new Route { Intent = intent };
                    order.Add(key);
                }
                if (!route.Neutral && !route.Running) {
                    route.Work = work;
                    route.Dependencies = dependencies;
                }
            }
            return Run(key);
        }

        /// <summary>
        /// Reopens a neutral route with Due 0 so its next Run retries at once; unknown or
        /// non-neutral keys give false.
        /// </summary>
        internal bool InvalidateNeutral(string key)
        {
            lock (gate) {
                Route route;
                if (!routes.TryGetValue(key, out route) || !route.Neutral) {
                    return false;
                }
                route.Neutral = false;
                route.Due = 0L;
                return true;
            }
        }

        /// <summary>
        /// Bumping IntentGeneration keeps a run already in progress from becoming neutral.
        /// InvalidateNeutral is called while gate is held, which works because a C# lock can be
        /// re-entered by the same thread.
        /// </summary>
        internal bool UpdateIntent(string key, bool intent)
        {
            lock (gate) {
                Route route;
                if (!routes.TryGetValue(key, out route) || !route.Intent.HasValue || route.Intent.Value == intent) {
                    return false;
                }
                route.Intent = intent;
                route.IntentGeneration++;
                InvalidateNeutral(key);
                return true;
            }
        }

        bool Run(string key)
        {
            Route route;
            List<Func<bool>> observers = null;
            long intentAtStart;
            lock (gate) {
                route = routes[key];
                if (route.Neutral) {
                    return true;
                }
                // Observers are polled only for idle routes without a scheduled retry, at most
                // every 30 seconds, from a copy so they run outside the lock.
                if (!route.Running && route.Due == long.MaxValue && route.PhaseObservers != null &&
                    clock() >= route.ProbeDue) {
                    observers = new List<Func<bool>>(route.PhaseObservers);
                    route.ProbeDue = clock() + TimeSpan.FromSeconds(30.0).Ticks;
                }
            }
            if (observers != null) {
                // The first observer returning true schedules an immediate run; one that throws
                // counts as unchanged.
                foreach (Func<bool> observer in observers) {
                    bool changed = false;
                    try {
                        changed = observer();
                    } catch {
                    }
                    if (changed) {
                        lock (gate) {
                            route.Due = 0L;
                        }
                        break;
                    }
                }
            }
            lock (gate) {
                // Checked again because another thread may have finished the route while observers
                // ran.
                if (route.Neutral) {
                    return true;
                }
                if (route.Running || route.Due == long.MaxValue || clock() < route.Due ||
                    !DependenciesReady(route)) {
                    return false;
                }
                // Setting Running under the lock keeps two threads from running the same route.
                route.Running = true;
                intentAtStart = route.IntentGeneration;
            }
            bool success = false;
            bool current = false;
            // The trace is current on this thread during Work and collects its deferral reports.
            using (RecoveryAttemptTrace trace = new RecoveryAttemptTrace()) {
                try {
                    success = route.Work();
                } catch (Exception exception) {
                    Logger.Warn("会话恢复路径 " + key + " 失败： " + exception.GetType().Name);
                } finally {
                    lock (gate) {
                        route.Running = false;
                        if (success) {
                            // If the intent changed during the run, success is not final: Due
                            // becomes 0 and the route reruns under the new intent, unless it
                            // already has three failures.
                            current = intentAtStart == route.IntentGeneration;
                            route.Neutral = current;
                            if (current) {
                                route.Failures = 0;
                            }
                            route.Due = current || route.Failures >= 3 ? long.MaxValue : 0L;
                        } else if (trace.Reported) {
                            route.Due = trace.Next;
                            route.PhaseObservers = trace.PhaseObservers;
                            route.ProbeDue = clock() + TimeSpan.FromSeconds(30.0).Ticks;
                        } else {
                            // Unreported failures and exceptions are counted: after failures 1 and
                            // 2 the route retries in 30 seconds, and after the third Due becomes
                            // long.MaxValue while the route stays non-neutral.
                            route.Failures++;
                            route.Due = route.Failures < 3
                                ? clock() + TimeSpan.FromSeconds(30.0).Ticks : long.MaxValue;
                            Logger.Warn("会话恢复路径 " + key + " 实际失败=" + route.Failures + "/3；保留所有权");
                        }
                    }
                }
            }
            return current;
        }

        internal bool RetryDue()
        {
            string[] keys;
            lock (gate) {
                // Keys are copied so routes can be added during the pass; registration order means
                // a dependency registered earlier can become neutral within the same pass.
                keys = order.ToArray();
            }
            foreach (string key in keys) {
                Run(key);
            }
            return Complete;
        }
    }
}
