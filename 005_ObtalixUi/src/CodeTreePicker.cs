using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>One pickable cell of a tree-shaped code set — a diagnosis code (ICD-10, KHID…),
/// a drug component, or a procedure. <paramref name="Name"/> is just that entity's
/// <see cref="Obtalix.Core.DictEntry.Name"/>; the caller composes the <i>whole</i> label (via
/// <see cref="Obtalix.Core.Entities.Entities.Labeled"/>) into <paramref name="Display"/>, so this widget holds no per-entity logic.</summary>
internal sealed record TreeCode(string Code, string Display, string Name, int Level, string Parent)
{
}

/// <summary>Modal picker for a tree-shaped code set, instead of a flat <see cref="System.Windows.Controls.Primitives.Selector"/>: one "search the set"
/// header plus the code's place in the set's hierarchy, drawn by depth, so the categories
/// above a code show what a two-column grid cannot.</summary>
internal static class CodeTreePicker
{
    /// <param name="all">Every code in the set.</param>
    /// <param name="current">Code to preselect, or null.</param>
    /// <param name="matches">Whether a code matches the typed query (code + name, per-set search keys).</param>
    /// <param name="canPick">Which codes may be chosen; others are shown but inert — e.g. a deactivated one the sheet doesn't already keep, or a block heading the sheet's code column can't hold.</param>
    /// <param name="add">Creates a new child code under the pinned category and returns its code, or null to cancel; the caller owns the dialog and the write, the picker owns where it lands.</param>
    /// <param name="canAddUnder">Whether <paramref name="add"/> is offered under a given category; under a category the caller cannot create under, the add action is disabled.</param>
    /// <param name="duplicate">Copies a row — its head plus its composition — as a new code and returns it, or null to cancel; the caller owns the dialog and the write, the picker owns the button and where the copy lands.</param>
    /// <param name="canDuplicate">Which rows may be copied; null offers it on every row.</param>
    /// <remarks><para>
    /// The body is hand-built rather than a <see cref="TreeView"/> because every row carries
    /// <b>three buttons</b> — expand/collapse, <b>duplicate</b>, and the pick itself — and a
    /// TreeView's selection chrome fights trailing row actions.
    /// </para><para>
    /// Shown as a <see cref="GlassWindow"/> owned by <paramref name="owner"/>; on load the
    /// current row is brought into view and the search box is focused. Returns the picked
    /// code, or null when cancelled.
    /// </para></remarks>
    public static string? Pick(Window owner, string title, string icon, string searchHint, IReadOnlyList<TreeCode> all, string? current, Func<TreeCode, string, bool> matches, Func<TreeCode, bool>? canPick = null, Func<Window, string, string?>? add = null, Func<TreeCode, bool>? canAddUnder = null, Func<Window, string, string?>? duplicate = null, Func<TreeCode, bool>? canDuplicate = null)
    {
        var glass = new GlassWindow(title, "คลิก ▸ = กาง/ยุบ · คลิกที่แถว = เลือก", icon, 780, 760, IntPtr.Zero, false);
        glass.Window.Owner = owner;
        string? picked = null;
        // Codes are keyed ordinally, and when the set holds the same code twice the first entry
        // wins. Every lookup below sees only that entry.
        var byCode = all.GroupBy(c => c.Code, StringComparer.Ordinal).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        // Only parents that are themselves in the set count as categories. A code whose parent is
        // missing from the set therefore gets no chevron from its parent and behaves as a
        // top-level row.
        var parents = all.Select(c => c.Parent).OfType<string>().Where(byCode.ContainsKey).ToHashSet(StringComparer.Ordinal);
        var open = new HashSet<string>(StringComparer.Ordinal);
        // Start with the current code's ancestry open, so the row under it is already in view.
        for (var p = current is not null && byCode.TryGetValue(current, out var c) ? c.Parent : null;
             p is not null; p = byCode.GetValueOrDefault(p)?.Parent)
            open.Add(p);

        // The category the next typed code would be filed under: the current row's parent when the
        // sheet is already on one, else the last category the user opened.
        string? under = current is not null && byCode.TryGetValue(current, out var currentCode) ? currentCode.Parent : null;
        Button? addButton = null;

        var search = new TextBox();
        // The visible hint is a TextBlock that hides once anything is typed, and a TextBox
        // exposes no placeholder accessor — so the search box's accessible name is the hint.
        AutomationProperties.SetName(search, searchHint);
        var hint = new TextBlock
        {
            Text = searchHint,
            Foreground = Arctic.Brush("Muted"),
            IsHitTestVisible = false,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // The hint sits over the TextBox in the same grid cell. It ignores hit testing so clicks
        // reach the box beneath it.
        search.TextChanged += (_, _) => hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var searchBox = new Grid();
        searchBox.Children.Add(search);
        searchBox.Children.Add(hint);
        var expandButton = GlassWindow.SecondaryButton("ขยายทั้งหมด");
        var collapseButton = GlassWindow.SecondaryButton("ยุบทั้งหมด");
        expandButton.Margin = new Thickness(8, 0, 0, 0);
        collapseButton.Margin = new Thickness(6, 0, 0, 0);

        var rows = new StackPanel();
        FrameworkElement? selected = null;
        // Rows are drawn in ordinal code order, and a row's depth comes only from Level, never
        // from its position in the list.
        var ordered = all.OrderBy(c => c.Code, StringComparer.Ordinal).ToList();

        void Render()
        {
            rows.Children.Clear();
            selected = null;
            var query = search.Text.Trim();
            // With nothing typed the tree is navigable: a row is shown only while its
            // categories are open.
            var tree = query.Length == 0;
            // While a query is typed, the matches decide visibility and the open state is ignored.
            // Chevrons are not drawn in that mode, so the user cannot change open state while
            // searching.
            bool Visible(TreeCode c) => tree ? Reachable(c) : matches(c, query);
            foreach (var row in ordered.Where(Visible))
                rows.Children.Add(RowElement(row, tree));
            // An empty result, whether from no matches or an empty set, shows a single message
            // row. That row has no handlers.
            if (rows.Children.Count == 0)
                rows.Children.Add(new TextBlock { Text = "ไม่พบรหัส", Foreground = Arctic.Brush("Muted"), Margin = new Thickness(12) });
            SyncAddUnder();
        }

        // Enabled only while a category is pinned and the caller allows adding under it.
        void SyncAddUnder()
        {
            if (addButton is null)
                return;
            var parent = under is null ? null : byCode.GetValueOrDefault(under);
            var allowed = parent is not null && (canAddUnder?.Invoke(parent) ?? true);
            addButton.IsEnabled = allowed;
            // This relies on the label layout built for the add button below, with the icon at
            // index 0 and the TextBlock at index 1. Reordering or wrapping those children breaks
            // this cast.
            var label = (TextBlock)((StackPanel)addButton.Content).Children[1];
            label.Text = allowed ? "เพิ่มรหัสย่อยใต้ " + parent!.Display : "เพิ่มรหัสย่อย";
            addButton.ToolTip = allowed ? $"เพิ่มรหัสใหม่ใต้ {parent!.Display} {parent.Name} เข้าคลัง แล้วใช้รหัสนั้นเลย" : "กาง ▸ หมวดที่จะเพิ่มรหัสก่อน";
        }

        // A code is shown while every ancestor in the set is open.
        bool Reachable(TreeCode c)
        {
            // The walk stops at the first parent that is not in the set. A row with no parent, or
            // whose parent is absent, is always reachable, so it always shows in tree mode.
            for (var p = c.Parent; p is not null && byCode.ContainsKey(p); p = byCode[p].Parent)
                if (!open.Contains(p))
                    return false;
            return true;
        }

        // A row is a four-column grid, indented by depth: the disclosure chevron, the code,
        // the description in the flexing column, and the duplicate button.
        FrameworkElement RowElement(TreeCode c, bool tree)
        {
            // Level 1 sits flush left, and each further level adds 22 px. For example, level 3
            // indents by 44 px.
            var line = new Grid { Margin = new Thickness((c.Level - 1) * 22, 0, 0, 0) };
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Duplicate claims its own narrow slot at the far right, so the description keeps
            // its full column. Hidden where canDuplicate says no: an absent affordance, not a
            // disabled one, on a row it could never serve.
            if (duplicate is not null && (canDuplicate?.Invoke(c) ?? true))
            {
                // The button is fixed at 26 px so the flexing description column keeps the
                // remaining width.
                var dup = new Button { Style = Arctic.Style("Kh.Button.Icon"), Width = 26, Height = 26, Margin = new Thickness(8, 0, 0, 0), Content = Icons.Shape("M9 9h11v11H9z M5 15H4V4h11v1", 14, Arctic.Brush("Accent")), ToolTip = "Duplicate — คัดลอก " + c.Display + " (หัวรหัส + รายการประกอบ) เป็นรหัสใหม่ แล้วใช้รหัสนั้นเลย" };
                AutomationProperties.SetName(dup, "Duplicate " + c.Display);
                // The click is marked handled so it goes no further up the row. A cancelled copy
                // (null) keeps the dialog open, and a copy that comes back is returned as the
                // picked code.
                dup.Click += (_, e) => { e.Handled = true; var copy = duplicate(glass.Window, c.Code); if (copy is null) return; picked = copy; glass.Close(); };
                Place(line, 3, dup);
            }

            if (tree && parents.Contains(c.Code))
            {
                var expanded = open.Contains(c.Code);
                var toggle = new Button
                {
                    Style = Arctic.Style("Kh.Button.Icon"),
                    Width = 24,
                    Height = 24,
                    Content = Icons.Shape(expanded ? "M6 9l6 6 6-6" : "M9 6l6 6-6 6", 12, Arctic.Brush("Muted"), 1.6),
                };
                AutomationProperties.SetName(toggle, (expanded ? "ยุบ " : "กาง ") + c.Display);
                // Remove returns false when the category was closed, so this single call toggles.
                // Only opening pins the category as the add target. Closing leaves the pin where
                // it was, so the add button keeps pointing at the last opened category.
                toggle.Click += (_, e) => { if (!open.Remove(c.Code)) { open.Add(c.Code); under = c.Code; } Render(); e.Handled = true; };
                Place(line, 0, toggle);
            }

            // Rows that cannot be picked still render, in the muted tone with an arrow cursor, but
            // get no hover or click handlers.
            var enabled = canPick?.Invoke(c) ?? true;
            // Level 1 rows are drawn at medium weight to set off the top categories.
            var bold = c.Level == 1 ? FontWeights.Medium : FontWeights.Normal;
            var tone = Arctic.Brush(enabled ? "Text" : "Muted");
            Place(line, 1, new TextBlock { Text = c.Display, FontWeight = bold, Foreground = tone, Margin = new Thickness(2, 0, 10, 0) });
            Place(line, 2, new TextBlock { Text = c.Name, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = c.Name, FontWeight = bold, Foreground = tone });

            // This compares ordinally with the preselected code. When current is null, no row is
            // current and nothing is scrolled into view.
            var isCurrent = c.Code == current;
            var line2 = new Border { Child = line, Padding = new Thickness(6, 5, 8, 5), CornerRadius = new CornerRadius(6), Cursor = enabled ? Cursors.Hand : Cursors.Arrow, Background = isCurrent ? Arctic.Brush("Soft") : Brushes.Transparent };
            if (enabled)
            {
                // The current row keeps its highlight on hover, so the preselection stays visible.
                line2.MouseEnter += (_, _) => { if (!isCurrent) line2.Background = Arctic.Brush("Ground"); };
                line2.MouseLeave += (_, _) => { if (!isCurrent) line2.Background = Brushes.Transparent; };
                // Only this path, the add path and the duplicate path set picked. Cancel or
                // closing the window returns null.
                line2.MouseLeftButtonUp += (_, _) => { picked = c.Code; glass.Close(); };
            }
            if (isCurrent)
                selected = line2;
            return line2;
        }

        search.TextChanged += (_, _) => Render();
        // Expand all opens every category but does not move the add target. Only a chevron click
        // pins one.
        expandButton.Click += (_, _) => { open.Clear(); open.UnionWith(parents); Render(); };
        collapseButton.Click += (_, _) => { open.Clear(); Render(); };

        var search0 = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        toolbar.Children.Add(expandButton);
        toolbar.Children.Add(collapseButton);
        DockPanel.SetDock(toolbar, Dock.Right);
        search0.Children.Add(toolbar);
        search0.Children.Add(searchBox);

        var body = new DockPanel();
        DockPanel.SetDock(search0, Dock.Top);
        body.Children.Add(search0);
        body.Children.Add(Parts.Card(new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        glass.Body = body;

        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        if (add is not null)
        {
            addButton = GlassWindow.SecondaryButton("เพิ่มรหัสย่อย");
            var addLabel = new StackPanel { Orientation = Orientation.Horizontal };
            addLabel.Children.Add(Icons.Shape("M12 5v14 M5 12h14", 15, Arctic.Brush("Text")));
            addLabel.Children.Add(new TextBlock { Text = "เพิ่มรหัสย่อย", Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            addButton.Content = addLabel;
            AutomationProperties.SetName(addButton, "เพิ่มรหัสย่อย");
            // Without a pinned category, the click does nothing. A null from the caller means it
            // was cancelled, and the dialog stays open.
            addButton.Click += (_, _) => { if (under is null) return; var code = add(glass.Window, under); if (code is null) return; picked = code; glass.Close(); };
        }

        // The add button goes before cancel when present. Without an add callback, the footer
        // holds only cancel, and SyncAddUnder returns early on every render.
        glass.SetFooter(null, addButton is null ? new[] { cancel } : new[] { addButton, cancel });

        // The first render runs after the add button exists, so its label and enabled state are
        // synced from the start. It also sets selected before the window loads.
        Render();

        // BringIntoView waits for Loaded because before layout the row has no position to scroll
        // to.
        glass.Window.Loaded += (_, _) => { selected?.BringIntoView(); search.Focus(); };
        glass.Window.ShowDialog();

        return picked;
    }

    /// <summary>The separator the kind phrases and composition descriptions are built around — a
    /// middle dot, matching the composition synopsis so the picker rows and the sheet read the same.</summary>
    public static string Dots(params string[] parts) => string.Join(" · ", parts);

    /// <summary>Puts an element into a grid column, vertically centred.</summary>
    private static void Place(Grid grid, int column, FrameworkElement element)
    {
        // The element's vertical alignment is overwritten here, so any alignment set by the caller
        // is lost.
        Grid.SetColumn(element, column);
        element.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(element);
    }
}
