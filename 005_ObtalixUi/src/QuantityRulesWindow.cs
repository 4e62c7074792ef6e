/*
 * Shows a modal editor for the local quantity-rule library. The rules are copied into a draft
 * list, edited through a list on the left and an editor on the right, and written back through
 * LibraryStore only when Save passes validation. Build's nested functions share two pieces of
 * state, the draft list and the chosen rule code; each click updates them and then calls Rebuild
 * to redraw both panes from scratch. Typing takes a lighter path that redraws only the list and
 * the trial check, so the editor's boxes and caret survive. Excel export and import also work on
 * the draft, and Edit wraps Build for a WPF owner and reports whether Save finished.
 */
namespace Obtalix.Ui;

using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Ui.Theme;
using Microsoft.Win32;

/// <summary>สูตรปริมาณ — คลังกลางในเครื่อง ใช้ทุกโครงการ</summary>
public static class QuantityRulesWindow
{
    /// <summary>แก้แล้วบันทึกไหม</summary>
    public static bool Edit(Window owner, LibraryStore library, ModelScan scan,
        ScanCategory? sampleCategory, string? sampleTypeKey)
    {
        // Build gets the owner's native handle and hands back a callback; the callback is read
        // only after ShowDialog returns, when its answer can no longer change.
        var window = Build(new System.Windows.Interop.WindowInteropHelper(owner).Handle, library, scan, sampleCategory, sampleTypeKey, out var saved);
        window.Owner = owner;
        window.ShowDialog();
        // True only when Save validated every rule and stored the draft; closing with Cancel or
        // the window frame leaves it false.
        return saved();
    }

