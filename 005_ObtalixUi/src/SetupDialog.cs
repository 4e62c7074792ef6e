/*
 * Builds the OBTALIX settings window. A list of three pages sits on the left, and the selected
 * page's content sits on the right. Every card on the text and dimension pages writes its edited
 * style back into one shared `current` standards value through `With`, and `Refresh` then shows
 * the first validation problem in the footer. The office page can replace `current` wholesale by
 * loading the office standard or importing a .json file, and can write `current` out as the office
 * standard or to a chosen file. Saving validates again, closes the window and only then hands
 * `current` to the caller's callback.
 */
using System.IO;
using Obtalix.Core.Setup;
using Obtalix.Ui.Theme;
using Microsoft.Win32;

namespace Obtalix.Ui;

/// <summary>
/// ตั้งค่า OBTALIX — มาตรฐานตัวอักษรและเส้นระยะของไฟล์ พร้อมตัวอย่างสด
///
/// มาตรฐานออฟฟิศเก็บในเครื่อง ให้ไฟล์ที่ยังไม่มีค่าของตัวเองใช้ ·
/// นำเข้า/ส่งออก .json แจกทีม
/// </summary>
public static class SetupDialog
{
    /// <summary>
    /// Preview text drawn in every text card; `Draw` restyles it as the inputs change.
    /// </summary>
    private const string SampleText = "ตัวอย่างรูปแบบตัวอักษร";

    /// <summary>
    /// Opens the window from `Build` with WPF's modeless `Show`, so this returns at once and the
    /// result arrives later through `onSave`.
    /// </summary>
    public static void Show(ObtalixStandards standards, bool keptInFile, IReadOnlyList<string> tickMarks,
        nint owner, Action<ObtalixStandards> onSave)
        => Build(standards, keptInFile, tickMarks, owner, onSave).Show();

    /// <summary>
    /// Builds and wires the whole window without showing it. Both `standards` and `onSave` must be
    /// non-null, and `keptInFile` only picks the subtitle wording.
    /// </summary>
    internal static System.Windows.Window Build(ObtalixStandards standards, bool keptInFile,
        IReadOnlyList<string> tickMarks, nint owner, Action<ObtalixStandards> onSave)
    {
        ArgumentNullException.ThrowIfNull(standards);
        ArgumentNullException.ThrowIfNull(onSave);

        var glass = new GlassWindow(
            "ตั้งค่า",
            keptInFile
                ? "มาตรฐานตัวอักษรและมิติของไฟล์นี้ · แก้แล้วทุกรายงานที่ add-in สร้างเปลี่ยนตาม"
                : "ไฟล์นี้ยังไม่มีค่าของตัวเอง — เริ่มจากมาตรฐานออฟฟิศ · บันทึกแล้วเก็บในไฟล์",
            width: 1040, height: 720, owner: owner,
            iconData: "M12 8.5a3.5 3.5 0 1 0 0 7a3.5 3.5 0 1 0 0-7z "
                + "M10.5 2h3l.5 2.6 2.2.9 2.2-1.5 2.1 2.1-1.5 2.2.9 2.2 2.6.5v3l-2.6.5-.9 2.2 1.5 2.2-2.1 2.1-2.2-1.5-2.2.9-.5 2.6h-3l-.5-2.6-2.2-.9-2.2 1.5-2.1-2.1 1.5-2.2-.9-2.2L2 13.5v-3l2.6-.5.9-2.2L4 5.6l2.1-2.1 2.2 1.5 2.2-.9z");
        // The single working copy that every page and button reads and replaces; the `standards`
        // argument is never written back.
        var current = standards;
        // Footer status line, rewritten by `Refresh` and also passed to `Parts.Problem` when
        // saving is refused.
        var note = GlassWindow.Note(string.Empty);
        // The font family list is fetched once and shared by every font box on every card.
        var fonts = FontFacts.Families();
        var content = new System.Windows.Controls.ContentControl();
        var entries = new List<System.Windows.Controls.Border>();
        // Null until the first page has been selected, which lets the loop below auto-select only
        // the first entry.
        Action? show = null;

        (string Name, Func<System.Windows.UIElement> Page)[] pages =
        [
            ("ตัวอักษร", TextPage),
            ("เส้นระยะ", DimensionPage),
            ("มาตรฐานออฟฟิศ", OfficePage),
        ];

        // Recomputes problems from `current` on each call. With no problems it shows the muted
        // success hint; otherwise it shows only the first problem in the danger colour.
        void Refresh()
        {
            var problems = Standards.Problems(current);
            note.Text = problems.Count == 0 ? "บันทึกแล้วรายงานเดิมที่ add-in สร้างในไฟล์นี้เปลี่ยนตามทันที" : problems[0];
            note.Foreground = problems.Count == 0 ? Arctic.Brush("Muted") : Arctic.Brush("Danger");
        }

        // Builds a new grid from `current` each time the page is selected, so values changed on
        // other pages, or loaded on the office page, show up here.
        System.Windows.UIElement TextPage()
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            foreach (var role in Enum.GetValues<TextRole>())
            {
                // Each card calls back on every edit, and also once while it is built (its initial
                // `Update`), so opening the page rewrites each text role in `current` with the
                // card's trimmed values.
                grid.Children.Add(TextCard(role, current.Text[role], fonts, style =>
                {
                    current = current.With(role, style);
                    Refresh();
                }));
            }
            return grid;
        }

