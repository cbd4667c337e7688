using System.Runtime.CompilerServices;
using DiskMap.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiskMap.Tests;

/// <summary>
/// Every DiskMap store lives under LocalApplicationData, which on Linux is XDG_DATA_HOME. It is pointed at a
/// fresh temp folder before any test touches DiskMap (SnapshotStore.Dir is read once), so no test sees the
/// real user profile. Tests run one at a time because the stores share those files.
/// </summary>
static class TestEnv
{
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "diskmap-tests-" + Guid.NewGuid().ToString("N")[..8]);
    public static string Data => Path.Combine(Root, "data", "DiskMap");

    [ModuleInitializer]
    internal static void Init()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
        Directory.CreateDirectory(Path.Combine(Root, "data"));
        Directory.CreateDirectory(Path.Combine(Root, "config"));
    }

    /// <summary>A fresh folder of its own for one test.</summary>
    public static string NewDir(string name)
    {
        var d = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(d);
        return d;
    }

    public static TreeNode Node(string path, long size, params TreeNode[] children) => new()
    {
        Name = path.TrimEnd('\\').Split('\\', '/')[^1], Path = path, Size = size,
        Files = children.Length == 0 ? 1 : children.Sum(c => c.Files), Children = children.ToList(),
    };

    public static void WriteFile(string path, int bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[bytes]);
    }
}
