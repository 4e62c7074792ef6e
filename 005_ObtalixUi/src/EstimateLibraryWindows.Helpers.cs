/*
 * Helpers for the Estimate Library window: small modal dialogs built on GlassWindow, grid column
 * and search-box builders, text-to-value parsers, file pickers and tree-walking helpers for row
 * clicks. Every dialog follows the same pattern. A local result starts at its "no" value, and
 * button handlers set it and close the window. ShowDialog blocks until the window closes, so the
 * method then returns whatever the handlers left. Closing the window any other way, or pressing
 * Cancel, keeps the default: null, false or TableChoice.Cancel.
 */
namespace Obtalix.Ui;

using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Microsoft.Win32;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Ui.Theme;

/// <summary>หน้าต่าง Estimate Library และตัวแก้รายการที่ใช้ในนั้น.</summary>
public static partial class EstimateLibraryWindows
{
    /// <summary>
    /// Asks for a new cost category under parent and returns it, or null if the dialog is closed
    /// without a valid entry. all supplies both the parent's name and the codes that NextChild and
    /// Problem check against.
    /// </summary>
    static MasterFormatCode? FormatEditor(
        string parent, IReadOnlyList<MasterFormatCode> all, Window owner)
    {
        var glass = new GlassWindow(
            "เพิ่มหมวดต้นทุน",
            "ใต้ " + MasterFormat.Display(parent) + " " + all.FirstOrDefault(m => m.Code == parent)?.Name,
            "M12 3a9 9 0 1 0 .01 0z M9 9h4a2 2 0 0 1 0 4H9V8 M9 13h5a2 2 0 0 1 0 4H9z M11 6v2 M11 17v2",
            width: 560, height: 400);
        glass.Window.Owner = owner;
        glass.Window.ResizeMode = ResizeMode.NoResize;

        var code = new TextBox
        {
            Text = MasterFormat.NextChild(parent, all.Select(m => m.Code)) ?? string.Empty,
            MaxLength = 7,
        };
        var name = new TextBox();
        var body = new StackPanel();
        body.Children.Add(Parts.Field("รหัส 7 หลัก (2 + 3 + 2)", code));
        body.Children.Add(Parts.Gap(6));
        body.Children.Add(Parts.Field("ชื่อหมวด", name));
        glass.Body = body;

        // Assigned only inside the OK handler after validation passes, and read after ShowDialog
        // returns.
        MasterFormatCode? made = null;
        var note = GlassWindow.Note("รหัสถัดไปที่ว่างใส่ให้แล้ว แก้ได้ · เพิ่มแล้วเปลี่ยนรหัสไม่ได้ (รหัสสินค้าขึ้นต้นด้วยรหัสนี้)");
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var ok = GlassWindow.PrimaryButton("เพิ่ม");
        ok.Click += (_, _) =>
        {
            var problem = MasterFormat.Problem(code.Text.Trim(), name.Text, all);
            // On a validation problem the message goes into the footer note and the dialog stays
            // open for correction.
            if (problem is not null) { Parts.Problem(note, problem); return; }
            made = new MasterFormatCode(code.Text.Trim(), name.Text.Trim());
            glass.Close();
        };
        glass.SetFooter(note, cancel, ok);
        // Focus starts on the name because the code box is usually already filled.
        glass.Window.Loaded += (_, _) => name.Focus();
        glass.Window.ShowDialog();
        return made;
    }

