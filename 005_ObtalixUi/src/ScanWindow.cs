/*
 * Builds the window that previews a model scan. It has a left panel of discipline and category
 * checkboxes with counts, level and phase pickers and display toggles, and a sheet of Category →
 * Type → element rows with totals, Assembly Code and change tags. A readiness band sits above them
 * when the check can run. Build wires every control to local closures that share mutable state
 * (result, diff, categories, expanded, codeNames, ready), and Apply redraws the whole sheet from
 * that state after any filter, expand or column change. A rescan swaps result and diff through a
 * host callback marshalled onto the dispatcher, then Rebuild runs BuildLeft, ShowScanInfo and
 * Apply in that order. Each row's select button hands its element UniqueIds to host.SelectInModel.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Ui.Theme;
using static Obtalix.Ui.Theme.AiKit;

namespace Obtalix.Ui;

/// <summary>
/// Preview of the scanned model: categories by discipline with counts,
/// <c>Category → Type → element</c> rows with their totals.
/// Every row selects the Revit elements it summarises.
/// </summary>
public static class ScanWindow
{
    /// <summary>Element rows shown under an open Type; the rest are only counted.</summary>
    private const int ElementRowsPerType = 200;

    /// <summary>
    /// Builds the window and shows it non-modally, returning it so the caller can keep or close it;
    /// Build alone returns it unshown.
    /// </summary>
    public static Window Show(
        ScanHost host, ScanResult first, nint owner, ModelSnapshot? readiness = null)
    {
        var window = Build(host, first, owner, readiness);
        window.Show();
        return window;
    }

    /// <summary>
    /// One starting width per sheet column, nine in all, in the same order as the header labels in
    /// SetColumnHeader: name, count, length, area, volume, level, Assembly Code, change tags and
    /// the select button.
    /// </summary>
    private static readonly double[] Widths = [-1, 56, 84, 84, 84, 110, 300, 110, 36];

    internal static Window Build(
        ScanHost host, ScanResult first, nint owner, ModelSnapshot? readiness = null)
    {
        var glass = new GlassWindow(
            "สแกนโมเดล", $"{host.ModelName} · อ่านชิ้นงานเพื่อประมาณราคา · ตรวจความพร้อมของ Assembly Code",
            "M3 8V3h5 M16 3h5v5 M21 16v5h-5 M8 21H3v-5 M8 8l4-2 4 2v8l-4 2-4-2z M3 12h18",
            1680, 860, owner, false);

        glass.Window.MinWidth = 1200;
        glass.Window.MinHeight = 520;

        // result and diff are captured by every closure below and reassigned by ApplyScan, so
        // handlers always read the latest scan rather than the first one.
        var result = first;
        // Compares the previous stored scan (Before) with this one; the pills, row change tags,
        // the only-changed toggle and the export all read it.
        var diff = ScanDiff.Compare(first.Before, first.Scan);

        // Keys of the checked categories; it starts with every known category, and Filter passes
        // null instead of the set while all of them are checked.
        var categories = ScanCategories.All.Select(c => c.Key).ToHashSet();
        // Open row keys: "cat:" plus the category key, or "type:" plus category key, a bar and the
        // type key. Every category starts open and every type starts closed.
        var expanded = new HashSet<string>(
            ScanCategories.All.Select(c => $"cat:{c.Key}"), StringComparer.Ordinal);
        // Starts empty so AssemblyInChild can run before the first read; Apply reloads it from the
        // library on every redraw.
        IReadOnlyDictionary<string, string> codeNames = new Dictionary<string, string>();

        var status = GlassWindow.Note(string.Empty);
        var rows = new StackPanel();
        var band = new Border
        {
            Margin = new Thickness(0, 0, 0, 12), Padding = new Thickness(16, 12, 16, 12),
            CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1)
        };

        // One column set supplies the header, every row grid and the sheet, so header cells and
        // row cells share the same widths.
        var cols = new ResizableColumns("scan.cm1", Widths, onDark: false);
        var headerHost = new Border
        {
            Background = Arctic.Brush("Header"), Padding = new Thickness(0, 6, 0, 6),
            CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 0, 0, 2)
        };

        // Stays null when the host lacks a readiness source, a library opener or a snapshot, or
        // when opening the local library fails; then the band is hidden, every type is shown and
        // no AI badge appears.
        ScanReadiness? ready = null;

        if (host.Readiness != null && host.OpenLibrary != null && readiness != null)
        {
            try
            {
                var clients = host.Clients;
                // The last argument is a matcher over the library, built only when the host has
                // client codes; otherwise null is passed.
                ready = new ScanReadiness(host.Readiness, host.OpenLibrary, readiness,
                    clients == null ? null : library => ClientCodeWindow.Matched(clients, library));
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or
                Microsoft.Data.Sqlite.SqliteException)
            {
                status.Text = $"เปิดคลังในเครื่องไม่ได้ — ตรวจความพร้อมไม่ได้ ({error.Message})";
            }
        }

        var aiBadge = new AiBadge();

        var filterRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8) };

        var left = new StackPanel();
        var levelBox = new ComboBox { Margin = new Thickness(0, 0, 0, 4) };
        var phaseBox = new ComboBox { Margin = new Thickness(0, 0, 0, 4) };
        // Demolished and linked elements are shown by default; only-changed starts off.
        var demolished = new CheckBox { IsChecked = true };
        var links = new CheckBox { IsChecked = true };
        var onlyChanged = new CheckBox { IsChecked = false };
        // Both maps are refilled by BuildLeft and read by Apply to resync the checkbox states
        // after any change to categories.
        var categoryBoxes = new Dictionary<ScanCategory, CheckBox>();
        var groupBoxes = new Dictionary<CheckBox, IReadOnlyList<ScanCategory>>();

        // The tool button's content is an icon plus a text block; ShowBalance later rewrites that
        // text with the count of uncoded types.
        var clientCodes = Tool(
            "จับคู่รหัส", "M4 5h6 M4 12h6 M4 19h6 M10 5v14 M14 12h6 M14 5h6 M14 19h6");
        clientCodes.ToolTip = "ตารางจับคู่ — รหัสลูกค้า (และ Type ที่ไม่มีรหัส) คู่กับรหัส LORRIVAN "
            + "· ไม่แก้โมเดล · AI และ add-in เดาให้ในหน้านั้น";
        clientCodes.Margin = new Thickness(0, 0, 8, 0);
        // Hidden without a library opener, which the click handler relies on when it calls
        // OpenLibrary with the null-forgiving operator.
        clientCodes.Visibility = host.OpenLibrary == null ? Visibility.Collapsed : Visibility.Visible;

        var search = new TextBox { Width = 220, VerticalContentAlignment = VerticalAlignment.Center };
        AutomationProperties.SetName(search, "ค้นหา Type / Family / Mark");
        var searchHint = new TextBlock
        {
            Text = "ค้นหา Type / Family / Mark",
            Foreground = Arctic.Brush("Muted"), IsHitTestVisible = false,
            Margin = new Thickness(10, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        var searchBox = new Grid { Margin = new Thickness(0, 0, 10, 0) };
        searchBox.Children.Add(search);
        searchBox.Children.Add(searchHint);

        var when = new TextBlock
        {
            Foreground = Arctic.Brush("Muted"), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // Changes since the previous scan, as pills.
        var pills = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

        var rescan = Tool("สแกนใหม่", "M4 12a8 8 0 1 0 2.3-5.7 M4 4v4h4");
        // Each keystroke toggles the placeholder overlay and redraws the whole sheet with the new
        // search text.
        search.TextChanged += (_, _) => { searchHint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; Apply(); };
        var mapping = Tool("Mapping Primary",
            "M12 8.5a3.5 3.5 0 1 0 0 7a3.5 3.5 0 1 0 0-7z M10.5 2h3l.5 2.6 2.2.9 2.2-1.5 2.1 2.1-1.5 2.2.9 2.2 2.6.5v3l-2.6.5-.9 2.2 1.5 2.2-2.1 2.1-2.2-1.5-2.2.9-.5 2.6h-3l-.5-2.6-2.2-.9-2.2 1.5-2.1-2.1 1.5-2.2-.9-2.2L2 13.5v-3l2.6-.5.9-2.2L4 5.6l2.1-2.1 2.2 1.5 2.2-.9z");
        mapping.ToolTip = "ตั้งค่า Mapping Primary — หมวดไหนใช้ค่าไหนของ Revit (จำนวน · ความยาว · พื้นที่ · ปริมาตร …)";
        mapping.Margin = new Thickness(0, 0, 8, 0);
        // Hidden without a library opener for the same reason as the client-code button.
        mapping.Visibility = host.OpenLibrary == null ? Visibility.Collapsed : Visibility.Visible;

        var controls = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // Right-docked children stack from the right edge in insertion order, so the buttons read
        // client codes, mapping, rescan from left to right; scanControls, added last, fills the
        // rest and clips instead of overflowing.
        DockPanel.SetDock(rescan, Dock.Right);
        controls.Children.Add(rescan);
        DockPanel.SetDock(mapping, Dock.Right);
        controls.Children.Add(mapping);
        DockPanel.SetDock(clientCodes, Dock.Right);
        controls.Children.Add(clientCodes);
        var scanControls = new StackPanel { Orientation = Orientation.Horizontal, ClipToBounds = true };
        scanControls.Children.Add(searchBox);
        scanControls.Children.Add(when);
        scanControls.Children.Add(pills);
        controls.Children.Add(scanControls);

        levelBox.SelectionChanged += (_, _) => Apply();
        phaseBox.SelectionChanged += (_, _) => Apply();
        demolished.Click += (_, _) => Apply();
        links.Click += (_, _) => Apply();
        onlyChanged.Click += (_, _) => Apply();
        // The button stays disabled until ApplyScan runs, so only one rescan is in flight from
        // this window; the host's callback is marshalled onto the UI thread with
        // Dispatcher.Invoke.
        rescan.Click += (_, _) =>
        {
            rescan.IsEnabled = false;
            status.Foreground = Arctic.Brush("Muted");
            status.Text = "กำลังสแกนโมเดล…";
            host.Rescan(fresh => glass.Window.Dispatcher.Invoke(() => ApplyScan(fresh)));
        };
        clientCodes.Click += (_, _) =>
        {
            // Without client-code storage the message asks the user to save the model file and
            // rescan, and nothing opens.
            if (host.Clients == null)
            {
                Parts.Problem(status, "บันทึกไฟล์ .rvt ก่อน แล้วสแกนใหม่ — "
                    + "รหัสที่จับคู่เก็บไว้ข้างไฟล์โมเดล");
                return;
            }

            try
            {
                // The library is disposed when the handler ends, including after the matching
                // window closes.
                using var library = host.OpenLibrary!();
                // A true return means matches changed: readiness is rematched first so the band,
                // the Assembly Code cells and the type filter all see the new matches when Rebuild
                // runs.
                if (ClientCodeWindow.Show(glass.Window, result.Scan, library, host.Clients, ready))
                {
                    ready?.Rematch();
                    Rebuild();
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or Microsoft.Data.Sqlite.SqliteException)
            {
                Parts.Problem(status, "เปิดคลังในเครื่องไม่ได้ — " + error.Message);
            }
        };
        mapping.Click += (_, _) =>
        {
            try
            {
                using var library = host.OpenLibrary!();
                // On save only the status changes; the sheet is not redrawn.
                if (QuantityPrimaryWindow.Edit(glass.Window, library, result.Scan))
                {
                    status.Foreground = Arctic.Brush("Muted");
                    status.Text = "บันทึก Mapping Primary แล้ว — ใช้กับปริมาณและ BOQ ครั้งถัดไป";
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or Microsoft.Data.Sqlite.SqliteException)
            {
                Parts.Problem(status, "เปิดคลังในเครื่องไม่ได้ — " + error.Message);
            }
        };

        var export = GlassWindow.SecondaryButton("ส่งออก Excel");
        export.Click += (_, _) =>
        {
            // The suggested file name joins the model name and today's date.
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "Excel (*.xlsx)|*.xlsx",
                FileName = $"{host.ModelName} สแกนโมเดล {DateTime.Now:yyyy-MM-dd}.xlsx",
                Title = "ส่งออกผลสแกนเป็น Excel"
            };
            // ShowDialog returns a nullable bool, so cancel and close both abort here.
            if (dialog.ShowDialog(glass.Window) is not true) return;

            try
            {
                // The export takes the full scan and the diff, not the filtered rows, so filters
                // and expanded state do not change what is written.
                XlsxWriter.Write(dialog.FileName, "สแกนโมเดล",
                    ScanSheet.Rows(result.Scan, diff), ScanSheet.Widths);
                status.Foreground = Arctic.Brush("Muted");
                status.Text = $"บันทึก {Path.GetFileName(dialog.FileName)} แล้ว ({result.Scan.Elements.Count:N0} ชิ้น)";
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                Parts.Problem(status, "บันทึกไฟล์ไม่ได้ — ไฟล์อาจเปิดอยู่ (" + error.Message + ")");
            }
        };

        // The left panel has a fixed width and scrolls on its own, apart from the sheet.
        var leftHost = new Border { Width = 300, BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(0, 0, 1, 0), Padding = new Thickness(0, 0, 14, 0), Margin = new Thickness(0, 0, 14, 0),
            Child = new ScrollViewer { Content = left, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }
        };

        var body = new DockPanel();
        DockPanel.SetDock(controls, Dock.Top);
        body.Children.Add(controls);
        DockPanel.SetDock(filterRow, Dock.Top);
        body.Children.Add(filterRow);
        // The sheet wraps the rows in a vertical-only scroller, and cols is handed Apply to redraw
        // the rows when it calls back.
        body.Children.Add(cols.Sheet(headerHost, new ScrollViewer
        {
            Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        }, () => Apply()));
        // The readiness band spans the top, the filter panel docks left, and the controls, filter
        // row and sheet fill the rest.
        var split = new DockPanel();
        DockPanel.SetDock(band, Dock.Top);
        split.Children.Add(band);
        DockPanel.SetDock(leftHost, Dock.Left);
        split.Children.Add(leftHost);
        split.Children.Add(body);
        glass.Body = split;

        var accept = GlassWindow.PrimaryButton("ส่งเข้า BOQ");
        accept.ToolTip = "เปิดหน้า BOQ จากผลสแกนนี้ (Assembly Code ในไฟล์งาน"
            + "และรหัสลูกค้าที่จับคู่ไว้) — ถ้าหน้า BOQ เปิดอยู่แล้ว กดดึงรายการใหม่ที่นั่น";
        AutomationProperties.SetName(accept, "ส่งเข้า BOQ แล้วเปิดหน้า BOQ");
        accept.Click += (_, _) =>
        {
            // Opening the BOQ needs both a host callback and a kept scan result; otherwise only a
            // problem message is shown.
            if (host.OpenBoq == null || !result.Kept)
            {
                Parts.Problem(status,
                    "บันทึกไฟล์ .rvt ลงเครื่องก่อน แล้วสแกนใหม่ — ใบ BOQ เก็บไว้ข้างไฟล์โมเดล");
                return;
            }

            status.Foreground = Arctic.Brush("Muted");
            status.Text = "กำลังเปิดหน้า BOQ…";
            host.OpenBoq();
        };

        var footer = new StackPanel();
        footer.Children.Add(status);
        glass.SetFooter(footer, export, accept);

        // The AI badge is placed only when readiness has an AI service.
        if (ready?.Ai != null) glass.SetHeaderTool(aiBadge);

        // The first Rebuild fills the filter panel, scan info and rows before the window is
        // returned.
        Rebuild();

        // The balance is loaded once, after the window has loaded, and ShowBalance then pushes it
        // into the badge.
        if (ready?.Ai != null)
            glass.Window.Loaded += async (_, _) =>
            {
                await ready.LoadBalanceAsync();
                ShowBalance();
            };

        return glass.Window;

        // BuildLeft must run before Apply: it refreshes the band, recreates the category
        // checkboxes and refills the level and phase pickers that Filter reads.
        void Rebuild()
        {
            BuildLeft();
            ShowScanInfo();
            Apply();
        }

        // Runs on the UI thread. The rescan button is re-enabled on every outcome, and a null
        // result means the model was closed, so the old result stays.
        void ApplyScan(ScanResult? fresh)
        {
            rescan.IsEnabled = true;
            if (fresh == null)
            {
                Parts.Problem(status, "สแกนไม่ได้ — โมเดลนี้ปิดไปแล้ว");
                return;
            }
            result = fresh;
            diff = ScanDiff.Compare(fresh.Before, fresh.Scan);

            // With readiness the model is read again first, and Rebuild runs only from that
            // callback so the band and rows use the fresh report.
            if (ready == null) { Rebuild(); return; }
            ready.ReadModel(_ => glass.Window.Dispatcher.Invoke(Rebuild));
        }

        // Recreates the whole filter panel from the current scan while keeping the checked
        // categories from the shared set.
        void BuildLeft()
        {
            left.Children.Clear();
            var scan = result.Scan;

            RefreshReadiness();
            left.Children.Add(Heading("หมวด", top: 0));
            categoryBoxes.Clear();
            groupBoxes.Clear();
            // Groups follow the order of ScanCategories.All by discipline; a discipline with no
            // scanned elements gets no checkbox, and categories with a zero count are not listed.
            foreach (var group in ScanCategories.All.GroupBy(c => c.Discipline))
            {
                var counts = group.Select(c => (Info: c, Count: scan.Elements.Count(e => e.Category == c.Key)))
                    .Where(x => x.Count > 0).ToList();
                if (counts.Count == 0) continue;

                var keys = counts.Select(x => x.Info.Key).ToList();
                var label = ScanCategories.DisciplineLabel(group.Key);
                var box = new CheckBox { Content = label };
                box.FontWeight = FontWeights.Medium;
                AutomationProperties.SetName(box, "ทั้งหมวด" + label);
                // The first group sits directly under the heading, which is the only child so far,
                // so it gets a top margin of 2; later groups get 8.
                left.Children.Add(CountRow(box, counts.Sum(x => x.Count), left.Children.Count > 1 ? 8 : 2));
                // The group box's checked state is not set here; Apply gives it the three-state
                // value.
                groupBoxes[box] = keys;
                box.Click += (_, _) =>
                {
                    // Any unchecked child means CHECK all; all checked means UNCHECK all.
                    var check = keys.Any(k => !categories.Contains(k));
                    // Example: keys A and B with only A checked gives check true, so both are
                    // added; with both checked, both are removed.
                    foreach (var key in keys)
                        if (check) categories.Add(key);
                        else categories.Remove(key);
                    Apply();
                };

                foreach (var (info, count) in counts)
                {
                    // The initial state comes from the shared set, so checks survive a rebuild
                    // after a rescan.
                    var categoryBox = new CheckBox
                    {
                        IsChecked = categories.Contains(info.Key),
                        Content = new TextBlock { Text = info.Label, TextWrapping = TextWrapping.Wrap }
                    };
                    AutomationProperties.SetName(categoryBox, $"{info.Label} {count:N0} ชิ้น");
                    var row = CountRow(categoryBox, count, 2);
                    row.Margin = new Thickness(18, 2, 0, 2);
                    left.Children.Add(row);
                    categoryBoxes[info.Key] = categoryBox;
                    var key = info.Key;
                    categoryBox.Click += (_, _) =>
                    {
                        if (categoryBox.IsChecked == true) categories.Add(key);
                        else categories.Remove(key);
                        Apply();
                    };
                }
            }

            // Shown when no category has any elements.
            if (categoryBoxes.Count == 0)
                left.Children.Add(new TextBlock
                {
                    Text = "ไม่พบชิ้นงาน", Foreground = Arctic.Brush("Muted"),
                    Margin = new Thickness(0, 2, 0, 2)
                });

            left.Children.Add(Heading("Level"));
            // Fill keeps the earlier level choice when that level still exists in the new scan.
            Fill(levelBox, "ทุก Level", ScanTree.Levels(scan));
            left.Children.Add(levelBox);
            left.Children.Add(Heading("Phase"));
            Fill(phaseBox, "ทุก Phase", ScanTree.Phases(scan));
            left.Children.Add(phaseBox);

            // Counts of demolished and linked elements for the toggle rows.
            var hidden = ScanTree.Hidden(scan);
            left.Children.Add(Heading("แสดง"));
            left.Children.Add(Toggle(demolished, "ชิ้นรื้อถอน", hidden.Demolished));
            left.Children.Add(Toggle(links, "ชิ้นในลิงก์", hidden.Linked));
            // Only added and changed elements can appear as rows, so removed ones do not count
            // here.
            var shifted = diff.Counts.Added + diff.Counts.Changed;
            left.Children.Add(Toggle(onlyChanged, "เฉพาะที่เปลี่ยน", shifted));
            // With nothing changed the toggle is disabled and forced off, so a check left from an
            // earlier scan cannot empty the sheet.
            onlyChanged.IsEnabled = shifted > 0;
            if (shifted == 0) onlyChanged.IsChecked = false;
        }

        // Picker index 0 is the all entry and maps to null; an unset checkbox reads as false.
        ScanFilter Filter() => new(
            categories.Count == ScanCategories.All.Count ? null : categories,
            levelBox.SelectedIndex > 0 ? levelBox.SelectedItem as string : null,
            phaseBox.SelectedIndex > 0 ? phaseBox.SelectedItem as string : null,
            search.Text,
            demolished.IsChecked.GetValueOrDefault(),
            links.IsChecked.GetValueOrDefault(),
            onlyChanged.IsChecked.GetValueOrDefault());

        // Fills the last-scan line and the change pills beside the search box.
        void ShowScanInfo()
        {
            var scan = result.Scan;
            // An unkept result shows that the file is unsaved instead of the scan time and number.
            when.Text = !result.Kept
                ? "ไฟล์ยังไม่ได้บันทึก — ไม่เก็บผลสแกน"
                : $"สแกนล่าสุด {scan.At.ToLocalTime().ToString("d MMM yyyy HH:mm", ScanDates.Thai)} · ครั้งที่ {scan.Number:N0}";
            when.ToolTip = result.Kept
                ? "เก็บไว้ในไฟล์ .obtalix.db ข้างไฟล์โมเดล"
                : "บันทึกไฟล์ .rvt ก่อน แล้วสแกนใหม่ เพื่อเก็บผลไว้เทียบครั้งถัดไป";

            pills.Children.Clear();
            // With no previous scan there is no diff to show; a kept result gets a first-scan pill
            // and an unkept one gets none.
            if (result.Before == null)
            {
                if (result.Kept) pills.Children.Add(Pill("สแกนครั้งแรก", "Muted", "Header"));
                return;
            }

            var counts = diff.Counts;
            // No changes gives a single success pill; otherwise there is one pill for each nonzero
            // count.
            if (counts.Added + counts.Removed + counts.Changed == 0)
                pills.Children.Add(Pill("ไม่เปลี่ยนจากครั้งก่อน", "Success", "SuccessSoft"));
            if (counts.Added > 0) pills.Children.Add(Pill($"เพิ่ม {counts.Added:N0}", "Success", "SuccessSoft"));
            if (counts.Removed > 0) pills.Children.Add(Pill($"ลบ {counts.Removed:N0}", "Danger", "DangerSoft"));
            if (counts.Changed > 0) pills.Children.Add(Pill($"เปลี่ยน {counts.Changed:N0}", "Warning", "WarningSoft"));
        }

        // Maps each catalog code to its Thai name. Duplicate codes keep the first name, so
        // ToDictionary never throws on a repeated key. Without a library the map is empty and
        // every code reads as missing from LORRIVAN.
        IReadOnlyDictionary<string, string> ReadCodes()
        {
            if (host.OpenLibrary == null) return new Dictionary<string, string>();

            // A read failure also yields an empty map, so the redraw goes on with every code
            // unresolved.
            try
            {
                using var library = host.OpenLibrary();
                return library.AllUniFormats()
                    .GroupBy(c => c.Code, StringComparer.Ordinal)
                    .ToDictionary(g => g.Key, g => g.First().NameTh, StringComparer.Ordinal);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException
                or Microsoft.Data.Sqlite.SqliteException)
            {
                return new Dictionary<string, string>();
            }
        }

        void RefreshReadiness()
        {
            // Without readiness the band is collapsed and left as it was.
            band.Visibility = ready == null ? Visibility.Collapsed : Visibility.Visible;
            if (ready == null) return;

            var report = ready.Report;
            var breakdown = ReadinessView.Breakdown(report);
            // Colour thresholds: a score of 0.9 or more is Success, 0.5 up to 0.9 is Accent, below
            // 0.5 is Warning; for example 0.72 gives Accent.
            var tone = report.Score >= 0.9 ? "Success" : report.Score >= 0.5 ? "Accent" : "Warning";
            band.BorderBrush = Arctic.Brush("Hairline");
            band.Background = Arctic.Brush("Field");
            band.ToolTip = "ถ่วงตามปริมาณในหมวด และจำนวนชิ้นข้ามหมวด — พร้อม = มีรหัส OBTALIX และผูก WBS แล้ว";

            var headline = new WrapPanel();
            headline.Children.Add(new TextBlock
            {
                Text = ReadinessParts.Percent(report.Score), FontSize = 38, FontWeight = FontWeights.SemiBold,
                Foreground = Arctic.Brush(tone), VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 12, 0)
            });
            headline.Children.Add(new TextBlock
            {
                Text = "พร้อมประมาณราคา", FontSize = 16, FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 0, 12, 6)
            });
            headline.Children.Add(new TextBlock
            {
                Text = $"พร้อม {breakdown.Ready:N0} จาก {breakdown.Total:N0} Type · {ReadinessView.Headline(report)}",
                FontSize = 13, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(0, 0, 0, 7)
            });

            var bar = new Grid { Height = 14, Margin = new Thickness(0, 8, 0, 8) };
            // Each nonzero count becomes a star column sized by its count; for example Ready 6,
            // NoWbs 2, Wrong 0 and NoCode 2 give three columns at 60%, 20% and 20%.
            foreach (var (count, brush) in new[]
                {
                    (Count: breakdown.Ready, Brush: "Success"), (Count: breakdown.NoWbs, Brush: "Accent"),
                    (Count: breakdown.Wrong, Brush: "Danger"), (Count: breakdown.NoCode, Brush: "Hairline")
                }.Where(p => p.Count > 0))
            {
                bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(count, GridUnitType.Star) });
                var fill = new Border { Background = Arctic.Brush(brush) };
                Grid.SetColumn(fill, bar.ColumnDefinitions.Count - 1);
                bar.Children.Add(fill);
            }
            // The host clips the bar so its ends follow the rounded corners.
            var barHost = new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = bar };

            var legend = new WrapPanel();
            // The legend always lists all four states, zeros included, unlike the bar.
            Legend("Success", $"พร้อม {breakdown.Ready:N0}");
            Legend("Accent", $"รหัสถูก ยังไม่ผูก WBS {breakdown.NoWbs:N0}");
            Legend("Danger", $"รหัสผิดชุด/ขัดหมวด {breakdown.Wrong:N0}");
            Legend("Hairline", $"ยังไม่มีรหัส {breakdown.NoCode:N0}");
            // The data warning, when present, is added after the four legend items.
            var warning = ReadinessView.DataWarning(report);
            if (warning != null)
                legend.Children.Add(new TextBlock
                {
                    Text = warning, FontSize = 12, Foreground = Arctic.Brush("Warning"),
                    VerticalAlignment = VerticalAlignment.Center
                });

            var stack = new StackPanel();
            stack.Children.Add(headline);
            stack.Children.Add(barHost);
            stack.Children.Add(legend);
            band.Child = stack;

            // Adds one swatch and label to the legend built above.
            void Legend(string brush, string text)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 22, 0) };
                item.Children.Add(new Border
                {
                    Width = 10, Height = 10, CornerRadius = new CornerRadius(2), Background = Arctic.Brush(brush),
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0)
                });
                item.Children.Add(new TextBlock { Text = text, FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center });
                legend.Children.Add(item);
            }
        }

        void RefreshFilters()
        {
            filterRow.Visibility = Visibility.Collapsed;
        }

        // Runs on every Apply and again once the balance has loaded.
        void ShowBalance()
        {
            if (ready?.Ai != null)
                aiBadge.ShowBalance(ready.Balance, ready.BalanceFailure, 0, "boq.classify");

            // Counts uncoded types across every category in the report; without readiness it is 0.
            int missing = ready?.Report.Categories.Sum(c =>
                c.Types.Count(t => !t.Coded)) ?? 0;
            // Relies on Tool's two-child content, icon then text; any other shape leaves the label
            // unchanged. A count of 0 restores the plain label.
            if (clientCodes.Content is StackPanel content && content.Children is { Count: 2 } children
                && children[1] is TextBlock label)
                label.Text = missing > 0 ? $"จับคู่รหัส ({missing:N0})" : "จับคู่รหัส";
        }

        // The Assembly Code cell. A null code yields an empty cell, which is how element rows pass
        // it. When the readiness check has a matched code, it shows "file code → LORRIVAN code".
        // Otherwise it shows the file code with its catalog reading, which turns into a warning
        // when the Type is not coded.
        FrameworkElement AssemblyInChild(string? code, TypeCheck? check = null)
        {
            // Element rows pass a null code and get an empty cell.
            if (code is null)
                return new TextBlock();

            var trimmed = code.Trim();
            var shown = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // A matched code from the readiness check takes precedence over the file's own code.
            var expected = check?.Matched;
            if (expected != null)
            {
                var chain = new StackPanel { Orientation = Orientation.Horizontal };
                chain.Children.Add(new TextBlock
                {
                    Text = trimmed.Length > 0 ? trimmed : "ไม่มีรหัส", FontFamily = new FontFamily("Consolas"),
                    Foreground = Arctic.Brush("Muted")
                });
                chain.Children.Add(new TextBlock { Text = "  →  ", Foreground = Arctic.Brush("Muted") });
                chain.Children.Add(new TextBlock
                {
                    Text = expected, FontFamily = new FontFamily("Consolas"), Foreground = Arctic.Brush("Accent")
                });
                shown.Children.Add(chain);
                shown.Children.Add(new TextBlock
                {
                    Text = codeNames.GetValueOrDefault(expected) ?? "ไม่มีในคลัง LORRIVAN",
                    FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextTrimming = TextTrimming.CharacterEllipsis
                });
                return shown;
            }
            // An empty code without a match becomes a warning pill when the Type is uncoded, and
            // otherwise a dash, as on type rows without readiness.
            if (trimmed.Length == 0)
                return check is { Coded: false } ? Pill("ไม่มีรหัส · ต้องจับคู่", "Warning", "WarningSoft")
                    : new TextBlock { Text = "—", Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center };

            shown.Children.Add(new TextBlock { Text = trimmed, FontFamily = new FontFamily("Consolas"), Foreground = Arctic.Brush("Text") });
            // The catalog value is either null or a code for which codeNames has an entry, so the
            // indexers below always find their keys.
            var catalog = UniFormat.InCatalog(trimmed, codeNames.ContainsKey);
            // A direct hit shows only the name; a different catalog code is shown as "= code name"
            // after the file code.
            string reading = catalog is null
                ? "ไม่มีในคลัง LORRIVAN"
                : catalog == trimmed
                    ? codeNames[catalog]
                    : $"= {catalog} {codeNames[catalog]}";
            shown.Children.Add(new TextBlock
            {
                Text = check is { Coded: false } && catalog != null ? reading + " · ผิดหมวด ต้องจับคู่"
                    : catalog == null && check is { Coded: false } ? "ไม่มีในคลัง LORRIVAN · ต้องจับคู่" : reading,
                FontSize = 11.5, Foreground = Arctic.Brush(catalog is null || check is { Coded: false } ? "Warning" : "Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = check?.Reason ?? reading
            });
            return shown;
        }

        // Redraws the whole sheet from the shared state; it runs on every filter change, expand
        // toggle, column callback and Rebuild.
        void Apply()
        {
            // The library is opened again on every redraw to refresh code names.
            codeNames = ReadCodes();
            RefreshFilters();
            ShowBalance();
            rows.Children.Clear();
            // ScanTree returns only the categories and types that pass the current filter, with
            // change counts from the diff.
            var shown = ScanTree.Build(result.Scan, Filter(), diff);

            if (shown.Count == 0)
                rows.Children.Add(new TextBlock
                {
                    Text = result.Scan.Elements.Count == 0
                        ? "ไม่พบชิ้นงานในหมวดที่สแกน"
                        : "ไม่มีชิ้นงานตามตัวกรองนี้",
                    Foreground = Arctic.Brush("Muted"), Margin = new Thickness(8, 12, 8, 12)
                });

            foreach (var category in shown)
            {
                var info = category.Category;
                var catKey = $"cat:{info.Key}";
                var open = expanded.Contains(catKey);
                // The readiness entry for the category, matched on its built-in category; it is
                // null without readiness.
                var reading = ready?.Report.Categories.FirstOrDefault(c => c.Category.Category == info.BuiltIn);
                var name = Caret(open) + info.Label
                    + (reading == null ? string.Empty :
                        " · พร้อม " + ReadinessParts.Percent(reading.Score)
                        + (reading.Types.Count(t => !t.Coded) is var missing && missing > 0 ? $" · ต้องแก้ {missing:N0} Type" : string.Empty));
                // Without readiness every type is visible; otherwise ready.Shown decides by the
                // classify key, and a category with no visible types is left out entirely.
                var visible = category.Types
                    .Where(t => ready == null || ready.Shown(AiClassify.KeyOf(info.BuiltIn, t.FamilyName, t.TypeName)))
                    .ToList();
                if (visible.Count == 0) continue;

                // The category row selects the elements of all its listed types and toggles its
                // own key.
                rows.Children.Add(Row(name,
                    category.Totals, info, level: 0, null, null, Change(category.Added, category.Changed, category.Removed),
                    [.. category.Types.SelectMany(t => t.Elements).Select(e => e.UniqueId)], bold: true,
                    toggle: () => Expand(catKey)));

                // A closed category shows only its own row.
                if (!open) continue;

                foreach (var type in visible)
                {
                    var typeKey = $"type:{info.Key}|{type.TypeKey}";
                    var typeOpen = expanded.Contains(typeKey);
                    var tags = Change(type.Added, type.Changed, 0);
                    if (type.Demolished > 0) tags.Add(Pill($"รื้อถอน {type.Demolished:N0}", "Muted", "Header"));
                    if (type.Linked > 0) tags.Add(Pill($"ลิงก์ {type.Linked:N0}", "Accent", "Soft"));
                    if (type.Nested > 0) tags.Add(Pill($"ซ้อนในชิ้นอื่น {type.Nested:N0}", "Muted", "Header"));
                    // The Level cell shows the single level name, or the count of levels, for
                    // example "3 Level". Type rows also carry the readiness check, Type Mark and
                    // Description.
                    var typeRow = Row(Caret(typeOpen) + type.TypeName, type.Totals, info, level: 1,
                        type.Levels.Count == 1 ? type.Levels[0] : $"{type.Levels.Count} Level",
                        type.AssemblyCode, tags, [.. type.Elements.Select(e => e.UniqueId)],
                        false, () => Expand(typeKey),
                        ready?.Of(AiClassify.KeyOf(info.BuiltIn, type.FamilyName, type.TypeName)),
                        type.TypeMark, type.Description);
                    // Tooltip lines for an empty mark or description are dropped.
                    typeRow.ToolTip = string.Join("\n", new[]
                        {
                            type.FamilyName + ": " + type.TypeName,
                            type.TypeMark.Length > 0 ? "Type Mark: " + type.TypeMark : null,
                            type.Description.Length > 0 ? "Description: " + type.Description : null
                        }.Where(line => line != null));
                    rows.Children.Add(typeRow);

                    if (!typeOpen) continue;

                    // Only the first ElementRowsPerType elements get rows; the type row's select
                    // button still covers all of them.
                    foreach (var e in type.Elements.Take(ElementRowsPerType))
                        rows.Children.Add(ElementRow(e, info));

                    // Example: 350 elements give 200 rows and a line saying 150 more.
                    if (type.Elements.Count > ElementRowsPerType)
                        rows.Children.Add(new TextBlock
                        {
                            Text = $"… อีก {type.Elements.Count - ElementRowsPerType:N0} ชิ้น (⌖ ที่แถว Type เลือกได้ทั้งหมด)",
                            Foreground = Arctic.Brush("Muted"), FontSize = 12.5,
                            Margin = new Thickness(8 + 26 + 24, 4, 8, 6)
                        });
                }
            }

            // Resyncs the category checkboxes after a group click has changed the set.
            foreach (var (key, box) in categoryBoxes)
                box.IsChecked = categories.Contains(key);
            foreach (var (box, keys) in groupBoxes)
            {
                var chosen = keys.Count(categories.Contains);
                // Three-state group box: none checked is false, all checked is true, and some
                // checked is null; for example 2 of 3 gives null.
                box.IsChecked = chosen == 0 ? false : chosen == keys.Count ? true : null;
            }

            // The header is recreated on every redraw.
            SetColumnHeader();

            // Status compares the element count shown with everything scanned, adding skipped
            // design-option elements when there are any.
            var shownTotal = shown.Sum(c => c.Totals.Count);
            var types = shown.Sum(c => c.Types.Count);
            status.Foreground = Arctic.Brush("Muted");
            status.Text = $"แสดง {shownTotal:N0} จาก {result.Scan.Elements.Count:N0} ชิ้น · {types:N0} Type"
                + (result.Scan.SkippedOptions > 0 ? $" · ไม่นับ Design Option {result.Scan.SkippedOptions:N0} ชิ้น" : string.Empty);
        }

        // Lives in the header host, not inside the ScrollViewer, so it stays fixed while the rows scroll.
        void SetColumnHeader()
        {
            // Nine labels, one per column; indexes 1 to 4 are right-aligned to match the numeric
            // cells built by Right.
            string[] labels = [
                "หมวด / Type / ชิ้น", "จำนวน", "ความยาว m", "พื้นที่ m²", "ปริมาตร m³",
                "Level", "Assembly Code (ไฟล์งาน → LORRIVAN)", "เทียบครั้งก่อน", ""];
            var cells = new List<FrameworkElement>();
            for (int i = 0; i < labels.Length; i++)
            {
                cells.Add(new TextBlock
                {
                    Text = labels[i], FontSize = 12, TextWrapping = TextWrapping.Wrap,
                    VerticalAlignment = VerticalAlignment.Center, Foreground = Arctic.Brush("Muted"),
                    HorizontalAlignment = i >= 1 && i <= 4 ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                    Margin = new Thickness(6, 0, 6, 0),
                });
            }

            headerHost.Child = cols.Header(cells, Apply);
        }

        // Remove returns false when the key was absent, so the key is added; one call therefore
        // flips the row open or closed, then redraws.
        void Expand(string key)
        {
            if (!expanded.Remove(key)) expanded.Add(key);
            Apply();
        }

        // One level-2 row for a single element, tagged from its diff entry and its own flags.
        FrameworkElement ElementRow(ScanElement e, ScanCategoryInfo info)
        {
            var change = diff.Of(e.UniqueId);
            var tags = new List<FrameworkElement>();
            // Added gives one pill; changed gives one pill that joins the changed aspects with
            // dots.
            if (change?.Kind == ScanChangeKind.Added) tags.Add(Pill("ใหม่", "Success", "SuccessSoft"));
            else if (change?.Kind == ScanChangeKind.Changed)
                tags.Add(Pill(string.Join(" · ", change.What), "Warning", "WarningSoft"));
            if (e.Demolished) tags.Add(Pill("รื้อถอน", "Muted", "Header"));
            if (e.Link != null) tags.Add(Pill("ลิงก์", "Accent", "Soft"));
            if (e.Host != null) tags.Add(Pill("ซ้อนใน " + e.Host, "Muted", "Header"));

            // Labelled by Mark when it has one, else by type name, plus the element id in
            // invariant digits.
            var name = (e.Mark.Length > 0 ? e.Mark : e.TypeName)
                + " · id " + e.ElementId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // Totals come from this one element; element rows have no code, no toggle, no check,
            // mark or note.
            var row = Row(name, ScanTotals.Of(new[] { e }), info, level: 2, e.LevelName, null, tags, [e.UniqueId], false, null, null, string.Empty, string.Empty);
            row.ToolTip = string.Join("\n", new[]
            {
                e.FamilyName + ": " + e.TypeName,
                "Phase: " + e.Phase + (e.Demolished ? " (รื้อถอน)" : string.Empty),
                e.Workset.Length > 0 ? "Workset: " + e.Workset : null,
                e.Material.Length > 0 ? "วัสดุ: " + e.Material : null,
                e.Link != null ? "ลิงก์: " + e.Link : null,
                e.Host != null ? "Shared Family ซ้อนใน: " + e.Host : null,
                "UniqueId: " + e.UniqueId
            }.Where(line => line != null));
            return row;
        }

        // Builds one sheet row on a fresh cols grid. Level 0 is a category, 1 a Type and 2 an
        // element; ids feed the select button, and a non-null toggle makes the row expand or
        // collapse on click.
        Border Row(
            string name, ScanTotals totals, ScanCategoryInfo info, int level,
            string? levels, string? code, List<FrameworkElement> tags,
            IReadOnlyList<string> ids, bool bold, Action? toggle, TypeCheck? check = null,
            string mark = "", string note = "")
        {
            var grid = cols.Grid();

            var heading = new TextBlock
            {
                Text = name, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = bold ? FontWeights.Medium : FontWeights.Light,
                Foreground = Arctic.Brush(level == 2 ? "Muted" : "Text")
            };

            FrameworkElement first = heading;
            // With a mark or note the first cell becomes a stack: one line of caret, mark chip and
            // name, with the note underneath.
            if (mark.Length > 0 || note.Length > 0)
            {
                var line = new DockPanel { LastChildFill = true };
                // Caret prefixes are three characters, so name[..3] is the caret and name[3..] the
                // rest; this lets the mark chip sit between caret and name.
                if (mark.Length > 0 && name.Length > 3
                    && (name[0] == '▸' || name[0] == '▾')) // caret
                {
                    var caret = new TextBlock
                    {
                        Text = name[..3], VerticalAlignment = VerticalAlignment.Center,
                        Foreground = heading.Foreground, FontWeight = heading.FontWeight
                    };
                    DockPanel.SetDock(caret, Dock.Left);
                    line.Children.Add(caret);
                    heading.Text = name[3..];
                }

                if (mark.Length > 0)
                {
                    var chip = Pill(mark, "Accent", "Soft");
                    DockPanel.SetDock(chip, Dock.Left);
                    line.Children.Add(chip);
                }

                line.Children.Add(heading);
                var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                stack.Children.Add(line);
                if (note.Length > 0)
                    stack.Children.Add(new TextBlock
                    {
                        Text = note, FontSize = 12, Foreground = Arctic.Brush("Muted"),
                        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(14, 1, 0, 0)
                    });
                first = stack;
            }

            // Indent grows 22 per level; for example a Type row starts at 28.
            first.Margin = new Thickness(6 + level * 22, 0, 6, 0);
            Grid.SetColumn(first, 0);
            grid.Children.Add(first);

            // Numbers use invariant culture: two decimals for length and area, three for volume,
            // and a dash where the category does not measure that quantity.
            Place(grid, 1, Right(totals.Count.ToString("N0", CultureInfo.InvariantCulture)));
            Place(grid, 2, Right(info.Length ? totals.LengthM.ToString("N2", CultureInfo.InvariantCulture) : "—"));
            Place(grid, 3, Right(info.Area ? totals.AreaM2.ToString("N2", CultureInfo.InvariantCulture) : "—"));
            Place(grid, 4, Right(info.Volume ? totals.VolumeM3.ToString("N3", CultureInfo.InvariantCulture) : "—"));
            Place(grid, 5, new TextBlock
            {
                Text = levels ?? string.Empty, Foreground = Arctic.Brush("Muted"),
                TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center
            });
            Place(grid, 6, AssemblyInChild(code, check));

            var wrap = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
            foreach (var t in tags) wrap.Children.Add(t);
            Place(grid, 7, wrap);

            var aim = new Button
            {
                Style = Arctic.Style("Kh.Button.Icon"), Width = 28, Height = 28,
                VerticalAlignment = VerticalAlignment.Center,
                Content = Icons.Shape("M11 4a7 7 0 1 0 0.01 0z M20 20l-4-4", 14, Arctic.Brush("Accent"), 1.6),
                ToolTip = $"เลือก {ids.Count:N0} ชิ้นใน Revit"
            };
            AutomationProperties.SetName(aim, "เลือก " + name + " ใน Revit");
            aim.Click += (_, _) =>
            {
                status.Foreground = Arctic.Brush("Muted");
                status.Text = "กำลังเลือกใน Revit…";
                // The host reports how many ids it found; a shortfall means some elements are gone
                // from the model since the scan.
                host.SelectInModel(ids, found => glass.Window.Dispatcher.Invoke(()
                    => status.Text = found == ids.Count
                        ? $"เลือก {found:N0} ชิ้นใน Revit แล้ว"
                        : $"เลือกได้ {found:N0} จาก {ids.Count:N0} ชิ้น — ที่เหลือไม่อยู่ในโมเดลแล้ว (สแกนใหม่เพื่อดูล่าสุด)"));
            };
            Grid.SetColumn(aim, 8);
            grid.Children.Add(aim);

            var row = new Border
            {
                Child = grid,
                Padding = new Thickness(0, level == 2 ? 3 : 6, 0, level == 2 ? 3 : 6),
                BorderBrush = Arctic.Brush("Hairline"),
                BorderThickness = new Thickness(0, 0, 0, 1),
                Background = level == 0 ? Arctic.Brush("Field") : Brushes.Transparent
            };

            // Only rows with a toggle get the hand cursor and click handler.
            if (toggle != null)
            {
                row.Cursor = Cursors.Hand;
                row.MouseLeftButtonUp += (_, e) =>
                {
                    // A click on the select button must not also expand or collapse the row.
                    if (e.OriginalSource is DependencyObject d && IsInside(d, aim)) return;
                    // Flips the row's key in expanded and redraws.
                    toggle();
                };
            }

            return row;
        }
    }

    /// <summary>
    /// Keeps the element's top and bottom margin and sets a margin of 6 on each side.
    /// </summary>
    private static void Place(Grid grid, int column, FrameworkElement element)
    {
        element.Margin = new Thickness(6, element.Margin.Top, 6, element.Margin.Bottom);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Both carets are three characters long, which Row relies on to split them off the name.
    /// </summary>
    private static string Caret(bool open) => open ? "▾  " : "▸  ";

    private static TextBlock Right(string text) => new()
    {
        Text = text, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center
    };

    /// <summary>
    /// Section heading for the filter panel; the first one passes top 0.
    /// </summary>
    private static TextBlock Heading(string text, double top = 14) => new()
    {
        Text = text, FontSize = 12.5, FontWeight = FontWeights.Medium,
        Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, top, 0, 6)
    };

    /// <summary>
    /// Checkbox on the left with its count right-docked.
    /// </summary>
    private static DockPanel CountRow(CheckBox box, int count, double top)
    {
        var number = new TextBlock
        {
            Text = count.ToString("N0", CultureInfo.InvariantCulture), Foreground = Arctic.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0)
        };
        var row = new DockPanel { Margin = new Thickness(0, top, 0, 2) };
        DockPanel.SetDock(number, Dock.Right);
        row.Children.Add(number);
        row.Children.Add(box);
        return row;
    }

    /// <summary>
    /// The same CheckBox instances are reused on each BuildLeft, so each is detached from its
    /// previous row first; WPF does not allow an element to have two parents.
    /// </summary>
    private static FrameworkElement Toggle(CheckBox box, string text, int count)
    {
        box.Content = text;
        AutomationProperties.SetName(box, $"{text} {count:N0}");
        if (box.Parent is Panel parent) parent.Children.Remove(box);

        var number = new TextBlock
        {
            Text = count.ToString("N0", CultureInfo.InvariantCulture), Foreground = Arctic.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center
        };
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(number, Dock.Right);
        row.Children.Add(number);
        row.Children.Add(box);
        return row;
    }

    /// <summary>
    /// Remembers a specific choice, refills the items with the all entry first, and restores the
    /// choice only if the new items still contain it; otherwise it falls back to all.
    /// </summary>
    private static void Fill(ComboBox box, string all, IReadOnlyList<string> items)
    {
        var selected = box.SelectedIndex > 0 ? box.SelectedItem as string : null;
        box.Items.Clear();
        box.Items.Add(all);
        foreach (var item in items) box.Items.Add(item);
        box.SelectedIndex = selected != null && items.Contains(selected) ? box.Items.IndexOf(selected) : 0;
    }

    /// <summary>
    /// Change pills in the order added, changed, removed, each only when nonzero.
    /// </summary>
    private static List<FrameworkElement> Change(int added, int changed, int removed)
    {
        var tags = new List<FrameworkElement>();
        if (added > 0) tags.Add(Pill($"ใหม่ {added:N0}", "Success", "SuccessSoft"));
        if (changed > 0) tags.Add(Pill($"เปลี่ยน {changed:N0}", "Warning", "WarningSoft"));
        if (removed > 0) tags.Add(Pill($"ลบ {removed:N0}", "Danger", "DangerSoft"));
        return tags;
    }

    /// <summary>
    /// Text longer than 360 wide is trimmed with an ellipsis.
    /// </summary>
    private static Border Pill(string text, string fore, string back) => new()
    {
        Background = Arctic.Brush(back), CornerRadius = new CornerRadius(4),
        Padding = new Thickness(8, 1, 8, 2), Margin = new Thickness(0, 1, 6, 1),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = text, FontSize = 11.5, Foreground = Arctic.Brush(fore),
            TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 360
        }
    };

    /// <summary>
    /// A secondary button whose content is exactly an icon then a text block; ShowBalance depends
    /// on that shape.
    /// </summary>
    private static Button Tool(string text, string icon)
    {
        var button = GlassWindow.SecondaryButton(text);
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Icons.Shape(icon, 15, Arctic.Brush("Text"), 1.6));
        content.Children.Add(new TextBlock
        {
            Text = text, Margin = new Thickness(7, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        });
        button.Content = content;
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>
    /// Walks up from the clicked node, using visual parents for visuals and logical parents
    /// otherwise, such as text runs, until it meets parent or runs out of ancestors.
    /// </summary>
    private static bool IsInside(DependencyObject? source, DependencyObject parent)
    {
        for (var current = source; current != null;
            current = current is Visual ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current))
            if (current == parent) return true;
        return false;
    }
}
