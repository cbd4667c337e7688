/*
 * Holds the butler's per-user settings and round-trips them as indented JSON under local
 * application data. Load falls back to defaults when the file is missing or unreadable, or when it
 * deserializes to null. Save ignores write failures.
 */
using System.IO;
using System.Text.Json;

namespace DiskMap.App;

/// <summary>
/// 管家少量个性化设置：猫窝坐标、动画倍速。放本地，好自行改。
/// </summary>
public sealed class ButlerUiState
{
    public int X { get; set; } = int.MinValue;      // 猫上次站的位置，int.MinValue = 没记过用默认
    public int Y { get; set; } = int.MinValue;
    public float AnimSpeed { get; set; } = 1.0f;    // 动画倍速
    public bool Dnd { get; set; }                   // 静默免打扰
    public string Mood { get; set; } = "normal";
    /// <summary>猫开始打盹的空闲秒数</summary>
    public int NapAfterSec { get; set; } = 180;

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap", "butler-ui.json");

    public static ButlerUiState Load()
    {
        try
        {
            var p = FilePath;
            return File.Exists(p) ? JsonSerializer.Deserialize<ButlerUiState>(File.ReadAllText(p)) ?? new() : new();
        }
        catch { return new(); }
    }

    public void Save()
    {
        try
        {
            var p = FilePath;
            // Creates the DiskMap folder on first save.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            File.WriteAllText(p, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }
}
