/*
 * Builds and runs a modal dialog that edits one ProjectData: its project-info text fields and its
 * PermitData, split into sections chosen from a left navigation column. Build creates every
 * section body up front. Role pickers update a local permit value directly, and the other inputs
 * register reader functions that CurrentPermit folds over that value in registration order. Routed
 * text, click and selection events on the scrolling host rebuild the nav tallies and restyle
 * missing-field labels through PermitStatus. Edit shows the window and returns what the save
 * button stored, or null. PersonWindow is a nested modal that adds or edits one Professional in
 * the people library.
 */
using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;
using Obtalix.Ui.Theme;
using Wpf=System.Windows.Media;

namespace Obtalix.Ui;

/// <summary>หัวโครงการ — project header, professionals and permit papers, edited in one dialog.</summary>
/// <remarks>
/// Blank fields never block saving; each section shows how many required fields are still empty.
/// </remarks>
public static class ProjectDataDialog
{
    /// <summary>
    /// SectionProject is also the window title, and SectionPeople also filters PermitFields in
    /// PersonWindow, so it must match the Section text of those fields.
    /// </summary>
    private const string SectionCompanies = "คลังบริษัท";
    private const string SectionProject = "ข้อมูลโครงการ";
    private const string SectionPeople = "ผู้ประกอบวิชาชีพ";

    /// <summary>Edits the project data in a modal dialog.</summary>
    /// <param name="initial">Prefilled values.</param>
    /// <param name="people">The machine's professional-person library (§ผู้ประกอบวิชาชีพ).</param>
    /// <param name="owner">Owner window handle.</param>
    /// <returns>The edited data, or <c>null</c> if cancelled.</returns>
    public static ProjectData? Edit(ProjectData initial, IPeopleLibrary people, nint owner)
    {
        // ShowDialog blocks until the window closes, so result() is read only after save or cancel
        // has run.
        Build(initial, people, owner, out var result).ShowDialog();
        return result();
    }

