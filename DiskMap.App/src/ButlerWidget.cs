/*
 * Builds, entirely in code, a borderless, transparent, always-on-top window at the right screen
 * edge showing a cropped cat picture. Hovering the card reveals a panel of disk bars, an
 * observation line and two buttons that raise OpenMainRequested and RescanRequested; leaving the
 * panel hides it. A bubble shows text from Speak or UpdateObservation for five seconds. A
 * one-second watchdog pulls the window back on screen and restores Topmost, while _visible, shared
 * with ToggleVisible, keeps it from reviving a window the user hid.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.IO;

namespace DiskMap.App;

/// <summary>
/// ButlerWidget — 挂在屏幕边缘的桌面宠物式状态条，始终悬在最上层。
/// 贴近右边，默认只露一个小猫卡片，鼠标一碰弹出磁盘热力条 + 观察。
/// 左键上下拖动，右键切显隐，双击打开主窗口。
/// </summary>
public sealed class ButlerWidget : Window
{
    private readonly Grid _root;
    private readonly Border _cardHost;         // 卡片本身就是猫
    private readonly Border _panel;            // 状态面板（悬停弹出）
    private readonly StackPanel _diskBars;
    private readonly TextBlock _observation;
    private readonly Border _speechBubble;      // 管家说话气泡
    private readonly TextBlock _speechText;

    private bool _expanded;
    private Point _dragStart;
    /// <summary>
    /// Becomes true once the pointer moves more than 3 DIPs vertically with the left button down; a
    /// release without it counts as a click.
    /// </summary>
    private bool _isDragging;
    private DispatcherTimer? _speechTimer;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int nIndex);

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

    /// <summary>猫窝入口：打开主窗口</summary>
    public event Action? OpenMainRequested;
    /// <summary>「扫描」按钮：交给主窗口发起扫描</summary>
    public event Action? RescanRequested;

    /// <summary>
    /// Tracks the user's right-click choice, separate from IsVisible.
    /// </summary>
    private bool _visible = true;

    public ButlerWidget()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ResizeMode = ResizeMode.NoResize;
        Width = 320;
        Height = 100;
        ShowActivated = false;   // 不抢焦点
        // 卡片就是管家自身，始终可见
        Visibility = Visibility.Visible;
        Opacity = 1;

        // No presentation source exists yet here, so the scale falls back to 1, and the window is
        // shown before any content is built.
        PositionRightEdge();

        // 兜底：1 秒巡检，若猫掉到屏幕外就拉回右边。
        // 巡检也核 Topmost（第三方窗口顶置后能把猫盖住，巡检把猫拉回最前）
        var watchdog = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        watchdog.Tick += (_, _) =>
        {
            // PositionRightEdge shows a hidden window, so these checks keep the watchdog from
            // undoing a right-click hide.
            if (!_visible) return;                                   // 收起态：不拉回来
            if (!IsVisible || !IsLoaded) return;                     // 未显示或未加载：跳过
            var wa = SystemParameters.WorkArea;
            // Only a window that starts left of or above zero, or past the work area's right or
            // bottom edge, is moved; a partly clipped one is left alone.
            if (Left < 0 || Left > wa.Right || Top < 0 || Top > wa.Bottom)
                PositionRightEdge();
            if (!Topmost) Topmost = true;
        };
        watchdog.Start();

        // 左列猫卡片，右列状态面板
        _root = new Grid();
        // Column 0 holds the 68-wide card; the panel fills the rest of the 320-wide window.
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        _root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // 圆角 + 细绿描边 + 阴影
        _cardHost = new Border
        {
            Width = 68, Height = 88, CornerRadius = new CornerRadius(14),
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(Color.FromRgb(15, 110, 86)),
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 4, Opacity = 0.45, Color = Colors.Black }
        };
        // 立绘裁到猫的头身区域
        const double RegionX = 60, RegionY = 100, RegionW = 437, RegionH = 520;
        var img = new Image { Source = new ImageSourceConverter().ConvertFromString("pack://application:,,,/Assets/butler_cat.png") as ImageSource, Stretch = Stretch.UniformToFill };
        _cardHost.Clip = new RectangleGeometry(new Rect(RegionX, RegionY, RegionW, RegionH));
        // Shifting by minus RegionX and RegionY brings the crop region's corner to the card's
        // top-left corner.
        img.RenderTransform = new TranslateTransform(-RegionX, -RegionY);
        _cardHost.Child = img;
        Grid.SetColumn(_cardHost, 0);
        _root.Children.Add(_cardHost);
        // 呼吸：卡片上下浮动
        var bob = new DoubleAnimation { From = 0, To = -4, Duration = TimeSpan.FromSeconds(1.8), AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
        // The card gets its own transform for the bob while the image keeps its shift; one cycle
        // is 3.6 s, 4 DIPs up and back.
        _cardHost.RenderTransform = new TranslateTransform();
        ((TranslateTransform)_cardHost.RenderTransform).BeginAnimation(TranslateTransform.YProperty, bob);

        // 状态面板（默认隐藏，悬停展开）
        _panel = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(242, 30, 30, 36)),
            CornerRadius = new CornerRadius(14),
            BorderBrush = new SolidColorBrush(Color.FromRgb(15, 110, 86)),
            BorderThickness = new Thickness(1.5),
            Padding = new Thickness(14, 10, 14, 10),
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Effect = new DropShadowEffect { BlurRadius = 16, ShadowDepth = 4, Opacity = 0.5 }
        };

        var panelSp = new StackPanel();
        panelSp.Children.Add(new TextBlock
        {
            Text = "🐱 管家", FontSize = 12, FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(Color.FromRgb(62, 207, 158)),
            Margin = new Thickness(0, 0, 0, 6)
        });

        _diskBars = new StackPanel { Margin = new Thickness(0, 0, 0, 6) };
        panelSp.Children.Add(_diskBars);

        _observation = new TextBlock
        {
            Text = "", FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 152)),
            TextWrapping = TextWrapping.Wrap,
            MaxHeight = 50,
            Margin = new Thickness(0, 0, 0, 6),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        panelSp.Children.Add(_observation);

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal };
        var openBtn = new Button { Content = "打开", FontSize = 10, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(0, 0, 4, 0), Cursor = System.Windows.Input.Cursors.Hand };
        openBtn.Click += (_, _) => OpenMainRequested?.Invoke();
        var scanBtn = new Button { Content = "扫描", FontSize = 10, Padding = new Thickness(10, 2, 10, 2), Cursor = System.Windows.Input.Cursors.Hand };
        scanBtn.Click += (_, _) => RescanRequested?.Invoke();
        btnRow.Children.Add(openBtn);
        btnRow.Children.Add(scanBtn);
        panelSp.Children.Add(btnRow);

        _panel.Child = panelSp;
        Grid.SetColumn(_panel, 1);
        _root.Children.Add(_panel);

        // 管家说话气泡
        _speechBubble = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(245, 240, 237, 230)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 6, 10, 6),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(10, -46, 0, 0),
            Visibility = Visibility.Collapsed,
            Effect = new DropShadowEffect { BlurRadius = 8, ShadowDepth = 2, Opacity = 0.3 },
            MaxWidth = 230
        };
        _speechText = new TextBlock
        {
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(26, 26, 24)),
            TextWrapping = TextWrapping.Wrap
        };
        _speechBubble.Child = _speechText;
        // 气泡横跨两列，从猫上方弹出
        _speechBubble.SetValue(Grid.ColumnProperty, 0);
        _speechBubble.SetValue(Grid.ColumnSpanProperty, 2);
        _root.Children.Add(_speechBubble);

        Content = _root;

        // 悬停 → 展开
        _cardHost.MouseEnter += (_, _) => Expand();
        // Only leaving the panel collapses it, so a pointer leaving the card any other way keeps
        // the panel open.
        _panel.MouseLeave += (_, _) => Collapse();

        // 拖动移动 —— 只在竖直方向移动
        _cardHost.MouseLeftButtonDown += (s, e) =>
        {
            // Marking the press handled keeps it from the window; the start point is in window
            // coordinates.
            _dragStart = e.GetPosition(this);
            _isDragging = false;
            e.Handled = true;
        };
        _cardHost.MouseMove += (s, e) =>
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var pos = e.GetPosition(this);
            if (Math.Abs(pos.Y - _dragStart.Y) > 3) _isDragging = true;
            if (!_isDragging) return;
            var wa = SystemParameters.WorkArea;
            // The window moves under the cursor, so the offset is only the latest step. Example:
            // Top 300, press at y 40, cursor at y 52 gives Top 312, and the cursor is again at y
            // 40 in window terms. On a 1040-high work area at Height 100, Top stays between 5 and
            // 935.
            Top = Math.Clamp(Top + pos.Y - _dragStart.Y, wa.Top + 5, wa.Bottom - Height - 5);
        };
        _cardHost.MouseLeftButtonUp += (s, e) =>
        {
            if (!_isDragging)
            {
                // The first click of a double-click already expands; the second, with ClickCount
                // 2, opens the main window.
                if (e.ClickCount == 2) OpenMainRequested?.Invoke();
                else Expand();
            }
            _isDragging = false;
        };

        // 右键切换显隐
        _cardHost.MouseRightButtonUp += (_, _) => ToggleVisible();
    }

    /// <summary>按物理屏宽算右边（DPI 无关）：Left/Top 是 WPF 独立单位，
    /// 用 SystemParameters.WorkArea.Right 当物理像素会把猫放到屏幕中右。</summary>
    private void PositionRightEdge()
    {
        // Metrics 0 and 1 are the primary screen size in physical pixels; dividing by M11 gives
        // WPF units. Example: 2560 × 1440 at 150% gives scale 1.5, Left ≈ 1706.7 − 320 − 8 =
        // 1378.7 and Top = 960 × 0.35 = 336.
        const int SM_CXSCREEN = 0, SM_CYSCREEN = 1;
        int physW = GetSystemMetrics(SM_CXSCREEN), physH = GetSystemMetrics(SM_CYSCREEN);
        if (physW <= 0) return;
        double scale = 1.0;   // DPI 缩放读取失败 → 用 1
        try { var src = PresentationSource.FromVisual(this); if (src?.CompositionTarget != null) scale = src.CompositionTarget.TransformToDevice.M11; } catch { }
        // 缩放值异常 → 按 1 算，避免 Left 变成 Infinity
        if (scale <= 0 || scale > 5) scale = 1.0;
        Left = physW / scale - Width - 8;
        Top = physH / scale * 0.35;   // 猫在屏幕 35% 高度，气泡(-46)在上方可见区内
        Topmost = true;            // 常顶置
        if (!IsVisible) Show();
    }

    public void Show()
    {
        base.Show();
        // 显示后再用 Win32 提到 Z 序最前
        IntPtr hwnd = typeof(Window).GetProperty("Source") != null
            ? new System.Windows.Interop.WindowInteropHelper(this).Handle : IntPtr.Zero;
        // EnsureHandle creates the native window when the handle is still zero, so SetWindowPos
        // has a target.
        if (hwnd == IntPtr.Zero)
        {
            var wih = new System.Windows.Interop.WindowInteropHelper(this);
            wih.EnsureHandle();
            hwnd = wih.Handle;
        }
        // A zero insert-after handle is HWND_TOP; flags 0x0001, 0x0002 and 0x0040 keep size and
        // position and show the window, so only its Z order changes.
        SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 0x0001 | 0x0002 | 0x0040);
    }

    public void ToggleVisible()
    {
        if (_visible) Hide();
        else Show();
        // Flipped after acting so the watchdog sees the user's latest choice.
        _visible = !_visible;
    }

    /// <summary>兼容旧接口：猫不再依附任何窗口，常驻右边</summary>
    public void DockTo(Window main)
    {
        var wa = SystemParameters.WorkArea;
        // Left sits 84 DIPs inside the work area's right edge, enough for the 76-DIP card column,
        // with the rest of the window beyond the edge until Expand pulls it in; Top is 35% down,
        // clamped as in dragging.
        Left = wa.Right - 84;
        Top = Math.Clamp(wa.Top + wa.Height * 0.35, wa.Top + 5, wa.Bottom - Height - 5);
        Topmost = true;
        if (!IsVisible) Show();
    }

    private void Expand()
    {
        if (_expanded) return;
        _expanded = true;
        _panel.Visibility = Visibility.Visible;
        Height = 230;
        // 面板不超出屏幕
        var wa = SystemParameters.WorkArea;
        // Example: work area right 1920 and Left 1836 gives 1836 + 320 + 10 > 1920, so Left
        // becomes 1585; Collapse restores the height but not Left.
        if (Left + Width + 10 > wa.Right)
            Left = wa.Right - Width - 15;
    }

    private void Collapse()
    {
        if (!_expanded) return;
        _expanded = false;
        _panel.Visibility = Visibility.Collapsed;
        Height = 100;
    }

    /// <summary>管家说话：气泡显示 → 5s 自动消失</summary>
    public void Speak(string message)
    {
        _speechText.Text = message;
        _speechBubble.Visibility = Visibility.Visible;
        // Stopping the old timer gives each message a full 5 s instead of being hidden early by an
        // earlier tick.
        _speechTimer?.Stop();
        _speechTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        _speechTimer.Tick += (_, _) =>
        {
            _speechBubble.Visibility = Visibility.Collapsed;
            _speechTimer.Stop();
        };
        _speechTimer.Start();
    }

    /// <summary>刷新磁盘状态</summary>
    public void UpdateDisks()
    {
        // Rows are rebuilt on each call; an exception ends the loop silently and keeps the rows
        // already added.
        _diskBars.Children.Clear();
        try
        {
            foreach (var drv in DriveInfo.GetDrives())
            {
                // Removable, network and optical drives, and drives not ready, get no bar.
                if (!drv.IsReady || drv.DriveType != DriveType.Fixed) continue;
                // Example: 60 GB free of 500 GB is 12% free and 88% used, a 114.4-DIP amber bar;
                // above 90 it turns red, 75 or below green.
                var freePct = (int)Math.Round(drv.TotalFreeSpace * 100.0 / drv.TotalSize);
                var usedPct = 100 - freePct;

                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 1, 0, 1) };

                // 盘符
                row.Children.Add(new TextBlock
                {
                    Text = drv.Name.TrimEnd('\\') + " ",
                    FontSize = 9, Width = 20,
                    Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 152))
                });

                // 进度条背景
                var barBg = new Border
                {
                    Width = 130, Height = 6,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(Color.FromRgb(51, 51, 58)),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // 进度条前景
                var barFg = new Border
                {
                    Width = 130 * usedPct / 100.0,
                    Height = 6,
                    CornerRadius = new CornerRadius(3),
                    Background = new SolidColorBrush(usedPct > 90
                        ? Color.FromRgb(232, 104, 104)
                        : usedPct > 75
                        ? Color.FromRgb(212, 168, 67)
                        : Color.FromRgb(62, 207, 158)),
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                barBg.Child = barFg;
                row.Children.Add(barBg);

                // 剩余空间
                row.Children.Add(new TextBlock
                {
                    Text = " " + DiskMap.Core.Fmt.Size(drv.TotalFreeSpace),
                    FontSize = 8,
                    Foreground = new SolidColorBrush(Color.FromRgb(142, 142, 152)),
                    VerticalAlignment = VerticalAlignment.Center
                });

                _diskBars.Children.Add(row);
            }
        }
        catch { }
    }

    /// <summary>更新观察文本，并用气泡说出来</summary>
    public void UpdateObservation(string text)
    {
        // Null or empty text clears the line and says nothing; otherwise the panel keeps the full
        // text after the emoji prefix, cut only by MaxHeight and trimming.
        _observation.Text = string.IsNullOrEmpty(text) ? "" : "💡 " + text;
        // 最新观察一条显示为气泡
        if (!string.IsNullOrEmpty(text))
        {
            // A 75-character text shows its first 60 characters plus an ellipsis in the bubble.
            Speak(text.Length > 60 ? text[..60] + "…" : text);
        }
    }
}
