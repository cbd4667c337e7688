using System.Text.Json;

namespace DiskMap.Core;

/// <summary>
/// 用户归因覆盖：你对某个归因的选择，持久化保存，优先于自动归因。
/// 不更改文件位置——纯展示层的修正，随时可撤销。
///
/// 覆盖按“文件夹路径”绑定：重扫得到的新 TreeNode 会同样匹配这个路径。
/// </summary>
public static class AttributionOverrides
{
    /// <summary>明确标记为“来源不明”时写入的值（路径 → 此值），优先于自动归因。</summary>
    public const string UnknownMarker = "-";

    static readonly JsonSerializerOptions Opts = new() { WriteIndented = true };

    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DiskMap", "attr-overrides.json");

    // ------------------------------------------------------------- 读写

    /// <summary>path（TrimEnd('\\')）→ 软件名；值为 "-" 表示强制归入“来源不明”。空表 = 没有覆盖。</summary>
    public static Dictionary<string, string> Load(bool forWrite = false)
    {
        try
        {
            // A missing, unreadable or malformed file all yield an empty map, i.e. no overrides.
            // Set and Clear pass forWrite: a file they can't read throws instead, so it is never
            // overwritten with only their one change.
            if (!File.Exists(FilePath)) return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(FilePath), Opts)
                   ?? new Dictionary<string, string>();
        }
        catch when (!forWrite) { return new Dictionary<string, string>(); }
    }

    public static void Save(Dictionary<string, string> map)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Write failures are swallowed, so callers get no signal that the save failed.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(map, Opts));
        }
        catch { }
    }

    // ------------------------------------------------------------- 选项

    /// <summary>用户强制选择：把该节点记为归属软件名（或 "-"=来源不明）。</summary>
    public static void Set(string path, string software)
    {
        // Every change reloads and rewrites the whole file; one that can't be read is left alone.
        Dictionary<string, string> map;
        try { map = Load(forWrite: true); } catch { return; }
        // A blank name is stored as the unknown marker. Only trailing backslashes are trimmed from
        // the key.
        map[path.TrimEnd('\\')] = string.IsNullOrWhiteSpace(software) ? UnknownMarker : software;
        Save(map);
    }

    /// <summary>清除该节点的覆盖：（重新）采用规则判定。</summary>
    public static void Clear(string path)
    {
        Dictionary<string, string> map;
        try { map = Load(forWrite: true); } catch { return; }
        map.Remove(path.TrimEnd('\\'));
        Save(map);
    }
}
