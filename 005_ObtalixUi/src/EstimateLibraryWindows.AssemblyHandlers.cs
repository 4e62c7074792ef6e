/*
 * Event handlers and dialog state for the assembly-code library screen. The AssemblyManager
 * handlers reorder codes by drag and drop, add, edit, copy and toggle codes, import and export
 * sheets, and save the recipe panel; most of them end by reloading the list and writing to the
 * shared status line. ProjectPush disables its button, reads the project's table through the
 * project link, asks whether to replace or append, writes a table file under AppData, and has the
 * project load it; the button is re-enabled on every exit path. CodeDialog holds the fields of the
 * add/edit dialog, including its unit-word popup and save-time validation, and leaves the outcome
 * in `saved` and `chosen`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Obtalix.Ui.Theme;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Readiness;

namespace Obtalix.Ui;

public static partial class EstimateLibraryWindows
{
    sealed partial class AssemblyManager
    {
        internal void Drop(object sender, DragEventArgs e)
        {
            ClearDropMark();
            // Leaves quietly when the pointer is over no list item or the drag carries no string
            // under the assembly-code format.
            if (DropTarget(e) is not { } target || e.Data.GetData("kh-assembly-code") is not string moving) return;
            // Ordering children rewrites every descendant code, so a half-typed edit on this very node
            // would be rewritten too. Demand a clean draft first.
            if (lines?.Draft is { Changed.Count: > 0 })
            {
                Parts.Problem(status, "บันทึกรายการประกอบที่แก้ค้างไว้ก่อน แล้วค่อยลากจัดลำดับ");
                return;
            }
            // The moving code's parent decides which siblings take part; the drop target is
            // assumed to share that parent.
            var parent = all.First(c => c.Code == moving).Parent;
            // Every other code with the same parent, in code order.
            var siblings = all.Where(c => c.Parent == parent).Select(c => c.Code).Order(StringComparer.Ordinal).ToList();
            // The list row whose Tag matches the target code, used to tell whether the drop fell
            // on its upper or lower half.
            var beforeDrop = list.Items.Cast<FrameworkElement>().FirstOrDefault(i => (string)i.Tag! == target);
            // Lower half means "after": for a row 30 high, a drop at Y = 20 is past 15, so the
            // item goes after the target.
            var after = beforeDrop != null && e.GetPosition(beforeDrop).Y > beforeDrop.ActualHeight / 2;
            var order = siblings.Where(c => c != moving).ToList();
            // Example: siblings C10, C20, C30; dragging C30 onto the upper half of C10 gives C30,
            // C10, C20.
            order.Insert(order.IndexOf(target) + (after ? 1 : 0), moving);
            var touched = store.ReorderUniFormats(parent, order);
            // Zero renumbered codes means the order did not change, so the screen is left as it
            // is.
            if (touched == 0) return;
            // Follow the item to the place it landed. Its OLD code may no longer exist, so find it by the
            // code reordering actually assigned — `siblings` still holds the pre-reorder values.
            var fresh = siblings[order.IndexOf(moving)];
            // The lines panel is rebuilt before the reload, so it holds no draft or codes from
            // before the renumbering.
            NewLines(); Reload(fresh);
            lines?.Select(Current());
            status.Foreground = Arctic.Brush("Muted");
            status.Text = $"จัดลำดับแล้ว · {moving} → {fresh} · เลขรหัสใหม่ {touched:N0} รหัส (รวมรหัสย่อยและรายการประกอบ) — โมเดลที่ใส่รหัสเดิมไว้ต้องใส่ใหม่";
        }

        /// <summary>
        /// Both the search box and the filter only redraw the list from data already loaded.
        /// </summary>
        internal void SearchChanged(object sender, TextChangedEventArgs e) => Render();

        internal void FilterChanged(object sender, RoutedEventArgs e) => Render();

        /// <summary>
        /// Null item and null parent open the dialog for a new top-level code.
        /// </summary>
        internal void Add(object sender, RoutedEventArgs e) => Edit(null, null);

        /// <summary>
        /// The selected code becomes the parent of the new code; with nothing selected the click
        /// does nothing.
        /// </summary>
        internal void AddSub(object sender, RoutedEventArgs e)
        {
            var c = Current();
            if (c != null) Edit(null, c.Code);
        }

        internal void EditSelected(object sender, RoutedEventArgs e)
        {
            var c = Current();
            if (c != null) Edit(c, null);
        }

        internal void Copy(object sender, RoutedEventArgs e)
        {
            var c = Current();
            // Only level-4 codes are duplicated; a click on any other level, or with nothing
            // selected, is ignored.
            if (c is { Level: 4 }) DuplicateCode(c);
        }

        internal void DuplicateCode(UniFormatCode item)
        {
            // What the open editor is holding right now, so the source is the latest keystrokes,
            // not what the store happens to hold.
            var sources = lines?.Draft.All ?? store.Recipes();
            // The callback hands the copied recipe items to the open editor's draft, so the copy
            // sits next to unsaved edits. A null result means nothing was created.
            var fresh = DuplicateAssemblyCode(store, item, sources, glass.Window, (code, items) => lines?.Draft.Kept(code, items));
            if (fresh == null) return;
            Reload(fresh);
            lines?.Select(Current());
            status.Text = $"Duplicate {item.Code} → {fresh} แล้ว (หัวรหัส + รายการประกอบ)";
        }

        internal void Disable(object sender, RoutedEventArgs e)
        {
            var c = Current(); if (c == null) return;
            // Flips the active flag; the returned count includes sub-codes changed with it.
            var changed = store.SetUniFormatActive(c.Code, !c.Active);
            Reload(c.Code);
            // `c` still carries the value from before the toggle, so an active code reports being
            // retired and an inactive one reports being restored.
            status.Text = c.Active ? $"เลิกใช้ {changed} รหัส (รวมรหัสย่อย) · ใบ BOQ เก่ายังอ้างอิงได้" : $"ใช้อีกครั้ง {changed} รหัส";
        }

        internal void Changed() => Render();

        internal void NewLines()
        {
            // The panel's reload callback reloads around whatever code is selected at the moment
            // it is called.
            lines = new AssemblyLinesPanel(store, all, () => glass.Window, () => Reload(selected));
            linesHost.Content = lines.Element;
        }

        internal void GripEnter(object sender, MouseEventArgs e) => grip.Background = Arctic.Brush("Accent");

        internal void GripLeave(object sender, MouseEventArgs e) => grip.Background = Arctic.Brush("Hairline");

        /// <summary>
        /// Remembers the tree column width after the splitter drag so later layouts can reuse it.
        /// </summary>
        internal void DragDone(object sender, DragCompletedEventArgs e) => _assemblyTreeWidth = treeColumn.ActualWidth;

        internal void Import(object sender, RoutedEventArgs e)
        {
            var from = PickSheet(glass.Window);
            if (from == null) return;
            SheetImport<UniFormatCode> read;
            // Only file problems (for example a sheet held open by Excel) get this message; any
            // other exception propagates.
            try { read = LibrarySheets.ReadAssemblyCodes(SheetFile.ReadTable(from)); }
            // A file held open in Excel gets its own wording.
            catch (Exception ex) when (SheetFile.IsFileProblem(ex)) { Parts.Problem(status, "อ่านไฟล์ไม่ได้ — ปิดไฟล์ใน Excel ก่อนแล้วลองใหม่"); return; }
            // Nothing is written to the store until the user confirms the row count and the
            // reported problems.
            if (!ConfirmImport(glass.Window, "นำเข้า Assembly Code", Path.GetFileName(from), read.Items.Count, read.Problems)) return;
            var result = store.ImportUniFormats(read.Items);
            Reload(selected);
            status.Text = "นำเข้าแล้ว · " + result.Summary;
        }

        internal void Export(object sender, RoutedEventArgs e)
        {
            var to = PickSave(glass.Window, "OBTALIX Assembly Code", false);
            if (to == null) return;
            // Write reports failure to the status itself and returns false, in which case the
            // success text is not shown.
            if (Write(status, () => XlsxWriter.Write(to, "Assembly Code", LibrarySheets.AssemblyCodeTable(all), LibrarySheets.AssemblyCodeWidths))) status.Text = $"ส่งออก {all.Count:N0} รหัสแล้ว — {Path.GetFileName(to)}";
        }

        internal void Save(object sender, RoutedEventArgs e)
        {
            // Save returns how many codes had their recipes saved; zero means the draft held no
            // changes.
            var recipe = lines.Save();
            Reload(selected);
            status.Foreground = Arctic.Brush("Muted");
            status.Text = recipe > 0
                ? $"บันทึกรายการประกอบ {recipe:N0} รหัสแล้ว · ใช้กับ BOQ ครั้งถัดไป"
                : "ไม่มีอะไรเปลี่ยน";
        }

        internal bool IsSelect(UniFormatCode c) => c.Code == select;

        internal void Toggle(UniFormatRow row)
        {
            // Remove returns false when the code was collapsed, so one call flips the state either
            // way.
            if (!expanded.Remove(row.Item.Code)) expanded.Add(row.Item.Code);
            Render();
        }
    }

    /// <summary>
    /// The button is disabled in Click, and Answer, Load and the load callback each turn it back on
    /// whichever path they take.
    /// </summary>
    private sealed class ProjectPush
    {
        public Button toProject = null!;
        public AssemblyManager screen = null!;

        internal void Load(IReadOnlyList<TableRow> rows)
        {
            string path;
            try
            {
                // The table file always goes to OBTALIX\Revit under the roaming application data
                // folder, which is created if missing.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit");
                Directory.CreateDirectory(folder);
                path = Path.Combine(folder, "OBTALIX_ThaiUniFormat.txt");
                File.WriteAllText(path, UniFormatFile.Write(rows), UniFormatFile.Encoding);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed write ends the push here, so the button must come back on or it would
                // stay disabled.
                toProject.IsEnabled = true;
                Parts.Problem(screen.status, "สร้างไฟล์ตาราง Assembly Code ไม่ได้: " + ex.Message);
                return;
            }
            screen.status.Foreground = Arctic.Brush("Muted");
            screen.status.Text = $"กำลังนำเข้า {rows.Count:N0} รหัสเข้าโปรเจกต์…";
            // The callback runs when the project finishes loading the file; a null Problem means
            // success, otherwise the same summary is shown as a problem.
            screen.project.Load(path, rows.Count, result =>
            {
                toProject.IsEnabled = true;
                if (result.Problem == null)
                {
                    screen.status.Foreground = Arctic.Brush("Muted");
                    screen.status.Text = CodeWrites.ProjectLoaded(result);
                    return;
                }
                Parts.Problem(screen.status, CodeWrites.ProjectLoaded(result));
            });
        }

        internal void Click(object sender, RoutedEventArgs e)
        {
            toProject.IsEnabled = false;
            screen.status.Foreground = Arctic.Brush("Muted");
            screen.status.Text = "กำลังอ่านตาราง Assembly Code ของโปรเจกต์…";
            screen.project.Read(Answer);
        }

        /// <summary>
        /// The project's answer is handled through the window's dispatcher, so the controls below
        /// are touched only on its thread.
        /// </summary>
        void Answer(ProjectTable? table) => screen.glass.Window.Dispatcher.BeginInvoke(() =>
        {
            var rows = UniFormatFile.Rows(screen.store.UniFormats(), screen.project.CategoryId);
            // A null table means no project is open; the failure is reported through the usual
            // load summary with zero loaded.
            if (table == null)
            {
                toProject.IsEnabled = true;
                Parts.Problem(screen.status, CodeWrites.ProjectLoaded(new TableLoadResult(null, rows.Count, "เปิดโปรเจกต์ใน Revit ก่อน")));
                return;
            }
            // Compares the project's table with the library's code set so the prompt can describe
            // the difference.
            var ask = ProjectTables.Ask(table, rows.Select(r => r.Code).ToHashSet(StringComparer.Ordinal));
            // When the project has no table yet there is nothing to keep, so replace is chosen
            // without asking.
            var choice = ask.HasTable ? AskReplaceOrAppend(screen.glass.Window, table.Project, ask) : TableChoice.Replace;
            if (choice == TableChoice.Cancel)
            {
                toProject.IsEnabled = true;
                screen.status.Text = "ยกเลิกการนำเข้า Project";
                return;
            }
            // Append merges the library rows with the project's existing rows; replace sends the
            // library rows alone.
            Load(choice == TableChoice.Append ? UniFormatFile.Merge(rows, table.Rows) : rows);
        });
    }

    private sealed class CodeDialog
    {
        public string parent = null!;
        public ComboBox unit = null!;
        public IReadOnlyList<QuantityKind> kinds = null!;
        public List<UniFormatCode> codes = null!;
        /// <summary>
        /// Codes whose quantity kind is known, taking priority over the kind guessed from their
        /// unit text.
        /// </summary>
        public Dictionary<string, QuantityKind> kept = null!;
        public UnitWordHost? unitWords;
        /// <summary>
        /// Kind/word pairs removed while the dialog is open, kept out of the popup.
        /// </summary>
        public HashSet<(QuantityKind, string)> gone = null!;
        public TextBox shownText = null!;
        public Popup words = null!;
        public GlassWindow glass = null!;
        public TextBlock note = null!;
        /// <summary>
        /// Set once the unit combo box has loaded; until then a selection change leaves the shown
        /// unit text alone.
        /// </summary>
        public bool ready;
        public TextBox code = null!;
        public TextBox nameTh = null!;
        public IReadOnlyList<UniFormatCode> all = null!;
        public UniFormatCode? item;
        public QuantityKind? chosen;
        public UniFormatCode? saved;
        public TextBox nameEn = null!;
        public UniFormatCode? from;
        public bool adding;
        public UniFormatCode? copyOf;

        internal bool IsParent(UniFormatCode c) => c.Code == parent;

        internal QuantityKind? Kind()
        {
            // Index 0 is an entry with no kind, so entries 1..kinds.Count map to kinds[index - 1]:
            // index 2 gives kinds[1]. Nothing selected (-1) or 0 gives null.
            if (unit.SelectedIndex < 1 || unit.SelectedIndex > kinds.Count) return null;
            return kinds[unit.SelectedIndex - 1];
        }

        internal void ShowWords()
        {
            if (Kind() is not { } k) return;
            var panel = new StackPanel();
            // Words the user removed while this dialog is open are filtered out, along with words
            // the word host hides.
            // The kind's own words, then every word a code of this kind shows, less the hidden ones.
            var hidden = unitWords?.Hidden(k) ?? new HashSet<string>();
            // Lists the kind's own display words, then the unit of every code whose known or
            // inferred kind matches. Blanks and hidden words are dropped, and duplicates kept
            // once.
            var shown = UniFormat.DisplayUnits(k).Concat(codes
                    .Where(c => (kept.TryGetValue(c.Code, out var known) ? known : UniFormat.KindFromUnit(c.Unit)) == k)
                    .Select(c => c.Unit.Trim()))
                .Where(w => w.Length > 0 && !hidden.Contains(w)).Distinct(StringComparer.Ordinal);
            foreach (var w in shown.Where(w => !gone.Contains((k, w))))
            {
                var row = new Button
                {
                    Style = Arctic.Style("Kh.Button.Icon"), HorizontalContentAlignment = HorizontalAlignment.Stretch, MinWidth = 120, Height = 30,
                    Content = new TextBlock { Text = w, Margin = new Thickness(10, 0, 10, 0), HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center, FontWeight = w == shownText.Text.Trim() ? FontWeights.SemiBold : FontWeights.Normal },
                };
                // Picking a word copies it into the unit box and closes the popup.
                row.Click += (_, _) => { shownText.Text = w; words.IsOpen = false; };
                // The primary word gets no "×".
                var line = new DockPanel { Margin = new Thickness(0, 1, 0, 1) };
                // Delete buttons appear only when a word host exists to remove from, and never on
                // the kind's primary word.
                if (unitWords != null && w != UniFormat.PrimaryUnit(k))
                {
                    // Counts codes showing this word for the same kind, so the tooltip can say how
                    // many will fall back to the primary word.
                    var uses = codes.Count(c => c.Unit.Trim() == w
                        && (kept.TryGetValue(c.Code, out var known) ? known : UniFormat.KindFromUnit(w)) == k);
                    var x = Kit.Delete(uses != 0 ? $"ลบคำ \"{w}\" · {uses:N0} รหัสที่แสดงคำนี้กลับเป็น {UniFormat.PrimaryUnit(k)}" : "ลบคำ \"" + w + "\" ออกจากรายการ", 16);
                    x.Margin = new Thickness(6, 0, 2, 0);
                    x.Click += (_, _) =>
                    {
                        unitWords.Remove(k, w);
                        // The box falls back to the primary word so it never keeps showing a word
                        // that was just removed.
                        shownText.Text = UniFormat.PrimaryUnit(k);
                        words.IsOpen = false;
                    };
                    DockPanel.SetDock(x, Dock.Right);
                    line.Children.Add(x);
                }
                line.Children.Add(row);
                panel.Children.Add(line);
            }
            // The popup is at least as wide as the unit box plus room for the delete buttons, and
            // scrolls beyond 320 high.
            words.Child = new Border { Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(4), MinWidth = shownText.ActualWidth + 34, Child = new ScrollViewer { Content = panel, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
        }

        internal void UnitLeft(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Leaving the unit box empty while a kind is selected fills in that kind's primary
            // word.
            if (shownText.Text.Trim().Length == 0 && Kind() is { } kind) shownText.Text = UniFormat.PrimaryUnit(kind);
        }

        internal void UnitLoaded(object sender, EventArgs e) => ready = true;

        internal void UnitChanged(object sender, SelectionChangedEventArgs e)
        {
            // A new kind resets the shown word to its primary word.
            if (ready && Kind() is { } kind) shownText.Text = UniFormat.PrimaryUnit(kind);
        }

        internal void Close(object sender, RoutedEventArgs e) => glass.Close();

        internal void Save(object sender, RoutedEventArgs e)
        {
            var c = code.Text.Trim();
            // Validation runs on the trimmed code; a problem is shown in the dialog's note and the
            // dialog stays open.
            if (Problem(c, nameTh.Text, all.ToList(), item?.Code) is { } problem) { Parts.Problem(note, problem); return; }
            string unitWord;
            QuantityKind? kindToSave;
            // With a kind chosen, UnitToSave decides both the word and the kind to store; with
            // none, the typed text is kept as is and no kind is set.
            if (Kind() is { } kind) (unitWord, kindToSave) = UniFormat.UnitToSave(kind, shownText.Text);
            else { unitWord = shownText.Text.Trim(); kindToSave = null; }
            chosen = kindToSave;
            // Parent and level come from the code itself. A new code starts active, and group,
            // spec and weight are carried over from `from`, if any.
            saved = new UniFormatCode(c, UniFormat.ParentOf(c), UniFormat.LevelOf(c), nameTh.Text.Trim(), nameEn.Text.Trim(),
                unitWord,
                item?.Active ?? true,
                from?.Group ?? "", from?.Spec ?? "",
                from?.Kg);
            // Callers read `saved` and `chosen` after the close; both stay null when the dialog
            // closes through Close.
            glass.Close();
        }

        internal void Opened(object sender, RoutedEventArgs e)
        {
            (adding && copyOf == null ? code : nameTh).Focus();
            // A copy keeps its generated code, so the focus goes to the name with its text
            // selected, ready to be typed over.
            if (copyOf != null) nameTh.SelectAll();
        }

        /// <summary>Why this code can't be saved (null = it can): its shape, a name, no duplicate, and its parent first.</summary>
        private static string? Problem(string code, string name, IReadOnlyCollection<UniFormatCode> all, string? editing)
        {
            // Level 0 means the text matches no UniFormat shape, so the other checks are skipped.
            if (UniFormat.LevelOf(code) == 0) return "รหัสต้องเป็นรูปแบบ UniFormat เช่น C, C10, C1001, C1001001";
            if (string.IsNullOrWhiteSpace(name)) return "ใส่ชื่อหมวด";
            // The code being edited may keep its own code; any other existing match is a
            // duplicate.
            if (!string.Equals(code, editing, StringComparison.Ordinal) && all.Any(c => c.Code == code))
                return "รหัส " + code + " มีอยู่แล้ว";
            var parent = UniFormat.ParentOf(code);
            // An empty parent marks a top-level code, which needs no parent; otherwise the parent
            // must already exist in the list.
            return parent.Length > 0 && all.All(c => c.Code != parent) ? "ยังไม่มีหมวดแม่ " + parent : null;
        }
    }
}
