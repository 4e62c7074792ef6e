using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Bill of Quantities built from the model scan: Type → Assembly Code → recipe → Product.
/// The model itself is never changed.
/// </summary>
public static partial class BoqWindow
{
    /// <summary>Column widths of the BOQ grid.</summary>
    private static readonly double[] Widths = [-1, 110, 80, 100, 110, 100, 110, 120, 84];

    /// <summary>The chosen sort order.</summary>
    private static BoqSort KeptSort = BoqSort.Code;

    /// <summary>The seven value columns: id, column and header.</summary>
    private static readonly (int Id, BoqColumn Column, string Header)[] ScreenColumns =
    [
        (1, BoqColumn.Primary, "Primary (ข้อมูลหลัก)"), (2, BoqColumn.Unit, "Unit (หน่วย)"),
        (3, BoqColumn.MaterialUnit, "วัสดุ/หน่วย"), (4, BoqColumn.MaterialTotal, "วัสดุรวม"),
        (5, BoqColumn.LaborUnit, "แรง/หน่วย"), (6, BoqColumn.LaborTotal, "แรงรวม"),
        (7, BoqColumn.Total, "รวมเป็นเงิน"),
    ];

    /// <summary>Frameless button template whose content stretches across the host.</summary>
    private static ControlTemplate Wide()
    {
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        // Stretch lets the content fill the whole button width, which plain left-aligned content
        // would not.
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        return new ControlTemplate(typeof(Button)) { VisualTree = presenter };
    }

    /// <summary>
    /// A digit field that commits on focus leaving or Enter (never on the first
    /// key) and reverts what it cannot parse or what is negative.
    /// </summary>
    private static void Commit(TextBox box, Action<decimal> apply)
    {
        // This holds the last accepted text, which is what a bad entry reverts to. It starts as
        // whatever the box held when it was wired up.
        string last = box.Text;
        box.LostKeyboardFocus += (_, _) => Commit();
        // Enter is marked handled so the key does not go on to a default button or the host. Every
        // other key is left to the box, so typing alone never commits.
        box.KeyDown += (_, e) => { if (e.Key != Key.Enter) { return; } e.Handled = true; Commit(); };
        return;

        void Commit()
        {
            // Leaving focus without an edit, or pressing Enter twice, must not run apply again, so
            // unchanged text is a no-op.
            if (box.Text == last) { return; }
            // Thousands separators are stripped before parsing, so "1,234.5" commits as 1234.5.
            // The invariant culture keeps '.' as the decimal point whatever the user's locale is.
            // Negative or unparseable text restores the last committed text and never calls apply.
            if (decimal.TryParse(box.Text.Replace(",", "", StringComparison.Ordinal).Trim(),
                    System.Globalization.NumberStyles.Float, Inv, out decimal value) && value >= 0)
            { last = box.Text; apply(value); }
            else { box.Text = last; }
        }
    }

    /// <summary>Invariant culture for all number text.</summary>
    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Money and quantity both use two fixed decimals with grouping, so 1234.5 shows as "1,234.50".
    /// </summary>
    private static string Money(decimal value) => value.ToString("#,##0.00", Inv);
    private static string Qty(decimal value) => value.ToString("#,##0.00", Inv);
    /// <summary>
    /// Percentages drop trailing zeros, so 12.50 shows as "12.5" and 7 shows as "7".
    /// </summary>
    private static string Pct(decimal value) => value.ToString("0.##", Inv);

    /// <summary>An eight-digit key dotted in pairs; any other length stays as it is.</summary>
    private static string Dotted(string wbs) => wbs.Length == 8
        ? $"{wbs[..2]}.{wbs.Substring(2, 2)}.{wbs.Substring(4, 2)}.{wbs[6..]}" : wbs;

    /// <summary>The code's digit pairs up to its own level, dotted.</summary>
    private static string Short(string wbs)
    {
        // Codes that fail validation are shown unchanged instead of being cut into pairs.
        if (!Wbs.IsValid(wbs)) { return wbs; }
        int level = Wbs.Level(wbs);
        // The output has one pair per level, taken from the left. For example, if "01020000" has
        // level 2, it shows as "01.02".
        return string.Join(".", Enumerable.Range(0, level).Select(i => wbs.Substring(i * 2, 2)));
    }

    /// <summary>Frameless template for a chromeless tool button (grip, reset).</summary>
    internal static ControlTemplate Bare()
    {
        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        // Only vertical centring is set, so content keeps its own width.
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        return new ControlTemplate(typeof(Button)) { VisualTree = presenter };
    }

    /// <summary>A chromeless icon button — the toolbar's quiet shortcuts.</summary>
    private static Button IconButton(string icon, string brush, string tooltip, string name)
    {
        Button button = new()
        {
            Style = Arctic.Style("Kh.Button.Icon"),
            Width = 26, Height = 26,
            Content = Icons.Shape(icon, 13,
                Arctic.Brush(brush), 1.6),
            ToolTip = tooltip,
            Margin = new Thickness(2, 0, 0, 0),
        };
        // An icon-only button has no text for screen readers, so the accessible name is set
        // explicitly.
        System.Windows.Automation.AutomationProperties.SetName(button, name);
        return button;
    }