    /// <summary>
    /// Asks for a new brand name and returns a Brand with a code picked from the existing brands,
    /// or null if cancelled.
    /// </summary>
    static Brand? BrandEditor(IReadOnlyList<Brand> brands, Window owner)
    {
        var glass = new GlassWindow(
            "เพิ่มแบรนด์",
            "ผู้ผลิต / ยี่ห้อ — รหัส 4 หลักอยู่ในรหัสสินค้าหลักที่ 8–11",
            "M12 3a9 9 0 1 0 .01 0z M9 9h4a2 2 0 0 1 0 4H9V8 M9 13h5a2 2 0 0 1 0 4H9z M11 6v2 M11 17v2",
            width: 520, height: 330);
        glass.Window.Owner = owner;
        glass.Window.ResizeMode = ResizeMode.NoResize;
        // The code is fixed before the dialog opens and shown in the field label, so the user
        // cannot change it.
        var code = ProductCode.NextBrand(brands);
        var name = new TextBox();
        var body = new StackPanel();
        body.Children.Add(Parts.Field("ชื่อแบรนด์ (รหัส " + code + ")", name));
        glass.Body = body;

        Brand? made = null;
        // Starts empty and serves only as the place where validation messages appear.
        var note = GlassWindow.Note(string.Empty);
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var ok = GlassWindow.PrimaryButton("เพิ่ม");
        ok.Click += (_, _) =>
        {
            var text = name.Text.Trim();
            if (text.Length == 0) { Parts.Problem(note, "ใส่ชื่อแบรนด์"); return; }
            // Duplicates are matched on the trimmed name ignoring case, so "abc" is rejected when
            // "ABC" exists, and the message names the existing brand and its code.
            var existing = brands.FirstOrDefault(
                c => string.Equals(c.Name, text, StringComparison.OrdinalIgnoreCase));
            if (existing is not null) { Parts.Problem(note, $"มีแบรนด์ {existing.Name} แล้ว (รหัส {existing.Code})"); return; }
            made = new Brand(code, text);
            glass.Close();
        };
        glass.SetFooter(note, cancel, ok);
        glass.Window.Loaded += (_, _) => name.Focus();
        glass.Window.ShowDialog();
        return made;
    }

    /// <summary>รูปสินค้าในรายการ — ถ้าไม่มีรูปไม่ต้องแสดงอะไรเลย.</summary>
    static DataGridTemplateColumn PictureColumn()
    {
        // The template binds Image.Source to each row's Picture; when that is null the cell stays
        // blank, which gives the no-picture-no-display behaviour.
        var cell = new FrameworkElementFactory(typeof(Image));
        cell.SetBinding(Image.SourceProperty, new Binding("Picture"));
        cell.SetValue(FrameworkElement.WidthProperty, 40.0);
        cell.SetValue(FrameworkElement.HeightProperty, 34.0);
        cell.SetValue(Image.StretchProperty, Stretch.Uniform);
        cell.SetValue(FrameworkElement.MarginProperty, new Thickness(2));
        return new DataGridTemplateColumn
        {
            Header = "รูป",
            Width = new DataGridLength(52),
            CellTemplate = new DataTemplate { VisualTree = cell },
            CanUserSort = false,
        };
    }

