using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// The client's own codes found in the model, each matched to an Assembly Code of the library:
/// kept for this project, and in the workspace's code set when it has one.
/// </summary>
public static class ClientCodeWindow
{
    /// <summary>The matches in force: the project's over the code set's.</summary>
    public static IReadOnlyDictionary<string, string> Matched(ClientCodeHost clients, LibraryStore library)
    {
        var set = clients.ReadSet?.Invoke() ?? string.Empty;
        return ClientCodes.Merge(clients.Read(), set.Length > 0 ? library.CodeMatches(set) : null);
    }

    /// <summary>
    /// Lists the codes the catalog does not know with their types and lets each be matched.
    /// </summary>
    /// <returns>True when a match was kept.</returns>
    internal static bool Show(Window owner, ModelScan scan, LibraryStore library, ClientCodeHost? clients, ScanReadiness? ready)
    {
        if (clients is null) return false;
        var catalog = library.UniFormats();
        var found = ClientCodes.Found(scan, catalog);
        var matched = Matched(clients, library);
        var picked = new Dictionary<string, string>(StringComparer.Ordinal);
        var saved = false;

        var glass = new GlassWindow("จับคู่รหัสของลูกค้า",
            $"{found.Count:N0} รหัสในโมเดลที่ไม่อยู่ในคลัง · เลือก Assembly Code ที่ตรงกัน · เก็บไว้ข้างไฟล์โมเดล",
            "M4 6h7 M4 12h7 M4 18h7 M14 6l6 6-6 6", 900, 680);
        glass.Window.Owner = owner;
        var rows = new StackPanel();
        if (found.Count == 0)
            rows.Children.Add(GlassWindow.Note("ทุกรหัสในโมเดลอยู่ในคลังแล้ว — ไม่มีอะไรต้องจับคู่"));
        foreach (var code in found)
        {
            var current = ClientCodes.Resolve(code.Code, matched);
            var answer = new TextBlock { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
            void ShowAnswer()
            {
                var chosen = picked.GetValueOrDefault(code.Code) ?? (current != code.Code ? current : null);
                var suggestion = chosen is null ? ClientCodes.Suggestion(code, catalog) : null;
                answer.Text = chosen is not null
                    ? chosen + " " + catalog.FirstOrDefault(c => c.Code == chosen)?.NameTh
                    : suggestion is not null ? "แนะนำ " + suggestion.Code + " " + suggestion.NameTh : "ยังไม่จับคู่";
                answer.Foreground = Arctic.Brush(chosen is not null ? "Text" : "Muted");
            }
            ShowAnswer();
            var pick = GlassWindow.SecondaryButton("เลือก…");
            pick.Click += (_, _) =>
            {
                var code4 = AssemblyCodePicker.Pick(glass.Window, "Assembly Code ของ " + code.Code, library,
                    picked.GetValueOrDefault(code.Code) ?? current, out _);
                if (code4 is null) return;
                picked[code.Code] = code4;
                ShowAnswer();
            };
            var head = new DockPanel();
            DockPanel.SetDock(pick, Dock.Right);
            head.Children.Add(pick);
            head.Children.Add(new TextBlock { Text = code.Code, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, MinWidth = 140 });
            head.Children.Add(answer);
            var card = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            card.Children.Add(head);
            card.Children.Add(GlassWindow.Note($"{code.Elements:N0} ชิ้น · " + string.Join(" · ", code.Types.Select(t => $"{t.FamilyName}: {t.TypeName}"))));
            rows.Children.Add(Parts.Card(card));
        }
        glass.Body = new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var note = GlassWindow.Note(ready is null ? string.Empty : "หลังบันทึก ความพร้อมจะตรวจใหม่");
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var save = GlassWindow.PrimaryButton("บันทึก");
        save.Click += (_, _) =>
        {
            var set = clients.ReadSet?.Invoke() ?? string.Empty;
            foreach (var (client, code4) in picked)
            {
                clients.Keep(client, code4);
                // The workspace's code set learns the match too, so the next project answers it.
                if (set.Length > 0) library.SaveCodeMatch(set, client, code4);
            }
            saved = picked.Count > 0;
            glass.Close();
        };
        glass.SetFooter(note, cancel, save);
        glass.Window.ShowDialog();
        return saved;
    }
}