    private static void Place(Grid grid, int column, FrameworkElement element)
    {
        Grid.SetColumn(element, column);
        // Every placed cell is centred vertically within its row.
        element.VerticalAlignment = VerticalAlignment.Center;
        grid.Children.Add(element);
    }

    /// <summary>Gives a cell breathing room from the neighbour and centres it vertically.</summary>
    private static FrameworkElement Spaced(FrameworkElement element)
    {
        element.Margin = new Thickness(10, 1, 0, 0);
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    /// <summary>Sets the dock side and returns the element.</summary>
    private static UIElement Docked(UIElement element, Dock dock)
    {
        DockPanel.SetDock(element, dock);
        return element;
    }

    /// <summary>An indented one-line note — the empty and not-found rows.</summary>
    private static FrameworkElement Note(string text, string brush) => new TextBlock
    {
        Text = text, Foreground = Arctic.Brush(brush), FontSize = 12,
        Margin = new Thickness(56, 4, 8, 6), TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>One underline in the given brush, or two when <paramref name="twice"/> is set.</summary>
    private static TextDecorationCollection Underlined(System.Windows.Media.Brush brush, bool twice)
    {
        // The first line sits 1 pixel below the underline position. The optional second line sits
        // at 3 pixels, giving a double rule with a gap between the two.
        TextDecorationCollection decorations =
        [
            new TextDecoration(TextDecorationLocation.Underline,
                new System.Windows.Media.Pen(brush, 0.8), 1,
                TextDecorationUnit.FontRecommended, TextDecorationUnit.Pixel),
        ];
        if (twice)
        {
            decorations.Add(new TextDecoration(TextDecorationLocation.Underline,
                new System.Windows.Media.Pen(brush, 0.8), 3,
                TextDecorationUnit.FontRecommended, TextDecorationUnit.Pixel));
        }
        return decorations;
    }

    /// <summary>A right-aligned totals cell, with breathing room from the neighbour.</summary>
    private static TextBlock Right(string text, bool bold = false) => new()
    {
        Text = text, HorizontalAlignment = HorizontalAlignment.Right,
        Margin = new Thickness(4, 0, 8, 0),
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
    };

    /// <summary>A small rounded count tag.</summary>
    private static Border Tag(string text, string fore, string back) => new()
    {
        Background = Arctic.Brush(back), CornerRadius = new CornerRadius(4),
        Padding = new Thickness(6, 1, 6, 2), Margin = new Thickness(8, 0, 0, 0),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = Arctic.Brush(fore) },
    };

    /// <summary>A toolbar button with a small icon in front of its text.</summary>
    private static Button Tool(string text, string icon)
    {
        Button button = GlassWindow.SecondaryButton(text, false);
        StackPanel panel = new() { Orientation = Orientation.Horizontal };
        panel.Children.Add(Icons.Shape(icon, 15,
            Arctic.Brush("Text"), 1.6));
        panel.Children.Add(new TextBlock
        {
            Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        });
        button.Content = panel;
        button.Margin = new Thickness(0, 0, 8, 0);
        // The content is a panel rather than a string, so the automation name is set from the
        // text.
        System.Windows.Automation.AutomationProperties.SetName(button, text);
        return button;
    }

    internal static MenuItem Item(string header, string tip, Action run)
    {
        MenuItem item = new() { Header = header, ToolTip = tip };
        item.Click += (_, _) => run();
        return item;
    }

    /// <summary>Fills <paramref name="path"/> with the nodes from the top down to the one
    /// with <paramref name="key"/>; false when no node has it.</summary>
    private static bool Walk(IReadOnlyList<BoqNode> nodes, string key, List<BoqNode> path)
    {
        foreach (BoqNode n in nodes)
        {
            path.Add(n);
            // Nodes are pushed before the test and popped on a miss, so on success the path runs
            // from the root to the match inclusive. The first match in depth-first order wins, and
            // on failure the path is left as it was on entry.
            if (n.Key == key || Walk(n.Children, key, path)) { return true; }
            path.RemoveAt(path.Count - 1);
        }
        return false;
    }

    /// <summary>The keys of every heading node, searched depth first.</summary>
    internal static IEnumerable<string> Headings(IEnumerable<BoqNode> nodes) => nodes.SelectMany(n =>
        n.Kind == BoqNodeKind.Wbs ? new[] { n.Key } : Headings(n.Children));

    /// <summary>Unit cost = money ÷ qty; null when qty is not positive.</summary>
    internal static decimal? unitCost(decimal money, decimal? qty) => qty is > 0 ? money / qty.Value : null;

    /// <summary>Open a file with its default app.</summary>
    internal static void OpenFile(string path)
    {
        // UseShellExecute hands the path to the shell, so the registered app opens documents as
        // well as executables.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (System.ComponentModel.Win32Exception) { /* no app registered */ }
    }
}