    /// <summary>
    /// Builds the dialog without showing it; the caller shows the window and may query saved
    /// afterwards, which stays false until Save has stored the rules.
    /// </summary>
    internal static Window Build(nint owner, LibraryStore library, ModelScan scan,
        ScanCategory? sampleCategory, string? sampleTypeKey, out Func<bool> saved)
    {
        var glass = new GlassWindow("สูตรปริมาณ", "คลังกลางในเครื่อง ใช้ทุกโครงการ · แก้แล้วกดบันทึก · ค่าที่ไม่ได้แก้ตามรุ่น add-in",
            "M4 9l8-4 8 4v8l-8 4-8-4z M4 9l8 4 8-4 M12 13v8 M3 19l7 3.5 M21 11v6", 1100, 740, owner, false);
        glass.Window.MinWidth = 900;
        glass.Window.MinHeight = 520;

        // Working copy of the library rules; every button edits this list, and only Save writes it
        // back to the library.
        var draft = library.QuantityRules().ToList();
        // Picks the first rule in the sample category, or simply the first rule when no category
        // is given; the draft[0] fallback requires the library to hold at least one rule. Example:
        // if sampleCategory has no rules, FirstOrDefault gives null and the first rule overall is
        // chosen.
        var chosen = draft.FirstOrDefault(r => sampleCategory is null || r.Category == sampleCategory)?.Code ?? draft[0].Code;
        var done = false;
        // saved reads done through a closure, so the caller sees the value that Save sets later.
        saved = () => done;

        var list = new StackPanel();
        var editor = new StackPanel();
        var status = GlassWindow.Note(string.Empty);
        // One border is reused by every editor rebuild: RefreshCheck recolours it and
        // RebuildEditor adds it again to the new editor content.
        var check = new Border { CornerRadius = new CornerRadius(10), Padding = new Thickness(12, 8, 12, 8), Margin = new Thickness(0, 12, 0, 0) };
        var checkText = new TextBlock { TextWrapping = TextWrapping.Wrap };
        check.Child = checkText;

        var exportButton = GlassWindow.SecondaryButton("ส่งออก Excel", false);
        exportButton.Click += (_, _) =>
        {
            var dialog = new SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"สูตรปริมาณ {DateTime.Now:yyyy-MM-dd}.xlsx",
                Title = "ส่งออกสูตรปริมาณ",
            };
            if (dialog.ShowDialog(glass.Window) != true)
            {
                return;
            }
            try
            {
                // Exports the current draft, including edits that are not saved yet, and leaves
                // the library untouched.
                XlsxWriter.Write(dialog.FileName, "สูตรปริมาณ", QuantityRuleSheet.Rows(draft), QuantityRuleSheet.Widths);
                status.Foreground = Arctic.Brush("Muted");
                status.Text = $"บันทึก {Path.GetFileName(dialog.FileName)} แล้ว ({draft.Count:N0} สูตร)";
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only I/O and access errors are caught, such as a file that another program holds
                // open; other exceptions propagate.
                Parts.Problem(status, "บันทึกไฟล์ไม่ได้ — ไฟล์อาจเปิดอยู่ (" + exception.Message + ")");
            }
        };
        var importButton = GlassWindow.SecondaryButton("นำเข้า Excel", false);
        importButton.Click += (_, _) =>
        {
            var dialog = new OpenFileDialog { Filter = "Excel หรือ CSV (*.xlsx;*.csv)|*.xlsx;*.csv", Title = "นำเข้าสูตรปริมาณ" };
            if (dialog.ShowDialog(glass.Window) != true)
            {
                return;
            }
            try
            {
                // The sheet is read against the current draft, and the result replaces the draft
                // as a whole; problem rows are skipped and reported instead of failing the import.
                var result = QuantityRuleSheet.Read(SheetFile.ReadTable(dialog.FileName), draft);
                draft = result.Rules.ToList();
                // Keeps the selection valid: when the chosen code is not among the imported rules,
                // the first rule is selected, because Selected() needs chosen to exist.
                if (draft.All(r => r.Code != chosen))
                {
                    chosen = draft[0].Code;
                }
                Rebuild();
                status.Foreground = Arctic.Brush(result.Problems.Count > 0 ? "Warning" : "Muted");
                // With problems, shows their count and the first message, plus an ellipsis when
                // there are more; the tooltip lists them all. Example: three bad rows give a count
                // of 3, the first message and a trailing ellipsis.
                status.Text = result.Problems.Count > 0
                    ? $"นำเข้าแล้ว ข้าม {result.Problems.Count:N0} แถว: {result.Problems[0]}" + (result.Problems.Count > 1 ? " …" : string.Empty) + " — ยังไม่บันทึก"
                    : "นำเข้าแล้ว — ยังไม่บันทึก กดบันทึกเพื่อใช้";
                status.ToolTip = result.Problems.Count > 0 ? string.Join("\n", result.Problems) : null;
            }
            catch (Exception exception) when (SheetFile.IsFileProblem(exception))
            {
                // Only exceptions that SheetFile.IsFileProblem accepts are reported here.
                Parts.Problem(status, "อ่านไฟล์ไม่ได้ — " + exception.Message);
            }
        };
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", true);
        // Closing this way leaves done untouched, so saved stays false.
        cancel.Click += (_, _) => glass.Close();
        var save = GlassWindow.PrimaryButton("บันทึก");
        save.Click += (_, _) =>
        {
            // Each rule is validated against the whole draft, and the first failing one in draft
            // order is reported.
            var bad = draft.Select(r => (Rule: r, Problem: QuantityRules.Validate(r, draft))).FirstOrDefault(x => x.Problem is not null);
            if (bad.Problem is not null)
            {
                // Moves the editor to the failing rule so its check box shows the problem next to
                // the formula.
                chosen = bad.Rule.Code;
                Rebuild();
                Parts.Problem(status, "บันทึกไม่ได้ — " + bad.Rule.Name + ": " + bad.Problem);
                return;
            }
            // Only after every rule passes is the draft stored and done set, before the close, so
            // the caller reads true.
            library.SaveQuantityRules(draft);
            done = true;
            glass.Close();
        };

