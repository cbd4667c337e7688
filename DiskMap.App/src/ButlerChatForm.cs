using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace DiskMap.App;

/// <summary>
/// The butler pet's chat panel: a borderless floating surface beside the cat, sharing PetSkin.
/// It belongs to the cat and is not a window the user finds on the taskbar. Messages typed here are raised
/// through <see cref="MessageSent"/>; replies are added by the owner.
/// </summary>
public sealed class ButlerChatForm : Form
{
    public event Action<string>? MessageSent;

    private readonly ChatTranscript _log;
    private readonly TextBox _input;
    private readonly PetButton _send;
    private readonly Label _title;
    private readonly Label _close;
    private readonly Panel _header;
    private readonly RoundedPanel _composer;
    private readonly Panel _body;

    // A little speech-bubble tail says which cat is talking.
    private PetTailForm? _tail;
    private Rectangle _catBounds;

    // Header drag state.
    private bool _dragging;
    private Point _dragAt;

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    // The panel fades in while drifting to its resting spot.
    private readonly System.Windows.Forms.Timer _reveal = new() { Interval = 16 };
    private Point _revealTo;
    private int _revealDx;
    private int _revealStep;

    public ButlerChatForm()
    {
        Text = "管家猫";
        FormBorderStyle = FormBorderStyle.None;   // the pet's own surface, no title bar
        ShowInTaskbar = false;                                    // a part of the pet, not a window to find
        TopMost = true;
        StartPosition = FormStartPosition.Manual;
        Size = new Size(372, 376);
        BackColor = PetSkin.Surface.App;   // flat white background, no gray band
        ForeColor = PetSkin.Ink.Primary;
        Font = PetSkin.Type.Body;
        KeyPreview = true;
        Padding = new Padding(1);

        // Header: title + close, a flat bar with no divider.
        _header = new Panel { Dock = DockStyle.Top, Height = 36, BackColor = PetSkin.Surface.App, Padding = new Padding(16, 0, 8, 0) };
        _title = new Label { Dock = DockStyle.Left, AutoSize = false, Width = 120, Text = "管家猫", ForeColor = PetSkin.Ink.Secondary, Font = PetSkin.Type.Small, TextAlign = ContentAlignment.MiddleLeft };
        _close = new Label { Dock = DockStyle.Right, AutoSize = false, Width = 28, Text = "✕", ForeColor = PetSkin.Ink.Tertiary, Font = PetSkin.Type.Small, TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand };
        _close.MouseEnter += (_, _) => _close.ForeColor = PetSkin.Ink.Primary;
        _close.MouseLeave += (_, _) => _close.ForeColor = PetSkin.Ink.Tertiary;
        _close.Click += (_, _) => Hide();
        _header.Controls.Add(_title);
        _header.Controls.Add(_close);

        // The panel is borderless, so its own header strip is the handle: the user
        // drags it out of the way while the cat works.
        _header.MouseDown += (_, e) => { _dragging = true; _dragAt = Cursor.Position; };
        _header.MouseMove += (_, _) =>
        {
            if (!_dragging) { return; }
            var now = Cursor.Position;
            Location = new Point(Left + now.X - _dragAt.X, Top + now.Y - _dragAt.Y);
            _dragAt = now;
        };
        _header.MouseUp += (_, _) => _dragging = false;

        // Transcript — Dock.Fill so it takes all remaining space.
        _log = new ChatTranscript { Dock = DockStyle.Fill };
        _log.ChipClicked += Ask;
        _log.ShowEmpty("问我磁盘、软件、清理的事。", Array.Empty<string>());

        // The transcript sits on the white panel with an 8px side inset.
        _body = new Panel { Dock = DockStyle.Fill, BackColor = PetSkin.Surface.App, Padding = new Padding(8, 0, 8, 0) };
        _body.Controls.Add(_log);

        // Composer — a rounded input box at the bottom, with a small send
        // button anchored at its bottom-right corner (Messenger-chat shape).
        _composer = new RoundedPanel { Dock = DockStyle.Bottom, Height = 64, Margin = new Padding(0), Padding = new Padding(12, 8, 64, 8) };
        _input = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            AcceptsReturn = true,
            BorderStyle = BorderStyle.None,
            BackColor = PetSkin.Surface.Raised,
            ForeColor = PetSkin.Ink.Primary,
            Font = PetSkin.Type.Body,
            ScrollBars = ScrollBars.None,
        };
        // The native hint needs the handle, so it is set once the handle exists.
        _input.HandleCreated += (_, _) => CueBanner.Set(_input, "问点啥，Enter 发送");
        _input.KeyDown += (_, e) =>
        {
            // Shift+Enter falls through to AcceptsReturn and inserts a newline. SuppressKeyPress
            // stops the plain Enter from adding one before sending.
            if (e.KeyCode == Keys.Enter && !e.Shift)
            {
                e.Handled = true;
                e.SuppressKeyPress = true;
                Ask(_input.Text);
            }
        };
        _input.Enter += (_, _) => _composer.SetFocusState(true);
        _input.Leave += (_, _) => _composer.SetFocusState(false);
        _composer.Controls.Add(_input);

