using System.Text.Json;

namespace DiskMap.Core;

/// <summary>扫描缓存：最后一次完整扫描的树存成一个 JSON，下次启动先亮相，再后台重扫。</summary>
public static class ScanService
{
    public static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "scan-cache.json");

    /// <summary>上次扫完的树（已染色）；没有或读不出 → null。</summary>
    public static TreeNode? TryLoadCache()
    {
        // A corrupt or unreadable cache returns null, the same as having no cache at all.
        try { return File.Exists(CachePath) ? TreeLoader.Load(CachePath) : null; }
        catch { return null; }
    }

    /// <summary>先写临时文件再替换，写一半失败不会弄坏上一份缓存。</summary>
    public static void SaveCache(TreeNode tree)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
            var tmp = CachePath + ".tmp";
            // The whole tree is serialized into one string in memory before anything is written.
            File.WriteAllText(tmp, JsonSerializer.Serialize(tree));
            File.Move(tmp, CachePath, true);
        }
        catch { /* 缓存只是加速，写不进不影响扫描 */ }
    }
}
