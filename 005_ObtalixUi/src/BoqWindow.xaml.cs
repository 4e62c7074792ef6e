/*
 * Builds the BOQ estimate window. A static entry point creates a Session that holds the estimate
 * store, cost library and host. Session.Build then creates the GlassWindow shell and reads the
 * saved state from the store. It lays out a top bar (model readiness, refresh and report menu), a
 * WBS navigation pane, a resizable virtualized sheet and a side panel for money, report settings
 * and revisions. Each control is wired to a Session method such as Redraw, ExportPdf or
 * RefreshReport, and level split, sort and nav width are kept through the store or the Keep*
 * members. Build ends by applying the first scan result and drawing everything once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

public static partial class BoqWindow
{
    /// <summary>
    /// Each call makes a new Session, so every field set in Build belongs to that one window and is
    /// not shared with another BOQ window.
    /// </summary>
    internal static Window Build(EstimateStore store, LibraryStore library, BoqHost host, ScanResult first, IntPtr owner) =>
        new Session { store = store, library = library, host = host }.Build(first, owner);

    private sealed partial class Session
    {
    /// <summary>
    /// Fills the Session's fields and wires every handler, then returns the WPF Window wrapped by
    /// the GlassWindow kept in the glass field.
    /// </summary>
    internal Window Build(ScanResult first, IntPtr owner)
    {
        // One builder for the report menu's entries.
        static MenuItem Item(string header, string tip, Action run)
        {
            MenuItem item = new() { Header = header, ToolTip = tip };
            // Sender and event args are discarded; each menu entry just runs its action, so the
            // three report outputs share one construction path.
            item.Click += (_, _) => run();
            return item;
        }

        // The shell — the same GlassWindow every other OBTALIX window wears.
        glass = new GlassWindow("BOQ — ประมาณราคา", string.Empty,
            "M5 3h10l4 4v14H5z M15 3v4h4 M8 11h8 M8 14h8 M8 17h5",
            1_760, 900, owner, false);
        // The fixed pane minimums set below add up to 1,066 px of this 1,640 floor: nav 140,
        // splitter 12, sheet 600, side panel 300 and its 14 px margin.
        glass.Window.MinWidth = 1_640;
        glass.Window.MinHeight = 600;

        // ─────────────── STATE ───────────────
        rules = Array.Empty<QuantityRule>();
        catalog = Array.Empty<UniFormatCode>();
        result = first;

        // These are read from the store once, when the window opens; the level choice is written
        // back later through SaveByLevel.
        finance = store.Finance();
        byLevel = store.ByLevel();
        overrides = store.Overrides();
        manual = store.ManualLines();
        codePicks = store.CodePicks();
        costEdits = store.CostEdits();
        lineFormulas = store.LineFormulas();
        status = GlassWindow.Note(string.Empty);
        rows = new VirtualRows();
        // The "boq-tree" key and Widths are handed to ResizableColumns, which also builds the
        // sheet's header into headerHost further down.
        cols = new ResizableColumns("boq-tree", Widths, onDark: true);
        headerHost = new Border
        {
            Background = Arctic.Brush("Accent"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(0, 7, 0, 7),
            Margin = new Thickness(0, 0, 0, 2),
        };
        money = new StackPanel();
        companies = new FileCompanyLibrary(FileCompanyLibrary.DefaultDirectory);
        settings = store.ReportSettings();

        // One Center still missing from any project's choice: the project's
        // Organization — the workspace this file was opened in. When a Company
        // in the library carries that name, the project means THAT Center; no
        // dialog asks, and the same rule holds for every model opened into the
        // same Organization.
        if (settings.CompanyId is null && host.Organization.Trim().Length > 0)
        {
            // The match trims both sides and ignores case. If several library companies share the
            // Thai name, FirstOrDefault takes the first one List returns; if none match, CompanyId
            // stays null.
            Company? matched = companies.List().FirstOrDefault(c
                => string.Equals(c.NameTh.Trim(), host.Organization.Trim(), StringComparison.OrdinalIgnoreCase));
            // The with expression yields a modified copy of the settings record; only this
            // Session's settings field points at it.
            if (matched is not null) settings = settings with { CompanyId = matched.Id };
        }
        reportBox = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        revisionsBox = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        var clientHost = new ClientCodeHost(store.ClientCodes, store.SetClientCode, store.CodeSet, store.SaveCodeSet);
        // ─────────────── THE TABLE ───────────────
        nav = new StackPanel();
        crumb = new TextBlock
        {
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
        };
        // The breadcrumb's far-side companion: the open page's Amount, always
        // on screen so chasing a total needs no mouse travel out to the report
        // card.
        crumbMoney = new TextBlock
        {
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Arctic.Brush("Accent"), VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 4, 0),
        };
        tree = [];
        open = null;
        // Ordinal comparers make these keys case-sensitive and culture-independent, so "A10" and
        // "a10" are different entries.
        details = new(StringComparer.Ordinal);
        navOpen = new(StringComparer.Ordinal);
        navReady = false; // navOpen seeded from the saved location yet?
        navKey = null; // the source the open page belongs to
        // Restores the last sort the user picked; the sorter's handler below stores each new
        // choice through KeepSort.
        sort = KeptSort;
        query = string.Empty;
        // Keyed ordinally like the dictionaries above; it starts empty for every new Session.
        pieceCache = new Dictionary<string, IReadOnlyList<BoqNode>>(StringComparer.Ordinal);

        search = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(search, "ค้นหา รหัส / ชื่อ / Type");
        // The hint sits over the TextBox in the same Grid cell. IsHitTestVisible = false lets
        // clicks pass through to the box, and the TextChanged handler hides the hint once the
        // query is non-empty.
        searchHint = new TextBlock
        {
            Text = "ค้นหา รหัส / ชื่อ / Type", Foreground = Arctic.Brush("Muted"),
            IsHitTestVisible = false, Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        var searchBox = new Grid();
        searchBox.Children.Add(search);
        searchBox.Children.Add(searchHint);
        var refresh = GlassWindow.SecondaryButton(string.Empty, false);
        refresh.MinWidth = 0; refresh.Padding = new Thickness(10, 0, 10, 0); refresh.Margin = new Thickness(0, 0, 8, 0);
        // The refresh button shows only an icon, so the automation name set below is what screen
        // readers announce.
        refresh.Content = Icons.Shape("M20 11a8 8 0 0 0-14.6-4.5 M4 4v3.5h3.5 M4 13a8 8 0 0 0 14.6 4.5 M20 20v-3.5h-3.5", 16, Arctic.Brush("Text"), 1.6);
        refresh.ToolTip = "รีเฟรชข้อมูล — อ่านโมเดลใหม่ (หลังแก้โมเดล) แล้วคำนวณ BOQ ใหม่ · ราคาและรายการที่แก้ไว้ยังอยู่";
        AutomationProperties.SetName(refresh, "รีเฟรชข้อมูล");

        var formulasButton = Tool("สูตร", "M6 3h9l4 4v14H6z M14 3v5h5 M9 12h2 M13 12h3 M9 16h2 M13 16h3");

        var manualButton = Tool("กรอกเอง", "M12 5v14 M5 12h14");
        manualButton.ToolTip = "เพิ่มรายการเอง — บรรทัดที่ไม่ได้มาจากโมเดล — เลือกหัวข้อ WBS แล้วเลือก Product จากคลัง Cost หรือพิมพ์ชื่อเอง · ปริมาณกรอกเอง";
        manualButton.Click += (_, _) => NewManualLine();
        pdfButton = GlassWindow.PrimaryButton("ส่งจัดทำรายงาน");
        pdfButton.IsDefault = false;
        pdfButton.Margin = new Thickness(0);
        pdfButton.ToolTip = "เก็บใบ BOQ ตอนนี้เป็นฉบับถัดไป (Rev.01, Rev.02 …) ในไฟล์ .obtalix.db แล้วทำรายงาน PDF ของฉบับนั้น — แก้ใบภายหลังไม่กระทบฉบับที่ส่งแล้ว";
        var exportRow2 = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var actionsSplit = new StackPanel { Orientation = Orientation.Horizontal };
        // The long revision explanation is captured here before the next line replaces the
        // button's tooltip with a short summary. The captured text then becomes the tooltip of the
        // first report menu entry, so these two lines must stay in this order.
        string pdfReadyHint = pdfButton.ToolTip!.ToString()!;
        pdfButton.ToolTip = "ส่งจัดทำรายงาน · PDF ร่าง · Excel";
        var pdfMenu = new StackPanel { Orientation = Orientation.Horizontal };
        pdfMenu.Children.Add(new TextBlock { Text = "ส่งจัดทำรายงาน", VerticalAlignment = VerticalAlignment.Center });
        pdfMenu.Children.Add(Spaced(Icons.Shape("M6 9l6 6 6-6", 12, Brushes.White, 2)));
        pdfButton.Content = pdfMenu;
        var reportMenu = new ContextMenu
        {
            PlacementTarget = pdfButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
        };
        reportMenu.Items.Add(Item("ส่งจัดทำรายงาน (เก็บเป็น Rev. ถัดไป)", pdfReadyHint,
            () => ExportPdf(ReportOutput.Revision)));
        reportMenu.Items.Add(Item("PDF ร่าง (ไม่เก็บเป็นฉบับ)", "ฉบับร่าง — ทำ PDF จากใบตอนนี้ ไม่เก็บเป็นฉบับ",
            () => ExportPdf(ReportOutput.Draft)));
        reportMenu.Items.Add(Item("ส่งออก Excel", "ส่งออก BOQ ทั้งใบเป็น Excel",
            () => ExportExcel()));
        // Clicking the button never exports directly; it opens the menu under the button, and the
        // chosen entry picks Revision, Draft or Excel.
        pdfButton.Click += (_, _) => { reportMenu.PlacementTarget = pdfButton; reportMenu.IsOpen = true; };
        actionsSplit.Children.Add(refresh);
        actionsSplit.Children.Add(pdfButton);
        DockPanel.SetDock(actionsSplit, Dock.Right);
        exportRow2.Children.Add(actionsSplit);

        var toolRow = new StackPanel { Orientation = Orientation.Horizontal };
        toolRow.Children.Add(formulasButton);
        readyPercent = new TextBlock
        {
            Text = "…", FontSize = 22, FontWeight = FontWeights.SemiBold, Foreground = Arctic.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0),
        };
        readyNote = new TextBlock { Text = "กำลังตรวจ…", FontSize = 11.5, Foreground = Arctic.Brush("Muted") };
        var readyText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        readyText.Children.Add(new TextBlock { Text = "ความพร้อมโมเดล", FontSize = 13, FontWeight = FontWeights.SemiBold });
        readyText.Children.Add(readyNote);
        readyText.Children.Add(new TextBlock { Text = "เปิดสแกนโมเดล ›", FontSize = 11.5, Foreground = Arctic.Brush("Accent") });
        var readiness = GlassWindow.SecondaryButton(string.Empty, false);
        var readyRow = new StackPanel { Orientation = Orientation.Horizontal };
        readyRow.Children.Add(readyPercent);
        readyRow.Children.Add(readyText);
        readiness.Content = readyRow;
        readiness.Padding = new Thickness(14, 6, 16, 6);
        readiness.Margin = new Thickness(0, 0, 10, 10);
        readiness.VerticalAlignment = VerticalAlignment.Stretch;
        readiness.HorizontalContentAlignment = HorizontalAlignment.Left;
        readiness.ToolTip = "ความพร้อมของ Assembly Code ในโมเดล (ตัวเดียวกับหน้าสแกนโมเดล) — กดเพื่อเปิดหน้าสแกนโมเดล แก้รหัส แล้วกลับมาที่นี่ % จะอ่านใหม่เอง";
        AutomationProperties.SetName(readiness, "ความพร้อมโมเดล — เปิดสแกนโมเดล");
        // Hidden only when the host supplies neither OpenReadiness nor Readiness; either one is
        // enough to show it.
        readiness.Visibility = host.OpenReadiness is null && host.Readiness is null ? Visibility.Collapsed : Visibility.Visible;
        bool readyStale = false;
        // Starts as a no-op and is reassigned to RescanModel further down. The click lambda reads
        // the captured variable at click time, so it always calls the later value.
        Action Rescan = () => { };
        refresh.Click += delegate { RefreshReport(); };
        // The host's own scan page wins; RescanModel is the fallback when OpenReadiness is null.
        readiness.Click += (_, _) => (host.OpenReadiness ?? Rescan)();
        // Every time the window regains focus the percentage is reread, so edits made on the scan
        // page show up when the user switches back.
        glass.Window.Activated += (_, _) => RefreshReadiness();

        // Same deferred pattern as Rescan. Until the save delegate is assigned below, a selection
        // callback only updates byLevel and redraws without writing to the store.
        Action<bool> onLevels = _ => { };
        var levels = new KitSegmented(new[]
        {
            new KitSegmented.Option("together", "รวมชั้น"),
            new KitSegmented.Option("split", "แยกชั้น", null,
                "แถว Assembly Code แตกตาม Level ของชิ้นงาน — รายงาน PDF ออกตามที่เลือก"),
        }, byLevel ? "split" : "together", delegate (string value)
        {
            // Only "split" turns level breakdown on; any other value, including "together", turns
            // it off.
            byLevel = (value == "split");
            onLevels(byLevel);
            Redraw();
        });
        levels.Element.Margin = new Thickness(8, 0, 8, 0);
        onLevels = delegate (bool split) { store.SaveByLevel(split); };
        toolRow.Children.Add(levels.Element);
        exportRow2.Children.Add(toolRow);
        formulasButton.Click += (_, _) => OpenFormulas();
        Rescan = () => RescanModel();

        var expandAll = Tool("กางทั้งหมด", "M6 9l6 6 6-6");
        expandAll.ToolTip = "กางทุกชั้นจนถึงชิ้นงาน";
        expandAll.Click += ExpandToPositions;
        var collapseWbs = Tool("ยุบถึง WBS", "M9 6l6 6-6 6");
        collapseWbs.Click += Collapse;
        var collapseType = Tool("ยุบถึง Type", "M9 6l6 6-6 6");
        collapseType.ToolTip = "กางถึง Assembly Code และแสดง Type ทุกรหัส (ยังไม่แสดงชิ้น)";
        collapseType.Click += ExpandToTypes;

        // The sort callback is a no-op until it is pointed at KeepSort right after the sorter is
        // built.
        onSort = _ => { };
        sorter = new KitSegmented(
        [
            new("Code", "ตามรหัส", null, "เรียง Assembly Code ตามรหัส"),
            new("Name", "ตามชื่อ · ขนาด", null, "เรียงตามชื่อ — ตัวเลขในชื่อเทียบเป็นตัวเลข (350×350 มาก่อน 400×400) · รหัสไม่เปลี่ยน"),
        ], sort.ToString(), delegate (string value) { sort = Enum.Parse<BoqSort>(value); onSort(sort); Redraw(); });
        onSort = value => KeepSort(value);
        // Search applies across code, name, and Type.
        search.TextChanged += (_, _) =>
        {
            // Trimmed, so a query of only spaces counts as empty and brings the hint back. Every
            // keystroke triggers a full Redraw.
            query = search.Text.Trim();
            searchHint.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            Redraw();
        };
        manualButton.FontSize = 12; manualButton.MinHeight = 0; manualButton.Padding = new Thickness(10, 3, 12, 3); manualButton.Margin = new Thickness(0);
        manualButton.Background = Arctic.Brush("Soft"); manualButton.BorderBrush = Arctic.Brush("SoftStrong"); manualButton.Foreground = Arctic.Brush("Accent");
        // Recolors the plus icon only when Tool built a StackPanel whose first child is a Path;
        // any other content leaves the icon unchanged.
        if (manualButton.Content is StackPanel manualRow && manualRow.Children[0] is Path manualPath) manualPath.Stroke = Arctic.Brush("Accent");
        searchBox.Margin = new Thickness(16, 0, 0, 0);
        foreach (var toolbarButton in new[] { expandAll, collapseWbs, collapseType }) { toolbarButton.FontSize = 12; toolbarButton.MinHeight = 0; toolbarButton.Padding = new Thickness(9, 3, 10, 3); }
        expandAll.Margin = collapseWbs.Margin = collapseType.Margin = new Thickness(0, 0, 6, 0);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal };
        var actions = new DockPanel { Margin = new Thickness(2, 0, 0, 8) };
        DockPanel.SetDock(manualButton, Dock.Right);
        actions.Children.Add(manualButton);
        toolbar.Children.Add(expandAll);
        toolbar.Children.Add(collapseWbs);
        toolbar.Children.Add(collapseType);
        toolbar.Children.Add(new TextBlock
        {
            Text = "เรียงรหัส", Foreground = Arctic.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0),
        });
        toolbar.Children.Add(sorter.Element);
        var columnsButton = GlassWindow.SecondaryButton("คอลัมน์ ▾", false);
        columnsButton.FontSize = 12; columnsButton.MinHeight = 0; columnsButton.MinWidth = 0;
        columnsButton.Padding = new Thickness(9, 3, 10, 3); columnsButton.Margin = new Thickness(0, 0, 8, 0);
        columnsButton.ToolTip = "เลือกคอลัมน์ที่จะแสดง";
        columnsMenu = new ContextMenu { PlacementTarget = columnsButton, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom, StaysOpen = true };
        // The middle tuple element is ignored here; only the column key and its menu header are
        // used.
        foreach (var (column, _, header) in ScreenColumns)
        {
            // StaysOpenOnClick together with StaysOpen on the menu lets several columns be toggled
            // in one visit.
            var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = cols.IsShown(column), StaysOpenOnClick = true };
            item.Click += (_, _) =>
            {
                // Each handler captures its own loop column. After toggling, the checkmark is read
                // back from cols, so it shows the state cols actually kept rather than the state
                // the click asked for.
                cols.Show(column, !cols.IsShown(column));
                item.IsChecked = cols.IsShown(column);
                Redraw();
            };
            columnsMenu.Items.Add(item);
        }
        columnsButton.Click += (_, _) => columnsMenu.IsOpen = true;
        DockPanel.SetDock(columnsButton, Dock.Right);
        actions.Children.Add(columnsButton);

        var leftPane = new DockPanel();
        var exportStack = new StackPanel();
        exportStack.Children.Add(exportRow2);
        var topBar = new DockPanel();
        DockPanel.SetDock(readiness, Dock.Left);
        // In a DockPanel the last child fills the remaining space, so exportStack takes whatever
        // width the left-docked readiness button leaves.
        topBar.Children.Add(readiness);
        topBar.Children.Add(exportStack);
        DockPanel.SetDock(topBar, Dock.Top);
        leftPane.Children.Add(topBar);
        var navBorder = new Border
        {
            Margin = new Thickness(0), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(6, 8, 6, 8),
            Child = new ScrollViewer
            {
                Content = nav,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            },
        };
        var crumbBar = new DockPanel { Margin = new Thickness(2, 0, 0, 8) };
        DockPanel.SetDock(crumbMoney, Dock.Right);
        crumbBar.Children.Add(crumbMoney);
        DockPanel.SetDock(crumb, Dock.Left);
        // Capping the breadcrumb at 560 px keeps room for the search box, which is added last and
        // therefore fills the gap between crumb and Amount.
        crumb.MaxWidth = 560;
        crumbBar.Children.Add(crumb);
        crumbBar.Children.Add(searchBox);
        var sheet = new DockPanel();
        DockPanel.SetDock(crumbBar, Dock.Top);
        sheet.Children.Add(crumbBar);
        actions.Children.Add(toolbar);
        DockPanel.SetDock(actions, Dock.Top);
        sheet.Children.Add(actions);
        // The sheet receives the header host, the virtual rows' view and a Redraw callback, so
        // column changes made inside the sheet can trigger a redraw here.
        sheet.Children.Add(cols.Sheet(headerHost, rows.View, () => Redraw()));

        var panes = new Grid();
        // A width saved by an earlier splitter drag is restored; otherwise the nav column sizes to
        // its content, but never below 140 px.
        navColumn = new ColumnDefinition
        {
            Width = KeptNavWidth is double navWidth ? new GridLength(navWidth) : GridLength.Auto,
            MinWidth = 140,
        };
        panes.ColumnDefinitions.Add(navColumn);
        panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        panes.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 600 });
        panes.Children.Add(navBorder);
        var splitter = new GridSplitter
        {
            Width = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            Cursor = Cursors.SizeWE,
            ToolTip = "ลากเพื่อย่อ-ขยายแผง WBS",
        };
        // The width is saved once, when the drag ends, rather than on every move.
        splitter.DragCompleted += KeepNavWidth;
        Grid.SetColumn(splitter, 1);
        panes.Children.Add(splitter);
        var sheetBorder = new Border
        {
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(6),
            Child = sheet,
        };
        Grid.SetColumn(sheetBorder, 2);
        panes.Children.Add(sheetBorder);
        leftPane.Children.Add(panes);

        var sideStack = new StackPanel();
        sideStack.Children.Add(money);
        sideStack.Children.Add(reportBox);
        sideStack.Children.Add(revisionsBox);
        var sidePanel = new Border
        {
            Width = 300, Margin = new Thickness(14, 0, 0, 0), Background = Arctic.Brush("Field"),
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10), Padding = new Thickness(14),
            Child = new ScrollViewer { Content = sideStack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };
        var body = new DockPanel();
        // The side panel is docked right and added before leftPane, so leftPane, as the last
        // child, fills everything left of the 300 px panel.
        DockPanel.SetDock(sidePanel, Dock.Right);
        body.Children.Add(sidePanel);
        body.Children.Add(leftPane);
        glass.Body = body;
        status.VerticalAlignment = VerticalAlignment.Center;
        // The footer holds only the status note, with an empty button list.
        glass.SetFooter(status, []);
        // The first render runs after every field and control above has been set. Redraw comes
        // last, after the scan result, readiness and report panels have been filled.
        ApplyResult();
        ShowReadiness();
        ShowReport();
        Redraw();
        return glass.Window;
    }
    }
}