        _send = new PetButton { Text = "发送", Size = new Size(52, 26), Font = PetSkin.Type.Small, Location = new Point(0, 0) };
        _send.Click += (_, _) => Ask(_input.Text);
        _composer.Controls.Add(_send);
        _composer.Resize += (_, _) => LayoutSend();

        var footer = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 76,
            BackColor = PetSkin.Surface.App,
            Padding = new Padding(12, 4, 12, 12)
        };
        footer.Controls.Add(_composer);

        // Docking runs from the last added control back, so the header takes the top and the
        // footer the bottom before the body fills what remains. The Fill control must stay first.
        Controls.Add(_body);
        Controls.Add(footer);
        Controls.Add(_header);

        // KeyPreview lets Escape reach the form even while the text box has focus.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { Hide(); e.Handled = true; } };

        _reveal.Tick += (_, _) =>
        {
            _revealStep++;
            // Step 9 reaches t = 1. At step 3, t is about 0.33 and the offset is (int)(10 × 0.67)
            // = 6px.
            float t = Math.Min(1f, _revealStep / 9f);        // 9 × 16 ms ≈ 144 ms: a soft step, not pop-up
            Opacity = t;
            Location = new Point(_revealTo.X + (int)(_revealDx * (1 - t)), _revealTo.Y);
            UpdateTail();
            if (t >= 1f)
            {
                _reveal.Stop();
                // Pins the exact resting spot and full opacity once the fade ends.
                Location = _revealTo;
                Opacity = 1;
                UpdateTail();                                // the tail found its place during the drift
            }
        };
    }

    /// <summary>Grow from the cat: the panel starts 10px toward the cat at 0 opacity and fades in while
    /// drifting to its resting spot. In calm motion mode it simply appears. It then takes focus for the input.</summary>
    public void ShowPanel()
    {
        // The resting spot is wherever the owner placed the panel before calling this.
        _revealTo = Location;
        // The cat counts as right of the panel when the panel's centre is left of the cat's left
        // edge. The start offset then points toward the cat: Left 100 and Width 372 give centre
        // 286, and a cat at Left 500 gives +10, so the panel starts 10px right and drifts left.
        _revealDx = Left + Width / 2 < _catBounds.Left ? 10 : -10;
        if (!Visible)
        {
            if (PetSkin.Motion.Calm)
            {
                Opacity = 1f;
            }
            else
            {
                Opacity = 0f;
                _revealStep = 0;
                // The panel is offset before Show, so its first visible frame already starts the
                // drift.
                Location = new Point(_revealTo.X + _revealDx, _revealTo.Y);
                _reveal.Start();
            }
            Show();
        }
        else
        {
            // An already visible panel is only brought to full opacity and is not animated again.
            Opacity = 1f;
        }
        BringToFront();
        Activate();
        FocusInput();
        UpdateTail();
    }

    /// <summary>Anchor the little speech-bubble tail to the cat so it's clear who's talking.</summary>
    public void AttachTail(Rectangle catBounds)
    {
        _catBounds = catBounds;
        // The tail is created once and reused on later calls.
        _tail ??= new PetTailForm();
        UpdateTail();
    }

    /// <summary>Park the tail against the panel edge that faces the cat.</summary>
    private void UpdateTail()
    {
        if (_tail is null) { return; }
        if (!Visible) { _tail.Hide(); return; }
        bool catIsRight = Left + Width / 2 < _catBounds.Left;   // the cat sits beside the panel, not above it
        _tail.PointRight = catIsRight;
        // The tail overlaps the panel edge by 3px so no gap shows between bubble and tail.
        int tailX = catIsRight ? Right - 3 : Left - _tail.Width + 3;
        // The tail is aimed 96px below the cat's top but kept 12px inside the panel. With Top 200,
        // Bottom 576 and a 20px tail, the range is 212..544, so a cat at top 50 (aim 146) gets
        // 212. Math.Clamp throws if the panel is shorter than the tail plus 24px.
        int tailY = Math.Clamp(_catBounds.Top + 96, Top + 12, Bottom - _tail.Height - 12);
        _tail.Location = new Point(tailX, tailY);
        if (!_tail.Visible) { _tail.Show(); }
        _tail.Present();
    }

    protected override void OnMove(EventArgs e)
    {
        base.OnMove(e);
        UpdateTail();                                    // keep the tail glued to the panel's side as it's dragged
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        UpdateTail();
    }

    // Only the send button is placed by hand, pinned to the composer's bottom-right corner.
    private void LayoutSend()
    {
        // The composer's 64px right padding keeps the input clear of this 52px button and its 8px
        // inset.
        _send.Location = new Point(_composer.Width - _send.Width - 8, _composer.Height - _send.Height - 8);
    }

    protected override CreateParams CreateParams
    {
        get
        {
            var cp = base.CreateParams;
            cp.ClassStyle |= 0x00020000;     // CS_DROPSHADOW — Windows draws the soft shadow
            return cp;
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        try
        {
            int pref = 1;
            // A nonzero HRESULT means attribute 20 was refused, so 19 is tried.
            if (DwmSetWindowAttribute(Handle, 20, ref pref, 4) != 0)     // immersive dark mode (19 on older builds)
            {
                DwmSetWindowAttribute(Handle, 19, ref pref, 4);
            }
            int border = 2;   // DWMWA_WINDOW_CORNER_PREFERENCE (33) = 2, rounded
            DwmSetWindowAttribute(Handle, 33, ref border, 4);
        }
        catch
        {
            // Best effort; the window attributes are extra polish, not load-bearing.
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        using var pen = new Pen(PetSkin.Line.Hair);
        // The size is reduced by one so the hairline's right and bottom edges fall inside the
        // client area.
        using var path = PetSkin.Rounded(new Rectangle(0, 0, Width - 1, Height - 1), 12);   // the 12px surface corner
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        e.Graphics.DrawPath(pen, path);
    }

    /// <summary>True while a reply is in flight.</summary>
    public bool IsThinking { get; private set; }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The pet owns this window; closing just hides the talk. Only the real app exit kills it.
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }
        base.OnFormClosing(e);
    }

    public void FocusInput()
    {
        if (!Visible) { return; }
        _input.Focus();
        _input.SelectionStart = _input.TextLength;
    }

    /// <summary>Shows "thinking" in the title and disables sending while a request is in flight.</summary>
    public void SetThinking(bool thinking)
    {
        // Repeating the current state changes nothing.
        if (IsThinking == thinking) { return; }
        IsThinking = thinking;
        _title.Text = thinking ? "管家猫 · 正在想…" : "管家猫";
        _send.Enabled = !thinking;
    }

    public void AddUserMessage(string text) => _log.Add("你", text, false);

    /// <summary>
    /// System lines carry no author name.
    /// </summary>
    public void AddCatMessage(string text, bool system = false) => _log.Add(system ? "" : "管家猫", text, system);

    private void Ask(string raw)
    {
        // This guard also covers Enter and chip clicks, which the disabled send button does not
        // block. The typed text stays in the box.
        if (IsThinking) { return; }
        // Null or whitespace-only input is ignored and leaves the box untouched.
        string text = (raw ?? "").Trim();
        if (text.Length == 0) { return; }
        // The user's line is added before MessageSent, so it precedes any reply the handler adds.
        _input.Text = "";
        AddUserMessage(text);
        MessageSent?.Invoke(text);
    }
}

/// <summary>Native Win32 placeholder text for WinForms text controls (no P/Invoke dependency besides user32).</summary>
internal static class CueBanner
{
    private const int EM_SETCUEBANNER = 0x1501;

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessage(nint hWnd, int msg, nint wParam, string lParam);

    public static void Set(Control control, string text)
    {
        // wParam 1 keeps the hint visible while the box has focus.
        try { SendMessage(control.Handle, EM_SETCUEBANNER, 1, text); }
        catch { /* the field works without its hint */ }
    }
}
