namespace DiskMap.Core;

// Kind color swatches — data layer only
public static class Palette
{
    // (kind, hex, display label) for the light theme
    public static readonly (string Kind, string Hex, string Label)[] LightEntries =
    {
        ("system",  "#98A0AC", "系统与程序"),
        ("program", "#7E97C9", "软件安装"),
        ("user",    "#6FA9A2", "用户数据"),
        ("game",    "#9C8EC2", "游戏"),
        ("temp",    "#C9A76B", "缓存与临时"),
        ("code",    "#8CAC89", "工程与开发"),
        ("personal","#C2929F", "个人文件"),
        ("trash",   "#B5817C", "回收站"),
        ("other",   "#C5C5C0", "其他"),
    };

    // Dark mirrors Light hue, only lighter
    public static readonly (string Kind, string Hex, string Label)[] DarkEntries =
    {
        ("system",  "#A8B4C4", "系统与程序"),
        ("program", "#8FAEDC", "软件安装"),
        ("user",    "#7FBCB4", "用户数据"),
        ("game",    "#B0A2D4", "游戏"),
        ("temp",    "#D8BA7C", "缓存与临时"),
        ("code",    "#9EBE9A", "工程与开发"),
        ("personal","#D0A2B0", "个人文件"),
        ("trash",   "#C89490", "回收站"),
        ("other",   "#C8C8C2", "其他"),
    };

    // Mutable active-palette alias; HexMap/LabelMap are built from its initial value
    public static (string Kind, string Hex, string Label)[] Entries { get; set; } = LightEntries;

    /// <summary>
    /// Kinds must be unique, or ToDictionary throws when the class initializes.
    /// </summary>
    static readonly Dictionary<string, string> HexMap = Entries.ToDictionary(e => e.Kind, e => e.Hex);
    static readonly Dictionary<string, string> LabelMap = Entries.ToDictionary(e => e.Kind, e => e.Label);

    /// <summary>
    /// An unknown kind gets the "other" color. This requires Entries to contain "other", or the
    /// lookup throws.
    /// </summary>
    public static string Hex(string kind) => HexMap.GetValueOrDefault(kind, HexMap["other"]);

    /// <summary>
    /// The fallback label is literal, so it does not depend on Entries.
    /// </summary>
    public static string Label(string kind) => LabelMap.GetValueOrDefault(kind, "其他");

    // White/dark ink choice for labels drawn on this color, by higher contrast
    public static string PickTextHex(string kind) =>
         Fmt.Contrast("#111827", Hex(kind)) >= Fmt.Contrast("#FFFFFF", Hex(kind)) ? "#111827" : "#FFFFFF";
}
