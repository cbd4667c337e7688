/*
 * Stateless display helpers. Size turns a byte count into a binary-unit string. Luminance gives a
 * weighted 0–1 brightness for a #RRGGBB colour. Contrast parses two such colours through Rgb and
 * returns their WCAG contrast ratio.
 */
using System.Globalization;

namespace DiskMap.Core;

/// <summary>显示用的纯函数（无状态）：体积友好化、亮度/对比度。主屏与副屏共用。</summary>
public static class Fmt {
    private static readonly string[] Units = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>二进制体积。&lt;10 保留一位小数，否则取整 + 千分位。</summary>
    public static string Size(double bytes) {
        var u = 0;
        // Divides by 1024 until the value is below 1024 or the unit reaches TB. For example, 1536
        // becomes 1.5 with u=1. Values past TB stay in TB, so 2048 TB prints "2,048 TB".
        while (bytes >= 1024 && u < Units.Length - 1) { bytes /= 1024; u++; }
        // Plain bytes (u=0) never get a decimal, so 5 bytes prints "5 B". 12.4 MB rounds to "12
        // MB". InvariantCulture keeps "." and "," fixed whatever the system locale.
        return (bytes < 10 && u > 0 ? bytes.ToString("F1", CultureInfo.InvariantCulture)
                                    : Math.Round(bytes).ToString("N0", CultureInfo.InvariantCulture))
               + " " + Units[u];
    }

    /// <summary>#RRGGBB 的感知亮度，0~1。用来给浅/深底挑文字色。</summary>
    public static double Luminance(string hex) {
        // Reads the characters at indexes 1–6, so the input needs a leading character (normally
        // '#') and six hex digits; a shorter string throws.
        int r = Convert.ToInt32(hex.Substring(1, 2), 16),
            g = Convert.ToInt32(hex.Substring(3, 2), 16),
            b = Convert.ToInt32(hex.Substring(5, 2), 16);
        return (0.299 * r + 0.587 * g + 0.114 * b) / 255;
    }

    /// <summary>WCAG 对比度 = (较亮+0.05)/(较暗+0.05)。数字越大越清晰。</summary>
    public static double Contrast(string hexA, string hexB) {
        static double Channel(int red, int green, int blue) =>
            0.2126 * Lin(red) + 0.7152 * Lin(green) + 0.0722 * Lin(blue);
        static double Lin(int v) {
            double c = v / 255.0;
            // Black against white gives (1+0.05)/(0+0.05) = 21, the largest possible ratio.
            return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        }
        var a = Rgb(hexA); var b = Rgb(hexB);
        var la = Channel(a.r, a.g, a.b); var lb = Channel(b.r, b.g, b.b);
        // Max and Min make the result independent of argument order.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }

    internal static (int r, int g, int b) Rgb(string h) =>
        (Convert.ToInt32(h.Substring(1, 2), 16),
         Convert.ToInt32(h.Substring(3, 2), 16),
         Convert.ToInt32(h.Substring(5, 2), 16));
}
