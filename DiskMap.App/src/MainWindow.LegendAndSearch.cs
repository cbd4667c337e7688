/*
 * Builds a clickable colour legend, a name search over the loaded tree, and the window-level
 * keyboard handling. Each legend button carries its kind name in Tag and toggles
 * Map.HighlightKind, then all buttons are repainted to show the active one. The search walks
 * Map.Root, lists the largest matches in SearchResults, and picking one navigates the map and
 * closes the search dock. _hits must stay index-aligned with SearchResults.Items, and the
 * _selecting flag wraps code-driven list changes so SearchResultsChanged does not treat them as a
 * pick.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DiskMap.Core;

namespace DiskMap.App;

public partial class MainWindow
{
    private static readonly SolidColorBrush Ink = FromHex("#111827");
    private static readonly SolidColorBrush Muted = FromHex("#6B7280");

    private static readonly Brush SeparatorGray = FromHex("#9CA3AF");

    private sealed record RowInfo(TreeNode Node, string Name, string Size, string Files, string Pct, string Path);

    private void BuildLegend()
    {
        foreach (var (name, hex, label) in Palette.Entries)
        {
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(new Border
            {
                Width = 11, Height = 11, CornerRadius = new CornerRadius(3), Background = FromHex(hex),
                Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center
            });
            row.Children.Add(new TextBlock
            {
                Text = label, Foreground = Muted, FontSize = 12, VerticalAlignment = VerticalAlignment.Center
            });
            var item = new Button
            {
                Content = row, Tag = name, Cursor = Cursors.Hand, Focusable = false,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(6, 3, 6, 3)
            };
            item.Click += (s, _) =>
            {
                var kind = (string?)((Button)s!).Tag;
                // Clicking the already active entry sets HighlightKind back to null, so a second
                // click on the same entry clears the highlight.
                Map.HighlightKind = Map.HighlightKind == kind ? null : kind;
                RefreshLegendSelection();
            };
            LegendPanel.Children.Add(item);
        }
    }

    private void RefreshLegendSelection()
    {
        // Only the button whose Tag equals HighlightKind gets the tinted background, so a null
        // HighlightKind leaves every button with a non-null name transparent.
        foreach (var child in LegendPanel.Children.OfType<Button>())
            child.Background = (string?)child.Tag == Map.HighlightKind
                ? FromHex("#E8EDF5") : Brushes.Transparent;
    }

    // ─── 搜索 ──────────────────────────────────────
    private bool IsSearchOpen => DockShows("search");

    private void OpenSearch()
    {
        ShowDock("search", "搜索", 440);
        SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private void CloseSearch()
    {
        if (IsSearchOpen) CloseDock();
        // Clearing the list raises SelectionChanged, so _selecting is raised around it to stop
        // SearchResultsChanged from navigating.
        _selecting = true; SearchResults.Items.Clear(); _selecting = false;
        _hits.Clear();
        Map.Focus();
    }

    private void RunSearch()
    {
        var q = SearchBox.Text.Trim();
        // The old results are cleared before the empty-query check, so a blank query leaves an
        // empty list.
        _selecting = true; SearchResults.Items.Clear(); _hits.Clear(); _selecting = false;
        if (q.Length == 0 || Map.Root is not { } root) return;

        var stack = new Stack<TreeNode>(); stack.Push(root);
        var found = new List<TreeNode>();
        // The scan stops at 400 matches. In a large tree the 50 results are then the largest of
        // the first 400 found in stack order, not of the whole tree.
        while (stack.Count > 0 && found.Count < 400)
        {
            var n = stack.Pop();
            foreach (var c in n.Children) stack.Push(c);
            // Nodes with an empty Path are skipped. Names match by case-insensitive substring.
            if (n.Path.Length > 0 && n.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) found.Add(n);
        }
        // Of the collected matches, the 50 largest are kept. Each is added to _hits and to the
        // list in the same order, so list index i maps to _hits[i].
        foreach (var n in found.OrderByDescending(n => n.Size).Take(50))
        {
            _hits.Add(n);
            SearchResults.Items.Add(MakeHitItem(n));
        }
        _selecting = true;
        // Preselecting the first row under _selecting gives Enter a target without navigating yet.
        if (SearchResults.Items.Count > 0) SearchResults.SelectedIndex = 0;
        _selecting = false;
    }

    private static StackPanel MakeHitItem(TreeNode n)
    {
        var sp = new StackPanel();
        var name = new StackPanel { Orientation = Orientation.Horizontal };
        name.Children.Add(new Border
        {
            Width = 10, Height = 10, CornerRadius = new CornerRadius(2),
            Background = FromHex(Palette.Hex(n.Kind)), Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        name.Children.Add(new TextBlock
            { Text = n.Name, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
        name.Children.Add(new TextBlock
            { Text = "  " + Fmt.Size(n.Size), Foreground = Muted, VerticalAlignment = VerticalAlignment.Center });
        sp.Children.Add(name);
        sp.Children.Add(new TextBlock
            { Text = n.Path, Foreground = Muted, FontSize = 11, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 400 });
        return sp;
    }

    private void SearchResultsChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Ignores code-driven changes and pure deselections, and reacts only when a row becomes
        // selected.
        if (_selecting || e.AddedItems.Count == 0) return;
        var i = SearchResults.SelectedIndex;
        if (i >= 0 && i < _hits.Count) GoToHit(_hits[i]);
    }

    private void SearchBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && SearchResults.Items.Count > 0)
        {
            // If row 0 is already selected, no SelectionChanged fires, so only focus moves.
            SearchResults.Focus(); SearchResults.SelectedIndex = 0; e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            // With no selection, Enter falls back to the first hit. With no hits it does nothing
            // but still consumes the key.
            var i = SearchResults.SelectedIndex >= 0 ? SearchResults.SelectedIndex : 0;
            if (i < _hits.Count) GoToHit(_hits[i]);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape) { CloseSearch(); e.Handled = true; }
    }

    private void GoToHit(TreeNode n)
    {
        // CloseSearch afterwards clears the list and _hits and returns focus to Map.
        Map.NavigateTo(n.Path);
        CloseSearch();
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Modifiers must be exactly Control, so Ctrl+Shift+F does not match. Because this check
        // comes first, Ctrl+F also refocuses the search when it is already open.
        if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
        {
            OpenSearch(); e.Handled = true; return;
        }
        // While the search is open, every key other than Escape returns before the Backspace
        // handling and the base call, so Backspace in SearchBox does not trigger GoBack.
        if (IsSearchOpen)
        {
            if (e.Key == Key.Escape) { CloseSearch(); e.Handled = true; }
            return;
        }
        if (e.Key == Key.Escape)
        {
            // Escape undoes one level at a time: first the selection, then an open dock, and only
            // then map navigation.
            if (Map.HasSelection) Map.ClearSelection();
            else if (_dockKey is not null) CloseDock();
            else Map.GoBack();
            e.Handled = true;
        }
        // Backspace from a text box (AgentInput, SoftTarget, the merge name) is left to the box.
        else if (e.Key == Key.Back && e.OriginalSource is not System.Windows.Controls.Primitives.TextBoxBase)
        {
            Map.GoBack(); e.Handled = true;
        }
        base.OnPreviewKeyDown(e);
    }

    private static SolidColorBrush FromHex(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, so the same instance can be shared by the static
        // fields and reused on any thread.
        brush.Freeze();
        return brush;
    }

    private long? FootprintSize(string swName) =>
        _footprints.FirstOrDefault(f => f.Software.Equals(swName, StringComparison.OrdinalIgnoreCase))?.Size;
}
