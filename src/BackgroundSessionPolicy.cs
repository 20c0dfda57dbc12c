using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace PaviseApp {
// Pure arrival-snapshot policy for one resident lifecycle.
internal static class BackgroundSessionPolicy {
	internal static bool KeepAwake(bool sessionRunning, GameDetection detection) {
		return sessionRunning && detection != null && detection.RendererForeground;
	}

	internal static bool PauseDownloads(PolicySnapshot policy, bool sessionRunning,
		GameDetection detection) {
		// A competitive preset pauses downloads without a foreground renderer, but only when
		// SuppressBackground is set.
		return sessionRunning && detection != null && policy != null
			&& policy.SuppressBackground && (detection.RendererForeground
				|| PresetValue.IsCompetitive(policy.Preset));
	}
}

// One match's background governance. It lowers the CPU priority class of this session's ordinary
// background processes (below normal; idle in aggressive mode and in the scene's wide scope) and of the Windows background
// targets (idle) and, with GmGpuDemote while HAGS reads off, their GPU scheduling class (idle). It
// keeps a receipt per pid and creation (also in Settings, for Recover after a crash), counts every
// outcome in a BackgroundRecoveryLedger and, at restore, puts back each class that still reads as
// written here.
internal sealed class BackgroundSweep {
	internal const int Normal = 0x20, BelowNormal = 0x4000, Idle = 0x40;
	internal const string JournalKey = "PrevBackgroundPriorityV1";
	const int Attempts = 3;
	static readonly List<BackgroundSweep> journaled = new List<BackgroundSweep>();
	static readonly string[] WindowsServices = { "WSearch", "DiagTrack", "DPS", "WdiServiceHost", "WdiSystemHost", "diagsvc", "Spooler" };

	/// <summary>The class of pid/birth: positive the class, 0 gone (or the pid is reused), -1 unreadable.</summary>
	internal Func<int, long, int> ReadPriority = NativeRead;
	internal Func<int, long, int, bool> WritePriority = NativeWrite;
	internal Func<IList<string>, Func<bool>, Dictionary<string, ServiceHostBinding>> ReadServices = ServiceCatalog.ReadHosts;
	/// <summary>GpuPriorityLease.Run(lease, pid, birth, restore, Idle, checkpoint).</summary>
	internal Func<GpuPriorityLease, int, long, bool, Func<bool>, bool> RunGpu = RunGpuLease;
	internal Func<bool> HagsOff = delegate { bool supported, on; return HagsTweak.TryQueryState(out supported, out on) && !on; };
	/// <summary>Total CPU load in percent; NaN when unreadable.</summary>
	internal Func<double> ReadCpu = NativeCpu;
	internal readonly BackgroundRecoveryLedger Ledger;

	/// <summary>Applied 0 once the CPU class is settled; Gpu null when no GPU class is held.</summary>
	sealed class Receipt { internal ProcEntry Process; internal int Original, Applied; internal GpuPriorityLease Gpu; internal BackgroundRecoveryLedger.Ticket Ticket; }
	readonly Dictionary<int, Receipt> receipts = new Dictionary<int, Receipt>();
	readonly HashSet<string> settled = new HashSet<string>(StringComparer.Ordinal);
	readonly Dictionary<string, int> failures = new Dictionary<string, int>(StringComparer.Ordinal);
	readonly ServiceWhitelistObserver serviceRules = new ServiceWhitelistObserver();
	List<KeyValuePair<string, int>> windowsServices;
	bool logged, escalated;
	bool? hagsOff;
	int episodes;
	long hotSince, coolSince;
	static readonly Lazy<PerformanceCounter> cpu = new Lazy<PerformanceCounter>(() => new PerformanceCounter("Processor", "% Processor Time", "_Total", true));

	internal BackgroundSweep(long session) { Ledger = new BackgroundRecoveryLedger(session); }

	/// <summary>Pids and creation times governed now (GuardActivitySnapshot receipts).</summary>
	internal KeyValuePair<int, long>[] Governed {
		get {
			List<KeyValuePair<int, long>> list = new List<KeyValuePair<int, long>>();
			foreach (Receipt r in receipts.Values) list.Add(new KeyValuePair<int, long>(r.Process.Pid, r.Process.Creation));
			return list.ToArray();
		}
	}

	/// <summary>
	/// One pass over snapshot. Kept out: Pavise, the game's family (only the renderer when the game's
	/// GameFamilyBackground is on), other sessions (but the session-0 services BackgroundServicePolicy
	/// admits), the catalogs (GameSessionDetector.ElectionVetoed),
	/// the whitelist's process rules and the hosts of its service rules. Returns how many processes
	/// this pass governed; the first pass is logged.
	/// </summary>
	internal int Apply(ProcessSnapshot snapshot, GameDetection detection, PolicySnapshot policy, IList<WhitelistRule> rules, int session, int selfPid) {
		if (snapshot == null || detection == null || policy == null || !policy.SuppressBackground) return 0;
		rules = rules ?? new List<WhitelistRule>();
		bool aggressive = BackgroundGovernancePolicy.Load() == BackgroundGovernancePolicy.Aggressive;
		// The competitive scene, and the smart one while escalated, govern ordinary background at idle too.
		bool wide = PerformancePolicy.SceneUsesWideBackgroundScope(policy.Preset) || Escalate(policy.Preset);
		bool gpuDemote = policy.ValueOf("GmGpuDemote") == "1" && (hagsOff ?? (hagsOff = HagsOff()).Value);
		HashSet<int> guarded = new HashSet<int> { selfPid, detection.RendererPid };
		if (detection.Profile == null || !detection.Profile.SuppressFamilyBackground) guarded.UnionWith(detection.FamilyPids);
		List<string> serviceNames = new List<string>();
		foreach (WhitelistRule rule in rules) if (rule != null && rule.Kind == WhitelistRuleKind.Service) serviceNames.Add(rule.Value);
		ServiceWhitelistObservation services = serviceNames.Count == 0 ? null : serviceRules.Observe(Ledger.Session, Ledger.Session, rules.Count,
			serviceNames, ReadServices, delegate { return false; }, delegate { return DateTime.UtcNow.Ticks; });
		if (windowsServices == null) {
			windowsServices = new List<KeyValuePair<string, int>>();
			try {
				foreach (KeyValuePair<string, ServiceHostBinding> host in ReadServices(WindowsServices, delegate { return false; }))
					if (host.Value != null && host.Value.Known && host.Value.ProcessId > 4) windowsServices.Add(new KeyValuePair<string, int>(host.Key, host.Value.ProcessId));
			} catch (Exception) { }
		}
		string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
		Dictionary<int, WindowsBackgroundTarget> windowsTargets = WindowsBackgroundPolicy.Select(snapshot, windowsServices, session,
			windows, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
			Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), delegate(ProcEntry e) { return e.Path; }, guarded);
		int governed = 0, pending = 0, kept = 0;
		using (SuccessLogBatch.Begin("sweep")) {
			foreach (ProcEntry p in snapshot.Entries) {
				string identity = p.Pid + "/" + p.Creation;
				Receipt held;
				if (settled.Contains(identity) || receipts.TryGetValue(p.Pid, out held) && held.Process.Creation == p.Creation) continue;
				bool windowsTarget = windowsTargets.ContainsKey(p.Pid);
				// Session-0 services join only where BackgroundServicePolicy admits them (extreme preset).
				bool serviceTarget = !windowsTarget && BackgroundServicePolicy.Eligible(policy.Preset, p, p.Path, windowsServices, windows);
				if (!windowsTarget && (p.Pid <= 4 || p.Creation <= 0 || p.Session != session && !serviceTarget || guarded.Contains(p.Pid)
					|| GameSessionDetector.ElectionVetoed(p.Name, p.Path) || GameAffinityJobLease.IsGuardian(p.Pid, p.Creation)
					|| WindowsBackgroundPolicy.ExplicitlyProtected(p, p.Path, rules, delegate { return false; })
					|| services != null && services.Protects(p.Pid, p.Creation))) { kept++; continue; }
				int tries;
				failures.TryGetValue(identity, out tries);
				if (tries >= Attempts) continue;
				BackgroundRecoveryLedger.Ticket ticket = Ledger.Admit(p.Pid, p.Creation);
				int want = windowsTarget || aggressive || wide ? Idle : BelowNormal;
				int original = ReadPriority(p.Pid, p.Creation);
				if (original == 0) { Ledger.Record(ticket, BackgroundRecoveryLedger.State.Exited); settled.Add(identity); continue; }
				if (original > 0 && original != Normal) { Ledger.Record(ticket, BackgroundRecoveryLedger.State.NotRequired); settled.Add(identity); continue; }
				if (original < 0 || !WritePriority(p.Pid, p.Creation, want)) {
					failures[identity] = tries + 1;
					Ledger.Record(ticket, BackgroundRecoveryLedger.State.Pending);
					pending++;
					continue;
				}
				Ledger.ObserveForwardEffects(ticket);
				Receipt receipt = receipts[p.Pid] = new Receipt { Process = p, Original = original, Applied = want, Ticket = ticket };
				if (gpuDemote) {
					// An unreadable class claims nothing and is skipped.
					receipt.Gpu = new GpuPriorityLease();
					RunGpu(receipt.Gpu, p.Pid, p.Creation, false, Journal);
					if (receipt.Gpu.Phase == 'N' && !receipt.Gpu.PendingCheckpoint) receipt.Gpu = null;
				}
				SuccessLogBatch.Record("priority", p.Name, p.Pid, p.Creation, want == Idle ? "idle" : "below-normal");
				governed++;
			}
		}
		if (governed > 0) Journal();
		if (!logged) {
			logged = true;
			Logger.Info(Lang.T("log.gamemodesweep.1").TrimEnd() + (aggressive ? Lang.T("t.gamemodesweep.2") : "") + (wide ? Lang.T("t.gamemodesweep.5") : "") + Lang.T("log.gamemodesweep.7") + governed
				+ Lang.T("log.gamemodesweep.8") + " " + pending + Lang.T("log.gamemodesweep.9") + " " + kept + Lang.T("log.gamemodesweep.10"));
		}
		return governed;
	}

	/// <summary>
	/// Adaptive escalation of the smart scene: CPU at or above 70% for 10 s widens the scope (at most
	/// three times a match); below 60% for 5 s and calm for 120 s more puts every class back, so that
	/// the next pass governs at the normal scope again.
	/// </summary>
	bool Escalate(PerformancePreset preset) {
		if (!PerformancePolicy.SceneUsesAdaptiveEscalation(preset)) return false;
		double load = ReadCpu();
		long now = DateTime.UtcNow.Ticks;
		if (!escalated) {
			hotSince = load >= 70 ? (hotSince == 0 ? now : hotSince) : 0;
			if (hotSince == 0 || now - hotSince < 10 * TimeSpan.TicksPerSecond || episodes >= 3) return false;
			escalated = true;
			coolSince = 0;
			Logger.Info(Lang.T("log.adaptive.1") + ++episodes);
			return true;
		}
		coolSince = load < 60 ? (coolSince == 0 ? now : coolSince) : 0;
		if (coolSince == 0 || now - coolSince < 125 * TimeSpan.TicksPerSecond) return true;
		escalated = false;
		hotSince = 0;
		Restore();
		Logger.Info(Lang.T("log.adaptive.2"));
		return false;
	}

	static double NativeCpu() {
		try { return cpu.Value.NextValue(); }
		catch (Exception) { return double.NaN; }
	}

	/// <summary>
	/// Puts back every class still reading as written here and drops the receipts of exited
	/// processes and of classes someone else changed since. True when no receipt is left; the
	/// rest stay for the next call.
	/// </summary>
	internal bool Restore() {
		foreach (Receipt r in new List<Receipt>(receipts.Values)) {
			if (r.Gpu != null && RunGpu(r.Gpu, r.Process.Pid, r.Process.Creation, true, Journal)) r.Gpu = null;
			if (r.Applied != 0) {
				int now = ReadPriority(r.Process.Pid, r.Process.Creation);
				if (now < 0) { Ledger.Record(r.Ticket, BackgroundRecoveryLedger.State.Pending); continue; }
				if (now == 0) Ledger.Record(r.Ticket, BackgroundRecoveryLedger.State.Exited);
				else if (now != r.Applied) Ledger.Record(r.Ticket, BackgroundRecoveryLedger.State.OtherGovernance);
				else if (WritePriority(r.Process.Pid, r.Process.Creation, r.Original) && ReadPriority(r.Process.Pid, r.Process.Creation) == r.Original)
					Ledger.RecordVerifiedRestore(r.Ticket);
				else { Ledger.Record(r.Ticket, BackgroundRecoveryLedger.State.Pending); continue; }
				r.Applied = 0;
			}
			if (r.Gpu == null) receipts.Remove(r.Process.Pid);
		}
		Journal();
		return receipts.Count == 0;
	}

	/// <summary>
	/// Saves "pid|creation|original|applied|GPU lease" of every receipt that any sweep holds (the
	/// key is dropped when none); false when that failed.
	/// </summary>
	bool Journal() {
		lock (journaled) {
			journaled.Remove(this);
			if (receipts.Count > 0) journaled.Add(this);
			List<string> items = new List<string>();
			foreach (BackgroundSweep sweep in journaled)
				foreach (Receipt r in sweep.receipts.Values)
					items.Add(r.Process.Pid + "|" + r.Process.Creation + "|" + r.Original + "|" + r.Applied + "|" + (r.Gpu == null ? "" : r.Gpu.Encode()));
			if (items.Count == 0 ? Settings.TryRemove(JournalKey, true) : Settings.SaveStrDurable(JournalKey, string.Join(";", items.ToArray()))) return true;
			Logger.Warn("Suppression background journal: phase=save failed");
			return false;
		}
	}

	/// <summary>
	/// Start-up: puts back the classes a run that ended without restoring left in the journal, where
	/// they still read as written then. Receipts that cannot be read or written yet stay for the
	/// next start; true when none is left.
	/// </summary>
	internal static bool Recover() { return Recover(NativeRead, NativeWrite, RunGpuLease); }

	internal static bool Recover(Func<int, long, int> read, Func<int, long, int, bool> write, Func<GpuPriorityLease, int, long, bool, Func<bool>, bool> runGpu) {
		string text;
		if (!Settings.TryLoadStr(JournalKey, out text) || text.Length == 0) return true;
		List<string> kept = new List<string>();
		int restored = 0;
		foreach (string item in text.Split(';')) {
			string[] f = item.Split('|');
			int pid, original, applied, now = 0; long birth; GpuPriorityLease gpu = null;
			if (f.Length != 5 || !int.TryParse(f[0], out pid) || !long.TryParse(f[1], out birth) || !int.TryParse(f[2], out original)
				|| !int.TryParse(f[3], out applied) || f[4].Length > 0 && (gpu = GpuPriorityLease.Parse(f[4])) == null) continue;
			// The journal is rewritten below, so the GPU restore keeps no checkpoint of its own.
			bool gpuLeft = gpu != null && !runGpu(gpu, pid, birth, true, delegate { return true; });
			if (applied != 0 && ((now = read(pid, birth)) < 0 || now == applied && !(write(pid, birth, original) && read(pid, birth) == original))) {
				kept.Add(item);
				continue;
			}
			if (now == applied && applied != 0) restored++;
			if (gpuLeft) kept.Add(pid + "|" + birth + "|" + original + "|0|" + f[4]);
		}
		if (restored > 0) Logger.Info(Lang.T("log.program.2") + restored + Lang.T("log.program.3"));
		bool saved = kept.Count == 0 ? Settings.TryRemove(JournalKey, true) : Settings.SaveStrDurable(JournalKey, string.Join(";", kept.ToArray()));
		return kept.Count == 0 && saved;
	}

	[DllImport("kernel32.dll", SetLastError = true)] static extern bool SetPriorityClass(IntPtr process, uint priority);

	static bool RunGpuLease(GpuPriorityLease lease, int pid, long birth, bool restore, Func<bool> checkpoint) {
		return GpuPriorityLease.Run(lease, pid, birth, restore, GpuPriorityLease.Idle, checkpoint);
	}

	static int NativeRead(int pid, long birth) {
		return WithProcess(pid, birth, Native.QueryLimitedInformation, delegate(IntPtr h) { int c = (int)Native.GetPriorityClass(h); return c == 0 ? -1 : c; });
	}

	static bool NativeWrite(int pid, long birth, int value) {
		return WithProcess(pid, birth, Native.QueryLimitedInformation | Native.SetInformation, delegate(IntPtr h) { return SetPriorityClass(h, (uint)value) ? 1 : -1; }) > 0;
	}

	static int WithProcess(int pid, long birth, uint access, Func<IntPtr, int> work) {
		IntPtr h;
		try { h = Native.OpenProcess(access, false, pid); }
		catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return -1; }
		if (h == IntPtr.Zero) return Native.LastOpenProcessFailureWasNoSuchProcess() ? 0 : -1;
		try {
			int id = Native.QueryProcessIdentityState(h, birth);
			return id == Native.IdentityGone ? 0 : id != Native.IdentityMatch ? -1 : work(h);
		} catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { return -1; }
		finally { try { Native.CloseHandle(h); } catch (Exception) { } }
	}
}
}
