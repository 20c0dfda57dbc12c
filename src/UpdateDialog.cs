/*
 * A borderless WinForms dialog that checks for a newer Pavise build, downloads and verifies it,
 * then passes the file to an install callback, and falls back to manual download links when
 * anything fails. One static instance is tracked, so repeat requests bring the open window forward
 * instead of opening another. BeginOperation does the network work on a thread-pool thread and
 * sends every result back through Post. There, AcceptProgress and AcceptCompletion drop results
 * from superseded or cancelled runs. SetState maps a state name to every text and visibility, and
 * Arrange then stacks the controls and fits the window height.
 */
using System;
using System.Drawing;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace PaviseApp {
    internal sealed class UpdateDialog : Form {
        /// <summary>
        /// The single open dialog; Dispose clears it only when it still points at the instance
        /// being disposed.
        /// </summary>
        private static UpdateDialog current;
        internal static bool IsOpen { get { return current != null && !current.IsDisposed; } }
        internal bool IsInstalling { get { return installing; } }
        /// <summary>
        /// Picks between the Chinese and English text through PerformancePolicy.Text; the
        /// three-argument overload returns the Japanese text only when the current language is
        /// Japanese.
        /// </summary>
        private static string T(string zh, string en) {
            return PerformancePolicy.Text(zh, en);
        }
        private static string T(string zh, string en, string ja) {
            return Lang.Cur == LangId.Ja ? ja : T(zh, en);
        }
        /// <summary>
        /// When a dialog is already open, the new latest and install arguments are ignored and the
        /// existing window is reused. current is set before Show so that IsOpen is already true
        /// when OnShown may start an operation.
        /// </summary>
        internal static UpdateDialog ShowFor(IWin32Window owner, UpdateResult latest, Action<UpdateDialog, string, SelfUpdatePackage> install) {
            if (IsOpen) {
                ActivateCurrent();
                return current;
            }
            UpdateDialog dialog = new UpdateDialog(latest, install);
            current=dialog;
            if (owner == null) dialog.Show(); else dialog.Show(owner);
            return dialog;
        }
        internal static void ActivateCurrent() {
            if (!IsOpen) return;
            // The delegate rechecks current because the form can be disposed between queueing and
            // running.
            current.Post(delegate {
                if (current == null || current.IsDisposed) return;
                if (current.WindowState == FormWindowState.Minimized) current.WindowState = FormWindowState.Normal;
                current.Show(); current.BringToFront(); current.Activate();
            });
        }
        /// <summary>
        /// A dialog built with a null install callback never shows the start button. ShowManual
        /// runs before Show, so state is already "manual" when OnShown runs and no automatic check
        /// starts.
        /// </summary>
        internal static UpdateDialog ShowStartupFailure(IWin32Window owner, string failure) {
            if (IsOpen) {
                current.ShowManual(failure);
                ActivateCurrent();
                return current;
            }
            UpdateDialog dialog=new UpdateDialog(null,null); current=dialog; dialog.ShowManual(failure);
            if (owner==null) dialog.Show(); else dialog.Show(owner);
            return dialog;
        }
        /// <summary>
        /// Receives this dialog, the downloaded executable path and the package; null means this
        /// launch cannot install, which hides the start button and turns a finished download into
        /// the manual view.
        /// </summary>
        private readonly Action<UpdateDialog, string, SelfUpdatePackage> install;
        private readonly Label caption, title, summary, versions, progressTitle, progressDetail, stages, notice, footer;
        private readonly TextBox reason;
        private readonly UpdateMeter progress;
        private readonly PillButton close, start, cancel, quark, github;
        private readonly Panel lockPanel;
        /// <summary>
        /// Created per operation and disposed by the worker's finally block, which is why every
        /// Cancel call on it catches ObjectDisposedException.
        /// </summary>
        private CancellationTokenSource cancellation;
        private SelfUpdatePackage package;
        private string latestVersion, stagingDirectory;
        private bool busy, installing, allowClose, ownGate, ownerWasEnabled, stoppedRuntime, arranging;
        /// <summary>
        /// Set to 1 by the user's cancel request and reset to 0 when an operation begins; an int so
        /// it can be used with Interlocked and Volatile.
        /// </summary>
        private int cancelRequested;
        /// <summary>
        /// Incremented for each operation; posted callbacks carry the number they started with and
        /// are ignored once a newer operation exists.
        /// </summary>
        private int operation;
        /// <summary>
        /// One of "initial", "checking", "ready", "downloading", "verifying", "installing",
        /// "manual", "cancelled", "current" or "ahead"; SetState is the only writer.
        /// </summary>
        private string state;

        internal UpdateDialog(UpdateResult latest, Action<UpdateDialog, string, SelfUpdatePackage> install) {
            this.install = install;
            // Kept only when the supplied result succeeded and is newer than the running version,
            // so the version line shows an arrow only for a real upgrade.
            latestVersion = latest != null && latest.Ok && UpdateChecker.IsNewer(latest.Latest, Core.VERSION) ? latest.Latest : null;
            Name = "SelfUpdateDialog"; Text = T("Pavise 软件更新", "Pavise software update");
            AccessibleName = Text;
            // With no system frame, the caption label, the × button, the painted border and Drag
            // stand in for the title bar.
            FormBorderStyle = FormBorderStyle.None; StartPosition = FormStartPosition.CenterParent;
            AutoScaleMode = AutoScaleMode.None;
            ShowInTaskbar = true; MaximizeBox = false; MinimizeBox = false; KeyPreview = true;
            BackColor = Theme.Bg; ForeColor = Theme.Fg; Font = Theme.UI(9.0f);
            DoubleBuffered = true;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);
            caption = Label("PAVISE  //  " + T("软件更新", "SOFTWARE UPDATE"), "UpdateCaption", Theme.UI(9.0f, true), Theme.Dim);
            title = Label(T("软件更新", "Software update"), "UpdateTitle", Theme.UI(17.0f, true), Theme.Fg);
            summary = Label("", "UpdateSummary", Theme.UI(9.0f), Theme.Dim);
            versions = Label("", "UpdateVersions", Theme.UI(9.0f, true), Theme.Fg);
            progressTitle = Label("", "UpdateProgressTitle", Theme.UI(10.0f, true), Theme.Fg);
            progressDetail = Label("", "UpdateProgressDetail", Theme.UI(9.0f), Theme.Dim);
            stages = Label("", "UpdateStages", Theme.UI(8.5f), Theme.Dim);
            footer = Label(T("游戏库、白名单、个人设置与恢复记录将保留", "Your library, whitelist, settings and recovery records are retained"), "UpdateFooter", Theme.UI(8.5f), Theme.Dim);
            progress = new UpdateMeter { Name = "UpdateProgress", Minimum = 0, Maximum = 100, Value = 0, Style = ProgressBarStyle.Continuous, AccessibleName = T("更新进度", "Update progress") };
            reason = new TextBox {
                Name = "UpdateFailureReason", ReadOnly = true, Multiline = true, WordWrap = true,
                BorderStyle = BorderStyle.None, ScrollBars = ScrollBars.Vertical,
                BackColor = Theme.Card, ForeColor = Theme.Warning, Font = Theme.UI(9.0f), TabStop = false
            };
            lockPanel = new Panel { Name = "UpdateLockNotice", BackColor = Theme.Card };
            notice = Label("", "UpdateLockText", Theme.UI(9.0f), Theme.Warning);
            lockPanel.Controls.Add(notice);
            close = Button("×", "UpdateClose", BtnKind.Normal, delegate { Close(); });
            close.AccessibleName = T("关闭更新窗口", "Close update window");
            // After a cancel, the button only re-checks (download false); in every other state it
            // checks and then downloads.
            start = Button(T("立即更新", "Update now"), "UpdateStart", BtnKind.CTA, delegate { BeginOperation(state != "cancelled"); });
            cancel = Button(T("稍后更新", "Later"), "UpdateCancel", BtnKind.Normal, CancelOrClose);
            quark = Button(T("夸克下载入口", "Quark download entry"), "UpdateQuark", BtnKind.CTA, delegate { OpenManual(true); });
            github = Button(T("GitHub 下载", "GitHub download"), "UpdateGitHub", BtnKind.Normal, delegate { OpenManual(false); });
            Controls.AddRange(new Control[] { caption, title, summary, versions, progressTitle, progress, progressDetail, stages, reason, lockPanel, footer, close, start, cancel, quark, github });
            caption.MouseDown += Drag; MouseDown += Drag;
            Native.Dark(reason);
            // "ready" means the caller already found a newer version; "initial" makes OnShown
            // start a check-only operation. package stays null even in "ready", since
            // BeginOperation re-checks before downloading anyway.
            SetState(latest != null && latest.Ok && !String.IsNullOrEmpty(latest.Latest) && UpdateChecker.IsNewer(latest.Latest, Core.VERSION) ? "ready" : "initial");
            Rectangle wa=Screen.FromPoint(Cursor.Position).WorkingArea;
            // Width is 650 scaled, but never wider than the working area minus a 32 margin and
            // never narrower than 320. With unscaled sizes and a 500-wide working area it becomes
            // min(650, max(320, 468)) = 468. The 478 height is provisional until Arrange fits it.
            ClientSize=new Size(Math.Min(Theme.S(650),Math.Max(Theme.S(320),wa.Width-Theme.S(32))),Theme.S(478)); MinimumSize=new Size(Theme.S(320),Theme.S(420));
        
        }
        private Label Label(string text, string name, Font font, Color color) {
            // UseMnemonic false keeps '&' literal in version and error text; AutoSize false
            // because Arrange sets every bound.
            return new Label { Name=name, Text=text, Font=font, ForeColor=color, BackColor=Color.Transparent, UseMnemonic=false, AutoSize=false };
        }
        private PillButton Button(string text, string name, BtnKind kind, Action action) {
            PillButton b=new PillButton(text, kind); b.Name=name; b.Bg=Theme.Bg; b.Click += delegate { action(); }; return b;
        }
        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);
            PositionOnOwner();
        }
        /// <summary>
        /// Centres over the owner's bounds, or over the cursor's working area when there is no
        /// usable owner or it is minimized. It runs at load and again when shown, because Arrange
        /// may have changed the height in between.
        /// </summary>
        private void PositionOnOwner() {
            if (StartPosition != FormStartPosition.CenterParent) return;
            Form owner=Owner;
            Rectangle workingArea=owner==null || owner.IsDisposed ? Screen.FromPoint(Cursor.Position).WorkingArea : Screen.FromControl(owner).WorkingArea;
            Rectangle anchor=owner==null || owner.IsDisposed || owner.WindowState==FormWindowState.Minimized ? workingArea : owner.Bounds;
            Location=CenteredLocation(anchor, Size, workingArea);
        }
        /// <summary>
        /// Centres size inside anchor, then clamps into workingArea, with the left and top edges
        /// winning if the window is larger. Example: anchor at x 1500 with width 800, size 650,
        /// working area 1920 wide: x = 1500 + 75 = 1575, clamped to 1920 - 650 = 1270.
        /// </summary>
        internal static Point CenteredLocation(Rectangle anchor, Size size, Rectangle workingArea) {
            int x=anchor.Left+(anchor.Width-size.Width)/2;
            int y=anchor.Top+(anchor.Height-size.Height)/2;
            return new Point(Math.Max(workingArea.Left,Math.Min(x,workingArea.Right-size.Width)),Math.Max(workingArea.Top,Math.Min(y,workingArea.Bottom-size.Height)));
        }
        protected override void OnShown(EventArgs e) {
            base.OnShown(e);
            // In every other state the focus goes to the cancel button rather than the start
            // button.
            if (state == "initial") BeginOperation(false); else cancel.Focus();
            PositionOnOwner();
        }

        /// <summary>
        /// installing is set before SetState so the cancel button is disabled. From then on,
        /// AcceptProgress and AcceptCompletion reject every posted result and CancelOrClose does
        /// nothing. A non-empty message replaces the default summary.
        /// </summary>
        internal void SetInstalling(string message) {
            Post(delegate {
                installing=true; SetState("installing");
                if (!String.IsNullOrEmpty(message)) summary.Text=message;
                Arrange();
            });
        }
        /// <summary>
        /// Cancels any running operation and then releases the busy state, the gate and the owner
        /// lock. It deletes the staging folder and switches to "manual". Clearing busy makes any
        /// later callback from the old worker fail AcceptCompletion and FinishCancelled.
        /// </summary>
        internal void ShowManual(string failure) {
            Post(delegate {
                if (cancellation != null) {
                    try { cancellation.Cancel(); } catch (ObjectDisposedException) {}
                }
                installing=false; SetBusy(false); CleanupDownload(); SetState("manual");
                // Null characters become spaces, the text is trimmed and cut to 1800 characters,
                // and it follows the standard message after a blank line; empty input leaves just
                // the standard message.
                string detail=(failure??"").Replace('\0',' ').Trim(); if(detail.Length>1800) detail=detail.Substring(0,1800);
                reason.Text=T("自动更新未完成。请选择夸克网盘或 GitHub 下载最新版。","Automatic update did not complete. Download the latest version from Quark or GitHub.")+(detail.Length==0?"":"\r\n\r\n"+detail);
                reason.AccessibleDescription=reason.Text;
                Arrange(); close.Focus();
            });
        }
        /// <summary>
        /// stoppedRuntime is set first so the SetState call inside ShowManual hides the start
        /// button and relabels the cancel button; the nested Post runs inline because this already
        /// runs on the UI thread.
        /// </summary>
        internal void ShowStoppedManual(string failure) {
            Post(delegate {
                stoppedRuntime = true;
                ShowManual(failure);
                summary.Text = T("守护已停止。请退出 Pavise，下载新版后重新打开。", "The guard has stopped. Exit Pavise, download the latest version, then reopen it.");
                footer.Text = T("关闭此窗口将退出 Pavise，恢复记录会保留。", "Closing this window exits Pavise. Recovery records are retained.");
                Arrange();
            });
        }
        /// <summary>
        /// allowClose lets OnFormClosing close even while busy, and makes Dispose skip its cancel
        /// and SetBusy(false), leaving the gate and the owner lock as they are.
        /// </summary>
        internal void CloseForHandoff() {
            Post(delegate {
                allowClose=true;
                Close();
            });
        }
        /// <summary>
        /// The gate is released only if this dialog acquired it. The owner is disabled while busy
        /// and re-enabled only if it was enabled before.
        /// </summary>
        private void SetBusy(bool value) {
            busy=value;
            if (!value && ownGate) { ownGate=false; SelfUpdateGate.End(); }
            close.Enabled=!value;
            close.AccessibleDescription=value ? T("更新进行中，暂时无法关闭软件", "Closing is unavailable while updating") : "";
            if (Owner != null && !Owner.IsDisposed) {
                if (value) { ownerWasEnabled=Owner.Enabled; Owner.Enabled=false; }
                else if (ownerWasEnabled) { Owner.Enabled=true; ownerWasEnabled=false; }
            }
        }
        /// <summary>
        /// Does nothing while busy, installing, after the runtime stopped or once disposed. If
        /// another update already holds SelfUpdateGate, it brings the open dialog forward instead.
        /// package and latestVersion are cleared so a new check decides them again.
        /// </summary>
        private void BeginOperation(bool download) {
            if (busy || installing || stoppedRuntime || IsDisposed) return;
            if (!SelfUpdateGate.TryBegin()) {
                ActivateCurrent();
                return;
            }
            ownGate=true;
            CancellationTokenSource source=new CancellationTokenSource();
            cancellation=source;
            CancellationToken token=source.Token;
            Interlocked.Exchange(ref cancelRequested, 0);
            int request=++operation;
            package=null; latestVersion=null;
            SetBusy(true); SetState("checking");
            // Worker path: check, compare, then stop at "ahead", "current" or "ready", or else
            // stage, download and hand off. An OperationCanceledException ends as FinishCancelled.
            // Any other exception shows manual mode with its message if this run is still current.
            // The token source is disposed whatever the outcome.
            ThreadPool.QueueUserWorkItem(delegate {
                try {
                    SelfUpdatePackage found=SelfUpdateDownload.Check(token);
                    token.ThrowIfCancellationRequested();
                    // System.Version throws on a malformed version string, which lands in the
                    // general catch and shows manual mode. Example: "1.4.0" against "1.3.9"
                    // compares as 1, so the update continues.
                    int comparison=new Version(found.Version).CompareTo(new Version(Core.VERSION));
                    if (comparison <= 0) { Post(delegate { if(AcceptCompletion(request,token)){latestVersion=found.Version;SetBusy(false);SetState(comparison<0?"ahead":"current");} }); return; }
                    if (!download) { Post(delegate { if(AcceptCompletion(request,token)){package=found;latestVersion=found.Version;SetBusy(false);SetState("ready");} }); return; }
                    // Stored on the field so a cancel or a manual fallback can delete it through
                    // CleanupDownload.
                    stagingDirectory=SelfUpdateInstaller.CreateStagingDirectory();
                    Post(delegate { if(AcceptProgress(request,token)){package=found;latestVersion=found.Version;SetState("downloading");} });
                    // Each progress report is posted separately and dropped once the run is
                    // cancelled or superseded.
                    string executable=SelfUpdateDownload.Download(found, stagingDirectory, delegate(SelfUpdateProgress p) {
                        Post(delegate { if (AcceptProgress(request,token)) ApplyProgress(p); });
                    }, token);
                    token.ThrowIfCancellationRequested();
                    Post(delegate {
                        if (!AcceptCompletion(request,token)) return;
                        if (install == null)
                            ShowManual(T("当前启动方式无法安装更新，请使用手动下载。", "This launch mode cannot install updates. Use a manual download."));
                        else {
                            // SetInstalling runs inline here, so cancel is already locked before
                            // install is called; an exception from install goes to ShowManual,
                            // which resets installing.
                            SetInstalling(T("正在安全停止守护并还原会话改动。请勿断电。", "Safely stopping the guard and restoring session changes. Keep the PC powered on."));
                            try { install(this, executable, found); } catch (Exception e) { ShowManual(e.Message); }
                        }
                    });
                } catch (OperationCanceledException) { Post(delegate { FinishCancelled(request); }); }
                catch (Exception e) { string message=e.Message; Post(delegate { if(AcceptCompletion(request,token)) ShowManual(message); }); }
                finally { source.Dispose(); }
            });
        }
        /// <summary>
        /// Progress is ignored without side effects for a stale, cancelled or installing run.
        /// </summary>
        private bool AcceptProgress(int request, CancellationToken token) {
            return operation==request && busy && !installing && Volatile.Read(ref cancelRequested)==0 && !token.IsCancellationRequested;
        }
        /// <summary>
        /// A stale result is ignored; a current result that arrives after a cancel request finishes
        /// the run as cancelled instead of being applied.
        /// </summary>
        private bool AcceptCompletion(int request, CancellationToken token) {
            if (operation != request || !busy || installing) return false;
            if (Volatile.Read(ref cancelRequested)!=0 || token.IsCancellationRequested) { FinishCancelled(request); return false; }
            return true;
        }
        /// <summary>
        /// The same guard as AcceptCompletion keeps this to one effect per run: when both a
        /// completion check and the OperationCanceledException handler call it, the second call
        /// finds busy already false.
        /// </summary>
        private void FinishCancelled(int request) {
            if (operation != request || !busy || installing) return;
            CleanupDownload();
            package=null; latestVersion=null;
            SetBusy(false); SetState("cancelled");
        }
        /// <summary>
        /// When idle it closes; during install it is ignored. Otherwise it flags and signals
        /// cancellation, and the button stays disabled as "Cancelling…" until FinishCancelled's
        /// SetState resets its text and enabled state.
        /// </summary>
        private void CancelOrClose() {
            if (!busy) { Close(); return; }
            if (installing) return;
            Interlocked.Exchange(ref cancelRequested, 1);
            CancellationTokenSource source=cancellation;
            if (source != null) {
                try { source.Cancel(); } catch (ObjectDisposedException) {}
            }
            cancel.Enabled=false; cancel.Text=T("正在取消…","Cancelling…");
        }
        private void CleanupDownload() {
            // The field is cleared first so repeated calls do nothing, and a cleanup error does
            // not stop the state change that follows.
            string path=stagingDirectory; stagingDirectory=null;
            if (String.IsNullOrEmpty(path)) return;
            try { SelfUpdateInstaller.CleanupStagingDirectory(path); } catch {}
        }
        /// <summary>
        /// A "Verifying" stage (any case) switches to an indeterminate bar; anything else is
        /// download progress. Example: 5242880 of 20971520 bytes gives 25%, "5.0 MB / 20.0 MB". A
        /// Total of 0 gives a marquee bar with only the received size.
        /// </summary>
        private void ApplyProgress(SelfUpdateProgress p) {
            if (p == null) return;
            bool verifying=String.Equals(p.Stage,"Verifying",StringComparison.OrdinalIgnoreCase);
            // SetState is called only on a change, because it resets the bar value and texts on
            // every call.
            if (state != (verifying ? "verifying" : "downloading")) SetState(verifying ? "verifying" : "downloading");
            if (verifying) {
                progress.Style=ProgressBarStyle.Marquee;
                progressTitle.Text=T("正在校验文件完整性与发布来源","Verifying file integrity and publisher");
                progressDetail.Text=T("下载完成不代表更新完成；验证后才会替换程序。","Download complete; installation starts only after verification.");
            } else {
                int percent=p.Total>0?Math.Min(100,Math.Max(0,(int)(p.Received*100.0/p.Total))):0;
                progress.Style=p.Total>0?ProgressBarStyle.Continuous:ProgressBarStyle.Marquee;
                progress.Value=percent;
                progressTitle.Text=T("下载更新包","Downloading update")+(p.Total>0?"  "+percent.ToString(CultureInfo.InvariantCulture)+"%":"");
                progressDetail.Text=Bytes(p.Received)+(p.Total>0?" / "+Bytes(p.Total):"");
                progress.AccessibleDescription=progressTitle.Text+" "+progressDetail.Text;
            }
        }
        private static string Bytes(long bytes) {
            // Negative sizes count as 0; 1048576 is 2^20 bytes per MB, with one decimal in
            // invariant culture.
            return (Math.Max(0,bytes)/1048576.0).ToString("0.0",CultureInfo.InvariantCulture)+" MB";
        }
        /// <summary>
        /// Every state change passes through here, so adding a state means updating each chain
        /// below; it ends with Arrange because text heights and visibility change.
        /// </summary>
        private void SetState(string value) {
            state=value; bool manual=value=="manual";
            bool progressVisible = value=="checking" || value=="downloading" || value=="verifying" || value=="installing";
            Text = manual ? T("Pavise 手动更新","Pavise manual update") : T("Pavise 软件更新","Pavise software update");
            caption.Text = "PAVISE  //  " + (manual ? T("手动更新","MANUAL UPDATE") : T("软件更新","SOFTWARE UPDATE"));
            // The final branch covers both "initial" and "checking".
            title.Text = manual ? T("手动更新", "Manual update") : value=="cancelled" ? T("更新已取消", "Update cancelled") : value=="ready" ? T("发现新版本", "Update available") : value=="ahead" ? T("无需更新", "No update needed","更新は不要です") : value=="current" ? T("已是最新版本", "You're up to date") : value=="downloading" ? T("正在下载更新", "Downloading update") : value=="verifying" ? T("正在校验更新包", "Verifying update") : value=="installing" ? T("正在准备安装", "Preparing installation") : T("正在检查更新", "Checking for updates");
            summary.Text = manual ? T("自动更新失败后已切换为手动更新，请选择下方下载入口。", "Automatic update failed. Choose a manual download below.") : value=="cancelled" ? T("操作已取消，原程序未变更。可以重新检查更新或关闭窗口。", "Operation cancelled; the original program is unchanged. Check again or close this window.") : value=="ahead" ? T("当前版本高于线上版本，无需更新。", "Your version is newer than the online release. No update is needed.", "現在のバージョンは公開版より新しいため、更新は不要です。") : value=="current" ? T("当前运行的是 Pavise v", "You are running Pavise v") + Core.VERSION : value=="ready" ? T("点击更新后自动下载、替换原 EXE 并启动新版；成功后删除旧版。", "Download, replace the original EXE and restart automatically; remove the old version after a successful start.") : value=="installing" ? T("正在安全停止运行，更新窗口将在程序退出后继续安装。", "Safely stopping Pavise. The updater will continue after the app exits.") : T("下载并校验完成后自动替换程序，然后重新启动。", "After download and verification, replace the program and restart.");
            // "ahead" shows the online version; otherwise an arrow and the new version appear only
            // when latestVersion is newer than the running one.
            versions.Text = T("当前 v", "Current v") + Core.VERSION + (value=="ahead" && !String.IsNullOrEmpty(latestVersion)?"   " + T("线上 v", "Online v","公開版 v") + latestVersion : UpdateChecker.IsNewer(latestVersion, Core.VERSION)?"   →   v"+latestVersion:"");
            progress.Visible = progressTitle.Visible = progressDetail.Visible = stages.Visible = progressVisible;
            reason.Visible = manual;
            // Manual download links appear both in "manual" and in "ready", where they are
            // secondary to the start button.
            quark.Visible = github.Visible = manual || value=="ready";
            quark.Kind = manual ? BtnKind.CTA : BtnKind.Normal;
            // In "ready" the panel carries a dim network hint; during progress it carries the
            // warning that closing is locked.
            lockPanel.Visible = progressVisible || value=="ready";
            notice.ForeColor = progressVisible ? Theme.Warning : Theme.Dim;
            notice.Text = progressVisible ? T("更新进行中，暂时无法关闭软件。\r\n主窗口、托盘退出与 Alt+F4 已锁定。", "Closing is unavailable while updating.\r\nThe main window, tray exit and Alt+F4 are locked.") : T("部分地区或网络环境可能无法自动更新。失败后本弹窗将切换为手动更新。", "Some regions or networks may not reach the update service. This dialog switches to manual downloads if it fails.");
            stages.Text = value=="installing" ? T("✓ 下载更新包    ✓ 校验文件    ● 准备替换    ○ 启动新版", "✓ Download    ✓ Verify    ● Prepare replacement    ○ Restart") : value=="verifying" ? T("✓ 下载更新包    ● 校验文件    ○ 替换程序    ○ 启动新版", "✓ Download    ● Verify    ○ Replace    ○ Restart") : T("● 下载更新包    ○ 校验文件    ○ 替换程序    ○ 启动新版", "● Download    ○ Verify    ○ Replace    ○ Restart");
            // Downloading starts continuous at 0; ApplyProgress may switch it to marquee when the
            // total size is unknown.
            progress.Style = value=="downloading" ? ProgressBarStyle.Continuous : ProgressBarStyle.Marquee;
            if (value=="downloading") progress.Value=0;
            progressTitle.Text = value=="checking" ? T("正在连接官方更新服务", "Connecting to the official update service") : value=="installing" ? T("正在等待安全退出回执", "Waiting for safe shutdown confirmation") : T("下载更新包", "Downloading update");
            progressDetail.Text = value=="checking" ? T("连接失败将显示夸克网盘与 GitHub 手动下载。", "If the connection fails, Quark and GitHub manual downloads will appear.") : value=="installing" ? T("此阶段无法取消。请勿断电。", "This stage cannot be cancelled. Keep the PC powered on.") : "";
            // Hidden during progress, when no update is needed, after the runtime stopped, and
            // when there is no install callback.
            start.Visible = !progressVisible && value!="current" && value!="ahead" && !stoppedRuntime && install != null;
            start.Kind = manual ? BtnKind.Normal : BtnKind.CTA;
            start.Text = value == "cancelled" ? T("重新检查", "Check again") : manual ? T("重试自动更新", "Retry automatic update") : T("立即更新", "Update now");
            cancel.Visible=true;
            cancel.Enabled = !installing;
            cancel.Text = stoppedRuntime ? T("退出 Pavise", "Exit Pavise") : progressVisible ? T("取消更新", "Cancel update") : manual || value=="cancelled" ? T("关闭", "Close") : value=="current" || value=="ahead" ? T("完成", "Done","完了") : T("稍后更新", "Later");
            // Mirrors busy, the same as SetBusy does, because SetState can run without SetBusy.
            close.Enabled=!busy;
            footer.Text = manual ? T("更新已停止，个人数据与恢复记录保留。", "Update stopped; personal data and recovery records retained.") : T("游戏库、白名单、个人设置与恢复记录将保留", "Your library, whitelist, settings and recovery records are retained");
            Arrange();
            Invalidate();
        }

        private void OpenManual(bool useQuark) {
            // Shell execute hands the address to the default handler. If that throws, manual mode
            // shows the address in the reason box so it can be copied.
            string url = useQuark ? App.ManualUpdateQuarkUrl : App.ManualUpdateGithubUrl;
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute=true }); if (useQuark) summary.Text=T("已打开官方下载页，请选择“夸克网盘”下载。", "Official download page opened. Select the Quark download there."); else summary.Text=T("已打开 GitHub 正式版本下载页。", "GitHub releases opened in your browser."); }
            catch { ShowManual(T("无法打开浏览器，请复制以下地址：", "Could not open a browser. Copy this address:") + "\r\n" + url); }
        }
        /// <summary>
        /// From a worker thread the action is queued with BeginInvoke and rechecks IsDisposed when
        /// it runs; on the UI thread it runs at once. BeginInvoke throws InvalidOperationException
        /// when no window handle exists, and such actions are dropped.
        /// </summary>
        private void Post(Action action) {
            if (IsDisposed) return;
            try {
                if (InvokeRequired) BeginInvoke((MethodInvoker)delegate { if (!IsDisposed) action(); });
                else action();
            } catch (InvalidOperationException) {}
        }
        private static int Measure(string text, Font font, int width) {
            // Height of word-wrapped text at the given width, with no '&' prefix handling and no
            // padding; the width is at least 1.
            return TextRenderer.MeasureText(text, font, new Size(Math.Max(1,width),int.MaxValue), TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak | TextFormatFlags.NoPadding).Height;
        }
        /// <summary>
        /// Stacks visible sections downward from a Y cursor, pins the footer and action buttons
        /// below them, then resizes the form to fit. The arranging flag stops the ClientSize change
        /// from re-entering through OnClientSizeChanged. The close check skips calls made before
        /// the buttons exist.
        /// </summary>
        private void Arrange() {
            if (arranging || close == null || ClientSize.Width <= 0) return;
            arranging=true;
            try{
            int pad=Theme.S(26), w=Math.Max(1,ClientSize.Width-pad*2), Y=Theme.S(66);
            caption.SetBounds(pad,Theme.S(17),Math.Max(1,w-Theme.S(36)),Theme.S(22));
            close.SetBounds(ClientSize.Width-Theme.S(48),Theme.S(10),Theme.S(32),Theme.S(30));
            title.SetBounds(pad,Y,w,Theme.S(36)); Y=title.Bottom+Theme.S(8);
            summary.SetBounds(pad,Y,w,Measure(summary.Text,summary.Font,w)); Y=summary.Bottom+Theme.S(17);
            versions.SetBounds(pad,Y,w,Theme.S(24)); Y=versions.Bottom+Theme.S(18);
            if (progress.Visible) {
                progressTitle.SetBounds(pad,Y,w,Theme.S(25)); progress.SetBounds(pad,progressTitle.Bottom+Theme.S(8),w,Theme.S(12));
                progressDetail.SetBounds(pad,progress.Bottom+Theme.S(9),w,Theme.S(32));
                stages.SetBounds(pad,progressDetail.Bottom+Theme.S(8),w,Measure(stages.Text,stages.Font,w)); Y=stages.Bottom+Theme.S(17);
            }
            // Clamped to between 65 and 112 scaled pixels; longer text scrolls inside the
            // read-only box.
            if (reason.Visible) { int h=Math.Min(Theme.S(112),Math.Max(Theme.S(65),Measure(reason.Text,reason.Font,w-Theme.S(20))+Theme.S(12))); reason.SetBounds(pad,Y,w,h); Y=reason.Bottom+Theme.S(16); }
            // The two download buttons split the width evenly around a 12-pixel gap.
            if (quark.Visible) { int half=(w-Theme.S(12))/2; quark.SetBounds(pad,Y,half,Theme.S(44)); github.SetBounds(pad+half+Theme.S(12),Y,half,Theme.S(44)); Y=quark.Bottom+Theme.S(18); }
            if (lockPanel.Visible) {
                // The text height plus 11 pixels of padding above and below inside the card.
                int h=Measure(notice.Text,notice.Font,w-Theme.S(24))+Theme.S(22);
                lockPanel.SetBounds(pad,Y,w,h);
                notice.SetBounds(Theme.S(12),Theme.S(11),w-Theme.S(24),h-Theme.S(22));
                Y=lockPanel.Bottom+Theme.S(16);
            }
            // Chinese gets narrower action buttons.
            int actionMax=Theme.S(Lang.Cur==LangId.Zh?126:164),actionH=Theme.S(36),footerH=Measure(footer.Text,footer.Font,w);
            // The footer sits 76 pixels above the current bottom but never above the content, so
            // long content pushes it and the buttons down.
            footer.SetBounds(pad,Math.Max(Y,ClientSize.Height-Theme.S(76)-footerH),w,footerH);
            int actionTop=footer.Bottom+Theme.S(14);
            // Both buttons share a width capped by actionMax or half the row; start is
            // right-aligned and cancel sits to its left. Alone, cancel takes the full actionMax
            // width on the right.
            if (start.Visible) {int aw=Math.Min(actionMax,(w-Theme.S(10))/2);start.SetBounds(ClientSize.Width-pad-aw,actionTop,aw,actionH);cancel.SetBounds(start.Left-Theme.S(10)-aw,actionTop,aw,actionH);}
            else cancel.SetBounds(ClientSize.Width-pad-actionMax,actionTop,actionMax,actionH);
            // The height is derived from the button row; when it differs, the form is resized and,
            // if visible, re-centred on its old bounds, so the centre stays where it was.
            int height=actionTop+actionH+Theme.S(22);
            if (ClientSize.Height != height) {
                Rectangle anchor=Bounds;
                bool reposition=Visible && StartPosition==FormStartPosition.CenterParent;
                ClientSize=new Size(ClientSize.Width,height);
                if (reposition) Location=CenteredLocation(anchor,Size,Screen.FromRectangle(anchor).WorkingArea);
            }
            } finally { arranging=false; }
        }
        protected override void OnClientSizeChanged(EventArgs e) { base.OnClientSizeChanged(e); Arrange(); }
        /// <summary>
        /// Draws a 1-pixel border, a 130-by-2 accent strip at the top left, and the divider under
        /// the caption row at 48.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (Pen pen=new Pen(Theme.Stroke)) e.Graphics.DrawRectangle(pen,0,0,ClientSize.Width-1,ClientSize.Height-1);
            using (SolidBrush accent=new SolidBrush(Theme.Accent)) e.Graphics.FillRectangle(accent,1,0,Theme.S(130),Theme.S(2));
            using (Pen pen=new Pen(Theme.Stroke)) e.Graphics.DrawLine(pen,1,Theme.S(48),ClientSize.Width-1,Theme.S(48));
        }
        /// <summary>
        /// Releasing capture and sending a non-client button-down on HTCAPTION makes Windows start
        /// a native window move, as on a real title bar.
        /// </summary>
        private void Drag(object sender, MouseEventArgs e) { if (e.Button==MouseButtons.Left) { Native.ReleaseCapture(); Native.SendMessage(Handle,Native.WM_NCLBUTTONDOWN,(IntPtr)Native.HTCAPTION,IntPtr.Zero); } }
        protected override void OnFormClosing(FormClosingEventArgs e) {
            // While busy, closing is refused unless it is a handoff or Windows is shutting down;
            // on shutdown the running operation is cancelled first.
            if (busy && !allowClose && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel=true; return; }
            if (e.CloseReason == CloseReason.WindowsShutDown && cancellation != null) {
                try { cancellation.Cancel(); } catch (ObjectDisposedException) {}
            }
            base.OnFormClosing(e);
        }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            // Escape is always consumed, but closes only when idle.
            if (keyData == Keys.Escape) { if (!busy) Close(); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }
        /// <summary>
        /// Clears the static instance. Unless this is a handoff, it cancels the running work and
        /// releases the gate and owner lock through SetBusy(false).
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (ReferenceEquals(current,this)) current=null;
                if (!allowClose) {
                    try { if (cancellation != null) cancellation.Cancel(); } catch (ObjectDisposedException) {}
                    SetBusy(false);
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Custom-drawn progress bar whose marquee is driven by a WinForms timer that runs only
        /// while the style is marquee, the control is visible and its handle exists.
        /// </summary>
        private sealed class UpdateMeter : Control {
            private readonly System.Windows.Forms.Timer activity;
            private ProgressBarStyle style;
            internal int Minimum = 0;
            internal int Maximum = 100;
            private int value;
            /// <summary>
            /// Cycles 25, 30 … 125, 0, 5 … in steps of 5, so the marquee position
            /// Width*(offset-25)/100 runs from -Width/4 to Width. Example width 400: offset 0 draws
            /// nothing, offset 75 fills 200 to 300.
            /// </summary>
            private int offset = 25;
            internal UpdateMeter() {
                SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
                AccessibleRole=AccessibleRole.ProgressBar; TabStop=false;
                activity=new System.Windows.Forms.Timer{Interval=55};
                activity.Tick += delegate { offset=(offset + 5) % 130; Invalidate(); };
            }
            /// <summary>
            /// Clamped into Minimum..Maximum before repainting.
            /// </summary>
            internal int Value { get { return value; } set { this.value=Math.Max(Minimum,Math.Min(Maximum,value)); Invalidate(); } }
            internal ProgressBarStyle Style { get { return style; } set { style=value;SyncActivity(); Invalidate(); } }
            /// <summary>
            /// Called on style, visibility and handle changes, so the timer never ticks for a
            /// hidden, handle-less or continuous bar.
            /// </summary>
            private void SyncActivity() {
                if (style==ProgressBarStyle.Marquee && Visible && IsHandleCreated) activity.Start();
                else activity.Stop();
            }
            protected override void OnVisibleChanged(EventArgs e) { base.OnVisibleChanged(e); SyncActivity(); }
            protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); SyncActivity(); }
            protected override void OnPaint(PaintEventArgs e) {
                using (SolidBrush back=new SolidBrush(Theme.Inset)) e.Graphics.FillRectangle(back,ClientRectangle);
                using (SolidBrush fill=new SolidBrush(Theme.Accent)) {
                    if (style==ProgressBarStyle.Marquee) {
                        int segment=Math.Max(1,Width/4);
                        int position=(int)(Width*((offset-25)/100.0));
                        e.Graphics.FillRectangle(fill,Math.Max(0,position),0,Math.Max(0,Math.Min(Width,position+segment)-Math.Max(0,position)),Height);
                    } else {
                        // The fill is proportional to value within the range, and the range counts
                        // as at least 1. Example: width 400 and value 25 of 0..100 fills 100
                        // pixels.
                        e.Graphics.FillRectangle(fill,0,0,(int)Math.Round(Width*(value-Minimum)/(double)Math.Max(1,Maximum-Minimum)),Height);
                    }
                }
            }
            protected override void Dispose(bool disposing) {
                // Stops and disposes the marquee timer with the control.
                if (disposing) { activity.Stop(); activity.Dispose(); }
                base.Dispose(disposing);
            }
        }
    }
}
