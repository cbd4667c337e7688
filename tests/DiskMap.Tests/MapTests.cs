/*
 * Checks the pieces behind the disk map: Squarify placing child nodes as rectangles, Semantics
 * naming folder kinds, Fmt formatting sizes, Palette picking colours, and AgentPlan reading
 * actions out of a model reply. Only the layout test builds nodes with Node; the others work on
 * literals.
 */
using DiskMap.Core;
using DiskMap.Windows;
using static DiskMap.Tests.TestEnv;

namespace DiskMap.Tests;

/// <summary>What the map draws: the squarified layout, the kind colours and the size text; and the agent's actions.</summary>
public class MapTests
{
    [Fact]
    public void LayoutFillsTheFrameInProportionLargestFirst()
    {
        var frame = new CoreRect(1, 1, 600, 400);
        // Sizes sum to 24 and are already in descending order, so the expected order is the input
        // order. The trailing 0 covers the empty case.
        var kids = new[] { 6, 6, 4, 3, 2, 2, 1, 0 }.Select((s, i) => Node($@"C:\n{i}", s)).ToList();

        var laid = Squarify.Layout(kids, frame);

        Assert.Equal(7, laid.Count);                                          // the empty one gets no block
        Assert.Equal(kids.Take(7), laid.Select(l => l.Node));
        foreach (var l in laid)
        {
            // Each block's area is its share of the frame: a size-6 block needs 600 * 400 * 6 / 24
            // = 60,000, compared to six decimal places.
            Assert.Equal(frame.W * frame.H * l.Node.Size / 24.0, l.Rect.W * l.Rect.H, 6);
            // The 1e-9 margins allow for floating-point error at the frame edges.
            Assert.InRange(l.Rect.X, frame.X - 1e-9, frame.X + frame.W);
            Assert.InRange(l.Rect.X + l.Rect.W, frame.X, frame.X + frame.W + 1e-9);
            Assert.InRange(l.Rect.Y + l.Rect.H, frame.Y, frame.Y + frame.H + 1e-9);
        }
        // The first strip runs along the short side: two 6s stacked in a column of 600 * 12/24 = 300.
        Assert.Equal((300, 200), (laid[0].Rect.W, laid[0].Rect.H));
        // A zero-width frame yields no blocks at all.
        Assert.Empty(Squarify.Layout(kids, new CoreRect(0, 0, 0, 10)));
    }

    [Fact]
    public void KindsAndSizeTextAsTheMapShowsThem()
    {
        Assert.Equal(("system", "program", "user", "game", "temp", "trash", "code", "personal", null),
            (Semantics.Classify("Windows"), Semantics.Classify("Program Files (x86)"), Semantics.Classify("AppData"),
             Semantics.Classify("SteamLibrary"), Semantics.Classify("npm-cache"), Semantics.Classify("$Recycle.Bin"),
             Semantics.Classify("node_modules"), Semantics.Classify("Downloads"), Semantics.Classify("Foo")));
        Assert.Equal("game", Semantics.Classify("gamecache"));                // the first matching rule wins
        Assert.Equal(("game", null), (Semantics.Classify("EA Desktop"), Semantics.Classify("Research")));
        // 1536 shows one decimal, 20480 shows none, and 1L << 50 comes out as 1,024 TB with a
        // thousands separator rather than a larger unit.
        Assert.Equal(("512 B", "1.5 KB", "20 KB", "1,024 TB"), (Fmt.Size(512), Fmt.Size(1536), Fmt.Size(20480), Fmt.Size(1L << 50)));
        Assert.Equal("#111827", Palette.PickTextHex("other"));
        // An unknown kind falls back to the colour of "other".
        Assert.Equal(Palette.Hex("other"), Palette.Hex("no-such-kind"));
    }

    [Fact]
    public void AgentActionsComeFromTheLastActionsLine()
    {
        // The first ACTIONS line sits inside prose as an example, so its X:\old quarantine must
        // not appear. Only the last line's ops count.
        var reply = "示例：ACTIONS:{\"ops\":[{\"op\":\"quarantine\",\"paths\":[\"X:\\\\old\"]}]}\n" +
                    "建议合并两处照片，并清掉缓存。\n" +
                    "ACTIONS:{\"ops\":[{\"op\":\"merge\",\"parent\":\"F:\\\\\",\"targetName\":\"Projects\"}," +
                    "{\"op\":\"quarantine\",\"paths\":[\"C:\\\\a\\\\cache\",\"\"]},{\"paths\":[\"C:\\\\b\"]}]}";

        var actions = AgentPlan.Parse(reply);

        // Of the last block's three entries, the one without an op is not returned.
        Assert.Equal(2, actions.Count);
        Assert.Equal(("merge", @"F:\", "Projects"), (actions[0].Op, actions[0].Parent, actions[0].TargetName));
        Assert.Equal(new[] { @"C:\a\cache" }, actions[1].Paths);              // empty paths and nameless ops dropped
        // A reply with no ACTIONS line gives an empty list, not null.
        Assert.Empty(AgentPlan.Parse("只是咨询，没有动作"));
        Assert.Empty(AgentPlan.Parse("ACTIONS:{\"ops\":[{\"op\":"));            // an unfinished block gives nothing
    }
}
