using System.Diagnostics;
using DiskMap.Core;
using DiskMap.Windows;
using static DiskMap.Tests.TestEnv;

namespace DiskMap.Tests;

/// <summary>Clean and merge: plan, preview, execute into quarantine or the merge target, then undo the batch.</summary>
public class OpsTests
{
    const long MB = 1L << 20;

    [Fact]
    public void CleanPlansPreviewsQuarantinesAndUndoes()
    {
        var work = NewDir("clean");
        var cwd = Environment.CurrentDirectory;
        // Ops builds quarantine targets from Windows paths; a Linux absolute source would come back from
        // Path.Combine as itself, so the source here is relative to a temp working folder. The planner reads the
        // last backslash segment and Ops.Move needs a parent folder, hence "proj/" plus a Windows-style leaf.
        var name = Path.Combine("proj", @"cache\npm-cache");
        WriteFile(Path.Combine(work, name, "pkg.tgz"), 64);
        var root = Node("", 0, Node("D:", 0, Node(name, 600 * MB), Node(@"D:\x\Cache", 100 * MB)), Node(@"D:\$RECYCLE.BIN", 3));

        var plans = Planner.Build(root);
        Assert.Equal(new[] { (OpKind.Quarantine, name, true), (OpKind.EmptyRecycleBin, @"D:\$RECYCLE.BIN", false) },
                     plans.Select(p => (p.Kind, p.Source, p.Reversible)));   // the 100 MB cache is under the 500 MB bar

        Environment.CurrentDirectory = work;
        string? stampDir = null;
        try
        {
            var reversible = plans.Where(p => p.Reversible).ToList();
            Assert.Equal((1, 0), (Ops.Execute(reversible, dryRun: true).Applied, Ops.Execute(reversible, dryRun: true).Failures.Count));
            Assert.True(Directory.Exists(name));                               // a preview moves nothing

            var (applied, fails) = Ops.Execute(reversible, false, "clean-batch");
            Assert.Equal((1, 0), (applied, fails.Count));
            Assert.False(Directory.Exists(name));
            var logged = Ops.LoadLog().Last();
            Assert.Equal(("clean-batch", OpKind.Quarantine), (logged.Batch, logged.Kind));
            Assert.StartsWith(Ops.QuarantineRoot, logged.Target);
            Assert.True(File.Exists(Path.Combine(logged.Target, "pkg.tgz")));
            stampDir = Path.Combine(Ops.QuarantineRoot, Path.GetRelativePath(Ops.QuarantineRoot, logged.Target).Split('/')[0]);

            Assert.Equal("clean-batch", Ops.LatestBatch());
            var (undone, undoFails) = Ops.UndoLatestBatch();
            Assert.Equal((1, 0), (undone, undoFails.Count));
            Assert.True(File.Exists(Path.Combine(name, "pkg.tgz")));
            Assert.DoesNotContain(Ops.LoadLog(), e => e.Batch == "clean-batch");
        }
        finally
        {
            Environment.CurrentDirectory = cwd;
            if (stampDir != null && Directory.Exists(stampDir) && !Directory.EnumerateFiles(stampDir, "*", SearchOption.AllDirectories).Any())
                Directory.Delete(stampDir, true);
        }
    }

