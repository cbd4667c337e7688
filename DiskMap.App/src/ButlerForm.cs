using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace DiskMap.App;

/// <summary>管家说话的分量：Alert 及以上走"注意"（猫切警觉、说出来），以下只冒气泡。</summary>
public enum ButlerPriority { Chat, Result, Alert, Danger }

/// <summary>
/// 悬浮管家猫（WinForms，跑在自己的 STA 线程上）：贴屏幕右边的猫卡片 + 磁盘条 + 观察一句 + 打开/扫描按钮，
/// 头顶的说话气泡 5 秒后消失。左键上下拖，双击打开主窗口，右键收起。
/// 公开成员都由 WPF 线程调用，所以一律先 BeginInvoke 回到本窗体的线程再动控件。
/// </summary>
public sealed class ButlerForm : Form
{
    public event Action? OpenMainRequested;
    public event Action? RescanRequested;
    public event Action? HiddenByUser;
    public event Action<string>? AskSubmitted;

    private readonly Panel _card;
    private readonly Panel _diskBars;
    private readonly Label _observation;
    private readonly PetButton _open, _scan;
    private readonly Bubble _bubble = new();
    private readonly ButlerUiState _ui = ButlerUiState.Load();
    private readonly System.Windows.Forms.Timer _bubbleTimer = new() { Interval = 5000 };
    private ButlerChatForm? _chat;
    private Image? _art;
    private Color _stateColor = PetSkin.Ink.Accent;
    private string _stateText = "待命";
    private List<(string Letter, int UsedPct, long Free)> _disks = new();
    private bool _wanted;          // only an explicit Show or toggle makes the cat visible
    private bool _confirmPending;  // a confirm bubble is waiting for an answer
    private int _dragY;
    private bool _dragging;

    public ButlerForm()
    {
        FormBorderStyle = FormBorderStyle.None;
        TopMost = true;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.Manual;
        BackColor = PetSkin.Surface.App;
        Font = PetSkin.Type.Body;
        Size = new Size(300, 110);
        var wa = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1280, 800);
        // Where the cat last stood, if that is still on a screen; else the right edge at 35% height.
        var saved = new Point(_ui.X, _ui.Y);
        Location = _ui.X != int.MinValue && Screen.AllScreens.Any(sc => sc.WorkingArea.Contains(saved))
            ? saved : new Point(wa.Right - Width - 8, wa.Top + (int)(wa.Height * 0.35));

        try
        {
            var res = System.Windows.Application.GetResourceStream(new Uri("pack://application:,,,/Assets/butler_cat.png"));
            if (res != null) using (var s = res.Stream) _art = Image.FromStream(new MemoryStream(ReadAll(s)));
        }
        catch { /* 没有立绘也照样是只猫 */ }

        // The card is the cat: drawn with its state colour as the border.
        _card = new Panel { Location = new Point(6, 6), Size = new Size(72, 98), Cursor = Cursors.Hand };
        _card.Paint += PaintCard;
        _card.MouseDown += (_, e) => { if (e.Button == MouseButtons.Left) { _dragY = Cursor.Position.Y; _dragging = false; } };
        _card.MouseMove += (_, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            var dy = Cursor.Position.Y - _dragY;
            // Under 3 px it is still a click; only vertical movement counts.
            if (!_dragging && Math.Abs(dy) <= 3) return;
            _dragging = true;
            var area = Screen.FromControl(this).WorkingArea;
            Top = Math.Clamp(Top + dy, area.Top + 5, area.Bottom - Height - 5);
            _dragY = Cursor.Position.Y;
            PlaceBubble();
        };
        _card.MouseUp += (_, e) =>
        {
            if (e.Button == MouseButtons.Right) BeginToggleVisible();
            else if (_dragging) { _ui.X = Left; _ui.Y = Top; _ui.Save(); }
        };
        _card.DoubleClick += (_, _) => { if (!_dragging) OpenMainRequested?.Invoke(); };
        Controls.Add(_card);

        Controls.Add(new Label { Text = "🐱 管家", AutoSize = true, Location = new Point(88, 8), ForeColor = PetSkin.Ink.Accent, Font = PetSkin.Type.Small });
        _diskBars = new Panel { Location = new Point(88, 28), Size = new Size(204, 16) };
        _diskBars.Paint += PaintDisks;
        Controls.Add(_diskBars);
        _observation = new Label { Location = new Point(88, 48), Size = new Size(204, 30), ForeColor = PetSkin.Ink.Secondary, Font = PetSkin.Type.Small, AutoEllipsis = true };
        Controls.Add(_observation);
        _open = new PetButton { Text = "打开", Size = new Size(52, 22), Location = new Point(88, 82), Font = PetSkin.Type.Small };
        _open.Click += (_, _) => OpenMainRequested?.Invoke();
        _scan = new PetButton { Text = "扫描", Size = new Size(52, 22), Location = new Point(146, 82), Font = PetSkin.Type.Small };
        _scan.Click += (_, _) => RescanRequested?.Invoke();
        Controls.Add(_open);
        Controls.Add(_scan);

