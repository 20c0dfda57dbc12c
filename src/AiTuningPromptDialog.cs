/*
 * Shows a borderless dialog that builds an AI tuning prompt from a hardware report, a fixed
 * feature description and the user's optional goals, then copies it to the clipboard and checks it
 * by reading it back. Showing the dialog starts a hardware read on the thread pool. The result is
 * posted back to the UI thread and stored, and RebuildPreview turns it into the preview;
 * RebuildPreview also runs again on each edit of the goals box. The readPending flag and the
 * generation counter keep one read in flight and drop results that arrive after the dialog ends.
 * Copy stays disabled while a read or copy is running or when no prompt exists.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp
{
    internal sealed class AiTuningPromptDialog : Form
    {
        /// <summary>
        /// Sent with HtCaption in DragMove so Windows moves the window as if its title bar were
        /// dragged.
        /// </summary>
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 2;

        private readonly string features;
        private readonly string display;
        private readonly Func<string, string> readHardware;
        private readonly Action<string> copyText;
        private readonly Func<string> readCopiedText;
        /// <summary>
        /// Number of lines in the feature description that start with digits and a period, e.g. "1.
        /// A\n2. B" gives 2; shown in the status texts.
        /// </summary>
        private readonly int featureCount;
        private readonly System.Windows.Forms.Timer copyFeedback;
        private readonly DBPanel content;
        private readonly Label title;
        private readonly Label description;
        private readonly Label goalsLabel;
        private readonly Label status;
        private readonly TextBox goals;
        private readonly TextBox preview;
        private readonly LibraryDialogButton close;
        private readonly LibraryDialogButton refresh;
        private readonly LibraryDialogButton copy;
        /// <summary>
        /// Null until the first read reaches the UI thread, which keeps RebuildPreview a no-op
        /// before then.
        /// </summary>
        private string hardware;
        /// <summary>
        /// Last prompt built; null after a build failure so CopyAll refuses to run.
        /// </summary>
        private string completePrompt;
        private bool copying;
        /// <summary>
        /// 1 while a hardware read is queued or running, 0 otherwise; claimed by CompareExchange in
        /// RefreshHardware and cleared either on the UI thread or by the worker when it cannot
        /// post.
        /// </summary>
        private int readPending;
        /// <summary>
        /// Each read takes a new value and EndRequests also bumps it, so a posted result whose
        /// number no longer matches is dropped.
        /// </summary>
        private int generation;
        /// <summary>
        /// Volatile because worker threads read it to stop posting after the dialog closes or is
        /// disposed.
        /// </summary>
        private volatile bool ended;
        /// <summary>
        /// Stops Arrange from re-entering when its own SetBounds calls change sizes.
        /// </summary>
        private bool arranging;

        /// <summary>
        /// Uses AiTuningHardwareReport.Read and the clipboard in Unicode text format as the reader,
        /// writer and read-back delegates.
        /// </summary>
        internal AiTuningPromptDialog(string featureDescription, string displayDeviceName)
            : this(featureDescription, displayDeviceName, AiTuningHardwareReport.Read,
                value => Clipboard.SetText(value, TextDataFormat.UnicodeText),
                () => Clipboard.GetText(TextDataFormat.UnicodeText))
        {
        }

        /// <summary>
        /// All three delegates must be non-null and the feature description must contain
        /// non-whitespace text, or construction throws.
        /// </summary>
        internal AiTuningPromptDialog(string featureDescription, string displayDeviceName, Func<string, string> readHardware, Action<string> copyText, Func<string> readCopiedText)
        {
            if (readHardware == null)
            {
                throw new ArgumentNullException("readHardware");
            }
            if (copyText == null)
            {
                throw new ArgumentNullException("copyText");
            }
            if (readCopiedText == null)
            {
                throw new ArgumentNullException("readCopiedText");
            }
            if (String.IsNullOrWhiteSpace(featureDescription))
            {
                throw new ArgumentException("Missing feature description.", "featureDescription");
            }

            features = featureDescription ?? "";
            display = displayDeviceName;
            this.readHardware = readHardware;
            this.copyText = copyText;
            this.readCopiedText = readCopiedText;
            featureCount = Regex.Matches(features, @"(?m)^\d+\.\s*").Count;

            Name = "AiTuningPromptDialog";
            Text = Pick("AI 调优提示词", "AI tuning prompt");
            AccessibleName = Text;
            FormBorderStyle = FormBorderStyle.None;
            AutoScaleMode = AutoScaleMode.None;
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            MinimizeBox = false;
            MaximizeBox = false;
            BackColor = Theme.Bg;
            ForeColor = Theme.Fg;
            Font = Theme.UI(9f, false);
            DoubleBuffered = true;
            KeyPreview = true;
            // Together with OnPaintBackground and OnPaint, the form draws its own background,
            // border and accent lines.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);

            content = new DBPanel { Name = "AiTuningPromptContent", AutoScroll = true, BackColor = Theme.Bg, TabIndex = 0 };
            title = Label(Text, "AiTuningPromptTitle", Theme.UI(15f, true), Theme.Fg);
            description = Label(Pick("读取本机配置，整理全部功能与当前状态。复制全文给 AI，询问适合你的设置。",
                "Read this PC's configuration and list all features and current choices. Copy the complete prompt to your AI for advice."),
                "AiTuningPromptDescription", Theme.UI(9f, false), Theme.Dim);
            goalsLabel = Label(Pick("常玩游戏、游戏设置与调优取舍（可选）", "Games, game settings and tuning preferences (optional)"),
                "AiTuningPromptGoalsLabel", Theme.UI(9f, true), Theme.Fg);
            goals = new TextBox
            {
                Name = "AiPromptContext",
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                MaxLength = 8000,
                BackColor = Theme.Inset,
                ForeColor = Theme.Fg,
                Font = Theme.UI(9f, false),
                BorderStyle = BorderStyle.FixedSingle,
                TabIndex = 0,
                AccessibleName = goalsLabel.Text,
                AccessibleDescription = Pick("例如：CS2，1920×1080、不限帧，优先low帧；是否接受增热、功耗或减少安全防护，请自行填写。",
                    "For example: CS2, 1920x1080, uncapped, prioritize low FPS; specify your tradeoffs for heat, power and protection.")
            };
            preview = new TextBox
            {
                Name = "AiPromptPreview",
                ReadOnly = true,
                Multiline = true,
                WordWrap = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Theme.Inset,
                ForeColor = Theme.Fg,
                Font = Theme.UI(9f, false),
                HideSelection = false,
                MaxLength = int.MaxValue,
                TabIndex = 1,
                AccessibleName = Pick("完整 AI 调优提示词预览", "Complete AI tuning prompt preview")
            };
            status = Label(Pick("打开后读取硬件信息。", "Hardware information is read when this dialog opens."),
                "AiPromptStatus", Theme.UI(8.5f, false), Theme.Dim);
            // DialogResult Cancel plus CancelButton below let Escape close the dialog, in addition
            // to the click handler.
            close = new LibraryDialogButton(Pick("关闭", "Close"), false) { Name = "AiPromptClose", DialogResult = DialogResult.Cancel, TabIndex = 2 };
            refresh = new LibraryDialogButton(Pick("重新读取", "Read again"), false) { Name = "AiPromptRefresh", TabIndex = 3 };
            // Starts disabled; only RebuildPreview, HardwareQueueFailed and the end of CopyAll
            // enable it, and only once a prompt exists.
            copy = new LibraryDialogButton(Pick("复制全部", "Copy all"), true) { Name = "AiPromptCopy", Enabled = false, TabIndex = 4 };
            // After a verified copy, it restores the button caption 1.8 seconds later through
            // ResetCopyFeedback.
            copyFeedback = new System.Windows.Forms.Timer { Interval = 1800 };

            copyFeedback.Tick += (sender, args) => ResetCopyFeedback();
            close.Click += (sender, args) => Close();
            refresh.Click += (sender, args) => RefreshHardware();
            copy.Click += (sender, args) => CopyAll();
            goals.TextChanged += (sender, args) => RebuildPreview();
            // Only the title label starts a window drag, since the form has no native border.
            title.MouseDown += DragMove;

            content.Controls.AddRange(new Control[] { title, description, goalsLabel, goals, preview });
            Controls.AddRange(new Control[] { content, status, close, refresh, copy });
            CancelButton = close;
            Native.Dark(content);
            Native.Dark(goals);
            Native.Dark(preview);
            // Owner is not known yet here, so the screen under the cursor is used; OnLoad fits the
            // size again.
            ClientSize = FitSize(Screen.FromPoint(Cursor.Position).WorkingArea);
            Arrange();
        }

        private static string Pick(string chinese, string english)
        {
            return PerformancePolicy.Text(chinese, english);
        }

        private static Label Label(string text, string name, Font font, Color color)
        {
            return new Label
            {
                Name = name,
                Text = text,
                Font = font,
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoSize = false,
                UseMnemonic = false
            };
        }

        /// <summary>
        /// Caps the size at Theme.S(850) by Theme.S(720), keeps Theme.S(24) clear of the working
        /// area and uses at most 88 percent of its height; for an area 400 high,
        /// floor(400*0.88)=352 competes with 400 minus Theme.S(24). Both sides stay at least 1.
        /// </summary>
        private static Size FitSize(Rectangle available)
        {
            int width = Math.Max(1, Math.Min(Theme.S(850), available.Width - Theme.S(24)));
            int height = Math.Max(1, Math.Min(Theme.S(720), Math.Min(available.Height - Theme.S(24), (int)Math.Floor(available.Height * 0.88))));
            return new Size(width, height);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Refits to the owner's screen when an owner is set, since the constructor sized
            // against the cursor's screen.
            ClientSize = FitSize(Owner == null
                ? Screen.FromPoint(Cursor.Position).WorkingArea
                : Screen.FromControl(Owner).WorkingArea);
            base.OnLoad(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Reading starts here because RefreshHardware needs a created handle to post results
            // back to.
            RefreshHardware();
        }

        protected override void OnClientSizeChanged(EventArgs e)
        {
            base.OnClientSizeChanged(e);
            // The base form can raise this during construction; copy is the last control Arrange
            // uses to be created, so once it is non-null all of them exist.
            if (copy != null)
            {
                Arrange();
            }
        }

        /// <summary>
        /// Lays out the button row at the bottom, the status line above it and the scrolling
        /// content panel in the space left, then stacks the labels, goals box and preview inside
        /// the panel. With a 400 client width, margin 20, width 360 and gap 10, each button is
        /// (360-20)/3=113 wide; refresh ends at 256 and copy takes 400-20-256-10=114, so rounding
        /// leftovers go to the last button.
        /// </summary>
        private void Arrange()
        {
            if (arranging || content == null)
            {
                return;
            }
            arranging = true;
            try
            {
                int margin = Math.Min(Theme.S(20), Math.Max(0, ClientSize.Width / 20));
                int width = Math.Max(1, ClientSize.Width - 2 * margin);
                int buttonHeight = Math.Min(Theme.S(38), Math.Max(1, ClientSize.Height / 5));
                int buttonTop = Math.Max(0, ClientSize.Height - margin - buttonHeight);
                int gap = Math.Min(Theme.S(10), Math.Max(0, width / 25));
                int buttonWidth = Math.Max(1, (width - 2 * gap) / 3);
                close.SetBounds(margin, buttonTop, buttonWidth, buttonHeight);
                refresh.SetBounds(close.Right + gap, buttonTop, buttonWidth, buttonHeight);
                copy.SetBounds(refresh.Right + gap, buttonTop, Math.Max(1, ClientSize.Width - margin - refresh.Right - gap), buttonHeight);

                int statusHeight = Math.Min(Theme.S(34), Math.Max(1, buttonTop / 4));
                status.SetBounds(margin, Math.Max(0, buttonTop - statusHeight - Theme.S(8)), width, statusHeight);
                content.SetBounds(margin, Theme.S(16), width, Math.Max(1, status.Top - Theme.S(26)));

                // AutoScrollPosition reads back negative offsets but is set with positive ones,
                // hence the negation. Scrolling to the top first lets child bounds be set in
                // unscrolled coordinates, and the saved offset is restored afterward.
                Point scroll = new Point(0, -content.AutoScrollPosition.Y);
                content.AutoScrollPosition = Point.Empty;
                // Leaves room for the panel's vertical scroll bar so it does not cover the
                // children.
                int inner = Math.Max(1, width - SystemInformation.VerticalScrollBarWidth - Theme.S(4));
                title.SetBounds(0, 0, inner, Measure(title, inner, Theme.S(32)));
                description.SetBounds(0, title.Bottom + Theme.S(5), inner, Measure(description, inner, Theme.S(36)));
                goalsLabel.SetBounds(0, description.Bottom + Theme.S(10), inner, Measure(goalsLabel, inner, Theme.S(22)));
                goals.SetBounds(0, goalsLabel.Bottom + Theme.S(4), inner, Theme.S(46));
                int previewTop = goals.Bottom + Theme.S(12);
                // The preview fills the visible height below the goals box but never shrinks below
                // Theme.S(150); if the panel is shorter, the AutoScrollMinSize set next makes it
                // scroll.
                preview.SetBounds(0, previewTop, inner, Math.Max(Theme.S(150), content.ClientSize.Height - previewTop - Theme.S(4)));
                content.AutoScrollMinSize = new Size(0, preview.Bottom + Theme.S(4));
                content.AutoScrollPosition = scroll;
            }
            finally
            {
                arranging = false;
            }
        }

        /// <summary>
        /// Measures the word-wrapped height at the given width with no prefix handling, matching
        /// UseMnemonic false, adds Theme.S(2) and never returns less than minimum.
        /// </summary>
        private static int Measure(Label label, int width, int minimum)
        {
            Size measured = TextRenderer.MeasureText(label.Text, label.Font, new Size(Math.Max(1, width), int.MaxValue),
                TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);
            return Math.Max(minimum, measured.Height + Theme.S(2));
        }

        private void RefreshHardware()
        {
            // The CompareExchange claims readPending only when it was 0, so a second request while
            // a read is running returns without queuing another.
            if (ended || IsDisposed || Disposing || !IsHandleCreated || Interlocked.CompareExchange(ref readPending, 1, 0) != 0)
            {
                return;
            }
            // The worker captures this number, and the UI callback later compares it with
            // generation.
            int request = ++generation;
            ResetCopyFeedback();
            refresh.Enabled = false;
            copy.Enabled = false;
            SetStatus(Pick("正在读取本机配置…", "Reading this PC's configuration…"), false);
            try
            {
                // Runs on a thread pool thread. An empty result or any exception from readHardware
                // is replaced by a fixed fallback note and marks the read as failed, so a prompt
                // can still be built.
                WaitCallback work = state =>
                {
                    string result;
                    bool failed = false;
                    try
                    {
                        result = readHardware(display);
                        if (String.IsNullOrWhiteSpace(result))
                        {
                            result = "硬件信息未读取成功；请保留未知项，不据此推断本机配置。";
                            failed = true;
                        }
                    }
                    catch
                    {
                        result = "硬件信息读取失败；请保留未知项，不据此推断本机配置。";
                        failed = true;
                    }

                    bool posted = false;
                    try
                    {
                        // If the form has ended or lost its handle, nothing is posted and the
                        // finally block clears readPending.
                        if (ended || IsDisposed || Disposing || !IsHandleCreated)
                        {
                            return;
                        }
                        BeginInvoke(new Action(() =>
                        {
                            // Stale results and results that arrive after the dialog ends are
                            // dropped here.
                            if (ended || IsDisposed || Disposing || request != generation)
                            {
                                return;
                            }
                            hardware = result;
                            Interlocked.Exchange(ref readPending, 0);
                            refresh.Enabled = true;
                            // The warning is set after RebuildPreview so it replaces the ready
                            // message that RebuildPreview writes.
                            RebuildPreview();
                            if (failed)
                            {
                                SetStatus(Pick("读取失败；可复制含未知项的提示词，或重新读取。",
                                    "Read failed. You can copy the prompt with unknown values or read again."), true);
                            }
                        }));
                        posted = true;
                    }
                    catch (InvalidOperationException)
                    {
                    }
                    finally
                    {
                        // BeginInvoke can throw InvalidOperationException if the handle goes away
                        // between the check and the call; in that case, or after the early return,
                        // posted stays false and readPending is released here.
                        if (!posted)
                        {
                            Interlocked.Exchange(ref readPending, 0);
                        }
                    }
                };
                // QueueUserWorkItem returning false and an exception while queuing both lead to
                // HardwareQueueFailed, which releases readPending and re-enables the buttons.
                if (!ThreadPool.QueueUserWorkItem(work))
                {
                    HardwareQueueFailed();
                }
            }
            catch
            {
                HardwareQueueFailed();
            }
        }

        /// <summary>
        /// Copy comes back only if an earlier prompt still exists and no copy is running.
        /// </summary>
        private void HardwareQueueFailed()
        {
            Interlocked.Exchange(ref readPending, 0);
            if (ended || IsDisposed || Disposing)
            {
                return;
            }
            refresh.Enabled = true;
            copy.Enabled = !copying && !String.IsNullOrEmpty(completePrompt);
            SetStatus(Pick("暂时无法读取，请点击重新读取。", "Unable to start reading. Please try Read again."), true);
        }

        /// <summary>
        /// Rebuilds the prompt from the stored hardware text, the feature description and the
        /// current goals, shows it scrolled to the start and reports its length. Does nothing until
        /// the first hardware read has arrived.
        /// </summary>
        private void RebuildPreview()
        {
            if (ended || hardware == null)
            {
                return;
            }
            ResetCopyFeedback();
            try
            {
                completePrompt = AiTuningPrompt.Build(hardware, features, goals.Text);
                preview.Text = completePrompt;
                preview.SelectionStart = 0;
                preview.SelectionLength = 0;
                preview.ScrollToCaret();
                // Copy stays off while a copy or another hardware read is in progress, or when the
                // prompt is empty.
                copy.Enabled = !copying && Volatile.Read(ref readPending) == 0 && completePrompt.Length > 0;
                SetStatus(Pick("已生成 " + completePrompt.Length + " 字符 / " + featureCount + " 条功能说明。",
                    "Ready: " + completePrompt.Length + " characters / " + featureCount + " feature entries."), false);
            }
            catch
            {
                // Clearing the prompt makes CopyAll and HardwareQueueFailed treat it as absent.
                completePrompt = null;
                copy.Enabled = false;
                SetStatus(Pick("提示词生成失败，请重新读取后重试。", "Prompt generation failed. Read again to retry."), true);
            }
        }

        /// <summary>
        /// Copies synchronously on the UI thread: writes the prompt, reads the clipboard back and
        /// requires an ordinal match before reporting success.
        /// </summary>
        private void CopyAll()
        {
            if (ended || copying || Volatile.Read(ref readPending) != 0 || String.IsNullOrEmpty(completePrompt))
            {
                return;
            }
            // A snapshot, so the comparison uses exactly the text that was written.
            string expected = completePrompt;
            ResetCopyFeedback();
            copying = true;
            copy.Enabled = false;
            copy.Text = Pick("正在复制…", "Copying…");
            SetStatus(Pick("正在写入并核对完整提示词…", "Writing and verifying the complete prompt…"), false);
            // Forces an immediate repaint, because the UI thread is blocked until the clipboard
            // calls return and the busy caption would otherwise not appear.
            copy.Refresh();
            status.Refresh();
            try
            {
                try
                {
                    copyText(expected);
                    string received = readCopiedText();
                    if (!String.Equals(expected, received, StringComparison.Ordinal))
                    {
                        // A null read-back counts as 0 characters in the message.
                        int receivedLength = (received ?? "").Length;
                        copy.Text = Pick("重试复制", "Retry copy");
                        SetStatus(Pick("复制完整性校验失败：预期 " + expected.Length + " 字符，读回 " + receivedLength + " 字符，请重试。",
                            "Copy verification failed: expected " + expected.Length + ", received " + receivedLength + " characters. Please retry."), true);
                        return;
                    }
                    copy.Text = Pick("已复制 ✓", "Copied ✓");
                    // The Chinese message also notes when the prompt contains the "[AuditResults]"
                    // marker.
                    SetStatus(Pick("已核对完整复制：" + expected.Length + " 字符 / " + featureCount + " 条说明" + (expected.Contains("[AuditResults]") ? "，含体检。" : "。"),
                        "Complete copy verified: " + expected.Length + " characters / " + featureCount + " entries."), false);
                    // Starts the 1.8-second timer that puts the normal caption back.
                    copyFeedback.Start();
                }
                catch
                {
                    copy.Text = Pick("重试复制", "Retry copy");
                    SetStatus(Pick("复制或核对失败，剪贴板可能正忙；请重试。",
                        "Copy or verification failed; the clipboard may be busy. Please retry."), true);
                }
            }
            finally
            {
                copying = false;
                if (!ended)
                {
                    // Runs after success, mismatch or exception alike, so the button is usable
                    // again for a retry.
                    copy.Enabled = Volatile.Read(ref readPending) == 0 && !String.IsNullOrEmpty(completePrompt);
                }
            }
        }

        /// <summary>
        /// Stops the copy-feedback timer and restores the default caption. The checks let it run
        /// even when the timer or button is missing or already disposed.
        /// </summary>
        private void ResetCopyFeedback()
        {
            if (copyFeedback != null)
            {
                copyFeedback.Stop();
            }
            if (copy != null && !copy.IsDisposed)
            {
                copy.Text = Pick("复制全部", "Copy all");
            }
        }

        /// <summary>
        /// Warnings use Theme.Warning and other messages use Theme.Dim.
        /// </summary>
        private void SetStatus(string value, bool warning)
        {
            status.Text = value;
            status.ForeColor = warning ? Theme.Warning : Theme.Dim;
        }

        /// <summary>
        /// Releasing mouse capture and sending a non-client left-button-down on the caption
        /// hit-test starts the standard Windows move loop for this borderless form.
        /// </summary>
        private void DragMove(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }
            Native.ReleaseCapture();
            Native.SendMessage(Handle, WmNcLButtonDown, (IntPtr)HtCaption, IntPtr.Zero);
        }

        /// <summary>
        /// Idempotent. It marks the dialog ended, bumps generation so any result already posted is
        /// discarded, and stops the feedback timer. It is called from both close and dispose, since
        /// a form can be disposed without being closed.
        /// </summary>
        private void EndRequests()
        {
            if (ended)
            {
                return;
            }
            ended = true;
            Interlocked.Increment(ref generation);
            if (copyFeedback != null)
            {
                copyFeedback.Stop();
            }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            EndRequests();
            base.OnFormClosed(e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                EndRequests();
                if (copyFeedback != null)
                {
                    copyFeedback.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Clears to the theme background instead of using the default brush, matching the
        /// user-painted style.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            e.Graphics.Clear(Theme.Bg);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using (Pen border = new Pen(Theme.StrokeHi))
            {
                // Width-1 and Height-1 keep the one-pixel border inside the drawing area.
                e.Graphics.DrawRectangle(border, 0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            }
            using (Pen accent = new Pen(Theme.Accent, Math.Max(1, Theme.S(2))))
            {
                // Draws a short accent line along the top edge from the left corner and a diagonal
                // accent across the bottom-left corner.
                e.Graphics.DrawLine(accent, 1, 1, Math.Min(Width - 1, Theme.S(130)), 1);
                e.Graphics.DrawLine(accent, 1, Math.Max(1, Height - Theme.S(15)), Math.Min(Width - 1, Theme.S(15)), Height - 1);
            }
        }
    }
}
