using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obtalix.Ui.Theme;

/// <summary>
/// Small construction helpers shared by the windows: labelled fields, the
/// bordered group card, column grids and error colouring. Kept here so the
/// same controls look identical wherever they appear.
/// </summary>
internal static class Parts
{
    /// Group card: 1px hairline border, 12px radius, field fill,
    /// 6px horizontal and 8px vertical padding.
    public static Border Card(UIElement content) => new()
    {
        Background = Arctic.Brush("Field"),
        BorderBrush = Arctic.Brush("Hairline"),
        BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(12),
        Padding = new Thickness(6, 8, 6, 8),
        Child = content,
    };

    /// Vertical step between stacked group cards.
    public static Border Gap(double height) => new() { Height = height };

    /// Labelled control with an optional trailing unit suffix ("mm²").
    public static StackPanel Field(string label, System.Windows.Controls.Control control, string unit = null)
    {
        // With no unit, the control itself is returned without a wrapper.
        UIElement body = control;
        if (unit is not null)
        {
            var stack = new Grid();
            var pad = control.Padding;
            // The right padding is widened so typed text stops short of the unit overlay. The
            // added width is 14 plus 9 per character, so "mm²" adds 14 + 3×9 = 41. This mutates
            // the caller's control, so calling Field twice on the same control adds the padding
            // twice.
            control.Padding = new Thickness(pad.Left, pad.Top, pad.Right + 14 + unit.Length * 9, pad.Bottom);
            stack.Children.Add(control);
            // The unit is added after the control so it renders on top of it. With hit testing
            // off, clicks pass through the unit to the control beneath.
            stack.Children.Add(new TextBlock
            {
                Text = unit, FontSize = 12, Foreground = Arctic.Brush("Muted"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0), IsHitTestVisible = false,
            });
            body = stack;
        }

        var panel = new StackPanel();
        panel.Children.Add(GlassWindow.Label(label));
        panel.Children.Add(body);
        return panel;
    }

    /// Two fields side by side with an equal gap.
    public static Grid Pair(UIElement first, UIElement second, double gap = 16)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(gap) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The first element keeps the default column 0. The middle column is the fixed gap, so the
        // second element goes into column 2.
        Grid.SetColumn(second, 2);
        grid.Children.Add(first);
        grid.Children.Add(second);
        return grid;
    }

    /// Two columns sharing the width by the given star shares, with one
    /// 32px gap; the default is an even split.
    public static Grid Columns(UIElement left, UIElement right, double leftShare = 1, double rightShare = 1)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(leftShare, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(rightShare, GridUnitType.Star) });
        // Column 1 is the fixed 32px gap. The star shares split only the width that is left over;
        // for example, 2 and 1 give the left column two thirds of it.
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(right);
        return grid;
    }

    /// Muted section label above a list, with an optional element docked
    /// below it.
    public static DockPanel ListColumn(string label, UIElement list, UIElement under = null)
    {
        var panel = new DockPanel();
        var caption = GlassWindow.Label(label);
        DockPanel.SetDock(caption, Dock.Top);
        panel.Children.Add(caption);
        if (under is not null)
        {
            // This overwrites any margin the caller set on under. A plain UIElement keeps no
            // margin.
            if (under is FrameworkElement fe) fe.Margin = new Thickness(0, 12, 0, 0);
            DockPanel.SetDock(under, Dock.Bottom);
            panel.Children.Add(under);
        }
        // The last child of a DockPanel fills the remaining space only while LastChildFill is
        // true, which is its default.
        panel.Children.Add(list); // Fill last: takes the remaining height
        return panel;
    }

    /// Rounded action button; accent fills it, the rest stay quiet. The text sits in a TextBlock,
    /// so a caller may rewrite it later.
    public static Button PillButton(string text, bool accent = true, bool cancel = false) => new()
    {
        Content = new TextBlock { Text = text },
        Style = Arctic.Style(accent ? "Kh.Button.Primary" : "Kh.Button.Secondary"),
        IsCancel = cancel,
        Margin = new Thickness(0, 0, 6, 0),
    };

    /// A one-line form field holding the given text.
    public static TextBox FormField(string text) => new() { Text = text, MinWidth = 200, VerticalContentAlignment = VerticalAlignment.Center };

    /// Controls side by side, left to right; null ones are skipped.
    public static StackPanel StackH(params UIElement?[] children)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children)
            if (child is not null) panel.Children.Add(child);
        return panel;
    }

    /// Muted text after a field, e.g. its unit, in a fixed width so fields line up.
    public static TextBlock Caption(string text, double width) => new()
    {
        Text = text, Width = width, FontSize = 12, Foreground = Arctic.Brush("Muted"),
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
    };

    /// A column heading on the accent header strip.
    public static FrameworkElement Head(string text) => new TextBlock
    {
        Text = text, FontSize = 12, Foreground = Brushes.White, Margin = new Thickness(8, 0, 8, 0),
        VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
    };

    /// Error treatment: the hint text in the danger colour.
    public static void Problem(TextBlock note, string text)
    {
        note.Text = text;
        // This only sets the colour and never restores it, so a later non-error message needs its
        // Foreground reset by the caller.
        note.Foreground = Arctic.Brush("Danger");
    }
}
