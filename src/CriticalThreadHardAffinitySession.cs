/*
 * Binds chosen threads of one target process to planned processor masks and can later put back the
 * masks they had before. Every native affinity write is recorded in a durable journal of receipts:
 * intent first, then the value the write replaced, then a readback. Apply and AdmitNewThreads run
 * inside RunForward, which enters the gate, resets per-operation state and turns any failure into
 * a status through FailOperation, restoring where asked. Threads whose mask already matches the
 * plan are kept only in memory as unchanged placements, and both kinds feed the verified ownership
 * map guarded by factsGate. MaintainApplied periodically rereads bound threads, corrects drift of
 * owned rows and compacts rows of exited ordinary workers. RestoreInternal walks the journal
 * backwards after stopping any game thread control, and the nested adapter wraps the kernel32
 * process, thread, affinity, CPU Set and topology calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace PaviseApp {
	/// <summary>
	/// Most operations run inside gate.EnterUse. factsGate separately guards verified and
	/// unchangedPlacementIndex, because ActiveReceipts, ObservedUnchangedCount and
	/// TimeCriticalPlacementVerified read them through shorter paths.
	/// </summary>
	sealed class CriticalThreadHardAffinitySession : IDisposable {
		/// <summary>
		/// Set at the end of ApplyThreads to the number of input threads left out of that pass:
		/// blocked by the admission budget, failing preflight, having no compatible processor, or
		/// having an unwritten intent that was settled.
		/// </summary>
		internal int SkippedThreads { get; private set; }
		/// <summary>
		/// Keeps only the first skip reason of an operation. Apply and AdmitNewThreads clear it at
		/// their start, and CompleteApply appends it to Detail only when the result is partial.
		/// </summary>
		string skipNote;
		readonly IHardThreadGate gate;
		/// <summary>
		/// Read-only coverage keyed by thread key, for threads whose observed mask was accepted
		/// without a journal row. It is guarded by factsGate together with verified and is never
		/// written to the store.
		/// </summary>
		readonly Dictionary<string, HardThreadReceipt> unchangedPlacementIndex =
			new Dictionary<string, HardThreadReceipt>(StringComparer.Ordinal);
		/// <summary>
		/// The excludedWorkers set comes from this budget. It can be replaced only before the first
		/// plan exists, through UseWorkerAdmissionBudget.
		/// </summary>
		HardThreadWorkerAdmissionBudget workerAdmissionBudget =
			new HardThreadWorkerAdmissionBudget();
		/// <summary>
		/// Swapping the budget also swaps this set. AuditUnchangedPlacements adds ordinary workers
		/// it stops covering.
		/// </summary>
		HashSet<string> excludedWorkers { get { return workerAdmissionBudget.Excluded; } }
		/// <summary>
		/// Allowed only while plan is still null, that is before Apply installs a plan. A null
		/// budget or a later call throws.
		/// </summary>
		internal void UseWorkerAdmissionBudget(HardThreadWorkerAdmissionBudget budget) {
			if (budget == null || plan != null)
				throw new InvalidOperationException(
					"首次计划建立前才可指定普通线程准入账本");
			workerAdmissionBudget = budget;
		}
		/// <summary>
		/// Charges a failed first admission to the budget only under RequireWorkerCoverage and only
		/// for an ordinary worker, one that is neither a candidate nor an explicit worker
		/// placement.
		/// </summary>
		void RejectUnwrittenWorker(HardThreadIdentity thread) {
			if (plan.RequireWorkerCoverage && !plan.IsCandidate(thread) &&
				!plan.IsWorkerPlacement(thread))
				workerAdmissionBudget.Failed(thread);
		}
		/// <summary>
		/// Floating candidates are tracked read-only. ReassertUnchanged refuses to promote them to
		/// a written receipt, and RuntimeReceiptValid exempts their placements from the
		/// allowed-mask test.
		/// </summary>
		bool FloatingCandidate(HardThreadIdentity thread) {
			return plan != null && plan.FloatingCandidates && plan.IsCandidate(thread);
		}
		void NoteSkip(string reason,
			HardThreadIdentity thread, HardThreadObserved observed) {
			// The first reason wins, so later skips in the same operation leave skipNote as it is.
			if (skipNote == null)
				skipNote = reason + ThreadFact(thread, observed);
		}
		internal int JournalRowCount {
			// Counts every row, terminal ones included.
			get { var j = journal; return j == null ? 0 : j.Rows.Count; }
		}
		internal int ObservedUnchangedCount {
			// Reports zero whenever no plan is installed. PruneTransientReads empties the index at
			// the end of each operation that leaves plan null.
			get {
				bool gateTaken = false;
				try {
					// The ref-flag form of Monitor.Enter lets the finally block release the lock
					// only if it was actually taken. The same pattern is used for every factsGate
					// section below.
					Monitor.Enter(factsGate, ref gateTaken);
					return plan == null ? 0 : unchangedPlacementIndex.Count;
				} finally { if (gateTaken) Monitor.Exit(factsGate); }
			}
		}
		/// <summary>
		/// Looks first among non-terminal journal rows, then among unchanged placements. A null
		/// result means the thread has neither a written receipt nor recorded coverage, and
		/// admission code counts it as new.
		/// </summary>
		HardThreadReceipt FindPlacement(HardThreadIdentity thread) {
			var owned = Find(thread);
			if (owned != null) return owned;
			bool gateTaken = false;
			try {
				Monitor.Enter(factsGate, ref gateTaken);
				HardThreadReceipt copy;
				return unchangedPlacementIndex.TryGetValue(thread.Key, out copy) ? copy : null;
			} finally { if (gateTaken) Monitor.Exit(factsGate); }
		}
		/// <summary>
		/// Builds a synthetic Applied receipt whose captured, previous and applied masks all equal
		/// the observed mask, so checks that compare Applied with the plan mask treat it like an
		/// owned row. With deferConfirmation the verified entry is removed, so a batch can confirm
		/// it after audit.Complete. Otherwise it is confirmed at once with the current UTC ticks.
		/// </summary>
		void RememberUnchanged(HardThreadIdentity thread,
			HardThreadObserved observed, bool deferConfirmation = false) {
			var row = new HardThreadReceipt { Thread=thread, Group=observed.Group,
				PreviousGroup=observed.Group, Captured=observed.Mask, Previous=observed.Mask,
				Applied=observed.Mask, PreviousKnown=true, Phase=HardThreadPhase.Applied };
			bool gateTaken = false;
			try {
				Monitor.Enter(factsGate, ref gateTaken);
				unchangedPlacementIndex[thread.Key] = row;
				if (deferConfirmation)
					verified.Remove(thread.Key);
				else
					verified[thread.Key] = new HardThreadOwnership(thread,
						observed.Group, observed.Mask, DateTime.UtcNow.Ticks);
			} finally { if (gateTaken) Monitor.Exit(factsGate); }
		}
		/// <summary>
		/// Drops the placement and its verified fact under one lock, so the two maps change
		/// together.
		/// </summary>
		void ForgetUnchanged(HardThreadIdentity thread) {
			bool gateTaken = false;
			try {
				Monitor.Enter(factsGate, ref gateTaken);
				unchangedPlacementIndex.Remove(thread.Key);
				verified.Remove(thread.Key);
			} finally { if (gateTaken) Monitor.Exit(factsGate); }
		}
		/// <summary>
		/// Removes verified entries only for keys that were unchanged placements. Verified facts of
		/// owned journal rows stay.
		/// </summary>
		void ResetUnchanged() {
			bool gateTaken = false;
			try {
				Monitor.Enter(factsGate, ref gateTaken);
				foreach (var key in unchangedPlacementIndex.Keys) verified.Remove(key);
				unchangedPlacementIndex.Clear();
			} finally { if (gateTaken) Monitor.Exit(factsGate); }
		}
		/// <summary>
		/// Returns a snapshot array, so callers can iterate while ForgetUnchanged and
		/// RememberUnchanged change the index.
		/// </summary>
		HardThreadReceipt[] UnchangedPlacements() {
			bool gateTaken = false;
			try {
				Monitor.Enter(factsGate, ref gateTaken);
				var result = new HardThreadReceipt[unchangedPlacementIndex.Count];
				unchangedPlacementIndex.Values.CopyTo(result, 0);
				return result;
			} finally { if (gateTaken) Monitor.Exit(factsGate); }
		}
		/// <summary>
		/// Keys of owned ordinary worker rows confirmed exited. MaintainApplied fills it,
		/// AdmitNewThreads skips rereading them, and ReclaimExitedWorkers removes their journal
		/// rows, after which CompleteWorkerReclamation removes the keys here.
		/// </summary>
		readonly HashSet<string> exitedClearWorkers =
			new HashSet<string>(StringComparer.Ordinal);
		/// <summary>
		/// Installs a new plan and writes it for a full thread snapshot. The input array is cloned
		/// first, so caller changes after the call cannot alter the validated input. The plan and
		/// the unchanged index are replaced only after every check has passed, and any failure goes
		/// through FailOperation.
		/// </summary>
		internal bool Apply(HardThreadPlan requested,
			HardThreadIdentity[] threads, HardThreadCoverage coverage) {
			if (threads != null) threads = (HardThreadIdentity[])threads.Clone();
			return RunForward(() => {
				skipNote = null;
				// Authority is checked before the journal is reloaded, and a reload failure
				// surfaces as RecoveryPending.
				RequireForwardAuthority(); ReloadForForward();
				// Rows left from an earlier plan must be restored first. The exception requests no
				// recovery, so FailOperation sets RecoveryPending instead of restoring.
				if (Pending()) throw new HardThreadOperationException(
					HardThreadFailureKind.RecoveryPending, "original recovery is pending", false);
				if (requested == null || threads == null)
					throw InvalidRequest("plan or threads are missing");
				if (!requested.Target.Same(gate.Target))
					throw InvalidRequest("plan belongs to another original target");
				if (requested.WorkerMode == HardThreadWorkerMode.AvoidWorkers &&
					!gate.AllowWorkers) throw InvalidRequest(
					"original lease does not authorize worker avoidance");
				// Null entries and duplicate keys throw InvalidRequest before any native read.
				var ids = new HashSet<string>(StringComparer.Ordinal);
				foreach (var t in threads) {
					if (t == null || !ids.Add(t.Key))
						throw InvalidRequest("duplicate thread identity");
				}
				// Every candidate and every worker placement of the plan must appear in this
				// snapshot.
				foreach (var choice in requested.Choices) {
					if (!ids.Contains(choice.Thread.Key))
						throw InvalidRequest("candidate absent from original thread input");
				}
				foreach (var placement in requested.WorkerPlacements) {
					if (!ids.Contains(placement.Thread.Key))
						throw InvalidRequest("辅助成员未出现在首次完整线程快照中");
				}
				// Unchanged coverage was judged against the old plan's masks, so it is discarded
				// before the new plan takes effect.
				ResetUnchanged();
				plan = requested;
				return ApplyThreads(threads, coverage);
			});
		}
		/// <summary>
		/// Reads machine topology under the gate and builds a plan for the gate's target. Worker
		/// mode follows the lease: AvoidWorkers when it allows workers, else KeepWorkers. Unlike
		/// RunForward it rethrows, after recording lastFailureKind, Detail and, for
		/// NotSupportedException, the Unsupported status.
		/// </summary>
		internal HardThreadPlan CreatePlan(HardThreadChoice[] choices,
			bool requireWorkerCoverage = false,
			bool preserveOriginalMasks = false,
			HardThreadChoice[] workerPlacements = null,
			bool sharedCandidate = false,
			bool selectedWorkersOnly = false,
			bool floatingCandidates = false) {
			if (disposed) throw new ObjectDisposedException("hard thread session");
			using (gate.EnterUse()) {
			BeginOperation();
			try {
				RequireForwardAuthority();
				// A target with a zero allowed mask may not be written, so no plan is built for
				// it.
				if (gate.Target.AllowedMask == 0UL) {
					throw new InvalidOperationException("此目标没有亲和性写入权限");
				}
				HardThreadMachine machine = native.ReadMachine();
				if (machine == null || machine.Read != HardThreadRead.Known) {
					throw new HardThreadOperationException(
						HardThreadFailureKind.ObservationUnavailable,
						"original process observation unavailable", false);
				}
				return HardThreadPlan.Create(
					gate.Target, machine, choices,
					gate.AllowWorkers ? HardThreadWorkerMode.AvoidWorkers :
					HardThreadWorkerMode.KeepWorkers, requireWorkerCoverage,
					preserveOriginalMasks, workerPlacements, sharedCandidate,
					selectedWorkersOnly, floatingCandidates);
			} catch (Exception exception) {
				// Untyped exceptions from plan creation are classed as InvalidRequest.
				HardThreadOperationException typed =
					exception as HardThreadOperationException;
				lastFailureKind = typed == null ? HardThreadFailureKind.InvalidRequest
					: typed.Kind;
				if (exception is NotSupportedException) Status = HardThreadStatus.Unsupported;
				Detail = exception.Message;
				throw;
			}
			}
		}
		/// <summary>
		/// Read-only check that, for a KeepWorkers plan in AppliedCandidates status, every
		/// candidate is still bound as recorded. It builds an owner map from non-terminal rows and
		/// unchanged placements and requires exactly one entry per candidate. It then rereads the
		/// process scope and each candidate. Only when all match are candidates confirmed in
		/// verified. Any exception becomes Unavailable carrying its type and message.
		/// </summary>
		internal HardThreadCandidateAudit AuditCandidates(out string detail) {
			detail = "";
			try {
				using (gate.EnterUse()) {
					BeginOperation(); RequireForwardAuthority();
					var reads = native as IHardThreadCandidateReads;
					// A zero journal revision is accepted only when the plan preserves original
					// masks, since then all candidates may be unchanged placements that never
					// produced a saved row.
					if (reads == null || plan == null ||
						plan.WorkerMode != HardThreadWorkerMode.KeepWorkers ||
						Status != HardThreadStatus.AppliedCandidates ||
						journal == null ||
						(journal.Revision <= 0L && !plan.PreserveOriginalMasks) ||
						journal.Target == null ||
						!journal.Target.Same(gate.Target) ||
						!plan.Target.Same(gate.Target)) {
						return AuditResult(HardThreadCandidateAudit.Unavailable,
							"no supported applied candidate-only scope", out detail);
					}
					var choices = plan.Choices;
					var owned = new Dictionary<string, HardThreadReceipt>(
						StringComparer.Ordinal);
					// Each non-terminal row must be an Applied candidate receipt with admissible
					// original masks, no group change, and an applied mask equal to the plan mask
					// both alone and from its captured value. Any ordinary worker row therefore
					// makes the audit unavailable.
					foreach (var row in journal.Rows) {
						if (row.Terminal) continue;
						if (row.Thread == null || row.Phase != HardThreadPhase.Applied ||
							!row.PreviousKnown || !plan.IsCandidate(row.Thread) ||
							row.Group != plan.Group || row.Applied != plan.MaskFor(row.Thread) ||
							!OriginalMaskAdmissible(row.Captured) ||
							!OriginalMaskAdmissible(row.Previous) ||
							row.PreviousGroup != row.Group ||
							row.Applied != plan.MaskFor(row.Thread, row.Captured) ||
							owned.ContainsKey(row.Thread.Key))
							return AuditResult(HardThreadCandidateAudit.Unavailable,
								"candidate ownership is not durably applied", out detail);
						owned.Add(row.Thread.Key, row);
					}
					// Unchanged placements count only when the plan preserves original masks. A
					// thread present both as a row and as a placement is rejected as a duplicate.
					foreach (var row in UnchangedPlacements()) {
						if (!plan.PreserveOriginalMasks || row.Thread == null ||
							!plan.IsCandidate(row.Thread) || row.Group != plan.Group ||
							row.Applied != plan.MaskFor(row.Thread, row.Captured) ||
							owned.ContainsKey(row.Thread.Key))
							return AuditResult(HardThreadCandidateAudit.Unavailable,
								"unchanged candidate coverage is invalid", out detail);
						owned.Add(row.Thread.Key, row);
					}
					// For example, two choices with one Applied row and no placement give 1 != 2
					// and report incomplete ownership.
					if (owned.Count != choices.Length)
						return AuditResult(HardThreadCandidateAudit.Unavailable,
							"candidate ownership is incomplete", out detail);
					var process = reads.ReadProcessScope();
					if (process == null || process.Read == HardThreadRead.Unknown)
						return AuditResult(HardThreadCandidateAudit.Unavailable,
							"original process scope is unavailable", out detail);
					if (process.Read == HardThreadRead.Gone)
						return AuditResult(HardThreadCandidateAudit.Gone,
							"original process exited", out detail);
					if (process.Read != HardThreadRead.Known)
						return AuditResult(HardThreadCandidateAudit.Unavailable,
							"original process scope is unreadable", out detail);
					// Any drift in process scope is reported as Changed: another group count or
					// group, a different process mask, process default CPU Sets, or an allowed bit
					// outside the current process mask.
					if (process.GroupCount != 1 || process.Group != plan.Group ||
						process.ProcessMask != plan.ProcessMask ||
						!process.CpuSetsEmpty || (gate.Target.AllowedMask &
						~process.ProcessMask) != 0UL) {
						return AuditResult(HardThreadCandidateAudit.Changed,
							"original process range, group or CPU Sets changed", out detail);
					}
					var facts = new List<string>();
					foreach (var choice in choices) {
						HardThreadReceipt row;
						if (!owned.TryGetValue(choice.Thread.Key, out row)) {
							return AuditResult(HardThreadCandidateAudit.Unavailable,
								"original candidate receipt is missing", out detail);
						}
						HardThreadObserved thread = native.ReadThread(choice.Thread);
						if (thread == null || thread.Read == HardThreadRead.Unknown)
							return AuditResult(HardThreadCandidateAudit.Unavailable,
								"original candidate is unavailable", out detail);
						if (thread.Read == HardThreadRead.Gone)
							return AuditResult(HardThreadCandidateAudit.Gone,
								"original candidate exited", out detail);
						if (thread.Read != HardThreadRead.Known)
							return AuditResult(HardThreadCandidateAudit.Unavailable,
								"original candidate is unreadable", out detail);
						// Compares with the receipt's Applied mask, which for an unchanged
						// placement equals the thread's original observed mask.
						if (thread.Group != row.Group || thread.Mask != row.Applied ||
							!thread.CpuSetsEmpty) {
							return AuditResult(HardThreadCandidateAudit.Changed,
								"original candidate range, group or CPU Sets changed", out detail);
						}
						facts.Add("TID=" + choice.Thread.Tid +
							" affinity=0x" + thread.Mask.ToString("X") +
							" group=" + thread.Group + " priorityLevel(raw)=" +
							(thread.ThreadPriorityKnown ? thread.ThreadPriorityLevel.ToString(
								CultureInfo.InvariantCulture) : "unreadable"));
					}
					// Authority is rechecked after all reads and before any confirmation, so a
					// revoked lease leaves verified untouched; the failure lands in the catch as
					// Unavailable.
					RequireForwardAuthority();
					foreach (var choice in choices) Confirm(owned[choice.Thread.Key]);
					return AuditResult(HardThreadCandidateAudit.Verified,
						string.Join("; ", facts.ToArray()) +
						"; processPriorityClass(raw)=" + (process.ProcessPriorityClassKnown ?
							"0x" + process.ProcessPriorityClass.ToString("X") : "unreadable"),
						out detail);
				}
			} catch (Exception exception) {
				return AuditResult(HardThreadCandidateAudit.Unavailable,
					"candidate audit unavailable: " + exception.GetType().Name + ": " +
					exception.Message, out detail);
			}
		}
		/// <summary>
		/// Writes the reason both to the out parameter and to Detail. Only Verified clears
		/// lastFailureKind; Changed and Gone, like Unavailable, record ObservationUnavailable.
		/// </summary>
		HardThreadCandidateAudit AuditResult(HardThreadCandidateAudit result,
			string reason, out string detail) {
			detail = Detail = reason;
			lastFailureKind = result == HardThreadCandidateAudit.Verified
				? HardThreadFailureKind.None : HardThreadFailureKind.ObservationUnavailable;
			return result;
		}
		/// <summary>
		/// Periodic forward pass for an applied plan. It rereads owned rows and unchanged
		/// placements, writes back drifted owned rows, and drops exited or unreadable ordinary
		/// workers. It then admits input threads that have no placement yet. When worker coverage
		/// is required and the complete input is already covered, reads run in one placement batch
		/// and confirmations wait until the batch completes. Otherwise each matching row is
		/// confirmed as it is read.
		/// </summary>
		internal bool AdmitNewThreads(HardThreadIdentity[] threads,
			HardThreadCoverage coverage) {
			if (threads != null) threads = (HardThreadIdentity[])threads.Clone();
			return RunForward(() => {
				skipNote = null;
				RequireForwardAuthority();
				// While a reclamation commit is unverified, the stored journal may hold either
				// version. Admission therefore returns false without reloading, until
				// MaintainApplied settles it.
				if (WorkerReclamationPending) {
					Detail = "已退出普通线程的账本提交尚未核验，暂停新线程接纳；" +
						workerReclamationDetail;
					lastFailureKind = HardThreadFailureKind.ObservationUnavailable;
					return false;
				}
				ReloadForForward();
				// Reload can reveal rows that need recovery. That state is reported as a
				// RecoveryPending failure that requests no restore.
				if (Status == HardThreadStatus.RecoveryPending) {
					throw new HardThreadOperationException(
						HardThreadFailureKind.RecoveryPending,
						"original owned recovery is pending", false);
				}
				// Only Applied, CoveragePending and AppliedCandidates plans accept new threads.
				if (plan == null || (Status != HardThreadStatus.Applied &&
					Status != HardThreadStatus.CoveragePending &&
					Status != HardThreadStatus.AppliedCandidates)) {
					throw InvalidRequest("no active original plan");
				}
				ValidateInput(threads, coverage);
				// The placement reader is used only under RequireWorkerCoverage. A null reader
				// falls back to full ReadThread calls.
				var reader = plan.RequireWorkerCoverage
					? native as IHardThreadPlacementReads : null;
				var exitedWorkers = new HashSet<string>(
					StringComparer.Ordinal);
				var uncovered = new HashSet<string>(StringComparer.Ordinal);
				string reassertion = null;
				int written = 0;
				// Batch mode is chosen from the input as given. The same CompleteOwnedInput test
				// is repeated after exited and uncovered threads are removed.
				var scopedReader = plan.RequireWorkerCoverage &&
					coverage == HardThreadCoverage.Complete &&
					CompleteOwnedInput(threads) ?
					native as IHardThreadPlacementBatchReads : null;
				IHardThreadPlacementBatch audit = null;
				try {
					if (scopedReader != null) {
						audit = scopedReader.BeginPlacementBatch();
						// A batch that cannot be opened is reported as RecoveryPending without a
						// restore.
						if (audit == null) throw new HardThreadOperationException(
							HardThreadFailureKind.RecoveryPending,
							"placement audit scope unavailable", false);
						reader = audit;
					}
				// Walks owned rows in journal order. Exited workers awaiting reclamation are not
				// read again; they are only collected so they can be filtered from the input.
				for (int index = 0; index < journal.Rows.Count; index++) {
					HardThreadReceipt row = journal.Rows[index];
					if (row.Terminal) continue;
					if (exitedClearWorkers.Contains(row.Thread.Key)) {
						exitedWorkers.Add(row.Thread.Key);
						continue;
					}
					HardThreadObserved current = reader == null ?
						native.ReadThread(row.Thread) :
						reader.ReadPlacement(row.Thread);
					// The row cannot be trusted if it is not in the Applied phase or its read is
					// neither Known nor Gone. An Applied ordinary worker row with a known previous
					// value is marked uncovered and skipped under worker coverage. Any other row
					// stops the pass with RecoveryPending.
					if (row.Phase != HardThreadPhase.Applied || current == null ||
						(current.Read != HardThreadRead.Known &&
						current.Read != HardThreadRead.Gone)) {
						Forget(row.Thread);
						if (ClearCoreWorker(row)) {
							uncovered.Add(row.Thread.Key);
							NoteSkip("owned thread observation is unavailable",
								row.Thread, current);
							continue;
						}
						throw new HardThreadOperationException(
							HardThreadFailureKind.RecoveryPending,
							"owned thread observation is unavailable" +
								ThreadFact(row.Thread, current), false);
					}
					// An exited owned thread is saved as Gone. A candidate exit aborts with a
					// recovering failure. An exited worker is filtered from the input under worker
					// coverage, or else downgrades the coverage to Partial.
					if (current.Read == HardThreadRead.Gone) {
						Forget(row.Thread);
						row.Phase = HardThreadPhase.Gone; Save();
						if (plan.IsCandidate(row.Thread))
							throw new HardThreadOperationException(
								HardThreadFailureKind.ObservationUnavailable,
								"original candidate exited", true);
						if (plan.RequireWorkerCoverage) exitedWorkers.Add(row.Thread.Key);
						else coverage = HardThreadCoverage.Partial;
						continue;
					}
					// The binding is unchanged. It is confirmed now, unless the batch path defers
					// confirmation until audit.Complete succeeds.
					if (current.CpuSetsEmpty && current.Group == row.Group &&
						current.Mask == row.Applied) {
						if (scopedReader == null) Confirm(row);
						continue;
					}
					// Only the first drift description is kept. written counts the rows actually
					// written back.
					string description = reassertion ?? DescribeExternalChange(row, current);
					// Returns null on success, otherwise a reason. On failure an eligible ordinary
					// worker becomes uncovered and the pass goes on, while a candidate or
					// placement aborts with a recovering failure.
					string writeBackStatus = ReassertOwned(row, current);
					if (writeBackStatus != null) {
						Forget(row.Thread);
						if (ClearCoreWorker(row)) {
							uncovered.Add(row.Thread.Key);
							reassertion = description + "；写回未完成，标为覆盖不足：" + writeBackStatus;
							NoteSkip("owned thread write-back incomplete (" + writeBackStatus + ")", row.Thread, current);
							continue;
						}
						throw new HardThreadOperationException(
							HardThreadFailureKind.ObservationUnavailable, "owned thread state changed externally (" +
							writeBackStatus + "): " + description +
							ThreadFact(row.Thread, current), true);
					}
					reassertion = description; written++;
					if (scopedReader == null) Confirm(row);
				}
				// Unchanged placements are checked after the owned rows. Their write count is
				// added, and reassertion carries the first message.
				written += AuditUnchangedPlacements(threads, reader,
					exitedWorkers, scopedReader != null, ref reassertion);
				// After audit.Complete confirms process identity, every surviving owned row and
				// every unchanged placement is confirmed. Uncovered and exited rows stay
				// unconfirmed.
				if (scopedReader != null) {
					audit.Complete();
					foreach (var row in journal.Rows) {
						if (!row.Terminal && !uncovered.Contains(row.Thread.Key) &&
							!exitedWorkers.Contains(row.Thread.Key))
							Confirm(row);
					}
					bool gateTaken = false;
					try {
						Monitor.Enter(factsGate, ref gateTaken);
						foreach (var row in unchangedPlacementIndex.Values)
							Confirm(row);
					} finally { if (gateTaken) Monitor.Exit(factsGate); }
				}
				} catch {
					// In the batch path confirmations were deferred, so a failure clears all
					// verified facts rather than leaving facts from before the batch.
					if (scopedReader != null) {
						bool gateTaken = false;
						try {
							Monitor.Enter(factsGate, ref gateTaken);
							verified.Clear();
						} finally { if (gateTaken) Monitor.Exit(factsGate); }
					}
					throw;
				} finally { if (audit != null) audit.Dispose(); }
				if (reassertion != null)
					LastReassertion = reassertion + "; written back " + written;
				// Exited and uncovered threads leave the input before admission, and uncovered
				// ones also force Partial coverage.
				if (exitedWorkers.Count != 0) {
					threads = Array.FindAll(threads, thread =>
						!exitedWorkers.Contains(thread.Key));
				}
				if (uncovered.Count != 0) {
					threads = Array.FindAll(threads,
						thread => !uncovered.Contains(thread.Key));
					coverage = HardThreadCoverage.Partial;
				}
				// If the cleaned input is complete and fully covered, no thread needs a write. The
				// pass revalidates the input, machine and authority and completes without calling
				// ApplyThreads.
				if (plan.RequireWorkerCoverage &&
					coverage == HardThreadCoverage.Complete &&
					CompleteOwnedInput(threads)) {
					ValidateInput(threads, coverage);
					ReadValidatedMachine();
					RequireForwardAuthority();
					return CompleteApply(false);
				}
				return ApplyThreads(threads, coverage);
			});
		}
		/// <summary>
		/// Marks an ordinary worker row under worker coverage that is Applied with a known previous
		/// value. Only such rows may be dropped from coverage instead of failing the pass.
		/// </summary>
		bool ClearCoreWorker(HardThreadReceipt row) {
			return plan.RequireWorkerCoverage &&
				!plan.IsCandidate(row.Thread) && !plan.IsWorkerPlacement(row.Thread) &&
				row.Phase == HardThreadPhase.Applied && row.PreviousKnown;
		}
		/// <summary>
		/// True only if every input thread has an Applied placement, from the journal or the
		/// unchanged index, in the plan group with the plan mask derived from its captured value.
		/// An empty input returns true.
		/// </summary>
		bool CompleteOwnedInput(HardThreadIdentity[] threads) {
			foreach (var thread in threads) {
				var row = FindPlacement(thread);
				if (row == null || row.Phase != HardThreadPhase.Applied ||
					!row.PreviousKnown || row.Group != plan.Group ||
					row.Applied != plan.MaskFor(thread, row.Captured))
					return false;
			}
			return true;
		}
		/// <summary>
		/// Rechecks each unchanged placement and returns how many were written. A placement missing
		/// from the input is forgotten, and an exited non-candidate is forgotten and reported as
		/// exited. Under worker coverage an unreadable ordinary worker is excluded; other read
		/// failures throw. Floating candidates and workers that drifted inside plan.Workers are
		/// re-remembered with their new mask. Any other drift goes through ReassertUnchanged, which
		/// creates a journal row.
		/// </summary>
		int AuditUnchangedPlacements(HardThreadIdentity[] threads,
			IHardThreadPlacementReads reads, HashSet<string> exitedWorkers,
			bool deferConfirmation, ref string message) {
			int written = 0;
			var rows = UnchangedPlacements();
			var input = new HashSet<string>(StringComparer.Ordinal);
			foreach (var thread in threads) input.Add(thread.Key);
			foreach (var row in rows) {
				if (!input.Contains(row.Thread.Key)) {
					ForgetUnchanged(row.Thread); continue;
				}
				HardThreadObserved current = reads == null ?
					native.ReadThread(row.Thread) : reads.ReadPlacement(row.Thread);
				// Only a Gone read of a non-candidate is absorbed here. An exited candidate
				// reaches readFailure and throws.
				if (current != null && current.Read == HardThreadRead.Gone &&
					!plan.IsCandidate(row.Thread)) {
					ForgetUnchanged(row.Thread);
					exitedWorkers.Add(row.Thread.Key);
					continue;
				}
				string readFailure = PlacementReadFailure(row, current);
				if (readFailure != null && plan.RequireWorkerCoverage &&
					!plan.IsCandidate(row.Thread)) {
					ForgetUnchanged(row.Thread);
					excludedWorkers.Add(row.Thread.Key);
					NoteSkip("unchanged thread coverage changed or became unavailable" +
						"；原因=" + readFailure, row.Thread, current);
					continue;
				}
				// With SelectedWorkersOnly the placement is kept and the exception does not
				// request recovery. Otherwise it is forgotten and recovery is requested.
				if (readFailure != null) {
					if (!plan.SelectedWorkersOnly)
						ForgetUnchanged(row.Thread);
					throw new HardThreadOperationException(
						HardThreadFailureKind.ObservationUnavailable,
						"unchanged thread coverage changed or became unavailable" +
							"；原因=" + readFailure +
							ThreadFact(row.Thread, current),
						!plan.SelectedWorkersOnly);
				}
				if (FloatingCandidate(row.Thread)) {
					RememberUnchanged(row.Thread, current, deferConfirmation);
					continue;
				}
				// Example: plan.Workers = 0xF0, and an ordinary worker recorded at 0x30 now reads
				// 0x10. Since 0x10 & ~0xF0 = 0, the new mask is accepted as coverage without a
				// write. A read of 0x01 would go to ReassertUnchanged instead.
				if (current.Mask != row.Applied) {
					if (!plan.IsCandidate(row.Thread) &&
						!plan.IsWorkerPlacement(row.Thread) &&
						current.Mask != 0UL &&
						(current.Mask & ~plan.Workers) == 0UL) {
						RememberUnchanged(row.Thread, current, deferConfirmation);
						continue;
					}
					// attempted stays false until just before the native Set, so unconfirmed means
					// no write was tried and the failure was an observation or authority one.
					bool attempted = false;
					try {
						HardThreadReceipt placement = ReassertUnchanged(row, current,
							out attempted);
						message = message ?? "unchanged thread TID " + row.Thread.Tid +
							" applied=0x" + row.Applied.ToString("X") + " observed=0x" +
							current.Mask.ToString("X");
						written++;
						if (!deferConfirmation) Confirm(placement);
					} catch (Exception error) {
						HardThreadOperationException typed =
							error as HardThreadOperationException;
						bool unconfirmed = !attempted && typed != null &&
							(typed.Kind == HardThreadFailureKind.ObservationUnavailable ||
							typed.Kind == HardThreadFailureKind.AuthorityUnavailable);
						// An ordinary worker that failed before any write, and has no journal row,
						// is excluded and skipped instead of failing the pass.
						if (plan.RequireWorkerCoverage &&
							!plan.IsCandidate(row.Thread) &&
							!plan.IsWorkerPlacement(row.Thread) && unconfirmed &&
							Find(row.Thread) == null) {
							ForgetUnchanged(row.Thread); excludedWorkers.Add(row.Thread.Key);
							NoteSkip("unchanged thread coverage changed or became unavailable" +
								"；纠正失败=" + error.Message, row.Thread, current);
							continue;
						}
						// With SelectedWorkersOnly, a failure before any write puts the original
						// placement back without its verified fact, so a later pass can retry. If
						// a journal row already exists, the index is left alone.
						if (plan.SelectedWorkersOnly && unconfirmed) {
							if (Find(row.Thread) == null) {
								bool gateTaken = false;
								try {
									Monitor.Enter(factsGate, ref gateTaken);
									unchangedPlacementIndex[row.Thread.Key] = row;
									verified.Remove(row.Thread.Key);
								} finally {
									if (gateTaken) Monitor.Exit(factsGate);
								}
							}
						} else
							ForgetUnchanged(row.Thread);
						// Recovery is requested unless the plan is SelectedWorkersOnly and no
						// write was attempted.
						throw new HardThreadOperationException(typed == null ?
							HardThreadFailureKind.WriteOrDurabilityFault : typed.Kind,
							"unchanged thread coverage changed or became unavailable" +
							"；纠正失败=" + error.Message + ThreadFact(row.Thread, current),
							!plan.SelectedWorkersOnly || !unconfirmed);
					}
					continue;
				}
				if (!deferConfirmation) Confirm(row);
			}
			return written;
		}
		/// <summary>
		/// Writes an owned row's Applied mask back after drift and returns null or a reason. It
		/// needs a known previous value and admission from PrepareReassertion and
		/// CorrectionWriteAdmission. It then requires the value the write replaced to equal the
		/// pre-write read, and the readback to show the applied mask. The row's recorded previous
		/// value is not changed, so a restore still targets the original.
		/// </summary>
		string ReassertOwned(HardThreadReceipt row, HardThreadObserved current) {
			if (!row.PreviousKnown) return "receipt cannot be written back";
			string admission = PrepareReassertion(row, current);
			if (admission != null) return admission;
			var beforeWrite = native.ReadThread(row.Thread);
			admission = CorrectionWriteAdmission(row, current, beforeWrite);
			if (admission != null) return admission;
			lastOperationNativeAttempt = true;
			ushort group; ulong mask;
			if (!native.Set(row.Thread, row.Group, row.Applied, out group, out mask))
				return "write-back refused";
			// A replaced value different from the pre-write read means the thread changed between
			// read and write, so the write-back is reported as not established.
			if (group != beforeWrite.Group || mask != beforeWrite.Mask)
				return "write-back previous value changed during native apply";
			var actual = native.ReadThread(row.Thread);
			if (PlacementReadFailure(row, actual) != null || actual.Mask != row.Applied)
				return "write-back readback unconfirmed" + ThreadFact(row.Thread, actual);
			RequireForwardAuthority(); return null;
		}
		/// <summary>
		/// Builds the drift message: the role, TID, applied and actual masks, a marker when the
		/// actual mask is the whole process mask, any group change, and any thread CPU Sets.
		/// </summary>
		string DescribeExternalChange(HardThreadReceipt row,
			HardThreadObserved current) {
			return (plan.IsCandidate(row.Thread) ? "关键线程" : "工作线程") +
				" TID " + row.Thread.Tid +
				" 已应用=0x" + row.Applied.ToString("X") +
				" 实际=0x" + current.Mask.ToString("X") +
				(current.Mask == plan.ProcessMask ? "（进程范围）" : "") +
				(current.Group == row.Group ? "" :
					" 处理器组=" + row.Group + "->" + current.Group) +
				(current.CpuSetsEmpty ? "" : " 已设置线程 CPU Sets");
		}
		/// <summary>
		/// Wraps every forward operation: it checks disposal, enters the gate, resets per-operation
		/// state and runs the action. Exceptions other than ObjectDisposedException go to
		/// FailOperation, and PruneTransientReads runs after every action. The outer catch covers
		/// failures in entering or leaving the gate itself, which report AuthorityUnavailable and
		/// return false without restoring.
		/// </summary>
		bool RunForward(Func<bool> action) {
			if (disposed) throw new ObjectDisposedException("hard thread session");
			try { using (gate.EnterUse()) {
				BeginOperation();
				try { return action(); }
				catch (ObjectDisposedException) { throw; }
				catch (Exception exception) { return FailOperation(exception); }
				finally { PruneTransientReads(); } } }
			catch (ObjectDisposedException) { throw; }
			catch (Exception authority) {
				lastFailureKind = HardThreadFailureKind.AuthorityUnavailable;
				lastOperationWriteIntent = false;
				lastOperationNativeAttempt = false;
				Detail = "original coordination gate unavailable: " + authority.Message;
				return false;
			}
		}
		/// <summary>
		/// Invalid requests never trigger a restore.
		/// </summary>
		static HardThreadOperationException InvalidRequest(string message) {
			return new HardThreadOperationException(
				HardThreadFailureKind.InvalidRequest, message, false);
		}
		/// <summary>
		/// Closes cached thread handles of threads that have neither a non-terminal journal row nor
		/// an unchanged placement. When no plan is installed, unchanged coverage is cleared first,
		/// so only handles of pending rows remain. Failures only append to Detail.
		/// </summary>
		void PruneTransientReads() {
			if (plan == null) ResetUnchanged();
			var reads = native as IHardThreadTransientReads;
			if (reads == null) return;
			try {
				var retained = new List<string>();
				foreach (var row in journal.Rows) {
					if (!row.Terminal) retained.Add(row.Thread.Key);
				}
				bool placementGateTaken = false;
				try {
					Monitor.Enter(factsGate, ref placementGateTaken);
					foreach (var key in unchangedPlacementIndex.Keys) retained.Add(key);
				} finally { if (placementGateTaken) Monitor.Exit(factsGate); }
				if (!reads.ReleaseUnowned(retained.ToArray()))
					Detail += "; some transient query handles did not close";
			} catch { Detail += "; transient query cleanup unavailable"; }
		}
		/// <summary>
		/// Any store or index failure during reload becomes RecoveryPending without a restore
		/// request.
		/// </summary>
		void ReloadForForward() {
			try { Reload(); } catch (Exception error) {
				throw new HardThreadOperationException(
					HardThreadFailureKind.RecoveryPending,
					"original ledger cannot be observed: " + error.Message, false);
			}
		}
		/// <summary>
		/// Turns an operation exception into false. Untyped exceptions count as
		/// WriteOrDurabilityFault and request recovery. A recovering failure restores what it can
		/// and puts the error ahead of the restore detail. If everything was restored after a write
		/// or durability fault, the status becomes Conflict. A non-recovering failure only sets
		/// status: RecoveryPending for that kind, Failed for invalid requests or Restored when no
		/// rows remain, and otherwise leaves the status as it is.
		/// </summary>
		bool FailOperation(Exception error) {
			HardThreadOperationException typed =
				error as HardThreadOperationException;
			HardThreadFailureKind kind = typed == null ? HardThreadFailureKind.WriteOrDurabilityFault
				: typed.Kind;
			bool recover = typed == null || typed.Recover;
			string detail = error.Message;
			if (recover) {
				if (RestoreInternal(false) &&
					kind == HardThreadFailureKind.WriteOrDurabilityFault)
					Status = HardThreadStatus.Conflict;
				Detail = detail + "; " + Detail;
			} else {
				if (kind == HardThreadFailureKind.RecoveryPending)
					Status = HardThreadStatus.RecoveryPending;
				else if (!Pending()) Status = kind == HardThreadFailureKind.InvalidRequest
					? HardThreadStatus.Failed : HardThreadStatus.Restored;
				Detail = detail;
			}
			lastFailureKind = kind; return false;
		}
		/// <summary>
		/// Under worker coverage, a non-candidate, explicit worker placements included, whose read
		/// says Gone loses its verified fact. If it owns a row, that row is saved as Gone. Returns
		/// true so callers skip the thread.
		/// </summary>
		bool RetireConfirmedWorkerExit(HardThreadIdentity thread, HardThreadObserved observed) {
			if (!plan.RequireWorkerCoverage || plan.IsCandidate(thread) ||
				observed == null || observed.Read != HardThreadRead.Gone)
				return false;
			Forget(thread);
			var row = Find(thread);
			if (row != null) {
				row.Phase = HardThreadPhase.Gone;
				Save();
			}
			return true;
		}
		/// <summary>
		/// Checks input bounds before any native read: at most 512 threads. Non-candidates are
		/// refused for CandidatesOnly coverage, for KeepWorkers plans or leases without worker
		/// authority, and in SelectedWorkersOnly plans unless they are explicit placements. It
		/// counts threads without a placement (newOriginal), the non-candidates among them
		/// (newWorkers), and threads covered only by unchanged placements (owned).
		/// </summary>
		void ValidateInput(HardThreadIdentity[] threads, HardThreadCoverage coverage) {
			if (threads == null || threads.Length > 512 ||
				!Enum.IsDefined(typeof(HardThreadCoverage), coverage))
				throw InvalidRequest("bounded known thread input required");
			if (plan.WorkerMode == HardThreadWorkerMode.AvoidWorkers &&
				!gate.AllowWorkers)
				throw new HardThreadOperationException(
					HardThreadFailureKind.AuthorityUnavailable,
					"original worker authority revoked", true);
			var ids = new HashSet<string>(StringComparer.Ordinal);
			int owned = 0, newOriginal = 0;
			int newWorkers = 0;
			foreach (var thread in threads) {
				if (thread == null || !ids.Add(thread.Key))
					throw InvalidRequest("duplicate new thread identity");
				if (!plan.IsCandidate(thread)) {
					if (plan.SelectedWorkersOnly && !plan.IsWorkerPlacement(thread))
						throw InvalidRequest("显式工作组输入包含未获准的线程身份");
					if (coverage == HardThreadCoverage.CandidatesOnly)
						throw InvalidRequest("candidate coverage cannot include workers");
					if (!gate.AllowWorkers ||
						plan.WorkerMode != HardThreadWorkerMode.AvoidWorkers)
						throw InvalidRequest("original candidate-only scope refuses worker identities");
					if (FindPlacement(thread) == null) newWorkers++;
				}
				if (FindPlacement(thread) == null) newOriginal++;
				else if (Find(thread) == null) owned++;
			}
			// Without worker coverage at most 8 new workers are admitted per call, or 32 for
			// SelectedWorkersOnly. The row bound also counts unchanged placements, since each may
			// become a journal row. Example: 500 rows + 10 unchanged + 3 new = 513 > 512 is
			// refused.
			int newWorkerLimit = plan.SelectedWorkersOnly ? 32 : 8;
			if ((!plan.RequireWorkerCoverage && newWorkers > newWorkerLimit) ||
				journal.Rows.Count + owned + newOriginal > 512)
				throw InvalidRequest("bounded worker batch required (input=" +
					threads.Length + " rows=" + journal.Rows.Count +
					" new=" + newOriginal + " workers=" + newWorkers + ")");
			// Complete coverage also forbids CandidatesOnly and requires every candidate to be in
			// the snapshot.
			if (plan.RequireWorkerCoverage) {
				if (coverage == HardThreadCoverage.CandidatesOnly ||
					newOriginal + journal.Rows.Count + owned > 512)
					throw InvalidRequest("complete bounded worker snapshot required (coverage=" +
						coverage + " input=" + threads.Length + " rows=" +
						journal.Rows.Count + " new=" + newOriginal + ")");
				foreach (var choice in plan.Choices) {
					if (!ids.Contains(choice.Thread.Key))
						throw InvalidRequest(
							"complete snapshot is missing an original candidate");
				}
			}
		}
		/// <summary>
		/// Confirms the process scope still matches the plan, then rebuilds the plan from fresh
		/// topology and compares its worker and process masks. Failures request recovery only when
		/// rows are already pending, so a failure before any write does not restore.
		/// </summary>
		HardThreadMachine ReadValidatedMachine() {
			HardThreadMachine machine = native.ReadMachine();
			if (machine == null || machine.Read != HardThreadRead.Known)
				throw new HardThreadOperationException(
					HardThreadFailureKind.ObservationUnavailable,
					"original process observation unavailable", Pending());
			if (machine.GroupCount != 1 || machine.Group != plan.Group ||
				!machine.CpuSetsEmpty || machine.ProcessMask != plan.ProcessMask ||
				(gate.Target.AllowedMask & ~machine.ProcessMask) != 0UL)
				throw new HardThreadOperationException(
					HardThreadFailureKind.AuthorityUnavailable,
					"original process scope changed", Pending());
			HardThreadPlan current;
			try {
				current = HardThreadPlan.Create(gate.Target, machine, plan.Choices,
					plan.WorkerMode, plan.RequireWorkerCoverage,
					plan.PreserveOriginalMasks, plan.WorkerPlacements,
					plan.SharedCandidate, plan.SelectedWorkersOnly,
					plan.FloatingCandidates);
			} catch (Exception error) {
				throw new HardThreadOperationException(
					HardThreadFailureKind.AuthorityUnavailable,
					"native topology cannot admit the original plan: " + error.Message,
					Pending());
			}
			if (current.Workers != plan.Workers || current.ProcessMask != plan.ProcessMask)
				throw InvalidRequest("plan physical topology differs from the native admission");
			return machine;
		}
		/// <summary>
		/// Uses the adapter's process-scope read when it offers one. ReadMachine also reads the
		/// physical core topology.
		/// </summary>
		HardThreadMachine ReadWriteScope() {
			var reads = native as IHardThreadCandidateReads;
			return reads == null ? native.ReadMachine() : reads.ReadProcessScope();
		}
		/// <summary>
		/// Admits each input thread that has no placement yet. Under coverage or preserved masks, a
		/// preflight reads every new thread, skips blocked, exited or constrained ordinary workers,
		/// and puts workers before candidates. Under worker coverage, every admitted worker is
		/// reread before the first candidate is written. Each write runs: ApplyIntent, save,
		/// reread, native Set, PreviousRecorded, save, readback, Applied. The final Applied save is
		/// deferred through pendingApplied.
		/// </summary>
		bool ApplyThreads(HardThreadIdentity[] threads, HardThreadCoverage coverage) {
			ValidateInput(threads, coverage);
			var machine = ReadValidatedMachine();
			var skipped = new HashSet<string>(StringComparer.Ordinal);
			if (plan.RequireWorkerCoverage || plan.PreserveOriginalMasks) {
				var admissible = new List<HardThreadIdentity>(threads.Length);
				foreach (var thread in threads) {
					// A worker that would be admitted for the first time is skipped once the
					// budget blocks it. Candidates are never blocked.
					if (FindPlacement(thread) == null &&
						workerAdmissionBudget.Blocked(thread) && !plan.IsCandidate(thread)) {
						skipped.Add(thread.Key);
						NoteSkip("普通线程首次准入预算已耗尽，本阶段不再尝试", thread, null);
						continue;
					}
					if (FindPlacement(thread) == null) {
					var observed = native.ReadThread(thread);
					if (RetireConfirmedWorkerExit(thread, observed)) continue;
					if (observed == null || observed.Read != HardThreadRead.Known ||
						!observed.CpuSetsEmpty || observed.Group != plan.Group ||
						!OriginalMaskAdmissible(observed.Mask) ||
						plan.MaskFor(thread, observed.Mask) == 0UL) {
						// Candidates, and explicit placements outside SelectedWorkersOnly, cannot
						// be skipped. A failing preflight aborts, requesting recovery only if rows
						// are already pending.
						if (plan.IsCandidate(thread) ||
							(plan.IsWorkerPlacement(thread) && !plan.SelectedWorkersOnly))
							throw new HardThreadOperationException(
								HardThreadFailureKind.ObservationUnavailable,
								(plan.IsCandidate(thread) ? "candidate" : "auxiliary worker") +
								" preflight unavailable or externally constrained" +
								ThreadFact(thread, observed), Pending());
						skipped.Add(thread.Key); RejectUnwrittenWorker(thread);
						NoteSkip("worker preflight unavailable or externally constrained",
							thread, observed); lastFailureKind =
							HardThreadFailureKind.ObservationUnavailable;
						continue;
					}
					}
					// Candidates are appended after all workers, so worker placement is finished
					// before any candidate write.
					if (!plan.IsCandidate(thread)) admissible.Add(thread);
				}
				foreach (var thread in threads) {
					if (plan.IsCandidate(thread)) admissible.Add(thread);
				}
				threads = admissible.ToArray();
			}
			// Every candidate without a placement must be readable and admissible before the first
			// write.
			foreach (var choice in plan.Choices) {
				if (FindPlacement(choice.Thread) == null) {
					var candidate = native.ReadThread(choice.Thread);
					if (candidate == null || candidate.Read != HardThreadRead.Known ||
						!candidate.CpuSetsEmpty || candidate.Group != plan.Group ||
						!OriginalMaskAdmissible(candidate.Mask) ||
						plan.MaskFor(choice.Thread, candidate.Mask) == 0UL)
						throw new HardThreadOperationException(
							HardThreadFailureKind.ObservationUnavailable,
							"original candidate is unavailable or externally constrained" +
							ThreadFact(choice.Thread, candidate), Pending());
				}
			}
			// Coverage is partial unless the plan is SelectedWorkersOnly or the input is Complete
			// or CandidatesOnly. Skips later force it partial as well.
			bool partial = !plan.SelectedWorkersOnly && coverage != HardThreadCoverage.Complete &&
				coverage != HardThreadCoverage.CandidatesOnly;
			bool provenComplete = !plan.RequireWorkerCoverage;
			foreach (var thread in threads) {
				// Runs once, at the first candidate. Each non-skipped worker must still have an
				// Applied placement with the plan mask and read back at that mask, or no candidate
				// is admitted.
				if (!provenComplete && plan.IsCandidate(thread)) {
					foreach (var worker in threads) {
						if (plan.IsCandidate(worker)) continue;
						if (skipped.Contains(worker.Key)) continue;
						var earlier = FindPlacement(worker);
						var workerObserved = native.ReadThread(worker);
						if (RetireConfirmedWorkerExit(worker, workerObserved)) continue;
						if (earlier == null ||
							earlier.Phase != HardThreadPhase.Applied ||
							workerObserved == null || workerObserved.Read != HardThreadRead.Known ||
							!workerObserved.CpuSetsEmpty ||
							workerObserved.Group != plan.Group ||
							workerObserved.Mask != earlier.Applied ||
							earlier.Applied != plan.MaskFor(worker, earlier.Captured))
							throw new HardThreadOperationException(
								HardThreadFailureKind.ObservationUnavailable,
								"worker exclusion changed before candidate admission" +
								WorkerAdmissionFact(worker, earlier, workerObserved), Pending());
					}
					provenComplete = true;
				}
				if (FindPlacement(thread) != null) continue;
				RequireForwardAuthority();
				var observed = native.ReadThread(thread);
				bool candidate = plan.IsCandidate(thread);
				if (RetireConfirmedWorkerExit(thread, observed)) continue;
				if (observed == null || observed.Read != HardThreadRead.Known ||
					!observed.CpuSetsEmpty || observed.Group != plan.Group ||
					!OriginalMaskAdmissible(observed.Mask)) {
					if (candidate || (plan.IsWorkerPlacement(thread) && !plan.SelectedWorkersOnly))
						throw new HardThreadOperationException(
							HardThreadFailureKind.ObservationUnavailable,
							"candidate changed before admission", Pending());
					skipped.Add(thread.Key); RejectUnwrittenWorker(thread);
					NoteSkip("worker changed before admission", thread, observed);
					partial = true; lastFailureKind = HardThreadFailureKind.ObservationUnavailable;
					continue;
				}
				ulong mask = plan.MaskFor(thread, observed.Mask);
				if (mask == 0UL) {
					if (candidate || (plan.IsWorkerPlacement(thread) && !plan.SelectedWorkersOnly))
						throw new HardThreadOperationException(
							HardThreadFailureKind.ObservationUnavailable,
							"original thread range has no processor compatible with this layout",
							Pending());
					skipped.Add(thread.Key); RejectUnwrittenWorker(thread);
					NoteSkip("original thread range has no processor compatible with this layout", thread, observed);
					partial = true; lastFailureKind = HardThreadFailureKind.ObservationUnavailable;
					continue;
				}
				// When the plan mask equals the current mask, no write is needed. With
				// PreserveOriginalMasks the thread becomes an unchanged placement; otherwise it
				// stays untracked. SharedCandidate plans always write.
				if (mask == observed.Mask && !plan.SharedCandidate) {
					if (plan.PreserveOriginalMasks)
						RememberUnchanged(thread, observed);
					continue;
				}
				var row = new HardThreadReceipt {
					Thread=thread, Group=observed.Group, Captured=observed.Mask,
					Applied=mask, Phase=HardThreadPhase.ApplyIntent
				};
				// The intent row is saved before any native call. row is fetched again after each
				// Save, because SaveJournal replaces journal with a clone.
				AddReceipt(row);
				bool attempted = false;
				try {
					Save();
					row = journal.Rows[journal.Rows.Count - 1];
					RequireForwardAuthority();
					observed = native.ReadThread(thread);
					// Process scope and thread are reread after the intent save. Any change
					// aborts, and the intent is settled in the catch.
					machine = ReadWriteScope();
					if (RetireConfirmedWorkerExit(thread, observed)) continue;
					if (machine == null || machine.Read != HardThreadRead.Known ||
						machine.GroupCount != 1 || machine.Group != plan.Group ||
						machine.ProcessMask != plan.ProcessMask ||
						!machine.CpuSetsEmpty ||
						(row.Applied & ~gate.Target.AllowedMask) != 0UL) {
						throw new HardThreadOperationException(
							HardThreadFailureKind.AuthorityUnavailable,
							"process write admission changed", true);
					}
					if (observed == null || observed.Read != HardThreadRead.Known ||
						!observed.CpuSetsEmpty || observed.Group != row.Group ||
						observed.Mask != row.Captured) {
						throw new HardThreadOperationException(
							HardThreadFailureKind.ObservationUnavailable,
							"thread changed before native write",
							candidate || plan.RequireWorkerCoverage);
					}
					RequireForwardAuthority();
					attempted = true;
					lastOperationNativeAttempt = true;
					ushort group;
					ulong previousMask;
					// A refused Set for an ordinary worker that turns out to have exited retires
					// it instead of failing.
					if (!native.Set(thread, row.Group, row.Applied, out group, out previousMask)) {
						if (plan.RequireWorkerCoverage && !candidate &&
							RetireConfirmedWorkerExit(thread, native.ReadThread(thread)))
							continue;
						throw new InvalidOperationException("native apply is unconfirmed");
					}
					// The value the Set replaced is saved as the restore target before it is
					// compared with the captured value, so a restore uses the true previous mask
					// even when a race is detected.
					row.PreviousKnown = true; row.PreviousGroup = group;
					row.Previous = previousMask; row.Phase = HardThreadPhase.PreviousRecorded;
					Save(); row = journal.Rows[journal.Rows.Count - 1];
					if (group != row.Group || previousMask != row.Captured) {
						row.Detail = "external race at native apply"; Save();
						throw new InvalidOperationException("apply previous differs from captured value");
					}
					observed = native.ReadThread(thread);
					if (RetireConfirmedWorkerExit(thread, observed)) continue;
					if (observed == null || observed.Read != HardThreadRead.Known ||
						!observed.CpuSetsEmpty || observed.Group != row.Group ||
						observed.Mask != row.Applied) {
						throw new InvalidOperationException("native apply readback is unconfirmed");
					}
					// Applied is set in memory only. The next Save persists it and, through
					// pendingApplied, confirms the thread.
					row.Phase = HardThreadPhase.Applied;
					pendingApplied = thread;
				} catch (Exception exception) {
					// If no native write was attempted, the journal is reloaded and an intent
					// without a previous value is settled as NotApplied. An eligible ordinary
					// worker failing with ObservationUnavailable is then skipped. An intent that
					// could not be settled becomes a recovering WriteOrDurabilityFault, and
					// everything else is rethrown.
					bool observedApplied = false;
					if (!attempted) {
						try {
							Reload(); var failed = Find(thread);
							if (failed != null && failed.Phase ==
								HardThreadPhase.ApplyIntent && !failed.PreviousKnown) {
								failed.Phase = HardThreadPhase.NotApplied; Save();
								observedApplied = true;
							}
						} catch { }
					}
					var typedFailure = exception as HardThreadOperationException;
					if (!attempted && observedApplied && !candidate &&
						(!plan.IsWorkerPlacement(thread) || plan.SelectedWorkersOnly) &&
						typedFailure != null &&
						typedFailure.Kind == HardThreadFailureKind.ObservationUnavailable) {
						skipped.Add(thread.Key); RejectUnwrittenWorker(thread);
						partial = true; lastFailureKind =
							HardThreadFailureKind.ObservationUnavailable;
						continue;
					}
					if (!attempted && !observedApplied &&
						typedFailure != null &&
						typedFailure.Kind == HardThreadFailureKind.ObservationUnavailable) {
						throw new HardThreadOperationException(
							HardThreadFailureKind.WriteOrDurabilityFault,
							"unwritten thread intent could not be settled", true);
					}
					throw;
				}
			}
			// Persists the last thread's Applied phase, which no later iteration saved.
			if (pendingApplied != null) Save();
			SkippedThreads = skipped.Count;
			return CompleteApply(partial || skipped.Count != 0);
		}
		/// <summary>
		/// Example: with process mask 0xFF, the mask 0x0C passes, while 0x100 and 0 fail.
		/// </summary>
		bool OriginalMaskAdmissible(ulong mask) {
			return mask != 0UL && (mask & ~plan.ProcessMask) == 0UL;
		}
		/// <summary>
		/// Flattens line breaks and trims native detail to 240 characters, so messages stay on one
		/// line.
		/// </summary>
		string ThreadFact(HardThreadIdentity thread, HardThreadObserved observed) {
			if (thread == null) return "";
			string fact = " [tid=" + thread.Tid + " birth=" + thread.Creation;
			if (observed == null) return fact + " read=none]";
			string detail = (observed.Detail ?? "").Replace('\r', ' ').Replace('\n', ' ');
			if (detail.Length > 240) detail = detail.Substring(0, 240);
			return fact + " read=" + observed.Read + " mask=0x" + observed.Mask.ToString("X") +
				" process=0x" + plan.ProcessMask.ToString("X") +
				" group=" + observed.Group +
				" cpuSetsEmpty=" + observed.CpuSetsEmpty +
				" detail=" + detail + "]";
		}
		/// <summary>
		/// Reports the first failing condition, in the same order as the worker check in
		/// ApplyThreads, and whether the placement came from the journal or from read-only
		/// coverage.
		/// </summary>
		string WorkerAdmissionFact(HardThreadIdentity thread,
			HardThreadReceipt placement, HardThreadObserved observed) {
			string reason = placement == null ? "缺少放置记录" :
				placement.Phase != HardThreadPhase.Applied ? "放置阶段未完成" :
				observed == null || observed.Read != HardThreadRead.Known ? "原生读取未确认" :
				!observed.CpuSetsEmpty ? "线程存在CPU Sets分配" :
				observed.Group != plan.Group ? "处理器组发生变化" :
				observed.Mask != placement.Applied ? "当前范围与放置记录不符" :
				"放置记录与当前方案不符";
			string fact = "；工作线程避让核验失败 原因=" + reason +
				ThreadFact(thread, observed);
			if (placement == null) return fact;
			return fact + " [来源=" +
				(Find(thread) == null ? "只读覆盖" : "持久恢复记录") +
				" phase=" + placement.Phase + " captured=0x" +
				placement.Captured.ToString("X") + " applied=0x" +
				placement.Applied.ToString("X") + " expected=0x" +
				plan.MaskFor(thread, placement.Captured).ToString("X") +
				" expectedGroup=" + plan.Group + "]";
		}
		/// <summary>
		/// Always returns true; only Status and Detail differ. SelectedWorkersOnly plans report
		/// CoveragePending or Applied. KeepWorkers plans report AppliedCandidates even when
		/// partial. Other plans report CoveragePending or Applied.
		/// </summary>
		bool CompleteApply(bool partial) {
			if (plan.SelectedWorkersOnly) {
				Status = partial ? HardThreadStatus.CoveragePending : HardThreadStatus.Applied;
				Detail = (partial ?
						"显式工作组部分成员尚未核验，保留已接管字段" :
						"显式工作组成员已逐线程读回；未声明全游戏线程避让或系统独占") +
					(partial && skipNote != null ? "；" + skipNote : "");
				return true;
			}
			Status = plan.WorkerMode == HardThreadWorkerMode.KeepWorkers
				? HardThreadStatus.AppliedCandidates
				: partial ? HardThreadStatus.CoveragePending : HardThreadStatus.Applied;
			Detail = (Status == HardThreadStatus.AppliedCandidates
					? "only original candidates are bound; worker placement is unchanged"
					: partial ? "thread lifecycle coverage is incomplete"
					: "provided snapshot threads verified; future workers are not instantly exclusive") +
				(partial && skipNote != null ? "；" + skipNote : "");
			return true;
		}
		internal bool ResourcesClosed { get { return resourcesClosed; } }
		internal HardThreadFailureKind LastFailureKind { get { return lastFailureKind; } }
		internal bool LastOperationWriteIntent { get { return lastOperationWriteIntent; } }
		internal bool LastOperationNativeAttempt { get { return lastOperationNativeAttempt; } }
		/// <summary>
		/// A copy taken under factsGate, so callers see one consistent set of verified facts.
		/// </summary>
		internal HardThreadOwnership[] ActiveReceipts {
			get {
				bool gateTaken = false;
				try {
					Monitor.Enter(factsGate, ref gateTaken);
					var result = new HardThreadOwnership[verified.Count];
					verified.Values.CopyTo(result, 0);
					return result;
				} finally { if (gateTaken) Monitor.Exit(factsGate); }
			}
		}
		internal HardThreadGuardianActor GuardianActor {
			get { return guardian == null ? null : guardian.Actor; }
		}
		internal HardThreadStatus Status {
			get { return currentStatus; }
			private set { currentStatus = value; }
		}
		internal string Detail {
			get { return currentDetail; }
			private set { currentDetail = value; }
		}
		internal string LastReassertion { get; private set; }
		/// <summary>
		/// Optional policy that PrepareReassertion consults once per operation before the first
		/// write-back. A false result or an exception declines the write-back.
		/// </summary>
		internal Func<bool> BeforeReassertion { get; set; }
		volatile string currentDetail = "";
		/// <summary>
		/// Per-thread scheduling for runtime checks: TryBegin decides whether a thread is due,
		/// Complete records the outcome, and NextDue gives the next due time.
		/// </summary>
		readonly ThreadRuntimeCorrectionPolicy runtimeMaskPolicy =
			new ThreadRuntimeCorrectionPolicy();
		volatile string lastRuntimeDetail = "";
		internal bool LastRuntimePending { get { return lastRuntimePending; } }
		internal bool ThreadHasExited { get { return runtimeThreadHasExited; } }
		internal bool RuntimeAdmissionRequired {
			get { return runtimeAdmissionRequired; }
		}
		internal string LastRuntimeDetail { get { return lastRuntimeDetail; } }
		internal long RuntimeNextDueTicks {
			get { return Interlocked.Read(ref runtimeNextDueTicks); }
		}
		/// <summary>
		/// State of one thread in one MaintainApplied round. Owned separates journal rows from
		/// unchanged placements, Started means the policy admitted the thread this round, and
		/// Verified is the outcome reported back to the policy.
		/// </summary>
		sealed class RuntimeMaskFact {
			public HardThreadReceipt Row;
			public HardThreadObserved Observed;
			public bool Owned;
			public bool Started;
			public bool Verified;
			public bool ExitedWorker;
			public string Failure;
		}
		internal bool WorkerReclamationPending {
			get { return workerReclamationPending; }
		}
		internal string WorkerReclamationDetail {
			get { return workerReclamationDetail; }
		}
		/// <summary>
		/// Runtime round at nowTicks; true only when every due thread was reread and verified. The
		/// compare-exchange lets one round run at a time, and an overlapping call returns false
		/// untouched. The round settles any pending reclamation, gathers rows and placements, and
		/// asks the policy which are due. It batch-reads them between two scope checks, corrects
		/// owned drift, confirms matches and reclaims exited workers. The finally block reports
		/// results and publishes the next due time.
		/// </summary>
		internal bool MaintainApplied(long nowTicks) {
			if (disposed) throw new ObjectDisposedException("hard thread session");
			if (Interlocked.CompareExchange(ref runtimeMaskRunning, 1, 0) != 0) return false;
			var facts = new List<RuntimeMaskFact>();
			try {
				lastRuntimePending = false;
				runtimeAdmissionRequired = false;
				lastRuntimeDetail = "";
				Interlocked.Exchange(ref runtimeNextDueTicks, 0L);
				if (nowTicks <= 0L) return RuntimePending("运行期核验时钟不可用");
				// runtimeThreadHasExited is not reset anywhere in this class, so once the process
				// or a bound role has exited, every later round stops here.
				if (runtimeThreadHasExited)
					return RuntimePending("原角色或进程已确认退出；不接管复用的线程身份");
				using (gate.EnterUse()) {
					BeginOperation(); RequireForwardAuthority();
					if (plan == null || journal == null || journal.Target == null ||
						!journal.Target.Same(gate.Target) ||
						!plan.Target.Same(gate.Target) ||
						(Status != HardThreadStatus.Applied &&
						Status != HardThreadStatus.AppliedCandidates &&
						Status != HardThreadStatus.CoveragePending))
						return RuntimePending("没有可维护的原线程绑定");
					if (!ResolveWorkerReclamation(nowTicks))
						return RuntimePending(workerReclamationDetail);
					// Gone rows of ordinary workers from earlier passes are queued for
					// reclamation.
					if (plan.RequireWorkerCoverage) {
						foreach (var row in journal.Rows) {
							if (row.Phase == HardThreadPhase.Gone &&
								!plan.IsCandidate(row.Thread) &&
								!plan.IsWorkerPlacement(row.Thread))
								exitedClearWorkers.Add(row.Thread.Key);
						}
					}
					ReclaimExitedWorkers(nowTicks);
					if (workerReclamationPending)
						return RuntimePending(workerReclamationDetail);
					var seen = new HashSet<string>(StringComparer.Ordinal);
					foreach (var row in journal.Rows) {
						if (row.Terminal) continue;
						// Every owned row must be a valid Applied receipt, and every key must be
						// unique across rows and placements. One violation makes the whole round
						// pending.
						if (!RuntimeReceiptValid(row, true) || !seen.Add(row.Thread.Key))
							return RuntimePending("运行期持久收据尚未结清或身份不符");
						// Exited workers awaiting reclamation count as verified and are not read.
						bool exitedWorker = exitedClearWorkers.Contains(row.Thread.Key);
						facts.Add(new RuntimeMaskFact {
							Row=row, Owned=true, ExitedWorker=exitedWorker,
							Verified=exitedWorker
						});
					}
					foreach (var row in UnchangedPlacements()) {
						if (!RuntimeReceiptValid(row, false) || !seen.Add(row.Thread.Key))
							return RuntimePending("运行期只读覆盖身份不符");
						facts.Add(new RuntimeMaskFact { Row=row });
					}
					if (facts.Count == 0 || facts.Count > 512)
						return RuntimePending("没有已接管的冻结线程范围");
					foreach (var choice in plan.Choices) {
						if (!seen.Contains(choice.Thread.Key))
							return RuntimePending("原角色收据缺失；不替换线程身份");
					}
					int started = 0;
					// fact.Started is assigned inside the condition. Exited workers are not
					// offered to the policy.
					foreach (var fact in facts) {
						if (!fact.ExitedWorker &&
							(fact.Started = runtimeMaskPolicy.TryBegin(
								fact.Row.Thread.Key, nowTicks)))
							started++;
					}
					if (started == 0)
						return RuntimePending("等待原线程范围的维护周期或失败退避");
					var scope = ReadWriteScope();
					// A confirmed process exit is recorded permanently, so a reused process id is
					// not written.
					if (scope != null && scope.Read == HardThreadRead.Gone) {
						runtimeThreadHasExited = true;
						return RuntimePending("原游戏进程已退出；不写入复用的PID");
					}
					if (!RuntimeScopeKnown(scope))
						return RuntimePending("原进程范围、处理器组或CPU Sets尚未核验；保留原收据");
					IHardThreadPlacementBatch audit = null;
					try {
						var scopedReader = native as IHardThreadPlacementBatchReads;
						var reader = native as IHardThreadPlacementReads;
						if (scopedReader != null) {
							audit = scopedReader.BeginPlacementBatch();
							if (audit == null) return RuntimePending(
								"运行期线程批次尚未建立");
							reader = audit;
						}
						foreach (var fact in facts) {
							if (!fact.Started) continue;
							fact.Observed = reader == null ? native.ReadThread(fact.Row.Thread) :
								reader.ReadPlacement(fact.Row.Thread);
						}
						if (audit != null) audit.Complete();
					} finally { if (audit != null) audit.Dispose(); }
					// The scope is checked before and after the batch, so the readings are
					// bracketed by a known process range.
					if (!RuntimeScopeKnown(ReadWriteScope()))
						return RuntimePending("批次结束时进程范围无法确认；保留原收据");
					RequireForwardAuthority();
					int corrected = 0;
					int exited = 0;
					foreach (var fact in facts) {
						if (!fact.Started) continue;
						var row = fact.Row;
						var current = fact.Observed;
						// Under coverage, an exited ordinary worker is accepted: its owned row is
						// queued for reclamation, or its placement is forgotten. In
						// SelectedWorkersOnly plans, an exited non-candidate row is saved as Gone.
						// Any other candidate or placement exit sets runtimeThreadHasExited and
						// fails the fact.
						if (current != null && current.Read == HardThreadRead.Gone) {
							Forget(row.Thread);
							if (plan.RequireWorkerCoverage && !plan.IsCandidate(row.Thread) &&
								!plan.IsWorkerPlacement(row.Thread)) {
								fact.ExitedWorker = fact.Verified = true;
								if (fact.Owned) exitedClearWorkers.Add(row.Thread.Key);
								else ForgetUnchanged(row.Thread);
								exited++; continue;
							}
							if (plan.SelectedWorkersOnly && !plan.IsCandidate(row.Thread)) {
								var held = Find(row.Thread);
								if (held != null) {
									held.Phase = HardThreadPhase.Gone; Save();
								} else ForgetUnchanged(row.Thread);
								fact.Verified = true;
								exited++; continue;
							}
							if (plan.IsCandidate(row.Thread) ||
								plan.IsWorkerPlacement(row.Thread))
								runtimeThreadHasExited = true;
							fact.Failure = "原线程已退出；不接管同号新线程"
								+ ThreadFact(row.Thread, current);
							continue;
						}
						string readFailure = RuntimePlacementReadFailure(row, current);
						if (readFailure != null) {
							Forget(row.Thread); fact.Failure = readFailure +
								ThreadFact(row.Thread, current); continue;
						}
						// A floating candidate's placement simply follows the thread's current
						// mask.
						if (!fact.Owned && FloatingCandidate(row.Thread)) {
							RememberUnchanged(row.Thread, current);
							fact.Verified = true;
							continue;
						}
						// A drifted unchanged placement is never written here;
						// runtimeAdmissionRequired tells the caller that an admission pass is
						// needed. A drifted owned row is corrected by CorrectRuntimeOwned.
						if (current.Mask != row.Applied) {
							Forget(row.Thread);
							if (!fact.Owned) {
								runtimeAdmissionRequired = true;
								fact.Failure =
									"只读范围需要首次写入归属；等待有限准入，不在运行期无限重试" +
									ThreadFact(row.Thread, current);
								continue;
							}
							string failure = CorrectRuntimeOwned(row, current);
							if (failure != null) {
								fact.Failure = failure + ThreadFact(row.Thread, current);
								continue;
							}
							corrected++;
						}
						Confirm(row);
						fact.Verified = true;
					}
					RequireForwardAuthority();
					ReclaimExitedWorkers(nowTicks);
					if (workerReclamationPending)
						return RuntimePending(workerReclamationDetail);
					if (corrected > 0)
						LastReassertion = "运行期已纠正原线程范围；线程数=" +
							corrected + "；原始恢复值未改写";
					// At most four reasons are joined into the pending detail.
					var failures = new List<string>();
					foreach (var fact in facts) {
						if (fact.ExitedWorker) continue;
						if (!fact.Started) {
							if (failures.Count < 4)
								failures.Add("线程=" + fact.Row.Thread.Key +
									"；等待维护周期或失败退避");
							continue;
						}
						if (!fact.Verified && failures.Count < 4)
							failures.Add(fact.Failure ?? "原线程范围尚未核验");
					}
					if (failures.Count != 0) return RuntimePending(
						string.Join(" | ", failures.ToArray()));
					Detail = "本轮现存原线程范围均已读回核验；保留原角色和恢复归属" +
						(exited == 0 ? "" : "；本轮已确认退出工作成员=" + exited) +
						(workerReclamationDetail.Length == 0 ? "" : "；" +
							workerReclamationDetail);
					lastRuntimeDetail = Detail;
					lastFailureKind = HardThreadFailureKind.None;
					if (exited > 0 && !workerReclamationPending) PruneTransientReads();
					return true;
				}
			} catch (ObjectDisposedException) { throw; }
			catch (Exception exception) {
				// Every started fact is marked unverified, so the finally block reports failure to
				// the policy.
				foreach (var fact in facts) {
					if (!fact.Started) continue;
					fact.Verified = false; Forget(fact.Row.Thread);
				}
				return RuntimePending("运行期原线程核验暂停：" +
					exception.GetType().Name + "：" + exception.Message);
			} finally {
				// next ends as the smallest positive due time over all facts, or 0 when none is
				// due. The policy forgets a worker that exited but is no longer queued for
				// reclamation.
				long next = 0L;
				foreach (var fact in facts) {
					if (fact.Started) {
						if (!fact.Verified) Forget(fact.Row.Thread);
						runtimeMaskPolicy.Complete(fact.Row.Thread.Key,
							nowTicks, fact.Verified);
					}
					if (fact.ExitedWorker &&
						!exitedClearWorkers.Contains(fact.Row.Thread.Key)) {
						runtimeMaskPolicy.ForgetExited(fact.Row.Thread.Key);
					}
					long due = runtimeMaskPolicy.NextDue(fact.Row.Thread.Key);
					if (due > 0L && (next == 0L || due < next)) next = due;
				}
				Interlocked.Exchange(ref runtimeNextDueTicks, next);
				// Clears the running flag, so the next round may start.
				Volatile.Write(ref runtimeMaskRunning, 0);
			}
		}
		/// <summary>
		/// Removes journal rows of exited ordinary workers in one compare-and-save, rate-limited by
		/// the admission budget. It builds a clone without those rows at revision+1 and checks that
		/// the stored journal still equals the original. It then saves and reloads to confirm.
		/// workerReclamationPending is set before the save, so an unknown outcome pauses writes and
		/// admission until ObserveWorkerReclamation finds either version stored.
		/// </summary>
		void ReclaimExitedWorkers(long now) {
			if (workerReclamationPending || exitedClearWorkers.Count == 0 ||
				pendingApplied != null || plan == null ||
				!plan.RequireWorkerCoverage ||
				!workerAdmissionBudget.ReclamationAvailable(now)) return;
			var candidate = new WorkerReclamation {
				Original = journal.Clone(), Next = journal.Clone()
			};
			// Removes rows from the end toward the start, so the indices still to visit stay
			// valid.
			for (int index = candidate.Next.Rows.Count - 1; index >= 0; index--) {
				var row = candidate.Next.Rows[index];
				if (exitedClearWorkers.Contains(row.Thread.Key) &&
					!plan.IsCandidate(row.Thread) &&
					!plan.IsWorkerPlacement(row.Thread) &&
					(row.Phase == HardThreadPhase.Applied ||
					row.Phase == HardThreadPhase.Gone)) {
					candidate.Removed.Add(row.Thread);
					candidate.Next.Rows.RemoveAt(index);
				}
			}
			if (candidate.Removed.Count == 0) return;
			try {
				// Validates the new version with the same rules as a loaded journal before
				// anything is stored.
				candidate.Next.Revision = checked(candidate.Original.Revision + 1L);
				IndexReceipts(candidate.Next);
			} catch (Exception error) {
				WorkerReclamationFailed(now, error.Message); return;
			}
			workerReclamation = candidate;
			workerReclamationPending = true;
			try {
				var current = store.Load(gate.Target);
				IndexReceipts(current);
				if (!SameReclamationJournal(current, candidate.Original))
					throw new InvalidOperationException("普通线程回收前的持久账本与原版本不一致");
				RequireForwardAuthority();
				lastOperationWriteIntent = true;
				store.Save(candidate.Original.Revision, candidate.Next);
				current = store.Load(gate.Target);
				IndexReceipts(current);
				if (!SameReclamationJournal(current, candidate.Next))
					throw new InvalidOperationException("普通线程回收提交读回不一致");
				CompleteWorkerReclamation(current);
			} catch (Exception error) {
				// After a failure the store is reread. If it already holds the new version, the
				// reclamation completed and the failure is ignored.
				bool resolved = false;
				try { resolved = ObserveWorkerReclamation(); } catch { }
				if (resolved && !workerReclamationPending &&
					workerReclamation == null &&
					SameReclamationJournal(journal, candidate.Next)) return;
				WorkerReclamationFailed(now, error.Message);
			}
		}
		/// <summary>
		/// Returns true when nothing is pending or the stored version settles it. Otherwise it
		/// counts a failure and returns false, leaving the pending state in place.
		/// </summary>
		bool ResolveWorkerReclamation(long now) {
			if (!workerReclamationPending) return true;
			if (!workerAdmissionBudget.ReclamationAvailable(now)) return false;
			try {
				if (ObserveWorkerReclamation()) return true;
				WorkerReclamationFailed(now,
					"持久账本既不匹配原版本，也不匹配待核验提交");
			} catch (Exception error) {
				WorkerReclamationFailed(now, error.Message);
			}
			return false;
		}
		/// <summary>
		/// Decides a pending reclamation from the stored journal. A match with the new version
		/// completes it, a match with the original cancels it and keeps the rows, and anything else
		/// returns false.
		/// </summary>
		bool ObserveWorkerReclamation() {
			var pending = workerReclamation;
			if (pending == null) return !workerReclamationPending;
			var current = store.Load(gate.Target);
			IndexReceipts(current);
			if (SameReclamationJournal(current, pending.Next)) {
				CompleteWorkerReclamation(current); return true;
			}
			if (!SameReclamationJournal(current, pending.Original)) return false;
			workerReclamation = null; workerReclamationPending = false;
			workerReclamationDetail = "普通线程回收未提交，原记录及句柄保留";
			return true;
		}
		/// <summary>
		/// Adopts the committed journal, then drops every trace of the removed workers from
		/// verified, the unchanged index, the exit queue and the policy, and finally releases their
		/// handles.
		/// </summary>
		void CompleteWorkerReclamation(HardThreadJournal committed) {
			var pending = workerReclamation;
			var index = IndexReceipts(committed);
			journal = committed; receiptIndex = index; pendingApplied = null;
			foreach (var thread in pending.Removed) {
				Forget(thread); ForgetUnchanged(thread);
				exitedClearWorkers.Remove(thread.Key);
				runtimeMaskPolicy.ForgetExited(thread.Key);
			}
			workerReclamation = null; workerReclamationPending = false;
			workerReclamationDetail = "已回收退出普通线程记录=" + pending.Removed.Count +
				"；剩余记录=" + journal.Rows.Count;
			PruneTransientReads();
		}
		/// <summary>
		/// The message shows the budget's failure count out of three, and whether the commit state
		/// is unknown, in which case writes and admission stay paused.
		/// </summary>
		void WorkerReclamationFailed(long now, string reason) {
			workerAdmissionBudget.ReclamationFailed(now);
			workerReclamationDetail = "普通线程账本回收失败=" +
				workerAdmissionBudget.ReclamationFailures + "/3；" + reason +
				(workerReclamationPending ?
					"；提交状态未知，暂停亲和性维护写入和新接纳，原记录及句柄保留" :
					"；原记录及句柄保留，存活线程继续维护") +
				(workerAdmissionBudget.ReclamationFailures >= 3 ?
					"；本阶段停止主动回收核验" : "；至少30秒后使用剩余次数");
		}
		/// <summary>
		/// Compares identity, revision, source fields and every row field in order. Rows in a
		/// different order count as a different journal.
		/// </summary>
		static bool SameReclamationJournal(HardThreadJournal left,
			HardThreadJournal right) {
			if (left == null || right == null || left.Target == null ||
				right.Target == null || !left.Target.Same(right.Target) ||
				left.Revision != right.Revision ||
				left.SourceNonce != right.SourceNonce ||
				left.SourceScopeHash != right.SourceScopeHash ||
				left.ControlDeclared != right.ControlDeclared ||
				left.Rows.Count != right.Rows.Count) return false;
			for (int index = 0; index < left.Rows.Count; index++) {
				var first = left.Rows[index]; var second = right.Rows[index];
				if (first == null || second == null || first.Thread == null ||
					second.Thread == null || first.Thread.Key != second.Thread.Key ||
					first.Group != second.Group ||
					first.PreviousGroup != second.PreviousGroup ||
					first.RestorePreviousGroup != second.RestorePreviousGroup ||
					first.Captured != second.Captured ||
					first.Applied != second.Applied ||
					first.Previous != second.Previous ||
					first.RestorePrevious != second.RestorePrevious ||
					first.PreviousKnown != second.PreviousKnown ||
					first.RestorePreviousKnown != second.RestorePreviousKnown ||
					first.Phase != second.Phase ||
					first.Detail != second.Detail) return false;
			}
			return true;
		}
		/// <summary>
		/// Always returns false, after recording the reason in Detail and lastRuntimeDetail.
		/// </summary>
		bool RuntimePending(string detail) {
			lastRuntimePending = true;
			Detail = lastRuntimeDetail = detail;
			lastFailureKind = HardThreadFailureKind.ObservationUnavailable;
			return false;
		}
		/// <summary>
		/// An owned row also needs a saved journal, with a revision above zero. A floating
		/// candidate's placement is exempt from the allowed-mask test, because its applied mask is
		/// the thread's own observed mask.
		/// </summary>
		bool RuntimeReceiptValid(HardThreadReceipt row, bool owned) {
			return row != null && row.Thread != null &&
				row.Phase == HardThreadPhase.Applied && row.PreviousKnown &&
				row.Group == plan.Group && row.PreviousGroup == row.Group &&
				row.Applied != 0UL &&
				((!owned && FloatingCandidate(row.Thread)) ||
				(row.Applied & ~gate.Target.AllowedMask) == 0UL) &&
				OriginalMaskAdmissible(row.Captured) &&
				OriginalMaskAdmissible(row.Previous) &&
				row.Applied == plan.MaskFor(row.Thread, row.Captured) &&
				(!owned || journal.Revision > 0L);
		}
		/// <summary>
		/// Corrects one owned row during runtime: it rereads just before writing, requires the same
		/// drifted mask and a known scope, then writes. It requires the replaced value to equal the
		/// pre-write read and the readback to show the applied mask. The row's recorded restore
		/// values are not changed.
		/// </summary>
		string CorrectRuntimeOwned(HardThreadReceipt row,
			HardThreadObserved current) {
			var beforeWrite = native.ReadThread(row.Thread);
			string failure = RuntimePlacementReadFailure(row, beforeWrite);
			if (failure != null || beforeWrite.Mask != current.Mask)
				return "纠正前线程范围变化或暂不可读；" + (failure ?? "掩码再次变化");
			if (!RuntimeScopeKnown(ReadWriteScope()))
				return "纠正前实时核心范围不再包含冻结目标";
			RequireForwardAuthority();
			lastOperationNativeAttempt = true;
			ushort group; ulong previousMask;
			if (!native.Set(row.Thread, row.Group, row.Applied, out group, out previousMask))
				return "运行期线程范围纠正被拒绝";
			if (group != beforeWrite.Group || previousMask != beforeWrite.Mask)
				return "运行期纠正发生写前竞争；保留原始恢复值并等待核验；" +
					"目标=0x" + row.Applied.ToString("X") +
					" 写前观察=0x" + beforeWrite.Mask.ToString("X") +
					" API返回前值=0x" + previousMask.ToString("X");
			var after = native.ReadThread(row.Thread);
			failure = RuntimePlacementReadFailure(row, after);
			if (failure != null || after.Mask != row.Applied)
				return "运行期纠正读回尚未确认；" + (failure ?? "掩码再次变化") +
					"；目标=0x" + row.Applied.ToString("X") +
					" 写前观察=0x" + beforeWrite.Mask.ToString("X") +
					" API返回前值=0x" + previousMask.ToString("X") +
					" 写后读回=" + (after == null ? "不可读" :
					after.Read + "/0x" + after.Mask.ToString("X"));
			RequireForwardAuthority();
			return null;
		}
		/// <summary>
		/// For SharedCandidate plans the process mask may change, as long as it is non-empty, in
		/// one group and free of CPU Sets, and every candidate mask stays inside the process mask
		/// intersected with the allowed mask. Example: choice 0x04 with process 0x0F and allowed
		/// 0x0C passes; with allowed 0x08 it fails.
		/// </summary>
		bool RuntimeScopeKnown(HardThreadMachine machine) {
			if (!plan.SharedCandidate) return CorrectionScopeKnown(machine);
			if (machine == null || machine.Read != HardThreadRead.Known ||
				machine.GroupCount != 1 || machine.Group != plan.Group ||
				!machine.CpuSetsEmpty || machine.ProcessMask == 0UL)
				return false;
			ulong allowed = machine.ProcessMask & gate.Target.AllowedMask;
			foreach (var choice in plan.Choices) {
				if ((choice.Mask & allowed) != choice.Mask) return false;
			}
			return true;
		}
		/// <summary>
		/// For SharedCandidate plans the thread mask only has to be non-empty instead of inside the
		/// frozen process mask.
		/// </summary>
		string RuntimePlacementReadFailure(HardThreadReceipt row,
			HardThreadObserved observed) {
			if (!plan.SharedCandidate) return PlacementReadFailure(row, observed);
			if (observed == null || observed.Read == HardThreadRead.Unknown)
				return "原生读取未确认";
			if (observed.Read == HardThreadRead.Gone) return "原线程已退出";
			if (observed.Read != HardThreadRead.Known) return "线程身份未确认";
			if (!observed.CpuSetsEmpty) return "线程存在CPU Sets分配";
			if (observed.Group != row.Group) return "处理器组发生变化";
			return observed.Mask == 0UL ? "线程范围为空" : null;
		}
		/// <summary>
		/// Checked in this order: unknown read, exit, unconfirmed identity, thread CPU Sets, group
		/// change, and a mask outside the plan's process mask.
		/// </summary>
		string PlacementReadFailure(HardThreadReceipt row, HardThreadObserved observed) {
			if (observed == null || observed.Read == HardThreadRead.Unknown)
				return "原生读取未确认";
			if (observed.Read == HardThreadRead.Gone) return "原线程已退出";
			if (observed.Read != HardThreadRead.Known) return "线程身份未确认";
			if (!observed.CpuSetsEmpty) return "thread CPU Sets assigned；线程存在CPU Sets分配";
			if (observed.Group != row.Group) return "processor group changed；处理器组发生变化";
			if (!OriginalMaskAdmissible(observed.Mask))
				return "线程范围不属于原进程范围";
			return null;
		}
		/// <summary>
		/// Admits a write-back: the current read must be clean, the receipt must match the plan and
		/// the allowed mask, and the process scope must be unchanged. A fresh read must still show
		/// the same drifted mask. The BeforeReassertion policy is asked only for the first
		/// write-back of an operation, because BeginOperation resets reassertionAdmitted.
		/// </summary>
		string PrepareReassertion(HardThreadReceipt row, HardThreadObserved current) {
			string readFailure = PlacementReadFailure(row, current);
			if (readFailure != null) return readFailure;
			if (row.Group != plan.Group || row.Applied == 0UL ||
				(row.Applied & ~gate.Target.AllowedMask) != 0UL ||
				!OriginalMaskAdmissible(row.Captured) ||
				row.Applied != plan.MaskFor(row.Thread, row.Captured))
				return "receipt cannot be written back";
			var machine = native.ReadMachine();
			if (!CorrectionScopeKnown(machine)) return "process scope changed or became unavailable";
			RequireForwardAuthority();
			var preflight = native.ReadThread(row.Thread);
			readFailure = PlacementReadFailure(row, preflight);
			if (readFailure != null || preflight.Mask != current.Mask)
				return "write-back preflight changed or became unavailable；原因=" +
					(readFailure ?? "掩码再次变化") + ThreadFact(row.Thread, preflight);
			if (!reassertionAdmitted) {
				var authorize = BeforeReassertion;
				if (authorize != null) {
					try { if (!authorize()) return "forward reassertion declined"; }
					catch { return "forward reassertion policy unavailable"; }
				}
				reassertionAdmitted = true;
			}
			return null;
		}
		bool CorrectionScopeKnown(HardThreadMachine machine) {
			return machine != null && machine.Read == HardThreadRead.Known &&
				machine.GroupCount == 1 && machine.Group == plan.Group &&
				machine.ProcessMask == plan.ProcessMask && machine.CpuSetsEmpty;
		}
		/// <summary>
		/// Last check before a native write. The pre-write read must equal the mask seen earlier,
		/// and the write scope and authority must still hold.
		/// </summary>
		string CorrectionWriteAdmission(HardThreadReceipt row,
			HardThreadObserved current, HardThreadObserved before) {
			string readFailure = PlacementReadFailure(row, before);
			if (readFailure != null || before.Mask != current.Mask)
				return "thread changed before native write；原因=" +
					(readFailure ?? "掩码再次变化") + ThreadFact(row.Thread, before);
			if (!CorrectionScopeKnown(ReadWriteScope()))
				return "process write admission changed";
			RequireForwardAuthority();
			return null;
		}
		/// <summary>
		/// Turns a read-only placement into an owned journal row by writing the planned mask. The
		/// new row keeps the placement's captured and applied masks as the plan baseline. It stores
		/// the current mask as a provisional previous, with PreviousKnown false until Set reports
		/// the real one. The placement leaves the index right after the intent save. A failure
		/// before the write settles the intent as NotApplied, and attempted tells the caller
		/// whether Set ran.
		/// </summary>
		HardThreadReceipt ReassertUnchanged(HardThreadReceipt observation,
			HardThreadObserved current, out bool attempted) {
			attempted = false;
			if (FloatingCandidate(observation.Thread)) {
				throw new InvalidOperationException("浮动渲染角色只读范围不能晋升为亲和性写入归属");
			}
			string admission = PrepareReassertion(observation, current);
			if (admission != null) throw new HardThreadOperationException(
				HardThreadFailureKind.ObservationUnavailable, admission, true);
			var row = new HardThreadReceipt {
				Thread=observation.Thread, Group=observation.Group,
				Captured=observation.Captured, Applied=observation.Applied,
				PreviousGroup=current.Group, Previous=current.Mask,
				PreviousKnown=false, Phase=HardThreadPhase.ApplyIntent,
				Detail="只读覆盖纠正首次写入；冻结计划基准与真实写前范围分别保留"
			};
			AddReceipt(row);
			try {
				Save();
				row = Find(observation.Thread);
				ForgetUnchanged(observation.Thread);
				RequireForwardAuthority();
				var beforeWrite = native.ReadThread(row.Thread);
				admission = CorrectionWriteAdmission(row, current, beforeWrite);
				if (admission != null) throw new HardThreadOperationException(
					HardThreadFailureKind.ObservationUnavailable, admission, true);
				attempted = true; lastOperationNativeAttempt = true;
				ushort group; ulong previousMask;
				if (!native.Set(row.Thread, row.Group, row.Applied,
					out group, out previousMask))
					throw new HardThreadOperationException(
						HardThreadFailureKind.ObservationUnavailable,
						"write-back refused", true);
				row.PreviousGroup = group; row.Previous = previousMask;
				row.PreviousKnown = true;
				row.Phase = HardThreadPhase.PreviousRecorded; Save();
				row = Find(observation.Thread);
				if (group != beforeWrite.Group || previousMask != beforeWrite.Mask)
					throw new HardThreadOperationException(
						HardThreadFailureKind.ObservationUnavailable,
						"write-back previous value changed during native apply", true);
				var actual = native.ReadThread(row.Thread);
				if (PlacementReadFailure(row, actual) != null ||
					actual.Mask != row.Applied)
					throw new HardThreadOperationException(
						HardThreadFailureKind.ObservationUnavailable,
						"write-back readback unconfirmed" + ThreadFact(row.Thread, actual), true);
				RequireForwardAuthority();
				row.Phase = HardThreadPhase.Applied; Save();
				return Find(observation.Thread);
			} catch {
				if (!attempted) {
					try {
						Reload(); var failed = Find(observation.Thread);
						if (failed != null && failed.Phase == HardThreadPhase.ApplyIntent &&
							!failed.PreviousKnown) {
							failed.Phase = HardThreadPhase.NotApplied; Save();
						}
					} catch { }
				}
				throw;
			}
		}
		internal bool Restore() { return RestoreInternal(true); }
		/// <summary>
		/// Once the target process is confirmed exited, nothing is left to restore, so every
		/// non-terminal row is marked Gone in one saved clone.
		/// </summary>
		void SettleExitedProcess() {
			var exited = journal.Clone();
			bool changed = false;
			foreach (var row in exited.Rows) {
				if (!row.Terminal) {
					row.Phase = HardThreadPhase.Gone; changed = true;
				}
			}
			if (changed) SaveJournal(exited);
		}
		/// <summary>
		/// Walks journal rows from last to first, putting each still-bound thread back to its
		/// recorded previous value with the same intent, record and readback pattern as apply. Game
		/// thread control is stopped first, and if that cannot finish, affinity is left untouched.
		/// Rows that cannot be judged stay pending. Returns true only when no non-terminal row
		/// remains; it then drops the plan and gives the guardian a settled capture.
		/// </summary>
		bool RestoreInternal(bool resetOperation) {
			if (disposed) throw new ObjectDisposedException("hard thread session");
			try { using (gate.EnterUse()) {
			try {
				if (disposed) return false;
				if (resetOperation) BeginOperation();
				// Verified facts are dropped before anything else, so no ownership is reported
				// during or after a restore.
				lock (factsGate) { verified.Clear(); }
				gate.RequireRecovery();
				if (!RestoreGameThreadControlBeforeAffinity()) {
					Status = HardThreadStatus.RecoveryPending;
					Detail = "统一线程属性恢复尚未结清，保留原守护与亲和性收据";
					return false;
				}
				Reload(); HardThreadMachine target = null;
				// If the process is already gone, every row is settled as Gone without reading any
				// thread.
				if (Pending()) {
					target = native.ReadMachine();
					if (target.Read == HardThreadRead.Unknown)
						throw new InvalidOperationException(
							"original process identity is unknown");
					if (target.Read == HardThreadRead.Gone)
						SettleExitedProcess();
				}
				for (int index = journal.Rows.Count - 1; index >= 0; index--) {
					var row = journal.Rows[index];
					if (row.Terminal) continue;
					target = native.ReadMachine();
					// An unknown process read leaves this row pending, and the walk moves on to
					// the next one.
					if (target.Read == HardThreadRead.Unknown) continue;
					if (target.Read == HardThreadRead.Gone) {
						SettleExitedProcess(); break;
					}
					var thread = native.ReadThread(row.Thread);
					if (thread.Read == HardThreadRead.Gone) {
						row.Phase = HardThreadPhase.Gone;
						Save();
						continue;
					}
					if (thread.Read != HardThreadRead.Known ||
						!thread.CpuSetsEmpty || !target.CpuSetsEmpty ||
						!row.PreviousKnown)
						continue;
					if (row.Phase == HardThreadPhase.RestoreIntent &&
						!row.RestorePreviousKnown) continue;
					// A recorded restore previous value means the restore Set already ran, and the
					// row becomes Restored only if the thread reads as expected. If that Set
					// replaced exactly our applied value, the original previous is expected;
					// otherwise the replaced value is. Example: Applied 0x0C, Previous 0x0F; Set
					// replaced 0x0C, so 0x0F must read back.
					if (row.RestorePreviousKnown) {
						bool nativeOnly = row.RestorePreviousGroup == row.Group &&
							row.RestorePrevious == row.Applied;
						ulong expectedMask = nativeOnly ? row.Previous : row.RestorePrevious;
						ushort expectedGroup = nativeOnly ? row.PreviousGroup :
							row.RestorePreviousGroup;
						if (thread.Group == expectedGroup && thread.Mask == expectedMask) {
							row.Phase = HardThreadPhase.Restored;
							Save();
						}
						continue;
					}
					// The thread already holds its previous value, so the row is settled without a
					// write.
					if (thread.Group == row.PreviousGroup && thread.Mask == row.Previous) {
						row.Phase = HardThreadPhase.Restored;
						Save(); continue;
					}
					// A thread that someone else moved from our applied value is left as it is.
					if (thread.Group != row.Group || thread.Mask != row.Applied)
						continue;
					// The previous value must still fit the current process group and mask, or
					// writing it back is skipped.
					if (row.PreviousGroup != target.Group ||
						(row.Previous & ~target.ProcessMask) != 0UL)
						continue;
					gate.RequireRecovery();
					// The restore intent is saved before the write, then thread and process are
					// reread. Any change returns the row to Applied.
					row.Phase = HardThreadPhase.RestoreIntent;
					row.RestorePreviousKnown = false;
					Save();
					row = journal.Rows[index];
					thread = native.ReadThread(row.Thread);
					target = native.ReadMachine();
					if (target.Read == HardThreadRead.Gone) {
						SettleExitedProcess(); break;
					}
					if (thread.Read != HardThreadRead.Known ||
						thread.Group != row.Group || thread.Mask != row.Applied ||
						!thread.CpuSetsEmpty || target.Read != HardThreadRead.Known ||
						target.GroupCount != 1 || target.Group != row.PreviousGroup ||
						!target.CpuSetsEmpty ||
						(row.Previous & ~target.ProcessMask) != 0UL) {
						row.Phase = HardThreadPhase.Applied; Save(); continue;
					}
					lastOperationNativeAttempt = true;
					ushort restoredGroup; ulong restoredMask;
					// A refused write did not run, so the row returns to Applied for a later pass.
					if (!native.Set(row.Thread, row.PreviousGroup, row.Previous,
						out restoredGroup, out restoredMask)) {
						row.Phase = HardThreadPhase.Applied; Save(); continue;
					}
					// The value that the restore write replaced is saved before the readback, so a
					// crash after Set still shows what it overwrote.
					row.RestorePreviousKnown = true;
					row.RestorePreviousGroup = restoredGroup;
					row.RestorePrevious = restoredMask;
					row.Phase = HardThreadPhase.RestorePreviousRecorded;
					Save(); row = journal.Rows[index];
					thread = native.ReadThread(row.Thread);
					// The Set must have replaced exactly our applied value and the thread must now
					// read the previous one. Otherwise the row stays RestorePreviousRecorded for
					// the next pass.
					if (restoredGroup != row.Group || restoredMask != row.Applied ||
						thread.Read != HardThreadRead.Known ||
						thread.Group != row.PreviousGroup ||
						thread.Mask != row.Previous) continue;
					row.Phase = HardThreadPhase.Restored;
					Save();
				}
				bool restoredAll = !Pending();
				Status = restoredAll ? HardThreadStatus.Restored :
					HardThreadStatus.RecoveryPending;
				Detail = restoredAll ? "原归属写入已恢复，或原目标已退出" :
					"恢复尚未结清；原值未知或外部冲突时保留现场；" + PendingRecoveryFacts();
				if (resetOperation) lastFailureKind = restoredAll ? HardThreadFailureKind.None
					: HardThreadFailureKind.RecoveryPending;
				if (restoredAll) {
					plan = null;
					IHardThreadSettledStore settledStore = store as IHardThreadSettledStore;
					if (guardian != null && settledStore != null)
						guardian.NoteSettled(settledStore.CaptureSettled(
							gate.Target, journal.Revision));
				}
				return restoredAll;
			} catch (Exception exception) {
				Detail = exception.Message; Status = HardThreadStatus.RecoveryPending;
				if (resetOperation) lastFailureKind = HardThreadFailureKind.RecoveryPending;
				return false;
			} finally { PruneTransientReads(); }
			}} catch (Exception exception) {
				Detail = exception.Message; Status = HardThreadStatus.RecoveryPending;
				if (resetOperation) lastFailureKind = HardThreadFailureKind.RecoveryPending;
				return false;
			}
		}
		/// <summary>
		/// Reports the pending count and details of at most three rows.
		/// </summary>
		string PendingRecoveryFacts() {
			var facts = new List<string>(); int pending = 0;
			foreach (var row in journal.Rows) {
				if (row.Terminal) continue;
				pending++;
				if (facts.Count < 3) facts.Add("线程=" + row.Thread.Tid + "/" + row.Thread.Creation +
					" 阶段=" + row.Phase + " 采集原值=0x" + row.Captured.ToString("X") +
					" 本方目标=0x" + row.Applied.ToString("X") + " 写前原值=" +
					(row.PreviousKnown ? row.PreviousGroup + "/0x" + row.Previous.ToString("X") : "未知") +
					" 恢复写前值=" + (row.RestorePreviousKnown
						? row.RestorePreviousGroup + "/0x" + row.RestorePrevious.ToString("X") : "未确认"));
			}
			return "待恢复=" + pending + "；" + string.Join(" | ", facts.ToArray());
		}
		/// <summary>
		/// After disposal, once native and store are closed but the guardian was not, rereads the
		/// guardian's closure state. Returns true when it checked or everything was already closed,
		/// and false when this step does not apply yet.
		/// </summary>
		internal bool RefreshGuardianClosure() {
			using (gate.EnterUse()) {
				if (resourcesClosed) return true;
				if (!disposed || !nativeClosed || !storeClosed ||
					guardian == null || guardianClosed)
					return false;
				guardianClosed = guardian.ResourcesClosed;
				resourcesClosed = guardianClosed;
				return true;
			}
		}
		/// <summary>
		/// Stops game thread control first and throws if its recovery is unfinished, before
		/// disposed is set. Then it drops verified facts, keeps any pending journal (status
		/// RecoveryPending), and closes native, store and guardian. The guardian is disposed only
		/// after the store has closed. Each close is retried on later calls until resourcesClosed,
		/// and close errors are gathered into one AggregateException.
		/// </summary>
		public void Dispose() {
			using (gate.EnterUse()) {
				if (resourcesClosed) return;
				if (!RestoreGameThreadControlBeforeAffinity()) {
					Status = HardThreadStatus.RecoveryPending;
					Detail = "统一线程恢复尚未结清，禁止释放独立守护与原权限";
					throw new InvalidOperationException(Detail);
				}
				disposed = true;
				lock (factsGate) { verified.Clear(); }
				if (Pending()) {
					Status = HardThreadStatus.RecoveryPending;
					Detail = "unrestored original ledger retained on disposal";
				}
				var exceptions = new List<Exception>();
				if (!nativeClosed) {
					try { native.Dispose(); nativeClosed = true; }
					catch (Exception closeError) { exceptions.Add(closeError); }
				}
				if (!storeClosed) {
					try { store.Dispose(); storeClosed = true; }
					catch (Exception closeError) { exceptions.Add(closeError); }
				}
				if (guardian == null) guardianClosed = true;
				else if (storeClosed && !guardianClosed) {
					try {
						guardian.Dispose();
						guardianClosed = guardian.ResourcesClosed;
					} catch (Exception closeError) { exceptions.Add(closeError); }
				}
				resourcesClosed = nativeClosed && storeClosed && guardianClosed;
				if (exceptions.Count > 0)
					throw new AggregateException(
						"original hard affinity resource closure is incomplete",
						exceptions);
			}
		}
		internal void SetTimeCriticalWorkerCoverage(bool verified) {
			timeCriticalWorkerCoverageVerified = verified;
		}
		internal bool HasDeclaredGameThreadControl {
			get { return journal.ControlDeclared; }
		}
		internal static CriticalThreadHardAffinitySession OpenThreadControlNative(
			CriticalThreadTargetLease original) {
			return OpenNative(original);
		}
		/// <summary>
		/// The guardian actor path must look like root/guards/&lt;session id in N format&gt;/...,
		/// and the root is taken two directories above the actor's folder.
		/// </summary>
		string ControlRoot() {
			if (guardian == null || guardian.Actor == null)
				throw new InvalidOperationException("统一线程控制缺少已认证独立守护");
			string sessionFolder = Path.GetDirectoryName(guardian.Actor.Path);
			string guardsFolder = Path.GetDirectoryName(sessionFolder);
			string root = Path.GetDirectoryName(guardsFolder);
			if (!string.Equals(Path.GetFileName(guardsFolder), "guards", StringComparison.Ordinal) ||
				Path.GetFileName(sessionFolder) != gate.Target.SessionId.ToString("N"))
				throw new InvalidDataException("统一线程守护路径不属于原会话");
			return root;
		}
		/// <summary>
		/// Answers the control authority. It is true only when the plan has one candidate, which is
		/// this thread, whose mask has a single bit (mask &amp; (mask-1) == 0: 0x08 passes, 0x0C
		/// fails), and the controller can run outside that mask. The placement and its verified
		/// fact must hold that mask, the scope must be known, and a fresh read must show it. Any
		/// exception gives false.
		/// </summary>
		internal bool TimeCriticalPlacementVerified(HardThreadIdentity thread) {
			try {
				using (gate.EnterUse()) {
					RequireForwardAuthority();
					if (disposed || gameThreadControlForwardClosed || thread == null ||
						plan == null || plan.FloatingCandidates ||
						!plan.Target.Same(gate.Target) || gate.Target.AllowedMask == 0UL ||
						(plan.RequireWorkerCoverage && !timeCriticalWorkerCoverageVerified))
						return false;
					var choices = plan.Choices;
					if (choices.Length != 1 || choices[0].Thread.Key != thread.Key ||
						choices[0].Mask == 0UL ||
						(choices[0].Mask & (choices[0].Mask - 1UL)) != 0UL)
						return false;
					if (!GameThreadControlNative.ControllerCanRunOutside(choices[0].Mask))
						return false;
					var placement = FindPlacement(thread);
					if (!RuntimeReceiptValid(placement, Find(thread) != null) ||
						placement.Applied != choices[0].Mask)
						return false;
					lock (factsGate) {
						HardThreadOwnership owned;
						if (!verified.TryGetValue(thread.Key, out owned) ||
							owned.Group != plan.Group || owned.Mask != choices[0].Mask)
							return false;
					}
					if (!RuntimeScopeKnown(ReadWriteScope())) return false;
					var reads = native as IHardThreadPlacementReads;
					var observed = reads == null ? native.ReadThread(thread) :
						reads.ReadPlacement(thread);
					RequireForwardAuthority();
					return observed != null && observed.Read == HardThreadRead.Known &&
						observed.CpuSetsEmpty && observed.Group == plan.Group &&
						observed.Mask == choices[0].Mask;
				}
			} catch { return false; }
		}
		/// <summary>
		/// Creates one game thread control session per session, stored under the guardian's root. A
		/// rule must be time-critical and encode exactly to the lease's original rule. The control
		/// journal starts at revision 1 with the rule, and ControlDeclared is saved last. On
		/// failure the created parts are stopped, or marked stopping, and disposed in reverse
		/// order.
		/// </summary>
		internal GameThreadControlSession OpenGameThreadControl(CriticalThreadRule rule = null) {
			using (gate.EnterUse()) {
				RequireForwardAuthority();
				bool timeCritical = rule != null && rule.IsTimeCriticalRender;
				var nativeGate = gate as NativeGate;
				if (rule != null && (!timeCritical || nativeGate == null ||
					nativeGate.OriginalRule != rule.Encode()))
					throw new InvalidOperationException("时间关键规则与原游戏授权不一致");
				if (gameThreadControl != null) return gameThreadControl;
				if (gameThreadControlForwardClosed || journal.ControlDeclared)
					throw new InvalidOperationException(
						"原统一线程会话已声明或进入恢复，不能重新创建补充预算");
				// A journal that was never saved is saved once, so it has a stored revision before
				// control is declared.
				if (journal.Revision == 0L) Save();
				string root = ControlRoot();
				var pin = CriticalThreadGuardian.PinGameThreadControlRoot(root);
				GameThreadControlStore controlStore = null;
				GameThreadControlNative controlNative = null;
				try {
					controlStore = new GameThreadControlStore(root, gate.Target,
						journal.SourceNonce, journal.SourceScopeHash, pin.Require);
					var initial = controlStore.Load();
					if (initial.Revision == 0L) {
						initial.Rule = timeCritical ? rule.Encode() : "";
						initial.Revision = 1L;
						controlStore.Save(0L, initial);
					}
					controlNative = new GameThreadControlNative(gate.Target, false,
						timeCritical, null);
					gameThreadControl = new GameThreadControlSession(controlNative,
						new PinnedControlStore(controlStore, pin), new ControlAuthority(this),
						GameThreadControlSession.NowMilliseconds, Logger.Info, rule);
					journal.ControlDeclared = true;
					Save();
					return gameThreadControl;
				} catch {
					// A created session must finish its stop recovery before it is disposed. If
					// that recovery does not finish, the original exception is rethrown with the
					// session still held.
					if (gameThreadControl != null) {
						gameThreadControl.RequestStop();
						if (!gameThreadControl.StopRecovery()) throw;
						gameThreadControl.Dispose();
						gameThreadControl = null;
						throw;
					}
					if (controlStore != null) {
						try {
							var settled = controlStore.Load();
							// A control journal with no rows is saved as Stopping at the next
							// revision.
							if (settled.Rows.Count == 0) {
								long revision = settled.Revision;
								settled.Stopping = true;
								settled.Revision++;
								controlStore.Save(revision, settled);
							}
						} catch { }
					}
					try {
						if (controlNative != null) controlNative.Dispose();
					} finally {
						try {
							if (controlStore != null) controlStore.Dispose();
						} finally { pin.Dispose(); }
					}
					throw;
				}
			}
		}
		/// <summary>
		/// Closes forward control writes permanently, even when no control session exists. Returns
		/// false, keeping the session, while its recovery is unfinished.
		/// </summary>
		bool RestoreGameThreadControlBeforeAffinity() {
			gameThreadControlForwardClosed = true;
			if (gameThreadControl == null) return true;
			gameThreadControl.RequestStop();
			if (!gameThreadControl.StopRecovery()) return false;
			gameThreadControl.Dispose();
			gameThreadControl = null;
			return true;
		}
		/// <summary>
		/// Used for recovery after the guardian stopped. It never allows workers or forward writes,
		/// and the stop proof authorizes recovery.
		/// </summary>
		sealed class RecoveryGate : IHardThreadGate {
			readonly CriticalThreadGuardian.StopProof original;
			public HardThreadTarget Target { get { return original.Target; } }
			public bool AllowWorkers { get { return false; } }
			internal RecoveryGate(CriticalThreadGuardian.StopProof original) {
				if (original == null) throw new ArgumentNullException("original");
				this.original = original; original.RequireStopped();
			}
			public IDisposable EnterUse() { return original.EnterUse(); }
			public void RequireActive() {
				throw new InvalidOperationException(
					"original guardian recovery cannot authorize forward writes");
			}
			public void RequireRecovery() { original.RequireStopped(); }
		}
		/// <summary>
		/// The target snapshot is taken once from the lease, at construction.
		/// </summary>
		sealed class NativeGate : IHardThreadGate {
			readonly CriticalThreadTargetLease original;
			readonly HardThreadTarget target;
			internal string OriginalRule { get { return original.OriginalRule; } }
			public HardThreadTarget Target { get { return target; } }
			public bool AllowWorkers { get { return original.WorkerAvoidanceAllowed; } }
			internal NativeGate(CriticalThreadTargetLease lease) {
				if (lease == null) throw new ArgumentNullException("original");
				original = lease;
				target = new HardThreadTarget(lease.SessionId, lease.ProcessId,
					lease.ProcessCreation, lease.ExecutablePath, lease.AllowedMask);
			}
			public IDisposable EnterUse() { return original.EnterUse(); }
			public void RequireActive() { original.RequireActive(); }
			public void RequireRecovery() { original.RequireRecovery(); }
		}
		/// <summary>
		/// Loads the journal at once, so an unreadable store fails construction, and status starts
		/// as RecoveryPending if rows remain. With a guardian, losing it triggers Restore unless
		/// the session is disposed.
		/// </summary>
		internal CriticalThreadHardAffinitySession(IHardThreadGate gate, IHardThreadNative native,
			IHardThreadStore store, IHardThreadGuardian guardian = null) {
			this.gate = gate;
			this.native = native;
			this.store = store;
			this.guardian = guardian;
			Reload();
			Status = Pending() ? HardThreadStatus.RecoveryPending : HardThreadStatus.NotApplied;
			if (guardian == null) return;
			guardian.OnLost(() => {
				if (disposed) return;
				try { Restore(); }
				catch (ObjectDisposedException) { }
				catch { Status = HardThreadStatus.RecoveryPending; }
			});
		}
		internal static CriticalThreadHardAffinitySession OpenNative() {
			throw new NotSupportedException(
				"original GameMode target lease bridge is required");
		}
		/// <summary>
		/// Arms the guardian, which also yields the store, before opening the native adapter. If
		/// the adapter or session cannot be created, the guardian is told the latest revision is
		/// settled, and native, store and guardian are disposed in that order.
		/// </summary>
		internal static CriticalThreadHardAffinitySession OpenNative(
			CriticalThreadTargetLease original) {
			var gate = new NativeGate(original);
			using (gate.EnterUse()) {
				gate.RequireRecovery();
				HardThreadFileStore store = null;
				IHardThreadGuardian guardian = CriticalThreadGuardian.Arm(original, out store);
				CriticalThreadHardAffinityNative native = null;
				try {
					native = CriticalThreadHardAffinityNative.Open(gate.Target);
					return new CriticalThreadHardAffinitySession(gate, native,
						store, guardian);
				} catch {
					try {
						var latest = store.Load(gate.Target);
						guardian.NoteSettled(store.CaptureSettled(gate.Target,
							latest.Revision));
					} catch { }
					try {
						if (native != null) native.Dispose();
					} finally {
						try {
							if (store != null) store.Dispose();
						} finally { guardian.Dispose(); }
					}
					throw;
				}
			}
		}
		/// <summary>
		/// Opens a session without a guardian over the canonical store, using the process handle
		/// duplicated from the stop proof and binding the store to the original nonce and scope
		/// hash.
		/// </summary>
		internal static CriticalThreadHardAffinitySession OpenRecovery(
			CriticalThreadGuardian.StopProof original) {
			var gate = new RecoveryGate(original);
			using (gate.EnterUse()) {
				gate.RequireRecovery();
				var native = CriticalThreadHardAffinityNative.Open(original);
				HardThreadFileStore store = null;
				try {
					store = new HardThreadFileStore(original.CanonicalStore);
					store.BindOriginalScope(original.Target,
						original.SourceNonce, original.SourceScopeHash);
					return new CriticalThreadHardAffinitySession(gate, native,
						store, null);
				} catch {
					try {
						native.Dispose();
					} finally { if (store != null) store.Dispose(); }
					throw;
				}
			}
		}
		bool Pending() {
			foreach (var row in journal.Rows) {
				if (!row.Terminal) return true;
			}
			return false;
		}
		/// <summary>
		/// Saves a clone and adopts it only after store.Save returns. Callers must fetch row
		/// references again afterwards.
		/// </summary>
		void Save() { SaveJournal(journal.Clone()); }
		/// <summary>
		/// Passes the current revision to the store along with the clone at revision+1, whose
		/// increment is checked for overflow. After adoption, a pendingApplied thread is confirmed
		/// if its row is now Applied, and forgotten otherwise.
		/// </summary>
		void SaveJournal(HardThreadJournal next) {
			long revision = journal.Revision;
			next.Revision = checked(revision + 1L);
			lastOperationWriteIntent = true;
			store.Save(revision, next); journal = next;
			if (pendingApplied != null) {
				var row = Find(pendingApplied);
				if (row != null && row.Phase == HardThreadPhase.Applied) Confirm(row);
				else Forget(pendingApplied);
				pendingApplied = null;
			}
		}
		void Confirm(HardThreadReceipt row) {
			bool gateTaken = false;
			try {
				Monitor.Enter(factsGate, ref gateTaken);
				verified[row.Thread.Key] = new HardThreadOwnership(row.Thread,
					row.Group, row.Applied, DateTime.UtcNow.Ticks);
			} finally { if (gateTaken) Monitor.Exit(factsGate); }
		}
		void Forget(HardThreadIdentity thread) {
			bool gateTaken = false;
			try {
				Monitor.Enter(factsGate, ref gateTaken);
				verified.Remove(thread.Key);
			} finally { if (gateTaken) Monitor.Exit(factsGate); }
		}
		void BeginOperation() {
			if (disposed) throw new ObjectDisposedException("hard thread session");
			lastFailureKind = HardThreadFailureKind.None;
			lastOperationWriteIntent = false; lastOperationNativeAttempt = false;
			LastReassertion = null; reassertionAdmitted = false;
		}
		/// <summary>
		/// Any refusal from the gate or the guardian becomes a recovering AuthorityUnavailable
		/// failure.
		/// </summary>
		void RequireForwardAuthority() {
			try {
				gate.RequireActive();
				if (guardian != null) guardian.RequireForward();
			} catch (Exception authority) {
				throw new HardThreadOperationException(
					HardThreadFailureKind.AuthorityUnavailable, authority.Message, true);
			}
		}
		/// <summary>
		/// The index is built before adoption, so an invalid stored journal leaves the current
		/// journal in place.
		/// </summary>
		void Reload() {
			var loaded = store.Load(gate.Target);
			var index = IndexReceipts(loaded);
			journal = loaded; receiptIndex = index; pendingApplied = null;
		}
		/// <summary>
		/// Validates the journal's target, revision and size of at most 512 rows, then each row's
		/// contract, and maps keys of non-terminal rows to their positions. A key already held by
		/// an earlier non-terminal row may not appear again.
		/// </summary>
		Dictionary<string, int> IndexReceipts(HardThreadJournal source) {
			if (source == null || source.Target == null || !source.Target.Same(gate.Target) ||
				source.Revision < 0L || source.Rows.Count > 512)
				throw new InvalidDataException("journal identity or bounds");
			var result = new Dictionary<string, int>(StringComparer.Ordinal);
			for (int index = 0; index < source.Rows.Count; index++) {
				HardThreadReceipt row = source.Rows[index];
				if (row == null || row.Thread == null || (uint)row.Phase > 8U ||
					row.Captured == 0UL || row.Applied == 0UL ||
					(row.Applied & ~source.Target.AllowedMask) != 0UL ||
					(row.PreviousKnown && row.Previous == 0UL) ||
					(row.RestorePreviousKnown &&
					(!row.PreviousKnown || row.RestorePrevious == 0UL)))
					throw new InvalidDataException("journal receipt contract");
				// A native write receipt is always non-empty and allowed. Incomplete
				// phases whose native previous value is present must therefore
				// carry its non-empty observed form.
				if ((row.Phase == HardThreadPhase.PreviousRecorded ||
					row.Phase == HardThreadPhase.Applied ||
					row.Phase == HardThreadPhase.RestoreIntent ||
					row.Phase == HardThreadPhase.RestorePreviousRecorded ||
					row.Phase == HardThreadPhase.Restored) &&
					!row.PreviousKnown)
					throw new InvalidDataException("journal missing native previous");
				if (row.Phase == HardThreadPhase.RestorePreviousRecorded &&
					!row.RestorePreviousKnown)
					throw new InvalidDataException("journal missing restore previous");
				string key = row.Thread.Key;
				if (result.ContainsKey(key))
					throw new InvalidDataException("overlapping thread receipts");
				if (!row.Terminal) result.Add(key, index);
			}
			return result;
		}
		/// <summary>
		/// Maps through receiptIndex, then rechecks the row's TID and creation time. A stale index
		/// throws instead of returning another thread's row.
		/// </summary>
		HardThreadReceipt Find(HardThreadIdentity thread) {
			int index;
			if (thread == null || !receiptIndex.TryGetValue(thread.Key, out index))
				return null;
			if (index < 0 || index >= journal.Rows.Count)
				throw new InvalidDataException("thread receipt position changed");
			var row = journal.Rows[index];
			if (row == null || row.Thread == null ||
				row.Thread.Tid != thread.Tid || row.Thread.Creation != thread.Creation)
				throw new InvalidDataException("thread receipt identity changed");
			return row.Terminal ? null : row;
		}
		/// <summary>
		/// Adds the row in memory only; the caller's Save persists it.
		/// </summary>
		void AddReceipt(HardThreadReceipt row) {
			if (row == null || row.Thread == null ||
				journal.Rows.Count >= 512 ||
				Find(row.Thread) != null)
				throw new InvalidDataException("duplicate or unbounded thread receipt");
			journal.Rows.Add(row);
			receiptIndex[row.Thread.Key] = journal.Rows.Count - 1;
		}

		/// <summary>
		/// A pending compaction: the journal before it, the journal to commit, and the threads
		/// whose rows were removed.
		/// </summary>
		private sealed class WorkerReclamation {
			public HardThreadJournal Original; public HardThreadJournal Next;
			public readonly List<HardThreadIdentity> Removed =
				new List<HardThreadIdentity>();
		}

		readonly IHardThreadNative native;
		readonly IHardThreadStore store;
		readonly IHardThreadGuardian guardian;
		HardThreadJournal journal;
		Dictionary<string, int> receiptIndex;
		/// <summary>
		/// The thread whose Applied phase is waiting for the next Save, which then confirms or
		/// forgets it.
		/// </summary>
		HardThreadIdentity pendingApplied;
		HardThreadPlan plan;
		volatile bool disposed;
		volatile bool resourcesClosed;
		bool nativeClosed;
		bool storeClosed;
		bool guardianClosed;
		volatile HardThreadFailureKind lastFailureKind;
		volatile bool lastOperationWriteIntent;
		volatile bool lastOperationNativeAttempt;
		bool reassertionAdmitted;
		readonly object factsGate = new object();
		/// <summary>
		/// Ownership facts confirmed by readback, guarded by factsGate. ActiveReceipts exposes
		/// them, and TimeCriticalPlacementVerified requires them.
		/// </summary>
		readonly Dictionary<string, HardThreadOwnership> verified =
			new Dictionary<string, HardThreadOwnership>(StringComparer.Ordinal);
		volatile HardThreadStatus currentStatus;
		volatile bool lastRuntimePending;
		volatile bool runtimeThreadHasExited;
		volatile bool runtimeAdmissionRequired;
		long runtimeNextDueTicks;
		// 1 阻止重叠维护读取；进程关闭或无可维护绑定时必须归零。
		int runtimeMaskRunning;
		WorkerReclamation workerReclamation;
		volatile bool workerReclamationPending;
		volatile string workerReclamationDetail = "";
		GameThreadControlSession gameThreadControl;
		bool gameThreadControlForwardClosed;
		volatile bool timeCriticalWorkerCoverageVerified;

		/// <summary>
		/// kernel32 adapter for one target process, x64 only. Process identity (liveness, creation
		/// time and image path) is rechecked before reads and writes. Thread handles are opened
		/// once per identity and cached until released.
		/// </summary>
		private sealed class CriticalThreadHardAffinityNative : IHardThreadNative,
			IHardThreadTransientReads, IHardThreadCandidateReads,
			IHardThreadPlacementReads, IHardThreadPlacementBatchReads {
			/// <summary>
			/// WaitForSingleObject results with a zero timeout: a signaled object has exited, and a
			/// timeout means it is alive.
			/// </summary>
			const uint WaitObject0Unsigned = 0U;
			const uint WaitTimeoutUnsigned = 258U;
			readonly HardThreadTarget target;
			IntPtr process;
			PlacementBatch placementBatch;
			bool closeFault;
			static readonly HardThreadOptionalEntry threadCpuSetMasks =
				new HardThreadOptionalEntry();
			static readonly HardThreadOptionalEntry processCpuSetMasks =
				new HardThreadOptionalEntry();
			/// <summary>
			/// Reusable buffer of 32768 characters for the process image path.
			/// </summary>
			readonly StringBuilder processPath = new StringBuilder(32768);
			readonly Dictionary<string, IntPtr> threads =
				new Dictionary<string, IntPtr>(StringComparer.Ordinal);
			/// <summary>
			/// One batch at a time per adapter, bound to the creating managed thread and the
			/// process handle of that moment. Each read only waits on the process handle, and the
			/// full identity check runs at creation and at Complete.
			/// </summary>
			sealed class PlacementBatch : IHardThreadPlacementBatch {
				readonly CriticalThreadHardAffinityNative owner;
				readonly IntPtr originalProcess;
				readonly int ownerThread;
				volatile bool closed;
				internal PlacementBatch(
					CriticalThreadHardAffinityNative owner) {
					this.owner = owner;
					originalProcess = owner.process;
					ownerThread = Thread.CurrentThread.ManagedThreadId;
				}
				bool Current {
					get {
						return !closed && ownerThread ==
							Thread.CurrentThread.ManagedThreadId &&
							originalProcess != IntPtr.Zero &&
							owner.process == originalProcess &&
							ReferenceEquals(Volatile.Read(ref owner.placementBatch),
							this);
					}
				}
				internal HardThreadRead Alive() {
					if (!Current) return HardThreadRead.Unknown;
					uint wait = CriticalThreadHardAffinityNative.WaitForSingleObject(
						originalProcess, 0U);
					if (wait != CriticalThreadHardAffinityNative
						.WaitTimeoutUnsigned) {
						return wait == CriticalThreadHardAffinityNative
							.WaitObject0Unsigned ? HardThreadRead.Gone :
							HardThreadRead.Unknown;
					}
					return HardThreadRead.Known;
				}
				internal void RequireIdentity() {
					if (!Current || owner.ProcessIdentity() != HardThreadRead.Known)
						throw new HardThreadOperationException(
							HardThreadFailureKind.RecoveryPending,
							"original process identity unavailable during placement audit",
							false);
				}
				public HardThreadObserved ReadPlacement(HardThreadIdentity thread) {
					return owner.ReadThreadCore(thread, false, this);
				}
				/// <summary>
				/// Disposes even when the identity check throws, so a failed completion still frees
				/// the batch slot.
				/// </summary>
				public void Complete() {
					try { RequireIdentity(); }
					finally { Dispose(); }
				}
				/// <summary>
				/// Clears the slot only if it still holds this batch.
				/// </summary>
				public void Dispose() {
					closed = true;
					Interlocked.CompareExchange(ref owner.placementBatch,
						null, this);
				}
			}
			/// <summary>
			/// Sequential layout: a pointer-sized mask, a group number and three reserved words.
			/// </summary>
			[StructLayout(LayoutKind.Sequential)]
			struct GroupAffinity {
				public UIntPtr Mask;
				public ushort Group;
				public ushort Reserved0;
				public ushort Reserved1;
				public ushort Reserved2;
			}
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern IntPtr OpenProcess(uint access,
				[MarshalAs(UnmanagedType.Bool)] bool inherit, int pid);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern IntPtr OpenThread(uint access,
				[MarshalAs(UnmanagedType.Bool)] bool inherit, int tid);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool CloseHandle(IntPtr handle);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern uint GetProcessIdOfThread(IntPtr handle);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetProcessTimes(IntPtr handle, out long born,
				out long exited, out long kernel, out long user);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetThreadTimes(IntPtr handle, out long born,
				out long exited, out long kernel, out long user);
			[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
			static extern bool QueryFullProcessImageName(IntPtr handle,
				uint flags, StringBuilder name, ref int capacity);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetProcessAffinityMask(IntPtr handle,
				out UIntPtr processMask, out UIntPtr systemMask);
			[DllImport("kernel32.dll")]
			static extern ushort GetActiveProcessorGroupCount();
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetLogicalProcessorInformationEx(int relationship,
				IntPtr buffer, ref uint length);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetThreadGroupAffinity(IntPtr thread,
				out GroupAffinity affinity);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern int GetThreadPriority(IntPtr thread);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern uint GetPriorityClass(IntPtr process);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool SetThreadGroupAffinity(IntPtr thread,
				ref GroupAffinity affinity, out GroupAffinity previous);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetThreadSelectedCpuSets(IntPtr thread,
				[Out] uint[] ids, uint capacity, out uint required);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetProcessDefaultCpuSets(IntPtr process,
				[Out] uint[] ids, uint capacity, out uint required);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetThreadSelectedCpuSetMasks(IntPtr thread,
				[Out] GroupAffinity[] masks, ushort capacity, out ushort required);
			[DllImport("kernel32.dll", SetLastError = true)]
			static extern bool GetProcessDefaultCpuSetMasks(IntPtr process,
				[Out] GroupAffinity[] masks, ushort capacity, out ushort required);
			/// <summary>
			/// Claims the single batch slot atomically. A second active batch is refused as
			/// RecoveryPending.
			/// </summary>
			public IHardThreadPlacementBatch BeginPlacementBatch() {
				var batch = new PlacementBatch(this);
				if (Interlocked.CompareExchange(ref placementBatch, batch,
					null) != null) throw new HardThreadOperationException(
					HardThreadFailureKind.RecoveryPending,
					"placement audit already active", false);
				try { batch.RequireIdentity(); return batch; }
				catch { batch.Dispose(); throw; }
			}
			/// <summary>
			/// Uses a retained handle when one is given, otherwise opens the process by id. The
			/// handle is closed if the identity check returns Unknown. A Gone identity is accepted
			/// here.
			/// </summary>
			CriticalThreadHardAffinityNative(HardThreadTarget original, IntPtr retained) {
				if (IntPtr.Size != 8)
					throw new NotSupportedException("x64 hard affinity adapter required");
				target = original;
				process = retained != IntPtr.Zero ? retained :
					OpenProcess(0x00101400U, false, target.ProcessId);
				if (process == IntPtr.Zero)
					throw new InvalidOperationException("original process query denied: " +
						Marshal.GetLastWin32Error());
				try {
					if (ProcessIdentity() == HardThreadRead.Unknown)
						throw new InvalidOperationException(
							"original process identity mismatch");
				} catch { CloseHandle(process); process = IntPtr.Zero; throw; }
			}
			internal static CriticalThreadHardAffinityNative Open(
				HardThreadTarget original) {
				return new CriticalThreadHardAffinityNative(original, IntPtr.Zero);
			}
			internal static CriticalThreadHardAffinityNative Open(
				CriticalThreadGuardian.StopProof original) {
				return new CriticalThreadHardAffinityNative(original.Target,
					original.DuplicateTarget());
			}
			/// <summary>
			/// Reads as Known only if the process is alive, its creation time equals the target's,
			/// and its full image path matches the target's, ignoring case.
			/// </summary>
			HardThreadRead ProcessIdentity() {
				if (process == IntPtr.Zero) return HardThreadRead.Unknown;
				uint wait = WaitForSingleObject(process, 0U);
				if (wait == WaitObject0Unsigned) return HardThreadRead.Gone;
				if (wait != WaitTimeoutUnsigned) return HardThreadRead.Unknown;
				processPath.Length = 0;
				int capacity = processPath.Capacity;
				long born, exited, kernel, user;
				if (!GetProcessTimes(process, out born, out exited, out kernel, out user) ||
					born != target.ProcessCreation ||
					!QueryFullProcessImageName(process, 0, processPath, ref capacity) ||
					!string.Equals(Path.GetFullPath(processPath.ToString()),
						target.ExecutablePath, StringComparison.OrdinalIgnoreCase)) {
					return HardThreadRead.Unknown;
				}
				return HardThreadRead.Known;
			}
			/// <summary>
			/// Adds the physical core masks only for a known single-group scope. A topology error
			/// downgrades the whole result to Unknown.
			/// </summary>
			public HardThreadMachine ReadMachine() {
				HardThreadMachine result = ReadProcessScope();
				if (result.Read != HardThreadRead.Known || result.GroupCount != 1)
					return result;
				try {
					result.PhysicalCores = PhysicalCores();
				} catch (Exception exception) {
					result.Read = HardThreadRead.Unknown;
					result.Detail = exception.GetType().Name;
				}
				return result;
			}
			/// <summary>
			/// Reads group count, process mask, process default CPU Sets and, optionally, the
			/// priority class. Any failure returns Unknown instead of throwing.
			/// </summary>
			public HardThreadMachine ReadProcessScope() {
				var result = new HardThreadMachine {
					Read = HardThreadRead.Unknown,
					Detail = "native process or topology unavailable"
				};
				result.Read = ProcessIdentity();
				if (result.Read != HardThreadRead.Known) return result;
				try {
					result.GroupCount = GetActiveProcessorGroupCount();
					if (result.GroupCount != 1) {
						result.Detail = "multiple processor groups unsupported";
						return result;
					}
					UIntPtr processMask, systemMask;
					if (!GetProcessAffinityMask(this.process, out processMask, out systemMask) ||
						processMask == UIntPtr.Zero) {
						result.Read = HardThreadRead.Unknown; return result;
					}
					result.ProcessMask = processMask.ToUInt64(); result.Group = 0;
					bool defaultIds, defaultMasks;
					if (!CpuSetIdsEmpty(this.process, false, out defaultIds) ||
						!CpuSetMasksEmpty(this.process, false, out defaultMasks)) {
						result.Read = HardThreadRead.Unknown;
						return result;
					}
					result.CpuSetsEmpty = defaultIds && defaultMasks;
					try {
						uint priorityClass = GetPriorityClass(this.process);
						if (priorityClass != 0) {
							result.ProcessPriorityClass = priorityClass;
							result.ProcessPriorityClassKnown = true;
						}
					} catch { }
					return result;
				} catch (Exception error) {
					result.Read = HardThreadRead.Unknown; result.Detail = error.GetType().Name;
					return result;
				}
			}
			/// <summary>
			/// The probe call must fail with error 122 and report a length between 48 bytes and 1
			/// MiB. Each record needs relationship 0, a length of at least 48 that fits the buffer,
			/// and the 16-bit value 1 at offset 30. Its group affinity at offset 32 must be group 0
			/// and non-empty. One mask is returned per record.
			/// </summary>
			static ulong[] PhysicalCores() {
				uint length = 0;
				if (GetLogicalProcessorInformationEx(0, IntPtr.Zero, ref length) ||
					Marshal.GetLastWin32Error() != 122 || length < 48U ||
					length > 1048576U)
					throw new InvalidDataException(
						"bounded native physical topology required");
				IntPtr buffer = Marshal.AllocHGlobal((int)length);
				try {
					uint size = length;
					if (!GetLogicalProcessorInformationEx(0, buffer, ref size) ||
						size > length) throw new InvalidDataException(
						"physical topology changed");
					long offset = 0; int record;
					var cores = new List<ulong>();
					while (offset < size) {
						if (size - offset < 8L) throw new InvalidDataException(
							"truncated physical record");
						IntPtr current = IntPtr.Add(buffer, (int)offset);
						int relationship = Marshal.ReadInt32(current);
						record = Marshal.ReadInt32(current, 4);
						if (relationship != 0 || record < 48 ||
							record > size - offset ||
							Marshal.ReadInt16(current, 30) != 1)
							throw new InvalidDataException("unsupported physical record");
						GroupAffinity group = (GroupAffinity)Marshal.PtrToStructure(
							IntPtr.Add(current, 32), typeof(GroupAffinity));
						if (group.Group != 0 || group.Mask == UIntPtr.Zero)
							throw new InvalidDataException("unsupported physical group");
						cores.Add(group.Mask.ToUInt64());
						offset += record;
					}
					if (offset != size || cores.Count == 0) throw new InvalidDataException(
						"empty physical topology");
					return cores.ToArray();
				} finally { Marshal.FreeHGlobal(buffer); }
			}
			/// <summary>
			/// The probe call runs without a buffer. Success with zero required means empty.
			/// Otherwise the probe must fail with error 122 and need at most 4096 entries before
			/// the sized read.
			/// </summary>
			static bool CpuSetIdsEmpty(IntPtr handle, bool thread, out bool empty) {
				empty = false; uint required;
				bool ok = thread
					? GetThreadSelectedCpuSets(handle, null, 0, out required)
					: GetProcessDefaultCpuSets(handle, null, 0, out required);
				if (!ok && Marshal.GetLastWin32Error() != 122 || required > 4096)
					return false;
				if (required == 0) { empty = ok; return ok; }
				var ids = new uint[required];
				uint returned;
				if (!(thread ? GetThreadSelectedCpuSets(handle, ids, required, out returned)
					: GetProcessDefaultCpuSets(handle, ids, required, out returned))
					|| returned > required) return false;
				empty = returned == 0; return true;
			}
			/// <summary>
			/// An unavailable call returns false, which callers treat as unreadable. empty is true
			/// if either the wrapper's result or the inner read reports empty.
			/// </summary>
			static bool CpuSetMasksEmpty(IntPtr handle, bool thread, out bool empty) {
				bool observedEmpty = false;
				HardThreadOptionalEntry entry = thread ? threadCpuSetMasks :
					processCpuSetMasks;
				bool available = entry.TryInvoke(
					delegate { return ReadCpuSetMasks(handle, thread, out observedEmpty); },
					out empty);
				empty = empty || observedEmpty;
				return available;
			}
			/// <summary>
			/// Same probe-then-read pattern as the id query, bounded to 64 entries.
			/// </summary>
			static bool ReadCpuSetMasks(IntPtr handle, bool thread, out bool empty) {
				empty = false; ushort required;
				bool ok = thread
					? GetThreadSelectedCpuSetMasks(handle, null, 0, out required)
					: GetProcessDefaultCpuSetMasks(handle, null, 0, out required);
				if (!ok && Marshal.GetLastWin32Error() != 122 ||
					required > 64) return false;
				if (required == 0) { empty = ok; return ok; }
				var masks = new GroupAffinity[required];
				ushort returned;
				if (!(thread ? GetThreadSelectedCpuSetMasks(handle, masks,
					required, out returned) : GetProcessDefaultCpuSetMasks(
					handle, masks, required, out returned)) || returned > required)
					return false;
				empty = returned == 0;
				return true;
			}
			/// <summary>
			/// Caches a handle only if the thread belongs to the target process id and its creation
			/// time equals the identity's. A reused TID with another creation time is closed and
			/// yields Zero.
			/// </summary>
			IntPtr OriginalThread(HardThreadIdentity thread) {
				IntPtr cached;
				if (threads.TryGetValue(thread.Key, out cached)) return cached;
				IntPtr handle = OpenThread(0x00100820U, false, thread.Tid);
				if (handle == IntPtr.Zero) return IntPtr.Zero;
				long born, exited, kernel, user;
				if (GetProcessIdOfThread(handle) != (uint)target.ProcessId ||
					!GetThreadTimes(handle, out born, out exited, out kernel, out user) ||
					born != thread.Creation) { CloseHandle(handle); return IntPtr.Zero; }
				threads.Add(thread.Key, handle); return handle;
			}
			public HardThreadObserved ReadThread(HardThreadIdentity thread) {
				return ReadThreadCore(thread, true);
			}
			public HardThreadObserved ReadPlacement(HardThreadIdentity thread) {
				return ReadThreadCore(thread, false);
			}
			HardThreadObserved ReadThreadCore(HardThreadIdentity thread,
				bool includePriority) {
				return ReadThreadCore(thread, includePriority, null);
			}
			/// <summary>
			/// Returns Unknown with a detail for each failed step: process identity, handle,
			/// liveness, affinity, and both CPU Set queries. Known is set only after all of them
			/// succeed, and the priority level is optional.
			/// </summary>
			HardThreadObserved ReadThreadCore(HardThreadIdentity thread,
				bool includePriority,
				PlacementBatch batch) {
				var result = new HardThreadObserved {
					Read=HardThreadRead.Unknown, Detail="original thread identity unknown"
				};
				HardThreadRead processIdentity = batch == null ? ProcessIdentity() :
					batch.Alive();
				if (processIdentity != HardThreadRead.Known) {
					result.Detail = "进程身份未确认：" + processIdentity;
					return result;
				}
				IntPtr handle = OriginalThread(thread);
				if (handle == IntPtr.Zero) {
					result.Detail = "原线程句柄或创建时间未确认";
					return result;
				}
				uint wait = WaitForSingleObject(handle, 0U);
				if (wait == WaitObject0Unsigned) {
					result.Read = HardThreadRead.Gone;
					result.Detail = "原线程已退出";
					return result;
				}
				if (wait != WaitTimeoutUnsigned) {
					result.Detail = "线程存活读取未确认：WaitForSingleObject=" + wait;
					return result;
				}
				try {
					GroupAffinity affinity;
					if (!GetThreadGroupAffinity(handle, out affinity)) {
						result.Detail = "线程范围读取失败：GetThreadGroupAffinity error=" +
							Marshal.GetLastWin32Error();
						return result;
					}
					result.Group = affinity.Group; result.Mask = affinity.Mask.ToUInt64();
					bool emptyIds, emptyMasks;
					if (!CpuSetIdsEmpty(handle, true, out emptyIds)) {
						result.Detail = "线程CPU Sets读取失败：GetThreadSelectedCpuSets";
						return result;
					}
					if (!CpuSetMasksEmpty(handle, true, out emptyMasks)) {
						result.Detail = "线程CPU Sets读取失败：GetThreadSelectedCpuSetMasks";
						return result;
					}
					result.Read = HardThreadRead.Known;
					result.CpuSetsEmpty = emptyIds && emptyMasks;
					result.Detail = "线程范围与CPU Sets已读回";
					if (includePriority) {
						// Thread priority is optional read-only native evidence; a
						// query refusal must neither discard affinity nor emit a
						// per-cycle exception on an ordinary Windows restriction.
						try {
							int priorityLevel = GetThreadPriority(handle);
							if (priorityLevel != int.MaxValue) {
								result.ThreadPriorityLevel = priorityLevel;
								result.ThreadPriorityKnown = true;
							}
						} catch { }
					}
					return result;
				} catch (Exception error) {
					result.Detail = error.GetType().Name; return result;
				}
			}
			/// <summary>
			/// Writes only through a handle cached by an earlier read, so a thread never read
			/// through this adapter is never written. It also requires a known process, group 0, a
			/// non-empty mask and a single active group.
			/// </summary>
			public bool Set(HardThreadIdentity thread, ushort group, ulong mask,
				out ushort previousGroup, out ulong previousMask) {
				previousGroup = 0; previousMask = 0;
				if (target.AllowedMask == 0UL ||
					ProcessIdentity() != HardThreadRead.Known || group != 0 ||
					mask == 0UL || GetActiveProcessorGroupCount() != 1)
					return false;
				IntPtr handle;
				if (!threads.TryGetValue(thread.Key, out handle) ||
					WaitForSingleObject(handle, 0U) != WaitTimeoutUnsigned)
					return false;
				var requested = new GroupAffinity {
					Mask = new UIntPtr(mask), Group = group
				};
				GroupAffinity oldAffinity;
				if (!SetThreadGroupAffinity(handle, ref requested, out oldAffinity))
					return false;
				previousGroup = oldAffinity.Group;
				previousMask = oldAffinity.Mask.ToUInt64(); return true;
			}
			/// <summary>
			/// Closes every cached handle not in the retained set. Close failures are also
			/// remembered for Dispose.
			/// </summary>
			public bool ReleaseUnowned(string[] retainedIdentities) {
				var keep = new HashSet<string>(retainedIdentities, StringComparer.Ordinal);
				var release = new List<string>();
				bool closed = true;
				foreach (string identity in threads.Keys) {
					if (!keep.Contains(identity)) release.Add(identity);
				}
				foreach (string identity in release) {
					IntPtr handle = threads[identity];
					threads.Remove(identity);
					if (!CloseHandle(handle)) {
						closed = false; closeFault = true;
					}
				}
				return closed;
			}
			/// <summary>
			/// closeFault includes earlier failures from ReleaseUnowned, so Dispose reports them
			/// too.
			/// </summary>
			public void Dispose() {
				bool fault = false;
				foreach (IntPtr handle in threads.Values)
					if (!CloseHandle(handle)) fault = true;
				threads.Clear();
				if (process != IntPtr.Zero) {
					if (!CloseHandle(process)) fault = true;
					process = IntPtr.Zero;
				}
				closeFault |= fault;
				if (closeFault) throw new InvalidOperationException(
					"some retained hard-affinity handles did not close");
			}
		}
		/// <summary>
		/// Gives the control session gate use, forward and recovery authority, and time-critical
		/// placement checks. Forward checks fail once control forward writes are closed.
		/// </summary>
		private sealed class ControlAuthority : IGameThreadControlAuthority,
			IGameThreadTimeCriticalAuthority {
			readonly CriticalThreadHardAffinitySession owner;
			internal ControlAuthority(CriticalThreadHardAffinitySession owner) {
				this.owner = owner;
			}
			public IDisposable EnterUse() { return owner.gate.EnterUse(); }
			public void RequireForward() {
				if (owner.gameThreadControlForwardClosed)
					throw new InvalidOperationException("统一线程运行写入代次已结束");
				owner.RequireForwardAuthority();
			}
			public void RequireRecovery() { owner.gate.RequireRecovery(); }
			public bool IsPlacementVerified(HardThreadIdentity thread) {
				return owner.TimeCriticalPlacementVerified(thread);
			}
		}
		private sealed class PinnedControlStore : IGameThreadControlStore {
			private readonly GameThreadControlStore store;
			private readonly CriticalThreadGuardian.GameThreadControlRootPin pin;
			internal PinnedControlStore(GameThreadControlStore store,
				CriticalThreadGuardian.GameThreadControlRootPin pin) {
				this.store = store; this.pin = pin;
			}
			public GameThreadControlJournal Load() { return store.Load(); }
			public void Save(long revision, GameThreadControlJournal journal) {
				store.Save(revision, journal);
			}
			/// <summary>
			/// Disposes the store before the root pin.
			/// </summary>
			public void Dispose() {
				store.Dispose(); pin.Dispose();
			}
		}
	}
}
