/*
 * Builds a row of selectable chips inside a faint rounded tray, with an optional trailing button
 * that opens a popup list of further options. Clicking a chip or a popup row goes through Pick,
 * which stores the key, repaints every chip and row from that one chosen key, then calls the
 * picked callback. Choose sets the key and repaints without the callback. Paint marks a selected
 * button by setting its Tag to true, and the hover handlers in Plain read that Tag so they never
 * cover the accent. The popup rows are recorded in _rows as they are built, so Paint can recolour
 * them as well.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Ui;

namespace Obtalix.Ui.Theme;

/// <summary>
/// Step/filter chips with no outline: a strong accent on the current one tells the story.
/// A strip, then an "อื่น ▾" that opens the rest, with search above when there are enough to ask.
/// </summary>
public sealed class KitSegmented
{
    /// <summary>
    /// Fixed height of each strip chip, the more button included; popup rows size from their own
    /// vertical padding instead.
    /// </summary>
    private const double SegmentHeight = 28;
    /// <summary>
    /// Options listed only in the popup; empty when none were passed, and then no more button or
    /// popup is built.
    /// </summary>
    private readonly IReadOnlyList<Option> _more;
    private readonly string _moreText;
    /// <summary>
    /// Null exactly when _more is empty; Paint checks it and _moreWords before touching the more
    /// button.
    /// </summary>
    private readonly Button? _moreButton;
    /// <summary>
    /// The label inside the more button, kept so Paint can replace its text with the chosen popup
    /// option's text.
    /// </summary>
    private readonly TextBlock? _moreWords;
    private readonly Action<string> _picked;
    /// <summary>
    /// May be null or match no option, in which case nothing is painted as selected.
    /// </summary>
    private string? _chosen;
    private readonly List<(Option Option, Button Button)> _segments = [];
    /// <summary>
    /// Filled by MorePopup during construction, before the first Paint.
    /// </summary>
    private readonly List<(Option Option, Button Button)> _rows = [];

    public KitSegmented(IReadOnlyList<Option> options, string? chosen, Action<string> picked,
        IReadOnlyList<Option>? more = null, string moreText = "อื่น")
    {
        _chosen = chosen;
        _picked = picked;
        _more = more ?? [];
        _moreText = moreText;

        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var option in options)
        {
            // The label TextBlock is discarded for strip chips because their text never changes
            // after construction.
            var button = Segment(Content(option, out _), option.Text);
            button.ToolTip = option.Tip;
            // Each iteration captures its own option, so every chip reports its own key.
            button.Click += (_, _) => Pick(option.Key);
            _segments.Add((option, button));
            strip.Children.Add(button);
        }
        if (_more.Count > 0)
        {
            // Reuses Content with a placeholder Option whose key is empty; its TextBlock is kept
            // in _moreWords for relabelling.
            _moreButton = Segment(Content(new Option("", moreText), out var words), moreText);
            _moreWords = words;
            // Overrides the 14-unit side padding that Segment applies.
            _moreButton.Padding = new Thickness(12, 0, 12, 0);
            strip.Children.Add(_moreButton);

            var popup = MorePopup(_moreButton);
            // The popup sits in the strip as a child but opens below the more button through its
            // PlacementTarget.
            strip.Children.Add(popup);
            // The click only opens the popup; it closes through StaysOpen being false or through a
            // row click.
            _moreButton.Click += (_, _) => popup.IsOpen = true;
        }

        Element = new Border
        {
            Child = strip,
            Background = Kit.Brush(nameof(Palette.Faint)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Applies the initial chosen state before the element is shown.
        Paint();
    }

    public FrameworkElement Element { get; }
    public string? Chosen => _chosen;

    /// <summary>Sets the selection without raising the picked event.</summary>
    public void Choose(string key)
    {
        // The key is not checked against the options; an unknown key leaves every chip and row
        // unselected.
        _chosen = key;
        Paint();
    }

    private void Pick(string key)
    {
        // A click on the option that is already chosen does nothing, and the callback is not
        // raised.
        if (_chosen == key) return;
        _chosen = key;
        Paint();
        // The callback runs after the repaint, so a handler reading Chosen sees the new key.
        _picked(key);
    }

    private void Paint()
    {
        foreach (var (option, button) in _segments)
            Paint(button, option.Key == _chosen);
        if (_moreButton is null || _moreWords is null) return;
        // The more button counts as selected when the chosen key belongs to a popup option; with
        // duplicate keys the first match wins.
        var active = _more.FirstOrDefault(o => o.Key == _chosen);
        // If the chosen key matches a popup option whose text is "Roads", the label reads "Roads
        // ▾"; otherwise it is _moreText with the two spaces and arrow.
        _moreWords.Text = (active?.Text ?? _moreText) + "  ▾";
        // The automation name keeps _moreText first and appends the selected option's text after a
        // colon.
        AutomationProperties.SetName(_moreButton, active is null ? _moreText : _moreText + ": " + active.Text);
        Paint(_moreButton, active is not null);
        foreach (var (option, row) in _rows)
            PaintRow(row, option.Key == _chosen);
    }

    private static void Paint(Button button, bool on)
    {
        // The hover handlers in Plain read this Tag to leave a selected button's accent alone.
        button.Tag = on;
        button.Background = on ? Arctic.Brush(nameof(Palette.Accent)) : Brushes.Transparent;
        button.Foreground = on ? Arctic.Brush(nameof(Palette.OnAccent)) : Arctic.Brush(nameof(Palette.Muted));
        button.FontWeight = on ? FontWeights.Medium : FontWeights.Normal;
    }

    private static void PaintRow(Button row, bool on)
    {
        row.Tag = on;
        row.Background = on ? Arctic.Brush(nameof(Palette.Accent)) : Brushes.Transparent;
        // Unselected rows use the Text brush rather than the strip's Muted, and font weight is
        // left unchanged.
        row.Foreground = on ? Arctic.Brush(nameof(Palette.OnAccent)) : Arctic.Brush(nameof(Palette.Text));
    }

    private Popup MorePopup(Button anchor)
    {
        // This stack's Tag later holds the popup, so row handlers can close it; the handlers only
        // run after that assignment.
        var rows = new StackPanel();
        foreach (var option in _more)
        {
            var row = Row(Content(option, out _), option.Text);
            row.Click += (_, _) =>
            {
                ((Popup)rows.Tag).IsOpen = false;
                // The popup is closed before Pick, so the callback runs with the list already
                // hidden.
                Pick(option.Key);
            };
            _rows.Add((option, row));
            rows.Children.Add(row);
        }
        var search = Kit.Field("");
        search.Margin = new Thickness(0, 0, 0, 4);
        AutomationProperties.SetName(search, "ค้นหา");
        // Whether the search field shows is decided once, from the number of popup options.
        search.Visibility = DropdownSearch.ShowsSearch(_more.Count) ? Visibility.Visible : Visibility.Collapsed;
        // Filtering only hides or shows rows; it never changes the selection.
        search.TextChanged += (_, _) =>
        {
            foreach (var (option, row) in _rows)
                row.Visibility = DropdownSearch.Matches(option.Text, search.Text)
                    ? Visibility.Visible
                    : Visibility.Collapsed;
        };

        var column = new DockPanel();
        DockPanel.SetDock(search, Dock.Top);
        column.Children.Add(search);
        // The list scrolls once its rows exceed 340 units in height.
        column.Children.Add(new ScrollViewer { Content = rows, MaxHeight = 340, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var popup = new Popup
        {
            PlacementTarget = anchor,
            Placement = PlacementMode.Bottom,
            VerticalOffset = 4,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = Arctic.Brush(nameof(Palette.Field)),
                BorderBrush = Kit.Brush(nameof(Palette.Line)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(4),
                MinWidth = 240,
                Child = column,
            },
        };
        rows.Tag = popup;
        // Each open clears the query; when a filter was typed, this raises TextChanged and the
        // rows are filtered again against the empty text.
        popup.Opened += (_, _) =>
        {
            search.Text = "";
            // Focus is queued at Background priority instead of being set directly, so it runs
            // after the work already queued for opening the popup.
            if (search.Visibility == Visibility.Visible)
                search.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => search.Focus());
        };
        return popup;
    }

    /// <summary>An optional colour dot, then the word.</summary>
    private static StackPanel Content(Option option, out TextBlock words)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        // The dot appears only when the option has a brush: an 8 by 8 square with slightly rounded
        // corners.
        if (option.Dot is { } dot)
            stack.Children.Add(new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(2),
                Background = dot, Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
            });
        // Returned through the out parameter so the caller can change the label later, as the more
        // button does.
        words = new TextBlock { Text = option.Text, VerticalAlignment = VerticalAlignment.Center };
        stack.Children.Add(words);
        return stack;
    }

    private static Button Segment(UIElement content, string name)
    {
        var button = Plain(content, new Thickness(14, 0, 14, 0));
        button.Height = SegmentHeight;
        button.Margin = new Thickness(0, 0, 2, 0);
        // Content is a panel, so the option text is given to automation as the button's name.
        AutomationProperties.SetName(button, name);
        return button;
    }

    private static Button Row(UIElement content, string name)
    {
        var button = Plain(content, new Thickness(10, 6, 10, 6));
        button.HorizontalContentAlignment = HorizontalAlignment.Left;
        button.HorizontalAlignment = HorizontalAlignment.Stretch;
        AutomationProperties.SetName(button, name);
        PaintRow(button, false);
        return button;
    }

    /// <summary>
    /// Replaces the button's default template with a rounded Border and a vertically centred
    /// ContentPresenter, so the Background set by Paint and the hover handlers is painted directly
    /// with no system chrome.
    /// </summary>
    private static Button Plain(UIElement content, Thickness padding)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        // Binding to the templated parent means each later change to button.Background repaints
        // this border.
        border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        presenter.SetBinding(FrameworkElement.HorizontalAlignmentProperty, new System.Windows.Data.Binding("HorizontalContentAlignment") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        border.AppendChild(presenter);

        var button = new Button
        {
            Content = content,
            Padding = padding,
            MinWidth = 0,
            MinHeight = 0,
            FontSize = 13,
            Cursor = Cursors.Hand,
            Background = Brushes.Transparent,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = border },
        };
        // Hover only off the selection — painting over an applied accent reads as a miss.
        button.MouseEnter += (_, _) =>
        {
            // A Tag that is null or false both count as unselected here.
            if (button.Tag is not true)
                button.Background = Kit.Brush(nameof(Palette.Hover));
        };
        button.MouseLeave += (_, _) =>
        {
            if (button.Tag is not true)
                button.Background = Brushes.Transparent;
        };
        return button;
    }

    /// <summary>One choice: its key, its label, an optional colour dot and an optional tooltip.</summary>
    public sealed record Option(string Key, string Text, Brush? Dot = null, string? Tip = null);
}