    /// <summary>
    /// Returns the window without showing it. startSection indexes the sections list (0 companies,
    /// 1 project, 2 people, then the permit sections), and the default 1 opens the project header.
    /// The index is not range-checked, so a value outside the list throws at sections[current] in
    /// RebuildNav. When companies is null, a file library in its default directory is used.
    /// </summary>
    internal static System.Windows.Window Build(ProjectData initial, IPeopleLibrary people, nint owner,
        out Func<ProjectData?> result, int startSection = 1,
        Obtalix.Core.Estimate.FileCompanyLibrary? companies = null)
    {
        companies ??= new Obtalix.Core.Estimate.FileCompanyLibrary(Obtalix.Core.Estimate.FileCompanyLibrary.DefaultDirectory);
        var glass = new GlassWindow(SectionProject, "หัวโครงการที่ titleblock อ่าน + ผู้ประกอบวิชาชีพ + ข้อมูลเอกสารราชการ · เลือกหมวดทางซ้าย",
            "M5 3h14v18H5z M9 8h6 M9 12h6 M9 16h3", width: 1060, height: 760, owner: owner);
        glass.Window.MinWidth = 900;
        glass.Window.MinHeight = 600;

        // The permit sections edit a PermitData; the readers fold each input back into it.
        var permit = initial.Permit;
        // Maps each ProjectInfoField to its TextBox. CurrentInfo reads it, and the company
        // callback writes into it.
        var boxes = new Dictionary<ProjectInfoField, System.Windows.Controls.TextBox>();

        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = System.Windows.GridLength.Auto });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

        // One grid row per field in ProjectInfoFields.All order, so the row index i matches the
        // field's position. Multi-line fields get a top-aligned label with extra top margin, so
        // the label lines up with the first line of the taller box.
        for (var i = 0; i < ProjectInfoFields.All.Count; i++)
        {
            var field = ProjectInfoFields.All[i];
            var multiline = ProjectInfoFields.IsMultiLine(field);

            grid.RowDefinitions.Add(
                new System.Windows.Controls.RowDefinition { Height = System.Windows.GridLength.Auto });

            var label = new System.Windows.Controls.TextBlock
            {
                Text = ProjectInfoFields.DisplayName(field),
                Foreground = Arctic.Brush("Muted"),
                Margin = multiline ? new System.Windows.Thickness(0, 14, 16, 5) : new System.Windows.Thickness(0, 5, 16, 5),
                VerticalAlignment = multiline ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Center,
            };
            System.Windows.Controls.Grid.SetRow(label, i);
            grid.Children.Add(label);

            var box = new System.Windows.Controls.TextBox
            {
                Text = initial.Values.Get(field),
                Margin = new System.Windows.Thickness(0, 5, 0, 5),
                AcceptsReturn = multiline,
                TextWrapping = multiline ? System.Windows.TextWrapping.Wrap : System.Windows.TextWrapping.NoWrap,
                MinHeight = multiline ? 76 : 38,
                Padding = multiline ? new System.Windows.Thickness(10, 8, 10, 8) : new System.Windows.Thickness(10, 0, 10, 0),
                VerticalContentAlignment = multiline ? System.Windows.VerticalAlignment.Top : System.Windows.VerticalAlignment.Center,
            };
            System.Windows.Controls.Grid.SetRow(box, i);
            System.Windows.Controls.Grid.SetColumn(box, 1);
            grid.Children.Add(box);

            boxes[field] = box;
        }

        // ===== เอกสารราชการ =====
        var readers = new List<Func<PermitData, PermitData>>();
        // Maps a permit key to the label that RefreshMissing restyles; each label's Tag holds its
        // plain text, which is restored once the field is filled.
        var labels = new Dictionary<string, System.Windows.Controls.TextBlock>();
        // The twelve building-table boxes keyed by their permit key, so RefreshMissing can give a
        // missing cell an orange border.
        var buildingBoxes = new Dictionary<string, System.Windows.Controls.TextBox>();
        var note = GlassWindow.Note("ช่องที่ว่างไม่บล็อกการบันทึก · หมวดเอกสารเป็นค่าเริ่มต้นของ เอกสารราชการ · Ctrl+Z ย้อนได้");
        var rolesPanel = new System.Windows.Controls.StackPanel();

        // ===== คลังบริษัท — picking a company fills the company name and details. =====
        var companyStatus = GlassWindow.Note(string.Empty);
        // Trimmed so that stray spaces in the stored name still preselect the company whose NameTh
        // matches it exactly; with no match, the id passed on is null.
        var organization = initial.Values.Get(ProjectInfoField.OrganizationName).Trim();
        var companyPanel = CompanyWindow.Panel(
            companies,
            companies.List().FirstOrDefault(c => c.NameTh == organization)?.Id,
            companyStatus, () => glass.Window, out var chooseCompany,
            company =>
            {
                // Writing into the header boxes raises TextChanged, so the tallies recount only
                // while the project grid is hosted; the grid values themselves are picked up at
                // save through CurrentInfo.
                boxes[ProjectInfoField.OrganizationName].Text = company.NameTh;
                // The description prefers the English name and falls back to the address when
                // NameEn is empty, e.g. NameEn "" with Address "12 Road" gives "12 Road".
                boxes[ProjectInfoField.OrganizationDescription].Text =
                    company.NameEn.Length > 0 ? company.NameEn : company.Address;
            });
        var companyHost = new System.Windows.Controls.DockPanel { Height = 455 };
        // The status note is docked to the bottom and added before the panel, so the panel, added
        // last, fills the remaining height.
        System.Windows.Controls.DockPanel.SetDock(companyStatus, System.Windows.Controls.Dock.Bottom);
        companyStatus.Margin = new System.Windows.Thickness(0, 8, 0, 0);
        companyHost.Children.Add(companyStatus);
        companyHost.Children.Add(companyPanel);
        // Returns "n บริษัท" for a non-empty library and null for an empty one; a null status
        // shows no tally pill in RebuildNav.
        string? CountCompanies() => companies.List().Count is var n && n > 0 ? $"{n} บริษัท" : null;

        // People — the machine's professional library (§ผู้ประกอบวิชาชีพ).
        // Each role is a picker over people.List() with a "แก้/เพิ่มคน" beside it.
        var sections = new List<(string Name, string Uses, System.Windows.UIElement Body, Func<string?>? Status)>
        {
            (SectionCompanies,
                "กรอกครั้งเดียวในเครื่อง ใช้ทุกโครงการ · หัวรายงาน BOQ · ใช้กับโครงการนี้ = เติม ชื่อบริษัท / รายละเอียดบริษัท",
                companyHost, CountCompanies),
            (SectionProject,
                "ขึ้น titleblock · บันทึกลงพารามิเตอร์ Revit และคลังโครงการ", grid, () => null),
            (SectionPeople, "ใช้ใน น.๒", rolesPanel,
                () => $"{PermitRoles.Chosen(permit)} / {PermitRoles.All.Count}"),
            ("เจ้าของอาคาร · ผู้ขออนุญาต · เจ้าของที่ดิน", "ใช้ใน น.๒ · ข.๑",
                Panel(PermitFields.All.Where(f => f.Section == "เจ้าของอาคาร · ผู้ขออนุญาต · เจ้าของที่ดิน")),
                () => Count("เจ้าของอาคาร · ผู้ขออนุญาต · เจ้าของที่ดิน")),
            ("นิติบุคคลผู้ขออนุญาต",
                "ใช้ใน ข.๑ · กรอกเมื่อผู้ขออนุญาตเป็นนิติบุคคล (เลือกในหมวดเจ้าของ · ผู้ขอ)",
                Panel(PermitFields.All.Where(f => f.Section == "นิติบุคคลผู้ขออนุญาต")),
                () => Count("นิติบุคคลผู้ขออนุญาต")),
            ("ที่ดินและสถานที่ก่อสร้าง", "ใช้ใน น.๒ · ข.๑",
                Panel(PermitFields.All.Where(f => f.Section == "ที่ดินและสถานที่ก่อสร้าง")),
                () => Count("ที่ดินและสถานที่ก่อสร้าง")),
            ("อาคาร", "ใช้ใน น.๒ · ข.๑ · กดเพิ่มอาคารได้ถึง 3 รายการตามแบบ",
                BuildingSection(), () => Count("อาคาร"))
        };

        // The nav list is the permanent left column. Rebuilt on every switch so the
        // marker and the "missing" counts stay live; title/body sit on the right.
        var nav = new System.Windows.Controls.StackPanel();
        var title = new System.Windows.Controls.TextBlock { FontSize = 16, FontWeight = System.Windows.FontWeights.Medium };
        var uses = new System.Windows.Controls.TextBlock
        {
            FontSize = 12,
            Foreground = Arctic.Brush("Muted"),
            Margin = new System.Windows.Thickness(0, 2, 0, 14)
        };
        // The single scroll host whose Content is swapped per section; the routed handlers below
        // hang on it, so they hear events from whichever body is shown.
        var host = new System.Windows.Controls.ScrollViewer
        {
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Padding = new System.Windows.Thickness(0, 0, 8, 0)
        };
        // Index of the shown section. It starts at startSection and changes only through nav card
        // clicks.
        var current = startSection;
        // Created once and reused by every RefreshMissing call.
        var orange = new Wpf.SolidColorBrush(Wpf.Color.FromRgb(194, 94, 6));
        var orangeEdge = new Wpf.SolidColorBrush(Wpf.Color.FromRgb(240, 162, 74));

        // Any text change or button click recounts the live tallies.
        host.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent, new System.Windows.RoutedEventHandler((_, _) =>
        {
            // Each keystroke rebuilds all nav cards. Each Count status reruns every reader through
            // CurrentPermit and CurrentInfo, so the whole permit is rebuilt several times per
            // change.
            RebuildNav();
            RefreshMissing();
        }));
        // ClickEvent bubbles from the add and remove building buttons, the radio buttons and the
        // edit-person button. The button's own Click handler runs before the event reaches the
        // host, so the recount sees the state that handler left.
        host.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new System.Windows.RoutedEventHandler((_, _) =>
        {
            RebuildNav();
            RefreshMissing();
        }));

        // Role pickers and other selectors too.
        host.AddHandler(System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new System.Windows.RoutedEventHandler((_, _) =>
        {
            RebuildNav();
            RefreshMissing();
        }));

        // Fixed-width left column: the heading is docked on top and the nav list fills the rest.
        var navColumn = new System.Windows.Controls.DockPanel { Width = 250, Margin = new System.Windows.Thickness(0, 0, 22, 0) };
        var navLabel = GlassWindow.Label("หมวด");
        System.Windows.Controls.DockPanel.SetDock(navLabel, System.Windows.Controls.Dock.Top);
        navColumn.Children.Add(navLabel);
        navColumn.Children.Add(nav);

        var right = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(title, System.Windows.Controls.Dock.Top);
        System.Windows.Controls.DockPanel.SetDock(uses, System.Windows.Controls.Dock.Top);
        right.Children.Add(title);
        right.Children.Add(uses);
        right.Children.Add(host);

        // The nav column docks left and the right panel, added last, fills the remaining width.
        var split = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(navColumn, System.Windows.Controls.Dock.Left);
        split.Children.Add(navColumn);
        split.Children.Add(right);
        glass.Body = split;

        // Set only by the save button; anything else (X, Esc, cancel) is null.
        ProjectData? chosen = null;
        // The closure reads chosen when it is called, so after ShowDialog returns it yields the
        // saved value or null.
        result = () => chosen;

        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var save = GlassWindow.PrimaryButton("บันทึก");
        save.Click += (_, _) =>
        {
            // Snapshots the text boxes and every reader at click time, so edits in sections that
            // are not shown are saved too.
            chosen = new ProjectData(CurrentInfo(), CurrentPermit());
            glass.Close();
        };

        // Initial fill: the role rows are built first, then the nav shows the current section and
        // its tallies, and RefreshMissing colours the labels gathered while the sections were
        // built.
        glass.SetFooter(note, cancel, save);
        RebuildPeople();
        RebuildNav();
        RefreshMissing();
        return glass.Window;

        // Starts from initial.Values, so any value without a box keeps its initial text; each box
        // then overrides its own field, and a null Text becomes an empty string.
        ProjectInfoValues CurrentInfo()
        {
            var values = initial.Values;
            foreach (var (field, box) in boxes)
                values = values.With(field, box.Text ?? string.Empty);
            return values;
        }

        // Folds the readers over the local permit, which the role pickers have already updated.
        // Keys that no reader writes keep that value.
        PermitData CurrentPermit() => readers.Aggregate(permit, (data, read) => read(data));

        // Hands the shared readers list and labels map to the grid, together with the permit as it
        // is when the section is built.
        System.Windows.UIElement Panel(IEnumerable<PermitField> fields)
            => PermitInputs.Grid(fields, permit, initial.Values, readers, labels);

        // The building section: work type, the building table (rows 1-3, add/remove), days.
        System.Windows.UIElement BuildingSection()
        {
            var panel = new System.Windows.Controls.StackPanel();

            // Work type — radio buttons laid out in a row.
            var (workType, workRead) = PermitInputs.Input(PermitFields.For("submit.work_type"), permit, initial.Values, false);
            readers.Add(workRead);

            // Only a StackPanel result is turned horizontal; any other control keeps its layout.
            if (workType is System.Windows.Controls.StackPanel horz)
                horz.Orientation = System.Windows.Controls.Orientation.Horizontal;

            var workBanner = new System.Windows.Controls.TextBlock
            {
                Text = "ประเภทงาน",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                Margin = new System.Windows.Thickness(0, 0, 0, 6),
                Tag = "ประเภทงาน"
            };
            // Registered so RefreshMissing can mark the work type; the Tag holds the plain banner
            // text.
            labels["submit.work_type"] = workBanner;

            // Casts to Panel, so a work-type control that is not a Panel throws here.
            foreach (var radio in ((System.Windows.Controls.Panel)workType).Children.OfType<System.Windows.Controls.RadioButton>())
                radio.Margin = new System.Windows.Thickness(0, 0, 22, 0);

            panel.Children.Add(workBanner);
            panel.Children.Add(workType);

            // The building table: 4 columns, rows 1-3. Rows 2-3 show when they hold
            // anything (any column); "+ เพิ่มอาคาร" sits under the table and reveals
            // the next blank row.
            var parts = new[] { "kind", "count", "use", "parking" };
            // Parallel to parts by index. Each header goes into column c + 1 because column 0
            // holds the row number.
            var headers = new[] { "ชนิด", "จำนวน", "เพื่อใช้เป็น", "ที่จอดรถ (คัน · ข.๑)" };

            var tableHeader = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 18, 0, 4) };
            // Uses the same column layout as every row, so the headers sit over their inputs.
            BuildingGridColumns(tableHeader);
            for (var c = 0; c < 4; c++)
            {
                var head = new System.Windows.Controls.TextBlock
                {
                    Text = headers[c],
                    FontSize = 12,
                    Foreground = Arctic.Brush("Muted"),
                    Margin = new System.Windows.Thickness(0, 0, 10, 0)
                };
                System.Windows.Controls.Grid.SetColumn(head, c + 1);
                tableHeader.Children.Add(head);
            }
            panel.Children.Add(tableHeader);

            // Added before the add button and the days input so the table sits above them; the
            // rows are filled by the loop further down.
            var rows = new System.Windows.Controls.StackPanel();
            panel.Children.Add(rows);

            var add = GlassWindow.SecondaryButton("+ เพิ่มอาคาร");
            add.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            add.Margin = new System.Windows.Thickness(34, 4, 0, 0);
            panel.Children.Add(add);

            // The days input registers its own reader, so it is read before the building-table
            // reader added at the end.
            var (days, daysRead) = PermitInputs.Input(PermitFields.For("b1.days"), permit, initial.Values, false);
            readers.Add(daysRead);
            var daysWrap = new System.Windows.Controls.StackPanel { Width = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = new System.Windows.Thickness(0, 20, 0, 0) };
            var daysLabel = new System.Windows.Controls.TextBlock
            {
                Text = "กำหนดแล้วเสร็จใน (วัน · ข.๑)",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                Margin = new System.Windows.Thickness(0, 0, 0, 4),
                Tag = "กำหนดแล้วเสร็จใน (วัน · ข.๑)"
            };
            labels["b1.days"] = daysLabel;
            daysWrap.Children.Add(daysLabel);
            daysWrap.Children.Add(days);
            panel.Children.Add(daysWrap);

            // Index 0 to 2 holds buildings 1 to 3; the remove, add and reader code all index this
            // list.
            var rows3 = new List<(System.Windows.Controls.Grid Row, System.Windows.Controls.TextBox[] Inputs)>(3);
            for (var n = 1; n <= 3; n++)
            {
                // A per-iteration copy, because the remove closure must see this row's number and
                // not the shared loop variable.
                var number = n;

                var gridRow = new System.Windows.Controls.Grid { Margin = new System.Windows.Thickness(0, 0, 0, 8) };
                BuildingGridColumns(gridRow);
                var numberLabel = new System.Windows.Controls.TextBlock
                {
                    Text = $"({number})",
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = Arctic.Brush("Muted"),
                };
                gridRow.Children.Add(numberLabel);

                var inputs = new System.Windows.Controls.TextBox[4];
                for (var p = 0; p < 4; p++)
                {
                    // Each cell starts from its stored key, e.g. building 2 with part "use" reads
                    // PermitKeys.Building(2, "use").
                    inputs[p] = new System.Windows.Controls.TextBox
                    {
                        Text = permit.Get(PermitKeys.Building(number, parts[p])),
                        Margin = new System.Windows.Thickness(0, 0, 10, 0),
                    };
                    buildingBoxes[PermitKeys.Building(number, parts[p])] = inputs[p];
                    System.Windows.Controls.Grid.SetColumn(inputs[p], p + 1);
                    gridRow.Children.Add(inputs[p]);
                }

                // Only rows 2 and 3 get a remove button; row 1 always stays.
                if (number > 1)
                {
                    var remove = new System.Windows.Controls.Button
                    {
                        Content = Icons.Shape("M6 6l12 12 M18 6L6 18", 14, Arctic.Brush("Muted"), 2),
                        Style = Arctic.Style("Kh.Button.Icon"),
                        ToolTip = "เอาอาคารนี้ออก",
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    };
                    System.Windows.Automation.AutomationProperties.SetName(remove, $"เอาอาคาร ({number}) ออก");
                    // Trace with rows 1 to 3 shown and row 2 removed: through = 1 copies row 3's
                    // text into row 2, then the last shown row (3) is cleared and hidden. Removing
                    // row 3 skips the copy and clears row 3. With only rows 1 and 2 shown,
                    // removing row 2 copies empty text from the hidden row 3 and then hides row 2.
                    remove.Click += (_, _) =>
                    {
                        // Shift the rows below up by one, then hide the last shown row.
                        for (var through = number - 1; through < 2; through++)
                            for (var p = 0; p < 4; p++)
                                rows3[through].Inputs[p].Text =
                                    rows3[through + 1].Row.Visibility == System.Windows.Visibility.Visible ? rows3[through + 1].Inputs[p].Text : string.Empty;

                        // A remove button can only be clicked on a shown row numbered 2 or 3, so
                        // this index is at least 1.
                        var lastShown = rows3.FindLastIndex(x => x.Row.Visibility == System.Windows.Visibility.Visible);
                        foreach (var box in rows3[lastShown].Inputs) box.Text = string.Empty;
                        rows3[lastShown].Row.Visibility = System.Windows.Visibility.Collapsed;
                        // At least one row is now hidden, so the add button returns.
                        add.Visibility = System.Windows.Visibility.Visible;
                    };
                    System.Windows.Controls.Grid.SetColumn(remove, 5);
                    gridRow.Children.Add(remove);
                }

                // Row 1 always shows; rows 2-3 show when they hold anything.
                var shown = number == 1 || inputs.Any(b => b.Text.Trim().Length > 0);
                gridRow.Visibility = shown ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                rows.Children.Add(gridRow);

                rows3.Add((gridRow, inputs));
            }

            // A shown row pulls every row above it into view.
            for (var i = 2; i >= 1; i--)
                if (rows3[i].Row.Visibility == System.Windows.Visibility.Visible)
                    rows3[i - 1].Row.Visibility = System.Windows.Visibility.Visible;
            // Example: data only in row 3 shows rows 3, 2 and 1 after the loop above, so all three
            // are shown and the add button is hidden.
            add.Visibility = rows3.All(r => r.Row.Visibility == System.Windows.Visibility.Visible)
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
            add.Click += (_, _) =>
            {
                // Takes the first hidden row. When every row is shown, the default tuple has a
                // null Row and the click does nothing.
                var blank = rows3.FirstOrDefault(r => r.Row.Visibility != System.Windows.Visibility.Visible);
                if (blank.Row is null) return;
                blank.Row.Visibility = System.Windows.Visibility.Visible;
                blank.Inputs[0].Focus();
                add.Visibility = rows3.All(r => r.Row.Visibility == System.Windows.Visibility.Visible)
                    ? System.Windows.Visibility.Collapsed
                    : System.Windows.Visibility.Visible;
            };

            // Writes all twelve building keys on every read. A hidden row writes empty strings, so
            // a removed building clears its stored keys when saved.
            readers.Add(data =>
            {
                for (var n = 0; n < 3; n++)
                    for (var p = 0; p < 4; p++)
                        data = data.With(PermitKeys.Building(n + 1, parts[p]),
                            rows3[n].Row.Visibility == System.Windows.Visibility.Visible
                                ? rows3[n].Inputs[p].Text
                                : string.Empty);
                return data;
            });

            return panel;
        }

        // Clears and recreates every role row from the current library and the local permit; it
        // runs at build time and again after a person is saved, so each picker lists the new
        // record.
        void RebuildPeople()
        {
            rolesPanel.Children.Clear();
            var professionals = people.List();
            foreach (var (role, title) in PermitRoles.All)
            {
                // DisplayMemberPath "Name" works for both Professional and NoOne, since each
                // exposes a Name property.
                var picker = new System.Windows.Controls.ComboBox { DisplayMemberPath = nameof(Professional.Name), MinWidth = 260 };

                // "No one" first: no one chosen fills nothing.
                var entries = new List<object> { NoOne.Instance };
                entries.AddRange(professionals);
                picker.ItemsSource = entries;

                var id = permit.Get(PermitRoles.PersonKey(role));
                // The stored id is compared with each person's Guid in "D" format; an empty or
                // unknown id selects NoOne. This is set before the SelectionChanged handler is
                // attached, so building the row raises no handler.
                picker.SelectedItem = (object?)professionals.FirstOrDefault(p => p.Id.ToString("D") == id) ?? NoOne.Instance;

                // An id the library lost: say so rather than blank.
                var name = permit.Get(PermitRoles.NameKey(role));
                // Shows the stored name as a tooltip when the id matched no one in this library
                // but a name was kept.
                if (ReferenceEquals(picker.SelectedItem, NoOne.Instance) && name.Length > 0)
                    picker.ToolTip = $"{name} (ไม่อยู่ในคลังของเครื่องนี้)";

                // One signer of น.๒ across all roles.
                var signer = new System.Windows.Controls.RadioButton
                {
                    Content = "ลงนาม น.๒",
                    GroupName = "n2-signer",
                    IsChecked = permit.Get("n2.signer") == role,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(14, 0, 14, 0),
                };

                // Shows the licence stored for this role in the permit; the picker handler
                // refreshes it after a change.
                var license = new System.Windows.Controls.TextBlock
                {
                    Text = permit.Get(PermitRoles.LicenseKey(role)),
                    FontSize = 11.5,
                    Foreground = Arctic.Brush("Muted"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Width = 110,
                    Margin = new System.Windows.Thickness(12, 0, 0, 0),
                    TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
                };

                var edit = GlassWindow.SecondaryButton("แก้/เพิ่มคน");

                // "as Professional" turns NoOne into null, so choosing it hands WithRole a null
                // person. The licence text is reread from the updated permit.
                picker.SelectionChanged += (_, _) =>
                {
                    permit = PermitRoles.WithRole(permit, role, picker.SelectedItem as Professional);
                    license.Text = permit.Get(PermitRoles.LicenseKey(role));
                    RebuildNav();
                };
                signer.Checked += (_, _) =>
                {
                    // Applies the person currently picked in this row as the signer; the shared
                    // GroupName lets only one row's radio stay checked.
                    permit = PermitRoles.WithSigner(permit, role, picker.SelectedItem as Professional);
                    RebuildNav();
                };
                edit.Click += (_, _) =>
                {
                    // Opens the person editor over this dialog for the selected person, or a blank
                    // one when NoOne is selected; cancelling returns null and changes nothing.
                    var saved = PersonWindow(picker.SelectedItem as Professional, people, glass.Window);
                    if (saved is null) return;

                    // Assigns the saved record to this role, then rebuilds the rows so every
                    // picker lists the library as it is now.
                    permit = PermitRoles.WithRole(permit, role, saved);
                    RebuildPeople();
                    RebuildNav();
                };

                // Dock order: the role label goes left; edit, signer and licence dock right in
                // that order, so edit is outermost; the picker, added last, fills the middle.
                var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 10) };
                var roleLabel = new System.Windows.Controls.TextBlock
                {
                    Text = title,
                    Width = 130,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Foreground = Arctic.Brush("Muted")
                };
                System.Windows.Controls.DockPanel.SetDock(roleLabel, System.Windows.Controls.Dock.Left);
                System.Windows.Controls.DockPanel.SetDock(edit, System.Windows.Controls.Dock.Right);
                System.Windows.Controls.DockPanel.SetDock(signer, System.Windows.Controls.Dock.Right);
                System.Windows.Controls.DockPanel.SetDock(license, System.Windows.Controls.Dock.Right);
                row.Children.Add(roleLabel);
                row.Children.Add(edit);
                row.Children.Add(signer);
                row.Children.Add(license);
                row.Children.Add(picker);
                rolesPanel.Children.Add(row);
            }

            rolesPanel.Children.Add(GlassWindow.Note(
                "รายชื่อจากคลังบุคคลของเครื่องนี้ (ใช้ร่วมกับเอกสารราชการ) · คนเดียวเลือกได้หลายสาขา · " +
                "ผู้ลงนาม น.๒ เติมรายละเอียดลงแบบให้เอง · ยังไม่ขึ้นบน titleblock"));
        }

        // Sums the missing counts of the named sections from MissingBySection over the current
        // permit and info; a name absent from the result counts 0. Example: 2 missing in one named
        // section and 1 in another gives "ขาด 3", and none gives "ครบ".
        string? Count(params string[] names)
        {
            var counts = PermitStatus.MissingBySection(CurrentPermit(), CurrentInfo());
            var missing = names.Sum(name => counts.GetValueOrDefault(name));
            return missing == 0 ? "ครบ" : $"ขาด {missing}";
        }

        // Clears and recreates every nav card, evaluating each section's status, then shows the
        // current section's title, text and body.
        void RebuildNav()
        {
            nav.Children.Clear();
            for (var i = 0; i < sections.Count; i++)
            {
                // A per-iteration copy, so each card's click closure keeps its own index.
                var index = i;
                var (name, _, _, status) = sections[i];
                var statusText = status();
                var row = new System.Windows.Controls.DockPanel();

                if (statusText is not null)
                {
                    // The warning palette applies to Count's "ขาด" form and to the people tally
                    // when no role is chosen ("0 / n"); every other text, including "ครบ" and the
                    // company count, gets the other palette.
                    var tallyBad = statusText.StartsWith("ขาด", StringComparison.Ordinal) || statusText.StartsWith("0 /", StringComparison.Ordinal);
                    var tally = new System.Windows.Controls.Border
                    {
                        Background = new Wpf.SolidColorBrush(tallyBad ? Wpf.Color.FromRgb(255, 244, 229) : Wpf.Color.FromRgb(231, 246, 236)),
                        CornerRadius = new System.Windows.CornerRadius(99),
                        Padding = new System.Windows.Thickness(8, 1, 8, 1),
                        VerticalAlignment = System.Windows.VerticalAlignment.Center,
                        Child = new System.Windows.Controls.TextBlock
                        {
                            Text = statusText,
                            FontSize = 11,
                            Foreground = new Wpf.SolidColorBrush(tallyBad ? Wpf.Color.FromRgb(180, 83, 9) : Wpf.Color.FromRgb(21, 128, 61)),
                        },
                    };
                    System.Windows.Controls.DockPanel.SetDock(tally, System.Windows.Controls.Dock.Right);
                    row.Children.Add(tally);
                }

                row.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = name,
                    FontSize = 13,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Margin = new System.Windows.Thickness(0, 0, 8, 0)
                });

                var card = new System.Windows.Controls.Border
                {
                    Child = row,
                    Background = index == current ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent,
                    BorderBrush = index == current ? Arctic.Brush("Accent") : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new System.Windows.Thickness(index == current ? 1.5 : 1),
                    CornerRadius = new System.Windows.CornerRadius(9),
                    Padding = new System.Windows.Thickness(10, 9, 10, 9),
                    Margin = new System.Windows.Thickness(0, 0, 0, 4),
                    Cursor = System.Windows.Input.Cursors.Hand
                };
                // Selecting a card changes current and rebuilds the nav, which swaps the body.
                card.MouseLeftButtonUp += (_, _) => { current = index; RebuildNav(); };
                nav.Children.Add(card);
            }

            title.Text = sections[current].Name;
            uses.Text = sections[current].Uses;

            // Swap the body only when the section actually changed.
            if (!ReferenceEquals(host.Content, sections[current].Body))
            {
                // RebuildNav runs on every keystroke, so the body is replaced and scrolled to the
                // top only when the section really changed; otherwise typing would keep resetting
                // the scroll position.
                host.Content = sections[current].Body;
                host.ScrollToTop();
            }
        }

        // Orange on every missing field's label, with "ยังว่าง" appended;
        // missing building cells get an orange border.
        void RefreshMissing()
        {
            // Keys missing from the current permit and info; labels whose key is in this set turn
            // orange and get the suffix, and the rest go back to their Tag text.
            var missing = PermitStatus.MissingKeys(CurrentPermit(), CurrentInfo());
            foreach (var (key, banner) in labels)
            {
                var empty = missing.Contains(key);
                banner.Foreground = empty ? orange : Arctic.Brush("Muted");
                banner.Text = empty ? $"{(string)banner.Tag} · ยังว่าง" : (string)banner.Tag;
            }

            foreach (var (key, box) in buildingBoxes)
            {
                // ClearValue drops the local border, so the box returns to its styled border
                // rather than a fixed brush.
                if (missing.Contains(key))
                    box.BorderBrush = orangeEdge;
                else
                    box.ClearValue(System.Windows.Controls.Control.BorderBrushProperty);
            }
        }
    }

    /// <summary>Edits or adds one person in the machine's professional library
    /// (§ผู้ประกอบวิชาชีพ) — returns the saved record, or null.</summary>
    /// <param name="person">The person to edit, or null to add one.</param>
    /// <param name="owner">The dialog beneath, so this one sits in front of it.</param>
    static Professional? PersonWindow(Professional? person, IPeopleLibrary people, System.Windows.Window owner)
    {
        // The window is created without an owner; Owner is set on the next line so it stays in
        // front of the project dialog.
        var glass = new GlassWindow(
            person is null ? "เพิ่มผู้ประกอบวิชาชีพ" : "แก้ข้อมูล " + person.Name,
            "เก็บในคลังบุคคลของเครื่องนี้ · ใช้ได้ทุกโครงการ",
            "M5 3h14v18H5z M9 8h6 M9 12h6 M9 16h3",
            width: 760, height: 760);
        glass.Window.Owner = owner;

        // Seeds the inputs from the person being edited, or from empty permit data when adding.
        var data = person is null ? PermitData.Empty : PermitData.Empty.WithProfessional(person);
        var readers = new List<Func<PermitData, PermitData>>();
        // Shows only the fields of the people section, with empty project info; the inputs
        // register their readers in the local list.
        var grid = PermitInputs.Grid(
            PermitFields.All.Where(f => f.Section == SectionPeople), data, ProjectInfoValues.Empty, readers);
        glass.Body = new System.Windows.Controls.ScrollViewer { Content = grid, VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };

        Professional? saved = null;
        var note = GlassWindow.Note(person is null ? "คนใหม่ลงคลังบุคคล" : "แก้แล้วมีผลกับทุกโครงการที่เลือกคนนี้ครั้งต่อไป");

        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var save = GlassWindow.PrimaryButton("บันทึกลงคลัง");
        save.Click += (_, _) =>
        {
            // Folds this window's readers over the seed data to collect the entered values.
            var result = readers.Aggregate(data, (d, read) => read(d));
            // A blank name shows a problem note and keeps the window open; nothing is saved.
            if (result.Get("pro.name").Length == 0) Parts.Problem(note, "ใส่ชื่อ-สกุลก่อน");
            else
            {
                // The record gets a new Guid and the current time each time it is saved.
                var record = Professional.From(result, System.Guid.NewGuid(), DateTimeOffset.Now);
                // Only IO and access errors are caught; they show the message and keep the window
                // open. Other exceptions propagate out of the click handler.
                try { people.Save(record); }
                catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { Parts.Problem(note, "บันทึกลงคลังบุคคลไม่ได้ — " + ex.Message); return; }
                // Set only after Save returns, so the caller never receives a record that failed
                // to store.
                saved = record;
                glass.Close();
            }
        };

        glass.SetFooter(note, cancel, save);
        glass.Window.ShowDialog();
        // Null when the window closed without a successful save.
        return saved;
    }

    /// <summary>The building table's column layout (No · ชนิด · จำนวน · เพื่อใช้เป็น · ที่จอดรถ · ✕),
    /// shared by the header and every row so the columns cannot drift.</summary>
    /// <param name="grid">A building grid (header or row) with no columns yet.</param>
    internal static void BuildingGridColumns(System.Windows.Controls.Grid grid)
    {
        // Six columns: 34 px for the number, four star columns in ratio 2:1:2:1, and 44 px for the
        // remove button. Example: a 678 px row leaves 600 px to the stars, giving 200, 100, 200
        // and 100. The header puts nothing in the last column but keeps its width, so the star
        // columns line up.
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(34) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(2, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new System.Windows.GridLength(44) });
    }

    // The role picker's first entry: no one chosen.
    private sealed class NoOne
    {
        /// <summary>
        /// A single instance, so the ReferenceEquals check in RebuildPeople can recognise it.
        /// </summary>
        public static NoOne Instance { get; } = new();

        /// <summary>
        /// Read through the picker's DisplayMemberPath, like Professional.Name.
        /// </summary>
        public string Name => "(ไม่ระบุ)";
    }
}