        // Same pattern as the text page, one card per `DimensionRole`, with grid cells aligned to
        // the top.
        System.Windows.UIElement DimensionPage()
        {
            var grid = new System.Windows.Controls.Primitives.UniformGrid
            {
                Columns = 2,
                VerticalAlignment = System.Windows.VerticalAlignment.Top,
            };
            foreach (var role in Enum.GetValues<DimensionRole>())
            {
                // The card's callback replaces that role's dimension style in `current` and
                // refreshes the footer, including once during construction.
                grid.Children.Add(DimensionCard(role, current.Dimensions[role], fonts, tickMarks, style =>
                {
                    current = current.With(role, style);
                    Refresh();
                }));
            }
            return grid;
        }

        // Holds the office-standard actions. Their results are reported in the page's own `said`
        // line, while `Refresh` keeps the footer in step.
        System.Windows.UIElement OfficePage()
        {
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(8) };
            panel.Children.Add(GlassWindow.Note(
                "มาตรฐานออฟฟิศเก็บในเครื่องนี้ — ไฟล์ที่ยังไม่มีค่าของตัวเองเริ่มจากชุดนี้ · "
                + "ส่งออกเป็นไฟล์ .json แจกทีม แล้วให้แต่ละคนนำเข้า"));
            panel.Children.Add(Parts.Gap(12));

