/*
 * Builds themed WPF controls: buttons, text fields, a number field with a unit, dropdowns, check
 * boxes, chips, tags and labelled rows, each as a new element on every call. Styles come from
 * Arctic.Style under "Kh.Kit.*" keys, and Brush adds a "Kit." prefix before looking up
 * Arctic.Brush. Composite pieces are assembled from the small builders Label, Words, Across and
 * Gap. Dropdown hooks up Searchable, which finds the "Search" and "SearchLine" parts of the
 * ComboBox template and hides items whose display text does not match the query, as judged by
 * DropdownSearch.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Obtalix.Core.Ui;
using Path = System.Windows.Shapes.Path;

namespace Obtalix.Ui.Theme;

/// <summary>
/// ชุด control ของธีม Arctic — ปุ่ม ช่องกรอก ดรอปดาวน์ ช่องติ๊ก ชิป และแท็ก ของแอปสร้างจากที่นี่
/// ทั้งหมดใช้ style <c>Kh.Kit.*</c> จาก resource ของธีม
/// </summary>
public static class Kit
{
    public const double Height = 32, Radius = 6;

    // # Styles
    public static Button Primary(string text)
        => Styled("Kh.Kit.Primary", text);

    /// <summary>
    /// With isCancel set, WPF clicks this button when Escape is pressed in its window.
    /// </summary>
    public static Button Secondary(string text, bool isCancel = false)
    {
        var button = Styled("Kh.Kit.Secondary", text);
        button.IsCancel = isCancel;
        return button;
    }

    public static Button Danger(string text)
        => Styled("Kh.Kit.Danger", text);

    /// <summary>
    /// The glyph is shown as content, and the tooltip doubles as the automation name, because a
    /// glyph gives assistive tools no readable text.
    /// </summary>
    public static Button Icon(string glyph, string tooltip)
    {
        var button = Styled("Kh.Kit.Icon", glyph);
        button.ToolTip = tooltip;
        AutomationProperties.SetName(button, tooltip);
        return button;
    }

    public static Button Link(string text)
        => Styled("Kh.Kit.Link", text);

    /// <summary>ปุ่มลบ — รูปถังขยะสี danger พร้อมเส้นสีขาว</summary>
    public static Button Delete(string tooltip, double size = 18)
    {
        // The danger colour is looked up directly in Arctic, not through Kit.Brush, so no "Kit."
        // prefix is added to this key.
        var danger = Arctic.Brush("Danger");
        var bin = new Canvas { Width = 24, Height = 24 };
        bin.Children.Add(new Path { Data = Geometry.Parse("M9.5 3.5h5l.6 1.5H19a1 1 0 0 1 0 2H5a1 1 0 0 1 0-2h3.9z"), Fill = danger });
        bin.Children.Add(new Path { Data = Geometry.Parse("M6.3 8.5h11.4l-.9 11.2a1.6 1.6 0 0 1-1.6 1.5H8.8a1.6 1.6 0 0 1-1.6-1.5z"), Fill = danger });
        // White slot strokes are drawn last, so they sit on top of the filled body.
        bin.Children.Add(new Path { Data = Geometry.Parse("M10.2 11.5v6 M13.8 11.5v6"), Stroke = Brushes.White, StrokeThickness = 1.4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round });
        // Built through Icon so it gets the icon style, tooltip and automation name. The empty
        // glyph is then replaced by a Viewbox that scales the 24×24 canvas to size.
        var button = Icon("", tooltip);
        button.Content = new Viewbox { Width = size, Height = size, Child = bin };
        return button;
    }

    // # Controls
    public static TextBox Field(string text = "", double width = 140)
        => new() { Text = text, Width = width, Style = Arctic.Style("Kh.Kit.Field") };

    /// <summary>ช่องกรอกตัวเลขพร้อมหน่วยชิดขวา — คืน (host สำหรับวาง, TextBox สำหรับ bind/อ่านค่า)</summary>
    public static (FrameworkElement Host, TextBox Field) Number(double value, string unit, double width = 84)
    {
        // Formats with the invariant culture, so the text always uses '.' as the decimal
        // separator, whatever the current culture.
        var field = Field(value.ToString(System.Globalization.CultureInfo.InvariantCulture), width);
        // The right padding of 34 keeps typed text clear of the unit label, which is overlaid in
        // the same Grid cell with an 8-unit right margin.
        field.Padding = new Thickness(8, 0, 34, 0);
        var host = new Grid { Width = width };
        host.Children.Add(field);
        // The overlay ignores hit testing, so clicks on the unit still reach and focus the TextBox
        // underneath.
        host.Children.Add(new TextBlock { Text = unit, FontSize = 11, Foreground = Brush("Mute"), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), IsHitTestVisible = false });
        return (host, field);
    }

    public static ComboBox Dropdown(System.Collections.IEnumerable items, object? selected = null, double width = 140)
    {
        var combo = new ComboBox { ItemsSource = items, Width = width, Style = Arctic.Style("Kh.Kit.Dropdown") };
        // With no selection given, the first item is selected. An empty list leaves the selection
        // null.
        combo.SelectedItem = selected ?? items.Cast<object>().FirstOrDefault();
        Searchable(combo);  // ค้นหาในดรอปดาวน์ (แสดงช่องค้นหาเฉพาะรายการเยอะพอ)
        return combo;
    }

    /// <summary>กรองรายการที่เห็นตามข้อความในช่องค้นหาของดรอปดาวน์</summary>
    public static void Searchable(ComboBox box)
    {
        // Forcing the template lets FindName locate "Search" right away, even before the combo has
        // been shown.
        box.ApplyTemplate();  // หา TextBox "Search" ใน template ได้

        // Looks the part up on each call rather than capturing it once, so a template swapped in
        // later is still found.
        TextBox? Search() => box.Template?.FindName("Search", box) as TextBox;

        void Filter(string query)
        {
            foreach (var item in box.Items)
            {
                // Items whose container has not been generated yet, such as before the first open,
                // are skipped and keep their visibility.
                if (box.ItemContainerGenerator.ContainerFromItem(item) is not ComboBoxItem container) continue;
                container.Visibility = DropdownSearch.Matches(box.GetDisplay(item), query) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        // The filter is hooked only if a "Search" box exists at this point. A template without one
        // gets no filtering at all.
        if (Search() is { } first) first.TextChanged += (_, _) => Filter(first.Text);
        box.DropDownOpened += (_, _) =>
        {
            if (Search() is not { } search) return;
            if (box.Template?.FindName("SearchLine", box) is not FrameworkElement line) return;
            // Whether the search row is shown depends only on the item count, as decided by
            // DropdownSearch.ShowsSearch.
            var showSearch = DropdownSearch.ShowsSearch(box.Items.Count);
            line.Visibility = showSearch ? Visibility.Visible : Visibility.Collapsed;
            // Clearing the text raises TextChanged, which reruns Filter with an empty query before
            // the list is seen.
            search.Text = "";
            // Focus is deferred to Background priority, so it runs after the popup has opened and
            // laid out its template.
            if (showSearch) box.Dispatcher.BeginInvoke(DispatcherPriority.Background, () => search.Focus());
        };
        box.DropDownClosed += (_, _) =>
        {
            // Clearing on close means the next open does not start with a stale filter.
            if (Search() is { } search) search.Text = "";
        };
    }

    /// <summary>ข้อความที่ค้นได้ของรายการ — ตาม DisplayMemberPath (ชื่อที่แสดง ไม่ใช่ Id);
    /// ไม่มี path → ToString() เหมือน WPF แสดงผล</summary>
    private static string GetDisplay(this ComboBox box, object item)
        => string.IsNullOrEmpty(box.DisplayMemberPath)
            ? item?.ToString() ?? ""
            : item?.GetType().GetProperty(box.DisplayMemberPath)?.GetValue(item)?.ToString() ?? "";

    /// <summary>ช่องติ๊ก</summary>
    public static CheckBox Check(string text, bool isChecked = false)
        => new() { Content = text, IsChecked = isChecked, VerticalAlignment = VerticalAlignment.Center, Style = Arctic.Style("Kh.Kit.Check") };

    /// <summary>DataGrid column สำหรับติ๊ก (Binding เช่น apply); ช่อง checkbox กล่องเล็ก</summary>
    public static DataGridCheckBoxColumn CheckColumn(System.Windows.Data.BindingBase binding, double width = 34)
        => new() { Header = "", Binding = binding, Width = width, ElementStyle = Arctic.Style("Kh.Kit.CellCheck"), EditingElementStyle = Arctic.Style("Kh.Kit.CellCheck") };

    /// <summary>ชิป — ข้อความ + ปุ่มเอาออก</summary>
    public static Border Chip(string text, Action remove)
    {
        // The button only invokes the callback. Taking the chip out of its parent, or the item out
        // of a list, is left to the caller.
        var remover = new Button { Style = Arctic.Style("Kh.Kit.Icon"), Content = "✕", Width = 20, Height = 20, FontSize = 10, ToolTip = "เอาออก" };
        remover.Click += (_, _) => remove();
        var body = Across(Words(text), Gap(4), remover);
        return new Border { Height = 26, CornerRadius = new CornerRadius(4), BorderBrush = Brush("Faint"), BorderThickness = new Thickness(1), Background = Brush("Tint"), Padding = new Thickness(9, 0, 3, 0), Child = body };
    }

    /// <summary>แท็ก — จุดสีตามชนิด + ข้อความ</summary>
    public static Border Tag(string text, TagKind kind)
    {
        // Each TagKind gets its own dot colour, and any other value falls back to grey.
        var accent = kind switch
        {
            TagKind.Info => Color.FromRgb(143, 176, 217),
            TagKind.Note => Color.FromRgb(226, 183, 126),
            TagKind.Done => Color.FromRgb(143, 192, 163),
            TagKind.Problem => Color.FromRgb(220, 156, 149),
            _ => Color.FromRgb(185, 185, 195),
        };
        var words = Words(text);
        words.FontSize = 11;
        return new Border
        {
            Height = 20, CornerRadius = new CornerRadius(4), Background = Brush("Tint"), Padding = new Thickness(6, 0, 7, 0),
            Child = Across(new Ellipse { Width = 6, Height = 6, Fill = new SolidColorBrush(accent), VerticalAlignment = VerticalAlignment.Center }, Gap(6), words),
        };
    }

    /// <summary>ป้ายเขียนชิด + control ในแถวเดียว</summary>
    public static FrameworkElement Inline(string label, UIElement control, double labelWidth = 50)
    {
        // A DockPanel fills with its last child by default, so the control takes all width left
        // after the fixed-width label docked on the left.
        var dock = new DockPanel();
        var text = Label(label);
        text.Width = labelWidth;
        text.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(text, Dock.Left);
        dock.Children.Add(text);
        dock.Children.Add(control);
        return dock;
    }

    /// <summary>กลุ่มการตั้งค่า — label บน + note (label เล็ก) + เนื้อหา</summary>
    public static FrameworkElement Group(string label, UIElement content, TextBlock? note = null)
    {
        var header = Label(label);
        FrameworkElement headerRow = header;
        // The caller's TextBlock is restyled in place, so any font, colour and margin set on it
        // before are overwritten.
        if (note != null)
        {
            note.FontSize = 11;
            note.Foreground = Brush("Mute");
            note.Margin = new Thickness(8, 0, 0, 0);
            note.VerticalAlignment = VerticalAlignment.Center;
            headerRow = Across(header, note);
        }
        // The gap below the header is set on whichever element ends up as the header row, so it
        // applies with or without a note.
        headerRow.Margin = new Thickness(0, 0, 0, 5);
        return new StackPanel { Children = { headerRow, content } };
    }

    // # Labels
    public static TextBlock Label(string text)
        => new() { Text = text, FontSize = 12, Foreground = Brush("Mute") };

    /// <summary>
    /// Keys are namespaced. For example, Brush("Mute") looks up Arctic.Brush("Kit.Mute").
    /// </summary>
    public static Brush Brush(string name) => Arctic.Brush("Kit." + name);

    /// <summary>
    /// Text falls back to the "Ink" brush when no brush is passed, and is centred vertically so it
    /// lines up in Across rows.
    /// </summary>
    internal static TextBlock Words(string text, Brush? brush = null)
        => new() { Text = text, VerticalAlignment = VerticalAlignment.Center, Foreground = brush ?? Brush("Ink") };

    /// <summary>
    /// Children are added in argument order, from left to right.
    /// </summary>
    internal static StackPanel Across(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// An empty Border used as a fixed-width spacer between row items.
    /// </summary>
    internal static Border Gap(double width) => new() { Width = width };

    /// <summary>
    /// Every button factory except Delete's custom content comes through here, so style key and
    /// text are the only things they set in common.
    /// </summary>
    private static Button Styled(string style, string text)
        => new() { Style = Arctic.Style(style), Content = text };
}
