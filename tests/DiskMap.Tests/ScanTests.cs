using System.Text.Json;
using DiskMap.Core;

namespace DiskMap.Tests;

public class ScanTests
{
    /// <summary>
    /// A depth-first search that returns the first node whose path matches exactly, or null.
    /// </summary>
    static TreeNode? Find(TreeNode n, string path) =>
        n.Path == path ? n : n.Children.Select(c => Find(c, path)).FirstOrDefault(x => x != null);

    [Fact]
    public void FullScanFindsAFolderWithItsSizeAndFiles()
    {
        // A 1 TiB sparse file makes the folder large enough to stay out of every top-12 fold on the way down.
        var dir = Path.Combine(Path.GetTempPath(), "diskmap-scan-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        try
        {
            // SetLength makes a sparse file, so 1 TiB of logical size uses almost no disk.
            using (var fs = File.Create(Path.Combine(dir, "big.bin"))) fs.SetLength(1L << 40);
            File.WriteAllBytes(Path.Combine(dir, "small.txt"), new byte[100]);

            var tree = Scanner.Scan();

            var node = Find(tree, dir);
            Assert.NotNull(node);
            // The size counted is the logical length, 1 TiB + 100, not the space the file takes on
            // disk.
            Assert.Equal((1L << 40) + 100, node!.Size);
            Assert.Equal(2, node.Files);
            Assert.True(tree.Size >= node.Size);
            // TopN + 1 leaves room for the one node that the rest are folded into.
            Assert.All(tree.Children, d => Assert.True(d.Children.Count <= new ScanOptions().TopN + 1));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void ScanStopsWhenCancelled()
    {
        using var cts = new CancellationTokenSource();
        // The token is already cancelled, so the scan has to throw before it walks anything.
        cts.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() => Scanner.Scan(ct: cts.Token));
    }

    [Fact]
    public void TreeJsonLoadPaintsKindAndDisplayKind()
    {
        var json = Path.Combine(TestEnv.NewDir("tree"), "tree.json");
        File.WriteAllText(json, """
        {"name":"C:","path":"C:\\","size":300,"children":[
          {"name":"Windows","path":"C:\\Windows","size":100},
          {"name":"Users","path":"C:\\Users","size":200,"children":[
            {"name":"bob","path":"C:\\Users\\bob","size":50},
            {"name":"Steam","path":"C:\\Users\\Steam","size":150}]}]}
        """);

        var root = TreeLoader.Load(json);

        var users = root.Children[1];
        Assert.Equal("system", root.Children[0].Kind);
        Assert.Equal("user", users.Kind);
        Assert.Equal("user", users.Children[0].Kind);        // no rule of its own: inherits
        Assert.Equal("game", users.Children[1].Kind);
        // Steam's 150 of the 200 bytes are game, so game wins the display kind over the node's own
        // kind, user.
        Assert.Equal("game", users.DisplayKind);             // most bytes below it are game
        Assert.Equal("game", root.DisplayKind);
    }

    [Fact]
    public void ScanCacheLoadsBackPaintedAndACorruptOneGivesNull()
    {
        var tree = TestEnv.Node(@"", 300, TestEnv.Node(@"C:\", 300, TestEnv.Node(@"C:\Windows", 120), TestEnv.Node(@"C:\Temp", 180)));

        ScanService.SaveCache(tree);
        var back = ScanService.TryLoadCache();

        Assert.NotNull(back);
        Assert.Equal(300, back!.Size);
        Assert.Equal(new long[] { 120, 180 }, back.Children[0].Children.Select(c => c.Size));
        Assert.Equal("system", back.Children[0].Children[0].Kind);
        // Temp's 180 is more than Windows' 120, so the drive shows as temp.
        Assert.Equal("temp", back.Children[0].DisplayKind);

        File.WriteAllText(ScanService.CachePath, "{ not json");
        Assert.Null(ScanService.TryLoadCache());
        File.Delete(ScanService.CachePath);
        // A missing cache file gives null as well.
        Assert.Null(ScanService.TryLoadCache());
    }
}
