/*
 * Tracks the latest outcome of each background process admitted during one lifecycle and reports
 * counts of those outcomes. Admit keys a ticket by pid and creation time and replaces any earlier
 * ticket for that identity. Record and the Observe methods act only on this ledger's current
 * ticket and never overwrite a terminal outcome. Once the fields are published, each change is
 * also logged.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;

namespace PaviseApp {
// Single-use timer-side accounting for one resident lifecycle. Pid plus
// immutable creation identifies a process, the admission sequence orders retries,
// and the instance segment prevents a later same-epoch wrapper from reusing numbers.
internal sealed class BackgroundRecoveryLedger {
	/// <summary>
	/// Static, so segments are numbered across every ledger in the process, starting at 1.
	/// </summary>
	static long nextSegment;
	long nextAdmission;
	/// <summary>
	/// Bumped on each admission and each real outcome change, never by Observe calls or repeated
	/// states, so a larger revision means newer counts.
	/// </summary>
	long revision;
	/// <summary>
	/// Set by either publish method and never cleared; until then, Record changes are counted but
	/// not logged.
	/// </summary>
	bool published;

	internal enum State { Governed, Pending, Restored, Exited, OtherGovernance,
		NotRequired, RestoreVerifiedChangeUnknown }
	internal readonly long Session;
	internal readonly long Segment;
	readonly object sync = new object();
	readonly Dictionary<Identity, Ticket> latest = new Dictionary<Identity, Ticket>();

	internal BackgroundRecoveryLedger(long session) {
		Session = session;
		Segment = Interlocked.Increment(ref nextSegment);
	}

	// Probe-side only: admit a positively-identified target and its outcome.
	// A non-positive Pid or creation time is not admitted.
	internal Ticket Admit(int pid, long birth) {
		// Record and the Observe methods ignore a null ticket, so a refused admission leaves no
		// trace.
		if (pid <= 0 || birth <= 0) return null;
		lock (sync) {
			var ticket = new Ticket(this, pid, birth, ++nextAdmission);
			// Re-admitting an identity supersedes the earlier ticket: after Admit(100, 5) twice,
			// Record on the first ticket returns early because it no longer matches this entry.
			latest[new Identity { Pid = pid, Birth = birth }] = ticket;
			revision++;
			return ticket;
		}
	}

	internal void Record(Ticket ticket, State state) { Record(ticket, state, false); }

	internal void RecordVerifiedRestore(Ticket ticket) {
		Record(ticket, State.Restored, true);
	}

	internal void ObserveForwardEffects(Ticket ticket) {
		lock (sync) if (ticket != null && object.ReferenceEquals(ticket.Owner, this))
			ticket.ForwardEffects = true;
	}

	internal void ObserveUnknownForwardEffects(Ticket ticket) {
		lock (sync) if (ticket != null && object.ReferenceEquals(ticket.Owner, this))
			ticket.ForwardEffectsUnknown = true;
	}

	void Record(Ticket ticket, State state, bool verifiedRestore) {
		string message = null;
		lock (sync) {
			// A verified restore with no observed forward effects counts as unchanged
			// (NotRequired), or as RestoreVerifiedChangeUnknown when only the unknown flag was
			// set, rather than as Restored.
			if (verifiedRestore && ticket != null && !ticket.ForwardEffects)
				state = ticket.ForwardEffectsUnknown
					? State.RestoreVerifiedChangeUnknown : State.NotRequired;
			Ticket current;
			Identity identity = ticket == null ? default(Identity) : new Identity {
				Pid = ticket.Pid, Birth = ticket.Birth
			};
			// Stale tickets, another ledger's tickets and repeats of the current outcome change
			// nothing and leave the revision alone.
			if (ticket == null || !object.ReferenceEquals(ticket.Owner, this)
				|| !latest.TryGetValue(identity, out current)
				|| !object.ReferenceEquals(current, ticket) || current.Outcome == state) return;
			// These four outcomes are final; Governed, Pending and OtherGovernance can still move,
			// for example Pending then Restored.
			if (current.Outcome == State.Restored || current.Outcome == State.Exited
				|| current.Outcome == State.NotRequired
				|| current.Outcome == State.RestoreVerifiedChangeUnknown) return;
			current.Outcome = state;
			revision++;
			// The line is built under the lock so its counts match this change, then logged after
			// the lock is released.
			if (published) message = "后台恢复统计更新 " + IdentityFields + " "
				+ CaptureLocked().Fields;
		}
		if (message != null) Logger.Info(message);
	}

	internal Snapshot Capture() {
		lock (sync) return CaptureLocked();
	}

	/// <summary>
	/// Caller must hold sync.
	/// </summary>
	Snapshot CaptureLocked() {
		// Every admitted identity belongs to exactly one mutually exclusive stage.
		var result = new Snapshot { Revision = revision };
		// Only the latest ticket per identity is counted, so each identity adds one to exactly one
		// count.
		foreach (Ticket ticket in latest.Values) {
			if (ticket.Outcome == State.Restored) result.Restored++;
			else if (ticket.Outcome == State.Exited) result.Exited++;
			else if (ticket.Outcome == State.Pending) result.Pending++;
			else if (ticket.Outcome == State.Governed) result.Governed++;
			else if (ticket.Outcome == State.OtherGovernance) result.OtherGovernance++;
			else if (ticket.Outcome == State.NotRequired) result.NotRequired++;
			else if (ticket.Outcome == State.RestoreVerifiedChangeUnknown) result.RestoredUnknownChange++;
		}
		return result;
	}

	// Capture and publish under one lock so a terminal background update cannot
	// overtake the start-log authority or report a smaller revision afterward.
	internal string PublishFields() {
		lock (sync) {
			// Unlike TryPublishFields, this returns the fields on every call, even after
			// publication.
			published = true;
			return CaptureLocked().Fields + " " + IdentityFields;
		}
	}

	// Capture/publish under one lock, so a concurrent background update cannot
	// overtake the first published report.
	internal bool TryPublishFields(out string fields) {
		lock (sync) {
			fields = null;
			// Only the first publish call wins; later calls get false and null fields.
			if (published) return false;
			published = true;
			fields = CaptureLocked().Fields + " " + IdentityFields;
			return true;
		}
	}

	string IdentityFields {
		get {
			return "accountingSession=" + Session.ToString(CultureInfo.InvariantCulture)
				+ " accountingSegment=" + Segment.ToString(CultureInfo.InvariantCulture);
		}
	}

	internal sealed class Ticket {
		internal readonly BackgroundRecoveryLedger Owner;
		internal readonly int Pid;
		internal readonly long Birth;
		internal readonly long Admission;
		internal State Outcome;
		internal bool ForwardEffects;
		internal bool ForwardEffectsUnknown;
		internal Ticket(BackgroundRecoveryLedger owner, int pid, long birth, long admission) {
			Owner = owner;
			Pid = pid;
			Birth = birth;
			Admission = admission;
			Outcome = State.Governed;
		}
	}

	struct Identity : IEquatable<Identity> {
		internal int Pid;
		internal long Birth;
		public bool Equals(Identity other) {
			return Pid == other.Pid && Birth == other.Birth;
		}
		public override bool Equals(object other) {
			return other is Identity && Equals((Identity)other);
		}
		public override int GetHashCode() { return Pid ^ Birth.GetHashCode(); }
	}

	internal sealed class Snapshot {
		internal int Restored, Exited, Pending, Governed, OtherGovernance, NotRequired, RestoredUnknownChange;
		internal long Revision;
		internal string Fields {
			get {
				return "restoredProcessCount=" + Restored.ToString(CultureInfo.InvariantCulture)
					+ " exitedProcessCount=" + Exited.ToString(CultureInfo.InvariantCulture)
					+ " pendingProcessCount=" + Pending.ToString(CultureInfo.InvariantCulture)
					+ " governedProcessCount=" + Governed.ToString(CultureInfo.InvariantCulture)
					+ " otherGovernanceProcessCount=" + OtherGovernance.ToString(CultureInfo.InvariantCulture)
					+ " unchangedProcessCount=" + NotRequired.ToString(CultureInfo.InvariantCulture)
					+ " restoredUnknownChangeProcessCount=" + RestoredUnknownChange.ToString(CultureInfo.InvariantCulture)
					+ " accountingRevision=" + Revision.ToString(CultureInfo.InvariantCulture)
					+ " countScope=session includes=mid-session,grace-period targetScope=ordinary-background"
					+ " countUnit=pid-and-creation outcome=latest-admission";
			}
		}
	}
}
}
