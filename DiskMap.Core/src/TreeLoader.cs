/*
 * Defines the node shape of a saved directory tree and loads one from JSON, matching property
 * names case-insensitively. It then passes the whole tree to Semantics.Paint and then
 * Semantics.AssignDisplayKinds before returning it.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DiskMap.Core;

public sealed class TreeNode
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
    public long Files { get; set; }
    public List<TreeNode> Children { get; set; } = new();
    public string Kind { get; set; } = "other";

    /// <summary>展示用种类,装载时由 Semantics.AssignDisplayKinds 派生,不参与序列化。</summary>
    [JsonIgnore]
    public string? DisplayKind { get; set; }
    [JsonIgnore]
    public bool HasChildren => Children.Count > 0;
}

/// <summary>加载扫描好的 tree.json,并在装载时给节点标注种类。</summary>
public static class TreeLoader
{
    static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive = true };

    public static TreeNode Load(string jsonPath)
    {
        using var fs = File.OpenRead(jsonPath);
        var root = JsonSerializer.Deserialize<TreeNode>(fs, Options)
                  ?? throw new InvalidDataException("树数据为空: " + jsonPath);
        Semantics.Paint(root, null);
        Semantics.AssignDisplayKinds(root);
        return root;
    }
}
