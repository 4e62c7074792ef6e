/*
 * Shows a modal dialog where the user edits legend rows, each a free label paired with a parameter
 * choice. It returns the edited list on apply, or null otherwise. The local AddLine builds each
 * row's line and registers its editors in a shared list that the apply handler later reads. Remove
 * and reset change that list and the visible panel together so they stay aligned. Next to each
 * choice, a preview shows the value the sample opening type would give.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using Obtalix.Core.Families;
using Obtalix.Core.Legends;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>Maps each legend table row to the opening parameter it reads
/// from. Labels are free, and the defaults are only a starting point.</summary>
internal static class LegendRowsDialog
{
    /// <summary>
    /// Key is null for the not-shown entry. ToString returns Name, which gives the combo box its
    /// display text.
    /// </summary>
    private sealed record Choice(string? Key, string Name)
    {
        public override string ToString() => Name;
    }

    /// <summary>
    /// Returns null on cancel or window close. On apply it returns a list, which may be empty.
    /// </summary>
    public static IReadOnlyList<LegendRow>? Ask(Window owner, IReadOnlyList<LegendRow> rows,
                                                IReadOnlyList<ParameterColumn> columns, OpeningType? sample)
    {
        var glass = new GlassWindow("จับคู่ตาราง", "แต่ละแถวอ่านจากพารามิเตอร์ไหนของ type · ค่าว่างแสดง \"-\" · จำไว้ใช้ครั้งต่อไป",
            "M3 5h18v16H3z M6 8h5v10H6z M8.5 8v10 M14 8h4v4h-4z M14 15h4 M14 18h3", 760, 600,
            new WindowInteropHelper(owner).Handle, false);

        // Every parameter the table knows, plus the computed size.
        var choices = new List<Choice> { new(null, "— ไม่แสดง"), new("kh:size", "Width x Height (อัตโนมัติ)") };
        // The two fixed choices come before the table's columns.
        choices.AddRange(columns.Select(column => new Choice(column.Key, column.Name)));

        var editors = new List<(TextBox Label, ComboBox Parameter, FrameworkElement Line)>();
        var list = new StackPanel();

        void AddLine(LegendRow row)
        {
            var label = new TextBox { Text = row.Label, Width = 170, Margin = new Thickness(0, 0, 8, 0) };
            // A row whose key matches no choice falls back to choices[0], the null-key entry, so
            // an unknown saved key shows as not displayed.
            var parameter = new ComboBox { ItemsSource = choices, SelectedItem = choices.FirstOrDefault(choice => choice.Key == row.ParameterKey) ?? choices[0], Width = 260, Margin = new Thickness(0, 0, 8, 0) };
            var sampleText = new TextBlock { FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Width = 160, TextTrimming = TextTrimming.CharacterEllipsis };

            void ShowValue()
            {
                // With no sample the preview stays empty. Otherwise a throwaway row with an empty
                // label and the selected key is evaluated, so the preview follows the combo box
                // before anything is applied.
                sampleText.Text = sample is null ? ""
                    : LegendRows.ValueOf(sample, new LegendRow("", (parameter.SelectedItem as Choice)?.Key));
            }
            parameter.SelectionChanged += (_, _) => ShowValue();
            ShowValue();

            var line = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 6),
            };
            line.Children.Add(label);
            line.Children.Add(parameter);
            line.Children.Add(sampleText);

            // Remove compares the tuple's elements. Each line has its own TextBox and ComboBox, so
            // it removes only this line's entry.
            var entry = (label, parameter, (FrameworkElement)line);
            var remove = GlassWindow.SecondaryButton("×", isCancel: false);
            remove.Click += (_, _) =>
            {
                editors.Remove(entry);
                list.Children.Remove(line);
            };
            line.Children.Add(remove);

            editors.Add(entry);
            list.Children.Add(line);
        }

        foreach (var row in rows)
            AddLine(row);

        // Add and reset sit on one line under the list.
        var add = GlassWindow.SecondaryButton("+ เพิ่มแถว", isCancel: false);
        add.Click += (_, _) => AddLine(new LegendRow("แถวใหม่", null));

        var reset = GlassWindow.SecondaryButton("คืนค่าตั้งต้น", isCancel: false);
        reset.Click += (_, _) =>
        {
            // Both the editors and the panel are cleared before the defaults are added, so apply
            // never reads rows that are no longer shown.
            editors.Clear();
            list.Children.Clear();
            foreach (var row in LegendRows.Defaults)
                AddLine(row);
        };

        var decisions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 10, 0, 0),
        };
        decisions.Children.Add(add);
        decisions.Children.Add(new Border { Width = 8 });
        decisions.Children.Add(reset);

        glass.Body = Parts.ListColumn(
            "แถวในตาราง",
            Parts.Card(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }),
            decisions);

        var note = GlassWindow.Note(sample is null ? "แถว · พารามิเตอร์"
                                                   : "แถว · พารามิเตอร์ · ตัวอย่างจาก " + sample.TypeMark);

        // Stays null unless apply runs, so cancel and closing the window both return null.
        IReadOnlyList<LegendRow>? result = null;
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var apply = GlassWindow.PrimaryButton("ใช้แถวชุดนี้");
        apply.Click += (_, _) =>
        {
            // Rows with blank or whitespace labels are dropped, and the kept labels are trimmed.
            // Order follows the editors list, so three lines with one blank label give two rows in
            // their on-screen order.
            result = editors
                .Where(editor => !string.IsNullOrWhiteSpace(editor.Label.Text))
                .Select(editor => new LegendRow(editor.Label.Text.Trim(), (editor.Parameter.SelectedItem as Choice)?.Key))
                .ToList();
            glass.Close();
        };
        glass.SetFooter(note, [cancel, apply]);

        // ShowDialog blocks until the window closes, so result is already set when it is returned.
        glass.Window.ShowDialog();
        return result;
    }
}
