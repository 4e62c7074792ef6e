/*
 * Builds a WPF cleanup window whose whole state lives in local variables of Build, shared by
 * nested local functions and event handlers. The host supplies three callbacks: analyze yields a
 * model, estimate yields a size for a plan, and clean applies a plan. Each callback receives a
 * continuation, which the dialog uses to store the result and redraw. A plan is recomputed from
 * the model and the set of ids the user unticked, and Render pushes it into the summary cards, tab
 * labels, footer buttons, chips and a lazily built row list. While an analysis or estimate runs, a
 * CancellationTokenSource marks the dialog busy; a clean is marked busy by its own flag and starts
 * a fresh analysis when it reports back.
 */
using System.Collections;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using CleanupModel = Obtalix.Core.Cleanup.CleanupModel;
using CleanupPlan = Obtalix.Core.Cleanup.CleanupPlan;
using Obtalix.Core.Cleanup;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// The cleanup dialog: summary cards with a file-size estimate, tabbed lists of what would be
/// deleted or kept, and a footer with a cancellable progress bar during analysis and estimate.
/// </summary>
public static class CleanupDialog
{
    /// <summary>
    /// Starts with no model, so the window opens in its not-yet-analyzed state with the centred
    /// start button; Window.Show returns at once rather than waiting for the dialog to close.
    /// </summary>
    public static void Show(
        int sheets,
        IntPtr owner,
        Action<IReadOnlySet<string>, CleanupProgress, Action<CleanupModel?>> onAnalyze,
        Action<CleanupPlan, CleanupProgress, Action<CleanupSize, string?>> onEstimate,
        Action<CleanupPlan, IReadOnlySet<string>, Action> onClean)
        => Build(sheets, null, owner, onAnalyze, onEstimate, onClean).Show();