        var listScroll = new Border { Width = 300, BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(0, 0, 12, 0), Margin = new Thickness(0, 0, 18, 0) };
        listScroll.Child = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The list is docked left; the editor scroller, added last, fills the remaining space.
        DockPanel.SetDock(listScroll, Dock.Left);
        var body = new DockPanel();
        body.Children.Add(listScroll);
        body.Children.Add(new ScrollViewer { Content = editor, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        glass.Body = body;
        glass.SetFooter(status, exportButton, importButton, cancel, save);

        // Redraws the left pane from draft: for each category in ScanCategories.All order, a
        // heading, that category's rules as rows in draft order, and an add button for that
        // category.
        void RebuildList()
        {
            list.Children.Clear();
            foreach (var category in ScanCategories.All)
            {
                // The first heading has no top margin; later headings get 12 to separate the
                // groups.
                list.Children.Add(new TextBlock
                {
                    Text = category.Label,
                    FontWeight = FontWeights.Medium,
                    Foreground = Arctic.Brush("Muted"),
                    Margin = new Thickness(4, list.Children.Count == 0 ? 0 : 12, 0, 4),
                });
                foreach (var rule in draft.Where(r => r.Category == category.Key))
                {
                    list.Children.Add(Row(rule));
                }
                var add = GlassWindow.SecondaryButton("+ เพิ่มปริมาณ", false);
                add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                add.Padding = new Thickness(10, 2, 10, 3);
                add.Margin = new Thickness(4, 4, 0, 0);
                AutomationProperties.SetName(add, "เพิ่มปริมาณในหมวด" + category.NameTh);
                // Copied into a local so each add button's handler keeps its own category.
                var key = category.Key;
                add.Click += (_, _) =>
                {
                    var name = "ปริมาณใหม่";
                    // ชื่อตัวแปร "NEW_QTY" ซ้ำในหมวดเดียวกันไม่ได้ — เติมเลขต่อท้ายไว้ล่วงหน้า
                    var variable = "NEW_QTY";
                    var suffix = 2;
                    // Example: if the category already has NEW_QTY and NEW_QTY_2, the loop tries
                    // NEW_QTY_2 and then settles on NEW_QTY_3. Other categories are not checked,
                    // so the same name may appear there.
                    while (draft.Any(r => r.Category == key && r.Variable == variable))
                    {
                        variable = $"NEW_QTY_{suffix}";
                        suffix++;
                    }
                    // A new rule gets the unit m² and the category's first raw variable name;
                    // RawVariables must return at least one entry for the category.
                    var rule = QuantityRules.New(key, name, variable, "m²", QuantityRules.RawVariables(key)[0].Name, draft);
                    draft.Add(rule);
                    // Re-sorts so the new rule lands inside its category: by category number,
                    // built-in rules before added ones, then by Order. The editor uses this order
                    // to decide which earlier quantities a rule may reference.
                    draft = draft.OrderBy(r => (int)r.Category).ThenBy(r => r.BuiltIn ? 0 : 1).ThenBy(r => r.Order).ToList();
                    chosen = rule.Code;
                    Rebuild();
                };
                list.Children.Add(add);
            }
        }

        // Pill precedence is an invalid formula first, then switched off, then edited versus
        // default for built-in rules, and otherwise added by the user. Example: an inactive
        // built-in rule with a bad formula shows the invalid pill.
        FrameworkElement Row(QuantityRule rule)
        {
            // สถานะต้องไม่พึ่งสี — เลยสูตรผิดขึ้นคำเสมอ
            var pills = new DockPanel();
            var pill = QuantityRules.Validate(rule, draft) is not null
                ? QuantityWindow.Pill("สูตรผิด", "Danger", "DangerSoft")
                : !rule.IsActive
                    ? QuantityWindow.Pill("ปิดใช้", "Muted", "Header")
                    : rule.BuiltIn
                        ? (QuantityRules.Changes([rule]).Count > 0
                            ? QuantityWindow.Pill("แก้แล้ว", "Warning", "WarningSoft")
                            : QuantityWindow.Pill("ตั้งต้น", "Success", "SuccessSoft"))
                        : QuantityWindow.Pill("เพิ่มเอง", "Accent", "Soft");
            DockPanel.SetDock(pill, Dock.Right);
            pills.Children.Add(pill);
            var text = new StackPanel();
            text.Children.Add(new TextBlock { Text = rule.Name, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = Arctic.Brush(rule.IsActive ? "Text" : "Muted") });
            text.Children.Add(new TextBlock { Text = rule.Code, FontSize = 11, Foreground = Arctic.Brush("Muted"), FontFamily = new FontFamily("Consolas") });
            pills.Children.Add(text);
            // The code is copied so the click handler keeps this row's code; the chosen row gets
            // the Soft background and Accent border.
            var code = rule.Code;
            var picked = code == chosen;
            var button = new Button
            {
                Content = pills,
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 0, 3),
                Background = Arctic.Brush(picked ? "Soft" : "Field"),
                BorderBrush = Arctic.Brush(picked ? "Accent" : "Hairline"),
                BorderThickness = new Thickness(1),
                Template = Rounded(),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            AutomationProperties.SetName(button, rule.Name + " " + rule.Code);
            // Clicking a row selects it and redraws both panes.
            button.Click += (_, _) =>
            {
                chosen = code;
                Rebuild();
            };
            return button;
        }

        // Shows the selected rule's validation result or, when the rule is valid, a trial value
        // computed on the scanned model.
        void RefreshCheck()
        {
            var rule = Selected();
            if (QuantityRules.Validate(rule, draft) is { } problem)
            {
                check.Background = Arctic.Brush("DangerSoft");
                checkText.Foreground = Arctic.Brush("Danger");
                checkText.Text = "สูตรผิด — " + problem;
                return;
            }
            // ลองคิดกับโมเดลจริง
            var trial = draft.Select(r => r.Code == rule.Code ? r with { IsActive = true } : r).ToList();
            var category = QuantityTakeoff.Compute(scan, trial).FirstOrDefault(c => c.Category.Key == rule.Category);
            // Prefers the sample type the window was opened with, but only when the rule is in the
            // sample category; otherwise the category's first type is used.
            var type = category?.Types.FirstOrDefault(t => sampleCategory == rule.Category && t.TypeKey == sampleTypeKey)
                       ?? category?.Types.FirstOrDefault();
            // at is the rule's position among the category's computed rules, and type.Values is
            // read at that same position; -1 means the rule is not among them.
            var at = category?.Rules.ToList().FindIndex(r => r.Code == rule.Code) ?? -1;
            check.Background = Arctic.Brush("SuccessSoft");
            checkText.Foreground = Arctic.Brush("Success");
            // Without a type or a matching rule, the message says the model has nothing in this
            // category to try; a null value shows a dash.
            checkText.Text = type is null || at < 0
                ? "สูตรถูก · โมเดลนี้ไม่มีชิ้นงานในหมวดนี้ให้ลอง"
                : $"สูตรถูก · ลองกับ {type.TypeName} ({type.Count:N0} ชิ้น): " + (type.Values[at] is { } number ? QuantityWindow.Number(number, rule.Unit) + " " + rule.Unit : "—");
        }

        // Recreates the editor for the selected rule. Handlers are attached only after the boxes
        // hold the rule's values, so filling the boxes does not count as an edit.
        void RebuildEditor()
        {
            editor.Children.Clear();
            var rule = Selected();
            editor.Children.Add(new TextBlock
            {
                Text = ScanCategories.Of(rule.Category).Label + " · " + rule.Code,
                FontSize = 12.5,
                Foreground = Arctic.Brush("Muted"),
                Margin = new Thickness(0, 0, 0, 10),
            });
            var nameBox = new TextBox { Text = rule.Name };
            var unitBox = new TextBox { Text = rule.Unit, Width = 110 };
            // Built-in rules keep their variable read-only, and Edited also ignores this box for
            // them.
            var variableBox = new TextBox { Text = rule.Variable, IsReadOnly = rule.BuiltIn, ToolTip = rule.BuiltIn ? "ชื่อตัวแปรของค่าตั้งต้นแก้ไม่ได้ — ปริมาณหลังจากนี้อ้างชื่อนี้" : "ชื่อที่ปริมาณหลังจากนี้ใช้อ้าง (อังกฤษ ตัวเลข _)" };
            var aggregate = new ComboBox { Width = 130 };
            aggregate.Items.Add("รวมทุกชิ้น");
            aggregate.Items.Add("เฉลี่ยต่อชิ้น");
            // Index 1 maps to Average and any other index to Sum, matching the order of the two
            // items added above.
            aggregate.SelectedIndex = rule.Aggregate == QuantityAggregate.Average ? 1 : 0;
            var formulaBox = new TextBox { Text = rule.Formula, FontFamily = new FontFamily("Consolas"), FontSize = 14, MinHeight = 38, VerticalContentAlignment = System.Windows.VerticalAlignment.Center };

            editor.Children.Add(Field("ชื่อปริมาณ", nameBox));
            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var variablePanel = Field("ตัวแปร", variableBox);
            variablePanel.Margin = new Thickness(0, 0, 10, 10);
            var unitPanel = Field("หน่วย", unitBox);
            unitPanel.Margin = new Thickness(0, 0, 10, 10);
            Grid.SetColumn(unitPanel, 1);
            var aggregatePanel = Field("Type หนึ่งคิดแบบ", aggregate);
            Grid.SetColumn(aggregatePanel, 2);
            row.Children.Add(variablePanel);
            row.Children.Add(unitPanel);
            row.Children.Add(aggregatePanel);
            editor.Children.Add(row);
            editor.Children.Add(Field("สูตร", formulaBox));

            // ทุกตัวแปร = คลิกใส่สูตรที่เคอร์เซอร์ — ตัวดิบของหมวด + ตัวแปรของปริมาณที่อยู่ก่อนหน้า
            var chips = new WrapPanel();
            var earlier = draft.Where(r => r.Category == rule.Category).ToList();
            // earlier holds every rule of this category in draft order, and before keeps those
            // ahead of the selected one. Example: for the third rule in its category, before holds
            // the first two; a FindIndex result of -1 is clamped to 0, which gives none.
            var before = earlier.Take(Math.Max(0, earlier.FindIndex(r => r.Code == rule.Code))).ToList();
            foreach (var raw in QuantityRules.RawVariables(rule.Category))
            {
                chips.Children.Add(Chip(raw.Name, $"{raw.Meaning} ({raw.Unit}) · จาก {(raw.Source == QuantitySource.Revit ? "Revit" : "Geometry")}", formulaBox));
            }
            // Earlier quantities are offered as chips unless their variable shares a name with a
            // raw variable, which already has its own chip.
            foreach (var item in before.Where(r => QuantityRules.RawVariables(rule.Category).All(v => v.Name != r.Variable)))
            {
                chips.Children.Add(Chip(item.Variable, $"ปริมาณ {item.Name} ({item.Unit})", formulaBox));
            }
            // These templates contain '(' so Chip puts the caret inside the parentheses.
            foreach (var function in new[] { "MIN( , )", "MAX( , )", "ROUND( , 2)", "IF( , , )" })
            {
                chips.Children.Add(Chip(function, "ฟังก์ชัน", formulaBox));
            }
            editor.Children.Add(chips);
            editor.Children.Add(new TextBlock
            {
                Text = "ใช้ได้: + − × ÷ ( ) ตัวเลข · เทียบ < > <= >= = <> ในเงื่อนไข IF · หารด้วย 0 ได้ 0 · ใช้ได้เฉพาะค่าจากโมเดลและปริมาณที่อยู่ก่อนหน้า",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 6, 0, 0),
            });

            editor.Children.Add(check);
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 12, 0, 0) };
            if (rule.BuiltIn)
            {
                var back = GlassWindow.SecondaryButton("คืนค่าตั้งต้น", false);
                // Enabled only when Changes reports a difference from the default.
                back.IsEnabled = QuantityRules.Changes([rule]).Count > 0;
                back.Click += (_, _) =>
                {
                    // Replaces the whole record with the default entry that has the same Code,
                    // discarding every edit to it.
                    Replace(QuantityRules.Defaults.First(d => d.Code == rule.Code));
                    Rebuild();
                };
                actions.Children.Add(back);
            }
            var toggle = GlassWindow.SecondaryButton(rule.IsActive ? "ปิดใช้" : "เปิดใช้", false);
            toggle.Margin = new Thickness(8, 0, 0, 0);
            toggle.ToolTip = "ปิดใช้ = ไม่แสดงเป็นคอลัมน์ แต่ปริมาณหลังจากนี้ยังอ้างค่าได้";
            toggle.Click += (_, _) =>
            {
                // Reads Selected() at click time rather than the captured rule, so the flip keeps
                // any edits typed since the editor was built.
                Replace(Selected() with { IsActive = !Selected().IsActive });
                Rebuild();
            };
            actions.Children.Add(toggle);
            if (!rule.BuiltIn)
            {
                var remove = GlassWindow.SecondaryButton("ลบปริมาณนี้", false);
                remove.Margin = new Thickness(8, 0, 0, 0);
                remove.Click += (_, _) =>
                {
                    // Removes by code, then selects the last remaining rule of the same category,
                    // or the first rule overall when that category is now empty.
                    var index = draft.FindIndex(r => r.Code == rule.Code);
                    draft.RemoveAt(index);
                    chosen = draft.Where(r => r.Category == rule.Category).Select(r => r.Code).LastOrDefault() ?? draft[0].Code;
                    Rebuild();
                };
                actions.Children.Add(remove);
            }
            editor.Children.Add(actions);

