/*
 * Stores reminders as one JSON object per line in an inbox file under local app data. A second
 * file lists the keys of reminders marked read. Add and MarkRead only append. Load and ReadKeys
 * parse line by line and skip blank or malformed lines, while ClearRead and Prune rewrite the main
 * file. KeyOf links the two files: a reminder counts as read when its key appears in ReadKeys.
 * Every file operation swallows exceptions, so failures show up as empty results or silently
 * dropped writes.
 */
using System.Text.Json;

namespace DiskMap.Core;

/// <summary>提醒收件箱：一条 = 一条「系统提示/建议」（与扫描解耦，通知中心和 GUI 都读它）。</summary>
public sealed record Reminder(DateTime At, ReminderLevel Level, string Title, string Body,
                              ReminderAction Action = ReminderAction.None, string Target = "",
                              string Key = "");

/// <summary>收件箱存储：append-only jsonl（%LOCALAPPDATA%\DiskMap\inbox\reminders.jsonl）+
/// 标记已读的集合（reminders-read.jsonl）。全部 best-effort——绝不抛异常到调用方。</summary>
public static class ReminderStore {
    public const int KeepDays = 30;

    /// <summary>
    /// Makes property matching case-insensitive on load. Serialize calls use default options, so
    /// names are written as declared.
    /// </summary>
    private static readonly JsonSerializerOptions Opts =
        new() { PropertyNameCaseInsensitive = true };

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "DiskMap", "inbox");
    private static string FilePath => Path.Combine(Dir, "reminders.jsonl");
    private static string ReadPath => Path.Combine(Dir, "reminders-read.jsonl");

    public static void Add(Reminder r) {
        try {
            Directory.CreateDirectory(Dir);
            // Default serialization is unindented, so each reminder occupies exactly one line,
            // which is what Load's line-by-line parse expects.
            File.AppendAllText(FilePath, JsonSerializer.Serialize(r) + Environment.NewLine);
        } catch { /* 静默 */ }
    }

    /// <summary>窗口内是否已有同 Key 的一条（轮询去重：同一未处死进程别反复打扰）。</summary>
    public static bool SeenRecently(string key, TimeSpan window) {
        if (string.IsNullOrEmpty(key)) return false;
        // Compares At against local DateTime.Now. With a one-hour window at 14:00, only entries at
        // or after 13:00 match. The whole file is re-read on every call.
        var since = DateTime.Now - window;
        return Load().Any(r => string.Equals(r.Key, key, StringComparison.OrdinalIgnoreCase)
                               && r.At >= since);
    }

    /// <summary>全部提醒，按写入顺序（旧 → 新）。损坏行跳过。</summary>
    public static List<Reminder> Load() {
        var list = new List<Reminder>();
        try {
            if (!File.Exists(FilePath)) return list;
            foreach (var line in File.ReadAllLines(FilePath)) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                Reminder? r;
                // A malformed line is skipped on its own. Other errors fall to the outer catch,
                // which returns whatever was parsed before the error.
                try { r = JsonSerializer.Deserialize<Reminder>(line, Opts); } catch (JsonException) { continue; }
                if (r != null) list.Add(r);
            }
        } catch { /* 静默 */ }
        return list;
    }

    // —— 已读集合：每行一个 JSON 字符串形式的「键」 ——
    // 键优先用提醒里的 Key；无 Key 退回 时间戳|标题。

    public static HashSet<string> ReadKeys() {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try {
            if (!File.Exists(ReadPath)) return set;
            foreach (var line in File.ReadAllLines(ReadPath)) {
                if (string.IsNullOrWhiteSpace(line)) continue;
                string? k;
                // Each line is a JSON string literal, as written by MarkRead. Null or blank keys
                // are dropped.
                try { k = JsonSerializer.Deserialize<string>(line, Opts); } catch (JsonException) { continue; }
                if (!string.IsNullOrWhiteSpace(k)) set.Add(k);
            }
        } catch { /* 静默 */ }
        return set;
    }

    public static void MarkRead(Reminder r) {
        try {
            Directory.CreateDirectory(Dir);
            // Does not check for duplicates; the HashSet in ReadKeys absorbs repeated keys.
            File.AppendAllText(ReadPath, JsonSerializer.Serialize(KeyOf(r)) + Environment.NewLine);
        } catch { /* 静默 */ }
    }

    public static void MarkAllRead(IEnumerable<Reminder> list) {
        foreach (var r in list) MarkRead(r);
    }

    /// <summary>清掉已读项：把未读的写回主文件，清空已读集合。</summary>
    public static void ClearRead() {
        try {
            var read = ReadKeys();
            // Key matching is case-insensitive because ReadKeys builds its set with
            // OrdinalIgnoreCase. The read file is emptied only after the main file is rewritten,
            // so if the rewrite throws, the read file is left as it was.
            var unread = Load().Where(r => !read.Contains(KeyOf(r))).ToList();
            File.WriteAllLines(FilePath, unread.Select(r => JsonSerializer.Serialize(r)));
            File.WriteAllText(ReadPath, "");
        } catch { /* 静默 */ }
    }

    /// <summary>清掉主文件里超过 30 天的提醒。</summary>
    public static void Prune() {
        try {
            // With KeepDays 30, anything stamped more than 30 days before now is dropped. The file
            // is rewritten only when the kept count differs from a fresh load.
            var cutoff = DateTime.Now.AddDays(-KeepDays);
            var keep = Load().Where(r => r.At >= cutoff).ToList();
            if (keep.Count != Load().Count)
                File.WriteAllLines(FilePath, keep.Select(r => JsonSerializer.Serialize(r)));
        } catch { /* 静默 */ }
    }

    /// <summary>提醒的稳定键：有 Key 用 Key；否则退回时间戳|标题。</summary>
    public static string KeyOf(Reminder r) =>
        !string.IsNullOrEmpty(r.Key) ? r.Key : $"{r.At:yyyyMMddHHmmss}|{r.Title}";
}
