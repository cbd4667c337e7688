/*
 * Routes the butler's notices and danger confirmations to whichever channel is live. When the cat
 * is visible they go to the cat form, otherwise to a tray balloon or a native message box. Each
 * notice also goes to the dock log, and it, each confirmation and each outcome is appended to a
 * local JSON-lines memory file. All channels are host delegates, so the current cat and its
 * visibility are read fresh on every call.
 */
using System.IO;
using System.Text.Json;

namespace DiskMap.App;

/// <summary>
/// 管家的统一出口：猫主动说话 / 系统通知 / 危险确认。
/// </summary>
public sealed class ButlerGateway
{
    /// <summary>
    /// Every use goes through ?. so a null cat just skips that step.
    /// </summary>
    private readonly Func<ButlerForm> _cat;              // 可能为 null（猫不可见）
    private readonly Func<bool> _catVisible;
    private readonly Action<string, string, System.Windows.Forms.ToolTipIcon> _trayBalloon;
    private readonly Action<string> _dockLog;
    private readonly Func<System.Windows.Window> _owner;
    /// <summary>
    /// Both are written only on the tray path, and only after a balloon is actually shown.
    /// </summary>
    private DateTime _lastNotifyAt = DateTime.MinValue;  // 去重：同一内容 60 秒内不重复弹
    private string _lastNotifyText = "";

    public ButlerGateway(Func<ButlerForm> cat, Func<bool> catVisible,
        Action<string, string, System.Windows.Forms.ToolTipIcon> trayBalloon,
        Action<string> dockLog, Func<System.Windows.Window> owner)
    { _cat = cat; _catVisible = catVisible; _trayBalloon = trayBalloon; _dockLog = dockLog; _owner = owner; }

    /// <summary>记忆落盘：最近的提醒和结果，下次见面能接上"我刚才提醒过你"。</summary>
    private static void AppendMemory(string kind, string text)
    {
        // One JSON object per line with local time to the second, the kind and the text; any I/O
        // or serialization error is swallowed so recording never stops a notice.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DiskMap");
            Directory.CreateDirectory(dir);
            var line = JsonSerializer.Serialize(new { at = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), kind, text });
            File.AppendAllText(Path.Combine(dir, "butler-memory.jsonl"), line + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>管家：猫可见时走气泡，猫不可见时走托盘气泡。</summary>
    /// <param name="onClick">可选：点击通知的处理</param>
    public void Notify(string text, ButlerPriority prio = ButlerPriority.Result, string balloonTitle = "DiskMap 管家", Action? onClick = null)
    {
        try { _dockLog(text); } catch { }   // 每条提示都写进日志
        AppendMemory(prio.ToString(), text); // 落盘：下次跟主人见面还能记得
        if (_catVisible())
        {
            if (prio >= ButlerPriority.Alert) { _cat()?.SetState("alert"); _cat()?.Speak(text, onClick); }  // alert 猫气泡+注意动画
            else _cat()?.PostNotice(text, onClick);                            // result 猫气泡（不说话）
            return;
        }
        // 猫不可见 → 走托盘气泡
        // 去重节流：和上一条一模一样且在 60 秒内 → 不重复弹
        if (prio < ButlerPriority.Alert && text == _lastNotifyText
            && (DateTime.Now - _lastNotifyAt).TotalSeconds < 60) return;
        // Example: the same Result text shown at 0 s is dropped at 30 s but shown again at 61 s; a
        // dropped call leaves the timestamp alone, so the window counts from the last balloon
        // shown. Alert and above always pass.
        _lastNotifyAt = DateTime.Now; _lastNotifyText = text;
        _trayBalloon(balloonTitle, text, prio >= ButlerPriority.Alert
            ? System.Windows.Forms.ToolTipIcon.Warning : System.Windows.Forms.ToolTipIcon.Info);
        if (prio >= ButlerPriority.Alert)
        {
            _cat()?.SetState("alert");
        }
    }

    /// <summary>危险确认：猫可见 → 猫问；不可见 → 原生弹窗。</summary>
    public void Confirm(string title, string body, string dangerText, string safeText,
        Action onDanger, Action onSafe, int timeoutSec = 60, bool timeoutSafe = true)
    {
        AppendMemory("confirm", $"{title} {body}");
        if (_catVisible())
        {
            _cat()?.ShowConfirm(title, body, dangerText, safeText, () =>
            {
                AppendMemory("confirm-result", $"{title} -> 执行危险侧");
                // The answer comes later on the cat path, so a failing callback is reported as an
                // alert instead of reaching the caller as it does from the native dialog.
                try { onDanger(); } catch (Exception ex) { Notify($"{title} 失败：{ex.Message}", ButlerPriority.Alert, title); }
            }, () =>
            {
                AppendMemory("confirm-result", $"{title} -> 安全侧");
                try { onSafe(); } catch (Exception ex) { Notify($"{title} 失败：{ex.Message}", ButlerPriority.Alert, title); }
            }, timeoutSec, timeoutSafe);
            _cat()?.SetState("alert");
            return;
        }
        // No is the default button, so Enter alone picks the safe side. This call blocks until
        // answered and does not use timeoutSec or timeoutSafe. Exceptions from onDanger or onSafe
        // reach the caller.
        var r = System.Windows.MessageBox.Show(_owner(), body, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning,
            System.Windows.MessageBoxResult.No);
        AppendMemory("confirm-result", $"{title} -> {(r == System.Windows.MessageBoxResult.Yes ? "危险侧" : "安全侧")}（原生弹窗）");
        if (r == System.Windows.MessageBoxResult.Yes) onDanger(); else onSafe();
    }

    public void State(string state) => _cat()?.SetState(state);
}