            // Writes all fields back into the selected rule on every change: the name as typed,
            // the unit trimmed, and for added rules the variable trimmed and upper-cased. Example:
            // typing " wall_a " stores WALL_A.
            void Edited()
            {
                Replace(Selected() with
                {
                    Name = nameBox.Text,
                    Unit = unitBox.Text.Trim(),
                    Variable = rule.BuiltIn ? rule.Variable : variableBox.Text.Trim().ToUpperInvariant(),
                    Aggregate = aggregate.SelectedIndex == 1 ? QuantityAggregate.Average : QuantityAggregate.Sum,
                    Formula = formulaBox.Text,
                });
                // สร้างเฉพาะรายการใหม่ — ช่องกรอกคงอยู่ เคอร์เซอร์ไม่หลุด
                RebuildList();
                RefreshCheck();
            }
            nameBox.TextChanged += (_, _) => Edited();
            unitBox.TextChanged += (_, _) => Edited();
            variableBox.TextChanged += (_, _) => Edited();
            formulaBox.TextChanged += (_, _) => Edited();
            aggregate.SelectionChanged += (_, _) => Edited();
            // Initial check for the freshly built editor.
            RefreshCheck();
        }

        // Swaps in a rule by Code and keeps its position in draft; this relies on Code identifying
        // exactly one existing rule.
        void Replace(QuantityRule next)
        {
            var at = draft.FindIndex(r => r.Code == next.Code);
            draft[at] = next;
        }

        // Throws if chosen names no rule, which is why import and remove reset chosen before
        // redrawing.
        QuantityRule Selected() => draft.First(r => r.Code == chosen);

        // Full redraw of both panes, used after clicks, import and a failed save.
        void Rebuild()
        {
            RebuildList();
            RebuildEditor();
        }
        // Draws the initial state before the window is returned.
        Rebuild();
        return glass.Window;
    }

    /// <summary>ช่องกรอกมีป้ายและชื่อให้ตัวอ่านหน้าจอ</summary>
    private static FrameworkElement Field(string label, Control control)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        panel.Children.Add(GlassWindow.Label(label));
        panel.Children.Add(control);
        AutomationProperties.SetName(control, label);
        return panel;
    }

    /// <summary>
    /// Makes a small button that inserts its text into the formula box at the caret and then
    /// returns focus to the box.
    /// </summary>
    private static Button Chip(string text, string tip, TextBox formula)
    {
        var button = new Button
        {
            Content = new TextBlock { Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 12, Foreground = Arctic.Brush("Accent") },
            Padding = new Thickness(8, 2, 8, 3),
            Margin = new Thickness(0, 6, 6, 0),
            ToolTip = tip,
            Background = Arctic.Brush("Field"),
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1),
            Template = Rounded(),
            Cursor = System.Windows.Input.Cursors.Hand,
            MinWidth = 0, MinHeight = 0, Height = double.NaN,
        };
        AutomationProperties.SetName(button, "ใส่ " + text);
        button.Click += (_, _) =>
        {
            var at = formula.CaretIndex;
            // Function templates go in unchanged; other names get a leading space when the
            // previous character is not whitespace, and always a trailing space. Example: formula
            // "A" with the caret at 1 and chip LENGTH becomes "A LENGTH ".
            var insert = text.Contains('(') ? text : (at > 0 && !char.IsWhiteSpace(formula.Text[at - 1]) ? " " : string.Empty) + text + " ";
            // Setting Text raises TextChanged, so Edited stores the new formula.
            formula.Text = formula.Text.Insert(at, insert);
            // For a function the caret lands just after the opening parenthesis. Example:
            // inserting MIN( , ) at caret 5 gives 5 + 3 + 1 = 9; other text puts the caret after
            // the insert, 1 + 8 = 9 in the LENGTH example.
            formula.CaretIndex = at + (text.Contains('(') ? text.IndexOf('(') + 1 : insert.Length);
            formula.Focus();
        };
        return button;
    }

    /// <summary>
    /// Rounded Border whose background, border brush, thickness and padding follow the button's own
    /// properties, with the content stretched to full width so a row's pill can dock to the right
    /// edge.
    /// </summary>
    private static ControlTemplate Rounded()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetBinding(Border.BackgroundProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderBrushProperty, new Binding("BorderBrush") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.BorderThicknessProperty, new Binding("BorderThickness") { RelativeSource = RelativeSource.TemplatedParent });
        border.SetBinding(Border.PaddingProperty, new Binding("Padding") { RelativeSource = RelativeSource.TemplatedParent });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(FrameworkElement.HorizontalAlignmentProperty, System.Windows.HorizontalAlignment.Stretch);
        border.AppendChild(content);
        return new ControlTemplate(typeof(Button)) { VisualTree = border };
    }
}
