/*
 * Keeps every edit in a LinkDraft built from the store's UniFormat codes, their current WBS links
 * and the WBS list, and shows it through Render, which rebuilds the whole list from the draft each
 * time. The search box and the two check boxes become a LinkFilter on each render. Chips,
 * suggestion buttons and the typed-code field each change the draft and then render again, so the
 * rows hold no state of their own. Save writes the draft's links to the store and then starts a
 * fresh draft from what the store now returns.
 */
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// UniFormat — ชิ้นส่วนอาคาร: which WBS work sections each UniFormat code belongs to. A code with no
/// links of its own uses its parent's; links are added from the code's suggestions or by WBS code,
/// taken off one by one, and saved to the library together.
/// </summary>
public static class UniFormatLinkWindow
{
    public static Window Create(LibraryStore store, nint owner)
    {
        var glass = new GlassWindow("UniFormat — ชิ้นส่วนอาคาร",
            "เชื่อมรหัส UniFormat กับหมวดงาน WBS · รายการที่ไม่มีของตัวเองใช้ของแม่ · บันทึกทีเดียว",
            "M4 6h7v5H4z M13 13h7v5h-7z M11 8.5h2.5V15H13", 1180, 820, owner, false);
        // Read once and reused for the first draft and for the one rebuilt after each save.
        var wbs = store.Wbs();
        var draft = new LinkDraft(store.AllUniFormats(), store.UniFormatWbs(), wbs);
        var search = Kit.Field("", 300);
        search.ToolTip = "ค้นรหัส ชื่อ หรือหมวดงาน";
        var inherited = Kit.Check("แสดงรายการที่ใช้ของแม่");
        var unlinked = Kit.Check("เฉพาะที่ยังไม่เชื่อม");
        var list = new StackPanel();
        var status = GlassWindow.Note(string.Empty);
        var save = GlassWindow.PrimaryButton("บันทึก");

        // A code the draft knows shows as its dotted form plus its name; an unknown code shows as
        // given, so a link still shows even when WbsOf finds nothing.
        string Name(string code) => draft.WbsOf(code) is { } w ? $"{Obtalix.Core.Estimate.Library.Wbs.Dotted(w.Code)} {w.Name}" : code;

        // Clears and rebuilds every row, dropping the old controls with their handlers. Every
        // click that changes the draft calls Render again instead of patching a single row.
        void Render()
        {
            list.Children.Clear();
            var rows = draft.Rows(new LinkFilter(search.Text, inherited.IsChecked == true, unlinked.IsChecked == true), suggest: true);
            foreach (var row in rows)
            {
                // The indent is 14 per level after the first: level 1 sits at 0, level 2 at 14,
                // level 3 at 28.
                var line = new WrapPanel { Margin = new Thickness(row.Code.Level * 14 - 14, 4, 0, 4) };
                line.Children.Add(new TextBlock { Text = $"{row.Code.Code}  {row.Code.NameTh}", Width = 360, FontWeight = row.Code.Level == 2 ? FontWeights.Medium : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
                foreach (var own in row.Own)
                {
                    // The row's code is copied into a local that the chip's lambda captures, so a
                    // click removes the link from the row it was drawn on.
                    var code = row.Code.Code;
                    line.Children.Add(Kit.Chip(Name(own), () => { draft.Remove(code, own); Render(); }));
                }
                foreach (var parent in row.Inherited)
                    line.Children.Add(new TextBlock { Text = "↑ " + Name(parent), Foreground = Arctic.Brush("Muted"), Margin = new Thickness(6, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
                // Only suggestions not already among the row's own links are offered, at most
                // three, in the order Rows returned them.
                foreach (var suggestion in row.Suggestions.Where(s => !row.Own.Contains(s.Code)).Take(3))
                {
                    var code = row.Code.Code;
                    line.Children.Add(BarKit.Small("+ " + Name(suggestion.Code), () => { draft.Add(code, suggestion.Code); Render(); }));
                }
                var typed = Kit.Field("", 90);
                typed.ToolTip = "พิมพ์รหัส WBS 8 หลัก แล้วกด Enter";
                typed.KeyDown += (_, e) =>
                {
                    // Only Enter commits; other keys just edit the field.
                    if (e.Key != System.Windows.Input.Key.Enter) return;
                    // Dots are stripped, so a code typed in the dotted form Name shows is looked
                    // up without them.
                    var entered = typed.Text.Replace(".", string.Empty).Trim();
                    // An unknown code is reported with the text exactly as typed, and the method
                    // returns without adding anything or rendering.
                    if (draft.WbsOf(entered) is null) { status.Text = "ไม่มีรหัส WBS " + typed.Text; return; }
                    draft.Add(row.Code.Code, entered);
                    Render();
                };
                line.Children.Add(typed);
                list.Children.Add(line);
            }
            // With any unsaved changes, Save is enabled and the status gives their count; with
            // none, it shows the number of rows the filter let through.
            var changed = draft.Changed.Count;
            status.Text = changed > 0 ? $"แก้ {changed} รหัส ยังไม่บันทึก" : $"{rows.Count:N0} รายการ";
            save.IsEnabled = changed > 0;
        }

        search.TextChanged += (_, _) => Render();
        inherited.Click += (_, _) => Render();
        unlinked.Click += (_, _) => Render();
        save.Click += (_, _) =>
        {
            store.SaveUniFormatWbs(draft.Links);
            // Read before the draft is replaced, because the new draft starts with nothing
            // changed.
            var saved = draft.Changed.Count;
            draft = new LinkDraft(store.AllUniFormats(), store.UniFormatWbs(), wbs);
            Render();
            // Set after Render, because Render would otherwise overwrite the status with the row
            // count.
            status.Text = $"บันทึกแล้ว {saved} รหัส · ใช้กับ BOQ ครั้งถัดไป";
        };
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };
        top.Children.Add(search);
        foreach (var check in new[] { inherited, unlinked })
        {
            check.Margin = new Thickness(14, 0, 0, 0);
            check.VerticalAlignment = VerticalAlignment.Center;
            top.Children.Add(check);
        }
        var body = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        body.Children.Add(top);
        body.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        glass.Body = body;
        glass.SetFooter(status, save);
        // The first render fills the list before the window is handed back.
        Render();
        return glass.Window;
    }
}
