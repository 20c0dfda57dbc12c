/*
 * A floating strategy panel lays out up to four labelled rows: a game-scene picker, a
 * background-governance selector, a power-plan selector, and a vendor performance toggle that
 * appears only when SetLaptopPerformance(true) is called. FitViewport sizes the panel to the space
 * it is given and picks a wide layout (label left, control right) or a compact one (label above
 * control). ArrangeActions and OnPaint share the geometry in ActionBounds, RowPitch and
 * CompactRows, so the child controls and the painted labels stay aligned. While visible, the panel
 * is an application message filter and calls Dismiss when a click lands outside the panel, Trigger
 * and both dropdown menus. The two info buttons send hover and click to PerformanceInformationTip;
 * the constructor registers with AddOwner and Dispose releases it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PaviseApp {
    internal sealed class StrategyFlyout : RoundPanel, IMessageFilter {
        internal readonly TierPicker Scene;
        internal readonly TechSelect BackgroundGovernance;
        readonly PerformanceInfoButton backgroundGovernanceInfo;
        internal readonly TechSelect Power;
        internal readonly Toggle LaptopPerformance;
        readonly PerformanceInfoButton laptopPerformanceInfo;
        /// <summary>
        /// False until SetLaptopPerformance(true); it sets the row count (3 or 4) in FitViewport
        /// and whether OnPaint draws row 3.
        /// </summary>
        bool laptopPerformanceAvailable;
        /// <summary>
        /// A click on this control does not trigger Dismiss in PreFilterMessage.
        /// </summary>
        internal Control Trigger;
        /// <summary>
        /// Called from PreFilterMessage on an outside click; when null, an outside click does
        /// nothing.
        /// </summary>
        internal Action Dismiss;
        /// <summary>
        /// filtering keeps the message filter from being registered twice; arranging stops
        /// ArrangeActions from re-entering while it moves controls; paintedLaptopPerformanceOn
        /// holds the toggle state drawn by the last paint.
        /// </summary>
        bool filtering, arranging, paintedLaptopPerformanceOn;

        /// <summary>
        /// The info button's description is copied on every call, even when availability is
        /// unchanged, so the tip text follows the toggle's current description.
        /// </summary>
        internal void SetLaptopPerformance(bool supported) {
            laptopPerformanceInfo.AccessibleDescription =
                LaptopPerformance.AccessibleDescription;
            if (laptopPerformanceAvailable == supported) return;
            laptopPerformanceAvailable = supported;
            LaptopPerformance.Visible = supported;
            laptopPerformanceInfo.Visible = supported;
            if (!supported) {
                PerformanceInformationTip.Cancel(laptopPerformanceInfo);
                // Hiding row 3 shrinks the content, so the scroll position is reset to keep it in
                // range.
                AutoScrollPosition = Point.Empty;
            }
            ArrangeActions();
            Invalidate();
        }
        /// <summary>
        /// In compact rows the label sits above its control, so each row needs 80 unscaled units
        /// instead of 56.
        /// </summary>
        bool CompactRows { get { return ClientSize.Width < Theme.S(420); } }
        int RowPitch { get { return CompactRows ? 80 : 56; } }
        string LaptopPerformanceLabel {
            get {
                return DsLabels.Pick("厂商性能模式", "Vendor performance");
            }
        }
        /// <summary>
        /// Call this after BackgroundGovernance.AccessibleDescription changes, so the info button
        /// and any open tip show the new text.
        /// </summary>
        internal void RefreshBackgroundGovernanceInformation() {
            backgroundGovernanceInfo.AccessibleDescription =
                BackgroundGovernance.AccessibleDescription;
            PerformanceInformationTip.Refresh(
                backgroundGovernanceInfo,
                BackgroundGovernance.AccessibleDescription);
        }

        /// <summary>Choose the largest geometry that stays visible, growing only
        /// when the required content actually exceeds the current viewport.</summary>
        internal void FitViewport(Size available) {
            // Example with S as identity, 430x200 available, 3 rows: the wide layout needs
            // 64+168+16=248 > 200, so a scrollbar appears; with a 17-pixel scrollbar the content
            // width is 413 < 420, so the layout turns compact. The next pass needs 320, is still
            // compact, and the loop stops. The guard caps this at 3 passes in case the choice
            // flips back and forth.
            int width = Math.Max(1, Math.Min(Theme.S(452), available.Width));
            bool compact = width < Theme.S(420);
            int rows = laptopPerformanceAvailable ? 4 : 3;
            for (int guard = 0; guard < 3; guard++) {
                int required = Theme.S(64 + rows * (compact ? 80 : 56) + 16);
                bool overflow = required > available.Height;
                int scrollbar = overflow ? SystemInformation.VerticalScrollBarWidth : 0;
                int contentWidth = width - scrollbar;
                bool nextCompact = contentWidth < Theme.S(420);
                if (nextCompact == compact) break;
                compact = nextCompact;
            }
            // The height is a 64 header, the rows, and a 16 bottom margin; three wide rows give
            // 248.
            int contentHeight = Theme.S(64 + rows * (compact ? 80 : 56) + 16);
            Width = width;
            // The height is clamped to the available space; scrolling turns on only when the
            // content is taller than that.
            Height = Math.Max(1, Math.Min(contentHeight, available.Height));
            AutoScroll = contentHeight > Height;
            // The minimum width is 0, so only a vertical scrollbar can appear.
            AutoScrollMinSize = AutoScroll ? new Size(0, contentHeight) : Size.Empty;
            ArrangeActions();
        }

        /// <summary>
        /// Returns content-space bounds, not scrolled ones. Wide rows start the control at x=220,
        /// 10 below the row top (row 2: 64+112+10=186). Compact rows start at x=24, 30 below the
        /// row top, under the label. The width runs to 24 from the right edge, never less than 1.
        /// </summary>
        Rectangle ActionBounds(int row) {
            int left = Theme.S(CompactRows ? 24 : 220);
            return new Rectangle(
                left,
                Theme.S(64 + row * RowPitch + (CompactRows ? 30 : 10)),
                Math.Max(1, ClientSize.Width - left - Theme.S(24)), Theme.S(36));
        }

        /// <summary>
        /// Child bounds are in visible client coordinates, so the content rectangle is shifted by
        /// AutoScrollPosition (negative once scrolled).
        /// </summary>
        void PlaceAction(Control control, int row) {
            Rectangle bounds = ActionBounds(row);
            bounds.Offset(AutoScrollPosition);
            control.Bounds = bounds;
        }
        /// <summary>
        /// Puts the 20x20 button 6 after the measured label text, but no further right than
        /// limit-20 and no further left than 24. Wide row 1 has a limit of 212: a 100-wide label
        /// gives min(130,192)=130, and a 250-wide label gives 192. The wide y offset of 18 centres
        /// it on the 36-tall label that starts at +10.
        /// </summary>
        void PlaceInformation(Control info, string label, int row) {
            Size size = TextRenderer.MeasureText(
                label, Theme.UI(9.5f), Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
            int natural = size.Width;
            int limit = CompactRows
                ? ClientSize.Width - Theme.S(24)
                : ActionBounds(row).Left - Theme.S(8);
            int left = Math.Max(
                Theme.S(24),
                Math.Min(Theme.S(24) + natural + Theme.S(6), limit - Theme.S(20)));
            info.SetBounds(left + AutoScrollPosition.X,
                Theme.S(64 + row * RowPitch + (CompactRows ? 2 : 18)) + AutoScrollPosition.Y,
                Theme.S(20), Theme.S(20));
        }
        void ArrangeActions() {
            // The constructor sets Size, which raises OnSizeChanged, before these fields are
            // assigned, so the null checks skip that early call.
            if (arranging || Scene == null || Power == null ||
                BackgroundGovernance == null) return;
            arranging = true;
            try {
                PlaceAction(Scene, 0);
                PlaceAction(BackgroundGovernance, 1);
                PlaceAction(Power, 2);
                if (backgroundGovernanceInfo != null)
                    PlaceInformation(
                        backgroundGovernanceInfo, Lang.T("background.governance.title"), 1);
                // The toggle is positioned even while hidden: right-aligned in row 3, 46x30, 3
                // below the row top. OnPaint draws the status text to its left.
                if (LaptopPerformance != null && laptopPerformanceInfo != null) {
                    Rectangle row = ActionBounds(3);
                    row.Offset(AutoScrollPosition);
                    LaptopPerformance.SetBounds(
                        row.Right - Theme.S(46), row.Top + Theme.S(3),
                        Theme.S(46), Theme.S(30));
                    PlaceInformation(
                        laptopPerformanceInfo, LaptopPerformanceLabel, 3);
                    // The on/off status text is painted by this panel, not by the toggle, so a
                    // repaint is requested when the last painted state is out of date.
                    if (paintedLaptopPerformanceOn != LaptopPerformance.Checked)
                        Invalidate();
                }
            } finally { arranging = false; }
        }
        /// <summary>
        /// Every resize, including those from FitViewport, re-runs the child layout.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e) {
            base.OnSizeChanged(e);
            ArrangeActions();
        }

        internal StrategyFlyout() {
            Name = "StrategyFlyout";
            AccessibleName = DsLabels.Pick("策略设置", "Strategy settings");
            UseBackdrop = false;
            Fill = Theme.Card;
            Border = Col.Lerp(Theme.StrokeHi, Theme.Accent, .28f);
            BackColor = Theme.Card;
            Radius = Theme.S(24);
            AccentEdge = false;
            // 248 is the wide three-row height (64+3*56+16); FitViewport replaces it later.
            Size = new Size(Theme.S(452), Theme.S(248));

            // The picker shows two presets, Standard at index 0 and Competitive at index 1,
            // starting at 0.
            Scene = new TierPicker {
                Name = "StrategyScenePicker", StrongSelection = true,
                PlainSegments = false,
                AccessibleName = DsLabels.Pick("游戏场景", "Game scene"),
                Labels = new[] {
                    ModeButton.ModeName(PerformancePreset.Standard),
                    ModeButton.ModeName(PerformancePreset.Competitive)
                }, Index = 0
            };
            Power = new PowerPlanSelect {
                Name = "StrategyPowerPicker", AccessibleName = Lang.T("power.name"),
                RoundedStyle = false, Bg = Theme.Card
            };
            BackgroundGovernance = new TechSelect {
                Name = "backgroundGovernanceMode",
                AccessibleName = Lang.T("background.governance.mode"),
                AccessibleDescription = Lang.T("background.governance.detail"),
                RoundedStyle = false, Bg = Theme.Card
            };
            // Index order is off, normal, aggressive.
            BackgroundGovernance.SetItems(new[] {
                Lang.T("background.governance.off"),
                Lang.T("background.governance.normal"),
                Lang.T("background.governance.aggressive")
            });
            backgroundGovernanceInfo = new PerformanceInfoButton {
                Name = "StrategyBackgroundGovernanceInfo",
                AccessibleName = Lang.T("background.governance.title"),
                AccessibleDescription = BackgroundGovernance.AccessibleDescription,
                Bg = Theme.Card
            };
            // Hidden until SetLaptopPerformance(true).
            LaptopPerformance = new StrategyToggle {
                Name = "StrategyLaptopPerformanceToggle",
                AccessibleName = DsLabels.Pick(
                    "笔记本厂商性能模式", "Laptop vendor performance mode"),
                Bg = Theme.Card, Visible = false
            };
            laptopPerformanceInfo = new PerformanceInfoButton {
                Name = "StrategyLaptopPerformanceInfo",
                AccessibleName = LaptopPerformance.AccessibleName,
                Bg = Theme.Card, Visible = false
            };
            // Paired with ReleaseOwner in Dispose.
            PerformanceInformationTip.AddOwner();
            // Hover schedules a tip, leaving cancels it, and a click shows it at once. The
            // description is read when the event fires, so later text changes are used.
            backgroundGovernanceInfo.MouseEnter += (_, __) =>
                PerformanceInformationTip.Schedule(
                    backgroundGovernanceInfo, BackgroundGovernance.AccessibleDescription);
            backgroundGovernanceInfo.MouseLeave += (_, __) =>
                PerformanceInformationTip.Cancel(backgroundGovernanceInfo);
            backgroundGovernanceInfo.Click += (_, __) =>
                PerformanceInformationTip.Show(
                    backgroundGovernanceInfo, BackgroundGovernance.AccessibleDescription);
            laptopPerformanceInfo.MouseEnter += (_, __) =>
                PerformanceInformationTip.Schedule(
                    laptopPerformanceInfo, LaptopPerformance.AccessibleDescription);
            laptopPerformanceInfo.MouseLeave += (_, __) =>
                PerformanceInformationTip.Cancel(laptopPerformanceInfo);
            laptopPerformanceInfo.Click += (_, __) =>
                PerformanceInformationTip.Show(
                    laptopPerformanceInfo, LaptopPerformance.AccessibleDescription);
            Controls.AddRange(new Control[] {
                Scene, BackgroundGovernance, backgroundGovernanceInfo,
                Power, LaptopPerformance, laptopPerformanceInfo
            });
            // All fields are now set, so this first full layout places every child.
            ArrangeActions();
            // Labels are painted by the panel in Faint colour when their control is disabled, so
            // any enabled change needs a repaint.
            foreach (Control c in Controls) c.EnabledChanged += (_, __) => Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            // Colours are reassigned on every paint so a theme change applies without rebuilding
            // the panel.
            Fill = BackColor = Theme.Card;
            Border = Col.Lerp(Theme.StrokeHi, Theme.Accent, .28f);
            base.OnPaint(e);
            // Below this size the header and rows would not fit, so only the base card is drawn.
            if (Width < Theme.S(36) || Height < Theme.S(72)) return;
            Graphics g = e.Graphics;
            GraphicsState state = g.Save();
            // The header, title, separator and labels are drawn in content space so they scroll
            // with the controls; the state is restored before the corner accents.
            g.TranslateTransform(AutoScrollPosition.X, AutoScrollPosition.Y);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            DrawRogHeader(g);
            TextRenderer.DrawText(g, AccessibleName, Theme.UI(12.5f, true),
                new Rectangle(Theme.S(24), Theme.S(16), ClientSize.Width - Theme.S(48), Theme.S(28)),
                Theme.Fg, TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            using (Pen separator = new Pen(Col.Alpha(Theme.Accent,
                                  Theme.LightMode ? 65 : 45), Math.Max(1f, Theme.S(1))))
                g.DrawLine(separator, Theme.S(24), Theme.S(56), ClientSize.Width - Theme.S(24), Theme.S(56));
            // Child backgrounds follow the current theme card colour, refreshed on each paint.
            Scene.BackColor = Theme.Card;
            BackgroundGovernance.Bg = backgroundGovernanceInfo.Bg =
                Theme.Card;
            LaptopPerformance.Bg = laptopPerformanceInfo.Bg = Theme.Card;
            Power.Bg = Theme.Card;
            DrawRowLabel(g, 0, DsLabels.Pick("游戏场景", "Game scene"), null, Scene.Enabled);
            DrawRowLabel(g, 1, Lang.T("background.governance.title"),
                         backgroundGovernanceInfo, BackgroundGovernance.Enabled);
            DrawRowLabel(g, 2, DsLabels.Pick("对局电源", "Match power"), null, Power.Enabled);
            if (laptopPerformanceAvailable) {
                DrawRowLabel(g, 3, LaptopPerformanceLabel, laptopPerformanceInfo,
                             LaptopPerformance.Enabled);
                // The status text uses row 3's action area minus 62, which leaves room for the
                // 46-wide toggle and a gap.
                Rectangle status = ActionBounds(3);
                status.Width = Math.Max(1, status.Width - Theme.S(62));
                TextRenderer.DrawText(g, LaptopPerformance.Checked
                        ? DsLabels.Pick("已开启", "Enabled")
                        : DsLabels.Pick("已关闭", "Disabled"),
                    Theme.UI(9.5f), status,
                    LaptopPerformance.Checked ? Theme.Accent : Theme.Dim,
                    TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            // ArrangeActions compares against this to detect stale status text.
            paintedLaptopPerformanceOn = LaptopPerformance.Checked;
            g.Restore(state);
            // Drawn after the restore, so these corner accents stay fixed to the visible frame
            // while the content scrolls.
            using (Pen accent = new Pen(Col.Alpha(Theme.Accent, 210), Math.Max(1f, Theme.S(1)))) {
                g.DrawLine(accent, Theme.S(1), Theme.S(1), Theme.S(112), Theme.S(1));
                g.DrawLine(accent, Width - Theme.S(13), Theme.S(1), Width - Theme.S(1), Theme.S(13));
                g.DrawLine(accent, Width - Theme.S(88), Height - Theme.S(2), Width - Theme.S(24), Height - Theme.S(2));
            }
        }

        void DrawRogHeader(Graphics graphics) {
            // Clips to the panel's TechPath over the full content height (the larger of Height and
            // AutoScrollMinSize.Height), so the scrolled header keeps the rounded shape.
            GraphicsState state = graphics.Save();
            using (GraphicsPath shape = Theme.TechPath(
                   new Rectangle(0, 0, Width - 1,
                                 Math.Max(Height, AutoScrollMinSize.Height) - 1),
                   Theme.S(12))) {
                graphics.SetClip(shape, CombineMode.Intersect);
                Rectangle rect = new Rectangle(1, 1, Math.Max(1, ClientSize.Width - 2), Theme.S(55));
                using (LinearGradientBrush brush = new LinearGradientBrush(
                       rect, Col.Lerp(Theme.Card, Theme.Accent,
                       Theme.LightMode ? .06f : .1f), Theme.Card,
                       LinearGradientMode.Horizontal))
                    graphics.FillRectangle(brush, rect);
                // Diagonal lines every 10 units, from width-128 to past the right edge, each
                // rising 56 across the header band.
                using (Pen line = new Pen(Col.Alpha(Theme.Accent,
                                          Theme.LightMode ? 22 : 16),
                                          Math.Max(1f, Theme.S(1))))
                    for (int x = ClientSize.Width - Theme.S(128);
                         x < ClientSize.Width + Theme.S(56); x += Theme.S(10))
                        graphics.DrawLine(line, x, Theme.S(56), x + Theme.S(56), 0);
            }
            graphics.Restore(state);
            using (Pen logo = new Pen(Theme.Accent, Math.Max(1f, Theme.S(2)))) {
                graphics.DrawLine(logo, Theme.S(11), Theme.S(36), Theme.S(16), Theme.S(24));
                graphics.DrawLine(logo, Theme.S(16), Theme.S(36), Theme.S(21), Theme.S(24));
            }
            // The caption is shown only at the wide threshold, the same one CompactRows uses.
            if (ClientSize.Width >= Theme.S(420))
                TextRenderer.DrawText(
                    graphics, "PAVISE // STRATEGY", Theme.Mono(7f),
                    new Rectangle(ClientSize.Width - Theme.S(160), Theme.S(20),
                                  Theme.S(136), Theme.S(20)),
                    Theme.Dim, TextFormatFlags.Right |
                    TextFormatFlags.SingleLine |
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        void DrawRowLabel(Graphics g, int row, string label, Control info,
                          bool enabled) {
            // The label's right edge is the client width in compact mode, or 12 before the action
            // column in wide mode.
            int right = CompactRows ? ClientSize.Width - Theme.S(24)
                : ActionBounds(row).Left - Theme.S(12);
            // With an info button, the label stops 4 before it. The button's Left is in scrolled
            // coordinates, so AutoScrollPosition.X is subtracted to match the translated Graphics.
            if (info != null) right = info.Left - AutoScrollPosition.X - Theme.S(4);
            // Compact labels are 24 tall at the row top; wide labels are 36 tall at +10, level
            // with the control. EndEllipsis trims text that does not fit.
            Rectangle rect = new Rectangle(Theme.S(24),
                Theme.S(64 + row * RowPitch + (CompactRows ? 0 : 10)),
                Math.Max(1, right - Theme.S(24)), Theme.S(CompactRows ? 24 : 36));
            TextRenderer.DrawText(g, label, Theme.UI(9.5f), rect,
                enabled ? Theme.Fg : Theme.Faint,
                TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine |
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            // The filter is added once per showing; the flag prevents a second registration on
            // repeated visible events.
            if (Visible && !filtering) {
                Application.AddMessageFilter(this);
                filtering = true;
            } else if (!Visible) {
                // On hide, pending tips are cancelled, both dropdowns are closed and the filter is
                // removed, so no stale UI outlives the panel.
                PerformanceInformationTip.Cancel(backgroundGovernanceInfo);
                PerformanceInformationTip.Cancel(laptopPerformanceInfo);
                if (BackgroundGovernance != null)
                    BackgroundGovernance.CloseDropDown();
                StopFiltering();
                if (Power != null) Power.CloseDropDown();
            }
        }

        public bool PreFilterMessage(ref Message message) {
            // Returns early when the panel is hidden or the message is not one of the three listed
            // codes or Native.WM_NCLBUTTONDOWN.
            if (!Visible || (message.Msg != 0x201 && message.Msg != 0x204 &&
                message.Msg != 0x207 && message.Msg != Native.WM_NCLBUTTONDOWN))
                return false;
            // FromHandle yields null for windows that are not WinForms controls; such clicks fall
            // through to Dismiss.
            Control hit = Control.FromHandle(message.HWnd);
            ContextMenuStrip menu = Power.DropDown;
            ContextMenuStrip governanceMenu = BackgroundGovernance.DropDown;
            // The dropdown menus are separate windows, not descendants of this panel, so they need
            // their own checks alongside Contains.
            if (hit != null && (ReferenceEquals(hit, this) || Contains(hit) ||
                ReferenceEquals(hit, Trigger) ||
                (menu != null && (ReferenceEquals(hit, menu) ||
                                  menu.Contains(hit)))
                || (governanceMenu != null &&
                   (ReferenceEquals(hit, governanceMenu) ||
                    governanceMenu.Contains(hit))))) return false;
            // The method always returns false, so the click is never swallowed and still reaches
            // its target after Dismiss runs.
            if (Dismiss != null) Dismiss();
            return false;
        }

        /// <summary>
        /// Safe to call repeatedly; it removes the filter only if it was added.
        /// </summary>
        void StopFiltering() {
            if (filtering) {
                Application.RemoveMessageFilter(this);
                filtering = false;
            }
        }

        protected override void Dispose(bool disposing) {
            // Unregisters the filter and the tip ownership taken in OnVisibleChanged and the
            // constructor.
            if (disposing) {
                StopFiltering();
                PerformanceInformationTip.Cancel(backgroundGovernanceInfo);
                PerformanceInformationTip.Cancel(laptopPerformanceInfo);
                PerformanceInformationTip.ReleaseOwner();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Draws a 22-tall track centred vertically. Its fill blends toward the accent when checked
        /// and takes up to 16% of the hover colour. The knob is min(14, 22-6)=14 square, inset 4
        /// from the right end when checked and from the left when not.
        /// </summary>
        sealed class StrategyToggle : Toggle {
            protected override void OnPaint(PaintEventArgs e) {
                Graphics g = e.Graphics;
                FillBg(g);
                if (Width < 2 || Height < 2) return;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                Rectangle track = new Rectangle(0, (Height - Theme.S(22)) / 2, Width - 1, Theme.S(22));
                Color fill = Checked ? Col.Lerp(Theme.Accent2, Theme.Accent, .35f) : Theme.Inset;
                fill = Col.Lerp(fill, Theme.CardHover, State.HoverIfEnabled * .16f);
                using (GraphicsPath p = Theme.TechPath(track, Theme.S(5)))
                using (SolidBrush b = new SolidBrush(fill))
                using (Pen border = new Pen(Checked ? Theme.Accent : Theme.StrokeHi)) {
                    g.FillPath(b, p); g.DrawPath(border, p);
                    PaintBusy(g, track, p);
                }
                int d = Math.Min(Theme.S(14), track.Height - Theme.S(6));
                Rectangle knob = new Rectangle(Checked ? track.Right - Theme.S(4) - d : track.Left + Theme.S(4),
                                               (Height - d) / 2, d, d);
                using (GraphicsPath p = Theme.TechPath(knob, Theme.S(3)))
                using (SolidBrush b = new SolidBrush(Checked ? Theme.OnAccent : Theme.Dim))
                    g.FillPath(b, p);
                // A translucent card veil dims the disabled toggle, and the focus cue hugs the
                // track inflated by 2.
                if (!Enabled) DsPaint.Veil(g, ClientRectangle, Col.Alpha(Theme.Card, 105));
                if (WantsFocusCue) DsFocus.Draw(g, Rectangle.Intersect(
                    Rectangle.Inflate(track, Theme.S(2), Theme.S(2)),
                    ClientRectangle), Theme.Fg, EffBg);
            }
        }

        /// <summary>
        /// Item 0 gets a badge; other items use the base behaviour.
        /// </summary>
        sealed class PowerPlanSelect : TechSelect {
            protected override MenuBadge BadgeFor(int index) {
                return index == 0 ? new MenuBadge(
                    Lang.T("plan.pick.pgcontrolled"), true) : base.BadgeFor(index);
            }
        }
    }
}
