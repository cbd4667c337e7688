/*
 * Draws the children of the current tree level as a treemap of rectangles into one DrawingVisual.
 * A stack of nodes serves as the navigation trail, and its top is the level on screen.
 * Squarify.Layout fills _rects, which drives painting, mouse hit tests and arrow-key focus moves.
 * GoDown and GoBack build AnimItem lists that tween rectangles and opacity between the old and new
 * layout on each CompositionTarget.Rendering frame, then repaint from _rects. Hover, selection,
 * highlight, keyboard focus and hot paths change only a block's fill and pen; navigation and tree
 * swaps reset or remap them and raise NavigationChanged or SelectionChanged.
 */
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using DiskMap.Core;

namespace DiskMap.App;

/// <summary>
/// Squarified treemap with zoom-in/zoom-out animations.
/// Rendering via DrawingVisual (retained vector drawing).
/// </summary>
public sealed class MapView : FrameworkElement
{
    /// <summary>
    /// Length of a zoom transition in milliseconds. AnimTick divides the elapsed time by it to get
    /// progress t, clamped to 1.
    /// </summary>
    private const double AnimMs = 250;
    /// <summary>
    /// Smallest title size. It is also the middle subtitle size and an extra height margin in
    /// DrawBlock's subtitle check.
    /// </summary>
    private const double TitlePx = 12;
    private const double SubPx = 11;
    /// <summary>
    /// The only visual child. Every paint replaces its whole content through RenderOpen, so there
    /// are no partial updates.
    /// </summary>
    private readonly DrawingVisual _visual = new();
    /// <summary>
    /// Kind-to-brush table rebuilt by BuildBrushes. DrawBlock falls back to the "other" entry by
    /// indexing it directly, so that key must exist.
    /// </summary>
    private readonly Dictionary<string, SolidColorBrush> _kindBrush = new();
    /// <summary>
    /// Navigation trail with the root at the bottom and the displayed level on top. Load, SwapTree
    /// and NavigateTo each leave at least one node in it.
    /// </summary>
    private readonly Stack<TreeNode> _stack = new();

    /// <summary>
    /// On each tick it clears the post-navigation ring and repaints.
    /// </summary>
    private readonly DispatcherTimer _highlightTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private List<LaidNode> _rects = new();
    private readonly Dictionary<string, SolidColorBrush> _kindMuted = new();

    /// <summary>
    /// Ctrl-click selection, compared by node reference. It is cleared on every level change, and
    /// SwapTree remaps it by path.
    /// </summary>
    private readonly HashSet<TreeNode> _selected = new();

    /// <summary>
    /// Non-null only while a transition runs. Animating reads it, and click, hover and resize
    /// handling are skipped while it is set.
    /// </summary>
    private List<AnimItem>? _anim;
    /// <summary>
    /// Stopwatch timestamp taken when the current transition started.
    /// </summary>
    private long _animStart;

    /// <summary>Resolves which software a node belongs to; shown in the tooltip.</summary>
    public Func<TreeNode, Attribution?>? AttributionResolver { get; set; }
    /// <summary>
    /// Raised by the context menu with the right-clicked node.
    /// </summary>
    public event Action<TreeNode>? CorrectionRequested;

    public MapView()
    {
        // Brushes must exist before the first paint, and the theme subscription rebuilds both
        // brush tables and repaints.
        BuildBrushes();
        App.ThemeChanged += BuildBrushes;
        // Focusable lets OnKeyDown receive arrow keys. The default focus visual is removed because
        // DrawBlock draws its own keyboard ring.
        Focusable = true;
        FocusVisualStyle = null;
        // Registers the DrawingVisual with WPF; VisualChildrenCount and GetVisualChild expose it.
        AddVisualChild(_visual);
        _highlightTimer.Tick += (_, _) => { _highlight = null; Redraw(); };
        // A resize during a transition is ignored, so the layout is not recomputed until the next
        // navigation or resize.
        SizeChanged += (_, _) => { if (!Animating) Relayout(); };
        // Detaching the frame handler on unload stops painting into an element that is no longer
        // shown.
        Unloaded += (_, _) => { _anim = null; CompositionTarget.Rendering -= AnimTick; };
    }

    // ---- Public API ----

    /// <summary>Highlight nodes of the given kind and mute others when a filtered view is applied.</summary>
    public string? HighlightKind
    {
        get => _highlightKind;
        // Every assignment repaints, even when the value is unchanged.
        set { _highlightKind = value; Redraw(); }
    }

