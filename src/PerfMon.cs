/*
 * Supplies double-buffered base panels whose backgrounds are painted by Backdrop or by
 * WorkspaceCanvasSurface. It also supplies a counter that limits failed automatic recovery
 * attempts for each cycle identity and clears the counts when a newer session begins.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Management;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PaviseApp {
internal class DBPanel : Panel {
    public DBPanel() { this.DoubleBuffered = true; }

    protected override void OnPaintBackground(PaintEventArgs e) {
        if (Backdrop.AppliesTo(this))
            Backdrop.Paint(e.Graphics, this, e.ClipRectangle);
        else
            base.OnPaintBackground(e);
    }
}

internal class WorkspacePanel : DBPanel {
    public WorkspacePanel() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                 ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer,
                 true);
        BackColor = Theme.Bg;
    }

    protected override void OnPaintBackground(PaintEventArgs e) {
        PaintSurface(e.Graphics, e.ClipRectangle);
    }

    internal void PaintSurface(Graphics graphics, Rectangle clip) {
        WorkspaceCanvasSurface.Paint(graphics, this, clip);
    }
}

/// <summary>
/// Identities have the form "session\nrest", where session is made only of digits. Failures are
/// counted for each full identity and stop rising at the maximum.
/// </summary>
internal sealed class AutomaticRecoveryBudget {
    internal const int MaximumFailures = 3;

    private readonly int maximumFailures;
    private readonly Dictionary<string, int> failures =
        new Dictionary<string, int>(StringComparer.Ordinal);
    private string cycle = "";
    /// <summary>
    /// Starts at -1 so that any valid first session counts as newer.
    /// </summary>
    private long session = -1;

    internal AutomaticRecoveryBudget(int maximumFailures = MaximumFailures) {
        if (maximumFailures < 1)
            throw new ArgumentOutOfRangeException("maximumFailures");
        this.maximumFailures = maximumFailures;
    }

    internal int FailureCount {
        get {
            int count;
            return failures.TryGetValue(cycle, out count) ? count : 0;
        }
    }

    internal bool CanAttempt { get { return FailureCount < maximumFailures; } }

    /// <summary>
    /// Rejects an identity that is empty, equal to the current one, missing a newline, has a
    /// non-digit session or has an older session. A newer session clears all counts. The same
    /// session keeps them, so returning to an earlier cycle keeps its old count. For example, after
    /// "4\nx", "5\na" clears the counts and "3\nb" is refused.
    /// </summary>
    internal bool BeginCycle(string identity) {
        if (string.IsNullOrEmpty(identity) || identity == cycle) return false;
        long identitySession;
        if (!long.TryParse(SessionPart(identity), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out identitySession) ||
                identitySession < session)
            return false;
        if (identitySession > session) failures.Clear();
        session = identitySession;
        cycle = identity;
        return true;
    }

    internal void Record(bool restored) {
        if (restored) return;
        int count;
        failures.TryGetValue(cycle, out count);
        // The count saturates at the maximum. CanAttempt turns false once that many failures have
        // been recorded.
        failures[cycle] = Math.Min(maximumFailures, count + 1);
    }

    /// <summary>
    /// Forgets the current cycle's failures only.
    /// </summary>
    internal void CompleteRecovery() { failures.Remove(cycle); }

    private static string SessionPart(string identity) {
        int separator = identity.IndexOf('\n');
        return separator < 0 ? "" : identity.Substring(0, separator);
    }
}
}
