/*
 * Builds the WPF pieces of a rebar input form and hands each edit back to the caller through
 * callbacks such as set and pick. The controls hold no model state of their own: each one receives
 * the current value when it is built and reports changes to its callback. Layout helpers (Group,
 * Row, Line, Table, Cell) arrange the editors (Num, Choice, Tick, Palette, BarBox, CoverBox).
 * BarTable combines them into one grid row per BarRow. Several editors show their new state only
 * after the caller rebuilds the form following a callback.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui.Rebar;

/// <summary>ฟอร์มเหล็กเสริม — เลย์เอาต์ ตัวเลือก ค่า และสี</summary>
public static class RebarForm
{
    /// <summary>
    /// One colour is used for the group number badge, the group title and the highlighted tile in a
    /// Palette popup, so they always match.
    /// </summary>
    public static readonly Color Accent = Color.FromRgb(0x1B, 0x5E, 0xA6);

    /// <summary>
    /// BarTable offers these hook angles to any row whose Hooks list is null. HookName shows the 0
    /// entry as the "none" label.
    /// </summary>
    private static readonly IReadOnlyList<double> RowHooks = [0, 90, 135, 180];

    /// <summary>บล็อกหนึ่งกลุ่ม: ป้ายเลข + ชื่อ + ชื่อไทย กับรูปด้านขวา แล้วช่องกรอก</summary>
    public static FrameworkElement Group(string number, string title, UIElement fields,
        UIElement? picture = null, string? caption = null, string? thai = null)
    {
        // The header places a coloured badge holding the group number to the left of the title
        // text, in a horizontal stack.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(new Border
        {
            Background = new SolidColorBrush(Accent), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Child = new TextBlock { Text = number, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.Medium }
        });
        var name = new TextBlock
        {
            FontSize = 14, FontWeight = FontWeights.Medium, Foreground = new SolidColorBrush(Accent),
            Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        name.Inlines.Add(new Run(title));
        // The Thai name goes into the same TextBlock as a second, lighter Run, two spaces after
        // the title, so both parts share one baseline.
        if (thai is not null)
        {
            name.Inlines.Add(new Run("  " + thai)
            {
                FontSize = 12, FontWeight = FontWeights.Light, Foreground = Kit.Brush("Mute")
            });
        }
        head.Children.Add(name);

        var body = new DockPanel();
        // The picture column is docked to the right with a fixed width of 120. The fields are
        // added last, so a DockPanel with its default LastChildFill gives them all the remaining
        // width.
        if (picture is not null)
        {
            var stack = new StackPanel { Width = 120, Margin = new Thickness(10, 0, 0, 0) };
            stack.Children.Add(new Border
            {
                Background = Brushes.White, BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8),
                Child = new Viewbox { Child = picture, MaxHeight = 100, Stretch = Stretch.Uniform }
            });
            // The caption appears only when a picture is given, because it lives inside the
            // picture's stack.
            if (caption is not null)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = caption, FontSize = 11, Foreground = Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap,
                    TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0)
                });
            }
            DockPanel.SetDock(stack, Dock.Right);
            body.Children.Add(stack);
        }
        body.Children.Add(fields);

        return new Border
        {
            Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(4), BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromRgb(0xFB, 0xFC, 0xFE)),
            Child = new StackPanel { Children = { head, body } }
        };
    }

    /// <summary>
    /// The label is docked left with a fixed width (104 by default), so the controls in a stack of
    /// rows all start at the same x position.
    /// </summary>
    public static FrameworkElement Row(string label, UIElement control, double labelWidth = 104)
    {
        var p = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var text = new TextBlock { Text = label, Width = labelWidth, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Kit.Brush("Mute"), FontSize = 13, TextWrapping = TextWrapping.Wrap };
        DockPanel.SetDock(text, Dock.Left);
        p.Children.Add(text);
        // Left alignment stops the last child of the DockPanel from stretching, so the control
        // keeps its own width instead of filling the row.
        if (control is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Left;
        p.Children.Add(control);
        return p;
    }

    /// <summary>แถวแนวนอน: ช่องตัวเลข หน่วย และคำเชื่อมเรียงกัน</summary>
    public static FrameworkElement Line(params UIElement[] parts)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var p in parts)
        {
            // This replaces any margin the caller set on a part with an 8-unit gap on its right.
            // Elements that are not FrameworkElements are added unchanged.
            if (p is FrameworkElement fe)
            {
                fe.VerticalAlignment = VerticalAlignment.Center;
                fe.Margin = new Thickness(0, 0, 8, 0);
            }
            row.Children.Add(p);
        }
        return row;
    }

    /// <summary>คำบรรยายหรือคำเชื่อม สีจาง</summary>
    public static TextBlock Word(string text) => new()
    { Text = text, Foreground = Kit.Brush("Mute"), FontSize = 13 };

    public static TextBlock Value(string text) => new()
    { Text = text, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    public static TextBlock Note(string text) => new()
    { Text = text, FontSize = 12, Foreground = Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4) };

    /// <summary>ปุ่มเล็กในแถว เช่น เพิ่ม ลบ</summary>
    public static Button Small(string text, Action click, bool primary = false)
    {
        // MinWidth and padding are reset so that short labels like add or delete give compact
        // buttons. The click handler ignores the event arguments and just runs the Action.
        var b = primary ? Kit.Primary(text) : Kit.Secondary(text);
        b.MinWidth = 0;
        b.Padding = new Thickness(10, 0, 10, 0);
        b.Margin = new Thickness(6, 0, 0, 0);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>บังคับความกว้างของช่อง</summary>
    public static FrameworkElement Sized(FrameworkElement e, double w)
    {
        e.Width = w;
        return e;
    }

    /// <summary>ตาราง หัวกับช่อง — ความกว้างคอลัมน์คงที่ ให้ตรงกันข้ามบล็อก</summary>
    public static Grid Table(string[] heads, params double[] widths)
    {
        var g = new Grid { Margin = new Thickness(0, 2, 0, 4) };
        // Column widths are fixed pixel values rather than Auto, so tables in different blocks
        // line up column by column. Headers always fill row 0.
        foreach (var w in widths) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        for (var c = 0; c < heads.Length; c++) Cell(g, 0, c, Kit.Label(heads[c]));
        return g;
    }

    public static void Cell(Grid grid, int row, int col, UIElement e)
    {
        // Row definitions are added on demand. Writing to row 3 of a grid that has only a header
        // row first adds rows 1, 2 and 3 with Auto height.
        while (grid.RowDefinitions.Count <= row)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // Every cell gets the same margin and left/centre alignment, which overwrites anything the
        // caller set before.
        if (e is FrameworkElement fe)
        {
            fe.Margin = new Thickness(0, 3, 6, 3);
            fe.VerticalAlignment = VerticalAlignment.Center;
            fe.HorizontalAlignment = HorizontalAlignment.Left;
        }
        Grid.SetRow(e, row);
        Grid.SetColumn(e, col);
        grid.Children.Add(e);
    }

    /// <summary>ช่องติ๊ก</summary>
    public static CheckBox Tick(bool on, Action<bool> set, string text = "")
    {
        var box = Kit.Check(text, on);
        // The callback is hooked to Click, not to Checked or Unchecked, so only a user click
        // reaches set. Setting IsChecked in code (as BarTable does) does not call it. A null
        // (indeterminate) state is reported as false.
        box.Click += (_, _) => set(box.IsChecked ?? false);
        return box;
    }

    /// <summary>ช่องตัวเลขกับหน่วย ส่งค่าเมื่อพิมพ์เป็นเลขที่ใช้ได้</summary>
    public static FrameworkElement Num(double value, string unit, Action<double> set, double width = 110, bool allowZero = false)
    {
        var (el, box) = Kit.Number(value, unit, width);
        // The starting text uses invariant "0.##" formatting, so 150 shows as "150" and 12.5 as
        // "12.5". The text is assigned before the handler is attached, so building the control
        // never calls set.
        box.Text = value.ToString("0.##", CultureInfo.InvariantCulture);
        box.TextChanged += (_, _) =>
        {
            // TextChanged fires on every keystroke. Partial or unparsable text such as "-" is
            // ignored, so the last accepted value stays in place until the text parses again.
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                return;
            // ส่งเฉพาะค่าบวก หรือศูนย์เมื่อยอมให้เป็นศูนย์
            if (v > 0 || (allowZero && v == 0)) set(v);
        };
        return el;
    }

    /// <summary>เลือกค่าจากชุดที่ตั้งไว้ หรือเลือก "อื่นๆ" แล้วพิมพ์ค่าเอง</summary>
    public static FrameworkElement Choice(double value, IReadOnlyList<(string name, double value)> presets,
        double otherStart, Action<double> set, string otherLabel = "อื่นๆ",
        string otherPrefix = "", string otherUnit = "",
        Func<double, double>? shown = null, Func<double, double>? stored = null, Func<double, bool>? valid = null)
    {
        // With no mapping given, the displayed value and the stored value are the same number.
        shown ??= v => v; stored ??= v => v;
        // The preset match allows a relative tolerance of 1e-6 × max(1, |value|). For 12000 that
        // is 0.012, so 12000.005 still selects the "12 ม." preset. When nothing matches,
        // FirstOrDefault returns a default tuple whose name is null.
        var match = presets.Select((p, i) => (p, i)).FirstOrDefault(x => System.Math.Abs(x.p.value - value) < 1e-6 * System.Math.Max(1, System.Math.Abs(value)));
        // The switch keys are preset indexes written as strings, such as "0" and "1", plus the
        // fixed key "other".
        var key = match.p.name is null ? "other" : match.i.ToString(CultureInfo.InvariantCulture);

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        // "อื่นๆ" ปิดท้ายแถว
        var items = presets.Select((p, i) => (i.ToString(CultureInfo.InvariantCulture),
                (UIElement)new TextBlock { Text = p.name, VerticalAlignment = VerticalAlignment.Center })).ToList();
        items.Add(("other", new TextBlock { Text = otherLabel, VerticalAlignment = VerticalAlignment.Center }));
        // Picking a preset sends that preset's value. Picking "other" sends the current value if
        // it was already custom, and otherStart if not. For example, Stock set at 10000 switching
        // to "other" sends 9000.
        var sw = new KitSwitch(items, key, k => set(k == "other"
            ? (key == "other" ? value : otherStart)
            : presets[int.Parse(k, CultureInfo.InvariantCulture)].value));
        row.Children.Add(sw.Element);

        // The number box is added only when the value this row was built with is custom. Selecting
        // "other" later does not add the box to this row; it appears only when the caller rebuilds
        // after set.
        if (key == "other")
        {
            if (otherPrefix.Length > 0) row.Children.Add(new TextBlock { Text = "  " + otherPrefix, VerticalAlignment = VerticalAlignment.Center });
            // The displayed value is rounded to two decimals. Fraction with 0.2 shows 1/0.2 = 5
            // after the "L/" prefix.
            var shownValue = System.Math.Round(shown(value), 2);
            var (el, box) = Kit.Number(shownValue, otherUnit, 84);
            el.Margin = new Thickness(otherPrefix.Length > 0 ? 2 : 8, 0, 0, 0);
            box.Text = shownValue.ToString("0.##", CultureInfo.InvariantCulture);
            // The value is committed on LostFocus rather than on each keystroke. It is checked
            // with valid, or with v > 0 when valid is null, and then mapped back through stored
            // before set is called.
            box.LostFocus += (_, _) =>
            {
                if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) return;
                if (valid?.Invoke(v) ?? v > 0) set(stored(v));
            };
            row.Children.Add(el);
        }
        return row;
    }

    /// <summary>ระยะเป็นสัดส่วนของช่วง L: เลือก L/4 L/6 L/8 หรือพิมพ์ตัวหารเอง</summary>
    public static FrameworkElement Fraction(double frac, Action<double> set) =>
        Choice(frac, new[] { ("L/4", 0.25), ("L/6", 1 / 6.0), ("L/8", 0.125) }, 0.2, set, "อื่นๆ",
            otherPrefix: "L/", shown: f => 1 / System.Math.Max(1e-6, f), stored: n => 1 / n, valid: n => n > 1);

    /// <summary>ความยาวท่อนเหล็ก เลือก 10 หรือ 12 ม. พิมพ์เอง หรือปิดได้</summary>
    public static FrameworkElement Stock(double mm, Action<double> set) =>
        Choice(mm, new[] { ("ปิด", 0.0), ("10 ม.", 10000.0), ("12 ม.", 12000.0) }, 9000, set, "อื่นๆ",
            otherUnit: "ม.", shown: v => v / 1000, stored: m => m * 1000, valid: m => m >= 3);

    /// <summary>เลือกแถว 1 หรือ 2</summary>
    public static FrameworkElement RowSwitch(int row, Action<int> set) =>
        new KitSwitch(new[] { ("1", (UIElement)new TextBlock { Text = "แถว 1", VerticalAlignment = VerticalAlignment.Center }),
            ("2", new TextBlock { Text = "แถว 2", VerticalAlignment = VerticalAlignment.Center }) },
            row == 2 ? "2" : "1", k => set(k == "2" ? 2 : 1)).Element;

    /// <summary>รูปหนึ่งช่องกับชื่อใต้รูป</summary>
    public static UIElement Tile(UIElement picture, string name)
    {
        // The picture sits on a white rounded border, with its name centred underneath.
        var p = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        p.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(3),
            Padding = new Thickness(2), HorizontalAlignment = HorizontalAlignment.Center, Child = picture });
        p.Children.Add(new TextBlock { Text = name, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 3, 0, 0) });
        return p;
    }

    /// <summary>ปุ่มแสดงตัวเลือกปัจจุบัน คลิกแล้วเปิดแถบรูปให้เลือก</summary>
    public static FrameworkElement Palette<T>(T current, IReadOnlyList<T> options, Func<T, string> name,
        Func<T, double, UIElement> picture, string label, Action<T> pick)
    {
        // The closed bar shows the current option's picture at size 26, while the popup tiles draw
        // each option at size 50. The bar does not change after a pick; the new choice appears
        // only when the caller rebuilds.
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        stack.Children.Add(picture(current, 26));
        stack.Children.Add(new TextBlock { Text = name(current), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0), MinWidth = 34 });
        stack.Children.Add(new TextBlock { Text = "▾", FontSize = 11, Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center });
        var bar = new Border
        {
            Child = stack, Padding = new Thickness(5, 3, 6, 3), CornerRadius = new CornerRadius(4),
            Background = Brushes.White, BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "คลิกเลือก" + label
        };
        // The automation name joins the label and the current option's name, so screen readers
        // announce the value as well as the field.
        System.Windows.Automation.AutomationProperties.SetName(bar, label + ": " + name(current));

        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        // With StaysOpen false, the popup closes when the user clicks outside it. The top margin
        // on its inner border leaves a 4-unit gap below the bar.
        var popup = new System.Windows.Controls.Primitives.Popup
        { PlacementTarget = bar, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = false,
            AllowsTransparency = true, Child = new Border
            { Child = strip, Background = Brushes.White, BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(1),
              CornerRadius = new CornerRadius(4), Padding = new Thickness(6), Margin = new Thickness(0, 4, 0, 0) } };
        foreach (var option in options)
        {
            // Options are compared with the default equality for T, which for double angles is
            // exact. A current value that is not in the list therefore highlights no tile.
            var on = EqualityComparer<T>.Default.Equals(option, current);
            var pic = new StackPanel { Width = 72 };
            pic.Children.Add(picture(option, 50));
            pic.Children.Add(new TextBlock { Text = name(option), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0), Foreground = on ? Brushes.White : Kit.Brush("Ink") });
            var box = new Border
            {
                Child = pic, Padding = new Thickness(6), Margin = new Thickness(2), CornerRadius = new CornerRadius(4),
                Background = on ? (Brush)new SolidColorBrush(Accent) : Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            System.Windows.Automation.AutomationProperties.SetName(box, name(option));
            // The popup closes before pick runs. Clicking the tile that is already selected only
            // closes the popup and does not call pick.
            box.MouseLeftButtonUp += (_, _) => { popup.IsOpen = false; if (!on) pick(option); };
            strip.Children.Add(box);
        }
        bar.MouseLeftButtonUp += (_, _) => popup.IsOpen = true;
        return bar;
    }

    /// <summary>
    /// Zero or negative angles show as the "none" word. Any other angle is rounded to a whole
    /// degree, so 135 shows as "135°".
    /// </summary>
    public static string HookName(double angle) => angle <= 0 ? "ไม่มี" : $"{angle:0}°";

    /// <summary>Hook ต้นกับปลาย เลือกจากรูป</summary>
    public static FrameworkElement Hooks(double start, double end, Action<double, double> set)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "ต้น", VerticalAlignment = VerticalAlignment.Center, Foreground = Kit.Brush("Mute"), Margin = new Thickness(0, 0, 6, 0) });
        // Each end's callback passes the other end's value as it was when this row was built. For
        // example, picking 90 for the start sends (90, end).
        row.Children.Add(Palette(start, BmHooks.Angles, HookName, (a, size) => RebarPictures.Hook(a, size), "Hook ต้น", v => set(v, end)));
        row.Children.Add(new TextBlock { Text = "ปลาย", VerticalAlignment = VerticalAlignment.Center, Foreground = Kit.Brush("Mute"), Margin = new Thickness(14, 0, 6, 0) });
        row.Children.Add(Palette(end, BmHooks.Angles, HookName, (a, size) => RebarPictures.Hook(a, size), "Hook ปลาย", v => set(start, v)));
        return row;
    }

    /// <summary>ตารางเหล็ก: ขนาด แบบ ค่า และ Hook ต้น/ปลาย ต่อแถว</summary>
    public static Grid BarTable(IReadOnlyList<FtBar> bars, string? kind, IEnumerable<BarRow> rows,
        Action<string, FrameworkElement>? mark = null)
    {
        // The rows are put into a list because they are read twice: once to choose the table shape
        // and once to build the rows.
        var list = rows.ToList();
        // An extra 30-wide column for delete buttons is added only when at least one row can be
        // removed. Rows without Remove leave that cell empty.
        var grid = list.Any(x => x.Remove is not null)
            ? Table(["เหล็ก", "ขนาด", "แบบ", "ค่า", "Hook Start", "Hook End", ""], [92, 84, 80, 92, 92, 92, 30])
            : Table(["เหล็ก", "ขนาด", "แบบ", "ค่า", "Hook Start", "Hook End"], [92, 84, 80, 92, 92, 92]);

        // Grid rows start at 1 because Table has already put the headers in row 0.
        var r = 1;
        foreach (var row in list)
        {
            var now = row.Spec;
            // Set stores the new spec in now before passing it on. Edits that do not trigger a
            // rebuild, such as a bar change followed by a spacing change, then build on each other
            // instead of starting again from the original spec. Changes to on, mode and hooks ask
            // for a rebuild; changes to bar, count and spacing do not.
            void Set(BarSpec next, bool rebuild) { now = next; row.Set(next, rebuild); }
            var on = Tick(now.On, v => Set(now with { On = v }, true), row.Name);
            on.ToolTip = row.Name;
            // เหล็กที่ใส่เสมอ: ติ๊กค้างและล็อกไว้
            if (row.OnFixed) { on.IsChecked = true; on.IsEnabled = false; on.ToolTip = row.Name + " — ใส่เสมอ"; }
            // mark receives each control of a row together with the row name, starting with the
            // tickbox and then each cell.
            mark?.Invoke(row.Name, on);
            Cell(grid, r, 0, on);
            // BarBox builds the combo at width 100, which is narrowed here to fit the 84-wide size
            // column.
            var bar = BarBox(bars, kind, now.Bar, b => Set(now with { Bar = b }, false));
            bar.Width = 80;
            FrameworkElement modeEl, valueEl;
            // When a fixed text is given, it takes the place of the mode selector. An empty
            // TextBlock fills the value slot so the hook cells stay in columns 4 and 5.
            if (row.Fixed is { } fixedWord)
            {
                modeEl = new TextBlock { Text = fixedWord, Foreground = Kit.Brush("Mute"), FontSize = 13 };
                valueEl = new TextBlock();
            }
            else
            {
                var box = Kit.Dropdown(new[] { "@ ระยะ", "จำนวน" }, now.ByCount ? "จำนวน" : "@ ระยะ", 76);
                System.Windows.Automation.AutomationProperties.SetName(box, "แบบ " + row.Name);
                box.SelectionChanged += (_, _) =>
                {
                    // The callback fires only when the selected mode differs from now.ByCount.
                    // Reselecting the mode that is already set does nothing.
                    if (box.SelectedItem is string text && (text == "จำนวน") != now.ByCount)
                        Set(now with { ByCount = text == "จำนวน" }, true);
                };
                modeEl = box;
                // The count is rounded and kept at a minimum of 1. Typing 2.6 stores 3, and typing
                // 0.4 passes Num's positive check but stores 1.
                valueEl = now.ByCount ? Num(now.Count, row.CountUnit, v => Set(now with { Count = (int)System.Math.Max(1, System.Math.Round(v)) }, false), 86) : Num(now.Spacing, "มม.", v => Set(now with { Spacing = v }, false), 86);
            }
            var hooks = row.Hooks ?? RowHooks;
            FrameworkElement HookPick(double angle, string end, Func<double, BarSpec> with)
            {
                // When hooks are fixed, the palette lists only the current angle and is disabled,
                // so the angle shown cannot change.
                var angles = row.HooksFixed ? new[] { angle } : hooks;
                var pick = Palette(angle, angles, HookName, (a, size) => RebarPictures.Hook(a, size), "Hook " + end + " " + row.Name,
                    v => Set(with(v), true));
                // รูปถูกกำหนด ให้เห็นว่าทำไมเลือกไม่ได้
                if (row.HooksFixed) { pick.IsEnabled = false; pick.ToolTip = "Hook ตามรูปปลอก"; }
                return pick;
            }
            var cells = new FrameworkElement[]
            {
                bar, modeEl, valueEl,
                HookPick(now.HookStart, "Start", x => now with { HookStart = x }),
                HookPick(now.HookEnd, "End", x => now with { HookEnd = x })
            };
            for (var c = 0; c < cells.Length; c++)
            {
                // When a row is switched off, its other cells are disabled and dimmed. The tickbox
                // is outside this loop, so it stays usable for turning the row back on.
                if (!now.On) { cells[c].IsEnabled = false; cells[c].Opacity = 0.45; }
                mark?.Invoke(row.Name, cells[c]);
                Cell(grid, r, c + 1, cells[c]);
                // ข้อความคงที่กินสองคอลัมน์ แทนแบบกับค่า
                if (row.Fixed is not null && c == 1) System.Windows.Controls.Grid.SetColumnSpan(cells[c], 2);
            }
            // The delete button goes in column 6, the extra column that is added only when some
            // row has Remove.
            var remove = row.Remove;
            if (remove is not null)
            {
                var x = Kit.Delete("ลบ " + row.Name, 16);
                x.Click += (_, _) => remove();
                Cell(grid, r, cells.Length + 1, x);
            }
            r++;
        }
        return grid;
    }

    /// <summary>แถวหนึ่งของตารางเหล็ก</summary>
    /// <param name="Fixed">ข้อความแทนแบบกับค่า เมื่อจำนวนและระยะถูกล็อก</param>
    public sealed record BarRow(string Name, BarSpec Spec, Action<BarSpec, bool> Set,
        string CountUnit = "เส้น", IReadOnlyList<double>? Hooks = null, bool HooksFixed = false,
        bool OnFixed = false, Action? Remove = null, string? Fixed = null);

    /// <summary>เลือกเหล็กจากรายการ เรียงตามชนิดและขนาด</summary>
    public static ComboBox BarBox(IReadOnlyList<FtBar> bars, string? kind, FtBar current, Action<FtBar> set)
    {
        // Bars are filtered by kind when a kind is given. The current bar is added if the filtered
        // list does not contain it, so the dropdown can always show the present choice.
        var list = bars.Where(b => kind is null || b.Kind == kind).ToList();
        if (!list.Contains(current)) list.Add(current);
        // Sorting by kind and then by D puts the current bar in its ordered place, even when it
        // was appended above.
        list = list.OrderBy(b => b.Kind).ThenBy(b => b.D).ToList();
        var box = Kit.Dropdown(list, current, 100);
        // set runs only when the selection changes, with the chosen FtBar item.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is FtBar b) set(b);
        };
        return box;
    }

    /// <summary>ระยะหุ้ม: ตามโมเดล หรือเลือกชนิดระยะหุ้ม</summary>
    public static ComboBox CoverBox(IReadOnlyList<(string name, double mm)> coverTypes, double host,
        string chosen, Action<string> set, string own = "ตามโมเดล")
    {
        // The first item has a null name and stands for the host model's own cover, with the host
        // value rounded to whole millimetres in its label. Choosing it calls set with null.
        var list = new List<CoverItem> { new(null, own + $" ({host:0} มม.)") };
        list.AddRange(coverTypes.Select(t => new CoverItem(t.name, $"{t.name} ({t.mm:0} มม.)")));
        // If chosen matches no cover type's name, the dropdown starts on the first item, the
        // model's own cover.
        var box = Kit.Dropdown(list, list.FirstOrDefault(i => i.Name == chosen) ?? list[0], 300);
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is CoverItem item) set(item.Name); };
        return box;
    }

    /// <summary>
    /// ToString returns Display, which is the text a ComboBox shows by default for items that have
    /// no template.
    /// </summary>
    private sealed record CoverItem(string? Name, string Display)
    {
        public override string ToString() => Display;
    }
}
