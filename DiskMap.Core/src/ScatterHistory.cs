using System.Text.Json;

namespace DiskMap.Core;

/// <summary>一次散落度记录：什么时候、散落度多少。</summary>
public sealed record ScatterRecord(DateTime At, double Scale);

/// <summary>散落度历史（%LOCALAPPDATA%\DiskMap\scatter-history.jsonl，一行一条）。全部 best-effort，绝不抛。</summary>
public static class ScatterHistory
{
    static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "scatter-history.jsonl");

    /// <summary>最近一条记录；没有或读不出 → null。</summary>
    public static ScatterRecord? Last()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            // The file is streamed, but every line is still read to find the last non-blank one.
            var line = File.ReadLines(FilePath).LastOrDefault(l => !string.IsNullOrWhiteSpace(l));
            // Default options apply here, so property names must match the casing Append writes,
            // which also uses the defaults.
            return line is null ? null : JsonSerializer.Deserialize<ScatterRecord>(line);
        }
        catch { return null; }
    }

    /// <summary>记下这次散落度。没有软件的报告、与上一条相同的散落度都不记，
    /// 所以"上次"和"持平（X 起）"指的是散落度最近一次变化。</summary>
    public static void Append(ScatterReport report)
    {
        // The Scale check is exact double equality, so any tiny difference appends a record.
        // Last() never throws, so it can run outside the try.
        if (report.Apps == 0 || Last()?.Scale == report.Scale) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var r = new ScatterRecord(DateTime.Now, report.Scale);
            File.AppendAllText(FilePath, JsonSerializer.Serialize(r) + Environment.NewLine);
        }
        catch { /* 静默 */ }
    }
}
