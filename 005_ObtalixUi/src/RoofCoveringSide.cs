using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.RoofCovering;
using static Obtalix.Ui.Theme.GlassWindow;

namespace Obtalix.Ui;

/// <summary>The ridge-cover side of the Roof Covering bar: two total cards (piece count and length in metres)
/// and one row per covering part — a coloured mark, the part's name, the chosen family and that part's count
/// and length. Click a family name to change it; every part but the ridge may also be set to
/// <see cref="None"/>.</summary>
public sealed class RoofCoveringSide {
    /// <summary>The covering parts in row order: ridge, then end, gable, 3-way, 4-way.</summary>
    private static readonly (CoverPart Part, string Name, string Colour)[] Parts = [
        (CoverPart.Ridge, "ครอบสัน", "#F2A33A"),
        (CoverPart.HipEnd, "ปลายตะเข้ (หางมน)", "#2E8B3E"),
        (CoverPart.RidgeEnd, "ปลายสัน/จั่ว (ปิดจั่ว)", "#2E8B3E"),
        (CoverPart.Junction3, "ครอบ 3 ทาง", "#1B5EA6"),
        (CoverPart.Junction4, "ครอบ 4 ทาง", "#1B5EA6")];

    /// <summary>The fixed menu head: never place a piece for the part.</summary>
    public const string None = "— ไม่ใช้ —";

    private readonly StackPanel _root;
    private readonly IReadOnlyList<string> _types;
    private readonly Dictionary<CoverPart, string?> _chosen = [];
    private readonly Dictionary<CoverPart, TextBlock> _names = [];
    private readonly Dictionary<CoverPart, (TextBlock Count, TextBlock Metres)> _tally = [];
    private readonly TextBlock _total = Big(), _metres = Big();

    public RoofCoveringSide(IReadOnlyList<string> types, IReadOnlyDictionary<CoverPart, string> chosen,
        bool rowsOnly = false) {
        _types = types;

        _root = new() { Margin = rowsOnly ? new Thickness(0) : new Thickness(14, 12, 14, 12) };
        if (!rowsOnly)
            _root.Children.Add(new TextBlock { Text = "แฟมิลี่ครอบ", FontSize = 14, FontWeight = FontWeights.SemiBold });

        var totals = new Grid { Margin = new Thickness(0, 10, 0, 6) };
        totals.ColumnDefinitions.Add(new ColumnDefinition());
        totals.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        totals.ColumnDefinitions.Add(new ColumnDefinition());
        var countCard = Card(_total, "ชิ้นรวม");
        var metreCard = Card(_metres, "ม. ยาวรวม");
        Grid.SetColumn(metreCard, 2);
        totals.Children.Add(countCard);
        totals.Children.Add(metreCard);
        if (!rowsOnly) _root.Children.Add(totals);

        foreach (var (part, name, colour) in Parts) {
            // A stored choice is kept only while its family is still in the list. Otherwise the
            // ridge falls back to the first family, or null when the list is empty, and every
            // other part to null, which means unused.
            _chosen[part] = chosen.GetValueOrDefault(part) is { } c && types.Contains(c) ? c
                : part == CoverPart.Ridge ? types.FirstOrDefault() : null;
            _root.Children.Add(Row(part, name, colour));
        }

        // An empty tally fills every row with 0 or "—" and both cards with 0, so the rows never
        // show blank text before the first real count.
        SetTally(new Dictionary<CoverPart, (int Count, double Metres)>());
    }

    public UIElement Element => _root;

    /// <summary>The picked family for a part: its full display name, <c>null</c> when none is used.</summary>
    public string? Family(CoverPart part) => _chosen.GetValueOrDefault(part);

    public event Action? Changed;

    public bool IsEnabled { set => _root.IsEnabled = value; }

