/*
 * Builds one editing control for each permit field and pairs it with a reader closure that copies
 * the control's current value into a PermitData through With. Grid calls Input for every field,
 * stacks each control under a muted label in a two-column layout and appends the readers in field
 * order. Callers later run those readers in turn over a PermitData to collect the edits, and each
 * reader touches only its own keys. The date kind writes invariant "yyyy-MM-dd" text, and a
 * cleared picker or radio group writes an empty string.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>The concrete input control for each FieldInput kind, bound to a
/// PermitData, plus a reader that pulls the value back out. The date input
/// stores "yyyy-MM-dd".</summary>
internal static class PermitInputs
{
    /// Builds the input for one field. The returned function reads the control
    /// back into a PermitData (with = data, so unknown data survives unchanged).
    public static (UIElement Element, Func<PermitData, PermitData> Read) Input(
        PermitField field, PermitData data, ProjectInfoValues project, bool focus = false)
    {
        // Any input kind other than Date, Choice or SameAs falls through to the plain text box in
        // the default branch.
        switch (field.Input)
        {
            case FieldInput.Date:
                var picker = new DatePicker
                {
                    // Thai display language for the picker.
                    Language = System.Windows.Markup.XmlLanguage.GetLanguage("th-TH"),
                };
                // With no stored date the picker starts empty. A stored date becomes a DateTime at
                // midnight.
                if (FormFill.Date(data) is { } value)
                    picker.SelectedDate = value.ToDateTime(TimeOnly.MinValue);
                var todayButton = GlassWindow.SecondaryButton("วันนี้", false);
                todayButton.Margin = new Thickness(8, 0, 0, 0); // the gap after the picker
                todayButton.Click += (_, _) => picker.SelectedDate = DateTime.Today;
                var row = new DockPanel();
                // The dock is set before the children are added. The picker is added last, so as
                // the DockPanel's last child it fills the space left of the button.
                DockPanel.SetDock(todayButton, Dock.Right);
                row.Children.Add(todayButton);
                row.Children.Add(picker);
                // Invariant culture keeps the stored text independent of the Thai display language
                // and of the machine's culture.
                return (row, d => d.With(field.Key,
                    picker.SelectedDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty));

            case FieldInput.Choice:
                // Options are matched by exact string equality, so a stored value that matches no
                // option leaves every radio unchecked.
                var current = data.Get(field.Key);
                var panel = new StackPanel();
                // The group name includes the field key, so choice fields placed in the same grid
                // keep separate selections.
                var radios = field.Options.Select(o => new RadioButton
                {
                    Content = o.Label,
                    GroupName = "choice-" + field.Key,
                    IsChecked = o.Value == current,
                    Margin = new Thickness(0, 0, 0, 6),
                    Tag = o.Value,
                }).ToList();
                radios.ForEach(r => panel.Children.Add(r));
                return (panel, d => d.With(field.Key,
                    radios.FirstOrDefault(r => r.IsChecked == true)?.Tag as string ?? string.Empty));

            case FieldInput.SameAs:
                // An unset flag counts as ticked, so a new form starts with the derived value.
                var same = data.Flag(field.SameAsKey, whenUnset: true);
                var toggle = new CheckBox { Content = field.SameAsText, IsChecked = same, Margin = new Thickness(0, 0, 0, 8) };
                // The reference resolved for the box depends on the key. For example,
                // "land.owner_name" resolves "=land_owner", and every unlisted key uses
                // "=applicant".
                var derived = field.Key switch
                {
                    "owner.name" => "=owner",
                    "land.owner_name" => "=land_owner",
                    _ => "=applicant",
                };
                var box = new TextBox
                {
                    Text = same ? FormFill.Resolve(derived, data, project) : data.Get(field.Key),
                    IsEnabled = !same,
                };
                toggle.Click += (_, _) =>
                {
                    // Re-ticking resolves against the data captured when the control was built,
                    // with the flag forced on. Unticking keeps the resolved text as a starting
                    // point and moves focus to the box.
                    box.IsEnabled = !toggle.IsChecked.GetValueOrDefault();
                    if (toggle.IsChecked.GetValueOrDefault())
                        box.Text = FormFill.Resolve(derived, data.With(field.SameAsKey, "true"), project);
                    else box.Focus();
                };
                var stack = new StackPanel();
                stack.Children.Add(toggle);
                stack.Children.Add(box);
                // The owner name says where it is edited.
                if (field.Key == "owner.name")
                    stack.Children.Add(GlassWindow.Note("ชื่อลูกค้าแก้ที่คำสั่ง ข้อมูลโครงการ"));
                // The flag is always written. While it is on, the field's own key is left as it is
                // in d.
                return (stack, d =>
                {
                    var on = toggle.IsChecked.GetValueOrDefault();
                    d = d.With(field.SameAsKey, on ? "true" : "false");
                    return on ? d : d.With(field.Key, box.Text);
                });

            default:
                var text = new TextBox { Text = data.Get(field.Key) };
                // Focus waits for Loaded because a control that is not yet in the visual tree
                // cannot take focus.
                if (focus) text.Loaded += (_, _) => { text.Focus(); text.SelectAll(); };
                return (text, d => d.With(field.Key, text.Text));
        }
    }

    /// Renders fields in a two-column grid, built fresh from the per-form data,
    /// and collects the readers. Optional `labels` record each field's label
    /// TextBlock by key so callers can restyle it.
    public static Grid Grid(IEnumerable<PermitField> fields, PermitData data,
                                  ProjectInfoValues project,
                                  List<Func<PermitData, PermitData>> readers,
                                  IDictionary<string, TextBlock>? labels = null)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        int i = 0;
        foreach (var field in fields)
        {
            // Grid never passes focus, so none of its text boxes takes focus on load.
            var (element, read) = Input(field, data, project);
            readers.Add(read);
            var cell = new StackPanel { Margin = new Thickness(0, 0, 16, 12) };
            var label = new TextBlock
            {
                Text = field.Label, FontSize = 12, Foreground = Arctic.Brush("Muted"),
                Margin = new Thickness(0, 0, 0, 4),
                Tag = field.Label, // the label's original text
            };
            // If two fields share a key, the later label replaces the earlier one in the map.
            if (labels is not null) labels[field.Key] = label;
            cell.Children.Add(label);
            cell.Children.Add(element);
            // A new auto-height row starts at every even index. For example, five fields give
            // three rows, and the last row uses only the left column.
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            System.Windows.Controls.Grid.SetRow(cell, i / 2);
            System.Windows.Controls.Grid.SetColumn(cell, i % 2);
            grid.Children.Add(cell);
            i++;
        }
        return grid;
    }
}
