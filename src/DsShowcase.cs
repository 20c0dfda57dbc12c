/*
 * Builds a fixed-width panel that shows one sample of each shared control, grouped under titled
 * sections, with each row pairing a dim caption on the left with the live control on the right.
 * The constructor sets the width, starts a vertical cursor at the top margin, runs Build, and then
 * sizes the height from wherever the cursor ended, so every Section and Add call has to happen
 * inside Build, before the height is read. Section and Add both place their controls at the
 * current cursor and then advance it, so row order on screen equals call order. Each row added is
 * recorded as an Entry, which Entries and Find expose for lookup by id.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {

/* Runtime-only catalogue of the shared control primitives. Every control here
   is built directly from the shared set (PillButton, Toggle, TierPicker) plus
   the owner-drawn presentation primitives, so the catalogue proves them without
   restating their paint. */
internal sealed class DsShowcase : WorkspacePanel {
    /// <summary>
    /// Record of one showcase row: the id passed to Add, its caption text, and the sample control
    /// and caption label that Add placed on the panel.
    /// </summary>
    internal sealed class Entry {
        public string Id;
        public string Caption;
        public Control Control;
        public Label Label;
    }

    /// <summary>
    /// Layout figures are logical pixels, and each use goes through Theme.S before reaching bounds.
    /// ControlLeft equals OuterMargin plus CaptionWidth, so the control column starts exactly where
    /// the caption column ends.
    /// </summary>
    private const int OuterMargin = 16;
    private const int CaptionWidth = 190;
    private const int ControlLeft = 206;
    private const int ContentWidth = 420;
    private const int RowGap = 10;
    private const int SectionHeight = 24;
    /// <summary>
    /// Floor for the row height: a control shorter than this is centred in a band MinRow tall
    /// rather than shrinking the row.
    /// </summary>
    private const int MinRow = 24;

    private readonly List<Entry> entries = new List<Entry>();
    /// <summary>
    /// Top y of the next row, in already-scaled pixels; only the constructor, Section and Add
    /// change it.
    /// </summary>
    private int cursor;

    public DsShowcase() {
        Width = Theme.S(642);
        cursor = Theme.S(OuterMargin);
        Build();
        // Read only after Build, so the height covers the last row plus the bottom margin; by then
        // the cursor already includes the final row's trailing RowGap.
        Height = cursor + Theme.S(OuterMargin);
    }

    public IList<Entry> Entries { get { return entries; } }

    /// <summary>
    /// Linear search that returns the first entry with a matching id, or null. Add does not check
    /// ids for uniqueness, so a duplicate id would be shadowed by the earlier entry.
    /// </summary>
    public Entry Find(string id) {
        foreach (Entry entry in entries) if (entry.Id == id) return entry;
        return null;
    }

    /// <summary>
    /// Places a bold title label across both columns and moves the cursor 8 scaled pixels below it;
    /// the text is chosen by DsLabels.Pick from the two language forms.
    /// </summary>
    private void Section(string zh, string en) {
        Label section = new Label();
        section.AutoSize = false;
        section.Text = DsLabels.Pick(zh, en);
        section.UseCompatibleTextRendering = false;
        section.Font = DsType.Font(DsText.Title, true);
        section.ForeColor = Theme.Fg;
        section.BackColor = Theme.Bg;
        section.TextAlign = ContentAlignment.MiddleLeft;
        // The width is ContentWidth plus CaptionWidth, so the title spans the full row.
        section.SetBounds(Theme.S(OuterMargin), cursor, Theme.S(ContentWidth + CaptionWidth), Theme.S(SectionHeight));
        Controls.Add(section);
        cursor = section.Bottom + Theme.S(8);
    }

    /// <summary>
    /// The row height is the larger of MinRow and the requested control height. The control sits in
    /// the right column, centred vertically in that row, and the caption fills the left column at
    /// full row height. At scale 1, a 34-high button gives a 34 row with no offset, while a 17-high
    /// control gets a 24 row and a (24 - 17) / 2 = 3 px top offset. The cursor then moves down by
    /// the row plus RowGap.
    /// </summary>
    private Entry Add(string id, string caption, Control control, int width, int height) {
        int controlHeight = Theme.S(height);
        int row = Math.Max(Theme.S(MinRow), controlHeight);

        // Dots in the id become underscores in the control Name, so "button.busy" becomes
        // "showcase_button_busy".
        control.Name = "showcase_" + id.Replace('.', '_');
        control.SetBounds(Theme.S(ControlLeft), cursor + (row - controlHeight) / 2, Theme.S(width), controlHeight);

        Label label = new Label();
        label.AutoSize = false;
        label.Text = caption;
        label.UseCompatibleTextRendering = false;
        label.Font = DsType.Font(DsText.Label);
        label.ForeColor = Theme.Dim;
        label.BackColor = Theme.Bg;
        label.TextAlign = ContentAlignment.MiddleLeft;
        label.SetBounds(Theme.S(OuterMargin), cursor, Theme.S(CaptionWidth), row);

        Controls.Add(label);
        Controls.Add(control);
        Entry entry = new Entry();
        entry.Id = id;
        entry.Caption = caption;
        entry.Control = control;
        entry.Label = label;
        entries.Add(entry);
        cursor += row + Theme.S(RowGap);
        return entry;
    }