    [Fact]
    public void MergeFindsLookAlikeFoldersMovesThemTogetherAndUndoes()
    {
        var parent = NewDir("merge");
        WriteFile(Path.Combine(parent, "Photos", "a.jpg"), 10);
        WriteFile(Path.Combine(parent, "photo", "b.jpg"), 20);
        WriteFile(Path.Combine(parent, "photo", "a.jpg"), 30);            // clashes with Photos/a.jpg
        WriteFile(Path.Combine(parent, "Photo-s", "c.jpg"), 40);
        Directory.CreateDirectory(Path.Combine(parent, "Music"));
        var root = Node("", 0, Node(parent, 100, Node(Path.Combine(parent, "Photo-s"), 40), Node(Path.Combine(parent, "Photos"), 10)));

        var groups = MergeFinder.Find(root);
        var g = Assert.Single(groups);
        Assert.Equal(new[] { ("Photo-s", true), ("Photos", true), ("photo", false) }, g.Dirs.Select(d => (d.Name, d.SizeKnown)));

        var target = Path.Combine(parent, "Photos");
        var plans = g.Dirs.Where(d => d.Path != target).SelectMany(d => Ops.MergePlan(d.Path, target)).ToList();
        var preview = Ops.Execute(plans, dryRun: true);
        Assert.Contains(preview.Failures, f => f.Contains("a.jpg") && f.Contains("目标已存在"));
        File.Delete(Path.Combine(parent, "photo", "a.jpg"));
        plans = g.Dirs.Where(d => d.Path != target).SelectMany(d => Ops.MergePlan(d.Path, target)).ToList();

        var (applied, fails) = Ops.Execute(plans, false, "merge-batch");
        Assert.Equal((4, 0), (applied, fails.Count));                          // two moves, two emptied folders removed
        Assert.Equal(new[] { "a.jpg", "b.jpg", "c.jpg" }, Directory.GetFiles(target).Select(Path.GetFileName).Order());
        Assert.False(Directory.Exists(Path.Combine(parent, "photo")));

        var (undone, undoFails) = Ops.UndoLatestBatch();
        Assert.Equal((4, 0), (undone, undoFails.Count));
        Assert.True(File.Exists(Path.Combine(parent, "photo", "b.jpg")));
        Assert.True(File.Exists(Path.Combine(parent, "Photo-s", "c.jpg")));
        Assert.Equal(new[] { "a.jpg" }, Directory.GetFiles(target).Select(Path.GetFileName));

        var logFile = Path.Combine(Data, "ops-log.json");
        var cut = File.ReadAllText(logFile)[..^2];                             // a log cut off mid-write
        File.WriteAllText(logFile, cut);
        Assert.Equal((0, 1), (Ops.Execute(plans, false, "again").Applied, Ops.Execute(plans, false, "again").Failures.Count));
        Assert.Equal(cut, File.ReadAllText(logFile));                          // nothing ran unlogged, the log is left alone
        File.Delete(logFile);
    }

    [Fact]
    public void MoveNeverOverwritesAndReportsAMissingSource()
    {
        var d = NewDir("move");
        WriteFile(Path.Combine(d, "a", "x"), 1);
        Directory.CreateDirectory(Path.Combine(d, "b"));
        Assert.False(Ops.Move(Path.Combine(d, "a"), Path.Combine(d, "b"), out var err));
        Assert.Contains("目标已存在", err);
        Assert.False(Ops.Move(Path.Combine(d, "none"), Path.Combine(d, "c"), out err));
        Assert.Equal("源不存在", err);
        Assert.True(File.Exists(Path.Combine(d, "a", "x")));

        // A relative source and an absolute target count as two volumes. x can't be deleted, as a file held
        // open is on Windows (root needs the immutable flag here): the step fails and leaves the source whole.
        WriteFile(Path.Combine(d, "a", "sub", "y"), 1);
        var x = Path.Combine(d, "a", "x");
        var cwd = Environment.CurrentDirectory;
        Environment.CurrentDirectory = d;
        using (new FileStream(x, FileMode.Open, FileAccess.Read, FileShare.Read))
            try
            {
                if (!OperatingSystem.IsWindows()) Process.Start("chattr", ["+i", x])!.WaitForExit();
                Assert.False(Ops.Move("a", Path.Combine(d, "c"), out err));
                Assert.False(Ops.Move(Path.Combine("a", "x"), Path.Combine(d, "z"), out err));
                Assert.Equal((false, false, true), (Directory.Exists(Path.Combine(d, "c")), File.Exists(Path.Combine(d, "z")), File.Exists(Path.Combine(d, "a", "sub", "y"))));
            }
            finally
            {
                if (!OperatingSystem.IsWindows()) Process.Start("chattr", ["-i", x])!.WaitForExit();
                Environment.CurrentDirectory = cwd;
            }
    }
}