    /// <summary>Ctrl-click multi-selection within the current level. Order is not guaranteed.</summary>
    public bool HasSelection => _selected.Count > 0;
    /// <summary>
    /// Returns a copy, so later selection changes do not alter a list already handed out.
    /// </summary>
    public IReadOnlyList<TreeNode> SelectedNodes => [.. _selected];
    public void ClearSelection()
    {
        // Returning early means SelectionChanged is raised only when something was actually
        // selected.
        if (_selected.Count == 0) return;
        _selected.Clear();
        Redraw();
        SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Static and read only by BuildBrushes, so a change takes effect at the next rebuild, such as
    /// a theme change.
    /// </summary>
    public static bool UseDarkColors { get; set; }

    /// <summary>
    /// Case-insensitive set of paths. DrawBlock compares node.Path against it.
    /// </summary>
    private readonly HashSet<string> _hotPaths = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Paths drawn with a persistent dashed ring that takes priority over the selection ring.
    /// </summary>
    public void SetHotPaths(IEnumerable<string> paths)
    {
        _hotPaths.Clear();
        // Trailing backslashes are trimmed, so "D:\Work\" is stored as "D:\Work". A null sequence
        // simply clears the set.
        if (paths is not null) foreach (var p in paths) _hotPaths.Add(p.TrimEnd('\\'));
        Redraw();
    }

    /// <summary>
    /// Dashed and frozen so one instance can be shared by all draws.
    /// </summary>
    private static readonly Pen HotPen = FreezeDash(new Pen(MakeBrush("#D97706"), 2.2));

    /// <summary>
    /// Culture passed to every FormattedText that MakeText builds.
    /// </summary>
    private static readonly CultureInfo Zh = CultureInfo.GetCultureInfo("zh-CN");
    private static readonly Typeface TitleFace =
        new(new FontFamily("Segoe UI, Microsoft YaHei"), FontStyles.Normal, FontWeights.Medium, FontStretches.Normal);
    private static readonly Typeface PlainFace =
        new(new FontFamily("Segoe UI, Microsoft YaHei"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>
    /// Root-first copy of the stack. Its indexes match those GoTo accepts.
    /// </summary>
    public IReadOnlyList<TreeNode> Trail => _stack.Reverse().ToList();
    /// <summary>
    /// True when a parent level exists above the displayed one.
    /// </summary>
    public bool CanGoBack => _stack.Count > 1;
    public bool Animating => _anim != null;
    public TreeNode Root => _root!;
    public event Action? NavigationChanged;
    /// <summary>
    /// Raised when the Ctrl-click multi-selection changes or is cleared via <see cref="ClearSelection"/>.
    /// </summary>
    public event Action? SelectionChanged;

    private TreeNode? _root;
    private TreeNode? _hover;
    private TreeNode? _highlight;      // node highlighted after navigation, cleared by the highlight timer
    private TreeNode? _keyboardFocus;  // keyboard focus, drawn with a thicker border as an accessibility ring
    private string? _highlightKind;    // filtered view: highlight nodes of this kind

    /// <summary>Reset to tree root and jump to a node (used for global search).
    /// The highlight ring fades after a few seconds.</summary>
    public void NavigateTo(string fullPath)
    {
        // Does nothing before a tree is loaded or for an empty path.
        if (_root is null || string.IsNullOrEmpty(fullPath)) return;
        // For example, "D:\Work\Src" splits into "D:", "Work" and "Src".
        var parts = fullPath.Split('\\', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        StopAnim();
        _stack.Clear();
        _stack.Push(_root);
        // The first candidate keeps its trailing separator, "D:\". Later candidates become
        // "D:\Work" and then "D:\Work\Src".
        var prefix = parts[0] + "\\";
        // The result is ignored. If the first part misses, the loop still searches the root's
        // children for the longer prefixes.
        TryPush(prefix);
        for (var i = 1; i < parts.Length; i++)
        {
            prefix = prefix.TrimEnd('\\') + "\\" + parts[i];
            // Stops at the first missing component, leaving the deepest match on top of the stack.
            if (!TryPush(prefix)) break;
        }
        _hover = null;
        _keyboardFocus = null;
        _selected.Clear();
        // The ring is set on the deepest match before the possible pop below, so the parent shows
        // it outlined.
        _highlight = Current;
        // Only children are laid out, so a target without children is shown inside its parent,
        // ringed, the way GoBack rings the level it leaves.
        if (!Current.HasChildren && _stack.Count > 1) _stack.Pop();
        Relayout();
        StartHighlightTimer();
        NavigationChanged?.Invoke();

        bool TryPush(string path)
        {
            // Case-insensitive path match among the current level's children only.
            var node = Current.Children.FirstOrDefault(e =>
                string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));
            if (node is null) return false;
            _stack.Push(node);
            return true;
        }
    }

    private void BuildBrushes()
    {
        // Each entry supplies a kind and a hex color; the third value is not used here.
        var entries = UseDarkColors ? Palette.DarkEntries : Palette.LightEntries;
        _kindBrush.Clear();
        _kindMuted.Clear();
        foreach (var (kind, hex, _) in entries)
        {
            _kindBrush[kind] = MakeBrush(hex);
            _kindMuted[kind] = MakeMuted(hex); // Desaturated variant for kinds outside the filtered view
        }
        // Redraw uses the existing _rects, which is empty during construction, so the first call
        // paints nothing.
        Redraw();
    }
    /// <summary>
    /// Swap the tree while preserving the current position: the path is followed down
    /// the new tree as far as its nodes still exist.
    /// </summary>
    public void SwapTree(TreeNode newRoot)
    {
        var old = _stack.Reverse().ToList(); // from shallow to deep, skipping _root
        StopAnim();
        _stack.Clear();
        _stack.Push(newRoot);
        // Old nodes from shallow to deep are matched by path among the new tree's children. The
        // walk stops at the first gap, so the new stack follows the old one as far as the path
        // still exists.
        foreach (var oldNode in old.Skip(1))
        {
            var match = Current.Children.FirstOrDefault(c =>
                string.Equals(c.Path, oldNode.Path, StringComparison.OrdinalIgnoreCase));
            if (match is null) break;
            _stack.Push(match);
        }
        // _root is set only after the walk, which reads Current rather than _root.
        _root = newRoot;
        _hover = null;
        _highlight = null;
        // Keyboard focus is carried over by path. It becomes null when the old path is empty or
        // absent from the new level.
        var kbPath = _keyboardFocus?.Path;
        _keyboardFocus = string.IsNullOrEmpty(kbPath) ? null
            : Current.Children.FirstOrDefault(c =>
                string.Equals(c.Path, kbPath, StringComparison.OrdinalIgnoreCase));
        // Selected blocks are looked up by path the same way; those missing from it drop out.
        var selPaths = _selected.Select(n => n.Path).ToList();
        _selected.Clear();
        foreach (var c in Current.Children)
            if (selPaths.Contains(c.Path, StringComparer.OrdinalIgnoreCase)) _selected.Add(c);
        Relayout();
        NavigationChanged?.Invoke();
        // Raised whenever a selection existed before, even if every node was found again.
        if (selPaths.Count > 0) SelectionChanged?.Invoke();
    }

    /// <summary>
    /// Load a new tree and reset the view to its root.
    /// </summary>
    public void Load(TreeNode root)
    {
        // Replaces the whole view state, including the trail, hover, ring, focus and selection.
        _root = root;
        _stack.Clear();
        _stack.Push(root);
        _hover = null;
        _highlight = null;
        _keyboardFocus = null;
        _selected.Clear();
        Relayout();
        NavigationChanged?.Invoke();
    }

    public void GoBack()
    {
        // Ignored during a transition or at the root.
        if (Animating || _stack.Count <= 1) return;
        var child = _stack.Pop();
        // The parent's layout is computed first, because the child's slot in it is the target the
        // old blocks shrink into.
        var newRects = LayoutOf(Current);
        // Null when the child is not among the parent's laid-out nodes. In that case the old
        // blocks shrink into the full frame instead.
        var childRect = newRects.FirstOrDefault(r => ReferenceEquals(r.Node, child));
        var frame = new CoreRect(1, 1, ActualWidth - 2, ActualHeight - 2);
        var items = new List<AnimItem>();
        foreach (var r in _rects) // old blocks shrink back into the child's slot
            items.Add(new AnimItem
            {
                Node = r.Node, From = r.Rect, To = childRect?.Rect ?? frame, FromOp = 1, ToOp = 0
            });
        // Without a slot, the parent's blocks get no fade-in and appear only with the final
        // Redraw.
        if (childRect != null)
            foreach (var r in newRects)
            {
                // The child would tween from its own slot to itself, so it is skipped and painted
                // by the final Redraw.
                if (ReferenceEquals(r.Node, child)) continue;
                items.Add(new AnimItem { Node = r.Node, From = childRect.Rect, To = r.Rect, FromOp = 0, ToOp = 1 });
            }

        _hover = null;
        ToolTip = null;
        _keyboardFocus = null;
        _selected.Clear();
        // _rects holds the new layout during the transition, so the final Redraw and later hit
        // tests use the parent level.
        _rects = newRects;
        // Rings the level just left; StartHighlightTimer arms its removal once the transition
        // ends.
        _highlight = child;
        NavigationChanged?.Invoke();
        StartAnim(items);
    }

    /// <summary>
    /// The index counts from the root, which is 0, like Trail.
    /// </summary>
    public void GoTo(int index)
    {
        if (Animating || index < 0 || index >= _stack.Count) return;
        // Levels are popped instantly until one step remains, and that step is animated. With
        // root, a, b, c on the stack, GoTo(1) pops c, then GoBack animates from b to a.
        while (_stack.Count > index + 1)
        {
            if (_stack.Count == index + 2) { GoBack(); return; }
            _stack.Pop();
        }
        // Reached only when the index is already the displayed level, which is then laid out
        // again.
        _hover = null;
        Relayout();
        NavigationChanged?.Invoke();
    }

    private void StopAnim()
    {
        // Clearing _anim also makes Animating false.
        _anim = null;
        CompositionTarget.Rendering -= AnimTick;
    }

    // ---- Layout & Rendering ----
    private TreeNode Current => _stack.Peek();

    private List<LaidNode> LayoutOf(TreeNode n)
    {
        // A one-pixel margin on each side. Math.Max keeps the size from going negative below 2 px.
        var c = new CoreRect(1, 1, Math.Max(0, ActualWidth - 2), Math.Max(0, ActualHeight - 2));
        return Squarify.Layout(n.Children, c);
    }

    private void Relayout()
    {
        // Skips layout before a tree exists or while the element is smaller than 10 px on either
        // side.
        if (_stack.Count == 0 || ActualWidth < 10 || ActualHeight < 10) return;
        _rects = LayoutOf(Current);
        Redraw();
    }

    private void Redraw()
    {
        using var dc = _visual.RenderOpen();
        // The DPI scale is passed to FormattedText so glyphs are measured and rendered for this
        // monitor.
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var l in _rects)
            DrawBlock(dc, dpi, l.Node, l.Rect, 1);
    }

    private void DrawBlock(DrawingContext dc, double dpi, TreeNode node, CoreRect c, double opacity)
    {
        // Skips sub-pixel blocks and blocks faded almost completely out.
        if (c.W < 0.6 || c.H < 0.6 || opacity <= 0.01) return;
        // DisplayKind, when set, overrides Kind for color choice.
        var kind = node.DisplayKind ?? node.Kind;

        // In a filtered view, blocks of other kinds use the muted brush.
        var baseBrush = _kindBrush.GetValueOrDefault(kind, _kindBrush["other"]);
        if (_highlightKind is not null && kind != _highlightKind)
            baseBrush = _kindMuted.GetValueOrDefault(kind, _kindMuted["other"]);

        // Opacity becomes the fill alpha: 1 gives 255, and 0.5 gives 128.
        var alpha = (byte)Math.Round(255 * opacity);
        var baseColor = baseBrush.Color;
        // Hovered or selected blocks are brightened by Bump. A channel of 100 becomes 122, and 240
        // clamps at 255.
        var fill = ReferenceEquals(node, _hover) || _selected.Contains(node)
            ? Color.FromArgb(alpha, Bump(baseColor.R), Bump(baseColor.G), Bump(baseColor.B))
            : Color.FromArgb(alpha, baseColor.R, baseColor.G, baseColor.B);

        var rect = new Rect(c.X, c.Y, c.W, c.H);
        // Ring priority runs hot path, then selection, post-navigation highlight, keyboard focus,
        // hover, and finally the plain border.
        var pen = !string.IsNullOrEmpty(node.Path) && _hotPaths.Contains(node.Path) ? HotPen
            : _selected.Contains(node) ? SelectPen
            : ReferenceEquals(node, _highlight) ? new Pen(HighlightPenBrush, 2)
            : ReferenceEquals(node, _keyboardFocus) ? new Pen(KbPenBrush, 1.5)
            : ReferenceEquals(node, _hover) ? new Pen(HoverPenBrush, 1.5)
            : NormalPen;
        // The stroke is centered on the edge, so a half-pixel inset keeps a 1 px border inside the
        // block. Blocks of 1 px or less are drawn unadjusted.
        dc.DrawRectangle(new SolidColorBrush(fill), pen,
            rect.Width > 1 && rect.Height > 1 ? new Rect(rect.X + .5, rect.Y + .5, rect.Width - 1, rect.Height - 1) : rect);

        if (c.W < 46 || c.H < 15 || opacity < 0.35) return; // block too small for text; bail out before measuring glyphs
        // A 250×100 block gets a 16 px title and 13 px size line. A 150×50 block gets 14 and 12.
        // Anything smaller gets 12 and 11.
        var titlePx = c.W >= 200 && c.H >= 90 ? 16.0 : c.W >= 120 && c.H >= 48 ? 14.0 : TitlePx;
        var subPx = titlePx >= 16 ? 13.0 : titlePx >= 14 ? TitlePx : SubPx;
        // Text is dark (17, 24, 39) or white, depending on the hex Palette.PickTextHex returns for
        // the kind.
        var darkText = Palette.PickTextHex(kind) == "#111827";
        var textBrush = new SolidColorBrush(darkText
            ? Color.FromArgb((byte)(0.92 * alpha), 17, 24, 39)
            : Color.FromArgb((byte)(0.96 * alpha), 255, 255, 255));
        // Leaves 5 px of padding on each side, matching the x + 5 draw position.
        var maxW = c.W - 10;
        var name = node.Name;
        var ft = MakeText(name, titlePx, TitleFace, textBrush, dpi);
        if (ft.Width > maxW)
        {
            // Drops one character per pass and measures again with the ellipsis, so long names in
            // narrow blocks cost one measurement per removed character.
            while (name.Length > 1 && MakeText(name + "…", titlePx, TitleFace, textBrush, dpi).Width > maxW)
                name = name[..^1];
            name += "…";
            ft = MakeText(name, titlePx, TitleFace, textBrush, dpi);
        }
        // A result such as "A…" carries no useful information, so it is not drawn.
        if (!(name.EndsWith("…") && name.Length <= 2)) // Too narrow to display a meaningful title
            dc.DrawText(ft, new Point(c.X + 5, c.Y + 3));

        // The size line needs room for both lines plus a margin: with sizes 12 and 11, the block
        // must be at least 35 px tall.
        if (c.H < titlePx + subPx + TitlePx) return;
        var subBrush = new SolidColorBrush(darkText
            ? Color.FromArgb((byte)(0.62 * alpha), 17, 24, 39)
            : Color.FromArgb((byte)(0.82 * alpha), 255, 255, 255));
        dc.DrawText(MakeText(Fmt.Size(node.Size), subPx, PlainFace, subBrush, dpi),
            new Point(c.X + 5, c.Y + titlePx + 7));
    }

    /// <summary>
    /// Brightens one channel by 22, clamped at 255 to avoid byte wraparound.
    /// </summary>
    private static byte Bump(byte v) => (byte)Math.Min(255, v + 22);

    private static readonly SolidColorBrush HighlightPenBrush = MakeBrush("#111827");
    private static readonly SolidColorBrush HoverPenBrush = MakeBrush("#FFFFFF");
    private static readonly SolidColorBrush KbPenBrush = MakeBrush("#374151");
    /// <summary>
    /// One-pixel border in translucent white that separates neighbouring blocks.
    /// </summary>
    private static readonly Pen NormalPen = Freeze(new Pen(MakeBrush("#D9FFFFFF"), 1));
    private static readonly Pen SelectPen = FreezeDash(new Pen(MakeBrush("#1F2937"), 1.6));

    /// <summary>
    /// Freezing makes a pen immutable so the static instances can be reused across draws.
    /// </summary>
    private static Pen Freeze(Pen p) { p.Freeze(); return p; }
    private static Pen FreezeDash(Pen p) { p.DashStyle = DashStyles.Dash; p.Freeze(); return p; }
    private static FormattedText MakeText(string s, double px, Typeface face, Brush brush, double dpi) =>
        new(s, Zh, FlowDirection.LeftToRight, face, px, brush, dpi);

    private static SolidColorBrush MakeBrush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Moves the color 62% of the way toward its luma gray (weights 0.299, 0.587, 0.114). Pure red
    /// (255, 0, 0) has gray 76 and becomes (144, 47, 47).
    /// </summary>
    private static SolidColorBrush MakeMuted(string hex)
    {
        var c = (Color)ColorConverter.ConvertFromString(hex);
        const double t = 0.62;
        var gray = (int)Math.Round(0.299 * c.R + 0.587 * c.G + 0.114 * c.B);
        var r = (byte)Math.Round(c.R + (gray - c.R) * t);
        var g = (byte)Math.Round(c.G + (gray - c.G) * t);
        var b = (byte)Math.Round(c.B + (gray - c.B) * t);
        var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
        brush.Freeze();
        return brush;
    }

    // ---- Zoom & Transition Animations ----
    public void GoDown(TreeNode node)
    {
        // Leaves, transitions in progress and elements under 10 px wide are not zoomed.
        if (Animating || !node.HasChildren || ActualWidth < 10) return;
        // The new blocks grow out of the clicked block's rectangle, or out of the full frame if
        // the node is not in the current layout.
        var from = _rects.FirstOrDefault(r => ReferenceEquals(r.Node, node))?.Rect
                   ?? new CoreRect(1, 1, ActualWidth - 2, ActualHeight - 2);
        var newRects = LayoutOf(node);
        var frame = new CoreRect(1, 1, ActualWidth - 2, ActualHeight - 2);

        var items = new List<AnimItem>();
        // The old blocks expand to the full frame while fading out, and the new layout grows from
        // the clicked block while fading in.
        foreach (var r in _rects) // parent disappears  
            items.Add(new AnimItem { Node = r.Node, From = r.Rect, To = frame, FromOp = 1, ToOp = 0 });
        foreach (var r in newRects) // child appears  
            items.Add(new AnimItem { Node = r.Node, From = from, To = r.Rect, FromOp = 0, ToOp = 1 });

        _hover = null;
        ToolTip = null;
        _highlight = null;
        _keyboardFocus = null;
        _selected.Clear();
        // The push happens before NavigationChanged so listeners read the new level from Trail.
        _stack.Push(node);
        _rects = newRects;
        NavigationChanged?.Invoke();
        StartAnim(items);
    }

    private void StartAnim(List<AnimItem> items)
    {
        // With nothing to tween, or when Windows client-area animation is off, the final state is
        // painted immediately.
        if (items.Count == 0 || !SystemParameters.ClientAreaAnimation)
        {
            _anim = null;
            Redraw();
            StartHighlightTimer();
            return;
        }
        // AnimTick reads this list and the start time on every rendered frame.
        _anim = items;
        _animStart = Stopwatch.GetTimestamp();
        CompositionTarget.Rendering -= AnimTick; // Reuse handler to prevent double-subscription
        CompositionTarget.Rendering += AnimTick;
    }

    private void AnimTick(object? sender, EventArgs e)
    {
        var items = _anim;
        if (items is null) { CompositionTarget.Rendering -= AnimTick; return; }
        // Elapsed milliseconds divided by AnimMs. After 125 ms, t is 0.5 and k is 1 − 0.5³ =
        // 0.875.
        var t = Math.Min(1, (Stopwatch.GetTimestamp() - _animStart) / (double)Stopwatch.Frequency * 1000 / AnimMs);
        var k = 1 - Math.Pow(1 - t, 3); // easeOutCubic
        using (var dc = _visual.RenderOpen())
        {
            var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
            foreach (var it in items)
                DrawBlock(dc, dpi, it.Node, Lerp(it.From, it.To, k), Lerp(it.FromOp, it.ToOp, k));
        }
        // The last frame is drawn at k = 1. Once its context has closed, Redraw replaces the
        // animation items with _rects, which drops the faded-out blocks.
        if (t >= 1)
        {
            _anim = null;
            CompositionTarget.Rendering -= AnimTick;
            Redraw();
            StartHighlightTimer();
        }
    }

    // Highlight rings are removed after a few seconds
    private void StartHighlightTimer()
    {
        // Nothing is armed when no ring is shown. Stop followed by Start restarts the two-second
        // countdown.
        if (_highlight is null) return;
        _highlightTimer.Stop();
        _highlightTimer.Start();
    }

    /// <summary>
    /// Interpolates each coordinate independently: k = 0 gives a, and k = 1 gives b.
    /// </summary>
    private static CoreRect Lerp(in CoreRect a, in CoreRect b, double k) =>
        new(a.X + (b.X - a.X) * k, a.Y + (b.Y - a.Y) * k, a.W + (b.W - a.W) * k, a.H + (b.H - a.H) * k);

    private static double Lerp(double a, double b, double k) => a + (b - a) * k;

    /// <summary>
    /// Returns the first rectangle that contains the point. Edges are inclusive, so a point on a
    /// shared border goes to the earlier block in _rects.
    /// </summary>
    private TreeNode? Hit(Point p)
    {
        foreach (var l in _rects)
        {
            if (p.X < l.Rect.X || p.X > l.Rect.X + l.Rect.W) continue;
            if (p.Y < l.Rect.Y || p.Y > l.Rect.Y + l.Rect.H) continue;
            return l.Node;
        }
        return null;
    }

    // ---- Input & Events ----
    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        // Hover tracking pauses during transitions because _rects already holds the target layout.
        if (!Animating)
        {
            var n = Hit(e.GetPosition(this));
            // Repaints and rebuilds the tooltip only when the hovered node changes, not on every
            // mouse move.
            if (!ReferenceEquals(n, _hover))
            {
                _hover = n;
                UpdateTooltip(n);
                Redraw();
            }
            // The hand cursor marks blocks that a click will zoom into.
            Cursor = n is { HasChildren: true } ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow;
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(System.Windows.Input.MouseEventArgs e)
    {
        _hover = null;
        ToolTip = null;
        Redraw();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (Animating) return;
        var n = Hit(e.GetPosition(this));
        // A click moves the keyboard ring to the clicked block, or clears it when the click lands
        // on a gap.
        _keyboardFocus = n;
        Focus(); // Keyboard ring accessibility (arrow keys / enter)
        // Ctrl+LeftClick = Toggle multiple selection (display only, won't zoom)
        if (System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control)
        {
            if (n is not null)
            {
                // Toggle: Remove returns false when the node was not selected, and it is then
                // added.
                if (!_selected.Remove(n)) _selected.Add(n);
                Redraw();
                SelectionChanged?.Invoke();
            }
            e.Handled = true;
            return;
        }
        // A plain click zooms into blocks that have children. A double-click on a gap between
        // blocks goes up a level.
        if (n is { HasChildren: true })
        {
            ToolTip = null;
            GoDown(n);
        }
        else if (n is null && e.ClickCount == 2)
        {
            GoBack();
        }
        base.OnMouseLeftButtonDown(e);
    }

    protected override void OnMouseDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        // A middle click goes up one level and is marked handled.
        if (e.ChangedButton == System.Windows.Input.MouseButton.Middle && !Animating)
        {
            GoBack();
            e.Handled = true;
        }
        base.OnMouseDown(e);
    }

    protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
    {
        switch (e.Key)
        {
            case System.Windows.Input.Key.Left: MoveFocus(-1, 0); e.Handled = true; break;
            case System.Windows.Input.Key.Right: MoveFocus(1, 0); e.Handled = true; break;
            case System.Windows.Input.Key.Up: MoveFocus(0, -1); e.Handled = true; break;
            case System.Windows.Input.Key.Down: MoveFocus(0, 1); e.Handled = true; break;
            case System.Windows.Input.Key.Enter:
                // Enter zooms only into blocks with children; any other Enter press is left
                // unhandled.
                if (_keyboardFocus is { HasChildren: true }) { GoDown(_keyboardFocus); e.Handled = true; }
                break;
        }
        base.OnKeyDown(e);
    }

    /// <summary>Move keyboard selection to the nearest sibling block in the direction of the arrow key.
    /// Only changes the focus ring position, doesn't zoom - Enter zooms in.</summary>
    private void MoveFocus(int dx, int dy)
    {
        if (_rects.Count == 0) return;
        if (_keyboardFocus is null)
        {
            // The first arrow press picks the largest block by area.
            _keyboardFocus = _rects.OrderByDescending(r => r.Rect.W * r.Rect.H).First().Node;
            Redraw();
            return;
        }
        var cur = _rects.FirstOrDefault(r => ReferenceEquals(r.Node, _keyboardFocus));
        // A focused node missing from the layout is dropped, and the retry then picks the largest
        // block.
        if (cur is null) { _keyboardFocus = null; MoveFocus(dx, dy); return; }
        var cp = new Point(cur.Rect.X + cur.Rect.W / 2, cur.Rect.Y + cur.Rect.H / 2);
        LaidNode? best = null;
        var bestScore = double.MaxValue;
        foreach (var r in _rects)
        {
            if (ReferenceEquals(r.Node, _keyboardFocus)) continue;
            var p = new Point(r.Rect.X + r.Rect.W / 2, r.Rect.Y + r.Rect.H / 2);
            var tx = p.X - cp.X;
            var ty = p.Y - cp.Y;
            var along = tx * dx + ty * dy;     // Distance along arrow key direction (if 0, it's perpendicular or opposite, not a candidate)
            if (along <= 0) continue;
            // For the right arrow, a centre 100 px right and 20 px down scores 100 + 40 = 140, and
            // one 60 px right and 50 px up scores 160, so the first wins.
            var score = along + Math.Abs(tx * dy - ty * dx) * 2; // Mostly in the arrow direction, with slight perpendicular deviation
            if (score < bestScore) { bestScore = score; best = r; }
        }
        if (best is not null) { _keyboardFocus = best.Node; Redraw(); }
    }

    protected override void OnMouseRightButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    {
        // During a transition no node is resolved, so only the go-back item can appear.
        var n = Animating ? null : Hit(e.GetPosition(this));
        // The menu is a Windows Forms ContextMenuStrip shown at screen coordinates.
        var menu = new System.Windows.Forms.ContextMenuStrip();
        if (n is not null && !string.IsNullOrEmpty(n.Path))
        {
            // The lambdas below capture this local node.
            var node = n;
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("在资源管理器中打开", null, (_, _) =>
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe", $"\"{node.Path}\"") { UseShellExecute = true })));
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("复制完整路径", null, (_, _) =>
                System.Windows.Clipboard.SetText(node.Path)));
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("复制\"路径 + 大小\"", null, (_, _) =>
                System.Windows.Clipboard.SetText($"{node.Path}\t{Fmt.Size(node.Size)}")));
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("归属纠正…", null, (_, _) =>
                Dispatcher.Invoke(() => CorrectionRequested?.Invoke(node))));
            menu.Items.Add(new System.Windows.Forms.ToolStripSeparator());
        }
        if (CanGoBack)
            menu.Items.Add(new System.Windows.Forms.ToolStripMenuItem("返回上一层  Esc", null, (_, _) => Dispatcher.Invoke(GoBack)));
        if (menu.Items.Count == 0) { menu.Dispose(); return; } // nothing to offer

        ToolTip = null;
        // Windows Forms expects screen pixels, hence PointToScreen.
        var scr = PointToScreen(e.GetPosition(this));
        // The menu is disposed once closed, after a clicked item's handler has run.
        menu.Closed += (_, _) => Dispatcher.BeginInvoke(() => menu.Dispose());
        menu.Show((int)scr.X, (int)scr.Y);
        base.OnMouseRightButtonUp(e);
    }

    private void UpdateTooltip(TreeNode? node)
    {
        if (node is null) { ToolTip = null; return; }
        // The tooltip is rebuilt with fresh brushes on each hover change.
        var pathBrush = MakeBrush("#6B7280");
        var infoPanel = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = $"{node.Name}  {Fmt.Size(node.Size)}", FontWeight = FontWeights.Medium },
                new TextBlock { Text = string.IsNullOrEmpty(node.Path) ? "(合并项)" : node.Path, Foreground = pathBrush },
                new TextBlock { Text = $"{node.Files:N0} 个文件 · {node.Children.Count} 个直接子目录", Foreground = pathBrush },
            }
        };
        var attr = AttributionResolver?.Invoke(node);
        if (attr is not null)
        {
            // A confidence below 0.95 appends a low-confidence marker to the software name.
            var attrText = attr.Software + (attr.Confidence < 0.95 ? "（低置信）" : "");
            infoPanel.Children.Add(new TextBlock { Text = "属于：" + attrText, Margin = new Thickness(0, 4, 0, 0), FontWeight = FontWeights.Medium, Foreground = MakeBrush("#0F6E56") });
            // The evidence line is trimmed with an ellipsis beyond 420 px.
            infoPanel.Children.Add(new TextBlock { Text = "依据：" + attr.Evidence, Foreground = pathBrush, FontSize = SubPx, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 420 });
        }
        else if (!string.IsNullOrEmpty(node.Path))
            infoPanel.Children.Add(new TextBlock { Text = "来源不明", Margin = new Thickness(0, 4, 0, 0), Foreground = pathBrush, FontSize = SubPx });

        ToolTip = infoPanel;
        // Keeps the tooltip open for up to 20 seconds.
        System.Windows.Controls.ToolTipService.SetShowDuration(this, 20000);
    }

    // ---- Visual children ----
    protected override int VisualChildrenCount => 1;
    protected override Visual GetVisualChild(int index)
    {
        // Only index 0 exists, matching VisualChildrenCount.
        if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
        return _visual;
    }
    /// <summary>
    /// Every point counts as a hit, so mouse events arrive even over gaps and undrawn margins.
    /// </summary>
    protected override HitTestResult? HitTestCore(PointHitTestParameters parameters) =>
        new PointHitTestResult(this, parameters.HitPoint);

    /// <summary>
    /// One block's start and end rectangle and opacity, tweened by AnimTick.
    /// </summary>
    private sealed class AnimItem
    {
        public required TreeNode Node;
        public CoreRect From, To;
        public double FromOp, ToOp;
    }
}
