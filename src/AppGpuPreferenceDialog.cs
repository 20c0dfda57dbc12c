using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PaviseApp {
/// <summary>
/// Application GPU preferences: the apps AppGpuPreferenceManager has recorded, each with its state
/// and current preference. Add sets a picked exe to power saving (after a confirmation when it has
/// another preference); Restore puts back the selected app's original and Forget drops a pending or
/// outside-changed record.
/// </summary>
internal sealed class AppGpuPreferenceDialog : Form {
    private static readonly string[] States = {
        "已设为省电|Set to power saving", "原本即为省电|Already power saving", "已被外部更改|Changed outside Pavise",
        "写入待核实|Write unconfirmed", "恢复待核实|Restore unconfirmed", "程序已不存在|Program missing"
    };
    private static readonly string[] Preferences = { "由 Windows 决定|Let Windows decide", "省电|Power saving", "高性能|High performance" };

    private readonly AppGpuPreferenceManager manager;
    private readonly TechListBox list = new TechListBox { Name = "AppGpuPreferenceList" };
    private readonly Label status = new Label { Name = "AppGpuPreferenceStatus", AutoEllipsis = true, UseMnemonic = false };
    private readonly PillButton add, restore, forget;
    private List<AppGpuPreferenceEntry> entries = new List<AppGpuPreferenceEntry>();

    internal AppGpuPreferenceDialog(AppGpuPreferenceManager manager) {
        this.manager = manager;
        Text = Lang.T("set.apppref");
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = ShowInTaskbar = false;
        BackColor = Theme.Card; ForeColor = Theme.Fg; Font = Theme.UI(9.5f);
        ClientSize = new Size(Theme.S(560), Theme.S(360));
        int pad = Theme.S(16), width = ClientSize.Width - 2 * pad, buttonTop = ClientSize.Height - pad - Theme.S(34);
        Theme.StyleList(list, true);
        list.BackColor = Theme.Inset;
        list.ItemHeight = Theme.S(28);
        list.SetBounds(pad, pad, width, buttonTop - Theme.S(44) - pad);
        list.SelectedIndexChanged += (s, e) => ShowSelection();
        status.SetBounds(pad, list.Bottom + Theme.S(8), width, Theme.S(28));
        add = new PillButton(Lang.T("btn.add"), BtnKind.Primary) { Name = "AppGpuPreferenceAdd" };
        restore = new PillButton(PerformanceDrawer.Words("恢复原偏好|Restore"), BtnKind.Secondary) { Name = "AppGpuPreferenceRestore" };
        forget = new PillButton(PerformanceDrawer.Words("忘记记录|Forget"), BtnKind.Ghost) { Name = "AppGpuPreferenceForget" };
        int x = pad;
        foreach (PillButton button in new[] { add, restore, forget }) {
            button.SetBounds(x, buttonTop, Theme.S(140), Theme.S(34));
            x = button.Right + Theme.S(10);
        }
        add.Click += (s, e) => {
            using (OpenFileDialog pick = new OpenFileDialog { Title = Text, Filter = "EXE|*.exe" })
                if (pick.ShowDialog(this) == DialogResult.OK) Add(pick.FileName);
        };
        restore.Click += (s, e) => Report(manager.Restore(Selected.ExePath), Lang.T("apppref.nextlaunch"));
        forget.Click += (s, e) => Report(manager.Forget(Selected.ExePath), "");
        Controls.AddRange(new Control[] { list, status, add, restore, forget });
        Reload();
    }

    private AppGpuPreferenceEntry Selected { get { return list.SelectedIndex < 0 ? null : entries[list.SelectedIndex]; } }

    /// <summary>Add after the exe is picked: Preview, a confirmation when another preference would be replaced, Apply.</summary>
    internal void Add(string path) {
        AppGpuPreferenceChange change;
        AppGpuPreferenceResult result = manager.Preview(path, out change);
        if (result == AppGpuPreferenceResult.NeedsConfirmation && MessageBox.Show(this,
            PerformancePolicy.Text(change.Name + " 当前的显卡偏好为「" + Preference(change.CurrentPreference) + "」，改为省电？",
                change.Name + " currently has the GPU preference \"" + Preference(change.CurrentPreference) + "\". Change it to power saving?"),
            Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
        if (change != null) result = manager.Apply(change, true);
        Report(result, Lang.T("apppref.nextlaunch"));
    }

    private void Report(AppGpuPreferenceResult result, string done) {
        Reload();
        status.ForeColor = result == AppGpuPreferenceResult.Success ? Theme.Accent : Theme.Warning;
        switch (result) {
            case AppGpuPreferenceResult.Success: status.Text = done; break;
            case AppGpuPreferenceResult.Unsupported: status.Text = Lang.T("lock.na"); break;
            case AppGpuPreferenceResult.AlreadyPresent: status.Text = PerformanceDrawer.Words("该程序已在列表中|This program is already listed"); break;
            case AppGpuPreferenceResult.InvalidPath: status.Text = PerformanceDrawer.Words("请选择存在的 EXE 程序|Choose an existing EXE program"); break;
            case AppGpuPreferenceResult.Changed: status.Text = PerformanceDrawer.Words("偏好已被外部更改，未改动|The preference was changed outside Pavise and was left alone"); break;
            default: status.Text = Lang.T("env.graphics.failed"); break;
        }
    }

    private void Reload() {
        entries = manager.Entries();
        list.Items.Clear();
        foreach (AppGpuPreferenceEntry entry in entries)
            list.Items.Add(entry.Name + " · " + PerformanceDrawer.Words(States[(int)entry.State]) + " · "
                + (entry.ReadFailed ? Lang.T("env.graphics.unknown") : Preference(entry.CurrentPreference)));
        if (list.Items.Count > 0) list.SelectedIndex = 0;
        ShowSelection();
    }

    private void ShowSelection() {
        restore.Enabled = Selected != null;
        forget.Enabled = Selected != null && Selected.CanForget;
    }

    private static string Preference(string value) {
        int index;
        return PerformanceDrawer.Words(int.TryParse(value, out index) && index >= 0 && index < Preferences.Length ? Preferences[index] : "未设置|Not set");
    }
}
}