            // Status line for this page's actions; it is added last so it sits below every button.
            var said = GlassWindow.Note(string.Empty);
            // Adds a left-aligned secondary button to the panel, wired to run `act` on click, in
            // the order the calls are made.
            System.Windows.Controls.Button Action(string text, Action act)
            {
                var button = GlassWindow.SecondaryButton(text, isCancel: false);
                button.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                button.Margin = new System.Windows.Thickness(0, 0, 0, 8);
                button.Click += (_, _) => act();
                panel.Children.Add(button);
                return button;
            }
            // Replaces every role at once with the machine's office standard. Nothing is stored in
            // the file until the user presses save.
            Action("ใช้มาตรฐานออฟฟิศกับไฟล์นี้", () =>
            {
                current = Standards.LoadOffice();
                said.Text = "โหลดมาตรฐานออฟฟิศแล้ว — กดบันทึกเพื่อใช้กับไฟล์นี้";
                Refresh();
            });
            // `SaveOffice` reports success as a bool. On failure the message names the folder of
            // `Standards.OfficeFile` so the user can check its permissions.
            Action("บันทึกค่านี้เป็นมาตรฐานออฟฟิศ", () =>
                said.Text = Standards.SaveOffice(current)
                    ? "บันทึกเป็นมาตรฐานออฟฟิศแล้ว"
                    : $"บันทึกมาตรฐานออฟฟิศไม่ได้ — ตรวจสิทธิ์โฟลเดอร์ {Path.GetDirectoryName(Standards.OfficeFile)}");
            // Cancelling the open dialog leaves `current` and both status lines untouched.
            Action("นำเข้าจากไฟล์…", () =>
            {
                var dlg = new OpenFileDialog { Filter = "มาตรฐาน OBTALIX (*.json)|*.json" };
                if (dlg.ShowDialog(glass.Window) != true) return;
                try
                {
                    // `current` is replaced only if reading and parsing both complete. Read errors
                    // of the two caught kinds leave it as it was and show the file name with the
                    // error message.
                    current = Standards.Parse(File.ReadAllText(dlg.FileName));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    said.Text = $"นำเข้า {Path.GetFileName(dlg.FileName)} ไม่ได้ — {ex.Message}";
                    return;
                }
                said.Text = $"นำเข้า {Path.GetFileName(dlg.FileName)} แล้ว — กดบันทึกเพื่อใช้กับไฟล์นี้";
                Refresh();
            });
            // Exports through `SaveOffice` with an explicit path, suggesting a default file name.
            // A cancelled dialog changes nothing.
            Action("ส่งออกเป็นไฟล์…", () =>
            {
                var dlg = new SaveFileDialog
                {
                    Filter = "มาตรฐาน OBTALIX (*.json)|*.json",
                    FileName = "OBTALIX-standards.json",
                };
                if (dlg.ShowDialog(glass.Window) != true) return;
                said.Text = Standards.SaveOffice(current, dlg.FileName)
                    ? $"ส่งออก {Path.GetFileName(dlg.FileName)} แล้ว"
                    : "เขียนไฟล์ไม่ได้";
            });
            panel.Children.Add(said);
            return panel;
        }

        // รายการตั้งค่าอยู่ซ้าย เนื้อหาของรายการที่เลือกอยู่ขวา
        var page = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 0, 16, 0) };
        // Creates one clickable entry per page. `create` is kept unevaluated so the page is built
        // only when selected.
        foreach (var (nameText, create) in pages)
        {
            var entry = new System.Windows.Controls.Border
            {
                CornerRadius = new System.Windows.CornerRadius(8),
                Padding = new System.Windows.Thickness(12, 8, 12, 8),
                Margin = new System.Windows.Thickness(0, 0, 0, 4),
                Background = System.Windows.Media.Brushes.Transparent,
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            entry.Child = new System.Windows.Controls.TextBlock { Text = nameText, FontSize = 14 };
            // Clears the highlight on every entry seen so far, highlights this one, and shows a
            // newly created page inside a scroll viewer.
            void Select()
            {
                foreach (var e in entries) e.Background = System.Windows.Media.Brushes.Transparent;
                entry.Background = Arctic.Brush("Soft");
                show = Select;
                // A new page instance is built on each selection. Edits on the old instance have
                // already been written to `current`, so nothing is lost by discarding it.
                content.Content = new System.Windows.Controls.ScrollViewer
                {
                    Content = create(),
                    VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                };
            }
            entry.MouseLeftButtonUp += (_, _) => Select();
            entries.Add(entry);
            page.Children.Add(entry);
            // Only the first entry is selected during construction; later entries see `show`
            // already set.
            if (show is null) Select();
        }

        // The page list is docked left at a fixed 190 wide, and the content control fills the
        // remaining space.
        var body = new System.Windows.Controls.DockPanel();
        var left = Parts.Card(page);
        left.Width = 190;
        System.Windows.Controls.DockPanel.SetDock(left, System.Windows.Controls.Dock.Left);
        body.Children.Add(left);
        content.Margin = new System.Windows.Thickness(16, 0, 0, 0);
        body.Children.Add(content);
        glass.Body = body;

        var save = GlassWindow.PrimaryButton("บันทึก");
        // Validates again at click time. If any problem exists, the window stays open and the
        // first problem is shown in the footer.
        save.Click += (_, _) =>
        {
            var problems = Standards.Problems(current);
            if (problems.Count > 0)
            {
                Parts.Problem(note, problems[0]);
                return;
            }
            // The window is closed before `onSave` runs, so the callback receives the final
            // `current` with the dialog already gone.
            glass.Close();
            onSave(current);
        };
        glass.SetFooter(note, save);

        // Sets the footer from the starting values, so an invalid starting standard is flagged
        // before any edit.
        Refresh();
        return glass.Window;
    }

    // ---- การ์ดรายการ (ตัวอย่างสด + รูปแบบ + สี) ----

    private static System.Windows.Controls.Border TextCard(TextRole role, TextStyle style, IReadOnlyList<string> fonts, Action<TextStyle> changed)
    {
        // Trimmed with an ellipsis and given a minimum height so large preview sizes do not change
        // the card's layout.
        var sample = new System.Windows.Controls.TextBlock
        {
            Text = SampleText,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            Margin = new System.Windows.Thickness(0, 6, 0, 10),
            MinHeight = 34,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var warning = new System.Windows.Controls.TextBlock
        {
            FontSize = 12,
            Foreground = Arctic.Brush("Warning"),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
        };
        // Starts as a no-op and is reassigned to `Update` below. The font box calls it through a
        // lambda, so it always reaches the current value of this variable.
        Action picked = () => { };

        // The font box reports a pick from its list through `picked`; a typed name is caught by
        // the `LostFocus` handler below.
        var (fontBox, fontBlock) = FontBox(fonts, style.Font, () => picked());
        var sizeBox = new System.Windows.Controls.TextBox { Text = style.SizeMm.ToString("0.##"), Width = 90 };
        var bold = Toggle("B", style.Bold, System.Windows.FontWeights.Bold, System.Windows.FontStyles.Normal, false);
        var italic = Toggle("I", style.Italic, System.Windows.FontWeights.Normal, System.Windows.FontStyles.Italic, false);
        var underline = Toggle("U", style.Underline, System.Windows.FontWeights.Normal, System.Windows.FontStyles.Normal, true);
        var color = style.Color;

        // The swatch row reads the colour through a getter and writes a new one back, then re-runs
        // `Update` so preview and callback follow.
        var swatches = SwatchRow(() => color, picked => { color = picked; Update(); });

        // Collects every input into a new `TextStyle`, redraws the preview, shows any warning the
        // font produces, and passes the style to the page callback.
        void Update()
        {
            // The parse result is ignored, so an unreadable size becomes 0 and is sent on as 0.
            double.TryParse(sizeBox.Text, out var mm);
            // The font name is trimmed, so "  Arial " is stored as "Arial".
            var next = new TextStyle(fontBox.Text.Trim(), mm, bold.IsChecked == true, italic.IsChecked == true, underline.IsChecked == true, color);
            Draw(sample, next.Font, next.SizeMm, next.Bold, next.Italic, next.Underline, next.Color);
            warning.Text = FontFacts.Warning(next.Font) ?? string.Empty;
            changed(next);
        }
        // From here on, list picks in the font box update this card.
        picked = Update;

        // Typing a font name that is not in the list is still accepted once focus leaves the box.
        fontBox.LostFocus += (_, _) => Update();
        sizeBox.TextChanged += (_, _) => Update();
        void ToggleChanged(object sender, System.Windows.RoutedEventArgs args) => Update();
        foreach (var toggle in new System.Windows.Controls.Primitives.ToggleButton[] { bold, italic, underline })
            toggle.Click += ToggleChanged;
        // Runs once at construction so the preview, the warning and `current` match the starting
        // style.
        Update();

        var row = new System.Windows.Controls.DockPanel();
        var size = Parts.Field("ขนาด", sizeBox, unit: "มม.");
        System.Windows.Controls.DockPanel.SetDock(size, System.Windows.Controls.Dock.Right);
        row.Children.Add(size);
        row.Children.Add(fontBlock);

        var lower = new System.Windows.Controls.StackPanel();
        var format = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        format.Margin = new System.Windows.Thickness(0, 10, 0, 0);
        format.Children.Add(bold);
        format.Children.Add(italic);
        format.Children.Add(underline);
        lower.Children.Add(format);
        lower.Children.Add(swatches);

        // The role's display name and usage text form the header, followed by the preview, the
        // font and size row, the format and colour controls, and the warning line.
        return RoleCard(Standards.NameOf(role), UsedBy(role), sample, row, lower, warning);
    }

    /// <summary>
    /// Builds a card for one dimension role with the same `picked`/`Update` wiring as the text
    /// card, plus unit, tick mark, witness gap and extension fields.
    /// </summary>
    private static System.Windows.Controls.Border DimensionCard(DimensionRole role, DimensionStyle style, IReadOnlyList<string> fonts,
        IReadOnlyList<string> tickMarks, Action<DimensionStyle> changed)
    {
        // Static sample dimension string; `Update` swaps its number to match the chosen unit.
        var sample = new System.Windows.Controls.TextBlock
        {
            Text = "├───── 2.050 ─────┤",
            Margin = new System.Windows.Thickness(0, 6, 0, 10),
            MinHeight = 30,
        };
        var warning = new System.Windows.Controls.TextBlock
        {
            FontSize = 12,
            Foreground = Arctic.Brush("Warning"),
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new System.Windows.Thickness(0, 6, 0, 0),
        };
        Action picked = () => { };

        var (fontBox, fontBlock) = FontBox(fonts, style.Font, () => picked());
        var sizeBox = new System.Windows.Controls.TextBox { Text = style.SizeMm.ToString("0.##"), Width = 90 };
        var unit = new System.Windows.Controls.ComboBox();
        unit.ItemsSource = new[] { "เมตร 3 ตำแหน่ง (2.050)", "มิลลิเมตร (2050)" };
        // Index 1 means millimetres; any other stored unit starts at index 0, metres.
        unit.SelectedIndex = style.Unit == DimensionUnit.Millimetres ? 1 : 0;
        // (ตามต้นแบบของไฟล์) = เก็บปลายเส้นเป็นค่าว่าง
        List<string> markChoices = [TickSentinel, .. tickMarks];
        var tick = new System.Windows.Controls.ComboBox();
        tick.ItemsSource = markChoices;
        // An empty tick mark, or one not offered by `tickMarks`, selects the first choice rather
        // than leaving the combo box blank.
        tick.SelectedItem = string.IsNullOrEmpty(style.TickMark) || !tickMarks.Contains(style.TickMark)
            ? markChoices[0] : style.TickMark;
        var gap = new System.Windows.Controls.TextBox { Text = style.WitnessGapMm.ToString("0.##") };
        var extension = new System.Windows.Controls.TextBox { Text = style.WitnessExtensionMm.ToString("0.##") };
        var color = style.Color;

        var swatches = SwatchRow(() => color, picked => { color = picked; Update(); });

        void Update()
        {
            // Maps the combo index back to a unit; any index other than 1, including -1, becomes
            // metres.
            var unitNow = unit.SelectedIndex == 1 ? DimensionUnit.Millimetres : DimensionUnit.Metres;
            // The first choice, or no selection at all, stores an empty tick mark; any later
            // choice stores its own text.
            var markNow = tick.SelectedIndex > 0 ? (string)tick.SelectedItem! : string.Empty;
            // The size, gap and extension boxes go through `Num`, so an unreadable entry is sent
            // on as -1.
            var next = new DimensionStyle(fontBox.Text.Trim(), Num(sizeBox), color, unitNow, markNow, Num(gap), Num(extension));
            // The preview number follows the unit: "2050" for millimetres, "2.050" for metres.
            sample.Text = unitNow == DimensionUnit.Millimetres ? "├───── 2050 ─────┤" : "├───── 2.050 ─────┤";
            // Dimension previews never use bold, italic or underline; only font, size and colour
            // apply.
            Draw(sample, next.Font, next.SizeMm, false, false, false, next.Color);
            warning.Text = FontFacts.Warning(next.Font) ?? string.Empty;
            changed(next);
        }
        picked = Update;

        fontBox.LostFocus += (_, _) => Update();
        foreach (var box in new System.Windows.Controls.TextBox[] { sizeBox, gap, extension })
            box.TextChanged += (_, _) => Update();
        unit.SelectionChanged += (_, _) => Update();
        tick.SelectionChanged += (_, _) => Update();
        // The initial run writes this role's dimension style into `current` once the card is
        // built.
        Update();

        var row = new System.Windows.Controls.DockPanel();
        var size = Parts.Field("ขนาดตัวเลข", sizeBox, unit: "มม.");
        System.Windows.Controls.DockPanel.SetDock(size, System.Windows.Controls.Dock.Right);
        row.Children.Add(size);
        row.Children.Add(fontBlock);

        var lower = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        lower.Children.Add(Parts.Pair(
            Parts.Field("หน่วย", unit),
            Parts.Field("ปลายเส้น", tick)));
        lower.Children.Add(Parts.Pair(
            Parts.Field("ห่างจากวัตถุ", gap, unit: "มม."),
            Parts.Field("เส้นยื่นเลยเส้นมิติ", extension, unit: "มม.")));
        lower.Children.Add(swatches);

        // The grid role gets its own usage text; every other dimension role shares the wall,
        // opening and legend text.
        return RoleCard(Standards.NameOf(role),
            role == DimensionRole.Grid ? "ใช้ใน: มิติกริด" : "ใช้ใน: มิติผนังและช่องเปิด · มิติใน Legend ประตูหน้าต่าง",
            sample, row, lower, warning);
    }

    /// <summary>การ์ดของแต่ละรายการ — ชื่อ + ที่ใช้ + ตัวอย่าง + ช่องกรอก + คำเตือน.</summary>
    private static System.Windows.Controls.Border RoleCard(string name, string usedBy, System.Windows.Controls.TextBlock sample,
        System.Windows.UIElement first, System.Windows.UIElement second, System.Windows.Controls.TextBlock warning)
    {
        // Stacks the elements top to bottom in the order shown in the summary, then wraps them in
        // a padded card with right and bottom margins for the grid spacing.
        var stack = new System.Windows.Controls.StackPanel();
        stack.Children.Add(new System.Windows.Controls.TextBlock { Text = name, FontSize = 15, FontWeight = System.Windows.FontWeights.Medium });
        stack.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = usedBy, FontSize = 12, Foreground = Arctic.Brush("Muted"), TextWrapping = System.Windows.TextWrapping.Wrap,
        });
        stack.Children.Add(sample);
        stack.Children.Add(first);
        stack.Children.Add(second);
        stack.Children.Add(warning);
        var card = Parts.Card(stack);
        card.Padding = new System.Windows.Thickness(16, 12, 16, 14);
        card.Margin = new System.Windows.Thickness(0, 0, 12, 12);
        return card;
    }

    /// <summary>รายการฟอนต์แบบค้นหา — พิมพ์ชื่อเพื่อไล่รายการ หรือเลื่อนหาในรายการ.</summary>
    private static (System.Windows.Controls.TextBox Box, System.Windows.UIElement Block) FontBox(
        IReadOnlyList<string> fonts, string font, Action picked)
    {
        // The right padding of 26 matches the arrow's width, so typed text never runs under the
        // overlaid arrow.
        var box = new System.Windows.Controls.TextBox { Text = font, Padding = new System.Windows.Thickness(10, 0, 26, 0), ToolTip = "เลื่อนเลือก หรือพิมพ์ชื่อฟอนต์เพื่อค้นหา" };
        var list = new System.Windows.Controls.ListBox { MaxHeight = 300, MinWidth = 220 };
        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = box,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };
        popup.Child = new System.Windows.Controls.Border
        {
            Background = Arctic.Brush("Field"),
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new System.Windows.Thickness(1),
            CornerRadius = new System.Windows.CornerRadius(8),
            Padding = new System.Windows.Thickness(4),
            Child = list,
        };
        // The last committed font name. Escape, leaving the box blank, and list preselection all
        // return to it.
        var chosen = font;
        var picking = false;   // เลือกโดยกด — ไม่เปิดรายการซ้ำ
        // Filters only while the user is typing in the box and the text differs from `chosen`, so
        // setting the text in code does not open the list.
        box.TextChanged += (_, _) => { if (box.IsKeyboardFocusWithin && box.Text != chosen) Filter(box.Text); };
        // Case-insensitive substring match on the trimmed filter, where an empty filter lists
        // every font. For example, "ari" matches "Arial".
        void Filter(string filter)
        {
            var shown = fonts.Where(name => name.Contains(filter.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            list.ItemsSource = shown;
            popup.MinWidth = box.ActualWidth;
            // The popup opens only when at least one font matches, and closes when none do.
            popup.IsOpen = shown.Count > 0;
            if (shown.Contains(chosen))
            {
                list.SelectedItem = chosen;
                list.ScrollIntoView(chosen);
            }
        }
        // Commits the list's selected font. Returning focus to the box is wrapped in `picking` so
        // the focus handler does not reopen the full list, and `picked` runs last so the card
        // reads the new text.
        void Pick()
        {
            if (list.SelectedItem is not string name) return;
            chosen = name;
            box.Text = name;
            box.CaretIndex = name.Length;
            popup.IsOpen = false;
            picking = true;          // คืน focus ให้ช่องโดยไม่เปิดรายการซ้ำ
            box.Focus();
            picking = false;
            picked();
        }
        // คลิกช่องที่ยังไม่มี focus = รับ focus ก่อน แล้วรายการเต็มเปิดจาก GotKeyboardFocus
        box.PreviewMouseLeftButtonDown += (_, args) =>
        {
            // If the box already has focus, the click is left alone. Otherwise the click is marked
            // handled, so the box's own caret placement cannot undo the select-all done on focus.
            if (box.IsKeyboardFocusWithin) return;
            box.Focus();
            args.Handled = true;
        };
        // ได้ focus (คลิก แตะ หรือแท็บเข้า) = เลือกข้อความทั้งหมด แล้วเปิดรายการเต็ม
        box.GotKeyboardFocus += (_, _) => { box.SelectAll(); if (!picking) Filter(string.Empty); };
        // Runs when the box loses keyboard focus. Moving into the list, or onto the list itself,
        // keeps editing open; any other move restores `chosen` when the box is blank.
        box.LostKeyboardFocus += (_, args) =>
        {
            // focus ย้ายเข้ารายการ = ยังไม่ออกจากช่อง
            if (args.NewFocus is System.Windows.DependencyObject to
                && (list.IsAncestorOf(to) || Equals(to, list)))
            {
                return;
            }

            // ออกแล้วช่องว่าง = คืนฟอนต์ที่เลือกไว้
            if (string.IsNullOrWhiteSpace(box.Text))
                box.Text = chosen;
        };
        // Down opens the full list if it is closed, moves selection to the first item when none is
        // selected, and moves focus to that item's container so arrow keys then navigate the list.
        box.PreviewKeyDown += (_, args) =>
        {
            if (args.Key == System.Windows.Input.Key.Down)
            {
                if (!popup.IsOpen) Filter(string.Empty);
                list.SelectedIndex = Math.Max(0, list.SelectedIndex);
                (list.ItemContainerGenerator.ContainerFromIndex(list.SelectedIndex) as System.Windows.Controls.ListBoxItem)?.Focus();
                args.Handled = true;
            }
            else if (args.Key == System.Windows.Input.Key.Escape)
            {
                // Esc = ปิดรายการ คืนฟอนต์ที่เลือกไว้
                popup.IsOpen = false;
                // The key is not marked handled, so Escape continues on after the list closes and
                // the text is restored.
                box.Text = chosen;
            }
        };
        list.PreviewKeyDown += (_, args) =>
        {
            // Enter inside the list commits the selection and is marked handled, so the key goes
            // no further.
            if (args.Key == System.Windows.Input.Key.Enter) { Pick(); args.Handled = true; }
        };
        // A click in the list commits whatever the press selected.
        list.PreviewMouseLeftButtonUp += (_, _) => Pick();
        // Drop-down arrow placed in the same grid cell as the box and right-aligned, so it sits
        // over the padded right edge.
        var arrow = new System.Windows.Controls.Border
        {
            Width = 26, Background = System.Windows.Media.Brushes.Transparent,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Cursor = System.Windows.Input.Cursors.Hand, ToolTip = "ฟอนต์ทั้งหมด",
            Child = new System.Windows.Shapes.Path
            {
                Data = System.Windows.Media.Geometry.Parse("M0 0 L5 5 L10 0"),
                Stroke = Arctic.Brush("Muted"),
                StrokeThickness = 1.6, Width = 10, Height = 6,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
            },
        };
        // Records on button down whether the list was open, before the press can change it, so
        // button up knows whether to close the list or open it.
        bool wasOpen = false;
        arrow.MouseLeftButtonDown += (_, args) => { wasOpen = popup.IsOpen; args.Handled = true; };
        arrow.MouseLeftButtonUp += (_, args) =>
        {
            args.Handled = true;
            // The list was open at press time, so the click only closes it.
            if (wasOpen) popup.IsOpen = false;                          // ใบรายการเปิดอยู่ = กดเพื่อปิด
            else
            {
                // ให้ focus โดยไม่เปิดรายการ แล้วเปิดรายการเต็มหลังจัดการอินพุตเสร็จ
                picking = true;
                box.Focus();
                picking = false;
                // Opens the full list later at input priority, after the current mouse input has
                // been fully processed.
                box.Dispatcher.BeginInvoke(new Action(() => Filter(string.Empty)),
                    System.Windows.Threading.DispatcherPriority.Input);
            }
        };
        // Box and arrow share one grid cell so the arrow overlays the box.
        var editor = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 8, 0) };
        editor.Children.Add(box);
        editor.Children.Add(arrow);
        var block = new System.Windows.Controls.StackPanel();
        block.Children.Add(GlassWindow.Label("ฟอนต์"));
        block.Children.Add(editor);
        // The box is returned for reading and hooking its text, and the labelled block for layout.
        return (box, block);
    }

    /// <summary>ข้อความบอกว่ารูปแบบตัวอักษรนี้ใช้ที่ไหน.</summary>
    private static string UsedBy(TextRole role) => role switch
    {
        TextRole.Heading => "ใช้ใน: ค่า Type Mark (ประตูหน้าต่าง) · ป้ายเนื้อที่ (ผังบริเวณ)",
        TextRole.Subheading => "ใช้ใน: หัวข้อและชื่อแถวในตาราง (ประตูหน้าต่าง)",
        TextRole.Detail => "ใช้ใน: ค่าในตาราง · จำนวนชุด (ประตูหน้าต่าง) · ความยาวข้าง (ผังบริเวณ)",
        _ => "ใช้ใน: ระดับพื้น (ประตูหน้าต่าง)",
    };

    /// <summary>วาดตัวอย่างตามรูปแบบ — ฟอนต์ที่ใช้ไม่ได้ใช้ Arial แทน</summary>
    private static void Draw(System.Windows.Controls.TextBlock sample, string font, double sizeMm,
        bool bold, bool italic, bool underline, RgbColor color)
    {
        // ชื่อฟอนต์ใช้ไม่ได้ = ArgumentException — ตัวอย่างต้องไม่ล้ม
        try { sample.FontFamily = new System.Windows.Media.FontFamily(string.IsNullOrWhiteSpace(font) ? "Arial" : font); }
        catch (ArgumentException) { sample.FontFamily = new System.Windows.Media.FontFamily("Arial"); }
        // Rough millimetre-to-size conversion for the preview only. For example, 2.5 mm gives
        // 12.5, 1 mm gives 5 which is raised to 9, and 6 mm gives 30 which is capped at 26.
        sample.FontSize = Math.Clamp(sizeMm * 5.0, 9, 26);   // มม. → พอยท์แบบหยาบ ๆ สำหรับตัวอย่าง
        sample.FontWeight = bold ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal;
        sample.FontStyle = italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal;
        sample.TextDecorations = underline ? System.Windows.TextDecorations.Underline : null;
        // Builds a new solid brush from the colour's R, G and B bytes on each draw.
        sample.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B));
    }

    /// <summary>
    /// Format toggle whose label previews its own effect. It uses a fixed Arial face so the letters
    /// look the same whatever font the card selects.
    /// </summary>
    private static System.Windows.Controls.Primitives.ToggleButton Toggle(string text, bool on,
        System.Windows.FontWeight weight, System.Windows.FontStyle style, bool underline)
        => new()
        {
            Content = new System.Windows.Controls.TextBlock
            {
                Text = text, FontWeight = weight, FontStyle = style,
                TextDecorations = underline ? System.Windows.TextDecorations.Underline : null,
                FontFamily = new System.Windows.Media.FontFamily("Arial"),
            },
            IsChecked = on,
            Width = 34, Height = 30, Margin = new System.Windows.Thickness(0, 0, 6, 0),
        };

    /// <summary>
    /// Lays out a small label next to the colour field. Colour state stays with the caller and is
    /// read through `current` and written through `pick`.
    /// </summary>
    private static System.Windows.Controls.StackPanel SwatchRow(Func<RgbColor> current, Action<RgbColor> pick)
    {
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 10, 0, 0) };
        // `current()` is read here only for the field's starting hex; later reads happen in the
        // handlers.
        var (picker, hex) = ColourPicker.Field(current().Hex, 90, "สี");
        // พิมพ์ hex ที่อ่านได้และต่างจากเดิม = เปลี่ยนสีทันที
        hex.TextChanged += (_, _) =>
        {
            // Parsing is done on trimmed, upper-cased text.
            var next = RgbColor.Parse(hex.Text.Trim().ToUpperInvariant());
            // A colour is picked only when the hex parses and differs from the current colour, so
            // repeated edits to the same value do not call back again.
            if (next is not null && next != current()) pick(next);
        };
        // ออกจากช่องตอน hex อ่านไม่ได้ = คืนค่าสีเดิม
        hex.LostFocus += (_, _) =>
        {
            // Leaving the field with unreadable text restores the hex of the current colour.
            if (RgbColor.Parse(hex.Text.Trim().ToUpperInvariant()) is null)
                hex.Text = current().Hex;
        };
        row.Children.Add(new System.Windows.Controls.TextBlock { Text = "สี", FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(0, 0, 8, 0) });
        row.Children.Add(picker);
        return row;
    }

    /// <summary>ตัวเลือกแรกของปลายเส้น — ใช้ปลายเส้นตามต้นแบบของไฟล์.</summary>
    private const string TickSentinel = "(ตามต้นแบบของไฟล์)";

    /// <summary>ค่าตัวเลขในช่อง · อ่านไม่ได้ = -1.</summary>
    internal static double Num(System.Windows.Controls.TextBox box)
        => double.TryParse(box.Text, out var value) ? value : -1;
}
