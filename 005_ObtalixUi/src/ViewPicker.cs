using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Obtalix.Core.Sheets;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

// Revit's checkable project-browser tree: a folder's checkbox carries the
// aggregate of its views and toggling it checks or clears them all. One
// shared control -- the only shape this data has.
internal sealed class ViewPicker
{
    private readonly Func<ViewCandidate, bool> _selectable;
    private readonly Func<ViewCandidate, string> _label;
    private readonly List<(ViewCandidate View, CheckBox Box)> _leaves = [];
    private readonly List<(CheckBox Parent, IReadOnlyList<CheckBox> Children)> _folders = [];
    private bool _updating;

    public ViewPicker(
        IReadOnlyList<ViewCandidate> views,
        Func<ViewCandidate, bool> selectable,
        Func<ViewCandidate, string> label)
    {
        _selectable = selectable;
        _label = label;
        Control = new TreeView { BorderThickness = new Thickness(1) };
        var loose = ViewTree.LooseViews(views);
        foreach (var view in loose) Control.Items.Add(Leaf(view));
        // A divider goes only between groups. It never appears above the first group, so with no
        // loose views the first folder starts at the top.
        var separated = loose.Count > 0;
        foreach (var folder in ViewTree.Build(views))
        {
            if (separated) Control.Items.Add(Divider());
            Control.Items.Add(Folder(folder));
            separated = true;
        }
    }

    // A non-focusable, child-less item holding a hairline marks the
    // boundary between groups of the tree.
    private TreeViewItem Divider()
    {
        var line = new Border
        {
            Background = Arctic.Brush("Hairline"), Height = 1,
            Margin = new Thickness(0, 5, 0, 5),
        };
        // TreeView draws nothing behind the scrollbar's strip, so a line sized
        // from the items' width rides under it.  Tracking the control keeps it
        // inside the visible area at any width the user widens the list to.
        line.SetBinding(FrameworkElement.WidthProperty, new Binding("ActualWidth")
        {
            Source = Control,
            Converter = new ShrinkBy(28),
        });
        // Not hit-testable, so the divider can never be selected or clicked.
        return new TreeViewItem { Header = line, Focusable = false, IsHitTestVisible = false };
    }

    public TreeView Control { get; }

    /// <summary>
    /// Views come back in tree order: loose views first, then each folder depth-first.
    /// </summary>
    public IReadOnlyList<ViewCandidate> Chosen =>
        _leaves.Where(leaf => leaf.Box.IsChecked == true).Select(leaf => leaf.View).ToList();

    private TreeViewItem Leaf(ViewCandidate view)
    {
        var usable = _selectable(view);
        var box = new CheckBox
        {
            Content = _label(view),
            IsEnabled = usable,
            Margin = new Thickness(0, 1, 0, 1),
        };
        _leaves.Add((view, box));
        return new TreeViewItem { Header = box };
    }

    private TreeViewItem Folder(ViewFolderNode folder)
    {
        var box = new CheckBox { Content = folder.Name, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 1, 0, 1) };
        var node = new TreeViewItem { Header = box, IsExpanded = true };
        // Leaves built under this folder, including nested folders, are appended contiguously
        // after this index. The range below therefore covers every view beneath this folder.
        var before = _leaves.Count;
        foreach (var view in folder.Views) node.Items.Add(Leaf(view));
        foreach (var child in folder.Folders) node.Items.Add(Folder(child));
        var mine = _leaves.GetRange(before, _leaves.Count - before)
            .Where(leaf => leaf.Box.IsEnabled).Select(leaf => leaf.Box).ToList();
        box.IsEnabled = mine.Count > 0; // nothing matching inside: nothing to toggle
        // A folder with no selectable views is not tracked, so RefreshFolders never has to deal
        // with an empty child list.
        if (mine.Count > 0) _folders.Add((box, mine));
        // Click is used instead of Checked so only a user action cascades. All leaves are set
        // first, then folders are recomputed once.
        box.Click += (_, _) => { SetAll(mine, box.IsChecked == true); RefreshFolders(); };
        foreach (var leaf in mine)
        {
            // A leaf is wired once per enclosing folder, so a nested leaf triggers several
            // refreshes. Each refresh gives the same result.
            leaf.Checked += (_, _) => RefreshFolders();
            leaf.Unchecked += (_, _) => RefreshFolders();
        }
        return node;
    }

    private void SetAll(IReadOnlyList<CheckBox> boxes, bool value)
    {
        // This suppresses the per-leaf refresh while many boxes change at once. The caller
        // refreshes once afterwards.
        _updating = true;
        foreach (var box in boxes) box.IsChecked = value;
        _updating = false;
    }

    // A folder is checked when all its views are, clear when none are,
    // and indeterminate in between.
    private void RefreshFolders()
    {
        if (_updating) return;
        // Every folder is recomputed, not just the one clicked, because a nested view also changes
        // its ancestors' aggregate.
        foreach (var (parent, children) in _folders)
        {
            var on = children.Count(leaf => leaf.IsChecked == true);
            // Setting a parent here does not cascade, because cascading is driven by Click and not
            // by IsChecked changes.
            parent.IsChecked = on == children.Count ? true : on == 0 ? false : null;
        }
    }
}
