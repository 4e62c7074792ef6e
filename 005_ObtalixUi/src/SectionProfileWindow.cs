/*
 * Opens a non-modal window of section types grouped by category, each a tick whose key goes in or
 * out of one shared set. OK hands host.Apply both SectionProfile.Save and SectionProfile.ToLoad of
 * that set and closes; "save as default" stores the same Save result without closing. When the
 * host offers bends, a second tab edits a RebarBendTable held in a local variable, which goes to
 * the host only through its Apply or SaveDefault buttons. Show returns at once; all work happens
 * in the button handlers.
 */
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Rebar;
using Obtalix.Core.Sections;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Section Profile: the section catalogue — shipped and loaded — ticked for this project, the
/// ticked ones not yet loaded loaded on OK; and, when the host has one, the bar-bend table the
/// rebar commands draw with.
/// </summary>
public static class SectionProfileWindow
{
    public static void Show(IReadOnlyList<SpType> types, IReadOnlyList<string> ticked, SectionProfileHost host, nint owner)
    {
        var glass = new GlassWindow("Section Profile", $"หน้าตัดที่ใช้ใน {host.ModelName} — ติ๊กแล้วกดตกลง ที่ยังไม่มีในไฟล์จะโหลดให้",
            "M5 4h14v4H5z M10 8h4v8h-4z M5 16h14v4H5z", 920, 720, owner);
        // Ordinal, case-sensitive keys; the ticks' Click handlers edit this set, and both footer
        // buttons read it.
        var ticks = ticked.ToHashSet(StringComparer.Ordinal);
        var list = new StackPanel();
        foreach (var category in types.GroupBy(t => t.Category))
        {
            list.Children.Add(new TextBlock { Text = category.Key.ToString(), FontSize = 14, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 10, 0, 4) });
            foreach (var type in category)
            {
                // Size appears only when a width is known, with thickness to one decimal if
                // present: 200, 400 and 8.5 give " · 200×400×8.5".
                var size = type.WidthMm > 0 ? $" · {type.WidthMm:0}×{type.HeightMm:0}" + (type.ThicknessMm > 0 ? $"×{type.ThicknessMm:0.#}" : string.Empty) : string.Empty;
                // Only loaded types get a state: their use count, or "in file" when unused.
                var state = type.Loaded ? (type.Used > 0 ? $" · ใช้ {type.Used}" : " · อยู่ในไฟล์") : string.Empty;
                var check = Kit.Check($"{type.Family} : {SectionProfile.Section(type.Type)}{size}{state}", ticks.Contains(type.Key));
                var key = type.Key;
                // Reads IsChecked after the click has toggled it, so the set follows the box.
                check.Click += (_, _) => { if (check.IsChecked == true) ticks.Add(key); else ticks.Remove(key); };
                check.Margin = new Thickness(12, 1, 0, 1);
                list.Children.Add(check);
            }
        }
        // Empty for a saved project file; the save buttons also reuse this note for their outcome.
        var note = GlassWindow.Note(host.ProjectFile ? string.Empty : "ไฟล์นี้ยังไม่ได้บันทึก — ชุดที่ติ๊กเก็บกับไฟล์เมื่อบันทึก");
        var sections = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        UIElement body = sections;
        if (host.Bends is { } bends)
        {
            // The bend table: a standard to start from, seismic or not, and its rows to read.
            var table = bends.Table;
            // A table whose Source is the minimum name selects that entry; any other Source shows
            // the St003 entry.
            var source = Kit.Dropdown(new[] { RebarBendTable.St003Name, RebarBendTable.MinimumName },
                table.Source == RebarBendTable.MinimumName ? RebarBendTable.MinimumName : RebarBendTable.St003Name, 240);
            var seismic = Kit.Check("ตามเกณฑ์แผ่นดินไหว", table.Seismic);
            var rows = new TextBlock { FontFamily = new System.Windows.Media.FontFamily("Consolas"), Margin = new Thickness(0, 8, 0, 0) };
            // Fixed-width columns for the monospace font: bar name, D, then the main and tie bend
            // diameters the table gives for that D.
            void Paint() => rows.Text = "เหล็ก    D    ดด(หลัก)    ดด(ปลอก)\n" + string.Join("\n", table.Rows.Select(r =>
                $"{r.Bar,-7}{r.D,4:0}{table.MainD(r.D),10:0}{table.TieD(r.D),12:0}"));
            source.SelectionChanged += (_, _) =>
            {
                // Switching standards replaces the table with that standard's preset, carrying
                // over the current seismic tick.
                table = (source.SelectedItem as string == RebarBendTable.MinimumName ? RebarBendTable.Minimum : RebarBendTable.St003) with { Seismic = seismic.IsChecked == true };
                Paint();
            };
            seismic.Click += (_, _) => { table = table with { Seismic = seismic.IsChecked == true }; Paint(); };
            Paint();
            var apply = GlassWindow.SecondaryButton("ใช้กับ Bar Type ในไฟล์");
            // Applies the table as it stands at the click, including any unsaved change of
            // standard or seismic tick.
            apply.Click += (_, _) => bends.Apply(table);
            var keep = GlassWindow.SecondaryButton("บันทึกเป็นค่าเริ่มต้น");
            // The note reports whether the host managed to store the table.
            keep.Click += (_, _) => note.Text = bends.SaveDefault(table) ? "บันทึกตารางงอเหล็กเป็นค่าเริ่มต้นแล้ว" : "บันทึกค่าเริ่มต้นไม่ได้";
            var panel = new StackPanel { Margin = new Thickness(10) };
            panel.Children.Add(Kit.Inline("ตาราง", source, 50));
            panel.Children.Add(seismic);
            panel.Children.Add(rows);
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            buttons.Children.Add(apply);
            buttons.Children.Add(keep);
            panel.Children.Add(buttons);
            // With a bend table, the section list moves into the first of two tabs.
            body = new TabControl
            {
                Items =
                {
                    new TabItem { Header = "หน้าตัด", Content = sections },
                    new TabItem { Header = "การงอเหล็ก", Content = new ScrollViewer { Content = panel } },
                },
            };
        }
        glass.Body = body;

        var saveDefault = GlassWindow.SecondaryButton("บันทึกเป็นค่าเริ่มต้น");
        // Stores the current ticks as the default without closing or applying anything to the
        // model.
        saveDefault.Click += (_, _) => note.Text = host.SaveDefault(SectionProfile.Save(types, ticks))
            ? "บันทึกชุดหน้าตัดเป็นค่าเริ่มต้นแล้ว" : "บันทึกค่าเริ่มต้นไม่ได้";
        var ok = GlassWindow.PrimaryButton("ตกลง");
        ok.Click += (_, _) =>
        {
            // Only OK applies; closing the window any other way leaves the model untouched.
            host.Apply(SectionProfile.Save(types, ticks), SectionProfile.ToLoad(types, ticks));
            glass.Window.Close();
        };
        glass.SetFooter(note, [saveDefault, ok]);
        // Non-modal: the method returns before the user acts.
        glass.Window.Show();
    }
}
