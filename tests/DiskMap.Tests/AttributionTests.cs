/*
 * Checks how AttributionEngine turns a scanned tree and an AttributionIndex into per-software
 * footprints, how AttributionOverrides reshape them, and how ScatterAnalyzer and ScatterHistory
 * summarise them. Both tests build on the Machine fixture. Both also write files under Data, so
 * the overrides test clears every key it set and the history test deletes its file before
 * starting.
 */
using DiskMap.Core;
using static DiskMap.Tests.TestEnv;

namespace DiskMap.Tests;

/// <summary>Software footprints and scatter, built the way StartAttribution and UpdateScatter join them.</summary>
public class AttributionTests
{
    /// <summary>
    /// Sizes are set by hand, not summed from children. The non-zero ones are Acme Studio 500 (with
    /// a 400 bin inside it), AppData AcmeStudio 70, Misc 5, D:\Software\Acme Studio 300 and Zed 40.
    /// </summary>
    static (TreeNode Root, AttributionIndex Index) Machine()
    {
        var root = Node("", 0,
            Node(@"C:\", 0,
                Node(@"C:\Program Files", 0, Node(@"C:\Program Files\Acme Studio", 500, Node(@"C:\Program Files\Acme Studio\bin", 400))),
                Node(@"C:\Users", 0, Node(@"C:\Users\bob", 0, Node(@"C:\Users\bob\AppData", 0,
                    Node(@"C:\Users\bob\AppData\Roaming", 0, Node(@"C:\Users\bob\AppData\Roaming\AcmeStudio", 70), Node(@"C:\Users\bob\AppData\Roaming\Misc", 5)))))),
            Node(@"D:\", 0, Node(@"D:\Software", 0, Node(@"D:\Software\Acme Studio", 300), Node(@"D:\Software\Zed", 40))));
        var index = new AttributionIndex();
        // The location has a trailing backslash, yet the footprint lists the folder without it, as
        // asserted below.
        index.AddInstallLocation(@"C:\Program Files\Acme Studio\", "Acme Studio", "HKLM 卸载键 InstallLocation");
        // Name matching is what finds the AppData "AcmeStudio" folder and the D:\Software copy.
        index.AddName("Acme Studio", "Acme Studio", "HKLM 卸载键 DisplayName");
        // Zed comes only from a folder-name source, and the test expects 0.9 confidence for it
        // against 1.0 for Acme Studio.
        index.AddName("Zed", "Zed", "Program Files 目录名");
        index.AddInstallLocation(@"D:\", "Bad", "too short, dropped");
        index.AddInstallLocation(@"D:\Software", "Bad", "a container, dropped");
        return (root, index);
    }

    [Fact]
    public void FootprintsFollowInstallPathsAndNamesAndUserOverridesWin()
    {
        var (root, index) = Machine();
        var fp = AttributionEngine.Build(root, index);

        var acme = fp.Single(f => f.Software == "Acme Studio");
        // The install folder counts once (not its bin too), plus the same-named folders in AppData and D:\Software.
        Assert.Equal(new[] { @"C:\Program Files\Acme Studio", @"C:\Users\bob\AppData\Roaming\AcmeStudio", @"D:\Software\Acme Studio" },
                     acme.Locations.Select(n => n.Path).OrderBy(p => p));
        // 870 = 500 for the install folder (its bin lies inside it and isn't added again) + 70 +
        // 300.
        Assert.Equal((870L, 1.0), (acme.Size, acme.Confidence));
        Assert.Equal(0.9, fp.Single(f => f.Software == "Zed").Confidence);
        Assert.DoesNotContain(fp, f => f.Software == "Bad");

        // The trailing backslash is not kept in the key: Clear later passes the path without it,
        // and Load then comes back empty.
        AttributionOverrides.Set(@"D:\Software\Zed\", "Acme Studio");
        AttributionOverrides.Set(@"C:\Users\bob\AppData\Roaming\Misc", "  ");
        AttributionOverrides.Set(@"C:\Nowhere", "Ghost");
        var overrides = AttributionOverrides.Load();
        Assert.Equal("-", overrides[@"C:\Users\bob\AppData\Roaming\Misc"]);   // blank means 来源不明
        var fixedUp = AttributionEngine.ApplyOverrides(fp, root, overrides);
        Assert.DoesNotContain(fixedUp, f => f.Software == "Zed");             // emptied and dropped
        // 910 = 870 + Zed's 40 moved under Acme Studio.
        Assert.Equal(910L, fixedUp.Single(f => f.Software == "Acme Studio").Size);
        // The blank-marked Misc folder (5) forms its own footprint under the fixed label.
        Assert.Equal(5L, fixedUp.Single(f => f.Software == "来源不明（你的标记）").Size);
        Assert.DoesNotContain(fixedUp, f => f.Software == "Ghost");           // not in this tree
        Assert.Equal(3, fp.Single(f => f.Software == "Acme Studio").Locations.Count);   // the input is left as it was

        AttributionOverrides.Clear(@"D:\Software\Zed");
        AttributionOverrides.Clear(@"C:\Users\bob\AppData\Roaming\Misc");
        AttributionOverrides.Clear(@"C:\Nowhere");
        Assert.Empty(AttributionOverrides.Load());
        // With no overrides, the same list instance comes back, not a copy.
        Assert.Same(fp, AttributionEngine.ApplyOverrides(fp, root, AttributionOverrides.Load()));

        var file = Path.Combine(Data, "attr-overrides.json");
        File.WriteAllText(file, "{ \"D:\\\\Software\\\\Zed\": \"Ac");    // cut off mid-write: left alone, not overwritten
        AttributionOverrides.Set(@"C:\Nowhere", "Ghost");
        // The Ghost override is not saved, because Set won't rewrite a file it can't read.
        Assert.Equal("{ \"D:\\\\Software\\\\Zed\": \"Ac", File.ReadAllText(file));
        // Removing the broken file keeps it from reaching later loads of overrides.
        File.Delete(file);
    }

    [Fact]
    public void ScatterCountsInstallLocationsOnlyAndHistoryRemembersTheLastScale()
    {
        var (root, index) = Machine();
        var scatter = ScatterAnalyzer.Build(AttributionEngine.Build(root, index));

        // Acme Studio lies in two install places (its AppData folder doesn't count); Zed in one.
        Assert.Equal((2, 3, 1, 0.5), (scatter.Apps, scatter.Locations, scatter.Scattered, scatter.Scale));
        // Top[0] is Acme Studio, the only scattered app. Its Install list holds just its two
        // install folders.
        Assert.Equal(new[] { @"C:\Program Files\Acme Studio", @"D:\Software\Acme Studio" }, scatter.Top[0].Install.Select(l => l.Path));
        // IsInstallPath takes a bare path string: D:\Games is not counted as an install place,
        // while D:\MyTool is.
        Assert.False(ScatterAnalyzer.IsInstallPath(@"D:\Games"));
        Assert.True(ScatterAnalyzer.IsInstallPath(@"D:\MyTool"));

        var file = Path.Combine(Data, "scatter-history.jsonl");
        // Starting from no file makes Last return null, whatever earlier runs left behind.
        if (File.Exists(file)) File.Delete(file);
        Assert.Null(ScatterHistory.Last());                  // first run: nothing to compare with
        ScatterHistory.Append(scatter);
        var last = ScatterHistory.Last()!;                   // second run sees the first's scale
        Assert.Equal(0.5, last.Scale);
        // At holds local time, so a fresh entry lies within a minute of DateTime.Now.
        Assert.True((DateTime.Now - last.At).TotalMinutes < 1);
        ScatterHistory.Append(scatter);                      // same figure, and no apps: not recorded
        ScatterHistory.Append(ScatterAnalyzer.Build([]));
        // Only the first Append wrote a line: the repeat had the same Scale, and the empty build
        // had no apps.
        Assert.Single(File.ReadAllLines(file));
        // A changed Scale is recorded again and becomes what Last returns.
        ScatterHistory.Append(scatter with { Scale = 1 });
        Assert.Equal(1, ScatterHistory.Last()!.Scale);
    }
}
