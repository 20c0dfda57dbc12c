/*
 * Shows a borderless modal dialog where the user picks one of six CPU scheduling strategies for a
 * game profile, optionally turns on clear core and GPU/disk resource scheduling, and saves the
 * result through a caller-supplied callback. The constructor reads the profile, CPU topology masks
 * and any stored rule, picks a starting strategy and builds the controls. Every user action
 * changes only `mode`, `clearCoreRequested` or `resourcesRequested`, then calls RefreshChoice.
 * RefreshChoice recomputes switch states, hints, validation and the accessible text from those
 * fields, then calls LayoutChoice to measure and size the whole form. SaveChoice drafts the rule
 * again and calls the callback. A non-null string from the callback keeps the dialog open and
 * shows that string as an error.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Security.Principal;
using System.Windows.Forms;

namespace PaviseApp
{
    /// <summary>
    /// The form keeps the selection state and the save callback. It ends with DialogResult.OK only
    /// after the callback has accepted the drafted rule.
    /// </summary>
    internal sealed class RenderAffinityDialog : Form
    {
        /// <summary>
        /// Number of strategy cards the choice list is sized to show at once. ModeStrategies has
        /// six entries, so the last two are reached by scrolling inside choiceList.
        /// </summary>
        private const int VisibleChoices = 4;
        /// <summary>
        /// Receives the drafted rule and an optional resources flag. A null return means success.
        /// Any other string is passed to Lang.T and shown in the error label.
        /// </summary>
        private readonly Func<CriticalThreadRule, bool?, string> save;
        /// <summary>
        /// One card per ModeStrategies entry, at the same index. They are held as PillButton
        /// because selection is expressed through the base Kind property.
        /// </summary>
        private readonly PillButton[] modes;
        private readonly Label title, game, statusHint, placementHint, conflictHint, preview, resourceHint, sessionHint, error,
            choicesTitle, choicesHint, observationHint;
        /// <summary>
        /// Optional evidence from an earlier session. When present, it supplies a per-strategy hint
        /// line.
        /// </summary>
        private readonly SchedulingBottleneckEvidence observation;
        private readonly StrategyDetails details;
        /// <summary>
        /// `apply` carries no DialogResult, so pressing it never closes the form by itself. Only
        /// SaveChoice closes it, after a successful save.
        /// </summary>
        private readonly LibraryDialogButton apply, cancel, close;
        private readonly DBPanel body, choiceList;
        private readonly FamilySuppressionSwitch clearCore, resources;
        /// <summary>
        /// CPU masks read once in the constructor and passed to the clear-core capacity check on
        /// every Draft call.
        /// </summary>
        private readonly ulong all, allowed, reserved;
        private readonly ulong[] physical;
        /// <summary>
        /// `trusted` is also fixed at construction. `initialResources` records the resource setting
        /// at open so SaveChoice can tell whether the user changed it.
        /// </summary>
        private readonly bool trusted, initialResources;
        /// <summary>
        /// When set, this error replaces the capacity check for any draft that uses clear core.
        /// </summary>
        private readonly string scopeError;
        /// <summary>
        /// Gates both enabling the resources switch and passing a resources value to the save
        /// callback.
        /// </summary>
        private bool resourcesSaveSupported = true;
        /// <summary>
        /// What the user asked for, kept apart from resources.Checked. GamePriority forces the
        /// switch on, and moving to another strategy shows this request again.
        /// </summary>
        private bool resourcesRequested;
        /// <summary>
        /// Index into both ModeStrategies and modes. SelectMode clamps it to the valid range.
        /// </summary>
        private int mode;
        /// <summary>
        /// The mode used by the last LayoutChoice. The initial -1 makes the first layout count as a
        /// selection change, which resets the body scroll and recentres the form.
        /// </summary>
        private int layoutMode = -1;
        /// <summary>
        /// Re-entrancy guard. A LayoutChoice call that arrives while a layout is already running
        /// returns at once.
        /// </summary>
        private bool arranging;
        /// <summary>
        /// User's clear-core request. RefreshChoice keeps it while the current strategy disables
        /// the switch and restores it when clear core becomes available again.
        /// </summary>
        private bool clearCoreRequested;
        /// <summary>
        /// Vertical position of the footer divider. LayoutChoice sets it and OnPaint draws the line
        /// there.
        /// </summary>
        private int footerTop;

        /// <summary>
        /// The order here fixes the card order, the tab order and the Home/End targets.
        /// StrategyDetails also walks this array to find the tallest content.
        /// </summary>
        private static readonly SchedulingStrategy[] ModeStrategies = new[]
        {
            SchedulingStrategy.GamePriority, SchedulingStrategy.RenderBoost, SchedulingStrategy.RenderCore,
            SchedulingStrategy.Orchestration, SchedulingStrategy.DependencyBoost,
            SchedulingStrategy.RenderCoreTimeCritical
        };

        /// <summary>
        /// Drives the Recommended badge on the card and the prefix of the card's accessible
        /// description.
        /// </summary>
        internal static bool IsRecommended(SchedulingStrategy strategy)
        {
            return strategy == SchedulingStrategy.GamePriority;
        }

        /// <summary>
        /// A radio-style card for one strategy. It keeps no selection state of its own:
        /// RefreshChoice sets Kind to Primary on the selected card and Secondary on all others.
        /// </summary>
        private sealed class StrategyChoice : PillButton
        {
            internal readonly SchedulingStrategy Strategy;
            /// <summary>
            /// Set by the dialog. It receives the arrow, Home and End keys that OnKeyDown
            /// intercepts.
            /// </summary>
            internal Action<Keys> Navigate;

            internal StrategyChoice(string caption, SchedulingStrategy strategy)
                : base(caption)
            {
                Strategy = strategy;
                Font = Theme.UI(10.5F, true);
                AccessibleRole = AccessibleRole.RadioButton;
                // Screen readers hear the recommended marker, if any, then the short summary, then
                // the longer hint from ThreadLayoutDescriptions.
                AccessibleDescription = (IsRecommended(strategy) ? RecommendedText + T("。", ". ") : "") +
                    ChoiceSummary(strategy) + " " + ThreadLayoutDescriptions.StrategyHint(strategy);
            }

            internal static string RecommendedText { get { return T("推荐", "Recommended"); } }

            /// <summary>
            /// Places the badge right after the caption's single-line width. It returns
            /// Rectangle.Empty for strategies that are not recommended, and OnPaint then draws no
            /// badge.
            /// </summary>
            internal Rectangle RecommendedBounds
            {
                get
                {
                    if (!IsRecommended(Strategy))
                    {
                        return Rectangle.Empty;
                    }
                    const TextFormatFlags format = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;
                    Rectangle caption = CaptionBounds;
                    int captionWidth = TextRenderer.MeasureText(Text, Font, new Size(int.MaxValue, int.MaxValue), format).Width;
                    Size marker = TextRenderer.MeasureText(RecommendedText, Theme.UI(8F, true),
                        new Size(int.MaxValue, int.MaxValue), format);
                    // The badge is the measured marker text plus horizontal padding. Its height is
                    // at least S(18), so short text still gets a readable pill.
                    int width = marker.Width + Theme.S(12);
                    int height = Math.Max(marker.Height + Theme.S(4), Theme.S(18));
                    int left = caption.Left + captionWidth + Theme.S(8);
                    int captionHeight = TextRenderer.MeasureText(Text, Font,
                        new Size(int.MaxValue, int.MaxValue), format).Height;
                    // If the badge would run past the caption's right edge, for example when a
                    // long caption wraps, no badge is shown at all rather than a clipped one.
                    if (left + width > caption.Right)
                    {
                        return Rectangle.Empty;
                    }
                    // Centres the badge against one caption line. Math.Max keeps it from rising
                    // above the caption top when the badge is taller than the text.
                    return new Rectangle(left, caption.Top + Math.Max(0, (captionHeight - height) / 2), width, height);
                }
            }
            /// <summary>
            /// A 32-unit square at the left edge, vertically centred. TextLeft and the divider line
            /// in OnPaint are placed from its right edge.
            /// </summary>
            internal Rectangle IconBounds { get { return new Rectangle(Theme.S(16), (Height - Theme.S(32)) / 2, Theme.S(32), Theme.S(32)); } }
            /// <summary>
            /// An 18-unit circle near the right edge. TextWidth stops short of it so wrapped text
            /// never runs under the radio mark.
            /// </summary>
            internal Rectangle RadioBounds { get { return new Rectangle(Width - Theme.S(34), (Height - Theme.S(18)) / 2, Theme.S(18), Theme.S(18)); } }
            private int TextLeft { get { return IconBounds.Right + Theme.S(22); } }
            /// <summary>
            /// The floor of 1 keeps the text measurement from receiving a zero or negative width on
            /// very narrow cards.
            /// </summary>
            private int TextWidth { get { return Math.Max(1, RadioBounds.Left - Theme.S(14) - TextLeft); } }
            /// <summary>
            /// The caption and the summary are centred together as one block with an S(4) gap
            /// between them. The caption takes the top part of that block.
            /// </summary>
            internal Rectangle CaptionBounds
            {
                get
                {
                    int caption = TextHeight(Text, Font, TextWidth);
                    int summary = TextHeight(ChoiceSummary(Strategy), Theme.UI(8.5F, false), TextWidth);
                    return new Rectangle(TextLeft, (Height - caption - summary - Theme.S(4)) / 2, TextWidth, caption);
                }
            }
            /// <summary>
            /// Starts just under CaptionBounds and uses the same width, so the two texts wrap
            /// alike.
            /// </summary>
            internal Rectangle SummaryBounds
            {
                get
                {
                    return new Rectangle(TextLeft, CaptionBounds.Bottom + Theme.S(4), TextWidth,
                        TextHeight(ChoiceSummary(Strategy), Theme.UI(8.5F, false), TextWidth));
                }
            }

            /// <summary>
            /// Estimates the card height for a given width by subtracting a fixed S(118) for the
            /// icon, radio and gaps, instead of using the live TextWidth. The result never falls
            /// below S(68). LayoutBody uses the tallest result for every card so all rows match.
            /// </summary>
            internal int MinimumHeight(int width)
            {
                int usable = Math.Max(1, width - Theme.S(118));
                return Math.Max(Theme.S(68), TextHeight(Text, Font, usable)
                    + TextHeight(ChoiceSummary(Strategy), Theme.UI(8.5F, false), usable) + Theme.S(28));
            }

            /// <summary>
            /// The StateChange event makes screen readers re-read the Selected and Checked states
            /// from ChoiceAccessibility. It is raised only once a window handle exists.
            /// </summary>
            internal void RefreshSelection()
            {
                if (IsHandleCreated)
                {
                    AccessibilityNotifyClients(AccessibleEvents.StateChange, -1);
                }
                Invalidate();
            }

            protected override AccessibleObject CreateAccessibilityInstance()
            {
                return new ChoiceAccessibility(this);
            }
            /// <summary>
            /// Marks Up, Down, Home and End as input keys, so they reach OnKeyDown instead of being
            /// used for the form's own focus movement.
            /// </summary>
            protected override bool IsInputKey(Keys keyData)
            {
                switch (keyData & Keys.KeyCode)
                {
                    case Keys.Up:
                    case Keys.Down:
                    case Keys.Home:
                    case Keys.End:
                        return true;
                }
                return base.IsInputKey(keyData);
            }
            protected override void OnKeyDown(KeyEventArgs e)
            {
                // Only unmodified keys are taken over. Shift+Up and similar keys go to the base
                // handling.
                if (e.Modifiers == Keys.None && Navigate != null && (e.KeyCode == Keys.Up || e.KeyCode == Keys.Down || e.KeyCode == Keys.Home || e.KeyCode == Keys.End))
                {
                    // Marking the key handled and suppressed keeps the base PillButton and the
                    // form from also acting on the same key press.
                    e.Handled = e.SuppressKeyPress = true;
                    Navigate(e.KeyCode);
                    return;
                }
                base.OnKeyDown(e);
            }

            /// <summary>
            /// Paints in layers: background, card frame, accent bar, icon, divider, caption, badge,
            /// summary, radio, busy overlay, then the focus cue last so it sits on top.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                Graphics graphics = e.Graphics;
                FillBg(graphics);
                // Below 2 pixels the frame rectangle would have zero or negative size, so only the
                // background is painted.
                if (Width < 2 || Height < 2)
                {
                    return;
                }
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                bool selected = Kind == BtnKind.Primary;
                // The selected card tints toward the accent colour, with a stronger tint in dark
                // mode. Other cards blend toward the hover colour by the base hover.Value.
                Color fill = selected ? Col.Lerp(Theme.Card, Theme.Accent, Theme.LightMode ? 0.06F : 0.11F)
                    : Col.Lerp(Theme.Card, Theme.CardHover, hover.Value);
                Color border = selected ? Theme.Accent : Col.Lerp(Theme.Card, Theme.Stroke, 0.75F);
                Rectangle rect = new Rectangle(0, 0, Width - 1, Height - 1);
                DsPaint.TechFrame(graphics, rect, Theme.S(7), fill, border);
                if (selected)
                {
                    using (Pen accent = new Pen(Theme.Accent, Math.Max(1F, Theme.S(3))))
                    {
                        // A thick accent bar down the left edge, inset S(10) from top and bottom,
                        // marks the selected card.
                        graphics.DrawLine(accent, Theme.S(2), Theme.S(10), Theme.S(2), Height - Theme.S(10));
                    }
                }
                Rectangle icon = IconBounds;
                DrawStrategyIcon(graphics, icon, Strategy, selected ? Theme.Accent : Theme.Fg);
                using (Pen divider = new Pen(Col.Lerp(fill, Theme.Stroke, 0.8F)))
                {
                    graphics.DrawLine(divider, icon.Right + Theme.S(10), Height / 2 - Theme.S(20),
                        icon.Right + Theme.S(10), Height / 2 + Theme.S(20));
                }
                TextRenderer.DrawText(graphics, Text, Font, CaptionBounds, Theme.Fg,
                    TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                Rectangle marker = RecommendedBounds;
                if (!marker.IsEmpty)
                {
                    DsPaint.TechFrame(graphics, marker, Theme.S(3), Col.Lerp(fill, Theme.Accent,
                        Theme.LightMode ? 0.1F : 0.18F), Theme.Accent);
                    TextRenderer.DrawText(graphics, RecommendedText, Theme.UI(8F, true), marker, Theme.Accent,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine |
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
                TextRenderer.DrawText(graphics, ChoiceSummary(Strategy), Theme.UI(8.5F, false), SummaryBounds,
                    Theme.Dim, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding);
                Rectangle radio = RadioBounds;
                using (SolidBrush interior = new SolidBrush(selected ? Theme.Accent : Theme.Card))
                {
                    graphics.FillEllipse(interior, radio);
                }
                using (Pen radioBorder = new Pen(selected ? Theme.Accent : Theme.StrokeHi, Math.Max(1F, Dpi.Scale)))
                {
                    graphics.DrawEllipse(radioBorder, radio);
                }
                if (selected)
                {
                    using (Pen mark = new Pen(Theme.OnAccent, Math.Max(1F, Dpi.Scale * 1.5F)))
                    {
                        mark.StartCap = mark.EndCap = LineCap.Round;
                        // The check mark is three points placed inside the 18-unit radio square.
                        // Round caps keep its thin strokes from looking cut off.
                        graphics.DrawLines(mark, new[]
                        {
                            new Point(radio.Left + Theme.S(4), radio.Top + Theme.S(9)),
                            new Point(radio.Left + Theme.S(8), radio.Top + Theme.S(12)),
                            new Point(radio.Left + Theme.S(14), radio.Top + Theme.S(6))
                        });
                    }
                }
                PaintBusy(graphics, rect, null);
                if (WantsFocusCue)
                {
                    // The focus cue is drawn 5 units inside the client rectangle, so it stays
                    // within the card frame.
                    DsFocus.Draw(graphics, DsFocus.Inset(ClientRectangle, 5), Theme.Accent, fill);
                }
            }

            /// <summary>
            /// Exposes radio-button semantics. Cards are always Selectable and report Selected and
            /// Checked when their Kind is Primary. The default action clicks the card, which goes
            /// through the click handler to SelectMode.
            /// </summary>
            private sealed class ChoiceAccessibility : ControlAccessibleObject
            {
                private readonly StrategyChoice owner;
                internal ChoiceAccessibility(StrategyChoice choice) : base(choice) { owner = choice; }
                public override AccessibleStates State
                {
                    get { return base.State | AccessibleStates.Selectable | (owner.Kind == BtnKind.Primary ? AccessibleStates.Selected | AccessibleStates.Checked : AccessibleStates.None); }
                }
                public override string DefaultAction { get { return T("选择", "Select"); } }
                public override void DoDefaultAction() { owner.PerformClick(); }
            }
        }

        /// <summary>
        /// Side panel showing the heading, the dialog's hint label and three fact rows (use case,
        /// changes, limits) for the current strategy. SetChoice fills the texts, and ArrangeContent
        /// positions them.
        /// </summary>
        private sealed class StrategyDetails : DBPanel
        {
            private readonly Label eyebrow, heading, summary;
            /// <summary>
            /// The arrays have three slots to match the three title/description pairs that every
            /// Facts branch returns.
            /// </summary>
            private readonly Label[] factTitles = new Label[3];
            private readonly Label[] factDescriptions = new Label[3];
            private readonly Rectangle[] icons = new Rectangle[3];
            private readonly Rectangle[] factRows = new Rectangle[3];
            /// <summary>
            /// Vertical position of the divider below the summary. ArrangeContent sets it and
            /// OnPaint draws it.
            /// </summary>
            private int dividerTop;

            /// <summary>
            /// The summary label belongs to the dialog, which writes its text through
            /// placementHint. This panel only hosts it and lays it out.
            /// </summary>
            internal StrategyDetails(Label strategySummary)
            {
                BackColor = Theme.Bg;
                TabStop = false;
                AccessibleRole = AccessibleRole.Grouping;
                eyebrow = LabelOf(T("方案说明", "Strategy details"), Theme.UI(9F), Theme.Dim);
                eyebrow.Name = "RenderAffinitySelectedLabel";
                heading = LabelOf("", Theme.UI(13F, true), Theme.Fg);
                heading.Name = "RenderAffinitySelectedTitle";
                summary = strategySummary;
                Controls.AddRange(new Control[] { eyebrow, heading, summary });
                for (int i = 0; i < 3; i++)
                {
                    factTitles[i] = LabelOf("", Theme.UI(9.5F, true), Theme.Fg);
                    factTitles[i].Name = "RenderAffinityFactTitle" + i;
                    factDescriptions[i] = LabelOf("", Theme.UI(8.5F), Theme.Dim);
                    factDescriptions[i].Name = "RenderAffinityFactDescription" + i;
                    Controls.Add(factTitles[i]);
                    Controls.Add(factDescriptions[i]);
                }
            }

            /// <summary>
            /// Returns six strings that alternate title and description; callers read pair i at
            /// indexes i*2 and i*2+1. Orchestration and any other unlisted strategy use the final
            /// branch.
            /// </summary>
            private static string[] Facts(SchedulingStrategy choice)
            {
                if (choice == SchedulingStrategy.GamePriority)
                {
                    return new[]
                    {
                        T("适用情况", "Use case"), T("游戏与其他程序争用 CPU", "The game competes with other apps for CPU"),
                        T("调整内容", "Changes"), T("游戏进程设为高，渲染线程提到最高，不固定核心", "Game process at High; render thread at highest; no core pinning"),
                        T("使用限制", "Limits"), T("CPU 满载时其他程序可能变慢", "Other apps may slow when the CPU is saturated")
                    };
                }
                if (choice == SchedulingStrategy.RenderBoost)
                {
                    return new[]
                    {
                        T("适用情况", "Use case"), T("渲染线程等待 CPU", "Rendering waits for CPU time"),
                        T("调整内容", "Changes"), T("提高渲染线程优先级", "Raises render-thread priority"),
                        T("使用限制", "Limits"), T("GPU 满载时效果有限", "Limited when GPU-bound")
                    };
                }
                if (choice == SchedulingStrategy.RenderCore)
                {
                    return new[]
                    {
                        T("适用情况", "Use case"), T("渲染频繁换核", "Rendering migrates frequently"),
                        T("调整内容", "Changes"), T("固定渲染核心", "Fixes the render core"),
                        T("使用限制", "Limits"), T("固定核心不等于独占", "Fixed placement is not exclusive")
                    };
                }
                if (choice == SchedulingStrategy.DependencyBoost)
                {
                    return new[]
                    {
                        T("适用情况", "Use case"), T("渲染等待关联任务", "Rendering waits for dependencies"),
                        T("调整内容", "Changes"), T("提高已识别关联任务优先级", "Prioritizes identified dependencies"),
                        T("使用限制", "Limits"), T("不使用清核", "Clear core is unavailable")
                    };
                }
                if (choice == SchedulingStrategy.RenderCoreTimeCritical)
                {
                    return new[]
                    {
                        T("适用情况", "Use case"), T("固定核心后仍有调度等待", "Scheduling waits remain on a fixed core"),
                        T("调整内容", "Changes"), T("进一步提高渲染优先级", "Raises render priority further"),
                        T("使用限制", "Limits"), T("运行条件核验通过才生效", "Requires verified operating conditions")
                    };
                }
                return new[]
                {
                    T("适用情况", "Use case"), T("关键任务集中在同一核心", "Critical tasks crowd one core"),
                    T("调整内容", "Changes"), T("为关键任务分配不同核心", "Assigns separate cores to critical tasks"),
                    T("使用限制", "Limits"), T("只调整已识别的任务", "Identified tasks only")
                };
            }

            /// <summary>
            /// Updates only the texts and accessible strings. Positions change on the next
            /// ArrangeContent, which runs on resize, on paint and from LayoutBody.
            /// </summary>
            internal void SetChoice(SchedulingStrategy choice)
            {
                heading.Text = StrategyCaption(choice);
                string[] facts = Facts(choice);
                for (int i = 0; i < 3; i++)
                {
                    factTitles[i].Text = facts[i * 2];
                    factDescriptions[i].Text = facts[i * 2 + 1];
                }
                AccessibleName = heading.Text;
                // The facts are joined with " · " after the compact hint, so a screen reader hears
                // all three pairs in one description.
                AccessibleDescription = CompactStrategyHint(choice) + " " + string.Join(" · ", facts);
                Invalidate();
            }

            /// <summary>
            /// Predicts the panel height for one strategy at a given width, following
            /// ArrangeContent's steps. The two S(18) side pads come out of the width, then the
            /// S(42) icon column comes out of the fact text width. Each row is at least S(42) tall
            /// plus S(14) spacing.
            /// </summary>
            private static int ContentHeight(int width, SchedulingStrategy choice)
            {
                int outer = Math.Max(1, width - Theme.S(36));
                int fact = Math.Max(1, outer - Theme.S(42));
                int height = Theme.S(18) + Theme.S(20) + Theme.S(8) +
                    TextHeight(StrategyCaption(choice), Theme.UI(13F, true), outer) + Theme.S(10) +
                    TextHeight(CompactStrategyHint(choice), Theme.UI(9F), outer) + Theme.S(20);
                string[] facts = Facts(choice);
                for (int i = 0; i < 3; i++)
                {
                    height += Math.Max(Theme.S(42), TextHeight(facts[i * 2], Theme.UI(9.5F, true), fact) +
                        Theme.S(4) + TextHeight(facts[i * 2 + 1], Theme.UI(8.5F), fact)) + Theme.S(14);
                }
                return height + Theme.S(8);
            }
            /// <summary>
            /// Takes the largest ContentHeight over all six strategies, so the panel's height stays
            /// fixed when the selection changes.
            /// </summary>
            internal int MinimumHeight(int width)
            {
                int height = 0;
                foreach (SchedulingStrategy choice in ModeStrategies)
                {
                    height = Math.Max(height, ContentHeight(width, choice));
                }
                return height;
            }

            /// <summary>
            /// Stacks the eyebrow, heading and summary, then the fact rows. Any height left below
            /// the rows is shared among the three rows.
            /// </summary>
            internal void ArrangeContent()
            {
                int pad = Theme.S(18);
                int usable = Math.Max(1, Width - pad * 2);
                eyebrow.SetBounds(pad, pad, usable, Theme.S(20));
                heading.SetBounds(pad, eyebrow.Bottom + Theme.S(8), usable, TextHeight(heading.Text, heading.Font, usable));
                summary.SetBounds(pad, heading.Bottom + Theme.S(10), usable, TextHeight(summary.Text, summary.Font, usable));
                dividerTop = summary.Bottom + Theme.S(10);
                int y = dividerTop;
                int textLeft = pad + Theme.S(42);
                int fact = Math.Max(1, usable - Theme.S(42));
                int[] titles = new int[3], descriptions = new int[3], rows = new int[3];
                int total = 0;
                for (int i = 0; i < 3; i++)
                {
                    titles[i] = TextHeight(factTitles[i].Text, factTitles[i].Font, fact);
                    descriptions[i] = TextHeight(factDescriptions[i].Text, factDescriptions[i].Font, fact);
                    rows[i] = Math.Max(Theme.S(42), titles[i] + Theme.S(4) + descriptions[i]) + Theme.S(14);
                    total += rows[i];
                }
                // Reserves the S(18) bottom pad. When the text already fills the panel, extra is 0
                // and rows keep their measured heights.
                int extra = Math.Max(0, Height - pad - y - total);
                for (int i = 0; i < 3; i++)
                {
                    int titleHeight = titles[i], descriptionHeight = descriptions[i];
                    // Splits the extra height evenly and hands the remainder to the first rows.
                    // With extra 7, the rows get 3, 2 and 2 more (7/3 is 2, and the remainder of 1
                    // goes to row 0).
                    int rowHeight = rows[i] + extra / 3 + (i < extra % 3 ? 1 : 0);
                    factRows[i] = new Rectangle(pad, y, usable, rowHeight);
                    // The title and description are centred together within the row, and the icon
                    // at 391 is centred the same way.
                    int textY = y + (rowHeight - titleHeight - Theme.S(4) - descriptionHeight) / 2;
                    factTitles[i].SetBounds(textLeft, textY, fact, titleHeight);
                    factDescriptions[i].SetBounds(textLeft, factTitles[i].Bottom + Theme.S(4), fact, descriptionHeight);
                    icons[i] = new Rectangle(pad, y + (rowHeight - Theme.S(28)) / 2, Theme.S(28), Theme.S(28));
                    y += rowHeight;
                }
            }

            protected override void OnSizeChanged(EventArgs e)
            {
                base.OnSizeChanged(e);
                // ArrangeContent needs the labels. This skips any size change that happens before
                // the constructor has created them.
                if (eyebrow != null)
                {
                    ArrangeContent();
                }
            }

            protected override void OnPaintBackground(PaintEventArgs e)
            {
                e.Graphics.Clear(Theme.Bg);
                if (Width < 2 || Height < 2)
                {
                    return;
                }
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                DsPaint.TechFrame(e.Graphics, new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(8),
                    Col.Lerp(Theme.Bg, Theme.Card, 0.22F), Col.Lerp(Theme.Bg, Theme.Stroke, 0.8F));
            }
            /// <summary>
            /// Calling ArrangeContent on each paint keeps the label positions in step with texts
            /// changed by SetChoice. The painting then draws the summary divider and a line above
            /// each row after the first.
            /// </summary>
            protected override void OnPaint(PaintEventArgs e)
            {
                base.OnPaint(e);
                ArrangeContent();
                using (Pen divider = new Pen(Col.Lerp(Theme.Bg, Theme.Stroke, 0.8F)))
                {
                    e.Graphics.DrawLine(divider, Theme.S(18), dividerTop, Width - Theme.S(18), dividerTop);
                    for (int row = 0; row < 3; row++)
                    {
                        if (row > 0)
                        {
                            e.Graphics.DrawLine(divider,
                                factRows[row].Left,
                                factRows[row].Top,
                                factRows[row].Right,
                                factRows[row].Top);
                        }
                        // The row icons do not depend on the selected strategy. The first row
                        // always shows the GamePriority icon, the second the DependencyBoost icon
                        // and the third the Orchestration icon.
                        DrawStrategyIcon(e.Graphics, icons[row],
                            row == 0 ? SchedulingStrategy.GamePriority :
                            row == 1 ? SchedulingStrategy.DependencyBoost :
                            SchedulingStrategy.Orchestration, Theme.Fg);
                    }
                }
            }
        }

        /// <summary>
        /// The profile and the save callback are required. `conflict` is a key passed to Lang.T,
        /// `status` is shown as is, and `lastObservation` feeds the per-strategy hint.
        /// </summary>
        internal RenderAffinityDialog(GameProfile profile, CriticalThreadRule initial,
            Func<CriticalThreadRule, bool?, string> saveRule, string conflict = null, string status = null, SchedulingBottleneckEvidence lastObservation = null)
        {
            if (profile == null || saveRule == null) throw new ArgumentNullException();
            save = saveRule;
            observation = lastObservation;
            Name = "RenderAffinityDialog";
            Text = Lang.T("lib.threads.title");
            AccessibleName = Text;
            // Autoscaling is off because LayoutChoice computes every size and position itself.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = MaximizeBox = false;
            DoubleBuffered = true;
            BackColor = Theme.Bg;
            ForeColor = Theme.Fg;
            Font = Theme.UI(9F);
            all = CpuTopology.AllMask;
            physical = CpuTopology.PhysicalCoreMasks();
            // Cores allocated through AutoCores, minus the mask active in CoreIsolationClient, are
            // passed to WholeCores with the physical core masks. The result is fixed for the
            // dialog's lifetime.
            reserved = AutoCores.WholeCores(AutoCores.LiveAllocated() & ~CoreIsolationClient.ActiveMask, physical);
            // Requires a 64-bit process, a single processor group, agreeing topology sources, and
            // an AllMask that was not reconciled.
            trusted = System.IntPtr.Size == 8 && !CpuTopology.MultiGroup && CpuTopology.TopologySourcesAgree && !CpuTopology.AllMaskReconciled;
            CriticalThreadAllowedRange scope = CriticalThreadAllowedRange.For(profile);
            allowed = scope.Mask; scopeError = scope.Error;
            // Both the stored string and the passed-in rule are checked, so a notice appears if
            // either one is in an old form.
            string raw = CriticalThreadRule.Raw(profile);
            CriticalThreadRule saved = CriticalThreadRule.Parse(raw);
            // True when either rule is not unified. This adds a note that saving rewrites the rule
            // with the selected strategy.
            bool saveConversion = (initial != null && !initial.IsUnified) || (saved != null && !saved.IsUnified);
            bool legacyManual = CriticalThreadRule.IsLegacyManual(raw);
            bool retired = IsRetiredComparison(raw) || (initial != null && IsRetiredComparison(initial.Encode()));
            bool retiredStrategy = (saved != null && saved.IsRetiredStrategy) || (initial != null && initial.IsRetiredStrategy);
            // Re-encoding and parsing with ParseForRuntime makes the dialog start from the same
            // reading the runtime would use.
            if (initial != null) initial = CriticalThreadRule.ParseForRuntime(initial.Encode());
            // Index of the default strategy. Math.Max turns a not-found result of -1 into 0.
            int recommendedMode = Math.Max(0, Array.IndexOf(ModeStrategies, CriticalThreadRule.UnifiedDefault().Strategy));
            // Retired rules, removed strategies, no rule or an off rule all start on the
            // recommended strategy. An unknown strategy maps to index 0.
            mode = retired || retiredStrategy || initial == null || initial.IsOff ? recommendedMode
                : Math.Max(0, Array.IndexOf(ModeStrategies, initial.Strategy));
            title = LabelOf(Text, Theme.UI(17F, true), Theme.Fg);
            title.Name = "RenderAffinityTitle";
            game = LabelOf(profile.Name, Theme.UI(9F, true), Theme.Dim);
            game.Name = "RenderAffinityGame";
            game.TextAlign = ContentAlignment.MiddleCenter;
            game.AutoEllipsis = true;
            statusHint = LabelOf(status ?? "", Theme.UI(9F), Theme.Warning);
            statusHint.Name = "RenderAffinityStatus";
            close = new LibraryDialogButton("×", false)
            {
                Name = "RenderAffinityClose",
                TabIndex = 10,
                AccessibleName = T("关闭窗口，不保存", "Close without saving"),
                DialogResult = DialogResult.Cancel
            };
            // Sets Cancel explicitly and closes, so the × button ends the dialog the same way as
            // Cancel.
            close.Click += (sender, e) => { DialogResult = DialogResult.Cancel; Close(); };
            body = new DBPanel
            {
                Name = "RenderAffinityBody",
                BackColor = Theme.Bg,
                AutoScroll = true,
                TabIndex = 0
            };
            Native.Dark(body);
            choicesTitle = LabelOf(T("调度方案", "Scheduling strategy"), Theme.UI(11F, true), Theme.Fg);
            choicesTitle.Name = "RenderAffinityChoicesTitle";
            choicesHint = LabelOf(T("选择一项", "Choose one"), Theme.UI(8.5F), Theme.Dim);
            choicesHint.Name = "RenderAffinityChoicesHint";
            choicesHint.TextAlign = ContentAlignment.MiddleRight;
            choiceList = new DBPanel
            {
                Name = "RenderAffinityChoices", BackColor = Theme.Bg, AutoScroll = true, TabIndex = 0,
                AccessibleRole = AccessibleRole.Grouping, AccessibleName = choicesTitle.Text
            };
            Native.Dark(choiceList);
            modes = new PillButton[ModeStrategies.Length];
            for (int i = 0; i < modes.Length; i++)
            {
                // The per-iteration copy gives each lambda its own index. Capturing the loop
                // variable would make every card see the final value.
                int selectedMode = i;
                modes[i] = new StrategyChoice(StrategyCaption(ModeStrategies[i]), ModeStrategies[i])
                {
                    Name = "RenderAffinityMode" + i, TabIndex = i
                };
                // A mouse click already focuses the card, so focus is not moved again.
                modes[i].Click += (sender, e) => SelectMode(selectedMode, false);
                ((StrategyChoice)modes[i]).Navigate = key => SelectMode(key == Keys.Home ? 0 :
                    (key == Keys.End ? modes.Length - 1 : selectedMode + (key == Keys.Up ? -1 : 1)), true);
                choiceList.Controls.Add(modes[i]);
            }
            placementHint = LabelOf("", Theme.UI(9F), Theme.Dim);
            placementHint.Name = "RenderAffinityStrategyHint";
            // The same label serves as the details panel's summary and as a source for the
            // dialog's accessible description.
            details = new StrategyDetails(placementHint);
            details.Name = "RenderAffinityDetails";
            // Each notice below is appended on its own line. A newline is added only when text
            // already exists, so the label never starts with a blank line.
            conflictHint = LabelOf(string.IsNullOrEmpty(conflict) ? "" : Lang.T(conflict), Theme.UI(9F), Theme.Warning);
            if (saveConversion) conflictHint.Text += (conflictHint.Text.Length == 0 ? "" : "\n") + T("保存后使用所选策略。", "Save to use the selected strategy.");
            if (legacyManual) conflictHint.Text += (conflictHint.Text.Length == 0 ? "" : "\n") + T("原手动规则改为自动选核，清核选择保留。", "The old manual rule now picks its core automatically; clear core is kept.");
            if (retired) conflictHint.Text += (conflictHint.Text.Length == 0 ? "" : "\n") + T("旧对照已停用，保存策略后用外层开关开启。", "Old comparison is off. Save a strategy, then enable the outer switch.");
            if (retiredStrategy) conflictHint.Text += (conflictHint.Text.Length == 0 ? "" : "\n") + T("温和提优已下架，本游戏的调度暂按关闭处理；选择方案并保存后用外层开关开启。", "Gentle boost was removed, so scheduling is off for this game. Choose and save a strategy, then enable the outer switch.");
            observationHint = LabelOf("", Theme.UI(9F), Theme.Dim);
            observationHint.Name = "RenderAffinityObservation";
            // Only an existing rule with clear core on starts the request as true.
            clearCoreRequested = initial != null && initial.ClearCore;
            clearCore = new FamilySuppressionSwitch
            {
                Name = "RenderAffinityClearCore", Surface = Theme.Bg, TabIndex = ModeStrategies.Length, IconKey = "core", Text = T("清核", "Clear core"),
                Summary = T("其他游戏线程避开关键核心", "Make room for critical threads"), Checked = clearCoreRequested,
                AccessibleName = T("清核", "Clear core")
            };
            // The request is set to the opposite of the switch's current Checked value, and
            // RefreshChoice then writes Checked back from it. The request field, not the switch,
            // holds the state.
            clearCore.Click += (sender, e) =>
            {
                if (clearCore.Enabled)
                {
                    clearCoreRequested = !clearCore.Checked;
                    RefreshChoice();
                }
            };
            preview = LabelOf("", Theme.UI(9F), Theme.Dim);
            preview.Name = "RenderAffinityPreview";
            // The current resource setting read from the profile's policy. It serves as both the
            // starting request and the baseline for detecting a change at save time.
            initialResources = PolicyResolver.For(profile).BoostGame;
            resourcesRequested = initialResources;
            resources = new FamilySuppressionSwitch
            {
                Name = "RenderAffinityResources", Surface = Theme.Bg, TabIndex = ModeStrategies.Length + 1,
                Text = Lang.T("gm.scheduling.resources.title"), Checked = initialResources,
                Summary = T("GPU 与磁盘调度", "GPU and disk scheduling"),
                AccessibleName = Lang.T("gm.scheduling.resources.title"),
                AccessibleDescription = Lang.T("gm.scheduling.resources.detail")
            };
            // Same pattern as clear core: the request is flipped and RefreshChoice derives the
            // switch's displayed state from it.
            resources.Click += (sender, e) =>
            {
                if (resources.Enabled)
                {
                    resourcesRequested = !resources.Checked;
                    RefreshChoice();
                }
            };
            resourceHint = LabelOf(T("需开启渲染线程调度，下局生效。", "Requires render thread scheduling; applies next session."), Theme.UI(9F), Theme.Dim);
            resourceHint.Name = "RenderAffinityResourceHint";
            sessionHint = LabelOf(T("保存后下局生效", "Saved changes apply next session"), Theme.UI(9F), Theme.Dim);
            error = LabelOf("", Theme.UI(9F), Theme.Warning);
            error.Name = "RenderAffinityError";
            cancel = new LibraryDialogButton(T("取消", "Cancel"), false)
            {
                Name = "RenderAffinityCancel", DialogResult = DialogResult.Cancel, TabIndex = 8
            };
            // Save has no DialogResult, so the form closes only when SaveChoice succeeds.
            apply = new LibraryDialogButton(T("保存", "Save"), true) { Name = "RenderAffinitySave", TabIndex = 9 };
            apply.Click += (sender, e) => SaveChoice();
            // The header and footer controls sit directly on the form. Everything between them
            // goes into the scrollable body.
            Controls.AddRange(new Control[] { title, game, statusHint, close, body, sessionHint, error, cancel, apply });
            body.Controls.AddRange(new Control[] {
                choicesTitle, choicesHint, choiceList, details, conflictHint, observationHint, clearCore, preview,
                resources, resourceHint
            });
            // Enter runs SaveChoice through apply, and Escape triggers cancel, which closes with
            // Cancel.
            AcceptButton = apply;
            CancelButton = cancel;
            // Sets the initial card states, hints and validation, and runs the first layout before
            // the form is shown.
            RefreshChoice();
        }

        /// <summary>
        /// Exact matches against three stored rule strings. Any other text, including null, is not
        /// treated as retired.
        /// </summary>
        private static bool IsRetiredComparison(string raw) { return raw == "7|compare|original" || raw == "7|compare|1" || raw == "7|compare|2"; }
        /// <summary>
        /// Passes each Chinese/English text pair to PerformancePolicy.Text, which returns the
        /// string to show.
        /// </summary>
        private static string T(string zh, string en) { return PerformancePolicy.Text(zh, en); }

        private static string StrategyCaption(SchedulingStrategy strategy)
        {
            return ThreadLayoutDescriptions.StrategyName(strategy);
        }

        /// <summary>
        /// One-line text painted under each card caption. Orchestration uses the default branch.
        /// </summary>
        private static string ChoiceSummary(SchedulingStrategy strategy)
        {
            switch (strategy)
            {
                case SchedulingStrategy.GamePriority:
                    return T("整个游戏优先，渲染线程提到最高，不固定核心", "Prioritize the whole game and its render thread; no core pinning");
                case SchedulingStrategy.RenderBoost:
                    return T("优先安排渲染线程", "Prioritize rendering");
                case SchedulingStrategy.RenderCore:
                    return T("固定渲染核心，减少换核", "Fix the render core to reduce migration");
                case SchedulingStrategy.RenderCoreTimeCritical:
                    return T("提高固定核心上的渲染优先级", "Raise render priority on a fixed core");
                case SchedulingStrategy.DependencyBoost:
                    return T("渲染等待关联任务完成", "Rendering waits for related tasks");
                default:
                    return T("分散关键任务，减少同核竞争", "Separate critical tasks across cores");
            }
        }
        /// <summary>
        /// Longer explanation shown in the details panel and used in its accessible description.
        /// Orchestration uses the default branch.
        /// </summary>
        private static string CompactStrategyHint(SchedulingStrategy strategy)
        {
            switch (strategy)
            {
                case SchedulingStrategy.GamePriority:
                    return T("游戏进程设为高，磁盘与显卡同时提优；渲染线程设为最高，配合线程略提，不固定核心。CPU 满载时其他程序可能变慢。", "Runs the game process at High with disk and GPU priority; the render thread at highest and its partner slightly higher, without pinning cores. Other apps may slow down when the CPU is saturated.");
                case SchedulingStrategy.RenderBoost:
                    return T("游戏进程设为高，优先安排渲染线程（提到最高）。不开清核时保留原有核心分配。", "Runs the game process at High. Prioritizes the render thread at highest priority. Keeps CPU placement with clear core off.");
                case SchedulingStrategy.RenderCore:
                    return T("游戏进程设为高，渲染线程提到最高并固定渲染核心，减少换核；清核可进一步减少游戏线程竞争。", "Runs the game process at High. Fixes the render core with the render thread at highest to reduce migration. Clear core can further reduce game-thread contention.");
                case SchedulingStrategy.RenderCoreTimeCritical:
                    return T("游戏进程保持原优先级，在固定核心上把渲染线程提到最高，须通过运行条件核验。", "Keeps the game process priority and raises the render thread to highest on a fixed core; requires verified operating conditions.");
                case SchedulingStrategy.DependencyBoost:
                    return T("游戏进程设为高，渲染与已识别的关联任务再高一级，保留原有核心分配。", "Runs the game process at High; rendering and identified dependencies one step higher, keeping existing CPU placement.");
                default:
                    return T("游戏进程设为高，已识别的关键任务分到不同核心并提一级，为其他任务保留并行空间。", "Runs the game process at High. Separates identified critical tasks across cores one step higher, leaving room for other work.");
            }
        }
        /// <summary>
        /// Draws the icon for a strategy in a 32×32 design space scaled into the bounds. Null
        /// graphics or empty bounds draw nothing.
        /// </summary>
        internal static void DrawStrategyIcon(Graphics graphics, Rectangle bounds, SchedulingStrategy strategy, Color ink)
        {
            if (graphics == null || bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            // The graphics state is saved and then restored in the finally block. This undoes the
            // clip, the transforms and the smoothing change, even if drawing throws.
            GraphicsState state = graphics.Save();
            try
            {
                graphics.SetClip(bounds, CombineMode.Intersect);
                graphics.TranslateTransform(bounds.Left, bounds.Top);
                // The scale maps design units to pixels. For example, 28×28 bounds give a factor
                // of 0.875, so the design point (16, 16) lands 14 pixels inside the bounds.
                graphics.ScaleTransform(bounds.Width / 32F, bounds.Height / 32F);
                graphics.SmoothingMode = SmoothingMode.AntiAlias;
                using (Pen outline = new Pen(ink, 1.65F))
                using (SolidBrush accent = new SolidBrush(Color.FromArgb(22, ink)))
                {
                    const LineCap capStyle = LineCap.Round;
                    outline.StartCap = outline.EndCap = capStyle;
                    outline.LineJoin = LineJoin.Round;
                    // An upward arrow beside three stacked bars placed at y 5, 13 and 21.
                    if (strategy == SchedulingStrategy.GamePriority)
                    {
                        graphics.DrawLine(outline, 8, 27, 8, 6);
                        graphics.DrawLines(outline, new[] { new PointF(3, 11), new PointF(8, 5), new PointF(13, 11) });
                        for (int y = 5; y <= 21; y += 8)
                        {
                            graphics.FillRectangle(accent, 17, y, 12, 5);
                            graphics.DrawRectangle(outline, 17, y, 12, 5);
                        }
                    }
                    else if (strategy == SchedulingStrategy.RenderBoost)
                    {
                        // A frame with a rising line and an arrowhead at its upper right, standing
                        // on a short post and base.
                        graphics.FillRectangle(accent, 3, 5, 26, 18);
                        graphics.DrawRectangle(outline, 3, 5, 26, 18);
                        graphics.DrawLines(outline, new[] { new PointF(7, 18), new PointF(12, 13), new PointF(17, 16), new PointF(24, 9) });
                        graphics.DrawLines(outline, new[] { new PointF(19, 9), new PointF(24, 9), new PointF(24, 14) });
                        graphics.DrawLine(outline, 16, 23, 16, 28);
                        graphics.DrawLine(outline, 10, 28, 22, 28);
                    }
                    else if (strategy == SchedulingStrategy.RenderCore)
                    {
                        // A square with an inner square and three pins on each side, placed at 11,
                        // 16 and 21.
                        graphics.FillRectangle(accent, 7, 7, 18, 18);
                        graphics.DrawRectangle(outline, 7, 7, 18, 18);
                        graphics.DrawRectangle(outline, 12, 12, 8, 8);
                        for (int offset = 11; offset <= 21; offset += 5)
                        {
                            graphics.DrawLine(outline, offset, 3, offset, 7);
                            graphics.DrawLine(outline, offset, 25, offset, 29);
                            graphics.DrawLine(outline, 3, offset, 7, offset);
                            graphics.DrawLine(outline, 25, offset, 29, offset);
                        }
                    }
                    else if (strategy == SchedulingStrategy.RenderCoreTimeCritical)
                    {
                        // A square with two pins on each of its top and left sides, overlapped at
                        // the lower right by a circle holding two hand lines.
                        graphics.FillRectangle(accent, 5, 5, 19, 19);
                        graphics.DrawRectangle(outline, 5, 5, 19, 19);
                        graphics.DrawLine(outline, 10, 1, 10, 5); graphics.DrawLine(outline, 18, 1, 18, 5);
                        graphics.DrawLine(outline, 1, 10, 5, 10); graphics.DrawLine(outline, 1, 18, 5, 18);
                        graphics.FillEllipse(accent, 13, 13, 16, 16);
                        graphics.DrawEllipse(outline, 13, 13, 16, 16);
                        graphics.DrawLines(outline, new[] { new PointF(21, 16), new PointF(21, 21), new PointF(25, 23) });
                    }
                    else if (strategy == SchedulingStrategy.DependencyBoost)
                    {
                        // Two filled circles joined to a point above them, with a vertical arrow
                        // rising from that point.
                        graphics.DrawLine(outline, 9, 22, 16, 12);
                        graphics.DrawLine(outline, 23, 22, 16, 12);
                        graphics.FillEllipse(accent, 3, 20, 9, 9);
                        graphics.FillEllipse(accent, 20, 20, 9, 9);
                        graphics.DrawEllipse(outline, 3, 20, 9, 9);
                        graphics.DrawEllipse(outline, 20, 20, 9, 9);
                        graphics.DrawLines(outline, new[] { new PointF(10, 10), new PointF(16, 4), new PointF(22, 10) });
                        graphics.DrawLine(outline, 16, 4, 16, 17);
                    }
                    else
                    {
                        // Orchestration and any other strategy: a large box and a small box joined
                        // by two elbow lines, with tick marks along the large box's top and left.
                        graphics.FillRectangle(accent, 4, 5, 14, 14);
                        graphics.FillRectangle(accent, 20, 20, 9, 9);
                        graphics.DrawRectangle(outline, 4, 5, 14, 14);
                        graphics.DrawRectangle(outline, 8, 9, 6, 6);
                        graphics.DrawRectangle(outline, 20, 20, 9, 9);
                        graphics.DrawLines(outline, new[] { new PointF(18, 12), new PointF(25, 12), new PointF(25, 20) });
                        graphics.DrawLines(outline, new[] { new PointF(11, 19), new PointF(11, 25), new PointF(20, 25) });
                        for (int offset = 8; offset <= 14; offset += 6)
                        {
                            graphics.DrawLine(outline, offset, 2, offset, 5);
                            graphics.DrawLine(outline, 1, offset + 1, 4, offset + 1);
                        }
                    }
                }
            }
            finally
            {
                graphics.Restore(state);
            }
        }

        /// <summary>
        /// Mnemonics are off so an '&amp;' in game names or translated text shows literally. The
        /// transparent back colour lets the panel paint show through.
        /// </summary>
        private static Label LabelOf(string text, Font font, Color ink)
        {
            return new Label { Text = text, Font = font, ForeColor = ink, BackColor = Color.Transparent, UseMnemonic = false, UseCompatibleTextRendering = false };
        }

        /// <summary>
        /// Measures wrapped height with default padding and adds S(4). It is used for the hint and
        /// error labels placed by the form layout.
        /// </summary>
        private static int Measure(Label label, int width)
        {
            return TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(1, width), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak).Height + Theme.S(4);
        }
        /// <summary>
        /// Measures wrapped height without padding and never returns less than S(18). It is used
        /// for card and details text, so an empty string still takes one line.
        /// </summary>
        private static int TextHeight(string text, Font font, int width)
        {
            return Math.Max(Theme.S(18), TextRenderer.MeasureText(text, font, new Size(Math.Max(1, width), int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height);
        }
        /// <summary>
        /// True whenever mode is non-negative.
        /// </summary>
        private bool FormalMode { get { return mode >= 0; } }
        /// <summary>
        /// Clamps mode into the array range before indexing, so a stray value never throws here.
        /// </summary>
        private SchedulingStrategy SelectedStrategy { get { return ModeStrategies[Math.Max(0, Math.Min(mode, ModeStrategies.Length - 1))]; } }
        /// <summary>
        /// Builds the unified rule for the current strategy and clear-core state. The capacity
        /// check runs only when clear core is on, and scopeError takes precedence over it. The rule
        /// is returned even when failure is set, so callers must check failure.
        /// </summary>
        private CriticalThreadRule Draft(out string failure)
        {
            failure = null;
            if (!FormalMode)
            {
                failure = T("请选择一种调度策略。", "Choose a scheduling strategy.");
                return null;
            }
            CriticalThreadRule rule = CriticalThreadRule.UnifiedStrategy(SelectedStrategy, clearCore != null && clearCore.Checked);
            if (rule.ClearCore) failure = scopeError ?? rule.ClearCoreCapacityError(all, physical, allowed, reserved, trusted);
            return rule;
        }
        /// <summary>
        /// Clamps the index, refreshes all state and optionally focuses the card. It then scrolls
        /// the inner list and the outer body so the card is visible in both.
        /// </summary>
        private void SelectMode(int index, bool moveFocus)
        {
            mode = Math.Max(0, Math.Min(modes.Length - 1, index));
            RefreshChoice();
            if (moveFocus)
            {
                modes[mode].Focus();
            }
            RevealChoice();
            body.ScrollControlIntoView(modes[mode]);
        }
        /// <summary>
        /// Card Top values are relative to the list's current scroll, so adding the scroll offset
        /// converts them to content coordinates. Example: with a scroll of 100 and a card Top of
        /// -20, the content top is 80, which is above 100, so the offset becomes 80. With a visible
        /// height of 300, a card spanning 350–420 ends past 400, so the offset becomes 120.
        /// </summary>
        private void RevealChoice()
        {
            int offset = Math.Max(0, -choiceList.AutoScrollPosition.Y);
            int top = modes[mode].Top + offset;
            int bottom = top + modes[mode].Height;
            int visibleHeight = choiceList.ClientSize.Height;
            if (top < offset) offset = top;
            else if (bottom > offset + visibleHeight) offset = bottom - visibleHeight;
            choiceList.AutoScrollPosition = new Point(0, Math.Max(0, offset));
        }
        /// <summary>
        /// Recomputes every derived state from mode and the two request fields, in order: cards,
        /// switches, validation, hints, details and accessibility. It ends with a layout pass
        /// because text heights may have changed.
        /// </summary>
        private void RefreshChoice()
        {
            for (int i = 0; i < modes.Length; i++)
            {
                modes[i].Kind = i == mode ? BtnKind.Primary : BtnKind.Secondary;
                ((StrategyChoice)modes[i]).RefreshSelection();
            }
            // Clear core cannot be used with DependencyBoost or GamePriority. For those, the
            // switch is disabled and shown unchecked.
            clearCore.Enabled = FormalMode && SelectedStrategy != SchedulingStrategy.DependencyBoost &&
                SelectedStrategy != SchedulingStrategy.GamePriority;
            // Only the displayed value is cleared. clearCoreRequested keeps the user's choice for
            // when a strategy that allows clear core is picked again.
            clearCore.Checked = clearCore.Enabled && clearCoreRequested;
            clearCore.Summary = clearCore.Enabled ? T("其他游戏线程避开关键核心", "Make room for critical threads") : T("此模式保留原范围，不使用清核", "This mode keeps CPU ranges; clear core is unavailable");
            bool gamePriority = FormalMode && SelectedStrategy == SchedulingStrategy.GamePriority;
            // GamePriority already includes resource scheduling, so the switch is forced on and
            // locked. resourcesRequested stays unchanged.
            resources.Enabled = resourcesSaveSupported && !gamePriority;
            resources.Checked = gamePriority || resourcesRequested;
            resources.Summary = gamePriority ? T("游戏优先已包含 GPU 与磁盘调度", "Included in Game priority") : T("GPU 与磁盘调度", "GPU and disk scheduling");
            resources.Invalidate();
            // Draft is run here only for validation. Save stays disabled while it reports a
            // failure.
            string failure; Draft(out failure);
            error.Text = failure == null ? "" : Lang.T(failure); apply.Enabled = failure == null;
            placementHint.Text = FormalMode ? CompactStrategyHint(SelectedStrategy) : T("请选择调度策略。", "Choose a scheduling strategy.");
            details.SetChoice(SelectedStrategy);
            // The observation hint appears only when evidence was supplied, and its text depends
            // on the selected strategy.
            observationHint.Text = observation == null || !FormalMode ? "" : observation.Hint(SelectedStrategy);
            // The preview note depends on the strategy. DependencyBoost and GamePriority describe
            // keeping the game's CPU placement. RenderCoreTimeCritical warns about verified
            // conditions. All other strategies warn about clear core.
            preview.Text = !FormalMode ? "" : SelectedStrategy == SchedulingStrategy.DependencyBoost
                ? T("兼顾已识别的关联任务，保留游戏原有核心分配。", "Support identified related tasks while keeping the game's CPU placement.")
                : SelectedStrategy == SchedulingStrategy.GamePriority
                    ? T("不固定核心、不清核，保留游戏原有核心分配；开局即识别渲染线程，不等待前台。", "No core pinning or clear core; the game's CPU placement is kept. The render thread is identified at session start without waiting for the foreground.")
                : SelectedStrategy == SchedulingStrategy.RenderCoreTimeCritical
                    ? T("清核可能影响多线程游戏；专核强化仅在运行条件核验通过后生效。", "Clear core may slow heavily threaded games. Enhanced mode requires verified operating conditions.")
                    : T("清核可能影响多线程游戏；系统任务仍可使用这些核心。", "Clear core may slow heavily threaded games; system tasks can still use these cores.");
            clearCore.AccessibleDescription = FormalMode ? ThreadLayoutDescriptions.ClearCoreHint(SelectedStrategy, clearCore.Checked) : "";
            UpdateAccessibleDescription();
            clearCore.Invalidate(); LayoutChoice();
        }
        /// <summary>
        /// Joins the visible state into one description for screen readers. SaveChoice calls it
        /// again after a save error changes the error label.
        /// </summary>
        private void UpdateAccessibleDescription()
        {
            AccessibleDescription = (FormalMode ? modes[mode].Text : T("请选择策略", "Choose a strategy")) + " " + statusHint.Text + " " + placementHint.Text + " " + conflictHint.Text +
                (observationHint.Text.Length == 0 ? "" : " " + observationHint.Text) +
                (FormalMode ? " " + clearCore.Text + (!clearCore.Enabled ? T(" 不适用", " unavailable") : clearCore.Checked ? T(" 开", " on") : T(" 关", " off")) : "") +
                " " + preview.Text + " " + resources.Text + (resources.Checked ? T(" 开", " on") : T(" 关", " off")) + " " + resourceHint.Text + " " + sessionHint.Text +
                " " + error.Text;
        }
        /// <summary>
        /// Sizes the whole form. The width comes from the screen's working area, capped at S(860).
        /// The header, body and footer are then placed, ClientSize is set, and a visible form is
        /// kept inside the working area.
        /// </summary>
        private void LayoutChoice()
        {
            if (arranging) return;
            arranging = true;
            try
            {
                // After a selection change the body scrolls back to the top. Otherwise the current
                // body scroll is kept across the layout.
                bool selectionChanged = !(layoutMode == mode);
                int savedScroll = selectionChanged ? 0 : Math.Max(0, -body.AutoScrollPosition.Y);
                layoutMode = mode;
                Rectangle wasBounds = Bounds;
                // Uses the owner's screen when there is an owner, so the dialog fits the monitor
                // it is centred on.
                Rectangle work = Screen.FromControl(Owner ?? (Control)this).WorkingArea;
                int margin = Theme.S(16), inset = Theme.S(24), gap = Theme.S(8);
                int width = Math.Min(Theme.S(860), Math.Max(1, work.Width - margin * 2));
                int usable = Math.Max(1, width - inset * 2);
                int maxHeight = Math.Max(1, work.Height - margin * 2);
                int closeWidth = Theme.S(32);
                Size titleSize = TextRenderer.MeasureText(title.Text, title.Font, Size.Empty, TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
                // The title is as wide as its text, but it is limited so the close button and a
                // gap always fit beside it.
                int titleWidth = Math.Min(titleSize.Width + Theme.S(4), Math.Max(1, usable - closeWidth - gap));
                title.SetBounds(inset, Theme.S(20), titleWidth, Math.Max(Theme.S(32), TextHeight(title.Text, title.Font, titleWidth)));
                close.SetBounds(width - inset - closeWidth, Theme.S(20), closeWidth, Theme.S(32));
                int gameLeft = title.Right + Theme.S(18), gameAvailable = close.Left - gap - gameLeft;
                // The game name sits next to the title when at least S(64) of space remains.
                // Otherwise it moves under the title and may use the full width.
                bool compactGame = gameAvailable >= Theme.S(64);
                int gameWidth = Math.Min(Theme.S(250), TextRenderer.MeasureText(game.Text, game.Font, Size.Empty, TextFormatFlags.NoPadding).Width + Theme.S(16));
                game.SetBounds(compactGame ? gameLeft : inset, compactGame ? title.Top + Theme.S(4) : title.Bottom + Theme.S(6), 
                    Math.Max(1, Math.Min(gameWidth, compactGame ? gameAvailable : usable)), Theme.S(24));
                int y = Math.Max(title.Bottom, game.Bottom) + Theme.S(20);
                statusHint.Visible = statusHint.Text.Length > 0;
                if (statusHint.Visible) { statusHint.SetBounds(inset, y, usable, Measure(statusHint, usable)); y = statusHint.Bottom + gap; }
                error.Visible = error.Text.Length > 0;
                int errorHeight = error.Visible ? Measure(error, usable) : 0;
                int rowWidth = Math.Min(Theme.S(108), Math.Max(1, (usable - gap) / 2));
                // On wide dialogs the session hint and buttons share one row. On narrow ones the
                // hint sits above the buttons with an S(12) gap.
                bool sideActions = usable >= Theme.S(600);
                int sessionWidth = Math.Max(1, usable - Theme.S(26) - (sideActions ? rowWidth * 2 + Theme.S(28) : 0));
                int sessionHeight = Measure(sessionHint, sessionWidth), actionHeight = Theme.S(38);
                int actionBlock = sideActions ? Math.Max(sessionHeight, actionHeight) : sessionHeight + Theme.S(12) + actionHeight;
                // Footer height: S(16) above the divider, S(18) below it, the error block if
                // shown, the action block and the bottom inset. The body gets whatever height
                // remains.
                int footer = Theme.S(16) + Theme.S(18) + (error.Visible ? errorHeight + gap : 0) + actionBlock + inset;
                int bodyAvailable = Math.Max(1, maxHeight - y - footer);
                body.SuspendLayout();
                try
                {
                    // Scroll positions are reset before laying out so child bounds are set from
                    // the unscrolled origin. They are restored after layout, clamped to the new
                    // content size.
                    body.AutoScrollPosition = Point.Empty;
                    body.AutoScrollMinSize = Size.Empty;
                    body.HorizontalScroll.Enabled = false; body.HorizontalScroll.Visible = false;
                    int choiceScroll = Math.Max(0, -choiceList.AutoScrollPosition.Y);
                    choiceList.AutoScrollPosition = Point.Empty;
                    choiceList.AutoScrollMinSize = Size.Empty;
                    choiceList.HorizontalScroll.Enabled = false; choiceList.HorizontalScroll.Visible = false;
                    clearCore.Visible = FormalMode; preview.Visible = preview.Text.Length > 0;
                    int contentHeight = LayoutBody(usable);
                    // If the content overflows, the body is laid out again narrower, leaving room
                    // for the vertical scroll bar so nothing sits under it.
                    if (contentHeight > bodyAvailable) contentHeight = LayoutBody(Math.Max(1, usable - SystemInformation.VerticalScrollBarWidth - Theme.S(4)));
                    body.SetBounds(inset, y, usable, Math.Min(contentHeight, bodyAvailable));
                    // The saved scroll is clamped so it never goes past the last full page of the
                    // new content.
                    body.AutoScrollMinSize = new Size(0, contentHeight); body.AutoScrollPosition = new Point(0, Math.Min(savedScroll, Math.Max(0, contentHeight - body.ClientSize.Height)));
                    choiceList.AutoScrollPosition = new Point(0, Math.Min(choiceScroll, Math.Max(0, choiceList.AutoScrollMinSize.Height - choiceList.ClientSize.Height)));
                    // Only a selection change scrolls the list to the selected card. Plain
                    // re-layouts keep the user's list scroll.
                    if (selectionChanged) RevealChoice();
                    footerTop = body.Bottom + Theme.S(16);
                    int actionY = footerTop + Theme.S(18); error.SetBounds(inset, actionY, usable, errorHeight);
                    if (error.Visible) actionY = error.Bottom + gap;
                    int buttonY = sideActions ? actionY + (actionBlock - actionHeight) / 2 : actionY + sessionHeight + Theme.S(12);
                    sessionHint.SetBounds(inset + Theme.S(26), sideActions ? actionY + (actionBlock - sessionHeight) / 2 : actionY, sessionWidth, sessionHeight);
                    apply.SetBounds(width - inset - rowWidth, buttonY, rowWidth, actionHeight); cancel.SetBounds(apply.Left - gap - rowWidth, buttonY, rowWidth, actionHeight);
                    // The client height never exceeds the working area minus the margins. Anything
                    // taller scrolls inside the body.
                    ClientSize = new Size(width, Math.Min(maxHeight, actionY + actionBlock + inset));
                }
                finally
                {
                    body.ResumeLayout();
                }
                // Moves the form only when it is visible and its previous bounds overlapped the
                // working area.
                if (Visible && wasBounds.IntersectsWith(work))
                {
                    int left = Left, top = Top;
                    // A selection change can change the height, so the form is recentred over a
                    // visible, non-minimised owner, or over the working area. Other layouts keep
                    // the current position.
                    if (selectionChanged)
                    {
                        Rectangle wasOwnerBounds = Owner != null && !Owner.IsDisposed && Owner.Visible && Owner.WindowState != FormWindowState.Minimized ? Owner.Bounds : work;
                        left = wasOwnerBounds.Left + (wasOwnerBounds.Width - Width) / 2; top = wasOwnerBounds.Top + (wasOwnerBounds.Height - Height) / 2;
                    }
                    // Clamps the form to stay inside the working area with the margin on every
                    // side.
                    Location = new Point(Math.Max(work.Left + margin, Math.Min(left, work.Right - margin - Width)), Math.Max(work.Top + margin, Math.Min(top, work.Bottom - margin - Height)));
                }
                Invalidate();
            }
            finally
            {
                arranging = false;
            }
        }
        /// <summary>
        /// Positions every body child for the given width and returns the content height. At S(730)
        /// or more, the card list takes the left 62% and the details sit to its right. Below that
        /// width, the details are stacked under the list.
        /// </summary>
        private int LayoutBody(int width)
        {
            int gap = Theme.S(8), panelGap = Theme.S(20);
            bool wideDetails = width >= Theme.S(730);
            int choiceWidth = wideDetails
                ? (int)Math.Round((width - panelGap) * 0.62) : width;
            int detailsWidth = wideDetails ? width - choiceWidth - panelGap : width;
            int visibleCount = Math.Min(VisibleChoices, modes.Length);
            // With six cards and four visible rows, the list scrolls. Cards are narrowed so the
            // scroll bar does not cover their radio marks.
            int scrollWidth = modes.Length > visibleCount
                ? Math.Max(1, choiceWidth - SystemInformation.VerticalScrollBarWidth - Theme.S(4)) : choiceWidth;
            int choiceHeight = 0;
            // Every card uses the tallest minimum height, so the rows stay even.
            foreach (PillButton control in modes)
            {
                StrategyChoice choice = (StrategyChoice)control;
                choiceHeight = Math.Max(choiceHeight, choice.MinimumHeight(scrollWidth));
            }
            int detailsMinimum = details.MinimumHeight(Math.Max(1, detailsWidth));
            // In the wide layout the rows are stretched so that four visible rows plus gaps are at
            // least as tall as the details panel. With a details minimum of 500 and a gap of 8,
            // each row becomes at least ceil(476/4) = 119.
            if (wideDetails)
            {
                choiceHeight = Math.Max(choiceHeight, (int)Math.Ceiling(
                    (detailsMinimum - gap * (visibleCount - 1)) / (double)visibleCount));
            }
            // The list viewport shows exactly visibleCount rows. The rest are reached through its
            // AutoScrollMinSize, which covers all cards.
            int listHeight = visibleCount * choiceHeight + (visibleCount - 1) * gap;
            choicesTitle.SetBounds(0, 0, Math.Max(1, choiceWidth - Theme.S(100)), Theme.S(26));
            choicesHint.SetBounds(Math.Max(0, choiceWidth - Theme.S(100)), 0, Math.Min(choiceWidth, Theme.S(100)), Theme.S(26));
            int listTop = Theme.S(34);
            choiceList.SetBounds(0, listTop, choiceWidth, listHeight);
            for (int i = 0; i < modes.Length; i++)
                modes[i].SetBounds(0, i * (choiceHeight + gap), scrollWidth, choiceHeight);
            choiceList.AutoScrollMinSize = new Size(0, modes.Length * choiceHeight + (modes.Length - 1) * gap);
            int choiceBottom = choiceList.Bottom;
            // In the wide layout the details panel matches the list height, which was already
            // raised to at least its minimum.
            int detailsHeight = wideDetails ? listHeight : detailsMinimum;
            details.SetBounds(wideDetails ? choiceWidth + panelGap : 0,
                wideDetails ? listTop : choiceBottom + Theme.S(16),
                Math.Max(1, detailsWidth), detailsHeight);
            details.ArrangeContent();
            // Whichever of the list and the details ends lower sets where the notices, switches
            // and hints begin.
            int y = Math.Max(choiceBottom, details.Bottom);
            conflictHint.Visible = conflictHint.Text.Length > 0;
            if (conflictHint.Visible) { conflictHint.SetBounds(0, y + Theme.S(12), width, Measure(conflictHint, width)); y = conflictHint.Bottom; }
            observationHint.Visible = observationHint.Text.Length > 0;
            if (observationHint.Visible) { observationHint.SetBounds(0, y + Theme.S(12), width, Measure(observationHint, width)); y = observationHint.Bottom; }
            // The clear-core switch is placed only in formal mode, which matches its Visible
            // setting in LayoutChoice.
            if (FormalMode) { clearCore.SetBounds(0, y + Theme.S(20), width, Theme.S(48)); y = clearCore.Bottom; }
            if (preview.Visible) { preview.SetBounds(0, y + Theme.S(8), width, Measure(preview, width)); y = preview.Bottom; }
            resources.SetBounds(0, y + Theme.S(16), width, Theme.S(48));
            resourceHint.SetBounds(0, resources.Bottom + Theme.S(8), width, Measure(resourceHint, width));
            y = resourceHint.Bottom;
            // Adds S(4) below the last hint so its text is not flush with the body's bottom edge.
            return y + Theme.S(4);
        }
        /// <summary>
        /// Runs layout again once the form is visible, so the position clamping in LayoutChoice
        /// applies. The list is then scrolled to the starting selection.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            LayoutChoice();
            RevealChoice();
        }
        /// <summary>
        /// A draft failure stops the save before the callback runs. A save failure is shown in the
        /// error label and the dialog stays open.
        /// </summary>
        private void SaveChoice()
        {
            string failure;
            CriticalThreadRule rule = Draft(out failure);
            // The resources flag stays null, meaning leave it unchanged, unless saving it is
            // supported, the strategy is not GamePriority, and the request differs from the value
            // at open.
            bool? resource = resourcesSaveSupported && SelectedStrategy != SchedulingStrategy.GamePriority && resourcesRequested != initialResources ? resourcesRequested : new bool?();
            if (failure == null) failure = save(rule, resource);
            if (failure != null) { error.Text = Lang.T(failure); UpdateAccessibleDescription(); LayoutChoice(); return; }
            DialogResult = DialogResult.OK;
            Close();
        }
        /// <summary>
        /// Paints the form chrome: an outline around the game label, the footer divider at
        /// footerTop, an "i" badge beside the session hint, and the outer border.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            if (game.Visible)
            {
                Rectangle gameLine = Rectangle.Inflate(game.Bounds, Theme.S(3), Theme.S(1));
                using (GraphicsPath line = Theme.TechPath(gameLine, Theme.S(3)))
                using (Pen pen = new Pen(Theme.StrokeHi))
                    e.Graphics.DrawPath(pen, line);
            }
            using (Pen pen = new Pen(Theme.Stroke))
                e.Graphics.DrawLine(pen, Theme.S(24), footerTop, Width - Theme.S(24), footerTop);
            if (sessionHint.Visible)
            {
                // The badge sits at S(26) from the left, inside the gap left before the session
                // hint's text, and is centred on the hint's height.
                Rectangle icon = new Rectangle(Theme.S(26), sessionHint.Top + (sessionHint.Height - Theme.S(16)) / 2, Theme.S(16), Theme.S(16));
                using (Pen pen = new Pen(Theme.Dim, Math.Max(1F, Dpi.Scale))) e.Graphics.DrawEllipse(pen, icon);
                TextRenderer.DrawText(e.Graphics, "i", Theme.UI(8F, true), icon, Theme.Dim,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
            using (GraphicsPath border = Theme.TechPath(new Rectangle(0, 0, Width - 1, Height - 1), Theme.S(12)))
            using (Pen pen = new Pen(Theme.StrokeHi))
                e.Graphics.DrawPath(pen, border);
        }
    }
}