    /// <summary>
    /// Builds a read-only text column. When star is true, width is ignored and the column takes one
    /// star share of the leftover grid width.
    /// </summary>
    static DataGridTextColumn Column(string header, string path, double width, bool star = false, bool right = false)
    {
        var column = new DataGridTextColumn
        {
            Header = header,
            Binding = new Binding(path),
            Width = star ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
        };
        // Applied as ElementStyle, so trimming, margin and right alignment affect the displayed
        // cell only, not any editing element.
        var style = new Style(typeof(TextBlock));
        style.Setters.Add(new Setter(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis));
        style.Setters.Add(new Setter(FrameworkElement.MarginProperty, new Thickness(6, 4, 6, 4)));
        // right is meant for numeric columns so digits line up on the right.
        if (right) style.Setters.Add(new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right));
        column.ElementStyle = style;
        return column;
    }

    /// <summary>ปุ่มในแถบค้นหา — ไอคอน + คำ และตั้งชื่อให้โปรแกรมอ่านหน้าจอ.</summary>
    static Button IconButton(string text, string icon)
    {
        // Content is replaced by an icon-plus-text panel, so the accessible name is set explicitly
        // from text rather than taken from the content.
        var button = GlassWindow.SecondaryButton(text);
        var face = new StackPanel { Orientation = Orientation.Horizontal };
        face.Children.Add(Icons.Shape(icon, 15, Arctic.Brush("Text"), 1.6));
        face.Children.Add(new TextBlock
        {
            Text = text,
            Margin = new Thickness(7, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        button.Content = face;
        button.Margin = new Thickness(8, 0, 0, 0);
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>ช่องค้นหา — ไอคอนแว่นขยาย + ตัวบอกที่หายไปเมื่อเริ่มพิมพ์.</summary>
    static FrameworkElement SearchBox(TextBox box, string hint)
    {
        var grid = new Grid();

        grid.Children.Add(box);
        // Left padding of 30 clears the magnifier, placed at margin 10 and 15 wide; the other
        // three padding values are kept as they were.
        box.Padding = new Thickness(30, box.Padding.Top, box.Padding.Right, box.Padding.Bottom);

        var glyph = Icons.Shape(
            "M11 4a7 7 0 1 0 0.01 0z M20 20l-4-4", 15, Arctic.Brush("Muted"), 1.6);
        glyph.HorizontalAlignment = HorizontalAlignment.Left;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        glyph.Margin = new Thickness(10, 0, 0, 0);
        // Without this, clicks on the glyph would land on the icon instead of focusing the text
        // box underneath.
        glyph.IsHitTestVisible = false;
        grid.Children.Add(glyph);

        /* ตัวบอกในช่อง — IsHitTestVisible=false ให้คลิกทะลุไปถึงช่องที่พิมพ์ได้. */
        var placeholder = new TextBlock
        {
            Text = hint,
            Foreground = Arctic.Brush("Disabled"),
            Margin = new Thickness(34, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        // Visibility changes only when the text changes, so the placeholder starts visible even if
        // the box already holds text.
        box.TextChanged += (_, _) => placeholder.Visibility =
            box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Added after the box and glyph, so Grid draw order puts it on top of the text box.
        grid.Children.Add(placeholder);

        return grid;
    }

    static StackPanel Row(params UIElement[] children)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        foreach (var child in children) row.Children.Add(child);
        return row;
    }

    /// <summary>
    /// Places element in a column of grid and centres it vertically; the row is not set, so the
    /// element stays in row 0 unless the caller sets one.
    /// </summary>
    static void Cell(Grid grid, int column, FrameworkElement element)
    {
        element.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Converts a colour name or hex string to a frozen brush, or returns null on a
    /// FormatException; any other exception from the converter still propagates.
    /// </summary>
    static Brush? TryColor(string text)
    {
        try { var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(text)); brush.Freeze(); return brush; }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Parses a non-negative amount with invariant culture after stripping commas.
    /// NumberStyles.Float does not allow group separators, so "1,250.50" becomes "1250.50" and
    /// parses to 1250.50. "-5" parses, then fails the value &lt; 0 check and returns null, as does
    /// any unparsable text.
    /// </summary>
    static decimal? Money(string text)
    {
        if (!decimal.TryParse(text.Replace(",", string.Empty, StringComparison.Ordinal).Trim(),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value < 0) return null;
        return value;
    }

    static string? PickSheet(Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Filter = "Excel หรือ CSV (*.xlsx;*.csv)|*.xlsx;*.csv",
            Title = "เลือกไฟล์ที่จะนำเข้า",
        };
        // Returns the chosen path, or null when the dialog is dismissed; ShowDialog returns a
        // nullable bool, so it is compared to true.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// The csv flag adds a second filter entry, but the default file name always ends in .xlsx with
    /// today's date in yyyy-MM-dd form. Only the path is returned, so the caller learns the chosen
    /// format only from the file name.
    /// </summary>
    static string? PickSave(Window owner, string name, bool csv = false)
    {
        var dialog = new SaveFileDialog
        {
            Filter = csv
                ? "Excel (*.xlsx)|*.xlsx|CSV แบบเว็บ OBTALIX (*.csv)|*.csv"
                : "Excel (*.xlsx)|*.xlsx",
            FileName = $"{name} {DateTime.Now:yyyy-MM-dd}.xlsx",
            Title = "ส่งออกเป็น Excel",
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    /// <summary>เขียนไฟล์ ถ้าไฟล์ถูกเปิดอยู่ใน Excel ให้บอกแทนที่จะปล่อยข้อผิดพลาดทะลุ.</summary>
    static bool Write(TextBlock status, Action write)
    {
        // Runs write and reports success. IO and access errors are shown in status and return
        // false; every other exception propagates to the caller.
        try { write(); return true; }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Parts.Problem(status, "บันทึกไฟล์ไม่ได้ — ไฟล์อาจเปิดอยู่ใน Excel (" + ex.Message + ")");
            return false;
        }
    }

    /// <summary>
    /// Thai culture looked up once; GetCultureInfo returns a read-only shared instance.
    /// </summary>
    static readonly CultureInfo Th = CultureInfo.GetCultureInfo("th-TH");

    /// <summary>ยืนยันลบคำหน่วย — บอกจำนวนรหัสที่จะเปลี่ยนเสมอ.</summary>
    static bool ConfirmWordRemoval(Window owner, string word, int uses, string back)
    {
        // Confirms removing a unit word that uses codes still display; returns true only if the
        // danger button was pressed.
        var glass = new GlassWindow(
            $"ลบคำหน่วย \"{word}\"", "เปลี่ยนหน่วยของรหัสในคลังด้วย",
            "M5 7h14 M10 7V4h4v3 M7 7l1 13h8l1-13", width: 480, height: 260);
        glass.Window.Owner = owner;
        glass.Body = new TextBlock
        {
            Text = $"รหัส {uses:N0} รหัสที่แสดงหน่วยเป็น \"{word}\" จะเปลี่ยนเป็น \"{back}\""
                + " (หน่วยของ Primary) และคำนี้จะหายจากรายการ",
            TextWrapping = TextWrapping.Wrap,
        };
        var go = false;
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var ok = UninstallDialog.DangerButton($"ลบและเปลี่ยน {uses:N0} รหัส");
        ok.Click += (_, _) => { go = true; glass.Close(); };
        glass.SetFooter(null, cancel, ok);
        glass.Window.ShowDialog();
        return go;
    }

    /// <summary>What to do with a project's own Assembly Code table when the library's goes in.</summary>
    private enum TableChoice { Replace, Append, Cancel }

    /// <summary>โปรเจกต์มีตารางอยู่แล้ว — นำเข้าแล้วจะเอา OBTALIX ไปแทน หรือเก็บของเดิมไว้ด้วย.</summary>
    static TableChoice AskReplaceOrAppend(Window owner, string project, ProjectTableAsk ask)
    {
        // Returns Replace, Append or Cancel. The starting value is Cancel, so closing the window
        // without a button counts as Cancel.
        var glass = new GlassWindow(
            "นำเข้า Assembly Code เข้า Project", project,
            "M5 3h14v18H5z M9 8h6 M9 12h6 M9 16h3", width: 640, height: 360);
        glass.Window.Owner = owner;
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = "โปรเจกต์นี้มีตาราง Assembly Code อยู่แล้ว จะทำอย่างไรกับของเดิม",
            TextWrapping = TextWrapping.Wrap,
            FontWeight = FontWeights.Medium,
        });
        body.Children.Add(Parts.Gap(10));
        body.Children.Add(new TextBlock { Text = ask.Current, TextWrapping = TextWrapping.Wrap });
        body.Children.Add(Parts.Gap(6));
        /* สีเตือนเฉพาะกรณีจะสูญ — ถ้าของเดิมยังอยู่ครบใช้สีปกติ. */
        body.Children.Add(new TextBlock
        {
            Text = ask.Types,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Arctic.Brush(ask.Warn ? "Warning" : "Muted"),
        });
        body.Children.Add(Parts.Gap(12));
        body.Children.Add(new TextBlock
        {
            Text = "แทนที่ = ใช้รหัส OBTALIX อย่างเดียว · ต่อท้าย = เก็บรหัสเดิมไว้ทั้งหมดแล้วเพิ่มรหัส OBTALIX"
                + " (รหัสซ้ำใช้ชื่อของ OBTALIX)",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Arctic.Brush("Muted"),
        });
        glass.Body = body;

        var choice = TableChoice.Cancel;
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var append = GlassWindow.SecondaryButton("ต่อท้ายของเดิม");
        append.Click += (_, _) => { choice = TableChoice.Append; glass.Close(); };
        var replace = GlassWindow.PrimaryButton("แทนที่");
        replace.Click += (_, _) => { choice = TableChoice.Replace; glass.Close(); };
        glass.SetFooter(null, cancel, append, replace);
        glass.Window.ShowDialog();
        return choice;
    }

    static bool ConfirmImport(Window owner, string title, string path, int rows, IReadOnlyList<string> problems)
    {
        // The window is taller when problems exist, to make room for the scrollable list.
        var glass = new GlassWindow(title, path, "M12 16V4 M7 9l5-5 5 5 M5 20h14", width: 620, height: problems.Count > 0 ? 520 : 330);
        glass.Window.Owner = owner;
        var body = new StackPanel();
        body.Children.Add(new TextBlock
        {
            Text = rows == 0
                ? "ไม่มีแถวที่นำเข้าได้"
                : $"พร้อมนำเข้า {rows:N0} แถว — รหัสที่มีอยู่แล้วจะถูกแทนด้วยค่าจากไฟล์ รหัสใหม่จะถูกเพิ่ม",
            TextWrapping = TextWrapping.Wrap,
        });
        if (problems.Count > 0)
        {
            body.Children.Add(Parts.Gap(10));
            // The label counts every problem, but the list below shows at most the first 200, one
            // per line.
            body.Children.Add(GlassWindow.Label($"ข้ามหรือปรับ {problems.Count:N0} จุด"));
            var box = new ScrollViewer { MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            box.Content = new TextBlock
            {
                Text = string.Join("\n", problems.Take(200)),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Margin = new Thickness(6),
            };
            body.Children.Add(Parts.Card(box));
        }
        glass.Body = body;

        var go = false;
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var ok = GlassWindow.PrimaryButton("นำเข้า");
        // With zero importable rows the import button is disabled, leaving only cancel, so the
        // method returns false.
        ok.IsEnabled = rows > 0;
        ok.Click += (_, _) => { go = true; glass.Close(); };
        glass.SetFooter(null, cancel, ok);
        glass.Window.ShowDialog();
        return go;
    }

    /// <summary>ความกว้างตัวเลือก Assembly Code ใน dialog สินค้า — จำไว้ระหว่างเปิดปิด เหมือน DataGrid ในตาราง.</summary>
    static double _assemblyTreeWidth = 560;

    /// <summary>รหัสที่เก็บใน Tag ของแถวใต้จุดที่คลิก — คลิกบนปุ่มไม่นับ.</summary>
    internal static string? RowCodeAt(object source)
    {
        // Walks up from the clicked element until a ListBox or the root. Visual and Visual3D nodes
        // use the visual tree; others, such as text elements that are not visuals, use the logical
        // tree.
        for (var node = source as DependencyObject;
             node is not null and not ListBox;
             node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            // A button anywhere above the click means the click belongs to that button, not to row
            // selection.
            if (node is ButtonBase) return null;
            // The first Grid whose Tag is a string gives the row code; Grids with other tags are
            // passed over.
            if (node is Grid { Tag: string code }) return code;
        }
        return null;
    }

    /// <summary>
    /// Selects the Choice whose Code equals code. The current selection is left alone when code is
    /// null, the source is not a Choice sequence, or nothing matches.
    /// </summary>
    internal static void SelectChoice(ComboBox box, string? code)
    {
        if (code is null) return;
        if (box.ItemsSource is not IEnumerable<Choice> choices) return;
        var match = choices.FirstOrDefault(c => c.Code == code);
        if (match is not null) box.SelectedItem = match;
    }

    /// <summary>ไฟล์รูปที่ลากมาวาง — ถ้าไม่ใช่รูปคืน null.</summary>
    internal static string? DroppedPicture(DragEventArgs e)
    {
        // Only the first dropped file is checked and returned; the others are ignored. A drop
        // without file data fails the pattern and returns null.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] { Length: > 0 } files
            || !ProductImages.IsPicture(files[0])) return null;
        return files[0];
    }

    private sealed partial record FormatRow(MasterFormatCode Item, int Depth, bool HasChildren, bool Open)
    {
        /// <summary>
        /// Code, Text and Expanded forward Item and Open under the names that bindings use.
        /// </summary>
        public string Code => Item.Code;
        public string Text => Item.Name;
        public bool Expanded => Open;
    }
}
