/*
 * Two state holders drive the cost library's maintenance screens, one for WBS codes and one for
 * UniFormat assembly codes. Each keeps the loaded code list, the selected code and a set of
 * expanded tree nodes. Each rebuilds its ListBox from that state whenever it changes, then sets
 * its button states from the current selection. WBS edits, retires and imports write through the
 * LibraryStore and then reload, so the tree, counts and status line follow the stored data.
 * Assembly rows can be dragged onto a sibling row that has the same parent, and the target row is
 * highlighted while the drag is over it.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>Maintenance and browsing windows for the cost library.</summary>
public static partial class EstimateLibraryWindows
{
    /// <summary>
    /// The null! fields must be assigned before Render or any handler runs, because every member
    /// uses them without checks.
    /// </summary>
    sealed class WbsManager
    {
        public IReadOnlyList<WbsCode> all = [];
        public string? selected;
        /// <summary>
        /// Holds codes whose children are shown. Row toggles add or remove a code, and Reload adds
        /// every ancestor of the selected code.
        /// </summary>
        public HashSet<string> expanded = [];
        public TextBox search = null!;
        public CheckBox retired = null!;
        public ListBox list = null!;
        /// <summary>
        /// Maps each WBS code to its number of costs. A code missing from the map shows 0 through
        /// GetValueOrDefault.
        /// </summary>
        public IReadOnlyDictionary<string, int> counts = null!;
        public TextBlock status = null!;
        public Button addChild = null!;
        public Button edit = null!;
        public Button retire = null!;
        public LibraryStore store = null!;
        public GlassWindow glass = null!;

        /// <summary>
        /// Returns null when nothing is selected or when the stored code is no longer in all after
        /// a reload.
        /// </summary>
        internal WbsCode? Current() => all.FirstOrDefault(w => w.Code == selected);

        internal void Render()
        {
            var rows = WbsTree.Rows(all, expanded, search.Text, retired.IsChecked == true);
            list.Items.Clear();
            foreach (var row in rows)
                list.Items.Add(WbsLine(row, counts.GetValueOrDefault(row.Item.Code), () =>
                {
                    // HashSet.Remove returns false when the code was not expanded, so this one
                    // line collapses an open row or else opens it. A full Render follows because
                    // the visible rows change.
                    if (!expanded.Remove(row.Item.Code)) expanded.Add(row.Item.Code);
                    Render();
                }));
            // Each line's Tag holds its code string. Matching on it restores the selection after
            // the list was cleared and refilled.
            list.SelectedItem = list.Items.Cast<FrameworkElement>().FirstOrDefault(i => (string)i.Tag == selected);
            // With retired codes hidden, only active ones are counted. For example, 10 codes with
            // 2 retired show 8 when unchecked and 10 when checked, and 2 retired either way.
            var shown = all.Count(w => retired.IsChecked == true || w.Active);
            status.Text = $"{shown:N0} รหัส · {all.Count(w => !w.Active):N0} เลิกใช้";
            Buttons();
        }

        internal void Buttons()
        {
            var current = Current();
            // A child can only be added under an active code below level 4, so level 4 is the
            // deepest a child can be created here.
            addChild.IsEnabled = current is not null && current.Active && current.Level < 4;
            edit.IsEnabled = current is not null;
            // Retire stays enabled for retired codes because the same button reactivates them. Its
            // label is the second child of the button's StackPanel and switches to the reactivate
            // wording.
            retire.IsEnabled = current is not null;
            ((TextBlock)((StackPanel)retire.Content).Children[1]).Text = current is not null && !current.Active ? "ใช้อีกครั้ง" : "เลิกใช้";
        }

        internal void Reload(string? select)
        {
            all = store.Wbs();
            counts = CostFilter.CountsUnder(all, store.Costs());
            selected = select;
            // Walks Parent upward until it returns null, expanding each ancestor so the selected
            // code sits in an open branch.
            for (var parent = select is null ? null : Obtalix.Core.Estimate.Library.Wbs.Parent(select); parent is not null; parent = Obtalix.Core.Estimate.Library.Wbs.Parent(parent))
                expanded.Add(parent);
            Render();
        }

        internal void Edit(WbsCode? item, string? parent)
        {
            // A null result means the editor was cancelled, so nothing is saved and the tree is
            // not reloaded.
            var saved = WbsEditor(item, parent, all, glass.Window);
            if (saved is null) return;
            store.SaveWbs(saved, DateTimeOffset.Now);
            Reload(saved.Code);
        }

        internal void OnSelection(object sender, SelectionChangedEventArgs e)
        {
            // When the selection becomes empty, as it does during Items.Clear in Render, the old
            // code is kept so Render can reselect it.
            if (list.SelectedItem is FrameworkElement item) selected = (string)item.Tag;
            Buttons();
        }

        internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Current() is { } current) Edit(current, null);
        }

        internal void OnSearch(object sender, TextChangedEventArgs e) => Render();

        internal void OnRetiredToggled(object sender, RoutedEventArgs e) => Render();

        internal void OnAdd(object sender, RoutedEventArgs e) => Edit(null, null);

        internal void OnAddChild(object sender, RoutedEventArgs e)
        {
            if (Current() is { } current) Edit(null, current.Code);
        }

        internal void OnEdit(object sender, RoutedEventArgs e)
        {
            if (Current() is { } current) Edit(current, null);
        }

        internal void OnRetire(object sender, RoutedEventArgs e)
        {
            var current = Current();
            if (current is null) return;
            // The store toggles the active flag and reports how many codes it changed.
            var count = store.SetWbsActive(current.Code, !current.Active, DateTimeOffset.Now);
            Reload(current.Code);
            // This is set after Reload because Render overwrites the status. current still holds
            // the state from before the toggle, so an active code gets the retire message.
            status.Text = current.Active ? $"เลิกใช้ {count} รหัส (รวมหมวดย่อย) · ใบ BOQ เก่ายังอ้างอิงได้" : $"ใช้อีกครั้ง {count} รหัส";
        }

        internal void OnImport(object sender, RoutedEventArgs e)
        {
            var path = PickSheet(glass.Window);
            if (path is null) return;
            SheetImport<WbsCode> import;
            // Only failures that SheetFile.IsFileProblem recognises are reported in the status
            // line; any other exception propagates.
            try
            {
                import = LibrarySheets.ReadWbs(SheetFile.ReadTable(path));
            }
            catch (Exception ex) when (SheetFile.IsFileProblem(ex))
            {
                Parts.Problem(status, "อ่านไฟล์ไม่ได้ — ปิดไฟล์ใน Excel ก่อนแล้วลองใหม่");
                return;
            }
            // The user sees the item count and problems first, and declining leaves the store
            // unchanged.
            if (!ConfirmImport(glass.Window, "นำเข้า WBS", Path.GetFileName(path), import.Items.Count, import.Problems)) return;
            var result = store.ImportWbs(import.Items, DateTimeOffset.Now);
            Reload(selected);
            status.Text = "นำเข้าแล้ว · " + result.Summary;
        }

        internal void OnExport(object sender, RoutedEventArgs e)
        {
            var path = PickSave(glass.Window, "OBTALIX WBS", false);
            if (path is null) return;
            // Every loaded code is exported regardless of the search text or retired filter. The
            // status changes only when Write reports success.
            if (Write(status, () => XlsxWriter.Write(path, "WBS", LibrarySheets.WbsTable(all), LibrarySheets.WbsWidths)))
                status.Text = $"ส่งออก {all.Count:N0} รหัสแล้ว — {Path.GetFileName(path)}";
        }
    }

    sealed partial class AssemblyManager
    {
        public IReadOnlyList<UniFormatCode> all = [];
        public string? selected;
        public Border header = null!;
        public ResizableColumns cols = null!;
        public HashSet<string> expanded = [];
        public TextBox search = null!;
        public CheckBox retired = null!;
        public ListBox list = null!;
        /// <summary>
        /// Null when no lines panel is attached. Every use goes through ?., and the pending count
        /// then falls back to 0.
        /// </summary>
        public AssemblyLinesPanel? lines;
        public Button addChild = null!;
        public Button edit = null!;
        public Button duplicate = null!;
        public Button retire = null!;
        public TextBlock status = null!;
        public LibraryStore store = null!;
        public GlassWindow glass = null!;
        /// <summary>
        /// dropMark is the row currently highlighted as a drop target. dragCode and dragFrom come
        /// from the last mouse press on a row.
        /// </summary>
        public Grid? dropMark;
        public string? dragCode;
        public Point? dragFrom;
        public ContentControl linesHost = null!;
        public Border grip = null!;
        public ColumnDefinition treeColumn = null!;
        public ProjectTableHost project = null!;
        public string? select;

        internal UniFormatCode? Current() => all.FirstOrDefault(c => c.Code == selected);

        internal void Render()
        {
            // The header is rebuilt on each render and given Render as its callback, so a column
            // change redraws the rows.
            header.Child = cols.Header(new[] { "รหัส", "ชื่องาน", "ประกอบ", "หน่วย" }.Select(name => Parts.Head(name)).ToList(), Render);
            var rows = UniFormatTree.Rows(all, expanded, search.Text, retired.IsChecked == true);
            list.Items.Clear();
            foreach (var current in rows)
            {
                // Fresh scope objects per row let each Toggle and Open callback capture its own
                // row. Only active level-4 codes receive an Open callback; all others pass null.
                var line = new AssemblyRowScope { Owner = this, row = current };
                var pick = new AssemblyItemScope { Row = line };
                pick.it = line.row.Item;
                list.Items.Add(AssemblyCodeLine(line.row, cols, lines?.Draft, line.Toggle,
                    pick.it is not null && pick.it.Level == 4 && pick.it.Active ? pick.Open : null));
            }
            list.SelectedItem = list.Items.Cast<FrameworkElement>().FirstOrDefault(i => (string)i.Tag == selected);
            ShowStatus();
            Buttons();
        }

        internal void Buttons()
        {
            var current = Current();
            addChild.IsEnabled = current is not null && current.Active && current.Level < 4;
            edit.IsEnabled = current is not null;
            duplicate.IsEnabled = current is not null && current.Level == 4;
            retire.IsEnabled = current is not null;
            ((TextBlock)((StackPanel)retire.Content).Children[1]).Text = current is not null && !current.Active ? "ใช้อีกครั้ง" : "เลิกใช้";
        }

        internal void ShowStatus()
        {
            // Counts unsaved draft line changes. Any pending change turns the status into a
            // warning about unsaved work.
            var pending = lines?.Draft.Changed.Count ?? 0;
            status.Foreground = Arctic.Brush(pending > 0 ? "Warning" : "Muted");
            status.Text = pending <= 0
                ? $"{all.Count(c => retired.IsChecked == true || c.Active):N0} รหัส · {all.Count(c => !c.Active):N0} เลิกใช้"
                : $"แก้รายการประกอบ {pending:N0} รหัส ยังไม่บันทึก";
        }

        internal void Reload(string? select)
        {
            all = store.AllUniFormats();
            lines?.Catalog(all);
            selected = select;
            // UniFormat.ParentOf ends with an empty string rather than null, so the walk stops on
            // length 0.
            for (var parent = select is null ? string.Empty : UniFormat.ParentOf(select); parent.Length > 0; parent = UniFormat.ParentOf(parent))
                expanded.Add(parent);
            Render();
        }

        internal void Edit(UniFormatCode? item, string? parent)
        {
            var primaries = store.UniFormatPrimaries();
            // Only an existing code can have a stored primary quantity kind, so a new code starts
            // with none.
            QuantityKind? primary = item is not null && primaries.TryGetValue(item.Code, out var kind) ? kind : null;
            var saved = AssemblyCodeEditor(item, parent, all, glass.Window, out var chosen, null, primary, primaries, UnitWordHost.Of(store));
            // A cancelled edit still reloads, keeping the current selection.
            if (saved is null)
            {
                Reload(selected);
                return;
            }
            store.SaveUniFormat(saved);
            store.SaveUniFormatPrimary(saved.Code, chosen);
            // The pattern is true when lines is null or the draft has no changes, so NewLines is
            // skipped while line edits are pending.
            if (lines?.Draft?.Changed is not { Count: > 0 }) NewLines();
            Reload(saved.Code);
            // After the reload, the lines panel is pointed at the saved code, which is now
            // selected.
            lines?.Select(Current());
            status.Text = "บันทึก " + saved.Code + " แล้ว";
        }

        internal void OnSelection(object sender, SelectionChangedEventArgs e)
        {
            if (list.SelectedItem is FrameworkElement item) selected = (string)item.Tag;
            Buttons();
            lines?.Select(Current());
        }

        internal void OnDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (Current() is { } current) Edit(current, null);
        }

        internal void ClearDropMark()
        {
            if (dropMark is not null) dropMark.Background = Brushes.Transparent;
            dropMark = null;
        }

        internal void OnPress(object sender, MouseButtonEventArgs e)
        {
            // Records the code under the pointer and the press position relative to the list. A
            // null code means no drag can start.
            dragCode = RowCodeAt(e.OriginalSource);
            dragFrom = dragCode is not null ? e.GetPosition(list) : null;
        }

        internal void OnDragMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || dragFrom is not { } from || dragCode is null) return;
            // A drag needs vertical movement of twice the system minimum. With a 4-pixel minimum,
            // 8 pixels are needed.
            if (Math.Abs(e.GetPosition(list).Y - from.Y) < SystemParameters.MinimumVerticalDragDistance * 2) return;
            // Clearing the start point lets one press begin at most one drag.
            dragFrom = null;
            var code = all.FirstOrDefault(c => c.Code == dragCode);
            // Top-level codes cannot be dragged.
            if (code is null || code.Level <= 1) return;
            // DoDragDrop returns only when the drag ends, so the highlight is cleared afterwards
            // whatever the outcome.
            DragDrop.DoDragDrop(list, new DataObject("kh-assembly-code", dragCode), DragDropEffects.Move);
            ClearDropMark();
        }

        internal string? DropTarget(DragEventArgs e)
        {
            var moving = e.Data.GetData("kh-assembly-code") as string;
            var target = RowCodeAt(e.OriginalSource);
            var source = all.FirstOrDefault(c => c.Code == moving);
            var onto = all.FirstOrDefault(c => c.Code == target);
            // Drops are allowed only onto a different code with the same parent. Dropping across
            // branches or onto itself returns null.
            if (source is null || onto is null || source.Code == onto.Code || source.Parent != onto.Parent) return null;
            return onto.Code;
        }

        internal void OnDragOver(object sender, DragEventArgs e)
        {
            var target = DropTarget(e);
            e.Effects = target is null ? DragDropEffects.None : DragDropEffects.Move;
            // Marking the event handled with the None effect shows the no-drop cursor over invalid
            // targets.
            e.Handled = true;
            ClearDropMark();
            if (target is null) return;
            // Only a row built as a Grid gets highlighted.
            if (list.Items.Cast<FrameworkElement>().FirstOrDefault(i => (string)i.Tag == target) is Grid row)
            {
                dropMark = row;
                row.Background = Arctic.Brush("Soft");
            }
        }

        internal void OnDragLeave(object sender, DragEventArgs e) => ClearDropMark();
    }
}
