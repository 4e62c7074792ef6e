/*
 * Shows a rebar bill of materials in three tabs (bending schedule, cutting plan and summary), all
 * built from one list of bars that the host supplies through SetBars. The window never reads the
 * model itself. It raises Read, PickInModel, SelectInModel, ShowHosts and CreateViews, and the
 * host answers with SetBars, SetStatus, SetBusy and Step. Regroup filters the bars by level,
 * rebuilds the rows, the report key, the totals and the selection, and then calls Fill, which
 * rebuilds the current page and the side panel from these fields. A cutting plan stores the key
 * and the settings it was made from, and Stale compares that key with the current one. The cutter
 * settings and the export folder are static, so every window in the process shares them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>Rebar BOM: the bar bending schedule, the cutting plan and a summary, all built from
/// one model read. Export writes the schedule to Excel; Create Drafting View hands the report on.</summary>
public sealed class RebarBomWindow
{
    /// <summary>
    /// Border colour for tables, cards and the tab underline; it is a Color rather than a Brush
    /// because each use wraps it in its own new brush.
    /// </summary>
    private static readonly Color Line = Color.FromRgb(0xD7, 0xE0, 0xEA);
    /// <summary>
    /// Background of the BBS row that is currently _selected.
    /// </summary>
    private static readonly Brush Pick = new SolidColorBrush(Color.FromRgb(0xEA, 0xF4, 0xFB));
    private static readonly Brush Ink = new SolidColorBrush(Color.FromRgb(0x34, 0x41, 0x4E));
    /// <summary>
    /// Background shared by warning tags, the out-of-date banner and the not-cut notice.
    /// </summary>
    private static readonly Brush WarnBack = new SolidColorBrush(Color.FromRgb(0xFB, 0xF1, 0xDE));
    /// <summary>
    /// Text colour for warnings, also used for the "Keep" label on kept offcuts in the band
    /// diagram.
    /// </summary>
    private static readonly Brush WarnText = new SolidColorBrush(Color.FromRgb(0x8A, 0x5A, 0x00));
    /// <summary>
    /// Static, so the export folder carries over to later windows in the same process; ExportExcel
    /// uses it as the start folder only while the directory still exists.
    /// </summary>
    private static string? _lastFolder;
    /// <summary>
    /// Turns host category names into English labels for the category dropdown. A name not found
    /// here is shown as it is on both sides of " · ", and ReadAgain recovers the original name from
    /// the text after " · ".
    /// </summary>
    private static readonly Dictionary<string, string> HostEnglish = new()
    {
        ["ฐานราก"] = "Foundation",
        ["เสา"] = "Column",
        ["คาน"] = "Beam",
        ["พื้น"] = "Floor",
        ["ผนัง"] = "Wall",
        ["บันได"] = "Stair",
    };

    /// <summary>The cutter setup outlives the window: stock, kerf and kept-offcut size are the
    /// detailer's choices, so a new read does not reset them.</summary>
    private static CutSettings _settings = CutSettings.Default;

    /// <summary>
    /// The outer window; its Body is replaced once in the constructor and disabled by SetBusy.
    /// </summary>
    private readonly GlassWindow _glass;
    private readonly string _project;
    private readonly TextBlock _status;
    /// <summary>
    /// Short read summary beside the Refresh button, rewritten by SetBars.
    /// </summary>
    private readonly TextBlock _readNote;
    private readonly Button _views;
    private readonly Button _excel;
    /// <summary>
    /// Holds the active tab's page; Fill replaces its content on every redraw.
    /// </summary>
    private readonly ContentControl _page;
    private readonly ContentControl _side;
    private readonly StackPanel _tabs;
    private readonly ComboBox _category;
    private readonly ComboBox _level;
    /// <summary>
    /// Widths for the 18 BBS columns, shared by header, rows and total row so they stay aligned.
    /// </summary>
    private readonly ResizableColumns _cols;
    private readonly IReadOnlyList<string> _categories;
    /// <summary>
    /// One entry per scope button, kept so PaintScopes can restyle all three when _scope changes.
    /// </summary>
    private readonly List<(string Key, string En, string Th, Button Button)> _scopes = new();
    /// <summary>
    /// Weight card at the right of the top bar; Regroup replaces its content on every read or level
    /// change.
    /// </summary>
    private readonly ContentControl _total = new() { VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// Sentinel first items of the two dropdowns; selections are compared with these exact strings,
    /// so any change must match the items added in the constructor and SetBars.
    /// </summary>
    private const string AllHosts = "All · ทั้งหมด";
    private const string AllLevels = "All levels · ทุกชั้น";
    /// <summary>
    /// Starts on "selection", matching the first scope button that PaintScopes highlights in the
    /// constructor.
    /// </summary>
    private string _scope = "selection";
    private string _tab = "bbs";

    // The read and what is built from it. A level filter only narrows what is shown; the
    // rows behind it keep their whole-model levels so the filter never erases a level.
    private IReadOnlyList<BomBar> _bars = Array.Empty<BomBar>();
    /// <summary>
    /// Placeholder scope text until the first SetBars replaces it.
    /// </summary>
    private string _scopeText = "ทั้งโมเดล";
    private DateTime _captured = DateTime.Now;
    /// <summary>
    /// Rows for the level-filtered bars; an empty list disables both footer buttons and makes every
    /// page show the "No rebar yet" note.
    /// </summary>
    private IReadOnlyList<BomRow> _rows = Array.Empty<BomRow>();
    /// <summary>
    /// Identity of the currently shown bar set from RebarBom.Key; Stale compares it with _planKey.
    /// </summary>
    private string _key = "";
    private IReadOnlyList<string> _notes = Array.Empty<string>();
    /// <summary>
    /// Row shown in the side panel and highlighted in the table; BbsRow compares it to rows by
    /// reference.
    /// </summary>
    private BomRow? _selected;
    private CutPlan? _plan;
    /// <summary>
    /// Key and settings captured by MakePlan, so later reads or edits to the static settings can
    /// mark the plan out of date without altering how it is drawn.
    /// </summary>
    private string _planKey = "";
    private CutSettings? _planSettings;
    private IReadOnlyList<string> _planProblems = Array.Empty<string>();
    /// <summary>
    /// Kept on the instance because Fill rebuilds the checkbox; without it the tick would be lost
    /// on every redraw.
    /// </summary>
    private bool _confirmed;
    /// <summary>
    /// Rebuilt by every CutPage and null until the Bar Cut tab has been shown once, which Keep
    /// checks before reading them.
    /// </summary>
    private TextBox? _kerf, _keep, _stockNew;

    /// <summary>
    /// Builds the fixed frame once (top bar, tab strip, side panel and footer), then calls Fill,
    /// which shows the empty-state notes until the host calls SetBars.
    /// </summary>
    public RebarBomWindow(string project, IReadOnlyList<string> categories, IntPtr owner)
    {
        _project = project;
        _categories = categories;
        _glass = new GlassWindow("Rebar BOM", "Bar bending schedule · cutting plan · Excel · Drafting View — รายการเหล็กเสริม BBS พร้อมรูปดัด · แผนตัดเหล็ก",
            "M6 3h8l4 4v14H6z M14 3v4h4 M12 11v6 M9 14h6", 1320, 820, owner, false);
        _glass.SetHeaderIcon(RibbonIcons.Draw("RebarBom"));
        // Floor on the window size so the 18-column table and the 270-pixel side panel still fit.
        _glass.Window.MinWidth = 980; _glass.Window.MinHeight = 560;

        _status = new TextBlock { FontSize = 12, VerticalAlignment = VerticalAlignment.Bottom, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
        _readNote = new TextBlock { FontSize = 12, Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(10, 0, 0, 0) };
        _views = BiButton(GlassWindow.PrimaryButton(""), "Create Drafting View", "สร้าง Drafting View", true);
        _excel = BiButton(GlassWindow.SecondaryButton("", false), "Export Excel", "ส่งออก Excel", false);
        _page = new ContentControl();
        _side = new ContentControl();
        _tabs = new StackPanel { Orientation = Orientation.Horizontal };
        // One width per BBS column in BbsHead's order, 18 in all; the -1 sits at index 15, the
        // Host column.
        _cols = new ResizableColumns("RebarBomWindow3",
            new double[] { 46, 52, 190, 92, 36, 58, 58, 58, 58, 84, 56, 78, 82, 56, 86, -1, 82, 150 }, false);

        // Scope — what the read looks at.
        var seg = new StackPanel { Orientation = Orientation.Horizontal };
        // Three scope buttons, each with its key, English and Thai captions and a tooltip note.
        foreach (var (key, en, th, note) in new[]
        {
            ("selection", "Selection", "เลือกบางส่วน", "เหล็กที่เลือกไว้ใน Revit หรือเหล็กใน Host ที่เลือก (เลือกทั้ง Host และเหล็ก = นับครั้งเดียว)"),
            ("category", "Category", "ตามหมวด", "เหล็กใน Host ของหมวดที่เลือก"),
            ("model", "Whole model", "ทั้งโมเดล", "Rebar ทุกเส้นในไฟล์ (รวม Area/Path Reinforcement · ไม่รวม Link)"),
        })
        {
            var b = new Button { Template = Flat(), Padding = new Thickness(12, 3, 12, 3), Cursor = System.Windows.Input.Cursors.Hand, ToolTip = note, Margin = new Thickness(2) };
            AutomationProperties.SetName(b, en);
            // Clicking the scope that is already active does nothing; any other scope is set and
            // read at once.
            b.Click += (_, _) => { if (_scope != key) { SetScope(key); ReadAgain(); } };
            _scopes.Add((key, en, th, b));
            seg.Children.Add(b);
        }

        var bar = new Border { Child = seg, Background = Kit.Brush("Faint"), CornerRadius = new CornerRadius(6), VerticalAlignment = VerticalAlignment.Bottom };
        var read = BiButton(Kit.Primary(""), "Pick from model", "เลือกจากโมเดล", true);
        read.ToolTip = "คลิก/ลากกรอบเลือกเหล็ก หรือ Host (ฐานราก เสา คาน พื้น ผนัง บันได) ในวิว → Finish = อ่านเหล็กที่เลือก";
        read.Margin = new Thickness(8, 0, 0, 0);
        // Only raises PickInModel; the host does the picking and later answers with SetBars.
        read.Click += (_, _) => PickInModel?.Invoke();
        // Items read "English · original" with AllHosts first. The dropdown stays disabled until
        // SetScope selects the category scope.
        _category = Kit.Dropdown(new[] { AllHosts }.Concat(categories.Select(c => (HostEnglish.TryGetValue(c, out var en) ? en : c) + " · " + c)).ToList(), AllHosts, 150);
        _category.IsEnabled = false;
        // A category change triggers a new read only under the category scope; under the other
        // scopes the dropdown is disabled anyway.
        _category.SelectionChanged += (_, _) => { if (_scope == "category") ReadAgain(); };
        AutomationProperties.SetName(_category, "Host category");
        _level = Kit.Dropdown(new List<string> { AllLevels }, AllLevels, 160);
        // A level change never reads the model again; Regroup only filters the bars already held.
        _level.SelectionChanged += (_, _) => Regroup();
        AutomationProperties.SetName(_level, "Level");
        var refresh = BiButton(Kit.Secondary("", false), "↻ Refresh", "อ่านใหม่", false);
        refresh.ToolTip = "อ่านเหล็กจากโมเดลอีกครั้ง (เหล็กเปลี่ยน = แผนตัดเดิมกลายเป็นแผนเก่า)";
        refresh.Click += (_, _) => ReadAgain();

        var controls = new WrapPanel { VerticalAlignment = VerticalAlignment.Bottom };
        controls.Children.Add(Label("Scope", "ขอบเขต"));
        controls.Children.Add(bar);
        controls.Children.Add(read);
        controls.Children.Add(Label("Category", "หมวด Host", gap: 14));
        controls.Children.Add(_category);
        controls.Children.Add(Label("Level", "ชั้น", gap: 14));
        controls.Children.Add(_level);
        refresh.Margin = new Thickness(10, 0, 0, 0);
        controls.Children.Add(refresh);
        controls.Children.Add(_readNote);

        // _total is docked right and added before the controls, so the WrapPanel of controls fills
        // the rest of the top bar.
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 8), LastChildFill = true };
        DockPanel.SetDock(_total, Dock.Right);
        top.Children.Add(_total);
        top.Children.Add(controls);
        // Styles the buttons once before the first show so the default "selection" button appears
        // active.
        PaintScopes();

        // Each tab button carries its key in Tag; Fill compares Tag with _tab to style it and to
        // choose the page.
        foreach (var (key, en, th) in new[] { ("bbs", "BBS", "ตารางดัดเหล็ก"), ("cut", "Bar Cut", "แผนตัดเหล็ก"), ("sum", "Summary", "สรุป") })
        {
            var t = new Button
            {
                Content = Bi(en, th, 13, align: HorizontalAlignment.Center), Tag = key,
                Padding = new Thickness(16, 5, 16, 5), FontSize = 13, Cursor = System.Windows.Input.Cursors.Hand,
                Background = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 2), BorderBrush = Brushes.Transparent,
            };
            AutomationProperties.SetName(t, en);
            // Switching tabs only redraws; the rows and the plan stay as they are.
            t.Click += (_, _) => { _tab = key; Fill(); };
            _tabs.Children.Add(t);
        }

        var side = new ScrollViewer { Content = _side, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

        var tabBorder = new Border { BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(0, 0, 0, 1), Child = _tabs, Margin = new Thickness(0, 0, 0, 10) };
        var sideBorder = new Border
        {
            Width = 270, Margin = new Thickness(12, 0, 0, 0),
            BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
            Background = new SolidColorBrush(Color.FromRgb(0xFA, 0xFB, 0xFC)), Padding = new Thickness(12), Child = side,
        };
        // DockPanel fills its last child, so _page must be added after top, tabs and side;
        // otherwise it would not take the remaining space.
        var page = new DockPanel();
        DockPanel.SetDock(top, Dock.Top);
        DockPanel.SetDock(tabBorder, Dock.Top);
        DockPanel.SetDock(sideBorder, Dock.Right);
        page.Children.Add(top);
        page.Children.Add(tabBorder);
        page.Children.Add(sideBorder);
        page.Children.Add(_page);
        _glass.Body = page;

        _excel.Click += (_, _) => ExportExcel();
        // A fresh Report is built at click time, so the views reflect the current level filter and
        // plan.
        _views.Click += (_, _) => CreateViews?.Invoke(Report());
        _glass.SetFooter(_status, _excel, _views);
        // Lets the host find out that this window is gone, since a closed WPF window cannot be
        // shown again.
        _glass.Window.Closed += (_, _) => IsClosed = true;
        Fill();
    }

    public Window Window => _glass.Window;
    public bool IsClosed { get; private set; }

    public void Show() => _glass.Show();
    /// <summary>
    /// Restores a minimized window first, because Activate alone leaves it minimized.
    /// </summary>
    public void Activate()
    {
        if (_glass.Window.WindowState == WindowState.Minimized) _glass.Window.WindowState = WindowState.Normal;
        _glass.Window.Activate();
    }
    public void Close() => _glass.Close();

    /// <summary>scope key + host category (or "")</summary>
    public event Action<string, string>? Read;
    public event Action? PickInModel;

    /// <summary>
    /// Public so the host can switch the scope, for example after a pick, without raising Read;
    /// only the scope buttons both set and read.
    /// </summary>
    public void SetScope(string key)
    {
        _scope = key;
        PaintScopes();
        // The category dropdown is usable only under the category scope.
        _category.IsEnabled = key == "category";
    }

    /// <summary>
    /// Rebuilds each button's content as well as its colours, because the Thai sub-line needs the
    /// onDark brush on the filled background.
    /// </summary>
    private void PaintScopes()
    {
        foreach (var (key, en, th, b) in _scopes)
        {
            bool on = key == _scope;
            b.Background = on ? Kit.Brush("Main") : Brushes.Transparent;
            b.Foreground = on ? Brushes.White : Kit.Brush("Ink");
            b.Content = Bi(en, th, 12.5, onDark: on, align: HorizontalAlignment.Center);
        }
    }

    /// <summary>Hides the window while a step happens in the model, and brings it back after.</summary>
    public void Step(bool aside)
    {
        // Hiding returns at once; showing also calls Activate so the window comes back in front
        // and un-minimized.
        if (aside) { _glass.Window.Hide(); return; }
        _glass.Window.Show();
        Activate();
    }

    /// <summary>Element ids of the rows picked here.</summary>
    public event Action<IReadOnlyList<long>>? SelectInModel;

    /// <summary>The hosts of the rows picked here.</summary>
    public event Action<IReadOnlyList<long>>? ShowHosts;

    public event Action<BomReport>? CreateViews;

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        _status.Foreground = problem ? Kit.Brush("DangerText") : Kit.Brush("Mute");
    }

    /// <summary>
    /// Disables the whole body during a read. The footer buttons come back only when rows exist,
    /// the same rule Regroup applies.
    /// </summary>
    public void SetBusy(bool busy)
    {
        _glass.Body.IsEnabled = !busy;
        _views.IsEnabled = _excel.IsEnabled = !busy && _rows.Count > 0;
    }

    /// <summary>
    /// Sends the scope and the host category, which is the text after the last " · " of the chosen
    /// item, e.g. "Column · X" gives "X". Any other scope, or AllHosts, sends an empty string.
    /// </summary>
    private void ReadAgain() => Read?.Invoke(_scope, _scope == "category" && _category.SelectedItem is string c && c != AllHosts
        ? c[(c.LastIndexOf(" · ", StringComparison.Ordinal) + 3)..] : "");

    /// <summary>A new read rebuilds the level choice from the levels it holds.</summary>
    public void SetBars(IReadOnlyList<BomBar> bars, string scopeText, int elements, IReadOnlyList<string> notes)
    {
        _bars = bars;
        _scopeText = scopeText;
        _captured = DateTime.Now;
        _notes = notes;
        var levels = new List<string> { AllLevels };
        levels.AddRange(bars.Select(b => b.Level.Length == 0 ? "ไม่มีชั้น (Unassigned)" : b.Level)
            .Distinct().OrderBy(l => l == "ไม่มีชั้น (Unassigned)").ThenBy(l => l, StringComparer.Ordinal));
        string was = _level.SelectedItem as string ?? "";
        // Replacing ItemsSource and setting SelectedItem can fire SelectionChanged, which itself
        // calls Regroup; the explicit Regroup below still runs so the rows always follow the new
        // bars.
        _level.ItemsSource = levels;
        _level.SelectedItem = levels.Contains(was) ? was : AllLevels;
        // For example, 12 elements and 340 bars with three notes give "12 sets · 340 bars · note1
        // · note2"; only the first two notes are shown here, and SumPage lists them all.
        _readNote.Text = $"{elements:#,0} sets · {bars.Count:#,0} bars"
            + (notes.Count > 0 ? " · " + string.Join(" · ", notes.Take(2)) : "");
        Regroup();
    }

    /// <summary>Rows, totals and the status all follow the level choice together.</summary>
    private void Regroup()
    {
        string level = _level.SelectedItem as string ?? AllLevels;
        var shown = level == AllLevels ? _bars
            : _bars.Where(b => (b.Level.Length == 0 ? "ไม่มีชั้น (Unassigned)" : b.Level) == level).ToList();
        // Rows and key come from the filtered bars only, so changing the level after planning
        // changes _key and marks the plan Stale.
        _rows = RebarBom.Rows(shown);
        _key = RebarBom.Key(shown);
        // The rows are new objects, so the previous selection is found again by Key; if it is
        // gone, the first row is selected, or none when the list is empty.
        _selected = _selected is { } s ? _rows.FirstOrDefault(r => r.Key == s.Key) : null;
        _selected ??= _rows.FirstOrDefault();
        var total = RebarBom.Total(_rows);
        // Bars without a length are reported separately and left out of the metres and kilograms,
        // which are therefore partial totals.
        SetStatus(_rows.Count == 0
            ? "No rebar in this scope · ไม่พบเหล็กในขอบเขตนี้"
            : $"Total {total.Bars:#,0} bars · {total.Metres:#,0.000} m · {total.Kg:#,0.000} kg"
                + (total.Unmeasured > 0 ? $" · {total.Unmeasured} without length (ไม่มีความยาว)" : ""));
        _total.Content = TotalBlock(total, _rows);
        _views.IsEnabled = _excel.IsEnabled = _rows.Count > 0;
        Fill();
    }

    /// <summary>
    /// Adds the chosen level to the read's scope text, e.g. "Whole model · ชั้น L2"; AllLevels adds
    /// nothing.
    /// </summary>
    private string ScopeText => _scopeText + ((_level.SelectedItem as string) is { } l && l != AllLevels ? " · ชั้น " + l : "");
    /// <summary>
    /// False while no plan exists; true once the shown bar set no longer matches the set the plan
    /// was made from.
    /// </summary>
    private bool Stale => _plan is not null && _planKey != _key;
    /// <summary>
    /// Snapshot handed to the Excel export and to CreateViews; it carries the Stale flag and the
    /// plan's own settings rather than the current ones.
    /// </summary>
    private BomReport Report() => new(_project, ScopeText, _captured, _key, _rows, _plan, _planSettings, Stale, _planProblems);

    /// <summary>
    /// Every page and side panel is rebuilt from fields, so each handler changes state first and
    /// then calls this. The Bar Cut tab caption gains a warning mark while the plan is stale.
    /// </summary>
    private void Fill()
    {
        foreach (Button t in _tabs.Children)
        {
            bool on = (string)t.Tag == _tab;
            t.BorderBrush = on ? Kit.Brush("Main") : Brushes.Transparent;
            t.Foreground = on ? Kit.Brush("Main") : Kit.Brush("Mute");
            t.FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal;
            if ((string)t.Tag == "cut")
                t.Content = Bi(Stale ? "Bar Cut ⚠" : "Bar Cut", "แผนตัดเหล็ก", 13, align: HorizontalAlignment.Center);
        }
        _page.Content = _tab switch { "cut" => CutPage(), "sum" => SumPage(), _ => BbsPage() };
        FillSide();
    }

    // ———— BBS page ——————————————————————————————————————————————————————————

    private FrameworkElement BbsPage()
    {
        if (_rows.Count == 0) return Note("No rebar yet — choose a scope or Pick from model · ยังไม่มีเหล็ก — เลือกขอบเขตหรือเลือกจากโมเดล");
        // How many of the A–D columns to show, between 1 and 4. For example, if no row has more
        // than two dimensions, only A and B stay visible and C and D are hidden.
        int widest = Math.Min(4, Math.Max(1, _rows.Max(r => r.Dims.Count)));
        for (int i = 0; i < 4; i++) _cols.Show(5 + i, i < widest);
        var rows = new StackPanel();
        foreach (var r in _rows) rows.Children.Add(BbsRow(r));
        var total = RebarBom.Total(_rows);
        rows.Children.Add(TotalRow(total));

        var table = new Border
        {
            BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), ClipToBounds = true,
            Child = _cols.Sheet(BbsHead(), new ScrollViewer { Content = rows, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, Fill),
        };
        var page = new DockPanel();
        // The English line mentions dimensions past D only when some row has more than four.
        var guide = NoteBi(
            "Shapes not to scale · lengths along the bar centreline · weights TIS 20 / 24 · click a row = details · double-click = select in model"
            + (_rows.Any(r => r.Dims.Count > 4) ? " · dimensions past D at the right" : ""),
            "รูปดัดไม่ใช่มาตราส่วน · ความยาวตามแกนเหล็กในโมเดล (รวมส่วนโค้งและขอ) · น้ำหนักจาก มอก. 20 / 24 · คลิกแถว = ดูรายละเอียด · ดับเบิลคลิก = เลือกในโมเดล");
        DockPanel.SetDock(guide, Dock.Bottom);
        page.Children.Add(guide);
        page.Children.Add(table);
        return page;
    }

    private FrameworkElement BbsHead()
    {
        var cells = new[]
        {
            ("Code", "รหัส"), ("Mark", "เลขเหล็ก"), ("Shape", "รูปดัด"), ("Bar", "เหล็ก"), ("Ø", "มม."),
            ("A", "มม."), ("B", "มม."), ("C", "มม."), ("D", "มม."), ("Hook", "ต้น / ท้าย"),
            ("Qty", "จำนวน"), ("L/bar (m)", "ยาว/เส้น"), ("Total (m)", "ยาวรวม"), ("kg/m", "กก./ม."),
            ("Weight (kg)", "น้ำหนัก"), ("Host", "ชิ้นงาน"), ("Level", "ชั้น"), ("Status", "สถานะ"),
        }.Select((t, i) =>
        {
            // Columns 0–3 (code, mark, shape, bar) and 15–17 (host, level, status) are text and
            // align left; the numeric columns between them align right.
            var align = i is <= 3 or >= 15 ? HorizontalAlignment.Left : HorizontalAlignment.Right;
            return Cell(Bi(t.Item1, t.Item2, 12, align: align), align);
        }).ToList();
        var grid = _cols.Header(cells, Fill);
        grid.Height = 40;
        return new Border { Background = new SolidColorBrush(Color.FromRgb(0xF7, 0xF9, 0xFC)), BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(0, 0, 0, 1), Child = grid };
    }

    /// <summary>
    /// One table row. Cells go into the shared column grid by index, so the indices must match
    /// BbsHead's order.
    /// </summary>
    private FrameworkElement BbsRow(BomRow r)
    {
        var g = _cols.Grid();
        Place(g, 0, Words(r.Code, bold: true));
        Place(g, 1, Words(string.Join(", ", r.Marks)));
        Place(g, 2, Bend(r, 180, 60));
        Place(g, 3, Words(r.BarType + (r.Grade.Length > 0 ? "\n" + r.Grade : ""), size: 11.5));
        Place(g, 4, Mono(r.DiameterMm.ToString("0.#", CultureInfo.InvariantCulture)), HorizontalAlignment.Right);
        // All four dimension cells are filled even when BbsPage hides some of those columns.
        for (int i = 0; i < 4; i++) Place(g, 5 + i, Mono(RebarBom.Dim(r, i)), HorizontalAlignment.Right);
        Place(g, 9, Mono(RebarBom.Hooks(r)), HorizontalAlignment.Right);
        Place(g, 10, Mono(r.Quantity.ToString("#,0", CultureInfo.InvariantCulture)), HorizontalAlignment.Right);
        // Uses the single length when EachMm is set; otherwise shows a min–max range in metres,
        // e.g. 1200 and 3450 mm give "1.20–3.45", or a dash when MinMm is not positive.
        Place(g, 11, Mono(r.EachMm is { } e ? (e / 1000).ToString("0.000", CultureInfo.InvariantCulture)
            : r.MinMm > 0 ? $"{r.MinMm / 1000:0.00}–{r.MaxMm / 1000:0.00}" : "–"), HorizontalAlignment.Right);
        // A leading "*" marks a partial total (only the measured bars) when the row has no full
        // TotalM; the weight column below follows the same rule.
        Place(g, 12, Mono(r.TotalM is { } t ? t.ToString("#,0.000", CultureInfo.InvariantCulture) : "*" + r.MeasuredM.ToString("#,0.000", CultureInfo.InvariantCulture)), HorizontalAlignment.Right);
        Place(g, 13, Mono(r.KgPerM.ToString("0.000", CultureInfo.InvariantCulture)), HorizontalAlignment.Right);
        Place(g, 14, Mono(r.Kg is { } k ? k.ToString("#,0.000", CultureInfo.InvariantCulture) : "*" + r.MeasuredKg.ToString("#,0.000", CultureInfo.InvariantCulture)), HorizontalAlignment.Right);
        // First line lists up to four hosts plus a count, e.g. six hosts give "a, b, c, d +2";
        // second line lists the row's categories.
        Place(g, 15, Words(string.Join(", ", r.Hosts.Take(4)) + (r.Hosts.Count > 4 ? $" +{r.Hosts.Count - 4}" : "") + "\n" + string.Join(", ", r.Categories), size: 11.5));
        Place(g, 16, Words(string.Join(", ", r.Levels.Take(2)) + (r.Levels.Count > 2 ? $" +{r.Levels.Count - 2}" : ""), size: 11.5));
        Place(g, 17, Status(r));
        var b = new Border { Child = g, Padding = new Thickness(0, 4, 0, 4), Cursor = System.Windows.Input.Cursors.Hand, Background = r == _selected ? Pick : Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xEE, 0xF2, 0xF6)), BorderThickness = new Thickness(0, 0, 0, 1) };
        AutomationProperties.SetName(b, $"Row {r.Code} {r.BarType} {r.Quantity} bars");
        // The second press of a double-click is skipped here so the row is not reselected and
        // redrawn on top of the model selection.
        b.MouseLeftButtonUp += (_, e) => { if (e.ClickCount > 1) return; _selected = r; Fill(); };
        // WPF counts clicks on the press, so a double-click is caught on MouseLeftButtonDown with
        // ClickCount 2; a single click selects on release above.
        b.MouseLeftButtonDown += (_, e) => { if (e.ClickCount == 2) SelectInModel?.Invoke(r.ElementIds); };
        return b;
    }

    private FrameworkElement TotalRow(BomTotal total)
    {
        var g = _cols.Grid();
        Place(g, 0, Bi("Total", "รวม", 12.5, bold: true), HorizontalAlignment.Left);
        Place(g, 10, Mono(total.Bars.ToString("#,0", CultureInfo.InvariantCulture), bold: true), HorizontalAlignment.Right);
        Place(g, 12, Mono(total.Metres.ToString("#,0.000", CultureInfo.InvariantCulture), bold: true), HorizontalAlignment.Right);
        Place(g, 14, Mono(total.Kg.ToString("#,0.000", CultureInfo.InvariantCulture), bold: true), HorizontalAlignment.Right);
        if (total.Unmeasured > 0) Place(g, 17, Words($"* {total.Unmeasured} without length · ไม่มีความยาว", size: 11.5), HorizontalAlignment.Left);
        return new Border { Child = g, Padding = new Thickness(0, 7, 0, 7), Background = new SolidColorBrush(Color.FromRgb(0xF1, 0xF4, 0xF8)) };
    }

    /// <summary>
    /// Green "OK" tag when the row has no warnings; otherwise all warnings joined in one amber tag.
    /// </summary>
    private static FrameworkElement Status(BomRow r) => r.Warnings.Count == 0
        ? Tag("OK · ครบ", false)
        : Tag(string.Join(" · ", r.Warnings), true);

    private static Border Tag(string text, bool warn) => new()
    {
        CornerRadius = new CornerRadius(4), Padding = new Thickness(6, 1, 6, 1), HorizontalAlignment = HorizontalAlignment.Left,
        Background = warn ? WarnBack : new SolidColorBrush(Color.FromRgb(0xE6, 0xF4, 0xEC)),
        Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = warn ? WarnText : new SolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57)), TextWrapping = TextWrapping.Wrap },
    };

    /// <summary>
    /// The Bar Cut tab gets the demand and plan panel; the other tabs show details of the selected
    /// row or a prompt when none is selected.
    /// </summary>
    private void FillSide()
    {
        var side = new StackPanel();
        if (_tab == "cut") { _side.Content = CutSide(); return; }
        var r = _selected;
        if (r is null) { _side.Content = Note("Click a row to see its shape · คลิกแถวในตารางเพื่อดูรูปดัด"); return; }
        var head = new DockPanel();
        var status = Status(r);
        DockPanel.SetDock(status, Dock.Right);
        head.Children.Add(status);
        head.Children.Add(new TextBlock { Text = r.Code, FontSize = 18, FontWeight = FontWeights.SemiBold });
        side.Children.Add(head);
        side.Children.Add(new TextBlock { Text = $"{r.BarType} · {r.Quantity:#,0} bars · {r.ShapeName}", Foreground = Kit.Brush("Mute"), FontSize = 12, Margin = new Thickness(0, 2, 0, 8) });
        side.Children.Add(BigBend(r));
        var facts = new Grid { Margin = new Thickness(0, 8, 0, 0) };
        facts.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });
        facts.ColumnDefinitions.Add(new ColumnDefinition());
        // Adds one caption and value pair as a new auto-height row of the two-column facts grid.
        void Row(string k, string th, string v)
        {
            int i = facts.RowDefinitions.Count;
            facts.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cap = Bi(k, th, 12);
            cap.Margin = new Thickness(0, 2, 0, 2);
            var val = new TextBlock { Text = v, FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
            Grid.SetRow(cap, i); Grid.SetRow(val, i); Grid.SetColumn(val, 1);
            facts.Children.Add(cap); facts.Children.Add(val);
        }
        // Lists every dimension, including those past D that the table has no column for.
        for (int i = 0; i < r.Dims.Count; i++) Row(RebarBom.Letter(i) + " (mm)", "มม.", RebarBom.Dim(r, i));
        Row("Hook", "ขอ ต้น / ท้าย", RebarBom.Hooks(r));
        // A range is shown when the row has no single per-bar length; unlike the table cell, this
        // path does not fall back to a dash.
        Row("Length / bar", "ยาว/เส้น", r.EachMm is { } e ? $"{e / 1000:0.000} m" : $"{r.MinMm / 1000:0.000}–{r.MaxMm / 1000:0.000} m");
        Row("Total length", "ยาวรวม", r.TotalM is { } tm ? $"{tm:#,0.000} m" : $"partial {r.MeasuredM:#,0.000} m");
        Row("Weight", "น้ำหนัก", r.Kg is { } k ? $"{k:#,0.000} kg" : $"partial {r.MeasuredKg:#,0.000} kg");
        Row("kg/m", "กก./ม.", $"{r.KgPerM:0.000} ({r.KgSource})");
        Row("Host", "ชิ้นงาน", string.Join(", ", r.Hosts.Take(8)) + (r.Hosts.Count > 8 ? $" +{r.Hosts.Count - 8}" : ""));
        Row("Level", "ชั้น", string.Join(", ", r.Levels));
        Row("Mark", "เลขเหล็ก", r.Marks.Count == 0 ? "–" : string.Join(", ", r.Marks));
        side.Children.Add(facts);
        var actions = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        var select = BiButton(Kit.Primary(""), "Select in model", "เลือกในโมเดล", true);
        select.ToolTip = "เลือกเหล็กทุกชุดของแถวนี้ใน Revit";
        select.Click += (_, _) => SelectInModel?.Invoke(r.ElementIds);
        var host = BiButton(Kit.Secondary("", false), "Go to host", "ไปยัง Host", false);
        host.Margin = new Thickness(8, 0, 0, 0);
        host.ToolTip = "เลือกและซูมไปที่ Host ของแถวนี้";
        // Sends the distinct positive host ids of the row's bars; ids of zero or below are
        // dropped.
        host.Click += (_, _) => ShowHosts?.Invoke(r.Bars.Select(c => c.HostId).Where(i => i > 0).Distinct().ToList());
        actions.Children.Add(select);
        actions.Children.Add(host);
        side.Children.Add(actions);
        side.Children.Add(new TextBlock { Text = "Element IDs", Foreground = Kit.Brush("Mute"), FontSize = 12, Margin = new Thickness(0, 12, 0, 2) });
        // Shows at most 50 ids, followed by "…" when there are more.
        var ids = Kit.Field(string.Join(", ", r.ElementIds.Take(50)) + (r.ElementIds.Count > 50 ? " …" : ""), 240);
        ids.IsReadOnly = true;
        side.Children.Add(ids);
        _side.Content = side;
    }

    /// <summary>The side-panel sketch: each dimension labelled with its letter, set off on the
    /// outside of its segment.</summary>
    private static FrameworkElement BigBend(BomRow r)
    {
        var canvas = new Canvas { Width = 240, Height = 170, Background = Brushes.White };
        var pts = r.Outline;
        if (pts.Count < 2)
        {
            canvas.Children.Add(new TextBlock { Text = "No shape · ไม่มีรูปดัด", Foreground = Kit.Brush("Mute") });
            return canvas;
        }
        double w = pts.Max(p => p.Item1), h = pts.Max(p => p.Item2);
        double k = Math.Min(180 / Math.Max(w, 1e-6), h < 1e-6 ? double.MaxValue : 110 / h);
        double ox = (240 - w * k) / 2, oy = (170 + h * k) / 2;
        // Canvas Y grows downward, so outline Y is subtracted from oy to keep the shape the right
        // way up.
        Point P((double X, double Y) p) => new(ox + p.X * k, oy - p.Y * k);
        var line = new Polyline { Stroke = Ink, StrokeThickness = 3, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        foreach (var p in pts) line.Points.Add(P(p));
        canvas.Children.Add(line);
        // Centre of the drawn points; each label is pushed away from it, onto the outside of its
        // segment.
        var mid = new Point(pts.Average(p => P(p).X), pts.Average(p => P(p).Y));
        int segment = 0;
        // When HookStart is positive, the first outline segment is skipped, so letter A goes on
        // the second one. The loop stops at the end of the outline or of the dimensions, whichever
        // comes first.
        for (int i = r.HookStart > 0 ? 1 : 0; i < pts.Count - 1 && segment < r.Dims.Count; i++, segment++)
        {
            var a = P(pts[i]); var b = P(pts[i + 1]);
            var m = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
            // Unit normal of the segment, turned 90 degrees from its direction.
            double nx = -dy / len, ny = dx / len;
            // If the normal points toward the centre, it is flipped so the label lands outside the
            // shape.
            if (nx * (m.X - mid.X) + ny * (m.Y - mid.Y) < 0) { nx = -nx; ny = -ny; }
            var mark = new TextBlock { Text = RebarBom.Letter(segment) + " " + RebarBom.Dim(r, segment), FontSize = 11.5, Foreground = Kit.Brush("Mute") };
            mark.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Labels sit 14 pixels off the midpoint and are clamped so they stay fully inside the
            // canvas.
            Canvas.SetLeft(mark, Math.Clamp(m.X + nx * 14 - mark.DesiredSize.Width / 2, 0, 240 - mark.DesiredSize.Width));
            Canvas.SetTop(mark, Math.Clamp(m.Y + ny * 14 - mark.DesiredSize.Height / 2, 0, 170 - mark.DesiredSize.Height));
            canvas.Children.Add(mark);
        }
        return new Border { Child = canvas, BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), HorizontalAlignment = HorizontalAlignment.Left };
    }

    /// <summary>The table-cell sketch: each dimension written beside its own segment.</summary>
    private static FrameworkElement Bend(BomRow r, double w, double h)
    {
        // ClipToBounds is off so labels clamped a few pixels past the edges below still show.
        var canvas = new Canvas { Width = w, Height = h, ClipToBounds = false };
        var pts = r.Outline;
        if (pts.Count < 2) return canvas;
        double bw = pts.Max(p => p.Item1), bh = pts.Max(p => p.Item2);
        double k = Math.Min((w - 30 - 14) / Math.Max(bw, 1e-6), bh < 1e-6 ? double.MaxValue : (h - 30) / bh);
        double ox = (w - bw * k) / 2, oy = (h + bh * k) / 2;
        Point P((double X, double Y) p) => new(ox + p.X * k, oy - p.Y * k);
        var line = new Polyline { Stroke = Ink, StrokeThickness = 1.8, StrokeLineJoin = PenLineJoin.Round, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
        foreach (var p in pts) line.Points.Add(P(p));
        canvas.Children.Add(line);
        var c = new Point(pts.Average(p => P(p).X), pts.Average(p => P(p).Y));
        int segment = 0;
        for (int i = r.HookStart > 0 ? 1 : 0; i < pts.Count - 1 && segment < r.Dims.Count; i++, segment++)
        {
            var a = P(pts[i]); var b = P(pts[i + 1]);
            var m = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            double dx = b.X - a.X, dy = b.Y - a.Y, len = Math.Max(1e-6, Math.Sqrt(dx * dx + dy * dy));
            double nx = -dy / len, ny = dx / len;
            // Also flips when the side is undecided and the normal points down on screen. For a
            // single straight bar drawn left to right, the normal is (0, 1) and its midpoint is
            // the centre, so the flip puts the label above the bar.
            if (nx * (m.X - c.X) + ny * (m.Y - c.Y) < 0 || Math.Abs(nx * (m.X - c.X) + ny * (m.Y - c.Y)) < 1e-6 && ny > 0) { nx = -nx; ny = -ny; }
            var mark = new TextBlock { Text = RebarBom.Dim(r, segment), FontSize = 11, Foreground = Ink };
            mark.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Set off by half the label's width beside an upright segment, half its height
            // beside a level one.
            double mw = mark.DesiredSize.Width, mh = mark.DesiredSize.Height;
            double gap = Math.Abs(nx) > 0.7 ? 3 + mw / 2 : 2 + mh / 2;
            // The clamp allows 2 pixels of overhang left and right and 3 above and below, which
            // the unclipped canvas shows.
            Canvas.SetLeft(mark, Math.Clamp(m.X + nx * gap - mw / 2, -2, w - mw + 2));
            Canvas.SetTop(mark, Math.Clamp(m.Y + ny * gap - mh / 2, -3, h - mh + 3));
            canvas.Children.Add(mark);
        }
        return canvas;
    }

    // ———— Cutting plan ———————————————————————————————————————————————————————

    private FrameworkElement CutPage()
    {
        var page = new StackPanel();
        if (_rows.Count == 0) return Note("No rebar yet — choose a scope or Pick from model · ยังไม่มีเหล็ก — เลือกขอบเขตหรือเลือกจากโมเดล");
        if (Stale) page.Children.Add(new Border { Background = WarnBack, CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 8),
            Child = new TextBlock { Text = "This plan is out of date — the bars changed after it was made; press Plan cuts again · แผนตัดนี้เป็นแผนเก่า เหล็กเปลี่ยนหลังจัดแผน กด จัดแผนตัด ใหม่", Foreground = WarnText, TextWrapping = TextWrapping.Wrap } });

        var stock = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        // Each stock length is a chip whose action removes it; the removal is ignored while it is
        // the only length left.
        foreach (var s in _settings.Stock)
        {
            var chip = Kit.Chip($"{s.LengthMm:#,0} มม.", () =>
            {
                // Settings are replaced through a record copy rather than changed in place, so the
                // copy held in _planSettings keeps the values the plan was made with.
                if (_settings.Stock.Count > 1) { _settings = _settings with { Stock = _settings.Stock.Where(x => x != s).ToList() }; Fill(); }
            });
            chip.Margin = new Thickness(0, 0, 6, 0);
            stock.Children.Add(chip);
        }
        _stockNew = Kit.Field("", 70);
        _stockNew.ToolTip = "ความยาวเหล็กเต็มเส้น (มม.) เช่น 6000";
        AutomationProperties.SetName(_stockNew, "เพิ่มความยาวเหล็กเต็มเส้น");
        var add = Kit.Secondary("＋", false);
        add.Margin = new Thickness(4, 0, 0, 0);
        add.Click += (_, _) =>
        {
            // Accepts lengths of 1000 mm or more that are not within 0.5 mm of an existing one;
            // the list is kept sorted by length.
            if (Num(_stockNew) is { } v && v >= 1000 && !_settings.Stock.Any(s => Math.Abs(s.LengthMm - v) < 0.5))
            {
                // Fill rebuilds the kerf and offcut boxes from _settings, so their typed values
                // are taken in first or they would be lost.
                Keep();
                _settings = _settings with { Stock = _settings.Stock.Append(new CutStock(v, null)).OrderBy(s => s.LengthMm).ToList() };
                Fill();
            }
        };
        stock.Children.Add(_stockNew);
        stock.Children.Add(add);
        page.Children.Add(Line2("Stock length", "เหล็กเต็มเส้น", stock));

        // NumberBox returns the text box with its surrounding frame in Tag; the frame is what goes
        // into the layout.
        _kerf = NumberBox(_settings.Kerf, "สูญเสียต่อรอยตัด");
        _keep = NumberBox(_settings.KeepOffcut, "เศษที่เก็บได้ขั้นต่ำ");
        var loss = new WrapPanel();
        loss.Children.Add(Label("Kerf", "รอยตัด"));
        loss.Children.Add(((FrameworkElement)_kerf.Tag));
        loss.Children.Add(Label("Keep offcut ≥", "เก็บเศษ", gap: 12));
        loss.Children.Add(((FrameworkElement)_keep.Tag));
        page.Children.Add(Line2("Cut", "ตัด", loss));

        var confirm = Kit.Check("", _confirmed);
        confirm.Content = Bi("Use the model length as the cut length (rounded up to mm)", "ยืนยันใช้ความยาวโมเดลเป็นความยาวตัด · ความยาวตามแกนเหล็กในโมเดล (รวมส่วนโค้งและขอ) · ปัดขึ้นเป็น มม.");
        AutomationProperties.SetName(confirm, "Use the model length as the cut length");
        confirm.Checked += (_, _) => _confirmed = true;
        confirm.Unchecked += (_, _) => _confirmed = false;
        var plan = BiButton(Kit.Primary(""), "Plan cuts", "จัดแผนตัด", true);
        plan.Margin = new Thickness(12, 0, 0, 0);
        plan.Click += (_, _) =>
        {
            // Planning is refused until the cut-length box is ticked; the refusal is shown in the
            // status line only.
            if (!_confirmed) { SetStatus("Tick the cut-length confirmation first · ติ๊กยืนยันความยาวตัดก่อนจัดแผน", problem: true); return; }
            Keep();
            MakePlan();
        };
        var actions = new WrapPanel { Margin = new Thickness(0, 4, 0, 10) };
        actions.Children.Add(confirm);
        actions.Children.Add(plan);
        page.Children.Add(actions);

        if (_plan is { } pl) page.Children.Add(Diagram(pl));
        else page.Children.Add(NoteBi("Set the stock and press Plan cuts — each size and grade on its own, nothing spliced",
            "ตั้งค่าแล้วกด จัดแผนตัด — แยกตามขนาด/เกรด ไม่ต่อทาบให้เอง"));
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>Takes the kerf and offcut boxes into the cutter setup; trims, goal and offcut
    /// stock are reset. Called before every plan and every stock length added.</summary>
    private void Keep()
    {
        if (_kerf is null) return;
        _settings = _settings with { StartTrim = 0, EndTrim = 0, Goal = CutGoal.FewestBars, Offcuts = null,
            Kerf = Math.Max(0, Num(_kerf) ?? _settings.Kerf),
            KeepOffcut = Math.Max(0, Num(_keep!) ?? _settings.KeepOffcut) };
    }

    /// <summary>
    /// Plans the current, level-filtered rows and checks the result against the same demands. It
    /// saves the key and settings so Stale and Band use the plan's own, then reports the piece
    /// count, new bars, uncut pieces and time. The status is marked as a problem if the check found
    /// anything or any piece was left uncut.
    /// </summary>
    private void MakePlan()
    {
        var demands = BarCut.Demands(_rows);
        var watch = Stopwatch.StartNew();
        _plan = BarCut.Plan(demands, _settings);
        _planProblems = BarCut.Check(_plan, demands, _settings);
        _planKey = _key; _planSettings = _settings;
        SetStatus($"Planned {demands.Count:#,0} pieces · {_plan.NewBars:#,0} new bars · {_plan.Unfulfilled.Count} not cut · {watch.ElapsedMilliseconds} ms"
            + (_planProblems.Count > 0 ? " · check failed: " + _planProblems[0] : ""),
            problem: _planProblems.Count > 0 || _plan.Unfulfilled.Count > 0);
        Fill();
    }

    private FrameworkElement Diagram(CutPlan plan)
    {
        var page = new StackPanel();
        // Four headline cards; utilization shows "n.a." when the plan gives none.
        var summary = new UniformGrid4();
        summary.Add("New bars", "เส้นใหม่", plan.NewBars.ToString("#,0", CultureInfo.InvariantCulture));
        summary.Add("Utilization", "ใช้ประโยชน์", plan.Utilization is { } u ? u.ToString("P1", CultureInfo.InvariantCulture) : "n.a.");
        summary.Add("Kept offcuts", "เศษเก็บ", $"{plan.KeptPieces} pcs · {plan.KeptMm / 1000:#,0.00} m");
        summary.Add("Scrap", "เศษทิ้ง", $"{plan.ScrapMm / 1000:#,0.00} m");
        page.Children.Add(summary.Element);
        // Uncut pieces are grouped by code, group and length, and up to six groups are listed. For
        // example, three uncut 12500 mm pieces of one code read "code group 12,500 × 3".
        if (plan.Unfulfilled.Count > 0) page.Children.Add(new Border { Background = WarnBack, CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 8, 0, 0),
            Child = new TextBlock { Foreground = WarnText, TextWrapping = TextWrapping.Wrap,
                Text = "Not cut " + plan.Unfulfilled.Count + " pcs — longer than any stock or stock ran out, nothing spliced · ตัดไม่ได้ (ยาวเกินเหล็กเต็มเส้น — ไม่ต่อทาบให้เอง): "
                    + string.Join(" · ", plan.Unfulfilled.GroupBy(d => (d.Code, d.Group, d.LengthMm))
                        .Take(6).Select(g => $"{g.Key.Code} {BarCut.GroupName(g.Key.Group)} {g.Key.LengthMm:#,0} × {g.Count()}")) } });

        // One scale for every stock length.
        double longest = plan.Patterns.Count == 0 ? 1 : plan.Patterns.Max(p => p.InputMm);
        // A piece's colour comes from its code's position in the current rows; a code not found
        // there (-1) gets colour 0.
        var codes = _rows.Select(r => r.Code).ToList();
        foreach (var group in plan.Patterns.GroupBy(p => p.Group))
        {
            page.Children.Add(new TextBlock { Text = BarCut.GroupName(group.Key), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 12, 0, 4) });
            foreach (var p in group) page.Children.Add(Band(p, longest, codes));
        }
        var legend = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        legend.Children.Add(NoteBi("Circle = BBS code · number = piece length (mm) · colour by code · yellow dashed = kept offcut · grey hatch = scrap · a plan found, not claimed the best",
            "วงกลม = Code ในแท็บ BBS · ตัวเลข = ความยาวชิ้น (มม.) · เหลืองขอบประ = เศษเก็บ · เทาลาย = เศษทิ้ง"));
        page.Children.Add(legend);
        return page;
    }

    /// <summary>
    /// One horizontal band for a cutting pattern at 760 / longest pixels per mm. For example, with
    /// longest 12000 a 6000 mm stock bar is 380 pixels wide. The extra 90 pixels hold the cut
    /// count.
    /// </summary>
    private FrameworkElement Band(CutPattern p, double longest, List<string> codes)
    {
        double k = 760 / longest;
        // Draws trims from the settings the plan was made with, falling back to the current ones.
        var settings = _planSettings ?? _settings;
        var canvas = new Canvas { Width = p.InputMm * k + 90, Height = 28, HorizontalAlignment = HorizontalAlignment.Left };
        var hatch = new DrawingBrush(new GeometryDrawing(null, new Pen(new SolidColorBrush(Color.FromRgb(0x9A, 0xA6, 0xB2)), 1), Geometry.Parse("M0,6 L6,0")))
        { TileMode = TileMode.Tile, Viewport = new Rect(0, 0, 6, 6), ViewportUnits = BrushMappingMode.Absolute };

        // Draws a span from one mm position to another, at least 1 pixel wide. Text is skipped
        // below 18 pixels and cut to its first word up to 70, e.g. "Keep 450" becomes "Keep".
        void Seg(double from, double to, Brush fill, Brush? edge, string text, Brush ink, bool dashed = false)
        {
            var rect = new Rectangle { Width = Math.Max(1, (to - from) * k), Height = 24, Fill = fill, Stroke = edge ?? Brushes.White, StrokeThickness = 1 };
            if (dashed) rect.StrokeDashArray = new DoubleCollection { 3, 2 };
            Canvas.SetLeft(rect, from * k);
            canvas.Children.Add(rect);
            if (text.Length == 0 || rect.Width < 18) return;
            var t = new TextBlock { Text = rect.Width > 70 ? text : text.Split(' ')[0], FontSize = 11, FontWeight = FontWeights.SemiBold, Foreground = ink, Width = rect.Width, TextAlignment = TextAlignment.Center };
            Canvas.SetLeft(t, from * k); Canvas.SetTop(t, 4);
            canvas.Children.Add(t);
        }

        // Pale full-length stock bar first, so pieces, trims and the remainder are drawn on top of
        // it.
        Seg(0, p.InputMm, new SolidColorBrush(Color.FromRgb(0xF4, 0xF6, 0xF9)), new SolidColorBrush(Color.FromRgb(0x9A, 0xA6, 0xB2)), "", Ink);
        if (settings.StartTrim > 0) Seg(0, settings.StartTrim, hatch, null, "", Ink);
        if (settings.EndTrim > 0) Seg(p.InputMm - settings.EndTrim, p.InputMm, hatch, null, "", Ink);
        foreach (var piece in p.Pieces)
        {
            var (red, green, blue) = BendingDraft.Colour(Math.Max(0, codes.IndexOf(piece.Code)));
            var fill = new SolidColorBrush(Color.FromRgb(red, green, blue));
            Seg(piece.From, piece.To, fill, null, "", Brushes.White);
            double wpx = (piece.To - piece.From) * k;
            // The BBS code in a filled circle is what ties a piece here to its row in the table.
            var dot = new Border { Width = 18, Height = 18, CornerRadius = new CornerRadius(9), Background = Brushes.White, VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = RebarBomDraft.Short(piece.Code), FontSize = 10.5, FontWeight = FontWeights.Bold, Foreground = fill,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                ToolTip = $"Code {piece.Code} · {piece.LengthMm:#,0} mm" };
            var stack = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // The code dot needs at least 22 pixels and the length label at least 66; narrower
            // pieces show colour only.
            if (wpx >= 22) stack.Children.Add(dot);
            if (wpx >= 66) stack.Children.Add(new TextBlock { Text = piece.LengthMm.ToString("#,0", CultureInfo.InvariantCulture), FontSize = 12, Foreground = Brushes.White, Margin = new Thickness(5, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            var badge = new Grid { Width = wpx, Height = 24 };
            badge.Children.Add(stack);
            badge.IsHitTestVisible = false;
            stack.VerticalAlignment = VerticalAlignment.Center;
            Canvas.SetLeft(badge, piece.From * k);
            canvas.Children.Add(badge);
        }
        // The remainder is drawn ending where the end trim begins: dashed yellow if kept, hatched
        // if scrapped.
        if (p.Remainder > 0)
        {
            double x = p.InputMm - settings.EndTrim;
            if (p.Kept) Seg(x - p.Remainder, x, new SolidColorBrush(Color.FromRgb(0xFF, 0xF4, 0xD6)), new SolidColorBrush(Color.FromRgb(0xC9, 0x9A, 0x2E)), $"Keep {p.Remainder:#,0}", WarnText, dashed: true);
            else Seg(x - p.Remainder, x, hatch, null, $"Scrap {p.Remainder:#,0}", Ink);
        }
        var cut = new TextBlock { Text = $"{p.Cuts} cuts", FontSize = 11, Foreground = Kit.Brush("Mute") };
        Canvas.SetLeft(cut, p.InputMm * k + 8); Canvas.SetTop(cut, 4);
        canvas.Children.Add(cut);

        var head = new StackPanel { Width = 150 };
        // Left header: pattern id and stock length, then how many bars repeat this pattern.
        head.Children.Add(new TextBlock { Text = $"{p.Id} · {p.InputMm:#,0} mm", FontWeight = FontWeights.SemiBold, FontSize = 12 });
        head.Children.Add(new TextBlock { Text = $"× {p.Repeat} {(p.Repeat == 1 ? "bar" : "bars")} · เส้น", FontSize = 11.5, Foreground = Kit.Brush("Mute") });
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 6) };
        DockPanel.SetDock(head, Dock.Left);
        row.Children.Add(head);
        row.Children.Add(new ScrollViewer { Content = canvas, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled });
        return row;
    }

    /// <summary>
    /// Side panel for the Bar Cut tab: demand per group from the current rows, bars left out for
    /// lack of a length, and, once a plan exists, its check result and new-bar counts.
    /// </summary>
    private FrameworkElement CutSide()
    {
        var side = new StackPanel();
        side.Children.Add(Heading("Cut demand", "ความต้องการตัด", 0));
        foreach (var g in BarCut.Demands(_rows).GroupBy(d => d.Group))
        {
            var line = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
            var len = new TextBlock { Text = $"{g.Count():#,0} pcs · {g.Sum(d => d.LengthMm) / 1000:#,0.0} m", FontSize = 12, Foreground = Kit.Brush("Mute") };
            DockPanel.SetDock(len, Dock.Right);
            line.Children.Add(len);
            line.Children.Add(new TextBlock { Text = BarCut.GroupName(g.Key), FontSize = 12 });
            side.Children.Add(line);
        }
        // Bars without a length never become demands, so they are counted here instead.
        int uncut = _rows.Sum(r => r.Unmeasured);
        if (uncut > 0) side.Children.Add(Tag($"{uncut} bars without length — not planned · ไม่มีความยาว ไม่เข้าแผนตัด", true));
        if (_plan is { } p)
        {
            side.Children.Add(Heading("Plan check", "ผลตรวจแผน", above: 14));
            side.Children.Add(_planProblems.Count == 0
                ? Tag("Pass — every piece cut once · every bar balances · ผ่าน ทุกชิ้นตัดครั้งเดียว ทุกเส้นสมดุล", false)
                : Tag(string.Join("\n", _planProblems.Take(8)), true));
            side.Children.Add(Heading("New bars by length", "เส้นใหม่ตามความยาว", above: 12));
            // Only patterns without an OffcutId are counted as new bars. They are grouped by group
            // and stock length and their Repeat counts summed, e.g. two patterns of 12000 mm
            // repeated 3 and 5 times give "× 8".
            foreach (var g in p.Patterns.Where(p => p.OffcutId is null).GroupBy(p => (p.Group, p.InputMm)))
                side.Children.Add(new TextBlock { Text = $"{BarCut.GroupName(g.Key.Group)} · {g.Key.InputMm:#,0} mm × {g.Sum(p => p.Repeat)}", FontSize = 12, Margin = new Thickness(0, 1, 0, 1) });
            if (Stale) side.Children.Add(Tag("Out of date — bars changed · แผนเก่า", true));
        }
        return side;
    }

    // ———— Summary ———————————————————————————————————————————————————————————

    private FrameworkElement SumPage()
    {
        if (_rows.Count == 0) return Note("No rebar yet — choose a scope or Pick from model · ยังไม่มีเหล็ก — เลือกขอบเขตหรือเลือกจากโมเดล");
        var page = new StackPanel();
        var total = RebarBom.Total(_rows);
        var cards = new UniformGrid4();
        cards.Add("BBS rows", "แถว BBS", total.Rows.ToString("#,0", CultureInfo.InvariantCulture));
        cards.Add("Bars", "เหล็ก", $"{total.Bars:#,0}");
        cards.Add("Total length", "ยาวรวม", $"{total.Metres:#,0.000} m");
        cards.Add("Total weight", "น้ำหนักรวม", $"{total.Kg:#,0.000} kg");
        page.Children.Add(cards.Element);
        // Bars without a length are left out of the totals, so the totals are partial.
        if (total.Unmeasured > 0) page.Children.Add(Tag($"{total.Unmeasured} bars without length — totals are partial, never counted as 0 · ยอดเป็นบางส่วน", true));
        foreach (var n in _notes) page.Children.Add(Note(n));

        var wrap = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
        wrap.Children.Add(SumTable("By size", "ตามขนาดเหล็ก", RebarBom.BySize(_rows)));
        wrap.Children.Add(SumTable("By level", "ตามชั้น", RebarBom.ByLevel(_rows)));
        wrap.Children.Add(SumTable("By host", "ตามหมวด Host", RebarBom.ByCategory(_rows)));
        page.Children.Add(wrap);

        page.Children.Add(Heading("Cutting plan", "แผนตัดเหล็ก", above: 14));
        if (_plan is null) page.Children.Add(Note("No plan yet — open the Bar Cut tab · ยังไม่ได้จัดแผนตัด"));
        else
        {
            if (Stale) page.Children.Add(Tag("Out of date — bars changed after planning · แผนเก่า", true));
            // The piece count comes from the current rows, while the not-cut count comes from the
            // plan.
            int pieces = BarCut.Demands(_rows).Count;
            page.Children.Add(Note($"Pieces {pieces:#,0} · cut {pieces - _plan.Unfulfilled.Count:#,0} · not cut {_plan.Unfulfilled.Count} · " +
                $"new bars {_plan.NewBars:#,0} · finished {_plan.FinishedMm / 1000:#,0.000} m of {_plan.InputMm / 1000:#,0.000} m · kerf {_plan.LossMm / 1000:0.000} · " +
                $"kept {_plan.KeptMm / 1000:0.000} · scrap {_plan.ScrapMm / 1000:0.000} m · utilization " +
                $"{(_plan.Utilization is { } u ? u.ToString("P1", CultureInfo.InvariantCulture) : "n.a.")} · {_plan.Patterns.Count} patterns"));
        }
        page.Children.Add(NoteBi($"Report {_key} · read at {_captured:HH:mm} · {ScopeText}",
            "ความยาวตามแกนเหล็กในโมเดล (รวมส่วนโค้งและขอ)"));
        return new ScrollViewer { Content = page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    /// <summary>
    /// Small table with a header row, one row per sum and a bold total row that adds up the listed
    /// sums.
    /// </summary>
    private static FrameworkElement SumTable(string title, string th, IReadOnlyList<BomSum> sums)
    {
        var grid = new Grid { Margin = new Thickness(0, 0, 18, 10), MinWidth = 300 };
        foreach (double w in new[] { 130.0, 60, 80, 90 }) grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        var back = new SolidColorBrush(Color.FromRgb(0xF1, 0xF4, 0xF8));
        void Put(int at, string[] cells, bool bold, Brush? row)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            for (int i = 0; i < cells.Length; i++)
            {
                var t = new TextBlock { Text = cells[i], FontSize = 12, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Right };
                var b = new Border { Child = t, Padding = new Thickness(6, 4, 6, 4), Background = row ?? Brushes.White,
                    BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(0, 0, 0, 1) };
                Grid.SetRow(b, at); Grid.SetColumn(b, i);
                grid.Children.Add(b);
            }
        }
        Put(0, new[] { $"{title} · {th}", "Bars", "Length m", "kg" }, true, back);
        int row = 1;
        foreach (var s in sums) Put(row++, new[] { s.Name, s.Bars.ToString("#,0", CultureInfo.InvariantCulture), s.Metres.ToString("#,0.000", CultureInfo.InvariantCulture), s.Kg.ToString("#,0.000", CultureInfo.InvariantCulture) }, false, null);
        int total = row;
        Put(total, new[] { "Total · รวม", sums.Sum(s => s.Bars).ToString("#,0", CultureInfo.InvariantCulture), sums.Sum(s => s.Metres).ToString("#,0.000", CultureInfo.InvariantCulture), sums.Sum(s => s.Kg).ToString("#,0.000", CultureInfo.InvariantCulture) }, true, back);
        return grid;
    }

    // ———— Excel —————————————————————————————————————————————————————————————

    private void ExportExcel()
    {
        if (_rows.Count == 0) return;
        var save = new Microsoft.Win32.SaveFileDialog
        {
            Title = "ส่งออก Rebar BOM เป็น Excel",
            Filter = "Excel (*.xlsx)|*.xlsx",
            FileName = $"Rebar BOM_{Safe(_project)}_{DateTime.Now:yyyyMMdd-HHmm}.xlsx",
        };
        if (_lastFolder is { } dir && Directory.Exists(dir)) save.InitialDirectory = dir;
        if (save.ShowDialog(_glass.Window) != true) return;
        _lastFolder = System.IO.Path.GetDirectoryName(save.FileName);
        try
        {
            RebarBomExcel.Write(save.FileName, Report());
            // The export notes when the cut plan in the file is out of date.
            SetStatus("Exported → " + save.FileName + (Stale ? " (the cut plan is out of date — marked in the file)" : ""));
            try { Process.Start(new ProcessStartInfo(save.FileName) { UseShellExecute = true }); } catch (System.ComponentModel.Win32Exception) { }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { SetStatus("Could not save (open in Excel?) · บันทึกไม่ได้: " + ex.Message, problem: true); }
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_', e.g. "A/B" becomes "A_B".
    /// </summary>
    private static string Safe(string name) => string.Concat(name.Select(c => System.IO.Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    /// <summary>
    /// Removes thousands commas and parses with the invariant culture, so "6,000" gives 6000 and
    /// "6.5e3" gives 6500; text that does not parse gives null.
    /// </summary>
    private static double? Num(TextBox box) => double.TryParse(box.Text.Replace(",", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

    /// <summary>
    /// Returns the inner text box for reading and keeps the visual frame in its Tag for placing in
    /// the layout.
    /// </summary>
    internal static TextBox NumberBox(double value, string name)
    {
        var (frame, box) = Kit.Number(value, "มม.", 90);
        AutomationProperties.SetName(box, name);
        box.Tag = frame;
        return box;
    }

    // ———— Shared UI pieces —————————————————————————————————————————————————
    // Every word on screen is English first, Thai second.

    private static StackPanel Bi(string en, string th, double size = 12.5, bool onDark = false,
        bool bold = false, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = align };
        stack.Children.Add(new TextBlock { Text = en, FontSize = size, HorizontalAlignment = align, TextWrapping = TextWrapping.Wrap,
            FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal });
        stack.Children.Add(new TextBlock { Text = th, FontSize = Math.Max(9.5, size - 3), FontWeight = FontWeights.Normal,
            HorizontalAlignment = align, TextWrapping = TextWrapping.Wrap,
            Foreground = onDark ? new SolidColorBrush(Color.FromArgb(0xCC, 0xFF, 0xFF, 0xFF)) : Kit.Brush("Mute") });
        return stack;
    }

    private static Button BiButton(Button button, string en, string th, bool onDark)
    {
        button.Content = Bi(en, th, 12.5, onDark, align: HorizontalAlignment.Center);
        // A NaN height lets the button grow to fit both caption lines, with 36 as the minimum.
        button.Height = double.NaN;
        button.MinHeight = 36;
        button.Padding = new Thickness(14, 3, 14, 3);
        AutomationProperties.SetName(button, en);
        return button;
    }

    /// <summary>
    /// Button template of a plain rounded border bound to the button's Background and Padding, so
    /// the colours set by PaintScopes show as they are.
    /// </summary>
    private static ControlTemplate Flat()
    {
        var frame = new FrameworkElementFactory(typeof(Border));
        frame.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
        frame.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        frame.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
        frame.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new ControlTemplate(typeof(Button)) { VisualTree = frame };
    }

    private static FrameworkElement Heading(string en, string th, double above)
    {
        var stack = new StackPanel { Margin = new Thickness(0, above, 0, 6) };
        stack.Children.Add(new TextBlock { Text = en, FontSize = 15, FontWeight = FontWeights.SemiBold });
        stack.Children.Add(new TextBlock { Text = th, FontSize = 11, Foreground = Kit.Brush("Mute") });
        return stack;
    }

    private static FrameworkElement NoteBi(string en, string th)
    {
        var stack = new StackPanel { Margin = new Thickness(2, 8, 2, 0) };
        stack.Children.Add(new TextBlock { Text = en, FontSize = 11.5, Foreground = Kit.Brush("Ink"), TextWrapping = TextWrapping.Wrap });
        stack.Children.Add(new TextBlock { Text = th, FontSize = 10.5, Foreground = Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap });
        return stack;
    }

    private static FrameworkElement Label(string en, string th, double gap = 0)
    {
        var stack = Bi(en, th, 12);
        stack.Margin = new Thickness(gap, 0, 8, 0);
        return stack;
    }

    /// <summary>
    /// Weight card with a bar split by size. Each size's column width is a star value of its
    /// kilograms, so 600 kg and 200 kg share the 200 pixels 150 to 50. Sizes with no weight are
    /// left out, and the legend names only the four heaviest.
    /// </summary>
    private static FrameworkElement TotalBlock(BomTotal total, IReadOnlyList<BomRow> rows)
    {
        var kg = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var caption = new TextBlock { FontSize = 11, Foreground = Kit.Brush("Mute") };
        caption.Inlines.Add(new Run("TOTAL WEIGHT ") { FontWeight = FontWeights.SemiBold });
        caption.Inlines.Add(new Run("น้ำหนักเหล็กรวม") { Foreground = Kit.Brush("Mute") });
        kg.Children.Add(caption);
        var weight = new TextBlock { Foreground = Ink };
        weight.Inlines.Add(new Run(total.Kg.ToString("#,0.000", CultureInfo.InvariantCulture)) { FontSize = 30, FontWeight = FontWeights.Bold });
        weight.Inlines.Add(new Run(" kg") { FontSize = 14, Foreground = Kit.Brush("Mute") });
        kg.Children.Add(weight);

        int shown = 4;
        var bars = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(14, 0, 0, 0), Width = 200 };
        var track = new Grid { Height = 10, ClipToBounds = true };
        var legend = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
        var sizes = RebarBom.BySize(rows).Where(s => s.Kg > 0).OrderByDescending(s => s.Kg).ToList();
        for (int i = 0; i < sizes.Count; i++)
        {
            var (red, green, blue) = BendingDraft.Colour(i);
            var fill = new SolidColorBrush(Color.FromRgb(red, green, blue));
            track.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(sizes[i].Kg, GridUnitType.Star) });
            var part = new Border { Background = fill, ToolTip = $"{sizes[i].Name} · {sizes[i].Kg:#,0.00} kg" };
            Grid.SetColumn(part, i);
            track.Children.Add(part);
            if (i < shown)
            {
                var item = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 8, 0) };
                item.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = fill, Margin = new Thickness(0, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center });
                item.Children.Add(new TextBlock { Text = $"{sizes[i].Name} {sizes[i].Kg:#,0.0} kg", FontSize = 10.5, Foreground = Kit.Brush("Mute") });
                legend.Children.Add(item);
            }
        }
        bars.Children.Add(new Border { Child = track, CornerRadius = new CornerRadius(3), ClipToBounds = true });
        bars.Children.Add(legend);
        bars.Children.Add(new TextBlock { Text = $"{total.Bars:#,0} bars · {total.Metres:#,0.000} m", FontSize = 10.5, Foreground = Kit.Brush("Mute"), Margin = new Thickness(0, 2, 0, 0) });

        var card = new Border
        {
            BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Padding = new Thickness(14, 6, 14, 6), Margin = new Thickness(12, 0, 0, 0),
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { kg, bars } },
        };
        return card;
    }

    /// <summary>
    /// Form row with a 110-pixel caption on the left and the content filling the rest.
    /// </summary>
    private static FrameworkElement Line2(string label, string th, UIElement content)
    {
        var row = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var caption = Bi(label, th, 12);
        caption.Width = 110;
        DockPanel.SetDock(caption, Dock.Left);
        row.Children.Add(caption);
        row.Children.Add(content);
        return row;
    }

    /// <summary>
    /// Text cells trim with an ellipsis and repeat the full text in the tooltip.
    /// </summary>
    private static TextBlock Words(string text, bool bold = false, double size = 12.5) => new()
    {
        Text = text, FontSize = size, FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = text, VerticalAlignment = VerticalAlignment.Center,
    };
    private static TextBlock Mono(string text, bool bold = false) => new()
    {
        Text = text, FontFamily = new FontFamily("Consolas"), FontSize = 12,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal, VerticalAlignment = VerticalAlignment.Center,
    };
    private static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 11.5, Foreground = Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 8, 2, 0),
    };

    private static FrameworkElement Cell(FrameworkElement child, HorizontalAlignment align)
    {
        child.HorizontalAlignment = align;
        child.VerticalAlignment = VerticalAlignment.Center;
        child.Margin = new Thickness(6, 0, 6, 0);
        return child;
    }

    /// <summary>
    /// Puts a child into a table grid column with the shared cell margin and alignment.
    /// </summary>
    private static void Place(Grid grid, int column, FrameworkElement child, HorizontalAlignment align = HorizontalAlignment.Left)
    {
        Cell(child, align);
        Grid.SetColumn(child, column);
        grid.Children.Add(child);
    }

    /// <summary>Four summary cards in one row.</summary>
    private sealed class UniformGrid4
    {
        private readonly System.Windows.Controls.Primitives.UniformGrid _grid = new() { Columns = 4 };
        public FrameworkElement Element => _grid;
        public void Add(string word, string th, string value)
        {
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = value, FontSize = 17, FontWeight = FontWeights.SemiBold });
            stack.Children.Add(new TextBlock { Text = word, FontSize = 11.5, Foreground = Kit.Brush("Ink") });
            stack.Children.Add(new TextBlock { Text = th, FontSize = 10.5, Foreground = Kit.Brush("Mute") });
            _grid.Children.Add(new Border { Child = stack, BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 8, 0) });
        }
    }
}
