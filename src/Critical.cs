/*
 * Picks a process's busiest threads for fixed mask placement, builds the batches of threads that
 * masks are applied to, and checks per-thread receipts against a plan to decide whether placement
 * is proven, incomplete, or has new workers waiting. Select ranks hotspot data into choices, and
 * Batch orders a thread snapshot for applying. Verified and NewWorkersPending compare receipts
 * with a later snapshot, and CoverageFailureDetails explains a failed check as appendable text. A
 * thread is identified by its ID plus its creation time, so a reused ID with a different birth is
 * a different thread. A locked ring buffer keeps recent stage timings for display.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Security;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace PaviseApp {
internal static class CriticalThreadRuntimePolicy {
	/// <summary>
	/// Returns an empty array when rule or hotspots is null, when fewer than rule.CandidateCount
	/// hotspots qualify, or when a TID repeats among them. A hotspot qualifies with a positive TID
	/// and creation time, at least 3 windows and at least 0.35 CPU share. The i-th ranked thread
	/// gets rule.Targets[i], and ranked threads beyond the number of targets are dropped.
	/// </summary>
	internal static HardThreadChoice[] Select(
		CriticalThreadRule rule,
		CriticalThreadHotspot[] hotspots,
		CriticalThreadRoleFact[] roles) {
		if (rule == null || hotspots == null) return new HardThreadChoice[0];
		roles = roles ?? new CriticalThreadRoleFact[0];
		// Ranking puts presentation-associated role facts first, then any role fact for the same
		// identity, then higher CPU share, then lower TID. For example, with hotspots at 0.50 and
		// 0.40 share where only the 0.40 one is presentation-associated, the 0.40 thread ranks
		// first and takes the first target mask.
		var ranked = hotspots.Where(x => x != null && x.Tid > 0
			&& x.Creation > 0 && x.Windows >= 3 && x.CpuShare >= .35)
			.OrderByDescending(x => roles.Any(y => y.Tid == x.Tid
				&& y.Creation == x.Creation
				&& y.Role == "presentation-associated"))
			.ThenByDescending(x => roles.Any(y => y.Tid == x.Tid
				&& y.Creation == x.Creation))
			.ThenByDescending(x => x.CpuShare)
			.ThenBy(x => x.Tid).ToArray();
		if (ranked.Length < rule.CandidateCount || ranked.Select(x =>
			x.Tid).Distinct().Count() != ranked.Length) return new HardThreadChoice[0];
		var masks = rule.Targets;
		return ranked.Take(masks.Length).Select((x, index) => new HardThreadChoice(
			new HardThreadIdentity(x.Tid, x.Creation), masks[index])).ToArray();
	}

	/// <summary>
	/// Linear scan over the parallel Ids and Created arrays; a null sample yields false.
	/// </summary>
	internal static bool Contains(ThreadTimes sample, HardThreadIdentity thread) {
		for (var index = 0; sample != null && index < sample.Ids.Length; index++)
			if (sample.Ids[index] == thread.Tid && sample.Created[index] ==
				thread.Creation) return true;
		return false;
	}

	internal static HardThreadIdentity[] Batch(
		ThreadTimes sample,
		HardThreadPlan plan,
		HardThreadOwnership[] receipts,
		out HardThreadCoverage coverage) {
		// With no worker handling, only the chosen candidates are returned and the sample is not
		// read.
		if (plan.WorkerMode == HardThreadWorkerMode.None) {
			coverage = HardThreadCoverage.CandidatesOnly;
			return plan.Choices.Select(x => x.Thread).ToArray();
		}
		if (plan.RequireWorkerCoverage) {
			coverage = HardThreadCoverage.Partial;
			// Strict mode refuses a snapshot with more than 512 threads, IDs outside
			// 1..int.MaxValue or non-positive births, returning an empty batch with Partial
			// coverage.
			if (sample == null || !CoreThreadTracker.ValidShape(sample) ||
				sample.Ids.Length > 512 || sample.Ids.Any(tid => tid <= 0 ||
				tid > int.MaxValue) || sample.Created.Any(birth => birth <= 0))
				return new HardThreadIdentity[0];
			// A repeated ID and creation pair in the snapshot makes the whole batch empty.
			var identities = new HashSet<SampleThreadIdentity>();
			for (var index = 0; index < sample.Ids.Length; index++)
				if (!identities.Add(new SampleThreadIdentity(
					sample.Ids[index], sample.Created[index])))
					return new HardThreadIdentity[0];
			var chosen = plan.Choices;
			// Every chosen candidate must be present in this snapshot before anything is applied.
			if (chosen.Any(x => !Contains(sample, x.Thread)))
				return new HardThreadIdentity[0];
			var ordered = new HardThreadIdentity[sample.Ids.Length];
			var candidates = new HardThreadIdentity[chosen.Length];
			var workerCount = 0;
			var candidateCount = 0;
			// Workers keep snapshot order and candidates are appended after them. For example,
			// snapshot [A worker, C candidate, B worker] becomes [A, B, C].
			for (var index = 0; index < sample.Ids.Length; index++) {
				var thread = new HardThreadIdentity((int)sample.Ids[index],
					sample.Created[index]);
				if (plan.IsCandidate(thread))
					candidates[candidateCount++] = thread;
				else ordered[workerCount++] = thread;
			}
			Array.Copy(candidates, 0, ordered, workerCount, candidateCount);
			coverage = HardThreadCoverage.Complete;
			return ordered;
		}
		// Best-effort mode: receipt keys mark workers that already hold verified ownership, and
		// these do not use the new-worker budget.
		var verified = new HashSet<string>((receipts ?? new HardThreadOwnership[0])
			.Select(x => x.Thread.Key), StringComparer.Ordinal);
		var batch = new List<HardThreadIdentity>();
		var newWorkerBudget = 0;
		foreach (var choice in plan.Choices) batch.Add(choice.Thread);
		var ids = sample != null && CoreThreadTracker.ValidShape(sample) ? sample.Ids : new long[0];
		for (var index = 0; index < ids.Length; index++) {
			var observed = new HardThreadIdentity((int)ids[index],
				sample.Created[index]);
			if (plan.IsCandidate(observed)) continue;
			var known = verified.Contains(observed.Key);
			// Since && binds before ||, a thread is skipped when it is unknown and 8 new workers
			// were already added, or when the batch already holds 512 threads.
			if (!known && newWorkerBudget >= 8 || batch.Count >= 512) continue;
			batch.Add(observed);
			if (!known) newWorkerBudget++;
		}
		// Coverage is judged by count alone: Complete when the batch size, choices plus added
		// workers, equals the snapshot size.
		coverage = ids.Length > 0 && batch.Count == ids.Length ? HardThreadCoverage.Complete
			: HardThreadCoverage.Partial;
		return batch.ToArray();
	}

	internal static bool Verified(
		ThreadTimes sample,
		HardThreadPlan plan,
		HardThreadOwnership[] receipts,
		long auditStartedUtc,
		out int candidates,
		out int workers,
		out bool complete) {
		// Outputs are zeroed first, so every early false leaves them at zero.
		candidates = workers = 0; complete = false;
		if (plan == null || sample == null || !CoreThreadTracker.ValidShape(sample) ||
			auditStartedUtc <= 0 || receipts == null || receipts.Length > 512) return false;
		var receiptIdentities = new HashSet<SampleThreadIdentity>();
		var recentReceiptCount = 0;
		// A null receipt or a repeated identity fails the whole check. Recent receipts are those
		// in the plan's group verified at or after the audit start.
		foreach (var receipt in receipts) {
			if (receipt == null || receipt.Thread == null || !receiptIdentities.Add(
				new SampleThreadIdentity(receipt.Thread.Tid, receipt.Thread.Creation)))
				return false;
			if (receipt.Group == plan.Group && receipt.VerifiedUtcTicks >= auditStartedUtc)
				recentReceiptCount++;
		}
		HashSet<SampleThreadIdentity> sampleIdentities = null;
		// The lookup set is built only when receipts are many relative to the snapshot; otherwise
		// each receipt uses the linear Contains. For example, 10 recent receipts and 20 sample
		// threads give 10 * 2 >= 20, so the set is built.
		if (recentReceiptCount >= 8 && sample.Ids.Length >= 16 && recentReceiptCount * 2 >=
			sample.Ids.Length) {
			sampleIdentities = new HashSet<SampleThreadIdentity>();
			for (var index = 0; index < sample.Ids.Length; index++)
				sampleIdentities.Add(new SampleThreadIdentity(sample.Ids[index], sample.Created[index]));
		}
		var relevant = receipts.Where(x => x != null && x.Group == plan.Group
			&& x.VerifiedUtcTicks >= auditStartedUtc && (sampleIdentities == null
			? Contains(sample, x.Thread) : sampleIdentities.Contains(
				new SampleThreadIdentity(x.Thread.Tid, x.Thread.Creation)))).ToArray();
		// A candidate counts only when its mask matches exactly. Non-candidates count only in
		// AvoidWorkers mode.
		foreach (var receipt in relevant) {
			if (plan.IsCandidate(receipt.Thread)) {
				if (receipt.Mask == plan.MaskFor(receipt.Thread)) candidates++;
			}
			else if (plan.WorkerMode == HardThreadWorkerMode.AvoidWorkers) {
				// Worker placements need an exact mask. Other workers need an exact mask too,
				// unless PreserveOriginalMasks, where a nonzero mask inside the plan mask is
				// enough. For example, with a plan mask of 0b1100, 0b0100 passes and 0b0110 fails.
				if (plan.IsWorkerPlacement(receipt.Thread) ? receipt.Mask ==
					plan.MaskFor(receipt.Thread) : plan.PreserveOriginalMasks ?
					receipt.Mask != 0 && (receipt.Mask &
					~plan.MaskFor(receipt.Thread)) == 0 :
					receipt.Mask == plan.MaskFor(receipt.Thread)) workers++;
			}
		}
		// Complete means every sampled thread was matched by a counted receipt.
		complete = plan.WorkerMode == HardThreadWorkerMode.AvoidWorkers &&
			candidates == plan.Choices.Length && candidates + workers == sample.Ids.Length;
		return plan.RequireWorkerCoverage ? candidates == plan.Choices.Length && complete
			: candidates == plan.Choices.Length;
	}

	/// <summary>
	/// Returns true only when the snapshot has threads without receipts that are outside the
	/// applied batch and the plan, and the covered threads still verify completely. Any
	/// inconsistency also returns false, the same result as nothing pending.
	/// </summary>
	internal static bool NewWorkersPending(
		ThreadTimes sample,
		HardThreadPlan plan,
		HardThreadOwnership[] receipts,
		long auditStartedUtc,
		HardThreadIdentity[] appliedBatch,
		out int candidates,
		out int workers,
		out int pendingWorkers) {
		candidates = workers = pendingWorkers = 0;
		if (plan == null || plan.Target == null || plan.WorkerMode != HardThreadWorkerMode.AvoidWorkers ||
			!plan.RequireWorkerCoverage || !CoreThreadTracker.ValidShape(sample) ||
			sample.Creation != plan.Target.ProcessCreation || sample.Creation <= 0 ||
			sample.Ticks <= 0 || sample.ProcessCpu < 0 || sample.Ids.Length == 0 ||
			sample.Ids.Length > 512 || auditStartedUtc <= 0 || receipts == null ||
			receipts.Length > 512 || appliedBatch == null || appliedBatch.Length == 0 ||
			appliedBatch.Length > 512) return false;
		// One TID-to-birth map is shared across batch, receipts, snapshot and plan, so a TID must
		// keep one creation time everywhere.
		var knownBirths = new Dictionary<int, long>();
		var appliedThreadIds = new HashSet<int>();
		foreach (var thread in appliedBatch) {
			if (!RememberPendingIdentity(thread, knownBirths) ||
				thread.Creation < sample.Creation || !appliedThreadIds.Add(thread.Tid))
				return false;
		}
		var receiptsByThreadId = new Dictionary<int, HardThreadOwnership>();
		// Each receipt must pass ReceiptCoverageFailure, so one stale receipt or one with a wrong
		// group or mask fails the whole check.
		foreach (var receipt in receipts) {
			if (receipt == null || !RememberPendingIdentity(receipt.Thread, knownBirths) ||
				receipt.Thread.Creation < sample.Creation ||
				receiptsByThreadId.ContainsKey(receipt.Thread.Tid) ||
				ReceiptCoverageFailure(plan, receipt, auditStartedUtc) != null)
				return false;
			receiptsByThreadId.Add(receipt.Thread.Tid, receipt);
		}
		var seenSample = new HashSet<int>();
		var coveredSampleIds = new List<long>();
		var coveredSampleBirths = new List<long>();
		var coveredSampleCpu = new List<long>();
		var unexpectedPending = 0;
		for (var index = 0; index < sample.Ids.Length; index++) {
			var id = sample.Ids[index];
			var birth = sample.Created[index];
			if (id <= 0 || id > int.MaxValue || birth < sample.Creation || sample.Cpu[index] < 0)
				return false;
			var thread = new HardThreadIdentity((int)id, birth);
			// A thread ID must not appear twice in a sample.
			if (!seenSample.Add(thread.Tid) || !RememberPendingIdentity(thread, knownBirths))
				return false;
			// Covered threads are copied into parallel lists that form the reduced snapshot below.
			if (receiptsByThreadId.TryGetValue(thread.Tid, out _)) {
				coveredSampleIds.Add(id);
				coveredSampleBirths.Add(birth);
				coveredSampleCpu.Add(sample.Cpu[index]);
				continue;
			}
			// Threads of the applied batch or of the plan must already have a receipt.
			if (appliedThreadIds.Contains(thread.Tid) ||
				plan.IsCandidate(thread) || plan.IsWorkerPlacement(thread)) return false;
			unexpectedPending++;
		}
		// Candidates and worker placements must appear in the sample, the applied
		// batch and the receipts, each with a consistent creation time.
		var expectedThreadIds = new HashSet<int>();
		foreach (var expected in plan.Choices.Concat(plan.WorkerPlacements)) {
			if (expected == null || !RememberPendingIdentity(expected.Thread, knownBirths) ||
				!expectedThreadIds.Add(expected.Thread.Tid) ||
				!seenSample.Contains(expected.Thread.Tid) ||
				!appliedThreadIds.Contains(expected.Thread.Tid) ||
				!receiptsByThreadId.ContainsKey(expected.Thread.Tid)) return false;
		}
		// No uncovered outsiders means nothing is pending.
		if (unexpectedPending == 0) return false;
		// The reduced snapshot holds only covered threads, so Verified can report completeness
		// without counting the new workers.
		var freshSample = new ThreadTimes {
			Ticks = sample.Ticks, Creation = sample.Creation,
			ProcessCpu = sample.ProcessCpu,
			Ids = coveredSampleIds.ToArray(), Created = coveredSampleBirths.ToArray(),
			Cpu = coveredSampleCpu.ToArray()
		};
		if (!Verified(freshSample, plan, receipts, auditStartedUtc, out var proven, out var protectedWorkers,
			out var complete) || !complete) return false;
		candidates = proven; workers = protectedWorkers; pendingWorkers = unexpectedPending;
		return true;
	}

	/// <summary>
	/// Records the first creation time seen for a TID; later sightings must match it.
	/// </summary>
	private static bool RememberPendingIdentity(HardThreadIdentity thread,
		Dictionary<int, long> knownBirths) {
		if (thread == null || thread.Tid <= 0 || thread.Creation <= 0) return false;
		if (knownBirths.TryGetValue(thread.Tid, out var known))
			return known == thread.Creation;
		knownBirths.Add(thread.Tid, thread.Creation);
		return true;
	}

	/// <summary>
	/// Value equality over the raw long ID and creation time, used as a hash-set key before values
	/// are narrowed to int.
	/// </summary>
	private struct SampleThreadIdentity : IEquatable<SampleThreadIdentity> {
		private readonly long tid, creation;
		internal SampleThreadIdentity(long tid, long creation) { this.tid = tid; this.creation = creation; }
		public bool Equals(SampleThreadIdentity other) { return tid == other.tid && creation == other.creation; }
		public override bool Equals(object value) { return value is SampleThreadIdentity && Equals((SampleThreadIdentity)value); }
		public override int GetHashCode() { var hash = tid.GetHashCode(); return hash * 397 ^ creation.GetHashCode(); }
	}

	// Diagnostic only: it never mutates state.
	internal static string CoverageFailureDetails(ThreadTimes sample, HardThreadPlan plan,
		HardThreadOwnership[] receipts, long auditStartedUtc, HardThreadIdentity[] appliedBatch) {
		// Each returned string begins with a full-width semicolon, so it can be appended to
		// another message.
		if (plan == null || sample == null || !CoreThreadTracker.ValidShape(sample) ||
			auditStartedUtc <= 0 || receipts == null)
			return "；覆盖诊断=输入不可核验";
		if (sample.Ids.Length > 512 || receipts.Length > 512 ||
			(appliedBatch != null && appliedBatch.Length > 512))
			return "；覆盖诊断=输入超过诊断上限；快照线程数=" + sample.Ids.Length +
				"；收据数=" + receipts.Length;
		// The first receipt per identity is kept; later ones mark that identity as duplicated and
		// count as anomalies.
		var latest = new Dictionary<SampleThreadIdentity, HardThreadOwnership>();
		var duplicates = new HashSet<SampleThreadIdentity>();
		var receiptAnomalies = 0;
		foreach (var receipt in receipts) {
			if (receipt == null || receipt.Thread == null) { receiptAnomalies++; continue; }
			var key = new SampleThreadIdentity(receipt.Thread.Tid, receipt.Thread.Creation);
			if (latest.ContainsKey(key)) { duplicates.Add(key); receiptAnomalies++; }
			else latest.Add(key, receipt);
		}
		var batch = new HashSet<SampleThreadIdentity>();
		if (appliedBatch != null) foreach (var thread in appliedBatch)
			if (thread != null)
				batch.Add(new SampleThreadIdentity(thread.Tid, thread.Creation));
		var problems = 0;
		var unchanged = 0;
		var details = new StringBuilder();
		var detailLimit = 8;
		var seen = new HashSet<SampleThreadIdentity>();
		for (var index = 0; index < sample.Ids.Length; index++) {
			var tid = sample.Ids[index];
			var birth = sample.Created[index];
			var key = new SampleThreadIdentity(tid, birth);
			var unique = seen.Add(key);
			var thread = tid > 0 && tid <= int.MaxValue && birth > 0
				? new HardThreadIdentity((int)tid, birth) : null;
			// With no worker handling, non-candidate threads are not diagnosed.
			if (thread != null && !plan.IsCandidate(thread) &&
				plan.WorkerMode == HardThreadWorkerMode.None) continue;
			// The first failing check sets the reason, in order: bad identity, repeated in
			// snapshot, repeated receipt, no receipt, then the receipt's own check.
			var reason = thread == null ? "线程身份不可核验" : !unique ? "快照身份重复" :
				duplicates.Contains(key) ? "收据身份重复" : !latest.TryGetValue(key, out var receipt) ? "无收据" :
				ReceiptCoverageFailure(plan, receipt, auditStartedUtc);
			if (reason == null) continue;
			// A thread missing from the applied batch was first seen after the batch. With no
			// batch this is unknown.
			var suspicious = appliedBatch != null && !batch.Contains(key);
			problems++;
			if (suspicious) unchanged++;
			// The post-decrement lets exactly 8 problems be detailed; later ones are only counted.
			if (detailLimit-- > 0) AppendCoverageDetail(details, tid, birth,
				appliedBatch == null ? "未知" : suspicious ? "是" : "否", reason);
		}
		// Chosen candidates absent from the snapshot are problems too.
		foreach (var choice in plan.Choices) {
			var key = new SampleThreadIdentity(choice.Thread.Tid, choice.Thread.Creation);
			if (seen.Contains(key)) continue;
			problems++;
			if (detailLimit-- > 0) AppendCoverageDetail(details, choice.Thread.Tid,
				choice.Thread.Creation, "不适用", "候选未出现在核验快照");
		}
		return "；覆盖诊断=未核验线程=" + problems + "；批次后新见=" +
			(appliedBatch == null ? "未知" : unchanged.ToString()) + "；异常收据数=" +
			receiptAnomalies + "；身份明细=" + (details.Length == 0 ? "无" : details.ToString()) +
			(problems > 8 ? "；其余明细已省略=" + (problems - 8) : "");
	}

	/// <summary>
	/// Returns null when the receipt is acceptable, otherwise a reason label. Group, age and mask
	/// are checked in that order, and the mask rule matches the worker rule in Verified.
	/// </summary>
	private static string ReceiptCoverageFailure(HardThreadPlan plan, HardThreadOwnership receipt,
		long auditStartedUtc) {
		if (receipt.Group != plan.Group) return "处理器组不符";
		if (receipt.VerifiedUtcTicks < auditStartedUtc) return "收据过期";
		var eligible = plan.IsCandidate(receipt.Thread) || plan.IsWorkerPlacement(receipt.Thread)
			? receipt.Mask == plan.MaskFor(receipt.Thread) : plan.WorkerMode ==
			HardThreadWorkerMode.AvoidWorkers && (plan.PreserveOriginalMasks ?
			receipt.Mask != 0 && (receipt.Mask & ~plan.MaskFor(receipt.Thread)) == 0 :
			receipt.Mask == plan.MaskFor(receipt.Thread));
		return eligible ? null : "掩码不符";
	}

	private static void AppendCoverageDetail(StringBuilder text, long tid, long creation,
		string afterBatch, string reason) {
		// Entries are joined with an ASCII semicolon.
		if (text.Length != 0) text.Append(';');
		text.Append("[tid=").Append(tid).Append(" birth=").Append(creation)
			.Append(" 批次后新见=").Append(afterBatch).Append(" 原因=").Append(reason).Append(']');
	}
}

// In-memory trace of the most recent stages; it stores only bounded state and timing.
internal sealed class CriticalThreadRuntimeTelemetry {
	private struct Entry { internal string Stage, Result; internal int Pid; internal long LocalTicks, ElapsedTicks;
		internal bool ForwardAttempt; }
	private readonly object gate = new object();
	/// <summary>
	/// Fixed ring of the 12 latest entries. next is the slot to overwrite and count stops at 12.
	/// </summary>
	private readonly Entry[] recent = new Entry[12];
	private int next, count;
	private long samples, audits, forwardBatches, maxTicks;

	/// <summary>
	/// started must be a Stopwatch timestamp; a negative elapsed time is clamped to 0.
	/// </summary>
	internal void Record(string stage, string result, int pid, long started, bool forwardAttempt) {
		var elapsed = Math.Max(0, Stopwatch.GetTimestamp() - started);
		lock (gate) {
			recent[next] = new Entry { Stage=stage, Result=result, Pid=pid,
				LocalTicks=DateTime.Now.Ticks, ElapsedTicks=elapsed,
				ForwardAttempt=forwardAttempt };
			next = (next + 1) % recent.Length;
			count = Math.Min(count + 1, recent.Length);
			// Totals keep growing past the ring size.
			if (stage == "sample") samples++;
			if (stage == "candidate-audit") audits++;
			if (forwardAttempt) forwardBatches++;
			maxTicks = Math.Max(maxTicks, elapsed);
		}
	}

	internal string Describe() {
		lock (gate) {
			var text = new StringBuilder("samples=" + samples + " candidateAudits=" + audits +
				" forwardBatches=" + forwardBatches + " maxMs=" + Milliseconds(maxTicks));
			for (var index = 0; index < count; index++) {
				// Walks from oldest to newest. For example, next = 3 and count = 12 start at slot
				// 3, the oldest entry.
				var entry = recent[(next - count + index + recent.Length) % recent.Length];
				text.Append(" | ").Append(new DateTime(entry.LocalTicks).ToString("HH:mm:ss.fff",
					CultureInfo.InvariantCulture)).Append(' ').Append(entry.Stage).Append('/')
					.Append(entry.Result).Append(" pid=").Append(entry.Pid).Append(' ')
					.Append(Milliseconds(entry.ElapsedTicks)).Append("ms");
				if (entry.ForwardAttempt) text.Append(" forward");
			}
			return text.ToString();
		}
	}

	private static string Milliseconds(long ticks) {
		// Converts Stopwatch ticks to milliseconds. For example, 25,000 ticks at a frequency of
		// 10,000,000 give 2.500.
		return (ticks * 1000.0 / Stopwatch.Frequency).ToString("F3", CultureInfo.InvariantCulture);
	}
}
}
