using DiskMap.Core;
using DiskMap.Windows;

namespace DiskMap.App;

/// <summary>
/// 主动管家：扫描有变化、磁盘吃紧、装完软件时，后台问一句本机模型，拿到回复再交回主窗口。
/// 模型不在（没开 Ollama 很正常）就不出声。
/// </summary>
public sealed class ProactiveAgent
{
    private readonly MainWindow _window;
    private readonly Func<string> _context;

    public ProactiveAgent(MainWindow window, Func<string> context)
    {
        _window = window;
        _context = context;
    }

    public void OnScanCompleted(List<Change> changes, TreeNode tree)
    {
        var top = string.Join("；", changes.Take(5).Select(c =>
            $"{c.Path} {(c.Delta >= 0 ? "+" : "-")}{Fmt.Size(Math.Abs(c.Delta))}"));
        Ask($"刚扫完一遍磁盘（共 {Fmt.Size(tree.Size)}），和上次比变化最大的是：{top}。用一两句话说说哪处值得留意。",
            reply => _window.AppendToAgentLog("管家观察：" + reply));
    }

    public void OnDiskLow(string letter, double freeGb, TreeNode root)
    {
        Ask($"{letter} 盘只剩 {freeGb:F1} GB。结合快照，用两三句话说说先从哪里腾空间最划算。",
            reply => _window.GatewayProactive($"{letter} 盘空间不足", reply));
    }

    public void OnInstallCompleted(InstallEvent ev)
    {
        Ask($"刚装好「{ev.Name}」，位置 {ev.Path}，占 {Fmt.Size(ev.SizeBytes)}。用一两句话说说装在这里合不合适。",
            reply => _window.ShowProactiveBalloon($"{ev.Name} 装好了", reply));
    }

    private void Ask(string instruction, Action<string> onReply)
    {
        // The context is read here, on the window's thread, before the call moves to the pool.
        var ctx = _context();
        _ = Task.Run(async () =>
        {
            var (ok, reply) = await OllamaAgent.Chat(instruction, ctx);
            if (ok) _ = _window.Dispatcher.BeginInvoke(() => onReply(reply));
        });
    }
}