    /// <summary>Fill the two total cards and the rows underneath: a row's count, and its length (metres) on a
    /// second line while it holds pieces.</summary>
    public void SetTally(IReadOnlyDictionary<CoverPart, (int Count, double Metres)> tally) {
        foreach (var (part, cell) in _tally) {
            var (count, metres) = tally.GetValueOrDefault(part);
            // A part set to none shows "—" rather than a count, so an unused part reads
            // differently from a used part with no pieces.
            cell.Count.Text = _chosen[part] is null ? "—" : count.ToString(CultureInfo.InvariantCulture);
            // Lengths arrive in millimetres. For example, 12500 becomes "12.50 ม.". The line stays
            // empty, and is collapsed below, for a row with no pieces.
            cell.Metres.Text = count == 0 ? "" : $"{metres / 1000:0.00} ม."; // mm → m
            cell.Metres.Visibility = count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        // The totals add up every entry in the tally, including parts that have no row here.
        _total.Text = tally.Values.Sum(t => t.Count).ToString(CultureInfo.InvariantCulture);
        _metres.Text = (tally.Values.Sum(t => t.Metres) / 1000).ToString("0.00", CultureInfo.InvariantCulture);
    }

    private static TextBlock Big() => new() {
        FontSize = 20,
        FontWeight = FontWeights.SemiBold,
        Text = "0"
    };

    private static Border Card(TextBlock value, string label) {
        var stack = new StackPanel();
        stack.Children.Add(value);
        stack.Children.Add(new TextBlock { Text = label, FontSize = 11.5, Foreground = Theme.Arctic.Brush("Muted") });
        return new Border {
            Child = stack,
            Background = Fill("#EEF4FB"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7)
        };
    }

    private UIElement Row(CoverPart part, string name, string colour) {
        var grid = new Grid { Margin = new Thickness(0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The count and its metres share this auto column; the width it leaves is the family name's (column 1).
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        grid.Children.Add(new Border {
            Width = 3.0,
            Height = 30,
            CornerRadius = new CornerRadius(2),
            Background = Fill(colour),
            VerticalAlignment = VerticalAlignment.Center
        });

        var texts = new StackPanel { Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        texts.Children.Add(new TextBlock { Text = name, FontSize = 13 });
        var family = new TextBlock {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 1, 0, 0)
        };
        // The name block and the tally cells must be stored before Show and SetTally run, because
        // both methods look up the part's entry without checking that it exists.
        _names[part] = family;
        family.MouseLeftButtonUp += (_, _) => Open(part, family);
        texts.Children.Add(family);
        Grid.SetColumn(texts, 1);
        grid.Children.Add(texts);
        // The minimum width stops the count column from jumping as the digits change.
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, MinWidth = 56 };
        var count = new TextBlock { FontSize = 13, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center };
        var metres = new TextBlock {
            FontSize = 11,
            Foreground = Theme.Arctic.Brush("Muted"),
            TextAlignment = TextAlignment.Center
        };
        stack.Children.Add(count);
        stack.Children.Add(metres);
        Grid.SetColumn(stack, 2);
        grid.Children.Add(stack);
        _tally[part] = (count, metres);

        Show(part);

        return new Border {
            Child = grid,
            BorderBrush = Theme.Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(2, 9, 2, 9)
        };
    }

    /// <summary>A family's short display name: a leading numeric (or DIV-numbered) code is stripped from the
    /// name and from the text after " : ", and that text is appended after a dot unless one of the two
    /// contains the other. The full text stays in the tooltip.</summary>
    public static string Short(string full) {
        var at = full.IndexOf(" : ", StringComparison.Ordinal);
        string name = at < 0 ? full : full[..at], description = at < 0 ? "" : full[(at + 3)..];
        // This strips a leading code of digits or hyphens followed by an underscore, with an
        // optional DIV in front. For example, "DIV12-3_Cap" becomes "Cap". A name with no such
        // code is left as it is.
        name = Regex.Replace(name, @"^(DIV)?[\d-]+_", "");
        description = Regex.Replace(description, @"^(DIV)?[\d-]+_", "");
        // The description is left off when it is empty or when either text contains the other,
        // ignoring case, so the same words never appear twice.
        return description.Length > 0 && !name.Contains(description, StringComparison.OrdinalIgnoreCase)
            && !description.Contains(name, StringComparison.OrdinalIgnoreCase)
            ? $"{name} · {description}"
            : name;
    }

    /// <summary>Show a part's chosen family, or a blue prompt rather than a name when none is chosen.</summary>
    private void Show(CoverPart part) {
        var picked = _names[part];
        var chosen = _chosen[part];
        if (chosen is not null) {
            picked.Text = Short(chosen) + "  ▾";
            picked.Foreground = Theme.Arctic.Brush("Muted");
            picked.ToolTip = chosen;
        } else {
            picked.Text = "+ เลือกแฟมิลี่";
            picked.Foreground = Fill("#1B5EA6");
            picked.ToolTip = "เลือกแฟมิลี่ Generic Model แบบ Adaptive 2 จุดในไฟล์";
        }
    }

    private void Open(CoverPart part, FrameworkElement at) {
        var menu = new ContextMenu {
            PlacementTarget = at,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom
        };
        // Every part but the ridge may be left unused, so its menu starts with the head.
        IReadOnlyList<string> items = part != CoverPart.Ridge
            ? [None, .. _types]
            : _types;
        foreach (var full in items) {
            var item = new MenuItem {
                Header = full == None ? None : Short(full),
                ToolTip = full == None ? null : full,
                IsCheckable = true,
                IsChecked = (_chosen[part] ?? None) == full
            };
            item.Click += (_, _) => {
                // Choosing the head stores null rather than the head's text, and Family reports
                // null for that part.
                _chosen[part] = full == None ? null : full;
                Show(part);
                // Changed fires on every click, even when the item clicked was already the chosen
                // one.
                Changed?.Invoke();
            };
            menu.Items.Add(item);
        }

        menu.IsOpen = true;
    }

    private static SolidColorBrush Fill(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
