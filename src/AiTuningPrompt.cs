using System;
using System.Text;

namespace PaviseApp {
    /// <summary>
    /// The text the user copies to an AI assistant: the task, this PC's configuration, the
    /// user's goals and the feature summary. Built locally; nothing is sent anywhere.
    /// </summary>
    internal static class AiTuningPrompt {
        internal static string Build(string hardware, string features, string goals) {
            if (string.IsNullOrWhiteSpace(features)) throw new ArgumentException("features");
            StringBuilder text = new StringBuilder();
            text.AppendLine("你是 Windows 游戏性能调优顾问。下面是我的电脑配置、我的需求，以及 Pavise（一款游戏性能调优工具）的全部功能和我当前的设置。");
            text.AppendLine("请只根据这些信息，告诉我在 Pavise 里哪些功能建议开启、哪些建议关闭、哪些保持不变，并说明理由、可能的副作用和需要重启的项目。");
            text.AppendLine("要求：只推荐下面列出的功能，不要编造不存在的选项；信息未知的项目请保持未知，不要推测；涉及降低系统安全防护、增加功耗或发热的建议请单独标明风险；按优先级给出，先给最值得做的几项。");
            text.AppendLine();
            text.AppendLine("## 本机配置");
            text.AppendLine((hardware ?? "").Trim().Length == 0 ? "未读取到" : hardware.Trim());
            text.AppendLine();
            text.AppendLine("## 我的游戏与需求");
            text.AppendLine(string.IsNullOrWhiteSpace(goals) ? "未填写；请按常见竞技与单机游戏的通用取舍给出建议。" : goals.Trim());
            text.AppendLine();
            text.AppendLine("## Pavise 功能与当前设置");
            text.Append(features.Trim());
            text.AppendLine();
            return text.ToString();
        }
    }
}