    /// <summary>
    /// Declares the catalogue contents in display order. Each variant is configured first (Enabled,
    /// Busy, or a silent initial value) and only then passed to Add, so its row shows that state
    /// from the start.
    /// </summary>
    private void Build() {
        Section("按钮", "Buttons");
        Add("button.normal", "PillButton · Normal", new PillButton("Normal"), 128, 34);
        Add("button.primary", "PillButton · Primary", new PillButton("Primary", BtnKind.Primary), 128, 34);
        Add("button.danger", "PillButton · Danger", new PillButton("Danger", BtnKind.Danger), 128, 34);
        PillButton disabled = new PillButton("Disabled");
        disabled.Enabled = false;
        Add("button.disabled", "PillButton · Disabled", disabled, 128, 34);
        PillButton busy = new PillButton("Busy", BtnKind.Primary);
        busy.Busy = true;
        Add("button.busy", "PillButton · Busy", busy, 128, 34);
        Add("button.settings", "SettingsButton", new SettingsButton("Settings",
            "Open settings"), 32, 28);

        Section("开关", "Toggles");
        Add("toggle.off", "Toggle · Off", new Toggle(), 46, 30);
        Toggle on = new Toggle();
        on.SetSilently(true);
        Add("toggle.on", "Toggle · On", on, 46, 30);
        Toggle labelled = new Toggle();
        labelled.Text = DsLabels.Pick("带文字", "With label");
        labelled.SetSilently(true);
        Add("toggle.text", "Toggle · Label", labelled, 200, 30);
        Toggle disabledToggle = new Toggle();
        disabledToggle.SetSilently(true);
        disabledToggle.Enabled = false;
        Add("toggle.disabled", "Toggle · Disabled", disabledToggle, 46, 30);
        Toggle busyToggle = new Toggle();
        busyToggle.Busy = true;
        Add("toggle.busy", "Toggle · Busy", busyToggle, 46, 30);

        Section("分段选择", "Tier picker");
        TierPicker three = new TierPicker();
        three.Labels = new string[] { "Off", "On", "Ultra" };
        Add("tier.three", "TierPicker · 3", three, 300, 32);
        TierPicker four = new TierPicker();
        // Index 1 preselects the second of the four labels, "Latest".
        four.Labels = new string[] { "Off", "Latest", "J", "K" };
        four.Index = 1;
        Add("tier.four", "TierPicker · 4", four, 300, 32);
        TierPicker tierDisabled = new TierPicker();
        tierDisabled.Labels = new string[] { "Off", "On", "Ultra" };
        tierDisabled.Enabled = false;
        Add("tier.disabled", "TierPicker · Disabled", tierDisabled, 300, 32);
        TierPicker tierBusy = new TierPicker();
        tierBusy.Labels = new string[] { "Off", "On", "Ultra" };
        tierBusy.Busy = true;
        Add("tier.busy", "TierPicker · Busy", tierBusy, 300, 32);

        Section("页签", "Tabs");
        TechTabs tabs = new TechTabs();
        // The hint array lines up with the titles by position; the second hint is an empty string.
        tabs.SetTabs(new string[] { "Alpha", "Beta", "Gamma" },
            new string[] {
                DsLabels.Pick("第一页提示", "first hint"), "",
                DsLabels.Pick("第三页提示", "third hint") });
        // Hot flags also match the tabs by position, marking only Beta.
        tabs.SetHot(new bool[] { false, true, false });
        // ContentWidth is passed as a logical width here, and Add scales it like every other
        // width.
        Add("tabs.default", "TechTabs", tabs, ContentWidth, 40);
        TechTabs tabsBusy = new TechTabs();
        // This variant passes null in place of the hint array.
        tabsBusy.SetTabs(new string[] { "One", "Two" }, null);
        tabsBusy.Busy = true;
        Add("tabs.busy", "TechTabs · Busy", tabsBusy, ContentWidth, 40);

        Section("下拉选择", "Dropdown select");
        TechSelect select = new TechSelect();
        select.SetItems(new string[] { "Balanced", "Performance", "Quiet" });
        select.CurrentBadge = DsLabels.Pick("当前", "Current");
        // The items are set first, so index 1 refers to the second item, "Performance".
        select.SetSilently(1);
        Add("select.default", "TechSelect", select, 220, 32);
        TechSelect selectOne = new TechSelect();
        selectOne.SetItems(new string[] { "Balanced" });
        selectOne.Enabled = false;
        Add("select.disabled", "TechSelect · Disabled", selectOne, 220, 32);

        Section("设置卡", "Setting cards");
        SettingCard toggleCard = new SettingCard();
        toggleCard.Title = DsLabels.Pick("宿主开关", "Hosted toggle");
        toggleCard.Desc = DsLabels.Pick("说明文字会按卡片宽度换行，超出行数时省略。",
            "Description text wraps to the card width and is truncated after the available lines.");
        toggleCard.Channel = 1;
        Toggle hosted = new Toggle();
        // The hosted toggle is sized with values already scaled, because the card places it
        // through Host rather than Add scaling it; its Bg is set to the card colour.
        hosted.Size = new Size(Theme.S(46), Theme.S(24));
        hosted.Bg = Theme.Card;
        toggleCard.Host(hosted);
        Add("card.toggle", "SettingCard · Toggle", toggleCard, ContentWidth, 84);

        SettingCard statusCard = new SettingCard();
        statusCard.Title = DsLabels.Pick("状态与徽章", "Status and lock");
        statusCard.Channel = 2;
        statusCard.SetStatus(DsLabels.Pick("已生效", "Applied"), Theme.Green);
        statusCard.SetLock("LOCK", true);
        statusCard.SetValue("42%", Theme.Accent);
        Add("card.status", "SettingCard · Status", statusCard, ContentWidth, 60);

        SettingCard collapsible = new SettingCard();
        collapsible.Title = DsLabels.Pick("可折叠", "Collapsible");
        collapsible.Desc = DsLabels.Pick("展开后显示的说明。", "Content shown while expanded.");
        collapsible.Meta = "META // 03";
        collapsible.Channel = 3;
        collapsible.Collapsible = true;
        // These heights are scaled before assignment, unlike Add's arguments, which are logical;
        // the 84 passed to Add matches ExpandedHeight.
        collapsible.CollapsedHeight = Theme.S(48);
        collapsible.ExpandedHeight = Theme.S(84);
        Add("card.collapsible", "SettingCard · Collapsible", collapsible, ContentWidth, 84);

        Section("链接模块", "Link modules");
        Add("link.external", "RogLinkButton · External", new RogLinkButton(
            DsLabels.Pick("官网", "Website"), "LINK // EXTERNAL", "info"), 220, 48);
        RogLinkButton forward = new RogLinkButton(DsLabels.Pick("白名单", "Whitelist"),
            "GAME // WHITELIST", "white");
        forward.External = false;
        forward.Dot = true;
        Add("link.forward", "RogLinkButton · Forward", forward, 220, 48);
        RogLinkButton tinted = new RogLinkButton(DsLabels.Pick("支持", "Donate"),
            "SUPPORT // DONATE", "heart");
        tinted.Tint = Theme.Danger;
        Add("link.tinted", "RogLinkButton · Tint", tinted, 220, 48);
        RogLinkButton linkDisabled = new RogLinkButton(DsLabels.Pick("禁用", "Disabled"),
            "LINK // OFF", "info");
        linkDisabled.Enabled = false;
        Add("link.disabled", "RogLinkButton · Disabled", linkDisabled, 220, 48);

        Section("徽章", "Badges");
        Add("badge.sample", "DsPaint.Badge", new BadgeSample(), 220, 24);
    }

    /* A Badge pair, scaled to logical 17 px. */
    private sealed class BadgeSample : Control {
        /// <summary>
        /// Paints itself entirely, with double buffering and a repaint on resize, and is left out
        /// of Tab navigation.
        /// </summary>
        public BadgeSample() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
                | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            TabStop = false;
            BackColor = Theme.Bg;
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            DsPaint.FillBackground(g, this, BackColor);
            // Below 2 px in either dimension, only the background is painted.
            if (Width < 2 || Height < 2) return;
            Font font = DsType.Mono(DsMono.Badge);
            int height = Theme.S(17);
            int left = 0;
            string[] labels = new string[] { "ACTIVE", "IDLE" };
            for (int i = 0; i < labels.Length; i++) {
                // Each badge is measured by DsPaint.BadgeWidth and placed left to right with a
                // scaled 8-unit gap, centred vertically at a scaled height of 17; only the first,
                // "ACTIVE", is drawn with the last argument true.
                int width = DsPaint.BadgeWidth(g, labels[i], font);
                DsPaint.Badge(g, new Rectangle(left, (Height - height) / 2, width, height), labels[i], font, i == 0);
                left += width + Theme.S(8);
            }
        }
    }
}
}
