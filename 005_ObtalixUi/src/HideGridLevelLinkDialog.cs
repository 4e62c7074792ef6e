using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.GridLevels;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Hide Grid&amp;Level Link: the views of this file by group, ticked for the change, and what to hide
/// in them — the linked files' grids in plans, their grids and levels in elevations and sections.
/// The host reads the views again and applies; the window stays open for the next change.
/// </summary>
public static class HideGridLevelLinkDialog
{
    public static void Show(IReadOnlyList<string> links, IReadOnlyList<DatumView> views, nint owner,
        Action<IReadOnlyList<string>, HideChoice> apply)
    {
        var glass = new GlassWindow("Hide Grid&Level Link", "ซ่อนหรือแสดงกริด/ระดับของไฟล์ลิงก์ ทีละวิว — ลิงก์: " + string.Join(", ", links),
            "M4 6h16 M4 12h16 M4 18h16 M8 3v18", 760, 680, owner);
        var ticks = new List<(DatumView View, CheckBox Check)>();
        var list = new StackPanel();
        // Views with no group are gathered under "อื่น ๆ". Groups, and the views within each
        // group, are sorted in the current culture.
        foreach (var group in views.GroupBy(v => v.Group ?? "อื่น ๆ").OrderBy(g => g.Key, StringComparer.CurrentCulture))
        {
            var all = Kit.Check(group.Key);
            all.FontWeight = FontWeights.Medium;
            all.Margin = new Thickness(0, 8, 0, 2);
            list.Children.Add(all);
            var members = new List<CheckBox>();
            foreach (var view in group.OrderBy(v => v.Name, StringComparer.CurrentCulture))
            {
                var hidden = (view.GridsHidden ? "กริดซ่อน" : "กริดแสดง") + " · " + (view.LevelsHidden ? "ระดับซ่อน" : "ระดับแสดง");
                var check = Kit.Check($"{view.Name}   ({hidden})");
                check.Margin = new Thickness(18, 1, 0, 1);
                check.ToolTip = view.Template.Length > 0 ? "View Template: " + view.Template : null;
                members.Add(check);
                ticks.Add((view, check));
                list.Children.Add(check);
            }
            // Ticking a group copies its state to every view in that group. Ticking a single view
            // does not update the group box.
            all.Click += (_, _) => members.ForEach(m => m.IsChecked = all.IsChecked);
        }

        var planGrids = Kit.Check("ซ่อนกริดของลิงก์ในแปลน", true);
        var elevationGrids = Kit.Check("ซ่อนกริดของลิงก์ในรูปด้าน/รูปตัด", true);
        var elevationLevels = Kit.Check("ซ่อนระดับของลิงก์ในรูปด้าน/รูปตัด", true);
        var choices = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
        foreach (var check in new[] { planGrids, elevationGrids, elevationLevels })
        {
            check.Margin = new Thickness(0, 2, 0, 2);
            choices.Children.Add(check);
        }
        var body = new DockPanel();
        DockPanel.SetDock(choices, Dock.Top);
        body.Children.Add(choices);
        body.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        glass.Body = body;

        var note = GlassWindow.Note("ไม่ติ๊ก = แสดงกลับ");
        var go = GlassWindow.PrimaryButton("ใช้กับวิวที่ติ๊ก");
        go.Click += (_, _) =>
        {
            var chosen = ticks.Where(t => t.Check.IsChecked == true).Select(t => t.View.Id).ToList();
            // With no view ticked, only the note changes and apply is not called.
            if (chosen.Count == 0) { note.Text = "ติ๊กวิวก่อน"; return; }
            // Per the footer note, an unticked choice means show again, not leave as it is.
            apply(chosen, new HideChoice(planGrids.IsChecked == true, elevationGrids.IsChecked == true, elevationLevels.IsChecked == true));
            // The window stays open for another change. The view labels keep the hidden/shown
            // state they had when the window opened.
            note.Text = $"สั่งแล้ว {chosen.Count} วิว";
        };
        glass.SetFooter(note, [go]);
        glass.Window.Show();
    }
}
