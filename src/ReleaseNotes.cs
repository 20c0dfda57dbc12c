/*
 * Holds the in-app release notes, whose text is chosen per language by Lang.Cur, and tracks
 * through Settings whether the notes for the current version were seen. Current, HasUnseen and
 * MarkSeen all compare against one fixed version string, so Current returns null unless All has an
 * entry with that version.
 */
using System;

namespace PaviseApp
{
    sealed class ReleaseNote
    {
        public readonly string Version;
        public readonly string Date;
        /// <summary>
        /// Each item is an array of translations indexed by language number, with index 0 as the
        /// fallback.
        /// </summary>
        readonly string[][] items;
        readonly string[] introduction;

        public string Tag
        {
            get { return "v" + Version; }
        }

        public int Count
        {
            get { return items == null ? 0 : items.Length; }
        }

        public string Introduction
        {
            get
            {
                if (introduction == null || introduction.Length == 0) return "";
                int idx = Lang.Cur;
                // An out-of-range language index or an empty translation falls back to entry 0,
                // and a missing introduction gives "".
                if (idx < 0 || idx >= introduction.Length || string.IsNullOrEmpty(introduction[idx])) return introduction[0];
                return introduction[idx];
            }
        }

        public ReleaseNote(string version, string date, string[][] entries)
            : this(version, date, null, entries)
        {
        }

        public ReleaseNote(string version, string date, string[] opening, string[][] entries)
        {
            Version = version;
            Date = date;
            introduction = opening;
            items = entries;
        }

        /// <summary>
        /// Gives "" for an out-of-range index or empty item, so Item(-1) is "". With Lang.Cur 1, an
        /// item with two texts returns the second, while an item with one text returns the first.
        /// </summary>
        public string Item(int index)
        {
            if (items == null || index < 0 || index >= items.Length) return "";
            string[] langs = items[index];
            if (langs == null || langs.Length == 0) return "";
            int idx = Lang.Cur;
            if (idx < 0 || idx >= langs.Length || string.IsNullOrEmpty(langs[idx])) return langs[0];
            return langs[idx];
        }
    }

    static class ReleaseNotes
    {
        const string SeenKey = "LastSeenNotesVersion";

        /// <summary>
        /// Each inner array is one bullet, with its translations in language-index order, two per
        /// item here.
        /// </summary>
        public static readonly ReleaseNote[] All = new ReleaseNote[]{
            new ReleaseNote("3.3.1.2", "2026-11-16", new string[][]{
                new string[]{ "渲染线程调度默认开启，未选方案的游戏使用推荐的“游戏优先”；手动关过的游戏保持关闭。",
                    "Render thread scheduling is on by default; games without a chosen strategy use the recommended Game priority. Games you turned off stay off." },
                new string[]{ "调度开启时对局中锁定高性能 QoS；除专核强化外，各方案还会把游戏进程设为高优先级，退局恢复。",
                    "With scheduling on, the game keeps high-performance QoS during matches, and every strategy except Enhanced dedicated rendering also runs it at High; restored at game end." },
                new string[]{ "取消独立反作弊引擎：ACE 随普通后台治理，可在深度调优中逐游戏关闭；其他反作弊只保护。",
                    "The separate anti-cheat engine is gone: ACE is governed as ordinary background and can be turned off per game in advanced tuning; other anti-cheat software is only protected." },
                new string[]{ "微软后台和 WeGame 主进程并入普通后台治理；“激进”档会把后台收到少数核心上。",
                    "Microsoft background services and the WeGame main process are now ordinary background; Aggressive governance also confines background apps to a few cores." },
                new string[]{ "白名单新增内置语音软件（KOOK、YY、TeamSpeak、Mumble、Discord），并支持服务白名单。",
                    "Built-in whitelist for voice chat apps (KOOK, YY, TeamSpeak, Mumble, Discord), plus a service whitelist." },
                new string[]{ "恢复 AI 调优提示词（设置 → 常规）；多媒体调度恢复为独立开关，默认开启。",
                    "The AI tuning prompt is back (Settings → General); Multimedia scheduling is a separate switch again, on by default." },
                new string[]{ "不再恢复 1.x、2.x 版本及旧版反作弊、微软后台治理留下的改动，现值保持不变。",
                    "Changes left by 1.x/2.x builds and by the old anti-cheat and Microsoft background governance are no longer restored and keep their current values." },
                new string[]{ "降低运行开销，改进界面缩放。", "Lower runtime overhead and better UI scaling."}}),
        };

        public static ReleaseNote Current
        {
            get
            {
                // Linear search by version, ignoring letter case.
                foreach (ReleaseNote note in All)
                    if (string.Equals(note.Version, "3.3.1.2", StringComparison.OrdinalIgnoreCase)) return note;
                return null;
            }
        }

        public static bool HasUnseen
        {
            // A missing stored value loads as "", which never equals the version, so the notes
            // count as unseen until MarkSeen succeeds.
            get { return !string.Equals(Settings.LoadStr(SeenKey, ""), "3.3.1.2", StringComparison.OrdinalIgnoreCase); }
        }

        public static bool MarkSeen()
        {
            string stored;
            // Succeeds only if the durable save works and reading the value back gives the same
            // version; otherwise HasUnseen may stay true.
            return Settings.SaveStrDurable(SeenKey, "3.3.1.2")
                && Settings.TryLoadStr(SeenKey, out stored)
                && string.Equals(stored, "3.3.1.2", StringComparison.OrdinalIgnoreCase);
        }
    }
}
