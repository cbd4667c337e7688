using System.Diagnostics;
using System.Windows;
using System.Windows.Media;

namespace DiskMap.App;

/// <summary>程序入口：打开 MainWindow（见 App.xaml），并管浅色 / 深色主题。</summary>
public partial class App : Application
{
    /// <summary>进程启动的时刻（MarkFirstFrame 用它量首帧耗时）。</summary>
    public static DateTime LaunchedAt { get; } = Process.GetCurrentProcess().StartTime;

    public static bool IsDarkTheme { get; private set; }

    /// <summary>主题换完之后触发（MapView 据此重建色块画刷）。</summary>
    public static event Action? ThemeChanged;

    // Ink, Ink2, Accent, AccentWeak, Surface: light, then dark.
    private static readonly (string Key, string Light, string Dark)[] ThemeBrushes =
    {
        ("Ink", "#111827", "#E5E7EB"),
        ("Ink2", "#6B7280", "#9CA3AF"),
        ("Accent", "#0F6E56", "#3ECF9E"),
        ("AccentWeak", "#E7F4EF", "#173B31"),
        ("Surface", "#FFFFFF", "#1E2127"),
    };

    public static void SwitchTheme(bool dark)
    {
        IsDarkTheme = dark;
        ApplyThemeToUi();
    }

    /// <summary>把当前主题的画刷写进应用资源，地图换成对应配色，再通知订阅者。</summary>
    public static void ApplyThemeToUi()
    {
        foreach (var (key, light, dark) in ThemeBrushes)
        {
            var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(IsDarkTheme ? dark : light));
            brush.Freeze();
            Current.Resources[key] = brush;
        }
        MapView.UseDarkColors = IsDarkTheme;
        ThemeChanged?.Invoke();
    }
}
