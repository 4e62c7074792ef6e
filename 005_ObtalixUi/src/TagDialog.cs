/*
 * Builds a window where the user picks views, or just the current view, and for each tag category
 * decides whether to tag it and with which tag type. It then passes the chosen view ids and a
 * category-to-type-id map to the caller's callback. Show builds the window and displays it without
 * waiting for it to close, while Build returns the window itself. The run button checks both
 * selections and reports a problem in the footer note instead of closing; only when both are set
 * does it close the window and call onRun.
 */
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Sheets;
using Obtalix.Core.Tags;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// วิว × หมวด × tag type — pick views across drawing typologies, tag the categories,
/// pick each category's tag type, then add only what is untagged.
public static class TagDialog
{
    public static void Show(IReadOnlyList<ViewCandidate> views,
        IReadOnlyList<TagCategoryState> categories, CurrentViewChoice current, nint owner,
        Action<IReadOnlyList<string>, IReadOnlyDictionary<TagCategory, string>> onRun)
        => Build(views, categories, current, owner, onRun).Show();

    internal static Window Build(IReadOnlyList<ViewCandidate> views,
        IReadOnlyList<TagCategoryState> categories, CurrentViewChoice current,
        nint owner, Action<IReadOnlyList<string>, IReadOnlyDictionary<TagCategory, string>> onRun)
    {
        // onRun is checked here because it is only invoked later from the button click, where a
        // null would fail far from where it was passed in.
        ArgumentNullException.ThrowIfNull(onRun);
        var glass = new GlassWindow("ใส่ tag",
            "ประตู หน้าต่าง ห้อง และผนัง ในหลายวิวพร้อมกัน · ใส่เฉพาะที่ยังไม่มี tag · Ctrl+Z ครั้งเดียวย้อนได้หมด",
            "M3 12V4h8l10 10-8 8z M7.5 7.5h.01", 940, 660, owner);

        var picker = new ViewPicker(views, _ => true, view => view.Name);

        // "ใส่เฉพาะวิวปัจจุบัน" — the quickest way to tag what the designer is looking at.
        var onlyCurrent = new CheckBox { Content = current.GlobalId != null
                ? "เฉพาะวิวปัจจุบัน — " + current.Name
                : "วิวปัจจุบัน (" + current.Name + ") ใส่ tag ไม่ได้ — เลือกวิวจากรายการด้านบน",
            IsChecked = current.GlobalId != null, IsEnabled = current.GlobalId != null };
        // While the current-view box is ticked, the view picker is disabled, since its ticks are
        // ignored in that case; calling Lock once here sets that state before any click.
        void Lock() => picker.Control.IsEnabled = onlyCurrent.IsChecked != true;
        onlyCurrent.Click += (_, _) => Lock();
        Lock();

        // Per category: tick · tag type · why-not.
        var rows = categories.Select(state =>
        {
            // Unavailable categories start unticked and disabled, with their type box disabled
            // too, so they can never reach the result.
            var tick = new CheckBox { Content = TagRules.Name(state.Category), IsChecked = state.Available,
                IsEnabled = state.Available, FontWeight = FontWeights.Medium,
                Margin = new Thickness(0, 0, 0, 6) };
            var types = new ComboBox
            {
                ItemsSource = state.Types, DisplayMemberPath = nameof(TagTypeOption.Name),
                // The type marked as the category's default is preselected.
                SelectedItem = state.Types.FirstOrDefault(type => type.GlobalId == state.DefaultTypeId),
                IsEnabled = state.Available,
                Margin = new Thickness(28, 0, 0, 0),
            };
            // Unticking disables the type box but keeps its selection; the run handler filters on
            // the tick, so that leftover selection is ignored.
            tick.Click += (_, _) => types.IsEnabled = tick.IsChecked == true;
            // The reason line takes up space only when WhyNot is set.
            var reason = new TextBlock { Text = state.WhyNot ?? "", FontSize = 12, TextWrapping = TextWrapping.Wrap,
                Foreground = Arctic.Brush("Muted"), Margin = new Thickness(28, 4, 0, 0),
                Visibility = state.WhyNot == null ? Visibility.Collapsed : Visibility.Visible };
            return (state, tick, types, reason);
        }).ToList();

        var options = new StackPanel();
        options.Children.Add(GlassWindow.Label("หมวดที่จะ tag และ tag type"));
        foreach (var row in rows)
        {
            var panel = new StackPanel { Margin = new Thickness(0, 6, 0, 12) };
            panel.Children.Add(row.tick);
            panel.Children.Add(row.types);
            panel.Children.Add(row.reason);
            options.Children.Add(panel);
        }

        glass.Body = Parts.Columns(
            Parts.ListColumn("วิว (แปลน · รูปตัด · รูปด้าน)", Parts.Card(picker.Control), onlyCurrent),
            options);

        var note = GlassWindow.Note("ประตู/หน้าต่าง = แปลน รูปตัด รูปด้าน · ผนัง = แปลน รูปตัด · ห้อง = แปลน");
        var run = GlassWindow.PrimaryButton("ใส่ tag");
        run.Click += (_, _) =>
        {
            // The current view wins only when it is ticked and has an id; for example, ticked with
            // id "A" gives ["A"] whatever the picker holds.
            var chosen = onlyCurrent.IsChecked == true && current.GlobalId != null
                ? new List<string> { current.GlobalId }
                : picker.Chosen.Select(view => view.GlobalId).ToList();
            // A ticked category with no selected type, for example when no type matched the
            // default, is dropped; if every ticked one is dropped, the dialog reports that no
            // category was chosen.
            var typeByCategory = rows
                .Where(row => row.tick.IsChecked == true && row.types.SelectedItem is TagTypeOption)
                .ToDictionary(row => row.state.Category, row => ((TagTypeOption)row.types.SelectedItem!).GlobalId);
            var problem = chosen.Count == 0 ? "ยังไม่ได้เลือกวิว — ติ๊กอย่างน้อยหนึ่งวิวจากรายการทางซ้าย"
                : typeByCategory.Count == 0 ? "ยังไม่ได้เลือกหมวด — ติ๊กอย่างน้อยหนึ่งหมวดทางขวา" : null;
            // The window stays open and the message goes into the footer note so the user can
            // correct the selection.
            if (problem != null) { Parts.Problem(note, problem); return; }
            // The window closes before onRun runs, so the callback works with the dialog already
            // dismissed.
            glass.Close();
            onRun(chosen, typeByCategory);
        };
        glass.SetFooter(note, run);
        return glass.Window;
    }
}
