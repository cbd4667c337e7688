/*
 * Reads an update-feed URL from the first line of a local text file, fetches that JSON feed, and
 * compares its version with the running assembly's version. `Check` uses `TryGetFeedUrl` and, when
 * the feed is newer, returns an `UpdateInfo`, which `DownloadAndExtract` turns into a downloaded
 * zip, an extracted folder and the path of the EXE inside it. `Secure` gates both URLs. All
 * network calls block until done.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace DiskMap.Windows;

/// <summary>应用自更新：从更新源 feed（JSON）取最新版本 + zip 链接，下载解压到
/// %LOCALAPPDATA%\DiskMap\updates\DiskMap-&lt;ver&gt;，返回其中的 EXE 路径。
/// feed 默认位置：%LOCALAPPDATA%\DiskMap\update-feed.txt（写更新源 URL）。</summary>
public static class Updater
{
    public sealed record UpdateInfo(string Version, string Url, string Note);

    static string FeedPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "update-feed.txt");
    static string UpdatesDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "updates");

    public static string CurrentVersion => System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";

    /// <summary>读 feed 配置（URL）。无配置返回 null。</summary>
    public static string? TryGetFeedUrl()
    {
        // Trim, split and trim again take the first line and drop a trailing '\r' from Windows
        // line endings; any read error counts as no feed.
        try { return File.Exists(FeedPath) ? File.ReadAllText(FeedPath).Trim().Split('\n')[0].Trim() : null; }
        catch { return null; }
    }

    /// <summary>检查是否有新版。null = 没新版或失败，reason 给提示。</summary>
    public static UpdateInfo? Check(out string reason)
    {
        reason = "";
        var feedUrl = TryGetFeedUrl();
        if (string.IsNullOrEmpty(feedUrl)) { reason = "未配置更新源（%LOCALAPPDATA%\\DiskMap\\update-feed.txt 第一行填 feed URL）"; return null; }
        try
        {
            if (!Secure(feedUrl)) throw new InvalidOperationException("更新源须用 HTTPS");
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
            var s = http.GetStringAsync(feedUrl).GetAwaiter().GetResult();
            using var j = JsonDocument.Parse(s);
            // A missing "version" or "url" makes `GetProperty` throw, which the catch below
            // reports as a failed check.
            var ver = j.RootElement.GetProperty("version").GetString() ?? "";
            var url = j.RootElement.GetProperty("url").GetString() ?? "";
            var note = j.RootElement.TryGetProperty("note", out var n) ? n.GetString() ?? "" : "";
            // Versions compare numerically, not as text: "1.10.0" is newer than "1.9.0". An
            // unparsable version also ends up in the catch.
            if (Version.Parse(ver) > Version.Parse(CurrentVersion))
                return new UpdateInfo(ver, url, note);
            reason = $"已是最新（{CurrentVersion}）";
            return null;
        }
        catch (Exception ex) { reason = "检查失败：" + ex.Message; return null; }
    }

    /// <summary>下载 zip 并解压到 updates 目录，返回 EXE 路径。失败抛异常。</summary>
    public static string DownloadAndExtract(UpdateInfo info)
    {
        if (!Secure(info.Url)) throw new InvalidOperationException("下载地址须用 HTTPS");
        var target = Path.Combine(UpdatesDir, $"DiskMap-{info.Version}");
        var exe = Path.Combine(target, "DiskMap.exe");
        // A finished extraction is reused without downloading again.
        if (File.Exists(exe)) return exe;            // 已下过
        Directory.CreateDirectory(UpdatesDir);
        var zipPath = Path.Combine(UpdatesDir, $"DiskMap-{info.Version}.zip");
        using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
        using (var fs = File.Create(zipPath))
        using (var stream = http.GetStreamAsync(info.Url).GetAwaiter().GetResult())
            stream.CopyTo(fs);
        // Any leftover folder is removed first, because `ExtractToDirectory` throws when a file it
        // writes already exists.
        if (Directory.Exists(target)) Directory.Delete(target, true);
        ZipFile.ExtractToDirectory(zipPath, target);
        // The path assumes the archive holds DiskMap.exe at its root.
        return exe;
    }

    /// <summary>Feed and archive come over HTTPS; plain HTTP only from this machine itself.</summary>
    static bool Secure(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.IsLoopback);
}
