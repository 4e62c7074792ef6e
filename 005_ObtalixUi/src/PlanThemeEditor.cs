/*
 * Builds a glass dialog where the user names a custom plan theme and sets its six colours, then
 * reports the result through events. The constructor fills a grid with a name row and one
 * colour-picker row per key, and keeps each picker's text box in a dictionary under that key. Save
 * checks the name first, then parses each colour box; any failure shows a message in the footer
 * note and leaves the window open. On success it raises Saved with the new theme and the edited
 * name, then closes; the delete button, shown only when editing, raises Removed instead.
 */
using System.Windows;
using System.Windows.Controls;

using Obtalix.Core.Views;
using Obtalix.Ui.Theme;

using static Obtalix.Ui.Theme.Arctic;
using static Obtalix.Ui.Theme.Kit;
using static Obtalix.Ui.Theme.Parts;
using static Obtalix.Ui.Theme.RibbonIcons;

namespace Obtalix.Ui;

/// <summary>
/// The custom theme editor: a name and the plan colours, each checked before the theme is saved.
/// </summary>
public sealed class PlanThemeEditor
{
    private readonly GlassWindow _glass;
    private readonly TextBox _name;
    private readonly Dictionary<string, TextBox> _rows = new();
    private readonly TextBlock _note = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap };
    private readonly IReadOnlyList<PlanTheme> _own;
    /// <summary>
    /// Null when creating a new theme; otherwise the existing theme's name, which is passed to name
    /// validation and to both events.
    /// </summary>
    private readonly string? _editing;

    public PlanThemeEditor(PlanTheme start, IReadOnlyList<PlanTheme> own, string? editing, IntPtr owner)
    {
        _own = own;
        _editing = editing;
        _glass = new GlassWindow(editing == null ? "สร้างเฉดของตัวเอง" : "แก้เฉดของตัวเอง",
            "Plan Legend · ใช้ได้ทุกโปรเจกต์ในเครื่องนี้",
            "M3 8h18v12H3z M5 4h14v4 M9 13h6",
            520, 560, owner);
        _glass.SetHeaderIcon(RibbonIcons.Draw("PlanLegend"));

        // An edited theme starts with its current name, while a new one starts from the base
        // theme's name plus a suffix.
        _name = Field(editing ?? start.Name + " (ของฉัน)");

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        AddRow(grid, "ชื่อเฉด", _name);

        // These keys must match the ones Save reads back from its colours dictionary, or the
        // indexer lookup there throws.
        var fields = new (string Key, string Label, Rgb Value)[]
        {
            ("wall", "ผนัง · เสา", start.Wall), ("floor", "พื้น · ห้อง", start.Floor),
            ("furniture", "เฟอร์นิเจอร์", start.Furniture), ("ground", "นอกอาคาร", start.Ground),
            ("tree", "ต้นไม้ (อ่อน)", start.Tree), ("treeDark", "ต้นไม้ (เข้ม)", start.TreeDark),
        };
        foreach (var (key, label, value) in fields)
        {
            var (row, box) = ColourPicker.Field(value.Hex, 110, label);
            _rows[key] = box;
            AddRow(grid, label, row);
        }

        var content = new StackPanel();
        content.Children.Add(grid);
        content.Children.Add(new TextBlock
        {
            Text = "คลิกวงกลมสีเพื่อเลือกจากพาเลต หรือพิมพ์รหัสสี เช่น #24476B · ตัวอักษร สัญลักษณ์ Dimension Grid เป็นสีดำเสมอ",
            FontSize = 12, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0),
        });
        _glass.Body = content;

        var actions = new List<Button>();
        if (editing != null)
        {
            var delete = Delete("ลบเฉด " + editing);
            // Removed receives the original name, not the text currently in the name box.
            delete.Click += (_, _) => { Removed?.Invoke(editing); _glass.Close(); };
            actions.Add(delete);
        }
        var cancel = GlassWindow.SecondaryButton("ยกเลิก");
        cancel.Click += (_, _) => _glass.Close();
        var save = GlassWindow.PrimaryButton("บันทึกเฉด");
        save.Click += (_, _) => Save();
        actions.Add(cancel);
        actions.Add(save);
        _glass.SetFooter(_note, actions.ToArray());
    }

    /// <summary>The theme was saved; carries the old name so a rename replaces cleanly.</summary>
    public event Action<PlanTheme, string?>? Saved;

    /// <summary>The custom theme was removed.</summary>
    public event Action<string>? Removed;

    public void Show() => _glass.Show();

    private void Save()
    {
        // The name is validated against the user's own themes, with the edited name passed so that
        // keeping it unchanged can be allowed.
        var problem = PlanThemes.Problem(_name.Text, _own, _editing);
        if (problem != null) { Problem(_note, problem); return; }

        var colours = new Dictionary<string, Rgb>();
        // The first box that fails to parse stops the save, so the note names only that value and
        // later boxes are not checked.
        foreach (var (key, box) in _rows)
            if (!Rgb.TryParse(box.Text, out var rgb))
            {
                Problem(_note, $"รหัสสีไม่ถูกต้อง: {box.Text} (เช่น #24476B)");
                return;
            }
            else colours[key] = rgb;

        // The name is validated as typed but stored trimmed.
        var theme = new PlanTheme(_name.Text.Trim(),
            colours["wall"], colours["floor"], colours["furniture"],
            colours["ground"], colours["tree"], colours["treeDark"]);

        // The second argument is null for a new theme, or the old name, so a listener can replace
        // the theme even after a rename.
        Saved?.Invoke(theme, _editing);
        _glass.Close();
    }

    private static void AddRow(Grid grid, string label, UIElement field)
    {
        // The new row's index is the row count before adding, so each call appends below the last:
        // the name row is 0 and the first colour row is 1.
        int row = grid.RowDefinitions.Count;
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var text = new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 0, 6) };
        Grid.SetRow(text, row);
        grid.Children.Add(text);
        Grid.SetRow(field, row);
        Grid.SetColumn(field, 1);
        ((FrameworkElement)field).Margin = new Thickness(0, 6, 0, 6);
        grid.Children.Add(field);
    }
}
