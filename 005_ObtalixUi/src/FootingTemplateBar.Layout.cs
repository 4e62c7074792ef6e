/*
 * Builds the body of the footing-template window: a chip per footing group in the header strip,
 * and a card per group listing its main and tie rebar sets, each with a bar-size dropdown, a
 * layout-rule dropdown and a number box. Every edit goes through Choose, which records the per-set
 * bar and layout under the group's key in _choices and raises ChoicesChanged. A template switch,
 * made in the ShowChoices popup, replaces that group's entry and clears its set edits. Fill clears
 * and rebuilds both panels from _groups, _unmatched and _office, so any control built earlier is
 * discarded.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;
using WApi = System.Windows.Automation.AutomationProperties;

namespace Obtalix.Ui;

public sealed partial class FootingTemplateBar
{
    /// <summary>
    /// Rebuilds the chip strip from scratch, one button per group, showing the template Id, the
    /// footing count and a thumbnail when one exists.
    /// </summary>
    private void PaintChips()
    {
        _wb.Chips.Children.Clear();
        foreach (var group in _groups)
        {
            var chip = new Button
            {
                Height = 44,
                Margin = new(0, 0, 6, 0),
                Padding = new(6, 0, 10, 0),
                Background = Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = new SolidColorBrush(Line),
                BorderThickness = new(1),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                ToolTip = $"{group.Template.Name} — {group.FootingIds.Count} ฐาน · คลิกเพื่อตั้งค่า",
            };
            // The automation name is the template Id, so each chip can be found by its template.
            WApi.SetName(chip, group.Template.Id);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = group.Template.Id, FontSize = 12.5, FontWeight = FontWeights.Medium });
            text.Children.Add(new TextBlock { Text = $"{group.FootingIds.Count} ฐาน", FontSize = 11, Foreground = Arctic.Brush("Muted") });
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            // A missing picture leaves the chip as text only, with no image slot.
            var picture = Picture(group.Template.Id);
            if (picture is not null) row.Children.Add(new Image { Source = picture, Width = 40, Height = 34, Stretch = Stretch.Uniform, Margin = new(0, 0, 7, 0) });
            row.Children.Add(text);
            chip.Content = row;
            // This is the group the click handler below acts on.
            var local = group;
            chip.Click += (_, _) =>
            {
                // Clicking a chip always unfolds the workbench; the picker popup opens above the
                // chip only when the group has more than one template to choose from.
                _wb.Unfold();
                if (local.Choices.Count > 1) ShowChoices(local, chip, PlacementMode.Top);
            };
            _wb.Chips.Children.Add(chip);
        }
    }

    /// <summary>
    /// Called by the constructor, by SetBars, and by SetGroups when the selection signature
    /// changes; each call throws away every card and its unsaved control state.
    /// </summary>
    private void Fill()
    {
        PaintChips();
        _wb.Sets.Children.Clear();
        // The override checkbox always comes first, even when nothing is selected, and its click
        // only flips _override and raises OverrideChanged without rebuilding.
        var tick = Kit.Check("Override สี — เหล็กแต่ละชุดสีตามพรีวิว (เฉพาะวิวนี้)", _override);
        tick.ToolTip = "ติ๊ก = เหล็กจากเทมเพลตในฐานที่เลือกแสดงสีตามชุดในวิวนี้ (View Override ของ Revit) · ไม่ติ๊ก = สีปกติ";
        tick.Margin = new(2, 0, 0, 10);
        tick.Click += (_, _) => { _override = tick.IsChecked == true; OverrideChanged?.Invoke(); };
        _wb.Sets.Children.Add(tick);
        // With no groups, the message depends on whether footings were selected but matched no
        // template (unmatched > 0) or nothing is selected yet.
        if (_groups.Count == 0)
        {
            _wb.Sets.Children.Add(Note(_unmatched > 0
                ? $"ฐานที่เลือก {_unmatched} ฐาน ยังไม่มีเทมเพลตที่ตรงจำนวนเข็ม — บันทึกเทมเพลตใหม่จากฐานที่วางเหล็กเองได้"
                : "กด เลือกฐาน แล้วคลิกหรือลากกรอบฐานรากในวิว — ฐานจะถูกจัดกลุ่มตามเทมเพลตที่เหมาะกับจำนวนเข็มให้เอง"));
            return;
        }
        foreach (var group in _groups) _wb.Sets.Children.Add(Card(group));
        if (_unmatched > 0)
            _wb.Sets.Children.Add(Note($"อีก {_unmatched} ฐาน ไม่มีเทมเพลตที่ตรงจำนวนเข็ม — ข้ามไว้ (บันทึกเทมเพลตใหม่จากฐานที่วางเหล็กเองได้)"));
        _wb.Sets.Children.Add(Note("ระยะหุ้มคอนกรีตอ่านจาก Host (Rebar Cover ของฐาน) · ขนาดเหล็กมีให้เลือกตามชนิดเหล็กในไฟล์"));
    }

    /// <summary>
    /// Builds one group's card: heading and office tag, template picker, picture, set rows split
    /// into main and tie sections, and save/reset actions.
    /// </summary>
    private Border Card(FtGroup group)
    {
        // The first choice's Id is the group's key in _choices, so the key stays the same
        // whichever template is currently applied.
        var key = group.Choices[0].Id;
        // A template Id found in the office list marks the group as saved, which adds the tag and
        // the reset link.
        var saved = _office.Contains(group.Template.Id);
        var heading = new StackPanel { Orientation = Orientation.Horizontal };
        heading.Children.Add(new TextBlock { Text = group.Template.Name, FontSize = 13.5, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
        if (saved)
        {
            var tag = Kit.Tag("มาตรฐานออฟฟิศ", TagKind.Done);
            tag.Margin = new(8, 0, 0, 0);
            heading.Children.Add(tag);
        }
        var text = new StackPanel();
        text.Children.Add(heading);
        text.Children.Add(new TextBlock
        {
            Text = $"{group.Template.Id} · {group.FootingIds.Count} ฐาน",
            FontSize = 11.5, Foreground = Arctic.Brush("Muted"),
            Margin = new(0, 2, 0, 6),
        });
        // The picker button appears only when there is more than one template to pick from; the
        // picture below opens the same popup in every case.
        if (group.Choices.Count > 1)
        {
            var pick = Kit.Secondary(group.Template.Id + " — " + group.Template.Name + "  ▾", false);
            pick.HorizontalContentAlignment = HorizontalAlignment.Left;
            pick.ToolTip = "เปลี่ยนรูปแบบของกลุ่มนี้ — คลิกเพื่อดูภาพตัวอย่างแต่ละแบบ";
            WApi.SetName(pick, "รูปแบบ");
            pick.Click += (_, _) => ShowChoices(group, pick, PlacementMode.Left);
            var row = new DockPanel();
            var label = new TextBlock { Text = "รูปแบบ", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };
            DockPanel.SetDock(label, Dock.Left);
            row.Children.Add(label);
            row.Children.Add(pick);
            text.Children.Add(row);
        }
        // Template notes are shown only when non-empty.
        if (group.Template.Note.Length > 0)
            text.Children.Add(new TextBlock { Text = group.Template.Note, FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) });

        var top = new DockPanel { Margin = new(0, 0, 0, 8) };
        var image = Picture(group.Template.Id);
        // Both branches keep a 120 by 100 box, so card layout does not shift when a template has
        // no picture.
        Border picture = image is null
            ? new() { Width = 120, Height = 100, CornerRadius = new(4), Background = new SolidColorBrush(Color.FromRgb(242, 244, 247)), Margin = new(0, 0, 10, 0), Child = new TextBlock { Text = "ไม่มีภาพ", FontSize = 11, Foreground = Arctic.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } }
            : new() { Width = 120, Height = 100, CornerRadius = new(4), Background = Brushes.White, Margin = new(0, 0, 10, 0), Child = new Image { Source = image, Stretch = Stretch.Uniform } };
        DockPanel.SetDock(picture, Dock.Left);
        picture.Cursor = System.Windows.Input.Cursors.Hand;
        picture.ToolTip = group.Choices.Count > 1 ? "คลิกเพื่อเปลี่ยนรูปแบบ — ดูภาพตัวอย่างแต่ละแบบ" : "คลิกเพื่อดูภาพตัวอย่าง";
        picture.MouseLeftButtonUp += (_, _) => ShowChoices(group, picture, PlacementMode.Left);
        top.Children.Add(picture);
        top.Children.Add(text);

        var controls = new StackPanel();
        controls.Children.Add(top);
        // IsMain splits the sets into two sections; each section label is added only when that
        // section has rows.
        var mains = group.Sets.Where(FootingTemplateGroups.IsMain).ToList();
        var ties = group.Sets.Where(s => !FootingTemplateGroups.IsMain(s)).ToList();
        if (mains.Count > 0) controls.Children.Add(Kit.Label("เหล็กเมน"));
        foreach (var set in mains) controls.Children.Add(SetRow(key, group, set));
        if (ties.Count > 0) controls.Children.Add(Kit.Label("เหล็กปลอก / รัดรอบ"));
        foreach (var set in ties) controls.Children.Add(SetRow(key, group, set));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right };
        var save = Kit.Primary("บันทึกเป็นมาตรฐานออฟฟิศ");
        // The tooltip names the first footing in the group, but the click only raises SaveOffice
        // with the whole group.
        save.ToolTip = $"อ่านเหล็กที่วางอยู่ในฐานแรกของกลุ่ม (ID {group.FootingIds[0]}) แล้วบันทึกเป็นเทมเพลต {group.Template.Id} ของออฟฟิศ — ใช้แทนค่าเริ่มต้นทุกครั้งต่อไป";
        save.Click += (_, _) => SaveOffice?.Invoke(group);
        if (saved)
        {
            var reset = Kit.Link("คืนค่าเริ่มต้น");
            reset.Margin = new(0, 0, 12, 0);
            reset.VerticalAlignment = VerticalAlignment.Center;
            reset.ToolTip = "ลบเทมเพลต " + group.Template.Id + " ของออฟฟิศ กลับไปใช้แบบที่มากับโปรแกรม";
            reset.Click += (_, _) => ResetOffice?.Invoke(group.Template.Id);
            actions.Children.Add(reset);
        }
        actions.Children.Add(save);
        controls.Children.Add(actions);
        return new()
        {
            BorderBrush = new SolidColorBrush(Line), BorderThickness = new(1), CornerRadius = new(4),
            Background = new SolidColorBrush(Color.FromRgb(251, 252, 254)), Padding = new(10), Margin = new(0, 0, 0, 10),
            Child = controls,
        };
    }

    /// <summary>
    /// Builds one set's row: coloured role label on the left, and size, rule and number controls
    /// docked on the right.
    /// </summary>
    private FrameworkElement SetRow(string key, FtGroup group, FtSet set)
    {
        var row = new DockPanel { Margin = new(0, 4, 0, 4) };
        var line = new StackPanel { Orientation = Orientation.Horizontal };

        // The size list holds only bars of the same kind as the set's bar. The template's bar is
        // appended when the file lacks it, so the dropdown can still show it selected, and the
        // tooltip warns about it.
        var bars = _bars.Where(b => b.Kind == set.Bar.Kind).ToList();
        if (!bars.Contains(set.Bar)) bars.Add(set.Bar);
        var sizes = Kit.Dropdown(bars.OrderBy(b => b.D).ToList(), set.Bar, 76);
        sizes.ToolTip = _bars.Contains(set.Bar) ? "ขนาดเหล็ก" : $"ไม่มี {set.Bar} ในไฟล์ — เลือกขนาดอื่น หรือเพิ่มชนิดเหล็กก่อน";
        sizes.SelectionChanged += (_, _) =>
        {
            // A new size is stored with CurrentLayout, so a layout already edited for this set is
            // kept.
            if (sizes.SelectedItem is FtBar picked) Choose(key, group, set, picked, CurrentLayout(key, set));
        };
        line.Children.Add(sizes);

        // The row keeps its own copy of the layout, starting from the template set's layout, and
        // updates it as the rule or number changes.
        var layout = set.Layout;
        var rule = Kit.Dropdown(Rules, Rules.First(r => r.Rule == layout.Rule), 150);
        rule.ToolTip = "Layout";
        rule.Margin = new(6, 0, 0, 0);
        line.Children.Add(rule);

        var (entry, box) = Kit.Number(0, "", 86);
        entry.Margin = new(6, 0, 0, 0);
        // The unit label is taken as the second child of the Grid that Kit.Number returns, so this
        // line depends on that control's internal structure.
        var unit = (TextBlock)((Grid)entry).Children[1];
        line.Children.Add(entry);
        // The showing flag is true whenever Unit writes box.Text, so the TextChanged handler
        // ignores text set by code and records only typing.
        var showing = true;
        Unit();
        showing = false;
        // Draws the number box for the current rule: "1" and disabled for Single, the count for
        // FixedNumber, and the spacing in mm for MaximumSpacing. The unit word switches to the
        // ring unit for Ring sets.
        void Unit()
        {
            var number = layout.Rule == FtRule.FixedNumber;
            unit.Text = layout.Rule == FtRule.MaximumSpacing ? "มม." : set.Kind == FtKind.Ring ? "วง" : "เส้น";
            box.Text = layout.Rule == FtRule.Single ? "1" : Txt(number ? layout.Count : layout.Spacing);
            box.IsEnabled = layout.Rule != FtRule.Single;
            box.ToolTip = layout.Rule == FtRule.MaximumSpacing ? "Spacing — ระยะห่างไม่เกิน" : layout.Rule == FtRule.FixedNumber ? "Quantity — จำนวน" : "Single — เส้นเดียว";
        }
        rule.SelectionChanged += (_, _) =>
        {
            // Reselecting the rule that is already applied changes nothing.
            if (rule.SelectedItem is not RuleItem picked || picked.Rule == layout.Rule) return;
            // Switching rules keeps a positive count or spacing and fills zeros with defaults.
            // Since layout starts as set.Layout, a zero count becomes Max(2, 6) = 6 and a zero
            // spacing becomes 150.
            layout = layout with { Rule = picked.Rule, Count = layout.Count > 0 ? layout.Count : Math.Max(2, set.Layout.Count > 0 ? set.Layout.Count : 6), Spacing = layout.Spacing > 0 ? layout.Spacing : set.Layout.Spacing > 0 ? set.Layout.Spacing : 150 };
            showing = true;
            Unit();
            showing = false;
            // The rule change is stored with the set's current bar, so a size already picked is
            // kept.
            Choose(key, group, set, Current(key, set), layout);
        };
        box.TextChanged += (_, _) =>
        {
            // Single has no number to edit; text that does not parse in the invariant culture, or
            // is zero or negative, is ignored and the last valid layout stays.
            if (showing || layout.Rule == FtRule.Single) return;
            if (!double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value <= 0) return;
            // Spacing takes the typed value as is; a count is rounded and held at least 1, so
            // "3.6" gives 4 and "0.4" gives 1.
            var next = layout.Rule != FtRule.FixedNumber
                ? layout with { Spacing = value }
                : layout with { Count = Math.Max(1, (int)Math.Round(value)) };
            // Record equality skips Choose when the parsed value leaves the layout unchanged, for
            // example "6" then "6.0".
            if (next == layout) return;
            layout = next;
            Choose(key, group, set, Current(key, set), layout);
        };
        // On leaving the box, the text is redrawn from the stored layout, so "3.6" shows as 4 and
        // unparsable text reverts.
        box.LostKeyboardFocus += (_, _) => { showing = true; Unit(); showing = false; };
        DockPanel.SetDock(line, Dock.Right);
        row.Children.Add(line);

        // The colour bar uses the same Ink as the rest of the bar, so a row's colour matches its
        // set's colour elsewhere.
        var ink = Ink(group.Sets, set);
        var mark = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        mark.Children.Add(new Border { Width = 14, Height = 4, CornerRadius = new(2), Background = new SolidColorBrush(ink), Margin = new(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center });
        // The role tooltip adds the shape, or a Revit-default label when Shape is null, and the
        // start hook only when one is set.
        mark.Children.Add(new TextBlock { Text = set.Role, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = $"{set.Role} · {set.Shape ?? "ตาม Revit"}{(set.HookStart is null ? "" : $" · {set.HookStart}")}" });
        row.Children.Add(mark);
        return row;
    }

    /// <summary>
    /// Opens a popup with one picture button per template choice. Any popup this bar already has
    /// open is closed first, so only one is shown at a time.
    /// </summary>
    private void ShowChoices(FtGroup group, FrameworkElement target, PlacementMode placement)
    {
        if (_choicesPopup?.IsOpen == true) _choicesPopup.IsOpen = false;
        var key = group.Choices[0].Id;
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        var popup = new Popup
        {
            PlacementTarget = target, Placement = placement, StaysOpen = false, AllowsTransparency = true,
            VerticalOffset = placement == PlacementMode.Top ? -6 : 0,
            HorizontalOffset = placement == PlacementMode.Left ? -8 : 0,
        };
        foreach (var template in group.Choices)
        {
            // The template currently applied gets a thicker blue border and a "in use" suffix.
            var current = template.Id == group.Template.Id;
            var option = new StackPanel { Width = 190 };
            option.Children.Add(Picture(template.Id) is { } image
                ? new Image { Source = image, Height = 150, Stretch = Stretch.Uniform, Margin = new(0, 0, 0, 6) }
                : new TextBlock { Text = "ไม่มีภาพ", Height = 150, Foreground = Arctic.Brush("Muted"), TextAlignment = TextAlignment.Center });
            option.Children.Add(new TextBlock { Text = template.Id + (current ? " · ใช้อยู่" : ""), FontSize = 13, FontWeight = FontWeights.Medium });
            option.Children.Add(new TextBlock { Text = template.Name, FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap });
            var button = new Button
            {
                Content = option,
                Margin = new(0, 0, 8, 0),
                Padding = new(8),
                Background = Brushes.White,
                Cursor = System.Windows.Input.Cursors.Hand,
                BorderBrush = new SolidColorBrush(current ? Color.FromRgb(27, 94, 166) : Line),
                BorderThickness = new(current ? 2 : 1),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                ToolTip = template.Note,
            };
            WApi.SetName(button, template.Id);
            var id = template.Id;
            button.Click += (_, _) =>
            {
                popup.IsOpen = false;
                // Picking the template already in use only closes the popup.
                if (id == group.Template.Id) return;
                // A template switch replaces the group's entry with an empty set map, so every
                // earlier size or layout edit for the group is dropped. The first choice is stored
                // as a null template.
                _choices[key] = new(id == key ? null : id, new Dictionary<string, FtSetChoice>());  // เลือกเทมเพลตใหม่ = เริ่มที่ค่าเดิม
                // Clearing _shape makes the next SetGroups rebuild even when the selection is
                // unchanged.
                _shape = null;
                ChoicesChanged?.Invoke();
            };
            strip.Children.Add(button);
        }
        var body = new StackPanel();
        body.Children.Add(new TextBlock { Text = $"เลือกรูปแบบ — {group.FootingIds.Count} ฐาน", FontSize = 12.5, FontWeight = FontWeights.Medium, Margin = new(2, 0, 0, 8) });
        body.Children.Add(strip);
        popup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new(1),
            CornerRadius = new(4), Padding = new(10, 10, 2, 10),
            Child = body,
        };
        _choicesPopup = popup;
        popup.IsOpen = true;
    }

    /// <summary>
    /// Returns the bar chosen for this role under the group key, or the template set's own bar when
    /// nothing was chosen.
    /// </summary>
    private FtBar Current(string key, FtSet set) =>
        _choices.TryGetValue(key, out var choice) && choice.Sets.TryGetValue(set.Role, out var picked) ? picked.Bar : set.Bar;

    /// <summary>
    /// Returns the chosen layout only when a choice exists for this role and its Layout is
    /// non-null; otherwise it falls back to the template set's layout.
    /// </summary>
    private FtLayout CurrentLayout(string key, FtSet set) =>
        _choices.TryGetValue(key, out var choice) && choice.Sets.TryGetValue(set.Role, out var picked) && picked.Layout is { } layout
            ? layout : set.Layout;

    /// <summary>
    /// The prior set map is copied before this role's entry is replaced, so the record already held
    /// in _choices is left as it was. Example: prior {main: X} plus a tie edit gives {main: X, tie:
    /// new}.
    /// </summary>
    private void Choose(string key, FtGroup group, FtSet set, FtBar bar, FtLayout? layout)
    {
        _choices.TryGetValue(key, out var prior);
        var sets = new Dictionary<string, FtSetChoice>(prior?.Sets ?? new Dictionary<string, FtSetChoice>()) { [set.Role] = new(bar, layout) };
        // The template Id is stored as null when the group uses its first choice, the same
        // convention ShowChoices uses.
        _choices[key] = new(group.Template.Id == key ? null : group.Template.Id, sets);
        ChoicesChanged?.Invoke();
    }

    private static TextBlock Note(string text) =>
        new() { Text = text, FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Foreground = Arctic.Brush("Muted"), Margin = new(2, 2, 2, 8) };

    /// <summary>
    /// Formats with at most two decimals in the invariant culture, so 150 gives "150" and 150.5
    /// gives "150.5".
    /// </summary>
    private static string Txt(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);

    private static ImageSource? Picture(string id) => FootingTemplatePictures.Of(id);
}
