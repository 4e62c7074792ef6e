/*
 * Opens a non-modal window: on the left, views by browser folder as ticks; on the right, layout,
 * titleblock, numbering fields, a scale option and the plan text. Ticked views are kept in tick
 * order, and measured copies of them, returned by the host through the measure callback, are
 * stored by GlobalId. Replan runs Plan, which feeds SheetPlanner the measured copies where
 * present, then lists the sheets, the skipped views and any view larger than its frame, and
 * enables create only when there is a sheet. Create recomputes the plan, closes the window, then
 * hands the plan over.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Sheets;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// สร้างชีต: the views that can go on a sheet, by browser folder, ticked in the order they go;
/// a layout, a title block and a numbering; then the plan of the sheets — measured against the
/// chosen views' real paper size before anything is written — and the button that makes them.
/// </summary>
public static class SheetDialog
{
    /// <param name="measure">Asks the host for the chosen views' real paper sizes; the callback gets them.</param>
    /// <param name="create">Makes the planned sheets.</param>
    public static void Show(IReadOnlyList<ViewCandidate> views, IReadOnlyList<TitleblockChoice> titleblocks,
        IReadOnlyList<string> sheetNumbers, IReadOnlyList<SheetLayoutTemplate> templates, nint owner,
        Action<IReadOnlyList<ViewCandidate>, Action<IReadOnlyList<ViewCandidate>>> measure, Action<SheetPlan> create)
    {
        var glass = new GlassWindow("สร้างชีต", "ติ๊กวิวตามลำดับที่จะวาง เลือก Layout ขนาดกระดาษ และเลขชีต แล้วสร้างทีเดียว",
            "M4 3h16v18H4z M7 6h10v6H7z M7 15h4", 1080, 760, owner);
        // Tick order is placement order: a tick appends, an untick removes.
        var ticked = new List<ViewCandidate>();
        // Host-measured views by GlobalId; later measurements overwrite earlier ones, and entries
        // for unticked views are simply never looked up.
        var measured = new Dictionary<string, ViewCandidate>();
        var plan = new TextBlock { TextWrapping = TextWrapping.Wrap };
        var note = GlassWindow.Note(string.Empty);
        var layout = Kit.Dropdown(templates, templates.FirstOrDefault(), 220);
        layout.DisplayMemberPath = nameof(SheetLayoutTemplate.Name);
        var titleblock = Kit.Dropdown(titleblocks, titleblocks.FirstOrDefault(), 300);
        titleblock.DisplayMemberPath = nameof(TitleblockChoice.Name);
        var prefix = Kit.Field("A", 50);
        var separator = Kit.Field("-", 30);
        var start = Kit.Field("1", 50);
        var digits = Kit.Field("2", 40);
        var adjustScale = Kit.Check("ตั้งสเกลตามชนิดวิว");
        var createButton = GlassWindow.PrimaryButton("สร้างชีต");

        SheetPlan? Plan()
        {
            // No plan while nothing is ticked, or while layout or titleblock has no selection, as
            // happens when its list is empty.
            if (ticked.Count == 0 || layout.SelectedItem is not SheetLayoutTemplate template || titleblock.SelectedItem is not TitleblockChoice chosen) return null;
            // The prefix is trimmed but the separator is used as typed. A start of "-3" falls back
            // to 1, and digits of "x" fall back to 2.
            var format = new SheetNumberFormat(prefix.Text.Trim(), Number(start.Text, 1), Number(digits.Text, 2), separator.Text);
            // Each ticked view is swapped for its measured copy once the host has returned one.
            return SheetPlanner.Plan(ticked.Select(v => measured.GetValueOrDefault(v.GlobalId, v)), template, format, chosen.GlobalId,
                sheetNumbers, adjustScale.IsChecked == true);
        }

        void Replan()
        {
            var planned = Plan();
            createButton.IsEnabled = planned is { Sheets.Count: > 0 };
            if (planned is null)
            {
                plan.Text = ticked.Count == 0 ? "ติ๊กวิวที่จะวางก่อน" : "เลือก Layout และ titleblock";
                return;
            }
            // Checked only with a titleblock whose PaperWidth is positive, and only for views
            // already measured. A view is listed when its paper width or height exceeds its
            // viewport frame.
            var tooBig = titleblock.SelectedItem is TitleblockChoice { PaperWidth: > 0 } paper
                ? planned.Sheets.SelectMany(s => s.Viewports).Where(v => measured.TryGetValue(v.ViewGlobalId, out var m)
                    && (m.PaperWidth > v.Frame.Width || m.PaperHeight > v.Frame.Height)).Select(v => v.ViewName).ToList()
                : [];
            plan.Text = string.Join("\n", planned.Sheets.Select(s => $"{s.Number} · {string.Join(", ", s.Viewports.Select(v => v.ViewName))}"))
                + (planned.Skipped.Count > 0 ? "\n\nข้าม: " + string.Join(" · ", planned.Skipped.Select(s => $"{s.Name} ({s.Reason})")) : string.Empty)
                + (tooBig.Count > 0 ? "\n\nใหญ่เกินกรอบ: " + string.Join(" · ", tooBig) : string.Empty);
            note.Text = $"{planned.Sheets.Count} ชีต";
        }

        // The views, by browser folder; a tick adds a view to the end of the order.
        var list = new StackPanel();
        // Indented 14 px per level; a folder's views come before its subfolders.
        void AddFolder(ViewFolderNode node, int depth)
        {
            list.Children.Add(new TextBlock { Text = node.Name, FontWeight = FontWeights.Medium, Margin = new Thickness(depth * 14, 6, 0, 2) });
            foreach (var view in node.Views) AddView(view, depth + 1);
            foreach (var child in node.Folders) AddFolder(child, depth + 1);
        }
        void AddView(ViewCandidate view, int depth)
        {
            var check = Kit.Check(view.Name + (view.IsAlreadyPlaced ? $"  (อยู่บน {view.PlacedOnSheetNumber})" : string.Empty));
            // Views already on a sheet are shown with that sheet number and cannot be ticked.
            check.IsEnabled = !view.IsAlreadyPlaced;
            check.Margin = new Thickness(depth * 14, 1, 0, 1);
            check.Click += (_, _) =>
            {
                if (check.IsChecked == true) ticked.Add(view); else ticked.Remove(view);
                // Replans at once with what is known, then again when the measurements arrive.
                Replan();
                // The chosen views' real size on paper comes from the host, then the plan is checked again.
                measure(ticked.ToList(), sized => glass.Window.Dispatcher.Invoke(() =>
                {
                    foreach (var v in sized) measured[v.GlobalId] = v;
                    Replan();
                }));
            };
            list.Children.Add(check);
        }
        // Folder trees come first, then views in no folder.
        foreach (var folder in ViewTree.Build(views)) AddFolder(folder, 0);
        foreach (var view in ViewTree.LooseViews(views)) AddView(view, 0);

        // Both dropdowns are Selectors, so one cast lets them share the SelectionChanged handler.
        foreach (var control in new Control[] { layout, titleblock })
            ((System.Windows.Controls.Primitives.Selector)control).SelectionChanged += (_, _) => Replan();
        // Numbering fields replan when focus leaves them, not on each keystroke.
        foreach (var field in new[] { prefix, separator, start, digits }) field.LostFocus += (_, _) => Replan();
        adjustScale.Click += (_, _) => Replan();

        var settings = new StackPanel { Margin = new Thickness(12, 0, 0, 0) };
        settings.Children.Add(Kit.Inline("Layout", layout, 70));
        settings.Children.Add(Kit.Inline("Titleblock", titleblock, 70));
        var numbering = new WrapPanel { Margin = new Thickness(0, 6, 0, 6) };
        numbering.Children.Add(Kit.Inline("เลขชีต", prefix, 70));
        numbering.Children.Add(separator);
        numbering.Children.Add(Kit.Inline("เริ่ม", start, 40));
        numbering.Children.Add(Kit.Inline("หลัก", digits, 40));
        settings.Children.Add(numbering);
        settings.Children.Add(adjustScale);
        settings.Children.Add(new ScrollViewer { Content = plan, MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 8, 0, 0) });
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        Grid.SetColumn(settings, 1);
        grid.Children.Add(settings);
        glass.Body = grid;

        createButton.Click += (_, _) =>
        {
            // The plan is rebuilt at click time, so it reflects the current fields and
            // measurements.
            if (Plan() is not { } planned) return;
            // The window closes before create runs.
            glass.Window.Close();
            create(planned);
        };
        glass.SetFooter(note, [createButton]);
        // Sets the opening text and leaves create disabled until something is ticked.
        Replan();
        glass.Window.Show();
    }

    /// <summary>
    /// Trimmed and parsed invariantly; non-numbers and negatives give the fallback, while 0 is
    /// kept.
    /// </summary>
    private static int Number(string text, int fallback) =>
        int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 0 ? value : fallback;
}
