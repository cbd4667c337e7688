/*
 * Turns the table printed by `winget list` into WingetApp records and pairs installed program
 * names with them. Load returns the JSON cache unless a refresh is forced or the cache can't be
 * read; otherwise it runs winget, hands the whole output to Parse, and writes any non-empty result
 * back. Parse finds column starts as display-cell offsets in the header, measured with Cells, and
 * slices each row with Cut. MatchByNormalizedName works on whatever list Load returned.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using DiskMap.Core;

namespace DiskMap.Windows;

/// <summary>
/// winget 已知的本机软件清单（`winget list`）。只收来源是 winget 的行——别的行 winget 装不回来。
/// 结果缓存在 %LOCALAPPDATA%\DiskMap\winget-index.json；winget 跑不起来 → 空表（不缓存）。
/// </summary>
public static class WingetIndex
{
    static string CachePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "winget-index.json");

    public static List<WingetApp> Load(bool forceRefresh)
    {
        // With forceRefresh the cache is not read, but a non-empty winget result below still
        // overwrites it.
        if (!forceRefresh)
        {
            try
            {
                // A file holding the JSON literal null gives an empty list; any read or parse
                // exception falls through to querying winget.
                if (File.Exists(CachePath))
                    return JsonSerializer.Deserialize<List<WingetApp>>(File.ReadAllText(CachePath)) ?? new();
            }
            catch { /* 缓存坏了就重新问 winget */ }
        }
        var list = new List<WingetApp>();
        try
        {
            // The flags stop winget from waiting on agreement or input prompts, which would stall
            // ReadToEnd. UTF-8 decoding keeps non-ASCII names intact.
            var psi = new ProcessStartInfo("winget", "list --accept-source-agreements --disable-interactivity")
            {
                RedirectStandardOutput = true, UseShellExecute = false, CreateNoWindow = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            // If winget can't be started, the exception is caught below and an empty, uncached
            // list is returned.
            using var p = Process.Start(psi)!;
            // Stdout is read to the end before waiting, so a full output pipe can't hold the child
            // process up.
            var outp = p.StandardOutput.ReadToEnd();
            // Waits at most 60 s; the result is ignored and parsing goes ahead either way.
            p.WaitForExit(60000);
            list = Parse(outp);
        }
        catch { return list; }
        // An empty result is never written, so it can't replace an existing cache.
        if (list.Count > 0)
        {
            try
            {
                // Creating the folder is needed on first use; a failed write only loses the cache,
                // and the list is still returned.
                Directory.CreateDirectory(Path.GetDirectoryName(CachePath)!);
                File.WriteAllText(CachePath, JsonSerializer.Serialize(list));
            }
            catch { }
        }
        return list;
    }

    /// <summary>
    /// 表头（紧挨着一行 ----- 的那一行）里每个列名的起点就是该列的起点：
    /// 第 1 列名称、第 2 列 Id、第 3 列版本、最后一列来源（与语言无关）。
    /// winget 按显示宽度对齐，中文等宽字符占两格，所以按格数切。
    /// </summary>
    static List<WingetApp> Parse(string output)
    {
        var list = new List<WingetApp>();
        // The progress spinner writes "\r" before the header, so only the text after the last one counts.
        var lines = output.Replace("\r\n", "\n").Split('\n').Select(l => l[(l.LastIndexOf('\r') + 1)..]).ToList();
        // The table starts at the first line whose trimmed text is more than 10 characters, all
        // hyphens.
        var sep = lines.FindIndex(l => l.Trim().Length > 10 && l.Trim().All(c => c == '-'));
        // -1 means no such line, and 0 means nothing above it to serve as a header; both give an
        // empty list.
        if (sep < 1) return list;
        var header = lines[sep - 1];
        var starts = new List<int>();
        // cell is the display offset where header[i] begins. A column starts at any non-space
        // character at index 0 or after a space: "Name   Id   Version   Source" gives starts 0, 7,
        // 12, 22.
        for (int i = 0, cell = 0; i < header.Length; cell += Cells(header[i]), i++)
            if (header[i] != ' ' && (i == 0 || header[i - 1] == ' ')) starts.Add(cell);
        // With fewer than four starts, the name, Id, version and source columns can't all be
        // placed.
        if (starts.Count < 4) return list;
        foreach (var line in lines.Skip(sep + 1))
        {
            if (string.IsNullOrWhiteSpace(line)) continue;
            // Column k runs from its own start to the next start; the last column runs to the end
            // of the line.
            string Col(int k) => Cut(line, starts[k], k + 1 < starts.Count ? starts[k + 1] : int.MaxValue).Trim();
            var source = Col(starts.Count - 1);
            if (!source.Equals("winget", StringComparison.OrdinalIgnoreCase)) continue;
            list.Add(new WingetApp(Col(0), Col(1), Col(2)));
        }
        return list;
    }

    /// <summary>
    /// Characters in the listed ranges count as two display cells and all others as one. Each half
    /// of a surrogate pair falls outside the ranges, so it counts as one cell.
    /// </summary>
    static int Cells(char c) =>
        c >= 0x1100 && (c <= 0x115F || (c >= 0x2E80 && c <= 0xA4CF) || (c >= 0xAC00 && c <= 0xD7A3)
                        || (c >= 0xF900 && c <= 0xFAFF) || (c >= 0xFE30 && c <= 0xFE4F)
                        || (c >= 0xFF00 && c <= 0xFF60) || (c >= 0xFFE0 && c <= 0xFFE6)) ? 2 : 1;

    /// <summary>取显示格 [from, to) 内的字符。</summary>
    static string Cut(string line, int from, int to)
    {
        var sb = new StringBuilder();
        // A character is kept when the cell where it begins is at least from and below to. In "微信
        // Tencent.WeChat", Cut(line, 0, 6) returns "微信  " because the two wide characters fill
        // cells 0–3.
        for (int i = 0, cell = 0; i < line.Length && cell < to; cell += Cells(line[i]), i++)
            if (cell >= from) sb.Append(line[i]);
        return sb.ToString();
    }

    /// <summary>已装名称 → winget 条目，按 AttributionIndex.Normalize 规范化后相同即算匹配。键是已装名称本身。</summary>
    public static Dictionary<string, WingetApp> MatchByNormalizedName(IEnumerable<string?> names, List<WingetApp> index)
    {
        var byKey = new Dictionary<string, WingetApp>();
        foreach (var w in index)
        {
            var k = AttributionIndex.Normalize(w.Name);
            // Names that normalize to an empty key are skipped. When two entries share a key,
            // TryAdd keeps the first in index order.
            if (k.Length > 0) byKey.TryAdd(k, w);
        }
        var map = new Dictionary<string, WingetApp>();
        foreach (var name in names)
        {
            if (string.IsNullOrWhiteSpace(name)) continue;
            // Different installed spellings with the same normalized form each get their own key,
            // pointing at the same WingetApp.
            if (byKey.TryGetValue(AttributionIndex.Normalize(name), out var w)) map.TryAdd(name, w);
        }
        return map;
    }
}