        _bubbleTimer.Tick += (_, _) => { _bubbleTimer.Stop(); _bubble.Hide(); };
        // The handle exists from here on, so BeginInvoke works even while the cat stays hidden.
        CreateHandle();
        Disks();
    }

    private static byte[] ReadAll(Stream s) { using var m = new MemoryStream(); s.CopyTo(m); return m.ToArray(); }

    protected override bool ShowWithoutActivation => true;

    public new void Show()
    {
        _wanted = true;
        base.Show();
    }

    // Application.Run makes its form visible; a cat the user hid stays hidden until asked for.
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(value && _wanted);

    private void OnUi(Action a)
    {
        try { BeginInvoke(a); } catch (InvalidOperationException) { /* 窗体已关 */ }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(PetSkin.Line.Hair);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    private void PaintCard(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using var path = PetSkin.Rounded(new Rectangle(1, 1, _card.Width - 3, _card.Height - 3), 14);
        using var fill = new SolidBrush(PetSkin.Surface.Raised);
        g.FillPath(fill, path);
        if (_art != null)
        {
            g.SetClip(path);
            g.DrawImage(_art, new Rectangle(2, 2, _card.Width - 4, _card.Height - 20));
            g.ResetClip();
        }
        using var pen = new Pen(_stateColor, 2);
        g.DrawPath(pen, path);
        using var ink = new SolidBrush(_stateColor);
        var size = g.MeasureString(_stateText, PetSkin.Type.Small);
        g.DrawString(_stateText, PetSkin.Type.Small, ink, (_card.Width - size.Width) / 2, _card.Height - size.Height - 4);
    }

    private void PaintDisks(object? sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        using var ink = new SolidBrush(PetSkin.Ink.Secondary);
        using var bg = new SolidBrush(PetSkin.Line.Hair);
        for (int i = 0; i < _disks.Count; i++)
        {
            var (letter, used, free) = _disks[i];
            var y = i * 16;
            g.DrawString(letter, PetSkin.Type.Small, ink, 0, y);
            var bar = new Rectangle(24, y + 5, 110, 6);
            g.FillRectangle(bg, bar);
            // Above 90% used is red, above 75% amber, otherwise green, as on the old WPF cat.
            using var fg = new SolidBrush(used > 90 ? Color.FromArgb(232, 104, 104) : used > 75 ? Color.FromArgb(212, 168, 67) : Color.FromArgb(62, 207, 158));
            g.FillRectangle(fg, new Rectangle(bar.X, bar.Y, bar.Width * used / 100, bar.Height));
            g.DrawString(DiskMap.Core.Fmt.Size(free), PetSkin.Type.Small, ink, 140, y);
        }
    }

    private void Disks()
    {
        var list = new List<(string, int, long)>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                if (!d.IsReady || d.DriveType != DriveType.Fixed || d.TotalSize <= 0) continue;
                // Used is derived from the rounded free share, so the two always add up to 100.
                var freePct = (int)Math.Round(d.TotalFreeSpace * 100.0 / d.TotalSize);
                list.Add((d.Name.TrimEnd('\\'), 100 - freePct, d.TotalFreeSpace));
            }
        }
        catch { }
        _disks = list;
        // One 16 px row per drive; the observation line and the buttons move down below them.
        _diskBars.Height = Math.Max(16, 16 * list.Count);
        _observation.Top = _diskBars.Bottom + 4;
        _open.Top = _scan.Top = _observation.Bottom + 4;
        Height = Math.Max(110, _open.Bottom + 6);
        _card.Top = (Height - _card.Height) / 2;
        _diskBars.Invalidate();
    }

    // ─── 公开成员：都先回到本窗体线程 ─────────────────

    public void SetState(string state) => OnUi(() =>
    {
        (_stateColor, _stateText) = state switch
        {
            "work" => (Color.FromArgb(0xC8, 0x9A, 0x2B), "扫描中…"),
            "alert" => (Color.FromArgb(0xC0, 0x39, 0x2B), "有事找你"),
            _ => (PetSkin.Ink.Accent, "待命"),
        };
        _card.Invalidate();
    });

    public void Speak(string text, Action? onClick = null) => OnUi(() => ShowBubble(text, onClick));

    public void PostNotice(string text, Action? onClick) => OnUi(() => ShowBubble(text, onClick));

    public void ShowConfirm(string title, string body, string dangerText, string safeText,
        Action onDanger, Action onSafe, int timeoutSec, bool timeoutSafe) => OnUi(() =>
    {
        _confirmPending = true;
        _bubbleTimer.Stop();
        var answered = false;
        var left = timeoutSec;
        var countdown = new System.Windows.Forms.Timer { Interval = 1000 };
        void Answer(bool danger)
        {
            // Exactly one callback runs, whether by click or by the countdown.
            if (answered) return;
            answered = true;
            countdown.Stop();
            countdown.Dispose();
            _confirmPending = false;
            _bubble.Hide();
            if (danger) onDanger(); else onSafe();
        }
        string Tail() => $"{left} 秒后默认「{(timeoutSafe ? safeText : dangerText)}」";
        _bubble.Set($"{title}\n{body}", null, dangerText, safeText, () => Answer(true), () => Answer(false), Tail());
        countdown.Tick += (_, _) =>
        {
            if (--left <= 0) Answer(!timeoutSafe);
            else _bubble.SetFoot(Tail());
        };
        countdown.Start();
        PlaceBubble();
        _bubble.Show();
    });

    public void BeginToggleVisible() => OnUi(() =>
    {
        if (Visible)
        {
            Hide();
            _bubble.Hide();
            _chat?.Hide();
            HiddenByUser?.Invoke();
        }
        else Show();
    });

    public void ToggleChat() => OnUi(() =>
    {
        if (_chat is { Visible: true }) { _chat.Hide(); return; }
        if (_chat is null)
        {
            _chat = new ButlerChatForm();
            _chat.MessageSent += q => AskSubmitted?.Invoke(q);
        }
        var area = Screen.FromControl(this).WorkingArea;
        _chat.Location = new Point(Math.Max(area.Left, Left - _chat.Width - 16),
                                   Math.Clamp(Top - 120, area.Top, Math.Max(area.Top, area.Bottom - _chat.Height)));
        _chat.AttachTail(Bounds);
        _chat.ShowPanel();
    });

    public void ChatThinking() => OnUi(() => _chat?.SetThinking(true));

    public void ChatReply(string text, bool system = false) => OnUi(() =>
    {
        _chat?.SetThinking(false);
        _chat?.AddCatMessage(text, system);
    });

    public void UpdateDisks() => OnUi(Disks);

    public void UpdateObservation(string text) => OnUi(() =>
    {
        _observation.Text = string.IsNullOrEmpty(text) ? "" : "💡 " + text;
        // The bubble says at most 60 characters; the line keeps the whole text.
        if (!string.IsNullOrEmpty(text)) ShowBubble(text.Length > 60 ? text[..60] + "…" : text, null);
    });

    private void ShowBubble(string text, Action? onClick)
    {
        // A pending confirm keeps its bubble, and do-not-disturb keeps the cat quiet: the notice goes to the
        // observation line instead.
        if (_confirmPending || _ui.Dnd) { _observation.Text = text; return; }
        _bubble.Set(text, onClick, null, null, null, null, null);
        PlaceBubble();
        if (Visible) _bubble.Show();
        _bubbleTimer.Stop();
        _bubbleTimer.Start();
    }

    private void PlaceBubble()
    {
        var area = Screen.FromControl(this).WorkingArea;
        _bubble.Location = new Point(Math.Min(Left, area.Right - _bubble.Width), Math.Max(area.Top, Top - _bubble.Height - 6));
    }

    /// <summary>猫头顶的说话气泡：一段话，点它可以有动作；确认时带两个按钮和倒计时。</summary>
    private sealed class Bubble : Form
    {
        private readonly Label _text;
        private readonly FlowLayoutPanel _buttons;
        private readonly Label _foot;
        private Action? _onClick;

        public Bubble()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(240, 237, 230);
            Padding = new Padding(10, 8, 10, 8);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            var stack = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, BackColor = BackColor };
            _text = new Label { AutoSize = true, MaximumSize = new Size(260, 0), ForeColor = PetSkin.Ink.Primary, Font = PetSkin.Type.Small, Cursor = Cursors.Hand };
            _text.Click += (_, _) => { var a = _onClick; if (a != null) { Hide(); a(); } };
            _buttons = new FlowLayoutPanel { AutoSize = true, Margin = new Padding(0, 6, 0, 0), BackColor = BackColor };
            _foot = new Label { AutoSize = true, ForeColor = PetSkin.Ink.Tertiary, Font = PetSkin.Type.Small };
            stack.Controls.Add(_text);
            stack.Controls.Add(_buttons);
            stack.Controls.Add(_foot);
            Controls.Add(stack);
        }

        protected override bool ShowWithoutActivation => true;

        public void Set(string text, Action? onClick, string? dangerText, string? safeText, Action? onDanger, Action? onSafe, string? foot)
        {
            _text.Text = text;
            _onClick = onClick;
            _buttons.Controls.Clear();
            _buttons.Visible = onDanger != null;
            if (onDanger != null && onSafe != null)
            {
                var safe = new PetButton { Text = safeText, AutoSize = true, Font = PetSkin.Type.Small };
                safe.Click += (_, _) => onSafe();
                var danger = new Button { Text = dangerText, AutoSize = true, Font = PetSkin.Type.Small, FlatStyle = FlatStyle.Flat, ForeColor = Color.FromArgb(0xA3, 0x2D, 0x2D) };
                danger.Click += (_, _) => onDanger();
                _buttons.Controls.Add(safe);
                _buttons.Controls.Add(danger);
            }
            SetFoot(foot);
            PerformLayout();
        }

        public void SetFoot(string? foot)
        {
            _foot.Text = foot ?? "";
            _foot.Visible = foot != null;
        }
    }
}
