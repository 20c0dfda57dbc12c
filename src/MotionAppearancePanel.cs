/*
 * A settings card that lets the user pick one of 17 motion presets for each of two performance
 * modes, with a live preview beside or above the grid. Picking a preset writes the id into that
 * mode's draft slot and at once tries to save it; a failed save rolls the slot back to the stored
 * value and shows a red status line, while a successful one raises Applied. SyncSelection pushes
 * the current draft into the preview, the button highlights and the reset button, and SyncViewport
 * then decides whether the preview may animate. OnLayout and MeasureHeight repeat the same
 * split-or-stacked geometry, so a host can size the card before laying it out.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

namespace PaviseApp {
sealed class MotionAppearancePanel : DBPanel {
    static string T(string zh, string en) { return PerformancePolicy.Text(zh, en); }

    readonly Label title;
    readonly Label hint;
    readonly Label previewDescription;
    readonly Label status;
    readonly TierPicker modes;
    /// <summary>
    /// The grid holds 17 buttons; MeasureHeight hardcodes the same count, so both must change
    /// together.
    /// </summary>
    readonly MotionPresetButton[] presets = new MotionPresetButton[17];
    internal readonly PaviseCore Preview;
    readonly PillButton reset;
    /// <summary>
    /// One motion id per mode, indexed by the preset cast to int; the mode picker only passes
    /// indexes 0 and 1 through.
    /// </summary>
    readonly int[] draft = new int[2];
    PerformancePreset editing;
    bool active;
    bool foreground;
    bool gameActive;
    /// <summary>
    /// Set while OnLayout positions children, so that layout raised by those SetBounds calls
    /// returns at once instead of re-entering.
    /// </summary>
    bool arranging;
    /// <summary>
    /// Until the constructor finishes, OnLayout does nothing and SyncSelection skips PerformLayout,
    /// because child controls may not exist yet.
    /// </summary>
    bool initialized;
    internal event EventHandler Applied;

    internal PerformancePreset EditingMode { get { return editing; } }
    internal int Draft { get { return draft[(int)editing]; } }

    internal MotionAppearancePanel(PerformancePreset initial) {
        Name = "SettingsCoreMotion";
        Tag = "backdrop-card";
        AccessibleName = T("模式动效", "Mode animation");
        draft[(int)PerformancePreset.Standard] = CoreMotionPreferences.Get(PerformancePreset.Standard);
        draft[(int)PerformancePreset.Competitive] = CoreMotionPreferences.Get(PerformancePreset.Competitive);
        // An invalid initial mode falls back to Standard, so later draft indexing stays within the
        // two slots.
        editing = PresetValue.IsValid((int)initial) ? initial : PerformancePreset.Standard;
        title = Label(T("模式动效", "Mode animation"), 9f, true);
        title.Name = "MotionTitle";
        hint = Label(T("选中即应用 · 两种模式均可选用", "Select to apply · shared animation library"), 8.5f, false);
        hint.ForeColor = Theme.Dim;
        modes = new TierPicker();
        modes.Name = "MotionEditingMode";
        // Localized mode names are used only when exactly two modes are visible; otherwise two
        // fixed English labels fill the picker.
        modes.Labels = PresetValue.VisibleOrder().Length == 2
            ? new string[] { ModeButton.ModeName(PerformancePreset.Standard), ModeButton.ModeName(PerformancePreset.Competitive) }
            : new string[] { "Smart", "Esports" };
        modes.Index = (int)editing;
        // The picker index is cast straight to a preset, so an out-of-range index is ignored
        // rather than indexing past draft.
        modes.IndexChanged = delegate(int id) { if (id >= 0 && id < 2) { editing = (PerformancePreset)id; SyncSelection(); } };
        Controls.Add(modes);
        Preview = new PaviseCore();
        Preview.Name = "SettingsMotionPreview";
        Preview.PreviewAppearance = true;
        Controls.Add(Preview);
        previewDescription = Label("", 8.5f, false);
        previewDescription.ForeColor = Theme.Dim;
        // Preset buttons take tab stops 1 to 17, and reset takes the next one after them.
        for (int i = 0; i < presets.Length; i++) {
            MotionPresetButton b = new MotionPresetButton(CoreMotionCatalog.DisplayId(i));
            b.TabIndex = i + 1;
            b.Picked = new Action<int>(SelectMotion);
            presets[i] = b;
            Controls.Add(b);
        }
        reset = new PillButton(T("恢复默认动画", "Restore default"));
        reset.Name = "MotionRestoreDefault";
        reset.TabIndex = presets.Length + 1;
        // Restoring the default goes through SelectMotion, so it is saved immediately for the mode
        // being edited.
        reset.Click += delegate { SelectMotion(CoreMotionCatalog.DefaultFor(editing)); };
        Controls.Add(reset);
        status = Label("", 8.2f, false);
        status.Name = "MotionSaveStatus";
        // Set before the first SyncSelection so that its PerformLayout call actually arranges the
        // controls.
        initialized = true;
        SyncSelection();
        PerformLayout();
    }

    Label Label(string text, float size, bool bold) {
        Label l = new Label();
        l.Text = text;
        l.Font = Theme.UI(size, bold);
        l.ForeColor = Theme.Fg;
        l.BackColor = Color.Transparent;
        l.AutoSize = false;
        Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Unknown ids are dropped; any valid id replaces the edited mode's draft and is persisted
    /// straight away.
    /// </summary>
    internal void SelectMotion(int id) {
        if (!CoreMotionCatalog.Valid(id)) return;
        draft[(int)editing] = id;
        ApplyDraft();
    }

    void SyncSelection() {
        if (Preview == null) return;
        Preview.SetState(editing, true, gameActive);
        Preview.SetMotionPreview(Draft);
        previewDescription.Text = CoreMotionCatalog.Description(Draft);
        int saved = CoreMotionPreferences.Get(editing);
        foreach (MotionPresetButton b in presets) {
            if (b == null) continue;
            b.SetMode(editing);
            // Selected follows the draft and Applied follows the stored value, so after a rollback
            // both marks land on the same button.
            b.Selected = b.MotionId == Draft;
            b.Applied = b.MotionId == saved;
            b.Invalidate();
        }
        // Reset stays enabled while either the draft or the stored value differs from the mode's
        // default.
        if (reset != null) reset.Enabled = Draft != CoreMotionCatalog.DefaultFor(editing) || saved != CoreMotionCatalog.DefaultFor(editing);
        // Each sync hides the status line, which is why ApplyDraft writes its failure message only
        // after calling SyncSelection.
        if (status != null) { status.ForeColor = Theme.Dim; status.Text = ""; status.Visible = false; }
        if (initialized) PerformLayout();
        SyncViewport();
    }

    internal bool ApplyDraft() {
        // Returns false when saving fails, after restoring the draft to whatever is still stored
        // for the mode.
        if (!CoreMotionPreferences.TrySave(editing, Draft)) {
            draft[(int)editing] = CoreMotionPreferences.Get(editing);
            SyncSelection();
            status.ForeColor = Theme.Danger;
            status.Text = T("保存失败，原动画保留", "Save failed; previous animation retained");
            status.Visible = true;
            return false;
        }
        SyncSelection();
        // Applied fires only after a successful save, never on rollback.
        if (Applied != null) Applied(this, EventArgs.Empty);
        return true;
    }

    internal void RefreshPalette() {
        Preview.RefreshVisual();
        foreach (MotionPresetButton b in presets) b.Invalidate();
        Invalidate();
    }

    internal void SetActivity(bool value, bool inForeground, bool inGame) {
        active = value; foreground = inForeground; gameActive = inGame;
        Preview.SetForeground(foreground);
        // The preview always shows the mode being edited, not the mode that is live, with the game
        // flag passed through.
        Preview.SetState(editing, true, gameActive);
        SyncViewport();
    }

    /// <summary>
    /// Animation runs only while the panel is active, visible and has a handle, and while every
    /// ancestor is visible. The preview's screen rectangle is clipped by each ancestor's client
    /// area in turn; if the clipped area drops below 2 pixels in width or height, for example when
    /// it is scrolled out of view, animation stops.
    /// </summary>
    internal void SyncViewport() {
        if (Preview == null || Preview.IsDisposed) return;
        bool run = active && Visible && IsHandleCreated;
        if (run) {
            Rectangle visible = Preview.RectangleToScreen(Preview.ClientRectangle);
            for (Control parent = Preview.Parent; parent != null; parent = parent.Parent) {
                if (!parent.Visible) { run = false; break; }
                visible = Rectangle.Intersect(visible, parent.RectangleToScreen(parent.ClientRectangle));
                if (visible.Width < 2 || visible.Height < 2) { run = false; break; }
            }
        }
        Preview.SetAnimationEnabled(run);
    }

    /// <summary>
    /// Mirrors OnLayout without moving anything. Where Theme.S returns its argument, width 900
    /// gives inner 868, a split layout, preview width min(350, 329) = 329, grid width 523, 4
    /// columns, 5 rows and grid height 462. The preview is then max(300, 406) = 406 high, and the
    /// result is max(553, 572) + 16 + 34 + 50 = 672.
    /// </summary>
    internal int MeasureHeight(int width) {
        int edge = Theme.S(16), gap = Theme.S(16);
        int inner = Math.Max(1, width - edge * 2);
        bool split = width >= Theme.S(790);
        int previewW = split ? Math.Min(Theme.S(350), inner * 38 / 100) : inner;
        int gridW = split ? inner - previewW - gap : inner;
        int columns = gridW >= Theme.S(430) ? 4 : (gridW >= Theme.S(300) ? 3 : 2);
        int rows = (17 + columns - 1) / columns;
        int cellH = Theme.S(86), spacing = Theme.S(8);
        int gridH = rows * cellH + (rows - 1) * spacing;
        int previewH = split ? Math.Max(Theme.S(300), gridH - Theme.S(56)) : Theme.S(236);
        int bodyH = Theme.S(110) + previewH + Theme.S(37);
        int gridTop = split ? Theme.S(110) : bodyH + gap;
        int controlsTop = Math.Max(bodyH, gridTop + gridH) + Theme.S(16);
        return controlsTop + Theme.S(34) + Theme.S(50);
    }

    protected override void OnLayout(LayoutEventArgs e) {
        base.OnLayout(e);
        // Layout waits until construction is done and is skipped when it is re-entered from inside
        // this method.
        if (!initialized || Preview == null || arranging) return;
        arranging = true;
        try {
            int edge = Theme.S(16), gap = Theme.S(16), w = Math.Max(1, Width - edge * 2);
            bool split = Width >= Theme.S(790);
            title.SetBounds(edge, Theme.S(12), Math.Max(1, w), Theme.S(25));
            hint.SetBounds(edge, Theme.S(40), Math.Max(1, w), Theme.S(22));
            modes.SetBounds(edge, Theme.S(68), Math.Min(w, Theme.S(250)), Theme.S(30));
            int bodyTop = Theme.S(110);
            int previewW = split ? Math.Min(Theme.S(350), w * 38 / 100) : w;
            int gridX = split ? edge + previewW + gap : edge;
            int gridW = split ? w - previewW - gap : w;
            int columns = gridW >= Theme.S(430) ? 4 : (gridW >= Theme.S(300) ? 3 : 2);
            int rows = (presets.Length + columns - 1) / columns;
            int spacing = Theme.S(8);
            int cardW = Math.Max(1, (gridW - spacing * (columns - 1)) / columns);
            int cardH = Theme.S(86);
            int gridH = rows * cardH + (rows - 1) * spacing;
            int previewH = split ? Math.Max(Theme.S(300), gridH - Theme.S(56)) : Theme.S(236);
            Preview.SetBounds(edge, bodyTop, previewW, previewH);
            previewDescription.SetBounds(edge, Preview.Bottom + Theme.S(8), previewW, Theme.S(29));
            int gridTop = split ? bodyTop : previewDescription.Bottom + gap;
            // The last column takes the width left over from integer division, so the grid's right
            // edge meets gridW exactly.
            for (int i = 0; i < presets.Length; i++)
                presets[i].SetBounds(gridX + (i % columns) * (cardW + spacing), gridTop + (i / columns) * (cardH + spacing),
                    i % columns == columns - 1 ? gridW - (columns - 1) * (cardW + spacing) : cardW, cardH);
            int controlsTop = Math.Max(previewDescription.Bottom, gridTop + gridH) + Theme.S(16);
            // The reset button fits its text plus padding, is at least the scaled 132 wide, and
            // never gets wider than the content area.
            int restoreW = Math.Min(w, Math.Max(Theme.S(132), TextRenderer.MeasureText(reset.Text, reset.Font).Width + Theme.S(28)));
            reset.SetBounds(edge, controlsTop, restoreW, Theme.S(34));
            status.SetBounds(edge, reset.Bottom + Theme.S(8), w, Theme.S(30));
        } finally { arranging = false; }
        // Runs after arranging because the preview's new bounds change how much of it shows on
        // screen.
        SyncViewport();
    }

    /// <summary>
    /// Each of these events can change whether the preview can be seen, so each one rechecks the
    /// animation gate.
    /// </summary>
    protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); SyncViewport(); }
    protected override void OnLocationChanged(EventArgs e) { base.OnLocationChanged(e); SyncViewport(); }
    protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); SyncViewport(); }
    protected override void OnPaintBackground(PaintEventArgs e) { DsPaint.CardBackground(e.Graphics, this, Theme.Card); }

    protected override void OnPaint(PaintEventArgs e) {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The frame rectangle is one pixel smaller than the control, so its right and bottom
        // stroke stay inside the client area.
        DsPaint.TechFrame(e.Graphics, new Rectangle(0, 0, Math.Max(1, Width - 1), Math.Max(1, Height - 1)), Theme.S(8),
            Backdrop.CardFill(this, Theme.Card), Col.Lerp(Theme.Card, Theme.Stroke, 0.62f));
    }
}
}