    /// <summary>
    /// Creates the window without showing it; a non-null model skips the empty state. None of the
    /// three callbacks is invoked during construction, only from later clicks and continuations.
    /// </summary>
    internal static Window Build(
        int sheets,
        CleanupModel? model,
        IntPtr owner,
        Action<IReadOnlySet<string>, CleanupProgress, Action<CleanupModel?>> onAnalyze,
        Action<CleanupPlan, CleanupProgress, Action<CleanupSize, string?>> onEstimate,
        Action<CleanupPlan, IReadOnlySet<string>, Action> onClean)
    {
        var glass = new GlassWindow(
            "ล้างข้อมูล",
            "ลบวิวที่ไม่อยู่บน Sheet + ข้อมูลที่ไม่ใช้หลังลบ · เก็บทุก Sheet และชิ้นงานโมเดล · Ctrl+Z ครั้งเดียวย้อนได้หมด",
            "M4 3h9l3 3v8 M4 3v18h7 M7 8h6 M7 11h4 M20.5 12.5l-6 6 M13 17l-2.5 4.5 4.5-2.5z",
            1240, 780, owner);
        glass.Window.MinWidth = 980;
        glass.Window.MinHeight = 560;

        // Ids the user has unticked, compared ordinally so only exact matches count. Analyze and
        // clean each receive a copy, and every change goes through ResetPlan so plan follows this
        // set.
        var kept = new HashSet<string>(StringComparer.Ordinal);
        // Without a model this is an empty plan that still carries the sheet count, so the sheets
        // card shows a real number before any analysis.
        var plan = Del();
        // Progress sets this, and InvalidateCancel disposes and clears it when a callback reports
        // back; Render reads it to swap the footer note for the progress panel.
        CancellationTokenSource? cancel = null;
        bool cleaning = false;   // a clean is running; re-analysis follows when it reports back
        // A null chip means no group filter on the Delete tab.
        Tab tab = Tab.Delete;
        CleanupGroup? chip = null;
        // The last estimate survives re-analysis and is dropped only after a clean; sizeFor
        // decides whether it still matches the current plan.
        CleanupSize? size = null;
        string? sizeFor = null;     // plan identity the size was estimated for (rows toggle it)
        bool estimating = false;    // a size estimate is running
        string? sizeNote = null;    // the estimator's note, or why there is no size
        var tabButtons = new Dictionary<Tab, Border>
        {
            [Tab.Delete] = TabButton(),
            [Tab.Keep] = TabButton(),
            [Tab.Checks] = TabButton(),
            [Tab.Follow] = TabButton()
        };

        // Summary cards
        var cards = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // Four star columns with 12-pixel gap columns between them, giving seven columns in all:
        // cards land on 0, 2, 4 and 6, and the size card gets 1.9 shares against 1 for each of the
        // other three.
        foreach (var share in new[] { 1.0, 1.0, 1.0, 1.9 })
        {
            if (cards.ColumnDefinitions.Count > 0) cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
            cards.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(share, GridUnitType.Star) });
        }
        var sheetsValue = BigNumber(Arctic.Brush("Success"));
        var deleteValue = BigNumber(Arctic.Brush("Accent"));
        var deleteSub = SmallNote();
        var keepValue = BigNumber(Arctic.Brush("Text"));
        var keepSub = SmallNote();
        // Multiplying by two skips the gap columns, so card 3 goes to grid column 6; an optional
        // ground brush replaces the card background.
        void Card(int column, UIElement content, Brush? ground = null)
        {
            var card = Parts.Card(new Border { Padding = new Thickness(8, 2, 8, 2), Child = content });
            if (ground is not null) card.Background = ground;
            Grid.SetColumn(card, column * 2);
            cards.Children.Add(card);
        }
        Card(0, Stat("Sheet ที่รักษา", sheetsValue, SmallNote("ทุก Sheet · เนื้อหาบนชีตครบ")), Arctic.Brush("SuccessSoft"));
        Card(1, Stat("เสนอให้ลบ", deleteValue, deleteSub));
        Card(2, Stat("ต้องเก็บ", keepValue, keepSub));
        // sizeHead doubles as a progress readout: the reporter rewrites it with the percentage
        // while an estimate runs.
        var sizeHead = new TextBlock { FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center };
        var sizeChange = new TextBlock { FontSize = 18, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
        var beforeBar = new Bar(before: true);
        var afterBar = new Bar(before: false);
        var sizeText = SmallNote();
        var estimate = GlassWindow.SecondaryButton("ประเมินขนาด");
        // Forced off so pressing Enter does not start an estimate, whatever the shared button
        // factory set.
        estimate.IsDefault = false;
        var sizePanel = new StackPanel();
        var headLine = new DockPanel();
        // A DockPanel's last child fills the remaining space, so the right-docked change figure is
        // added first and the title takes the rest.
        DockPanel.SetDock(sizeChange, Dock.Right);
        headLine.Children.Add(sizeChange);
        headLine.Children.Add(new TextBlock { Text = "คาดการณ์ขนาดไฟล์", FontSize = 13, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center });
        var actionRow = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(estimate, Dock.Right);
        actionRow.Children.Add(estimate);
        sizeText.Margin = new Thickness(0, 0, 10, 0);
        sizeText.VerticalAlignment = VerticalAlignment.Center;
        actionRow.Children.Add(sizeText);
        sizePanel.Children.Add(headLine);
        sizePanel.Children.Add(sizeHead);
        // Row must run on each Bar before Render calls Set, because Set writes to the label that
        // Row creates.
        sizePanel.Children.Add(beforeBar.Row("ก่อนล้าง"));
        sizePanel.Children.Add(afterBar.Row("คาดว่าเหลือ"));
        sizePanel.Children.Add(actionRow);
        Card(3, sizePanel);

        // Tabs
        var tabPanel = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var button in tabButtons.Values) tabPanel.Children.Add(button);

        // Filter row: a single search box.
        var search = new TextBox { Width = 220, VerticalAlignment = VerticalAlignment.Center };
        // The hint overlay is not hit-testable and does not label the box, so screen readers get
        // the name from this property instead.
        AutomationProperties.SetName(search, "ค้นชื่อ");
        var hint = new TextBlock
        {
            Text = "ค้นชื่อ", Foreground = Arctic.Brush("Disabled"),
            Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        var searchBox = new Grid();
        searchBox.Children.Add(search);
        searchBox.Children.Add(hint);
        var filterRow = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(searchBox, Dock.Right);
        filterRow.Children.Add(searchBox);
        filterRow.Children.Add(tabPanel);
        var chips = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };

        // Table header + virtualized rows. Rows are delegates, materialized on demand.
        var tableHead = new Grid();
        // Row factories for the current tab. ResetList replaces this list rather than clearing it,
        // and LazyRows invokes each factory only when its row is realized.
        var rows = new List<Func<UIElement>>();
        var list = new LazyRows();
        var table = new DockPanel { Children = { tableHead, list } };
        DockPanel.SetDock(tableHead, Dock.Top);

        // Cards, filter row and chips stack at the top in insertion order; the table card added
        // last fills the remaining height.
        var body = new DockPanel();
        DockPanel.SetDock(cards, Dock.Top);
        DockPanel.SetDock(filterRow, Dock.Top);
        DockPanel.SetDock(chips, Dock.Top);
        body.Children.Add(cards);
        body.Children.Add(filterRow);
        body.Children.Add(chips);
        // Empty state: one centred action that analyzes everything.
        var start = GlassWindow.PrimaryButton("วิเคราะห์ทั้งหมด");
        start.IsDefault = false;
        start.Padding = new Thickness(36, 12, 36, 12);
        start.FontSize = 16;
        start.HorizontalAlignment = HorizontalAlignment.Center;
        var startPanel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 560 };
        startPanel.Children.Add(new TextBlock { Text = "ยังไม่ได้วิเคราะห์", FontSize = 18, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center });
        startPanel.Children.Add(new TextBlock
        {
            Text = "ตรวจวิว ตาราง Legend Template Filter และข้อมูลที่ไม่ใช้หลังลบ ครั้งเดียวทุกหมวด · ไฟล์ใหญ่ใช้เวลาสักครู่ มีเปอร์เซ็นต์บอกความคืบหน้า",
            FontSize = 12.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 8, 0, 18)
        });
        startPanel.Children.Add(start);
        // The table and the start panel share one grid cell, and ResetList makes only one of them
        // visible depending on whether a model exists.
        var tableLayer = new Grid();
        tableLayer.Children.Add(table);
        tableLayer.Children.Add(startPanel);
        body.Children.Add(Parts.Card(tableLayer));
        glass.Body = body;

        // Footer: note or progress on the left, then stop · re-analyze · clean.
        var note = GlassWindow.Note("");
        var again = GlassWindow.SecondaryButton("วิเคราะห์ทั้งหมด");
        var stop = GlassWindow.SecondaryButton("ยกเลิก");
        stop.Visibility = Visibility.Collapsed;
        // The reporter writes Completed straight into Value and a percent label, so progress is
        // shown on this 0–100 scale.
        var bar = new ProgressBar { Minimum = 0, Maximum = 100, Height = 8, Width = 240, VerticalAlignment = VerticalAlignment.Center };
        var percent = new TextBlock { FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(10, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center };
        var stage = new TextBlock { FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
        var working = new DockPanel { Visibility = Visibility.Collapsed };
        DockPanel.SetDock(bar, Dock.Left);
        DockPanel.SetDock(percent, Dock.Left);
        working.Children.Add(bar); working.Children.Add(percent); working.Children.Add(stage);
        // The note and the progress panel overlap in one cell; Render shows the panel only while a
        // token exists, and shows the note otherwise.
        var footerLeft = new Grid();
        footerLeft.Children.Add(note);
        footerLeft.Children.Add(working);
        var clean = GlassWindow.PrimaryButton("ล้างข้อมูล");

        // Busy covers both the cancellable analyze/estimate phase and a clean, which has no token;
        // Render disables the body and the action buttons while it holds.
        bool Working() => cancel is not null || cleaning;

        // estimating is set before Progress runs, so Progress's first Render already draws the
        // estimating state. The plan is captured so the result is labelled with the plan it was
        // measured for, even if plan is replaced before the callback runs.
        void EstimateClick(object _, RoutedEventArgs __)
        {
            estimating = true;
            var forPlan = plan;
            var progress = Progress();
            onEstimate(forPlan, progress, (result, why) =>
            {
                // Cleared first so the next Render leaves the progress state. When the window is
                // no longer loaded, the result is still stored but nothing is redrawn.
                estimating = false;
                InvalidateCancel();
                size = result;
                sizeNote = why;
                sizeFor = Identity(forPlan);
                if (glass.Window.IsLoaded) Render();
            });
        }
        // Analyze and re-analyze share one path: the expensive part is one cancellable pass.
        void Analyze()
        {
            // kept is copied so the host sees a snapshot that later ticks cannot alter.
            var progress = Progress();
            onAnalyze(kept.ToHashSet(), progress, fresh =>
            {
                InvalidateCancel();
                // A null result keeps the previous model; either way ResetPlan rebuilds the plan,
                // and with cancel cleared the busy state ends on screen.
                if (fresh is not null) model = fresh;
                if (glass.Window.IsLoaded) ResetPlan();
            });
        }
        estimate.Click += EstimateClick;
        again.Click += (_, _) => Analyze();
        start.Click += (_, _) => Analyze();
        // This only requests cancellation: cancel stays set until the host's callback runs
        // InvalidateCancel, and the next Render re-enables the stop button.
        stop.Click += (_, _) => { cancel?.Cancel(); stage.Text = "กำลังยกเลิก…"; stop.IsEnabled = false; };
        // Closing requests cancellation of any running analysis or estimate; their continuations
        // then skip redrawing because the window is no longer loaded.
        glass.Window.Closing += (_, _) => cancel?.Cancel();
        // Each handler captures its own key, since C# foreach variables are fresh per iteration.
        foreach (var (key, button) in tabButtons) button.MouseLeftButtonUp += (_, _) => { tab = key; Render(); };
        // Typing only rebuilds the list, not the cards or tabs; the hint hides for any text, even
        // whitespace, which Filtered trims away.
        search.TextChanged += (_, _) => { hint.Visibility = search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed; ResetList(); };

        // Clean, then re-analyze once the clean reports back.
        clean.Click += (_, _) =>
        {
            // cleaning is set and rendered before onClean, so the body and buttons are already
            // disabled when the host starts; the host gets the plan and a copy of kept.
            cleaning = true;
            Render();
            onClean(plan, kept.ToHashSet(), Cleaned);
        };

        // Clears the flag and discards the estimate, which was measured before this clean; a fresh
        // analysis starts only if the window is still loaded.
        void Cleaned()
        {
            cleaning = false;
            size = null;
            sizeNote = null;
            sizeFor = null;
            if (glass.Window.IsLoaded) Analyze();
        }

        glass.SetFooter(footerLeft, stop, again, clean);
        // The first Render fills the cards and tabs and shows either the start panel or the table
        // before the window is returned.
        Render();
        return glass.Window;

        // With a model, CleanupPlanner builds the plan from the model and the unticked ids;
        // without one, the plan is empty except for the sheet count.
        CleanupPlan Del()
            => model is not null
                ? CleanupPlanner.Plan(model, kept)
                : new CleanupPlan(sheets, Array.Empty<CleanupItem>(), Array.Empty<KeptItem>(), Array.Empty<CleanupCheck>());

        // Keeps items whose name contains the trimmed search text, ignoring case under the current
        // culture. An empty or whitespace-only box returns the items unfiltered; for example, "
        // level " keeps a row named "Level 1".
        IEnumerable<T> Filtered<T>(IEnumerable<T> items, Func<T, string> name)
        {
            string text = search.Text.Trim();
            if (text.Length == 0) return items;
            return items.Where(item => name(item).Contains(text, StringComparison.CurrentCultureIgnoreCase));
        }

        // Each call installs a new token source and resets the bar. Render runs immediately, so
        // the footer switches to the progress panel before the host starts work.
        CleanupProgress Progress()
        {
            cancel = new CancellationTokenSource();
            bar.Value = 0;
            percent.Text = "0%";
            stage.Text = "กำลังเริ่ม…";
            Render();
            // The reporter runs on the calling thread, and because it writes WPF controls, reports
            // must come from the window's dispatcher thread. The empty Invoke at Background
            // priority pumps queued higher-priority work, rendering included, before returning.
            return new CleanupProgress(new Reporter(value =>
            {
                bar.Value = value.Completed;
                percent.Text = $"{value.Completed}%";
                stage.Text = value.Item ?? string.Empty;
                if (estimating) sizeHead.Text = $"กำลังประเมินบนสำเนา {value.Completed}%";
                // Let the window repaint before the work carries on.
                glass.Window.Dispatcher.Invoke(() => { }, DispatcherPriority.Background);
            }), cancel.Token);
        }

        // Disposing and clearing the source is what ends the busy state that Working and Render
        // read.
        void InvalidateCancel()
        {
            cancel?.Dispose();
            cancel = null;
        }

        // Any change to the selection rebuilds the plan.
        void ResetPlan()
        {
            plan = Del();
            Render();
        }

        // Redraws the whole dialog from the captured state. Rows are rebuilt only as factories;
        // LazyRows builds the controls as they scroll into view.
        void Render()
        {
            // The approved count drives the delete card, the clean and estimate buttons, and the
            // footer tally.
            int count = plan.Approved.Count;
            sheetsValue.Text = plan.Sheets.ToString();
            deleteValue.Text = model is null ? "—" : count.ToString();
            // The third figure is the approved count minus the view and schedule/legend counts:
            // with 10 approved, 4 views and 3 schedules, it reads 3.
            deleteSub.Text = $"วิว {plan.Count(CleanupGroup.View)} · ตาราง {plan.Count(CleanupGroup.ScheduleLegend)} · อื่น ๆ {count - plan.Count(CleanupGroup.View) - plan.Count(CleanupGroup.ScheduleLegend)}";
            keepValue.Text = model is null ? "—" : plan.Keep.Count.ToString();
            // Groups kept items by the short label from Short and shows the three largest groups.
            // For example, 5 on-sheet, 2 in-use and 1 other reason give three "label count" pairs
            // joined by dots, largest first.
            keepSub.Text = plan.Keep.Count == 0 ? "—" : string.Join(" · ", plan.Keep.GroupBy(k => Short(k.Reason)).OrderByDescending(g => g.Count()).Take(3).Select(g => $"{g.Key} {g.Count()}"));
            // The figures above are still computed from the empty plan; here both sub-notes are
            // overwritten with a not-analyzed message.
            if (model is null) { deleteSub.Text = "ยังไม่ได้วิเคราะห์"; keepSub.Text = "ยังไม่ได้วิเคราะห์"; }

            // Any Follow text other than the dash marker counts as a follow-on deletion; the same
            // test filters the Follow tab.
            int follow = plan.Delete.Count(item => item.Follow != EmptyFollow);
            var counts = new Dictionary<Tab, string>
            {
                [Tab.Delete] = $"เสนอให้ลบ {plan.Delete.Count}",
                [Tab.Keep] = $"ต้องเก็บ {plan.Keep.Count}",
                [Tab.Checks] = $"หมวดที่ตรวจ {plan.Checks.Count}",
                [Tab.Follow] = $"ลบตามกัน {follow}"
            };
            foreach (var (key, button) in tabButtons)
            {
                var label = (TextBlock)button.Child;
                // Without a model, the label is cut at its last space to drop the trailing count.
                // Every label contains a space, so LastIndexOf never returns -1.
                label.Text = model is null ? counts[key][..counts[key].LastIndexOf(' ')] : counts[key];
                button.Background = key == tab ? Arctic.Brush("SoftStrong") : Brushes.Transparent;
                label.Foreground = key == tab ? Arctic.Brush("Accent") : Arctic.Brush("Muted");
                label.FontWeight = key == tab ? FontWeights.Medium : FontWeights.Normal;
            }
            RenderSize();

            // The body is disabled during any work, but the stop button and progress panel need a
            // token, so during a clean the footer shows the note instead.
            bool busy = Working();
            working.Visibility = cancel is not null ? Visibility.Visible : Visibility.Collapsed;
            note.Visibility = cancel is not null ? Visibility.Collapsed : Visibility.Visible;
            stop.Visibility = cancel is not null ? Visibility.Visible : Visibility.Collapsed;
            again.Visibility = model is null ? Visibility.Collapsed : Visibility.Visible;
            // Re-enabled on every redraw, after a stop click disabled it, so the next run has a
            // live stop button.
            stop.IsEnabled = true;
            body.IsEnabled = !busy;
            again.Content = model is null ? "วิเคราะห์ทั้งหมด" : "วิเคราะห์ใหม่";
            // Precedence: cleaning, then no model, then nothing approved, then the tally. Example:
            // 8 approved of 12 proposed, with kept holding 2 ids, shows 8/12 plus the hand-kept
            // note; a Purge note is added when any Purge item is approved.
            note.Text = cleaning
                ? "กำลังล้างข้อมูล — ดูความคืบหน้าในหน้าต่างล้างข้อมูล · เสร็จแล้ววิเคราะห์ใหม่ให้เอง"
                : model is null
                    ? "ยังไม่ได้วิเคราะห์ — กด วิเคราะห์ทั้งหมด กลางหน้าต่าง"
                    : count == 0
                        ? "ตรวจแล้วไม่พบรายการที่ลบได้ในขอบเขต"
                        : $"ติ๊ก {count}/{plan.Delete.Count}" + (kept.Count > 0 ? $" · เก็บเอง {kept.Count} รายการ — ของที่รายการเหล่านั้นใช้ถูกเก็บตามแล้ว" : "")
                          + (plan.Count(CleanupGroup.Purge) > 0 ? " · Purge ตรวจซ้ำตอนล้าง ที่ยังถูกใช้จะข้ามเอง" : "");
            clean.Content = count == 0 ? "ล้างข้อมูล" : $"ล้างข้อมูล {count} รายการ";
            // Clean and estimate both need at least one approved item and no running work.
            clean.IsEnabled = count > 0 && !busy;
            again.IsEnabled = !busy;
            estimate.IsEnabled = count > 0 && !busy;

            RenderChips();
            ResetList();
        }

        // ItemsSource is nulled and a new list assigned, because List<T> raises no change
        // notifications; reassigning is what makes LazyRows regenerate. The header's cells and
        // columns are cleared because FillHead appends both on every build.
        void ResetList()
        {
            rows = [];
            list.ItemsSource = null;
            tableHead.Children.Clear();
            tableHead.ColumnDefinitions.Clear();
            // With no model, only the start panel shows and no rows are built.
            table.Visibility = model is null ? Visibility.Collapsed : Visibility.Visible;
            startPanel.Visibility = model is null ? Visibility.Visible : Visibility.Collapsed;
            if (model is null) return;
            BuildRows();
            list.ItemsSource = rows;
        }

        // Fills the header and row factories for the current tab. Each factory captures its item
        // and index, so LazyRows can build the row, or rebuild it after recycling, whenever it
        // scrolls into view.
        void BuildRows()
        {
            switch (tab)
            {
                case Tab.Delete:
                case Tab.Follow:
                {
                    // Follow lists every follow-on item regardless of chip. Delete applies the
                    // chip, and a null chip lets every group through.
                    var source = plan.Delete.Where(item => tab == Tab.Follow
                        ? item.Follow != EmptyFollow
                        : chip is not CleanupGroup group || item.Group == group);
                    // Materialized once, so the select-all box and the rows work on the same
                    // visible set.
                    var visible = Filtered(source, item => item.Name).ToList();
                    // All visible ticked gives true, some ticked gives the indeterminate null, and
                    // none ticked or no visible rows gives false; for example, 3 visible rows with
                    // 1 ticked shows indeterminate.
                    var all = new CheckBox
                    {
                        IsChecked = visible.Count > 0 && visible.All(i => i.Checked) ? true
                            : visible.Any(i => i.Checked) ? null : false,
                        VerticalAlignment = VerticalAlignment.Center,
                    };
                    AutomationProperties.SetName(all, "เลือกทุกแถวที่เห็น");
                    all.Click += (_, _) =>
                    {
                        // One click = "make these all checked" — or unchecked when already all checked.
                        bool seen = visible.Any(i => !i.Checked);
                        // If any visible row is unticked, every visible id leaves kept; otherwise
                        // every visible id joins kept. Rows hidden by the chip or search are
                        // untouched. ResetPlan then rebuilds the rows, so the box's own toggled
                        // state is discarded.
                        foreach (var item in visible)
                            if (seen) kept.Remove(item.Id); else kept.Add(item.Id);
                        ResetPlan();
                    };
                    Head(all, HeadText("ชื่อ"), HeadText("ชนิด"), HeadText("เหตุผล"), HeadText("ลบตามกัน"));
                    var n = 0;
                    foreach (var item in visible)
                    {
                        // The index is copied out of n before the closure, so each factory keeps
                        // its own value; it only decides whether the row gets a top separator.
                        int row = n++;
                        rows.Add(() =>
                        {
                            var tick = new CheckBox { IsChecked = item.Checked, VerticalAlignment = VerticalAlignment.Center };
                            AutomationProperties.SetName(tick, "ลบ " + item.Name);
                            tick.Click += (_, _) =>
                            {
                                // Ticking removes the id from kept and unticking adds it, so kept
                                // holds the rows the user spared.
                                if (tick.IsChecked == true) kept.Remove(item.Id); else kept.Add(item.Id);
                                ResetPlan();
                            };
                            // Unticked rows show a fixed kept-by-choice text in place of the
                            // planner's reason.
                            return Row(row, tick, Cell(item.Name), Cell(item.TypeName, muted: true),
                                Cell(item.Checked ? item.Reason : "เก็บไว้ (เลือกเอง)", muted: true),
                                Cell(item.Follow, muted: true));
                        });
                    }
                    // A single message row replaces an empty table and tells a plan with nothing
                    // to delete apart from a filter that hides every row.
                    if (visible.Count == 0)
                        rows.Add(() => Empty(plan.Delete.Count == 0
                            ? "ไม่พบรายการที่ลบได้ในขอบเขต"
                            : "ไม่มีรายการที่ตรงกับตัวกรอง"));
                    break;
                }
                case Tab.Keep:
                {
                    // Keep rows have no checkbox: a lock icon fills the first column and the last
                    // stays blank, so the five-column layout matches the other tabs.
                    Head(new TextBlock(), HeadText("ชื่อ"), HeadText("ชนิด"), HeadText("เหตุผลที่ต้องเก็บ"), new TextBlock());
                    var n = 0;
                    foreach (var item in Filtered(plan.Keep, k => k.Name))
                    {
                        int row = n++;
                        rows.Add(() => Row(row, Lock(), Cell(item.Name), Cell(item.TypeName, muted: true), Cell(item.Reason, muted: true), new TextBlock()));
                    }
                    // This message depends on plan.Keep as a whole, not on the search result.
                    if (plan.Keep.Count == 0) rows.Add(() => Empty("ไม่มีรายการที่ต้องเก็บเป็นพิเศษ"));
                    break;
                }
                case Tab.Checks:
                {
                    // Checks are listed without search or chip filtering; a non-null Problem
                    // replaces the default status text and turns it the warning colour.
                    Head(new TextBlock(), HeadText("หมวด"), HeadText("จำนวน"), HeadText("สถานะ"), new TextBlock());
                    var n = 0;
                    foreach (var check in plan.Checks)
                    {
                        int row = n++;
                        rows.Add(() =>
                        {
                            var status = Cell(check.Problem ?? "ตรวจแล้ว", muted: true);
                            if (check.Problem is not null) status.Foreground = Arctic.Brush("Warning");
                            return Row(row, new TextBlock(), Cell(check.Name), Cell(check.Count.ToString(), muted: true), status, new TextBlock());
                        });
                    }
                    break;
                }
            }
        }

        // Chips are rebuilt on every Render and shown only on the Delete tab once a model exists.
        // The first chip clears the filter, and further chips appear in GroupNames order only for
        // groups with at least one proposed item: with just 4 views, only the "all" chip and a
        // view chip with 4.
        void RenderChips()
        {
            chips.Children.Clear();
            chips.Visibility = tab == Tab.Delete && model is not null ? Visibility.Visible : Visibility.Collapsed;
            Chip("ทั้งหมด", null);
            foreach (var (group, label) in GroupNames)
            {
                // Counts every proposed item in the group, ticked or not.
                int groupCount = plan.Delete.Count(item => item.Group == group);
                if (groupCount > 0) Chip($"{label} {groupCount}", group);
            }
        }

        void Chip(string text, CleanupGroup? group)
        {
            // The nullable comparison makes the "all" chip the selected one while chip is null.
            bool selected = chip == group;
            var border = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(1),
                BorderBrush = selected ? Arctic.Brush("Accent") : Arctic.Brush("Hairline"),
                Background = selected ? Arctic.Brush("SoftStrong") : Arctic.Brush("Field"),
                Padding = new Thickness(12, 4, 12, 4),
                Margin = new Thickness(0, 0, 6, 0),
                Cursor = Cursors.Hand,
                Child = new TextBlock { Text = text, FontSize = 12, Foreground = selected ? Arctic.Brush("Accent") : Arctic.Brush("Text") }
            };
            border.MouseLeftButtonUp += (_, _) => { chip = group; Render(); };
            chips.Children.Add(border);
        }

        // Packs the first cell and the rest into one array, in the same order Row uses.
        void Head(UIElement first, params UIElement[] rest) => FillHead([first, .. rest]);

        void FillHead(UIElement[] cells)
        {
            Columns(tableHead);
            tableHead.Margin = new Thickness(10, 2, 10 + 16, 6);
            for (int i = 0; i < cells.Length; i++)
            {
                Grid.SetColumn(cells[i], i);
                tableHead.Children.Add(cells[i]);
            }
        }

        // Each row has its own grid with the header's column definitions, so cells line up. The
        // first row has no top border, so separators appear only between rows.
        Border Row(int index, params UIElement[] cells)
        {
            var grid = new Grid();
            Columns(grid);
            for (int i = 0; i < cells.Length; i++)
            {
                Grid.SetColumn(cells[i], i);
                grid.Children.Add(cells[i]);
            }
            return new Border
            {
                Child = grid,
                Padding = new Thickness(10, 5, 10, 5),
                BorderBrush = Arctic.Brush("Hairline"),
                BorderThickness = new Thickness(0, index == 0 ? 0 : 1, 0, 0),
            };
        }

        // Values above 10 become pixel widths and the rest star shares: 36 and 150 are fixed,
        // while the name and reason columns split the remainder 1.4 to 1.5.
        void Columns(Grid grid)
        {
            foreach (var w in Widths)
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = w > 10 ? new GridLength(w) : new GridLength(w, GridUnitType.Star) });
        }

        // Long text is ellipsis-trimmed to fit the column, and the tooltip carries it in full.
        TextBlock Cell(string text, bool muted = false) => new()
        {
            Text = text,
            FontSize = muted ? 12 : 13,
            Foreground = Arctic.Brush(muted ? "Muted" : "Text"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = text,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };

        TextBlock HeadText(string text) => new() { Text = text, FontSize = 12, Foreground = Arctic.Brush("Muted") };

        TextBlock Empty(string text) => new()
        {
            Text = text, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(12, 16, 12, 16),
            TextWrapping = TextWrapping.Wrap
        };

        // A locked shape says why a row is permanent, not merely absent.
        System.Windows.Shapes.Path Lock() => new()
        {
            Data = Geometry.Parse("M6 11h12v9H6z M9 11V8a3 3 0 0 1 6 0v3"),
            Stroke = Arctic.Brush("Success"), StrokeThickness = 2,
            Width = 14, Height = 14, Stretch = Stretch.Uniform,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left
        };

        Border TabButton() => new()
        {
            Child = new TextBlock { FontSize = 14, Margin = new Thickness(16, 6, 16, 6) },
            CornerRadius = new CornerRadius(10), Margin = new Thickness(0, 0, 6, 0), Cursor = Cursors.Hand
        };

        TextBlock BigNumber(System.Windows.Media.Brush colour) => new TextBlock
        {
            FontSize = 26, FontWeight = FontWeights.SemiBold, Foreground = colour
        };

        TextBlock SmallNote(string text = "") => new()
        {
            Text = text, FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap
        };

        UIElement Stat(string label, TextBlock value, TextBlock sub) => new StackPanel
        {
            Children =
            {
                new TextBlock { Text = label, FontSize = 12, Foreground = Arctic.Brush("Muted") },
                value, sub
            }
        };

        // Picks one of three states: estimating shows placeholders and progress; no size shows
        // "not estimated" or the failure note; a stored size shows before/after bars. An estimate
        // taken for approved ids a,b goes stale once b is unticked, because the identity becomes
        // "a".
        void RenderSize()
        {
            string identity = Identity(plan);
            bool stale = size is not null && sizeFor != identity;
            if (estimating)
            {
                sizeHead.Text = $"กำลังประเมินบนสำเนา {bar.Value:0}%";
                sizeHead.Foreground = Arctic.Brush("Accent");
                sizeChange.Text = string.Empty;
                // A full before bar with no value and an empty after bar serve as placeholders
                // while the copy is measured.
                beforeBar.Set(1, null); afterBar.Set(0, null);
                sizeText.Text = "เปิดสำเนาเบื้องหลัง ลบตามรายการ แล้ว Save Compact วัดขนาด · ไม่แตะไฟล์จริง";
                estimate.Content = "กำลังประเมิน…";
                return;
            }
            // Once any estimate has finished, the button offers re-estimation, even when the
            // result is only a note.
            estimate.Content = size is null && sizeNote is null ? "ประเมินขนาด" : "ประเมินใหม่";
            if (size is null)
            {
                sizeHead.Text = sizeNote is null ? "ยังไม่ประเมิน" : "ประเมินไม่ได้";
                sizeHead.Foreground = Arctic.Brush("Muted");
                sizeChange.Text = string.Empty;
                beforeBar.Set(0, null); afterBar.Set(0, null);
                sizeText.Text = sizeNote ?? "เปิดสำเนาเบื้องหลัง ลบตามรายการ แล้ว Save Compact วัดขนาด · ไม่แตะไฟล์จริง · ไฟล์ใหญ่ใช้เวลาหลายนาที";
                return;
            }
            sizeHead.Text = stale ? "ผลเดิมหมดอายุ — รายการที่ติ๊กเปลี่ยนไป กดประเมินใหม่" : string.Empty;
            sizeHead.Foreground = stale ? Arctic.Brush("Warning") : Arctic.Brush("Muted");
            sizeChange.Text = size.Change + "  " + size.Percent;
            // A stale result is greyed. A fresh one is warning-coloured when the file would grow
            // and success-coloured otherwise.
            sizeChange.Foreground = stale ? Arctic.Brush("Disabled")
                : size.Grew ? Arctic.Brush("Warning") : Arctic.Brush("Success");
            beforeBar.Set(size.BeforeShare, size.Before);
            afterBar.Set(size.AfterShare, size.After, size.Grew ? "คาดว่าเพิ่มขึ้น" : null);
            sizeText.Text = sizeNote ?? string.Empty;
        }
    }

    /// <summary>
    /// Dash marker meaning an item has no follow-on deletion; the follow count and the Follow tab
    /// filter compare Follow against it.
    /// </summary>
    const string EmptyFollow = "—";

    // Table geometry: checkbox · name · type · reason · follow — five columns.
    static readonly double[] Widths = [36, 1.4, 150, 1.5, 150];

    /// <summary>
    /// Buckets a keep reason by prefix for the keep card's summary. Matching is ordinal, and a
    /// reason matching none of the five prefixes falls into the "other" bucket.
    /// </summary>
    static string Short(string reason)
    {
        if (reason.StartsWith("อยู่บนชีต", StringComparison.Ordinal)) return "บนชีต";
        if (reason.StartsWith("ใช้โดย", StringComparison.Ordinal)) return "ใช้อยู่";
        if (reason.StartsWith("คนอื่นถือ", StringComparison.Ordinal)) return "คนอื่นถือ";
        if (reason.StartsWith("marker", StringComparison.Ordinal)) return "marker";
        if (reason.StartsWith("มีวิวลูก", StringComparison.Ordinal)) return "วิวหลัก";
        return "อื่น ๆ";
    }

    /// <summary>
    /// Unlike Progress&lt;T&gt;, which posts to the captured synchronization context, this adapter
    /// calls the lambda synchronously on the reporting thread.
    /// </summary>
    sealed class Reporter(Action<Obtalix.Core.Changes.ChangeProgress> report) : IProgress<Obtalix.Core.Changes.ChangeProgress>
    {
        public void Report(Obtalix.Core.Changes.ChangeProgress value) => report(value);
    }

    /// <summary>
    /// Horizontal bar whose fill is the star ratio of two columns; the before and after bars differ
    /// only in fill colour. Row must run before Set, because Set writes the label Row creates.
    /// </summary>
    sealed class Bar
    {
        bool _before;
        readonly ColumnDefinition _fill = new(), _rest = new();
        readonly Border _bar = new() { CornerRadius = new CornerRadius(3), Height = 12 };
        readonly TextBlock _value = new() { FontSize = 12, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        TextBlock? _label;
        string _name = string.Empty;

        public Bar(bool before) => _before = before;

        public Grid Row(string label)
        {
            _name = label;
            _label = new TextBlock { Text = label, FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center };
            var track = new Grid { Background = Arctic.Brush("Soft"), VerticalAlignment = VerticalAlignment.Center };
            track.ColumnDefinitions.Add(_fill);
            track.ColumnDefinitions.Add(_rest);
            track.Children.Add(_bar);
            var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });
            Grid.SetColumn(track, 1);
            Grid.SetColumn(_value, 2);
            grid.Children.Add(_label);
            grid.Children.Add(track);
            grid.Children.Add(_value);
            return grid;
        }

        public void Set(double share, string? value, string? label = null)
        {
            // Clamped because GridLength rejects negative values; a share of 0.35 gives columns of
            // 0.35* and 0.65*.
            share = Math.Clamp(share, 0, 1);
            _fill.Width = new GridLength(share, GridUnitType.Star);
            _rest.Width = new GridLength(1 - share, GridUnitType.Star);
            // A null value means no measurement, shown in the neutral colour with a dash.
            _bar.Background = value is null ? Arctic.Brush("SoftStrong") : Arctic.Brush(_before ? "Muted" : "Accent");
            _value.Text = value ?? "—";
            // An explicit label replaces the row name only until the next Set without one restores
            // it.
            _label!.Text = label ?? _name;
        }
    }

    /// <summary>A virtualized list of row factories: a row is built only when it scrolls
    /// into view, so long lists stay responsive.</summary>
    sealed class LazyRows : ItemsControl
    {
        /// <summary>
        /// The template wraps the items in a ScrollViewer with content scrolling on, which the
        /// VirtualizingStackPanel needs in order to virtualize. Recycling mode reuses containers,
        /// and the pixel scroll unit scrolls by pixels rather than whole items.
        /// </summary>
        public LazyRows()
        {
            ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
            var scroll = new FrameworkElementFactory(typeof(ScrollViewer));
            scroll.SetValue(ScrollViewer.CanContentScrollProperty, true);
            scroll.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
            scroll.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
            scroll.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
            Template = new ControlTemplate(typeof(ItemsControl)) { VisualTree = scroll };
            VirtualizingPanel.SetIsVirtualizing(this, true);
            VirtualizingPanel.SetVirtualizationMode(this, VirtualizationMode.Recycling);
            VirtualizingPanel.SetScrollUnit(this, ScrollUnit.Pixel);
        }
        /// <summary>
        /// Returning false forces every item, a row factory, into a ContentPresenter container.
        /// </summary>
        protected override bool IsItemItsOwnContainerOverride(object item) => false;
        protected override DependencyObject GetContainerForItemOverride() => new ContentPresenter();
        /// <summary>
        /// Runs whenever a container is prepared, including when a recycled one takes another item,
        /// so the factory builds a fresh row each time; clearing detaches the old row from its
        /// container.
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
            => ((ContentPresenter)element).Content = ((Func<UIElement>)item)();
        protected override void ClearContainerForItemOverride(DependencyObject element, object item)
            => ((ContentPresenter)element).Content = null;
    }

    enum Tab { Delete, Keep, Checks, Follow }

    /// <summary>
    /// Sets the chip order and labels; a group missing here never gets a chip of its own.
    /// </summary>
    static readonly (CleanupGroup Group, string Name)[] GroupNames =
    [
        (CleanupGroup.View, "วิว"),
        (CleanupGroup.ScheduleLegend, "ตาราง/Legend"),
        (CleanupGroup.Template, "Template"),
        (CleanupGroup.Filter, "Filter"),
        (CleanupGroup.Purge, "Purge"),
    ];

    /// <summary>
    /// Comma-joined approved ids in plan order, so ids 7 and 9 give "7,9". RenderSize compares it
    /// with sizeFor, so any change in which items are approved, or in their order, marks an
    /// estimate stale.
    /// </summary>
    internal static string Identity(CleanupPlan plan)
        => string.Join(",", plan.Approved.Select(item => item.Id));
}
