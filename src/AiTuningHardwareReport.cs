using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PaviseApp {
    /// <summary>
    /// This PC's configuration as plain text for the AI tuning prompt: the overview's hardware
    /// read (processor, memory, graphics, the display the window is on), Windows build, fixed
    /// drives and battery. A value that could not be read says so instead of guessing; no
    /// paths, serial numbers or user names are included.
    /// </summary>
    internal static class AiTuningHardwareReport {
        private const string Unknown = "未知";

        internal static string Read(string displayDevice) {
            StringBuilder text = new StringBuilder();
            OverviewHardwareInfo info = null;
            try { using (OverviewTelemetryReader reader = new OverviewTelemetryReader()) info = reader.ReadHardware(displayDevice); }
            catch (Exception) { }
            if (info == null) info = new OverviewHardwareInfo();
            text.Append("[处理器] ").Append(Or(info.CpuName)).Append("；物理核 ").Append(Count(info.PhysicalCores))
                .Append("；逻辑处理器 ").Append(Count(info.LogicalProcessors > 0 ? info.LogicalProcessors : Environment.ProcessorCount)).Append('\n');
            text.Append("[内存] ").Append(Bytes(info.InstalledMemoryBytes)).Append("；").Append(Or(info.MemoryType))
                .Append("；").Append(info.MemorySpeedMts > 0 ? info.MemorySpeedMts.ToString(CultureInfo.InvariantCulture) + " MT/s" : "频率" + Unknown).Append('\n');
            text.Append("[显卡] ").Append(Or(info.GpuName)).Append("；显存 ").Append(Bytes(info.GpuMemoryBytes)).Append('\n');
            text.Append("[显示器] ").Append(info.DisplayWidth > 0 && info.DisplayHeight > 0 ? info.DisplayWidth + "×" + info.DisplayHeight : "分辨率" + Unknown)
                .Append(" @ ").Append(info.DisplayRefreshRate > 0 ? info.DisplayRefreshRate + " Hz" : "刷新率" + Unknown).Append('\n');
            int build = 0;
            try { build = Native.OsBuild(); } catch (Exception) { }
            text.Append("[系统] Windows 内部版本 ").Append(build > 0 ? build.ToString(CultureInfo.InvariantCulture) : Unknown)
                .Append("；").Append(Environment.Is64BitOperatingSystem ? "64 位" : "32 位").Append('\n');
            text.Append("[本地磁盘] ");
            int drives = 0;
            try {
                foreach (DriveInfo drive in DriveInfo.GetDrives()) {
                    if (drive.DriveType != DriveType.Fixed || !drive.IsReady) continue;
                    text.Append(drives++ == 0 ? "" : "，").Append(drive.Name.TrimEnd('\\', '/')).Append(' ').Append(drive.DriveFormat).Append(' ')
                        .Append(Bytes((ulong)drive.TotalSize)).Append("（可用 ").Append(Bytes((ulong)drive.AvailableFreeSpace)).Append('）');
                }
            } catch (Exception) { }
            text.Append(drives == 0 ? Unknown : "").Append('\n');
            string battery;
            try { battery = Native.HasSystemBattery() ? "有（笔记本或掌机）" : "无"; } catch (Exception) { battery = Unknown; }
            text.Append("[电池] ").Append(battery).Append('\n');
            return text.ToString();
        }

        private static string Or(string value) { return string.IsNullOrWhiteSpace(value) ? Unknown : value.Trim(); }
        private static string Count(int value) { return value > 0 ? value.ToString(CultureInfo.InvariantCulture) : Unknown; }
        private static string Bytes(ulong value) {
            return value == 0 ? Unknown : (value / 1073741824.0).ToString(value >= 10UL * 1073741824 ? "0" : "0.0", CultureInfo.InvariantCulture) + " GB";
        }
    }
}
