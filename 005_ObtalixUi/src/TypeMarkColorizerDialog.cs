/*
 * Builds a non-modal dialog that colours model elements by the value of one chosen parameter, then
 * hands the user's choices back through callbacks. Build wires every control to a small set of
 * shared locals: the field, palette, scope, group colours, switched-off group keys, ticked
 * category keys, folded category keys and chosen 3D view ids. Each click or selection change
 * updates those locals and then calls the matching Refresh or Rebuild local function, which clears
 * and redraws its panel from that state. RebuildFromView drives a full redraw: categories, then
 * group rows, then the preview and footer note. Apply and restore close the window first and then
 * pass a request or a list of view ids to the caller.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Colorizer;
using Obtalix.Core.Views;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>หน้าต่าง Type Mark Colorizer (แนวทาง 1) — เลือกหมวด พารามิเตอร์ ค่า และสี แล้วลงสีในวิว</summary>
public static class TypeMarkColorizerDialog {
    /// <summary>
    /// Builds the window and shows it non-modally, so this returns at once and onApply, onRestore
    /// and onChoice run later from the window's event handlers.
    /// </summary>
    public static void Show(
        IReadOnlyList<ColorizeViewChoice> views,
        IReadOnlyList<ColorizeItem> items,
        ColorizeRecord record,
        ColorizeChoice choice,
        nint owner,
        Action<ColorizeRequest> onApply,
        Action<IReadOnlyList<string>> onRestore,
        Action<ColorizeChoice> onChoice) {
        Build(views, items, record, choice, owner, onApply, onRestore, onChoice).Show();
    }

    // ประกอบหน้าต่าง — แยกให้ทดสอบ UI ได้โดยไม่ต้องเปิดหน้าต่าง
    internal static Window Build(
        IReadOnlyList<ColorizeViewChoice> views,
        IReadOnlyList<ColorizeItem> items,
        ColorizeRecord record,
        ColorizeChoice choice,
        nint owner,
        Action<ColorizeRequest> onApply,
        Action<IReadOnlyList<string>> onRestore,
        Action<ColorizeChoice> onChoice) {
        // views must contain an entry with IsCurrent set, otherwise First throws; that entry is
        // the fallback target view and supplies the name shown in the subtitle.
        var current = views.First(v => v.IsCurrent);
        var glass = new GlassWindow("Graphic Override",
            $"ลงสีชิ้นงานตามข้อมูล · กลุ่มอ่านจากวิว {current.Name} · Ctrl+Z ครั้งเดียวย้อนได้หมด",
            "M4 5h6v16H4z M4 13h6 M14.5 13.5l6-6a1.5 1.5 0 0 0-2.1-2.1l-6 6 M12.4 11.4c-1.9.3-2.1 2.5-3.1 3.1 1.9.8 4.4.3 5.2-1z",
            1280, 760, owner);
        glass.Window.MinWidth = 1060;   // ต่ำกว่านี้แถวโตไม่อ่าน — กล่องซ้อนกัน
        glass.Window.MinHeight = 560;

        // The field falls back in three steps: the remembered choice.Field if items still offer
        // it, else TypeMark if offered, else the first available field, else TypeMark when no
        // field is available at all.
        var fields = ColorizeFields.Available(items);
        var palette = choice.Palette;
        var field = fields.Any(f => f.Key == choice.Field)
            ? choice.Field
            : (fields.Any(f => f.Key == "TypeMark") ? "TypeMark" : fields.FirstOrDefault()?.Key ?? "TypeMark");
        // กลุ่มอ่านจากทุกชิ้นในวิว; สีผูกกับ key ของกลุ่ม
        IReadOnlyList<ColorizeCategory> allGroups = [];
        // Keyed by group key and replaced whole by RebuildGroups; the palette box and the colour
        // picker edit single entries, and Overrides, the chips and the preview all index it by
        // group key.
        var colours = new Dictionary<string, Rgb>(StringComparer.Ordinal);
        var off = new HashSet<string>(StringComparer.Ordinal);     // key ของกลุ่มที่ปิดการลงสี — ตามค่า ไม่ใช่ลำดับ
        var folded = new HashSet<string>(StringComparer.Ordinal);  // key ของหมวดที่พับรายชื่อ (จำตามหมวดข้าม re-render)
        // Ticked category keys; nothing in this code clears the set, so a ticked category stays
        // ticked when the field or scope changes and it still exists.
        var ticked = new HashSet<string>(StringComparer.Ordinal);

        // Groups and colours always come from every element in the view, whatever the scope, so a
        // group keeps the same colour when the scope changes; off is cleared because its keys
        // belong to the previous field's values.
        void RebuildGroups() {
            allGroups = ColorizeGroups.Build(items, ColorizeScope.AllViewElements, field);
            // The Kept result is passed to Paint along with the record and field, so colours from
            // an earlier run can be carried into this dialog.
            colours = ColorPalettes.Paint(allGroups, palette, ColorPalettes.Kept(items, record, field));
            off.Clear();
        }

        // When any item is already selected the dialog opens in the selected-elements scope;
        // otherwise it covers the whole view.
        var scope = items.Any(i => i.Selected) ? ColorizeScope.SelectedElements : ColorizeScope.AllViewElements;
        // Stays empty until the first RebuildFromView call at the end of Build; it is the category
        // list for the active scope and the source of every panel.
        IReadOnlyList<ColorizeCategory> shown = [];
        RebuildGroups();
        // start is used only to choose the initial ticks for the opening scope; it is not kept
        // afterwards.
        IReadOnlyList<ColorizeCategory> start = ColorizeGroups.Build(items, scope, field);
        string[] defaults = ["OST_StructuralColumns", "OST_StructuralFraming", "OST_Floors"];
        // Each of the three default category keys is ticked only if it appears in start; if none
        // of them appear, the first category is ticked so the group panel does not open empty.
        foreach (var key in defaults.Where(k => start.Any(c => c.Key == k))) ticked.Add(key);
        if (ticked.Count == 0 && start.Count > 0) ticked.Add(start[0].Key);

        // วิว 3D เลือกได้หลายวิว; ถ้าวิวปัจจุบันเป็น 3D ให้ติ๊กไว้ก่อน
        var chosenViews = new HashSet<string>(StringComparer.Ordinal);
        // A 2D current view is not added here; it remains reachable only through the current-view
        // radio button.
        if (current.Is3D) chosenViews.Add(current.GlobalId);
        // OrderByDescending on IsCurrent puts the current view first because true sorts above
        // false; the rest follow by name in the current culture.
        var threeD = views.Where(view => view.Is3D)
            .OrderByDescending(view => view.IsCurrent).ThenBy(view => view.Name, StringComparer.CurrentCulture).ToList();

        var onlyCurrent = new RadioButton { Content = "วิวปัจจุบัน — " + current.Name, GroupName = "where", IsChecked = true };
        // Disabled when there are no 3D views, so CurrentViews can never return a list from an
        // empty threeD.
        var pick3D = new RadioButton { GroupName = "where", Margin = new Thickness(0, 8, 0, 0), IsEnabled = threeD.Count > 0 };
        var search = new TextBox { Margin = new Thickness(26, 8, 0, 6) };
        AutomationProperties.SetName(search, "ค้นหาวิว");
        var viewList = new StackPanel { Margin = new Thickness(26, 0, 0, 0) };
        // The hint sits over the text box in the same Grid cell; IsHitTestVisible false lets
        // clicks pass through to the box underneath.
        var hint = new TextBlock { Text = "ค้นหาวิว", Foreground = Arctic.Brush("Disabled"), Margin = new Thickness(40, 8, 0, 6), VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        // This handler only toggles the hint; a second TextChanged handler attached later filters
        // the view list.
        search.TextChanged += (_, _) => hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var searchBox = new Grid();
        searchBox.Children.Add(search);
        searchBox.Children.Add(hint);
        var views3D = new DockPanel();
        DockPanel.SetDock(searchBox, Dock.Top);
        views3D.Children.Add(searchBox);
        views3D.Children.Add(new ScrollViewer { Content = viewList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // วิวที่จะลงสี ตามตัวเลือกในช่อง 03
        IReadOnlyList<ColorizeViewChoice> CurrentViews() => onlyCurrent.IsChecked == true
            ? [current]
            : threeD.Where(view => chosenViews.Contains(view.GlobalId)).ToList();

        // Rebuilds the whole 3D view list from threeD, the search text and chosenViews, and greys
        // the list out while the current-view option is selected.
        void RefreshViews() {
            pick3D.Content = $"เลือก 3D View ({chosenViews.Count} วิว)";
            viewList.Children.Clear();
            // The chosen ids stay in chosenViews while the list is disabled, so switching back to
            // the 3D option restores earlier ticks.
            views3D.IsEnabled = pick3D.IsChecked == true;
            views3D.Opacity = views3D.IsEnabled ? 1 : 0.5;
            // Matching is a trimmed, case-insensitive substring test in the current culture; an
            // empty filter shows every 3D view.
            var filter = search.Text.Trim();
            foreach (var view in threeD.Where(v =>
                filter.Length == 0 || v.Name.Contains(filter, StringComparison.CurrentCultureIgnoreCase))) {
                // Each checkbox state is read back from chosenViews, so ticks on views hidden by
                // the filter survive a search.
                var tick = new CheckBox { IsChecked = chosenViews.Contains(view.GlobalId), VerticalAlignment = VerticalAlignment.Center };
                tick.Content = new TextBlock { Text = view.Name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
                tick.ToolTip = view.Name;
                var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
                var meta = new StackPanel { Orientation = Orientation.Horizontal };
                if (view.IsCurrent) meta.Children.Add(new TextBlock { Text = "ปัจจุบัน", FontSize = 11, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) });
                // Coloured counts elements this tool has already coloured in that view; the green
                // tag appears only when it is above zero.
                if (view.Coloured > 0) meta.Children.Add(Tag($"มีสี {view.Coloured}"));
                DockPanel.SetDock(meta, Dock.Right);
                row.Children.Add(meta);
                row.Children.Add(tick);
                // Only the count label and preview are updated here, not RefreshViews, so the list
                // and the checkbox that was just clicked are not rebuilt.
                tick.Click += (_, _) => {
                    if (tick.IsChecked == true) chosenViews.Add(view.GlobalId); else chosenViews.Remove(view.GlobalId);
                    pick3D.Content = $"เลือก 3D View ({chosenViews.Count} วิว)";
                    RefreshPreview();
                };
                viewList.Children.Add(row);
            }
        }

        // ขอบเขตอยู่ในคอลัมน์ขวาสุด
        var scopeBox = new ComboBox { ItemsSource = new[] { "ทุกชิ้นในวิว", "ชิ้นงานที่เลือก" }, SelectedIndex = scope == ColorizeScope.SelectedElements ? 1 : 0 };
        AutomationProperties.SetName(scopeBox, "ขอบเขต");
        var paletteBox = new ComboBox { Width = 190 };
        foreach (var (id, name) in ColorPalettes.Names) paletteBox.Items.Add(PaletteItem(id, name));
        // Index follows the order of ColorPalettes.Names; an unknown palette gives -1 and leaves
        // no selection. It is set before any SelectionChanged handler is attached, so no onChoice
        // call fires during construction.
        paletteBox.SelectedIndex = ColorPalettes.Names.ToList().FindIndex(n => n.Id == palette);
        AutomationProperties.SetName(paletteBox, "ชุดสี");

        // KitSegmented needs its callback now, but the real handler uses local functions and state
        // defined later; the wrapper key => onField(key) reads this variable at call time, so the
        // assignment further down takes effect.
        Action<string> onField = _ => { };
        // Quick fields are offered only when the items provide them; every other available field
        // goes into the overflow list instead.
        var by = new KitSegmented(ColorizeFields.Quick.Where(k => fields.Any(f => f.Key == k))
                .Select(k => new KitSegmented.Option(k, ColorizeFields.NameOf(k)))
                .ToList(),
            field,
            key => onField(key),
            fields.Where(f => !ColorizeFields.Quick.Contains(f.Key))
                .Select(f => new KitSegmented.Option(f.Key, f.Name)).ToList(),
            "พารามิเตอร์อื่น");
        by.Element.ToolTip = "พารามิเตอร์อื่น ▾ — ข้อมูลพื้นฐาน (Family and Type · Level · Mark · Comments · Assembly Code) แล้วตามด้วยทุกพารามิเตอร์ที่อ่านเจอในวิว";

        // Docked right first so the palette picker keeps its width, and the field selector row
        // fills the remaining header space.
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
        var paletteRow = Labelled("ชุดสี", paletteBox);
        paletteRow.Margin = new Thickness(0);
        DockPanel.SetDock(paletteRow, Dock.Right);
        header.Children.Add(paletteRow);
        var byRow = new StackPanel { Orientation = Orientation.Horizontal };
        byRow.Children.Add(new TextBlock { Text = "แยกสีตาม", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0), FontWeight = FontWeights.Medium });
        byRow.Children.Add(by.Element);
        header.Children.Add(byRow);

        var scopePanel = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        scopePanel.Children.Add(GlassWindow.Label("ขอบเขตชิ้นงาน"));
        scopePanel.Children.Add(scopeBox);
        scopePanel.Children.Add(new TextBlock
        {
            Text = "แต่ละวิวลงสีทุกชิ้นที่มองเห็นในวิวนั้นตามหมวด + ค่าที่แยกสี · คืนค่าสีเดิม = คืนในวิวที่เลือกไว้ตรงนี้",
            FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0),
        });
        // Options are docked top and the scope box bottom; views3D is added last, so it fills the
        // height left between them.
        var views3DPanel = new DockPanel();
        var views3DCol = new StackPanel();
        views3DCol.Children.Add(onlyCurrent);
        views3DCol.Children.Add(pick3D);
        DockPanel.SetDock(views3DCol, Dock.Top);
        DockPanel.SetDock(scopePanel, Dock.Bottom);
        views3DPanel.Children.Add(views3DCol);
        views3DPanel.Children.Add(scopePanel);
        views3DPanel.Children.Add(views3D);

        // 02 — ซ้าย = หมวด, ขวา = ค่า + ชิป, ขวาสุด = ลงสี (1.0.1)
        var categoryList = new StackPanel();
        // This column gets no Grid.SetColumn call and so sits in column 0, the auto-width column.
        var leftCol = new DockPanel { Width = 240 };
        var leftHead = GlassWindow.Label("01 Category · เลือกได้หลายหมวด");
        DockPanel.SetDock(leftHead, Dock.Top);
        leftCol.Children.Add(leftHead);
        leftCol.Children.Add(Parts.Card(new ScrollViewer { Content = categoryList, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));

        // 02 — ค่าของแต่ละ group พร้อมจำนวนชิ้นและสี + ตัวอย่างการลงสี
        var groupPanel = new StackPanel();
        var previewChips = new WrapPanel();
        var previewTotal = new TextBlock { FontSize = 12, Foreground = Arctic.Brush("Muted") };
        var previewHead = new DockPanel { Margin = new Thickness(0, 10, 0, 6) };
        DockPanel.SetDock(previewTotal, Dock.Right);
        previewHead.Children.Add(previewTotal);
        previewHead.Children.Add(new TextBlock { Text = "ตัวอย่างการลงสี", FontSize = 13, FontWeight = FontWeights.Medium });
        var previewBody = new StackPanel();
        previewBody.Children.Add(previewHead);
        previewBody.Children.Add(previewChips);
        previewBody.Children.Add(new TextBlock { Text = "ตัวอย่างบอกรหัสคู่กับสี ไม่ใช่ภาพจริงจาก Revit — สีที่เห็นจริงขึ้นกับการตั้งค่าแสดงผลของวิว", FontSize = 11, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 6, 0, 0), TextWrapping = TextWrapping.Wrap });
        var rightCol = new DockPanel();
        var rightHead = GlassWindow.Label("02 ค่า");
        DockPanel.SetDock(rightHead, Dock.Top);
        rightCol.Children.Add(rightHead);
        // Docked to the bottom before the ScrollViewer is added, so the preview keeps its height
        // and the group list scrolls in the space above.
        var previewCard = new Border { BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(0, 1, 0, 0), Child = previewBody, Margin = new Thickness(0, 8, 0, 0) };
        DockPanel.SetDock(previewCard, Dock.Bottom);
        rightCol.Children.Add(previewCard);
        rightCol.Children.Add(new ScrollViewer { Content = groupPanel, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var rightFixedCol = new DockPanel { Width = 290 };
        var rightFixedHead = GlassWindow.Label("03 ลงสีที่วิว");
        DockPanel.SetDock(rightFixedHead, Dock.Top);
        rightFixedCol.Children.Add(rightFixedHead);
        rightFixedCol.Children.Add(Parts.Card(new Border { Padding = new Thickness(6, 2, 6, 2), Child = views3DPanel }));

        // Five columns: categories, a 24-pixel gap, the star-sized values column, another gap, and
        // the view panel.
        var cols = new Grid();
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        cols.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(rightCol, 2); Grid.SetColumn(rightFixedCol, 4);
        cols.Children.Add(leftCol); cols.Children.Add(rightCol); cols.Children.Add(rightFixedCol);

        var bodyPanel = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        bodyPanel.Children.Add(header);
        bodyPanel.Children.Add(cols);
        glass.Body = bodyPanel;

        var note = GlassWindow.Note();
        var restore = GlassWindow.SecondaryButton("คืนค่าสีเดิม");
        var apply = GlassWindow.PrimaryButton("ใช้สี");
        // A scope change rebuilds the shown categories but keeps colours and off, which are keyed
        // by value rather than by scope.
        scopeBox.SelectionChanged += (_, _) => { scope = scopeBox.SelectedIndex == 1 ? ColorizeScope.SelectedElements : ColorizeScope.AllViewElements; RebuildFromView(); };
        paletteBox.SelectionChanged += (_, _) => {
            // Guards against the -1 index a cleared selection would give.
            if (paletteBox.SelectedIndex < 0) return;
            palette = ColorPalettes.Names[paletteBox.SelectedIndex].Id;
            // เปลี่ยนชุดสีแล้วทาสีใหม่ทุกกลุ่ม
            foreach (var (key, rgb) in ColorPalettes.Paint(allGroups, palette))
                colours[key] = rgb;
            onChoice(new ColorizeChoice(palette, field));   // ส่งกลับทันที แม้ปิดหน้าต่างโดยไม่ใช้สี
            RefreshGroups();
            RefreshPreview();
        };
        // Checked fires only on the radio button that became checked, so each option needs its own
        // handler to refresh the list's enabled state and the preview.
        onlyCurrent.Checked += (_, _) => { RefreshViews(); RefreshPreview(); };
        pick3D.Checked += (_, _) => { RefreshViews(); RefreshPreview(); };
        search.TextChanged += (_, _) => RefreshViews();
        // Choosing the segment that is already active is ignored; otherwise the order matters,
        // because RebuildGroups must set colours for the new field's groups before RebuildFromView
        // draws chips that look them up.
        onField = key => {
            if (key == field) return;
            field = key;
            RebuildGroups();
            onChoice(new ColorizeChoice(palette, field));
            RebuildFromView();
        };
        restore.Click += (_, _) => {
            // Only chosen views that already hold colour from this tool are sent; the same rule
            // drives the restore button's enabled state in RefreshPreview.
            var restoreViews = CurrentViews().Where(v => v.Coloured > 0).Select(v => v.GlobalId).ToList();
            glass.Close(); onRestore(restoreViews);
        };
        apply.Click += (_, _) => {
            // The request carries the ticked, switched-on groups with their colours, plus the
            // scope and the target view ids; the window closes before the callback runs.
            var request = new ColorizeRequest(field, Overrides(), scope, CurrentViews().Select(v => v.GlobalId).ToList());
            glass.Close(); onApply(request);
        };

        // The first render happens only after every handler is attached, so every later change
        // goes through the same refresh path.
        glass.SetFooter(note, restore, apply);
        RefreshViews();
        RebuildFromView();
        return glass.Window;

        // สีที่จะลง: group ของหมวดที่ติ๊กไว้ ยกเว้นกลุ่มที่ปิด
        Dictionary<string, Rgb> Overrides() =>
            shown.Where(c => ticked.Contains(c.Key)).SelectMany(c => c.Groups).Where(g => !off.Contains(g.Key))
                .ToDictionary(g => g.Key, g => colours[g.Key], StringComparer.Ordinal);

        // Redraws the category checkboxes from shown; an empty shown gets a message that depends
        // on the scope instead.
        void RefreshCategories() {
            categoryList.Children.Clear();
            if (shown.Count == 0) {
                categoryList.Children.Add(GlassWindow.Note(
                    scope == ColorizeScope.SelectedElements ? "ยังไม่ได้เลือกชิ้นงานในวิวนี้ — เลือกใน Revit ก่อนเปิดเครื่องมือ หรือเปลี่ยนขอบเขตเป็นมุมมองปัจจุบัน"
                        : "วิวนี้ไม่มีชิ้นงานที่มี " + ColorizeFields.NameOf(field)));
                return;
            }
            foreach (var category in shown) {
                var box = new CheckBox { IsChecked = ticked.Contains(category.Key), VerticalAlignment = VerticalAlignment.Center };
                var row = new DockPanel { Margin = new Thickness(4, 3, 4, 3) };
                var count = new TextBlock { Text = category.Count.ToString(CultureInfo.CurrentCulture), FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center };
                DockPanel.SetDock(count, Dock.Right);
                row.Children.Add(count);
                box.Content = category.Name; row.Children.Add(box);
                // Ticking changes which categories feed the group panel and the preview but does
                // not rebuild shown, so the category list itself stays in place.
                box.Click += (_, _) => { if (box.IsChecked == true) ticked.Add(category.Key); else ticked.Remove(category.Key); RefreshGroups(); RefreshPreview(); };
                categoryList.Children.Add(row);
            }
        }

        // Draws one group card for each ticked category in shown order; with nothing ticked it
        // shows a prompt, or an empty note when the scope has no categories at all.
        void RefreshGroups() {
            groupPanel.Children.Clear();
            var boxes = shown.Where(c => ticked.Contains(c.Key)).ToList();
            if (boxes.Count == 0) {
                groupPanel.Children.Add(GlassWindow.Note(shown.Count == 0 ? string.Empty : "เลือกอย่างน้อยหนึ่งหมวดทางซ้าย"));
                return;
            }
            foreach (var category in boxes) groupPanel.Children.Add(GroupRow(category));
        }

        // Builds one category card: a tri-state select-all box, a header that folds the card, and
        // the value table when the card is unfolded.
        Border GroupRow(ColorizeCategory category) {
            // 1.0.1 — สองชั้น: หัวหมวด (ใช้ทั้งหมวด / ชื่อพับได้) + รายชื่อ group
            var chosen = category.Groups.Count(g => !off.Contains(g.Key));
            var isFolded = folded.Contains(category.Key);
            // Three states from the count of switched-on groups: all on gives true, none gives
            // false, and anything in between gives null, the indeterminate state.
            var all = new CheckBox { IsChecked = chosen == category.Groups.Count ? true : chosen == 0 ? false : (bool?)null, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            AutomationProperties.SetName(all, "ใช้สีทั้งหมวด " + category.Name);
            // If any group is off, all are switched on; otherwise all are switched off. With three
            // groups and one off, a click turns all three on. The redraw then replaces this
            // checkbox, so its own toggle state never remains on screen.
            all.Click += (_, _) => {
                var grouped = category.Groups;
                var set = grouped.Any(group => off.Contains(group.Key));
                foreach (var group in grouped) if (set) off.Remove(group.Key); else off.Add(group.Key);
                RefreshGroups(); RefreshPreview();
            };
            // หัวหมวดพับรายชื่อกลุ่ม — เมื่อพับ ยังเห็นสีของกลุ่มผ่านชิปสี
            var head = new StackPanel { Orientation = Orientation.Horizontal };
            head.Children.Add(new TextBlock { Text = isFolded ? "▸" : "▾", Width = 18, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(new TextBlock { Text = category.Name, FontWeight = FontWeights.Medium, FontSize = 14, VerticalAlignment = VerticalAlignment.Center });
            head.Children.Add(new TextBlock { Text = $"   เลือก {chosen}/{category.Groups.Count} ค่า · {category.Count} ชิ้น", FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center });
            // A folded card shows at most the first 12 group colours in its header; switched-off
            // groups show in the disabled colour.
            if (isFolded) {
                foreach (var group in category.Groups.Take(12))
                    head.Children.Add(Chip(colours[group.Key], 12, off.Contains(group.Key)));
            }
            var chevron = Plain(head);
            AutomationProperties.SetName(chevron, (isFolded ? "ขยาย" : "ยุบ") + " " + category.Name);
            // Remove returns false when the key is absent, so the same line folds an open card and
            // unfolds a folded one.
            chevron.Click += (_, _) => { if (!folded.Remove(category.Key)) folded.Add(category.Key); RefreshGroups(); };

            // select-all ชิดซ้าย หัวหมวดที่กดพับได้กินพื้นที่ที่เหลือ
            var headBar = new DockPanel();
            DockPanel.SetDock(all, Dock.Left);
            headBar.Children.Add(all);
            headBar.Children.Add(chevron);

            var stack = new StackPanel();
            stack.Children.Add(headBar);
            if (!isFolded) stack.Children.Add(RowsTable(category));

            return new Border
            {
                Background = Arctic.Brush("Field"), BorderBrush = Arctic.Brush("Hairline"),
                BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(10, 6, 10, 8), Margin = new Thickness(0, 0, 0, 8),
                Child = stack,
            };
        }

        // รายชื่อ group เป็น Grid เดียว — [ใช้][ค่า][ชิ้น][สี] คอลัมน์ตรงกันทุกแถว
        Grid RowsTable(ColorizeCategory category) {
            // A single Grid holds every row, so the use, value, count and colour columns line up;
            // the widths are fixed except for the star-sized value column.
            var table = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            void Cell(UIElement element, int row, int column) {
                Grid.SetRow(element, row); Grid.SetColumn(element, column);
                table.Children.Add(element);
            }
            Cell(HeadText("ใช้"), 0, 0);
            Cell(HeadText(ColorizeFields.NameOf(field)), 0, 1);
            Cell(HeadText("ชิ้น", HorizontalAlignment.Right), 0, 2);
            Cell(HeadText("สี", margin: new Thickness(24, 0, 0, 4)), 0, 3);

            // Row 0 holds the headings, so group rows start at 1, and a RowDefinition is added for
            // each group before its cells are placed.
            var row = 1;
            foreach (var group in category.Groups) {
                table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var use = new CheckBox { IsChecked = !off.Contains(group.Key), VerticalAlignment = VerticalAlignment.Center };
                AutomationProperties.SetName(use, "ใช้สี " + ColorizeGroups.Label(group, field));
                use.Click += (_, _) => {
                    // Ticking removes the key from off; a switched-off group keeps its colour
                    // entry, so ticking it again restores the same colour.
                    if (use.IsChecked == true) off.Remove(group.Key); else off.Add(group.Key);
                    RefreshGroups();
                    RefreshPreview();
                };
                Cell(use, row, 0);
                Cell(new TextBlock
                {
                    Text = ColorizeGroups.Label(group, field), FontWeight = group.IsEmpty ? FontWeights.Normal : FontWeights.Medium,
                    FontStyle = group.IsEmpty ? FontStyles.Italic : FontStyles.Normal,
                    Foreground = Arctic.Brush(group.IsEmpty ? "Muted" : "Text"),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 5, 0, 5),
                }, row, 1);
                Cell(new TextBlock { Text = group.Count.ToString(CultureInfo.CurrentCulture), HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center }, row, 2);
                Cell(GroupColour(group), row, 3);
                row++;
            }
            return table;
        }

        // สีรายกลุ่ม: ปุ่มชิปเปิดตัวเลือกสี
        FrameworkElement GroupColour(ColorizeGroup group) {
            // The picker reads the group's current colour when it needs it; the chosen value comes
            // back as a hex string, is parsed with Rgb.Parse and stored under the group key before
            // the panels redraw.
            var button = ColourPicker.Button(() => colours[group.Key].ToString(), hex => {
                colours[group.Key] = Rgb.Parse(hex);
                RefreshGroups();
                RefreshPreview();
            }, 24, "สีของ " + ColorizeGroups.Label(group, field));
            button.Margin = new Thickness(24, 2, 0, 2);
            button.HorizontalAlignment = HorizontalAlignment.Left;
            return button;
        }

        // Draws a chip for every group of the ticked categories, including switched-off ones,
        // which are dimmed and not counted, then writes the footer note and enables the buttons.
        // With two groups of 5 and 3 elements and the second one off, the total reads 1 group and
        // 5 elements.
        void RefreshPreview() {
            previewChips.Children.Clear();
            var boxes = shown.Where(c => ticked.Contains(c.Key)).ToList();
            var groupCount = 0; var itemCount = 0;
            foreach (var group in boxes.SelectMany(category => category.Groups)) {
                var isOff = off.Contains(group.Key);
                if (!isOff) { groupCount++; itemCount += group.Count; }
                // ตัวอย่างบอกรหัสคู่กับสี ไม่ได้อาศัยสีล้วน
                var card = new Border
                {
                    CornerRadius = new CornerRadius(4), BorderBrush = Arctic.Brush("Hairline"),
                    BorderThickness = new Thickness(1),
                    Background = Arctic.Brush("Field"), Padding = new Thickness(4, 3, 10, 3),
                    Margin = new Thickness(0, 0, 6, 6), Opacity = isOff ? 0.55 : 1,
                };
                var row = new StackPanel { Orientation = Orientation.Horizontal };
                row.Children.Add(Chip(colours[group.Key], 16, isOff));
                row.Children.Add(new TextBlock
                {
                    Text = isOff ? $"{ColorizeGroups.Label(group, field)} · ไม่ลงสี" : $"{ColorizeGroups.Label(group, field)} · {group.Count}",
                    FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
                });
                card.Child = row;
                previewChips.Children.Add(card);
            }
            previewTotal.Text = $"{groupCount} กลุ่ม / {itemCount} ชิ้น";

            // Overrides only includes groups from ticked categories whose keys are not in off, so
            // it is empty when every shown group is switched off.
            var overrides = Overrides();
            var views = CurrentViews();
            var skipped = ColorizeGroups.Skipped(items, scope, field);
            var parts = new List<string>();
            // Only the first matching case gives the main message: an empty scope, then no ticked
            // category, then no target view, then the single current view, and otherwise several
            // views.
            if (shown.Count == 0) parts.Add(scope == ColorizeScope.SelectedElements
                ? "ขอบเขต \"ชิ้นงานที่เลือก\" ว่าง" : "ไม่มีชิ้นงานที่มี " + ColorizeFields.NameOf(field));
            else if (boxes.Count == 0) parts.Add("เลือกอย่างน้อยหนึ่งหมวด");
            else if (views.Count == 0) parts.Add("เลือกอย่างน้อยหนึ่งวิวในช่อง 03");
            else if (views.Count == 1 && views[0].IsCurrent) {
                parts.Add($"จะลงสี {itemCount} ชิ้น");
                // ชิ้นที่ลงสีไว้รอบก่อนแต่รอบนี้ไม่อยู่ในชุด จะคืนเป็นสีเดิม
                var retained = ColorizeTargets.For(items, overrides, scope, field).Select(t => t.ElementGlobalId);
                var removed = ColorizePlanner.Leftover(record, retained);
                if (removed > 0) parts.Add($"คืนสีจากรอบก่อน {removed} ชิ้น");
            } else {
                parts.Add($"จะลงสีใน {views.Count} วิว");
                var touched = views.Where(v => v.Coloured > 0).ToList();
                if (touched.Count > 0) parts.Add($"{touched.Count} วิวมีสีจากรอบก่อน — ชิ้นที่รอบนี้ไม่ได้เลือกจะคืนเป็นสีเดิม");
            }
            // The skipped count is appended in every case, even after an error message.
            if (skipped > 0) parts.Add($"ข้าม {skipped} ชิ้น (ไม่มี {ColorizeFields.NameOf(field)})");
            note.Text = string.Join(" · ", parts);
            note.Foreground = Arctic.Brush("Muted");
            // Apply needs at least one colour override and at least one target view.
            apply.IsEnabled = overrides.Count > 0 && views.Count > 0;
            var coloured = views.Where(v => v.Coloured > 0).ToList();
            restore.IsEnabled = coloured.Count > 0;
            // คืนสีคืนแค่วิวที่เลือกไว้ — บอกรายชื่อก่อนกด
            restore.ToolTip = coloured.Count > 0
                ? "คืนสีที่เครื่องมือนี้ลงไว้ใน " + string.Join(", ", coloured.Select(v => v.Name)) + " กลับเป็นแบบก่อนลงสี"
                : "วิวที่เลือกยังไม่มีสีจากเครื่องมือนี้";
        }

        // เปลี่ยนพารามิเตอร์/ขอบเขต → สร้างหมวด ค่า และตัวอย่างใหม่
        void RebuildFromView() {
            // Only shown is rebuilt here; allGroups and colours change only when RebuildGroups
            // runs, so a scope change keeps group colours and switched-off groups.
            shown = ColorizeGroups.Build(items, scope, field);
            rightHead.Text = "02 ค่า " + ColorizeFields.NameOf(field);
            by.Choose(field);
            // The order matters: categories, then groups, then the preview, because each reads
            // shown and ticked as they stand at that moment.
            RefreshCategories();
            RefreshGroups();
            RefreshPreview();
        }
    }

    // ป้ายสีเขียวท้ายชื่อวิว
    static Border Tag(string text) {
        return new Border {
            Background = Arctic.Brush("SuccessSoft"), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 11, Foreground = Arctic.Brush("Success") },
        };
    }

    // ป้ายชื่อหน้าคอนโทรล
    static StackPanel Labelled(string label, Control control) {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 24, 0) };
        stack.Children.Add(new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) });
        stack.Children.Add(control);
        return stack;
    }

    // หัวตารางพารามิเตอร์ — "ชิ้น" ชิดขอบขวา "สี" เว้นซ้าย (1.0.1)
    static TextBlock HeadText(string text, HorizontalAlignment align = HorizontalAlignment.Left, Thickness? margin = null) {
        return new TextBlock { Text = text, FontSize = 12, Foreground = Arctic.Brush("Muted"), HorizontalAlignment = align, Margin = margin ?? new Thickness(0, 0, 0, 4) };
    }

    // รายการชุดสีใน dropdown — ตัวย่อ 5 สีแล้วตามด้วยชื่อ ไม่ใช่ข้อความล้วน
    static StackPanel PaletteItem(ColorPalette palette, string name) {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var colour in ColorPalettes.Colors(palette).Take(5)) {
            row.Children.Add(Chip(colour, 12, false, square: true));
        }
        row.Children.Add(new TextBlock { Text = name, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        AutomationProperties.SetName(row, name);
        return row;
    }

    /// <summary>
    /// Non-square chips are 1.6 times as wide as they are tall, so size 16 gives 25.6 by 16; a
    /// switched-off chip always uses the disabled colour.
    /// </summary>
    static Border Chip(Rgb colour, double size, bool isOff, bool square = false) => new() {
        Width = square ? size : size * 1.6, Height = size, CornerRadius = new CornerRadius(square ? 3 : 4),
        Background = isOff ? Arctic.Brush("Disabled") : BrushOf(colour),
        Margin = new Thickness(square ? 0 : 4, 0, square ? 2 : 0, 0), VerticalAlignment = VerticalAlignment.Center,
    };

    // ปุ่มไม่มีกรอบ สำหรับหัวหมวดที่กดพับ/ขยาย
    static Button Plain(UIElement content) {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.PaddingProperty, new Thickness(4, 3, 4, 3));
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new Button {
            Content = content, MinWidth = 0, MinHeight = 0,
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Stretch,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = border },
        };
    }

    /// <summary>
    /// Freezing makes the brush immutable, so WPF can share it without change tracking.
    /// </summary>
    static SolidColorBrush BrushOf(Rgb colour) {
        var brush = new SolidColorBrush(Color.FromRgb(colour.R, colour.G, colour.B));
        brush.Freeze();
        return brush;
    }
}
