/*
 * Shows a dialog for creating or editing a user cut-fill theme, with a name field, fill and line
 * colour fields, and a sample border painted live from the colour text. A null editing name means
 * create mode; otherwise the dialog edits that theme and adds a delete button. Save checks the
 * name with CutThemes.Problem and both colours with Rgb.TryParse, shows the first failure in the
 * footer note, and otherwise raises Saved with the new theme and the original name, then closes.
 * The dialog stores nothing itself; persisting the theme is left to the Saved and Removed
 * handlers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Views;
using Obtalix.Ui.Theme;


namespace Obtalix.Ui;

// สร้าง/แก้เฉดของตัวเอง พร้อมกรอบตัวอย่าง
public sealed class CutThemeEditor
{
    readonly GlassWindow _glass;
    readonly TextBox _name, _fill, _line;
    readonly Border _sample = new()
    {
        Width = 120,
        Height = 56,
        BorderThickness = new Thickness(4),
        CornerRadius = new CornerRadius(2),
        Margin = new Thickness(0, 14, 0, 0),
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    readonly TextBlock _note = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// Passed with _editing to the name check, so the theme being edited can keep its own name.
    /// </summary>
    readonly IReadOnlyList<CutTheme> _own;
    readonly string _editing;

    public event System.Action<CutTheme, string> Saved; // (เฉด, ชื่อเดิม/null=สร้าง)
    public event System.Action<string> Removed;

    public CutThemeEditor(
        CutTheme start,
        IReadOnlyList<CutTheme> own,
        string editing,
        nint owner
    )
    {
        _own = own;
        _editing = editing;
        _glass = new GlassWindow(
            editing == null ? "สร้างเฉดของตัวเอง" : "แก้เฉดของตัวเอง",
            "Cut Fill · ใช้ได้ทุกโปรเจกต์ในเครื่องนี้",
            "M3 8h18v12H3z M5 4h14v4 M9 13h6",
            width: 460,
            height: 480,
            owner: owner
        );
        _glass.SetHeaderIcon(RibbonIcons.Draw("CutFill"));
        // When creating, the default name is the start theme's name plus a suffix; either way,
        // start supplies the initial colours.
        _name = Kit.Field(editing ?? start.Name + " (ของฉัน)", 220);
        var (fill, fillBox) = ColourPicker.Field(start.Fill.Hex, 110, "สีถม");
        var (line, lineBox) = ColourPicker.Field(start.Line.Hex, 110, "สีเส้นตัด");
        _fill = fillBox;
        _line = lineBox;

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        AddRow(grid, "ชื่อเฉด", _name);
        AddRow(grid, "สีถม", fill);
        AddRow(grid, "สีเส้นตัด", line);

        var stack = new StackPanel();
        stack.Children.Add(grid);
        stack.Children.Add(_sample);
        stack.Children.Add(
            new TextBlock
            {
                Text = "คลิกวงกลมสีเพื่อเลือกจากพาเลต หรือพิมพ์รหัสสี เช่น #2E3A6E · กรอบตัวอย่าง = หน้าตัดที่จะเห็นในวิว 3D",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
            }
        );
        _glass.Body = stack;

        // Repaints the sample on every keystroke; text that does not parse shows as transparent
        // rather than an error.
        _fill.TextChanged += delegate
        {
            ShowSample();
        };
        _line.TextChanged += delegate
        {
            ShowSample();
        };
        // Paints the sample once for the starting colours, since TextChanged has not fired yet.
        ShowSample();

        var buttons = new List<Button>();
        if (editing != null)
        {
            var remove = Kit.Delete("ลบเฉด " + editing, 20);
            remove.Click += delegate
            {
                // Raises Removed with the original name and closes straight away; this dialog asks
                // for no confirmation.
                Removed?.Invoke(editing);
                _glass.Close();
            };
            buttons.Add(remove);
        }
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", true);
        cancel.Click += delegate
        {
            _glass.Close();
        };
        var save = GlassWindow.PrimaryButton("บันทึกเฉด");
        save.Click += delegate
        {
            Save();
        };
        buttons.Add(cancel);
        buttons.Add(save);
        _glass.SetFooter(_note, buttons.ToArray());
    }

    public void Show()
    {
        _glass.Show();
    }

    void Save()
    {
        // The name is checked first, and the first failure stops saving with the dialog left open.
        var problem = CutThemes.Problem(_name.Text, _own, _editing);
        if (problem != null)
        {
            Parts.Problem(_note, problem);
            return;
        }
        // Both colour fields are checked in order, fill then line, and only the first invalid one
        // is reported.
        foreach (var box in new[] { _fill, _line })
        {
            if (!Rgb.TryParse(box.Text, out _))
            {
                Parts.Problem(_note, "รหัสสีไม่ถูกต้อง: " + box.Text + " (เช่น #2E3A6E)");
                return;
            }
        }
        // Parse cannot fail here because TryParse has just succeeded for both fields; _editing is
        // null in create mode.
        Saved?.Invoke(new CutTheme(_name.Text, Rgb.Parse(_fill.Text), Rgb.Parse(_line.Text)), _editing);
        _glass.Close();
    }

    void ShowSample()
    {
        _sample.Background = Brush(_fill.Text);
        _sample.BorderBrush = Brush(_line.Text);
    }

    static Brush Brush(string hex)
    {
        // Any text that does not parse gives a transparent brush, so a half-typed code clears the
        // sample instead of throwing.
        return Rgb.TryParse(hex, out var c)
            ? new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B))
            : new SolidColorBrush(Colors.Transparent);
    }

    static void AddRow(Grid grid, string label, UIElement field)
    {
        // The new row's index is the current row count, so each call appends below the last; the
        // label goes in column 0 and the field in column 1, cast to FrameworkElement for its
        // margin.
        var row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var l = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6) };
        Grid.SetRow(l, row);
        grid.Children.Add(l);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, 1);
        ((FrameworkElement)field).Margin = new Thickness(0, 6, 0, 6);
        grid.Children.Add(field);
    }
}
