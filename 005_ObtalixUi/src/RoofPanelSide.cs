/*
 * Builds a WPF side panel with one row per panel host (roof, floor, wall). Each row lets the user
 * choose a panel family from a fixed list and enter U/V spacing, and shows per-host counts. The
 * constructor restores earlier choices and spacings from `kept`. Menu picks and spacing edits
 * raise `Changed`, and the owner reads the results back through `Family` and `Spacing`. The owner
 * pushes computed results in through `SetTally`, which fills the per-row figures and the two
 * summary cards.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.RoofCovering;
using Obtalix.Ui.Theme;
using static Obtalix.Ui.Theme.Kit;

namespace Obtalix.Ui;

/// <summary>ข้างแผ่น: หลังคา / พื้น / ผนัง ซ้อนต่อชนิด แถวละ แผ่น + ระยะ U/V + สถิติ</summary>
public sealed class RoofPanelSide
{
    public const string None = "— ไม่ใช้ —";

    public UIElement Element => _root;
    public event Action? Changed;
    public bool IsEnabled { set => _root.IsEnabled = value; }

    private readonly System.Windows.Controls.StackPanel _root;
    private readonly IReadOnlyList<string> _types;
    /// <summary>
    /// Current family per host, or null when none is chosen; `Show`, `SetTally` and `Open` all read
    /// it, so every host in `Kinds` must have an entry before its row is built.
    /// </summary>
    private readonly Dictionary<PanelHost, string?> _chosen = new();
    private readonly Dictionary<PanelHost, TextBlock> _names = new();
    /// <summary>
    /// Only the three hosts in `Kinds` get entries, so `Spacing` throws `KeyNotFoundException` for
    /// any other `PanelHost` value.
    /// </summary>
    private readonly Dictionary<PanelHost, (TextBox u, TextBox v)> _spacing = new();
    private readonly Dictionary<PanelHost, (TextBlock count, TextBlock m2)> _tally = new();
    private readonly TextBlock _total = Big();
    private readonly TextBlock _area = Big();

    /// <summary>
    /// Drives row order and content: each tuple gives the host, its row label and the hex colour of
    /// the row's left accent bar.
    /// </summary>
    private static readonly (PanelHost host, string label, string bar)[] Kinds =
    [
        (PanelHost.Roof, "หลังคา", "#4A6FA5"),
        (PanelHost.Floor, "พื้น", "#6A7787"),
        (PanelHost.Wall, "ผนัง", "#9E8C74"),
    ];

    public RoofPanelSide(
        IReadOnlyList<string> types,
        IReadOnlyDictionary<PanelHost, (string? family, double u, double v)> kept)
    {
        // `_types` must be assigned before any row exists, because each row's menu in `Open` lists
        // these types.
        _types = types;
        _root = new System.Windows.Controls.StackPanel { Margin = new Thickness(14, 12, 14, 12) };

        _root.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = "แผ่น · ตามชนิดชิ้น",
            FontSize = 14,
            FontWeight = System.Windows.FontWeights.SemiBold,
        });

        var summary = new Grid { Margin = new Thickness(0, 10, 0, 6) };
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        summary.ColumnDefinitions.Add(new ColumnDefinition());
        var areaCard = Card(_area, "ตร.ม.");
        // The total card stays in column 0 by default; column 1 is the fixed 8-pixel gap between
        // the two cards.
        System.Windows.Controls.Grid.SetColumn(areaCard, 2);
        summary.Children.Add(Card(_total, "แผ่นรวม"));
        summary.Children.Add(areaCard);
        _root.Children.Add(summary);

        foreach (var (host, label, bar) in Kinds)
        {
            double spacing_u, spacing_v;
            string? picked;
            // A host missing from `kept` starts with no family and spacing defaults of 340 (U) and
            // 300 (V), the same fallbacks `Spacing` uses.
            if (kept.TryGetValue(host, out var k)) { (picked, spacing_u, spacing_v) = k; }
            else { (picked, spacing_u, spacing_v) = (null, 340, 300); }
            // A remembered family that no longer appears in `types` is dropped to null, so the
            // menu never marks a family it cannot list; this must happen before `Row`, whose
            // `Show` call reads `_chosen`.
            _chosen[host] = picked != null && types.Contains(picked) ? picked : null;
            _root.Children.Add(Row(host, label, bar, spacing_u, spacing_v));
        }

        // Running once with an empty tally puts every row into its blank state: no count and "—"
        // panels, with the cards showing 0 and 0.0.
        SetTally(new Dictionary<PanelHost, (int count, double m2, int panels, bool whole)>());
    }

    /// <summary>
    /// Returns null both for an unchosen host and for a host not in `Kinds`.
    /// </summary>
    public string? Family(PanelHost kind) => _chosen.GetValueOrDefault(kind);

    public (double u, double v) Spacing(PanelHost kind)
    {
        var (u, v) = _spacing[kind];
        // Reads the text boxes at call time; unparsable or too-small input silently yields the
        // defaults rather than an error.
        return (Number(u.Text, 340), Number(v.Text, 300));
    }

    public void SetTally(IReadOnlyDictionary<PanelHost, (int count, double m2, int panels, bool whole)> tally)
    {
        // Loops over the rows that exist, not over the incoming tally, so extra keys in `tally` do
        // not produce rows but still count in the totals below.
        foreach (var (host, (count, m2)) in _tally)
        {
            // A host absent from `tally` gets the default tuple (0, 0, 0, false).
            var (covered, area, panels, whole) = tally.GetValueOrDefault(host);
            count.Text = covered > 0 ? $"  {covered} ผิว" : "";
            // "—" appears when nothing is covered or no family is chosen. Otherwise a non-whole
            // result is prefixed with "≈ ", so panels 1234 with whole false shows "≈ 1,234".
            m2.Text = covered == 0 || _chosen[host] == null ? "—" : (whole ? "" : "≈ ") + panels.ToString("#,0", CultureInfo.InvariantCulture);
        }
        _total.Text = tally.Values.Sum(t => t.panels).ToString("#,0", CultureInfo.InvariantCulture);
        // The summed `m2` values are divided by 1,000,000 and shown with one decimal; for example,
        // 2,500,000 shows as "2.5".
        _area.Text = (tally.Values.Sum(t => t.m2) / 1_000_000).ToString("#,0.0", CultureInfo.InvariantCulture);
    }

    // ---------- ภายใน ----------
    private static double Number(string text, double fallback) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d >= 10 ? d : fallback;

    private static TextBlock Big() => new() { FontSize = 20, FontWeight = System.Windows.FontWeights.SemiBold, Text = "0" };

    private static Border Card(TextBlock value, string label)
    {
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(value);
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = label, FontSize = 11.5, Foreground = Arctic.Brush("Muted") });
        return new Border
        {
            Background = Fill("#EEF4FB"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Child = stack,
        };
    }

    /// <summary>
    /// Builds one host row with three columns: a 3-pixel colour bar, the title, family picker and
    /// spacing fields, and the right-aligned panel figure. It also registers the row's controls in
    /// `_names`, `_spacing` and `_tally` for later updates.
    /// </summary>
    private UIElement Row(PanelHost kind, string name, string colour, double u, double v)
    {
        TextBlock Tag(string text) => new()
        {
            Text = text,
            FontSize = 11,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Arctic.Brush("Muted"),
            Margin = new Thickness(0, 0, 4, 0),
        };

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        // With no column set, the bar sits in column 0.
        row.Children.Add(new Border { Width = 3, CornerRadius = new CornerRadius(2), Background = Fill(colour) });

        var middle = new System.Windows.Controls.StackPanel { Margin = new Thickness(10, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var title = new System.Windows.Controls.TextBlock { FontSize = 13 };
        title.Inlines.Add(new Run(name));
        var count = new System.Windows.Controls.TextBlock { FontSize = 11.5, Foreground = Arctic.Brush("Muted") };
        var heading = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal };
        heading.Children.Add(title);
        heading.Children.Add(count);
        middle.Children.Add(heading);

        var pick = new System.Windows.Controls.TextBlock
        {
            FontSize = 11.5,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Cursor = System.Windows.Input.Cursors.Hand,
            Margin = new Thickness(0, 1, 0, 3),
        };
        _names[kind] = pick;
        // Each click opens a fresh menu anchored under this text.
        pick.MouseLeftButtonUp += (_, _) => Open(kind, pick);
        middle.Children.Add(pick);

        // ระยะแผ่น: U แนวตั้ง (ขึ้นลาด/ขึ้นผนัง) · V แนวนอน (ตามชายคา/ขอบล่าง)
        var spacing = new System.Windows.Controls.StackPanel { Orientation = Orientation.Horizontal };
        var fieldU = Field(u.ToString(CultureInfo.InvariantCulture), 58);
        var fieldV = Field(v.ToString(CultureInfo.InvariantCulture), 58);
        fieldU.Height = 24; fieldV.Height = 24; fieldU.FontSize = 11.5; fieldV.FontSize = 11.5;
        fieldU.ToolTip = "U แนวตั้ง: ระยะแผ่นขึ้นลาด/ขึ้นผนัง มม.";
        fieldV.ToolTip = "V แนวนอน: ระยะแผ่นตามชายคา/ขอบล่าง มม.";
        foreach (var field in new[] { fieldU, fieldV })
        {
            // Spacing text is not checked here. `Changed` fires on leaving the field or pressing
            // Enter, and `Spacing` applies the fallbacks when the owner reads it.
            field.LostFocus += (_, _) => Changed?.Invoke();
            field.KeyDown += (_, e) => { if (e.Key == Key.Enter) Changed?.Invoke(); };
        }
        spacing.Children.Add(Tag("U (Vertical)"));
        spacing.Children.Add(fieldU);
        spacing.Children.Add(Tag("  V (Horizontal)"));
        spacing.Children.Add(fieldV);
        spacing.Children.Add(new System.Windows.Controls.TextBlock { Text = " มม.", FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Foreground = Arctic.Brush("Muted") });
        _spacing[kind] = (fieldU, fieldV);
        middle.Children.Add(spacing);
        System.Windows.Controls.Grid.SetColumn(middle, 1);
        row.Children.Add(middle);

        var m2 = new System.Windows.Controls.TextBlock { FontSize = 13, FontWeight = System.Windows.FontWeights.SemiBold, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center, MinWidth = 56 };
        System.Windows.Controls.Grid.SetColumn(m2, 2);
        row.Children.Add(m2);
        _tally[kind] = (count, m2);

        // Sets the picker text from `_chosen`, which is why the constructor fills `_chosen` before
        // calling `Row`.
        Show(kind);
        return new Border
        {
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(2, 9, 2, 9),
            Child = row,
        };
    }

    private void Show(PanelHost kind)
    {
        var pick = _names[kind];
        var family = _chosen[kind];
        // A chosen family shows its short name with the full name as tooltip; otherwise the text
        // becomes a coloured prompt to pick one.
        if (family != null)
        {
            pick.Text = RoofCoveringSide.Short(family) + "  ▾";
            pick.Foreground = Arctic.Brush("Muted");
            pick.ToolTip = family;
        }
        else
        {
            pick.Text = "+ เลือกแผ่น";
            pick.Foreground = Fill("#1B5EA6");
            pick.ToolTip = "เลือก Curtain Panel แบบ Pattern (Adaptive) ในไฟล์";
        }
    }

    private void Open(PanelHost kind, FrameworkElement at)
    {
        var menu = new ContextMenu { PlacementTarget = at, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // The menu lists `None` first, then every type; the current choice is checked by mapping
        // null to `None` before comparing.
        foreach (var full in new[] { None }.Concat(_types))
        {
            var item = new MenuItem
            {
                Header = full == None ? None : RoofCoveringSide.Short(full),
                ToolTip = full == None ? null : full,
                IsCheckable = true,
                IsChecked = (_chosen[kind] ?? None) == full,
            };
            // Stores null for `None`, refreshes the picker text, then raises `Changed`. The row's
            // tally text is not recalculated here and waits for the next `SetTally` call.
            item.Click += (_, _) => { _chosen[kind] = full == None ? null : full; Show(kind); Changed?.Invoke(); };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Parses a hex colour string into a brush, using `BrushConverter`.
    /// </summary>
    private static SolidColorBrush Fill(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
