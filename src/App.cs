/*
 * Collects the app's name, version, contact, site, update-feed and repository strings as
 * constants, plus two computed values: a changelog link that inserts "en/" when Lang.Cur is 1, and
 * the display version tag.
 */
namespace PaviseApp;

// 全部可调参数的统一入口:名称/版本/作者/联系/QQ群/网站/仓库/更新源
// 换名字、改版本、换作者时,只需改这个文件。
static class App
{
    public const string DisplayName = "PAVISE AUTO";
    public const string Version     = "3.3.1.2";
    public const string Author      = "demo-author";
    public const string AuthorEmail = "author@mail.example";
    // 官方 QQ 群。
    public const string QqGroup     = "100000001"; // 群1
    public const string QqGroup2    = "100000002"; // 群2
    public const string QqGroup3    = "100000003"; // 群3
    public const string QqGroup4    = "100000004"; // 群4
    public const string QqGroup5    = "100000005"; // 群5
    // 抖音号展示值。
    public const string Douyin      = "10000000000";
    // 官方网站。
    public const string WebsiteUrl  = "https://pavise.example/";
    // 备用站点。
    public const string WebsiteFallbackUrl = "https://pavise-mirror.example/";
    // 版本通知源:version.json。
    public const string VersionFeedUrl = "https://pavise.example/version.json";
    /// <summary>
    /// Same "version.json" path as VersionFeedUrl, on the backup site.
    /// </summary>
    public const string VersionFeedFallbackUrl = "https://pavise-mirror.example/version.json";
    // GitHub 仓库。
    public const string RepoName    = "example-owner/Pavise-Game";
    /// <summary>
    /// Built only from constants, so it stays a const and ManualUpdateGithubUrl can be derived from
    /// it at compile time.
    /// </summary>
    public const string RepoUrl     = "https://github.com/" + RepoName;
    // 网站更新失败后的人工下载入口:
    // 带 #latest 供浏览器跳转/高亮。
    public const string ManualUpdateQuarkUrl  = WebsiteUrl + "changelog/#latest";
    // “新版 Release”指 GitHub 仓库发布页。
    public const string ManualUpdateGithubUrl = RepoUrl + "/releases/latest";
    // 更新/使用说明默认按界面语言指向站内对应语言版 changelog;英文版带 /en/。
    public static string ChangelogUrl => WebsiteUrl + (Lang.Cur == 1 ? "en/" : "") + "changelog/#latest";
    // 界面只读取内建版本常量,避免运行时依赖额外文件。
    public static string VersionTag  { get { return "v" + Version; } }
}
