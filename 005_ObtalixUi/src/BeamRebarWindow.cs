/*
 * Runs a WPF beam-reinforcement workbench for one beam kind (single span, cantilever or
 * continuous), and wraps a RebarWorkbench that owns the navigation rail and the page host. All
 * pages read the one immutable BeamRebarSettings record in _s and edit it through Set. Set swaps
 * the record, then either rebuilds the open page (Fill) or only re-plans the preview (Refresh).
 * The _filling flag mutes control callbacks while pages or the sample dropdown are rebuilt. The
 * host supplies picked beam lines through SetLines and listens to PickMore, Apply, Closed and
 * SettingsChanged; without picked lines a built-in demo line is previewed. Named standards are
 * read from and written to a folder through BeamStandards, filtered to this window's kind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;

namespace Obtalix.Ui;

/// <summary>The beam reinforcement workbench.</summary>
public sealed class BeamRebarWindow
{
    /// <summary>One picked beam line with its display title.</summary>
    public sealed record Picked(string Id, BmLine Line, string Title);

    /// <summary>
    /// Fixed for the window's life; it chooses the demo line, the module list, the page variants
    /// and the kind filter applied to the standards library.
    /// </summary>
    private readonly BmKind _kind;

    /// <summary>
    /// Builds the preview line used before any beam is picked; the empty id keeps it from matching
    /// a picked line in SetLines. Span lengths are measured between support centres: supports at
    /// 0–250 and 5250–5500 give 5375 − 125 = 5250 mm, the 5.25 m in the single-span title. The
    /// continuous demo's centres at 125, 4375 and 9625 give spans of 4250 and 5250 mm.
    /// </summary>
    static BeamRebarWindow.Picked DemoOf(BmKind kind)
    {
        // The cantilever case is built for a column root here, but Sample rebuilds the cantilever
        // demo from the current _s.Root each time it is read.
        return kind switch
        {
            BmKind.Single => new("", new BmLine(
                250, 500, [new(0, 250, false), new(5250, 5500, false)], 40, 40, 40),
                "ตัวอย่างเบื้องต้น — คานช่วงเดียว 250×500 · 5.25 ม. (ยังไม่ได้เลือกคาน)"),
            BmKind.Cantilever => CantileverDemo(BmRoot.Column),
            _ => new("", new BmLine(
                250, 500,
                [new(0, 250, false), new(4250, 4500, false), new(9500, 9750, false)],
                40, 40, 40),
                "ตัวอย่างเบื้องต้น — คานต่อเนื่อง 250×500 · 2 ช่วง (ยังไม่ได้เลือกคาน)"),
        };
    }

    /// <summary>
    /// The module table, where Key names the page that Page builds and the picture that
    /// BeamRebarPictures draws, and Title and Get fill the rail entry. Set is the bar set the
    /// preview highlights while that module is open; null means no highlight (see Refresh).
    /// </summary>
    static readonly (string Key, string Title, string Get, BmSet? Set)[] Modules =
    [
        ("preset", "แบบมาตรฐานที่บันทึกไว้", "ชุดเหล็กเสริมที่บันทึกไว้ ใช้ซ้ำกับคานหลายแนว", null),
        ("section", "รูปหน้าตัดและระยะหุ้ม", "หน้าตัด ช่วงคาน และเสาจากโมเดล · ระยะหุ้มคอนกรีต", null),
        ("main", "เหล็กแกนหลักบน-ล่าง", "การ์ดเหล็กบน · การ์ดเหล็กล่าง · + เพิ่มแถว", BmSet.Top),
        ("extra", "เหล็กเสริมพิเศษ", "เหล็กบนเสริมที่หัวเสา · เหล็กล่างเสริมกลางช่วง", BmSet.TopExtra),
        ("ties", "เหล็กปลอก + ปลอกพิเศษ", "เท่ากันตลอดช่วง | กำหนดช่วง · S0 กลางช่วง · S1 ริมเสาริม · S2 ริมเสาใน", BmSet.Ties),
        ("ends", "ยึดปลาย · ทาบ · หลบเหล็ก", "ยึดปลาย (คานยื่น) · ต่อทาบ · หลบเหล็กเสาและคานที่ตัด", BmSet.Top),
        ("check", "ตรวจสอบและสร้างแบบ", "ตรวจระยะ · สรุป · รายการเหล็ก · สร้าง", null),
    ];

    /// Cantilevers get a root page and lose the extra-bar page; their ends page
    /// is about the anchorage length.
    static IReadOnlyList<(string Key, string Title, string Get, BmSet? Set)> ModulesOf(BmKind kind)
    {
        // Single and continuous kinds use the shared static array as it stands.
        if (kind != BmKind.Cantilever) return Modules;
        // Keeps preset and section in front and puts the cantilever-only root page third.
        var rail = new List<(string, string, string, BmSet?)> { Modules[0], Modules[1] };
        rail.Add(("root", "รูปแบบคานยื่น", "ยื่นจากเสา · ยื่นกลางคาน · ยื่นจากคาน — ปลายเปิดตรวจเองจากโมเดล", null));
        // Drops the extra-bar page and gives the ends page new texts while keeping its key and
        // highlight set, so the rail becomes preset, section, root, main, ties, ends, check: seven
        // entries.
        rail.AddRange(Modules.Skip(2)
            .Where(m => m.Key != "extra")
            .Select(m => m.Key == "ends"
                ? (m.Key, "ยึดปลายคานยื่น", "ระยะยึด Ld บนและล่างเท่ากัน · 40d | L/4 | กำหนดเอง — เหล็กเต็มเส้น ไม่ต่อทาบ", m.Set)
                : m));
        // Copies the list into an array so the caller gets a fresh collection, not the mutable
        // list.
        return [.. rail];
    }

    /// <summary>
    /// Demo from DemoOf, used by Sample for non-cantilever kinds when nothing is selected in the
    /// dropdown.
    /// </summary>
    private readonly Picked _demo;
    /// <summary>
    /// Preview control whose element is handed to the workbench; Refresh feeds it a new plan after
    /// every change.
    /// </summary>
    private readonly BeamRebarPreview _preview = new();
    /// <summary>
    /// Hosts the rail and pages and calls Page back to fill whichever module is open.
    /// </summary>
    private readonly RebarWorkbench _bench;
    /// <summary>
    /// Dropdown of picked lines; its selected item is the line every page and the preview describe.
    /// </summary>
    private readonly ComboBox _sample;
    /// <summary>
    /// Lines from the host's last SetLines call; empty until then, and used for counts, the Create
    /// label and the bar list.
    /// </summary>
    private IReadOnlyList<Picked> _picked = [];
    /// <summary>
    /// Bar sizes offered in every bar table on the pages.
    /// </summary>
    private readonly IReadOnlyList<FtBar> _bars;
    /// <summary>
    /// Cover types as name and millimetre pairs; CoverMm looks a stored name up here.
    /// </summary>
    private readonly IReadOnlyList<(string Name, double Cover)> _coverTypes;
    /// <summary>
    /// Folder that holds the saved standards; every load, save and delete goes to it.
    /// </summary>
    private readonly string _folder;
    /// <summary>
    /// Standard most recently used or saved; null after Load or a delete, which makes the preset
    /// page offer no overwrite and the header show the default text.
    /// </summary>
    private BeamStandards.Standard? _current;
    /// <summary>
    /// Standards of this kind only, refreshed by Reload after every write.
    /// </summary>
    private IReadOnlyList<BeamStandards.Standard> _library = [];
    /// <summary>
    /// Current settings; always replaced whole, never mutated, so earlier snapshots captured by
    /// page callbacks stay unchanged.
    /// </summary>
    private BeamRebarSettings _s;
    /// <summary>
    /// Pending confirmation on the preset page as "&lt;id&gt;:rename" or "&lt;id&gt;:delete"; null
    /// means each row shows its normal buttons.
    /// </summary>
    private string? _asking;
    /// <summary>
    /// True while pages or the dropdown are being rebuilt; Set and the dropdown handler ignore
    /// events raised during that time.
    /// </summary>
    private bool _filling;

    /// <summary>
    /// The order matters: bends, kind, demo and settings must exist before the workbench is built,
    /// because the workbench calls Page back. The library is read before BuildNav and Fill so the
    /// first page already sees it.
    /// </summary>
    public BeamRebarWindow(BmKind kind, IReadOnlyList<FtBar> bars,
        IReadOnlyList<(string Name, double Cover)> coverTypes, string folder, nint owner,
        BmBends? bends = null)
    {
        // With no bends passed in, the preview falls back to BmBends.Default.
        _preview.Bends = bends ?? BmBends.Default;
        _kind = kind;
        _demo = DemoOf(kind);
        // Starts from the kind's default settings until a standard or a built beam's settings are
        // loaded.
        _s = BeamRebarSettings.For(kind);
        _bars = bars;
        _coverTypes = coverTypes;
        _folder = folder;
        // Created with no items; SetLines fills it later.
        _sample = Theme.Kit.Dropdown(Array.Empty<string>(), null, 380);
        _sample.ToolTip = "แนวคานที่ใช้แสดงตัวอย่าง";
        // A user's pick rebuilds the page and the preview, but the many selection events that
        // SetLines raises while repopulating are skipped through _filling.
        _sample.SelectionChanged += (_, _) => { if (!_filling) Fill(); };
        var title = "OBTALIX Beam Reinforcement — " + KindName(kind);
        // Module entries come from ModulesOf so cantilevers get their own rail; "main" is the page
        // opened first and Page is the builder callback. The dropdown and the preview element are
        // placed in the workbench's header and view areas.
        _bench = new RebarWorkbench(title,
            "เหล็กเสริม" + KindName(kind) + " — ตั้งค่าซ้าย · รูปด้านและหน้าตัดขวา" +
            (kind == BmKind.Continuous ? " (คานตัวอย่าง 2 ช่วง)" : "") + " · 3D ดูในวิว (คานที่เลือกโปร่งแสง)",
            "Beam Rebar", "เหล็กเสริม" + KindName(kind),
            [.. ModulesOf(kind).Select(m => new RebarModule(m.Key, m.Title, m.Get,
                size => BeamRebarPictures.Category(m.Key, size)))], "main", Page,
            _sample, _preview.Element, "เลือกคาน",
            kind == BmKind.Cantilever
                ? "คลิกคานยื่น — ปลายเปิดตรวจเองจากโมเดล · Finish = กลับมาที่หน้าต่าง"
                : "คลิกคาน (หลายช่วงในแนวเดียวกัน = คานต่อเนื่อง · หลายแนวได้) · Finish = กลับมาที่หน้าต่าง",
            true, owner,
            "Override สี — เหล็กที่สร้างระบายสีตามชุดเหมือนพรีวิว (เฉพาะวิวนี้)",
            "ตัวอย่าง", "มาตรฐาน", "บันทึกเป็นมาตรฐาน", "สร้าง");
        // The workbench's save-standard button only opens the preset page, where the name is
        // entered and the save is done.
        _bench.SaveStandard += () => Go("preset");
        // Picking, applying and closing are handled by the host; the window only forwards these
        // workbench events.
        _bench.PickMore += () => PickMore?.Invoke();
        _bench.Apply += () => Apply?.Invoke();
        _bench.Closed += () => Closed?.Invoke();
        // Switching module drops any half-finished rename or delete prompt, so returning to the
        // preset page shows plain rows.
        _bench.ModuleChanged += () => _asking = null;
        _bench.Create.ToolTip = "สร้างเหล็กในทุกแนวคานที่เลือก (เหล็กจากคำสั่งนี้เดิม = แทนที่ · เหล็กที่วางเองคงไว้) — Ctrl+Z ย้อนได้ทั้งชุด";
        // Standards of other kinds in the same folder are left out of the list, though NewId still
        // counts them.
        _library = [.. BeamStandards.Load(folder).Where(x => x.Kind == kind)];
        // Puts the "default values" text in the header, since _current is still null here.
        ShowLoaded();
        BuildNav();
        // Builds the opening page and draws the first preview.
        Fill();
    }

    public event Action? PickMore;
    public event Action? Apply;
    public event Action? Closed;
    public event Action? SettingsChanged;

    /// <summary>
    /// Because Set replaces the record, a host should read this after SettingsChanged rather than
    /// keep an older reference.
    /// </summary>
    public BeamRebarSettings Settings => _s;
    /// <summary>
    /// Takes settings from a beam already built, so they are no longer tied to a library standard
    /// and _current is cleared. The page is rebuilt and the host is told through SettingsChanged.
    /// </summary>
    public void Load(BeamRebarSettings settings)
    {
        _s = settings;
        _current = null;
        _bench.SetLoaded("ค่าที่ใช้สร้างคานนี้ — แก้แล้วกด สร้าง = แทนเหล็กเดิม");
        Fill();
        SettingsChanged?.Invoke();
    }

    public bool Override => _bench.Override;

    /// <summary>
    /// Only Single and Cantilever are named explicitly; every other kind gets the continuous-beam
    /// name.
    /// </summary>
    static string KindName(BmKind kind) => kind switch
    {
        BmKind.Single => "คานช่วงเดียว",
        BmKind.Cantilever => "คานยื่น",
        _ => "คานต่อเนื่อง",
    };

    /// <summary>The sample line shown for a cantilever before one is picked.</summary>
    static Picked CantileverDemo(BmRoot root)
    {
        // A zero-width support marks the free end. For the column and beam roots the support
        // centre is 125 and the free end is at 1625, so the reach is 1500 mm (1.5 m). The mid-span
        // root uses a 300 wide support centred at 150 with its end at 1650, also 1500 mm.
        return root switch
        {
            BmRoot.Beam => new Picked("", new BmLine(250, 500,
                [new(0, 250, false), new(1625, 1625, false)], 40, 40, 40),
                "ตัวอย่างเบื้องต้น — ยื่นจากคาน 1.5 ม. ต่อจากคานแนวเดียวกันผ่านเสา (ยังไม่ได้เลือกคาน)"),
            BmRoot.Midspan => new Picked("", new BmLine(250, 500,
                [new(0, 300, true), new(1650, 1650, false)], 40, 40, 40),
                "ตัวอย่างเบื้องต้น — ยื่นกลางคาน 1.5 ม. จากคานขวาง 300 (ยังไม่ได้เลือกคาน)"),
            _ => new Picked("", new BmLine(250, 500,
                [new(0, 250, false), new(1625, 1625, false)], 40, 40, 40),
                "ตัวอย่างเบื้องต้น — ยื่นจากเสา 1.5 ม. (ยังไม่ได้เลือกคาน)"),
        };
    }

    /// <summary>
    /// Show, Close, Hide and Activate all act on the workbench's own window.
    /// </summary>
    public void Show() => _bench.Glass.Show();
    public void Close() => _bench.Glass.Close();
    /// <summary>Hides the window; <see cref="Activate"/> shows it again.</summary>
    public void Hide() => _bench.Glass.Window.Hide();

    public void Activate()
    {
        // A window hidden by Hide is shown again before it is activated.
        if (!_bench.Glass.Window.IsVisible) _bench.Glass.Window.Show();
        _bench.Glass.Window.Activate();
    }

    public void SetStatus(string text, bool problem = false) => _bench.SetStatus(text, problem);

    /// <summary>The picked beam lines; an empty list falls back to the sample.</summary>
    public void SetLines(IReadOnlyList<Picked> picked)
    {
        // Sets _filling while the items and selection change, so the dropdown handler does not
        // rebuild the page for each event. The single Fill at the end does that.
        _picked = picked;
        _filling = true;
        // Remembers the selected line's id so the same beam stays selected after the list is
        // replaced.
        var was = (_sample.SelectedItem as Picked)?.Id;
        _sample.ItemsSource = picked;
        _sample.DisplayMemberPath = "Title";
        // Falls back to the first line when the old id is gone. An empty list leaves nothing
        // selected, so Sample returns to the demo.
        _sample.SelectedItem = picked.FirstOrDefault(p => p.Id == was) ?? picked.FirstOrDefault();
        _filling = false;
        // The Create button counts spans, not lines: two lines with 2 and 3 spans read "(5)". With
        // no lines it is disabled.
        var spans = picked.Sum(p => p.Line.Spans.Count);
        _bench.Create.Content = picked.Count > 0 ? $"สร้าง ({spans})" : "สร้าง";
        _bench.Create.IsEnabled = picked.Count > 0;
        Fill();
    }

    /// <summary>
    /// The selected picked line, or the demo; the cantilever demo follows the current root choice
    /// so the preview matches the root page.
    /// </summary>
    Picked Sample =>
        _sample.SelectedItem as Picked
        ?? (_kind == BmKind.Cantilever ? CantileverDemo(_s.Root) : _demo);

    /// <summary>Continuous beams preview only their first two spans.</summary>
    BmLine Shown(BmLine l) => _kind == BmKind.Continuous && l.Supports.Count > 3
        ? l with { Supports = l.Supports.Take(3).ToList() } : l;

    void BuildNav() => _bench.BuildNav();

    /// <summary>
    /// Clears any prompt and moves to the page with _filling set, so controls built for that page
    /// cannot write back their starting values, then redraws the preview.
    /// </summary>
    void Go(string key)
    {
        _asking = null;
        _filling = true;
        _bench.Go(key);
        _filling = false;
        Refresh();
    }

    /// <summary>
    /// Rebuilds the open page under _filling for the same reason as Go. Refresh runs outside the
    /// guard so the preview always matches _s.
    /// </summary>
    void Fill()
    {
        _filling = true;
        _bench.Fill();
        _filling = false;
        Refresh();
    }

    /// <summary>
    /// n is the page's number in the rail, used to number groups such as "3.1"; an unknown key
    /// leaves the page empty.
    /// </summary>
    void Page(string key, StackPanel page, int n)
    {
        switch (key)
        {
            case "preset": PresetPage(page, n); break;
            case "section": SectionPage(page, n); break;
            case "root": RootPage(page, n); break;
            case "main": MainPage(page, n); break;
            case "extra": ExtraPage(page, n); break;
            case "ends": EndsPage(page, n); break;
            case "ties": TiesPage(page, n); break;
            case "check": CheckPage(page, n); break;
        }
    }

    /// <summary>Saved standards: save new / overwrite / use / copy / rename / delete.</summary>
    void PresetPage(StackPanel page, int n)
    {
        // With no current standard the suggested name is made from the top and bottom layer
        // labels, e.g. one built from "2-DB16" and "2-DB20".
        var name = Theme.Kit.Field(_current?.Name ?? $"คาน บน {Label(_s.Main.Top)} ล่าง {Label(_s.Main.Bottom)} — ออฟฟิศ", 280);
        var bar = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // Passing null saves as new, unless Save finds a library entry with the same name.
        actions.Children.Add(RebarForm.Small("บันทึกเป็นมาตรฐานใหม่",
            () => Save(name.Text.Trim(), null), primary: true));
        // The overwrite button appears only while a standard is current and writes under that
        // standard's id.
        if (_current is { } cur)
            actions.Children.Add(RebarForm.Small("บันทึกทับ " + cur.Id,
                () => Save(name.Text.Trim(), cur), primary: false));
        // Docked children must be added before the name field: the DockPanel's last child fills
        // the space that is left.
        DockPanel.SetDock(actions, Dock.Right);
        bar.Children.Add(actions);
        var nameLabel = new TextBlock
        {
            Text = "ชื่อ Type", Width = 64, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Kit.Brush("Mute"), FontSize = 13,
        };
        DockPanel.SetDock(nameLabel, Dock.Left);
        bar.Children.Add(nameLabel);
        name.HorizontalAlignment = HorizontalAlignment.Stretch;
        // NaN means automatic width, which drops the field's fixed 280 so it stretches across the
        // gap.
        name.Width = double.NaN;
        bar.Children.Add(name);
        var note = new StackPanel();
        note.Children.Add(bar);
        note.Children.Add(RebarForm.Note("เก็บที่ " + _folder));
        page.Children.Add(RebarForm.Group(n + ".1", "บันทึกค่าที่ตั้งตอนนี้", note));
        var holder = new StackPanel();
        // Only shown when this kind has no saved standards.
        if (_library.Count == 0)
            holder.Children.Add(RebarForm.Note("ยังไม่มีมาตรฐานคาน — ตั้งค่าแล้วบันทึกด้านบน"));
        foreach (var std in _library)
        {
            // Marks the row of the standard in use with a heavier font, an accent border and the
            // "in use" label.
            var active = _current?.Id == std.Id;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var actions2 = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Rename mode replaces the buttons with an inline field. Storing a copy with the new
            // name keeps its id, so the same file is overwritten, and a blank name does nothing.
            if (_asking == std.Id + ":rename")
            {
                var field = Theme.Kit.Field(std.Name, 220);
                actions2.Children.Add(field);
                actions2.Children.Add(RebarForm.Small("ตกลง", () =>
                {
                    var text = field.Text.Trim();
                    if (text.Length > 0) Store(std with { Name = text }, "เปลี่ยนชื่อ " + std.Id + " แล้ว");
                }, primary: true));
                // Cancelling clears the prompt and rebuilds the page to show normal buttons again.
                actions2.Children.Add(RebarForm.Small("ยกเลิก", () => { _asking = null; Fill(); }, false));
            }
            else if (_asking == std.Id + ":delete")
            {
                actions2.Children.Add(new TextBlock
                {
                    Text = "ลบมาตรฐานนี้?", VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                });
                var yes = Theme.Kit.Danger("ลบ");
                yes.Click += (_, _) =>
                {
                    // After the delete, _current is cleared if it pointed to this standard, so the
                    // header and overwrite button stop naming a removed entry.
                    BeamStandards.Delete(_folder, std.Id);
                    if (_current?.Id == std.Id) _current = null;
                    Reload("ลบมาตรฐาน " + std.Id + " แล้ว");
                };
                actions2.Children.Add(yes);
                actions2.Children.Add(RebarForm.Small("ไม่", () => { _asking = null; Fill(); }, primary: false));
            }
            else
            {
                // Using a standard copies its settings but forces Ends.Anchor to match this
                // window's kind, since a stored record could carry the other kind's flag.
                actions2.Children.Add(RebarForm.Small(active ? "ใช้อยู่" : "ใช้",
                    () =>
                    {
                        _s = std.Settings with
                        {
                            Ends = std.Settings.Ends with { Anchor = _kind == BmKind.Cantilever },
                        };
                        _current = std;
                        ShowLoaded();
                        SetStatus($"โหลด {std.Id} — {std.Name} แล้ว");
                        Fill();
                        SettingsChanged?.Invoke();
                    }, primary: !active));
                // The copy's id comes from every standard in the folder, not just this kind, so
                // ids cannot collide across kinds.
                actions2.Children.Add(RebarForm.Small("คัดลอก",
                    () => Store(std with
                    {
                        Id = BeamStandards.NewId(BeamStandards.Load(_folder)),
                        Name = std.Name + " (สำเนา)",
                    }, "คัดลอก " + std.Id + " แล้ว"), false));
                actions2.Children.Add(RebarForm.Small("เปลี่ยนชื่อ",
                    () => { _asking = std.Id + ":rename"; Fill(); }, primary: false));
                // The delete icon only enters the confirm state; the delete itself is the "yes"
                // button built above.
                var del = Theme.Kit.Delete("ลบ " + std.Name, 18);
                del.Margin = new Thickness(6, 0, 0, 0);
                del.Click += (_, _) => { _asking = std.Id + ":delete"; Fill(); };
                actions2.Children.Add(del);
            }
            DockPanel.SetDock(actions2, Dock.Right);
            row.Children.Add(actions2);
            // Each row shows the same section picture, not one drawn per standard.
            var swatch = new Border { Child = BeamRebarPictures.Category("section", 40), Margin = new Thickness(0, 0, 10, 0) };
            DockPanel.SetDock(swatch, Dock.Left);
            row.Children.Add(swatch);
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock
            {
                Text = std.Id + " · " + std.Name, FontSize = 13,
                FontWeight = active ? FontWeights.Medium : FontWeights.Normal,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            info.Children.Add(new TextBlock
            {
                Text = Summary(std.Settings), FontSize = 11.5,
                Foreground = Theme.Kit.Brush("Mute"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            row.Children.Add(info);
            holder.Children.Add(new Border
            {
                Child = row,
                Padding = new Thickness(8, 6, 8, 6),
                Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(4),
                BorderBrush = active ? new SolidColorBrush(RebarForm.Accent)
                    : Theme.Kit.Brush("Line"),
                BorderThickness = new Thickness(active ? 2 : 1),
                Background = Brushes.White,
            });
        }
        // The group title counts the standards of this kind.
        page.Children.Add(RebarForm.Group(n + ".2", $"มาตรฐานในคลัง ({_library.Count})", holder));
    }

    /// <summary>Section, spans and supports from the model, plus the cover choices.</summary>
    void SectionPage(StackPanel page, int n)
    {
        // The section page shows the line with the chosen cover types applied, so drawing and
        // values match what will be built.
        var line = Covered(Sample.Line);
        var section = new StackPanel();
        section.Children.Add(RebarForm.Row("หน้าตัด",
            RebarForm.Value($"สี่เหลี่ยม b {line.B:0} × h {line.H:0} มม."), 104));
        // Lists one entry per pair of adjacent supports, measured centre to centre: supports 0–250
        // and 5250–5500 give (5375 − 125) / 1000 = 5.25 m.
        section.Children.Add(RebarForm.Row("ช่วง (กริด)",
            RebarForm.Value(string.Join(" · ", Enumerable.Range(0, line.Supports.Count - 1)
                .Select(i => $"{i + 1}: {((line.Supports[i + 1].From + line.Supports[i + 1].To) / 2 - (line.Supports[i].From + line.Supports[i].To) / 2) / 1000:0.00} ม."))), 104));
        // Supports one millimetre wide or less are free ends and are labelled so instead of with a
        // width.
        section.Children.Add(RebarForm.Row("เสารองรับ",
            RebarForm.Value(string.Join(" · ", line.Supports.Select(x =>
                x.Width > 1 ? $"{x.Width:0}" : "ปลายอิสระ")) + " มม."), 104));
        // These counts come from the picked lines, so they read zero while the demo is shown.
        section.Children.Add(RebarForm.Note(
            $"เลือก {_picked.Count} แนว · {_picked.Sum(p => p.Line.Spans.Count)} ช่วง · ช่วงคานวัดกริดถึงกริด (กึ่งกลางเสา) · คาน T / L รุ่นต่อไป"));
        var shot = new StackPanel();
        shot.Children.Add(SectionDrawing(line));
        shot.Children.Add(section);
        page.Children.Add(RebarForm.Group(n + ".1", "รูปหน้าตัด", shot));
        // Each cover box receives the uncovered line's own cover as its host value. A pick stores
        // the cover type name, and the page is rebuilt so the drawing follows.
        var covers = _s.Covers;
        var cover = new StackPanel();
        cover.Children.Add(RebarForm.Row("cs ด้านข้าง",
            CoverBox(Sample.Line.CoverSide, covers.Side, v =>
                Set(_s with { Cover = _s.Covers with { Side = v } }, rebuild: true)), 104));
        cover.Children.Add(RebarForm.Row("ct ด้านบน",
            CoverBox(Sample.Line.CoverTop, covers.Top, v =>
                Set(_s with { Cover = _s.Covers with { Top = v } }, rebuild: true)), 104));
        cover.Children.Add(RebarForm.Row("cb ด้านล่าง",
            CoverBox(Sample.Line.CoverBottom, covers.Bottom, v =>
                Set(_s with { Cover = _s.Covers with { Bottom = v } }, rebuild: true)), 104));
        cover.Children.Add(RebarForm.Note("Cover วัดถึงผิวเหล็กปลอก · คานภายในอย่างน้อย 40 มม. · สัมผัสดินหรือสภาพอากาศ 40–50 มม."));
        page.Children.Add(RebarForm.Group(n + ".2", "ระยะหุ้มคอนกรีต", cover));
    }

    /// <summary>Cross-section with the planned main bars as dots, taken at the
    /// middle of the first span.</summary>
    FrameworkElement SectionDrawing(BmLine line)
    {
        // Plans the whole line with the current settings; only top and bottom main bars become
        // dots.
        var plan = BeamRebarPlanner.Plan(line, _s);
        // The cut is at the middle of the first span, e.g. From 125 and To 5375 give x = 2750.
        // With no spans it falls back to 0.
        var x = line.Spans.Count > 0 ? (line.Spans[0].From + line.Spans[0].To) / 2 : 0.0;
        var dots = plan.Bars
            .Where(b => b.Set is BmSet.Top or BmSet.Bottom)
            .Select(b =>
            {
                // Bars are polylines, so each bar's point nearest the cut gives its Y and Z in the
                // section.
                var point = b.Points.OrderBy(p => Math.Abs(p.X - x)).First();
                return new RebarSection.Dot(point.Y, point.Z, b.D);
            });
        // The section drawing also takes the outer stirrup diameter and the three covers, which
        // set where the dots sit inside the outline.
        return RebarSection.Draw(line.B, line.H,
            line.CoverTop, line.CoverBottom, line.CoverSide, _s.Ties.Outer.D, dots,
            "b", "h", 330, 280, "ct", "cb");
    }

    /// <summary>Cantilever root: from a column, mid-beam or from a beam; the free
    /// end is read from the model.</summary>
    void RootPage(StackPanel page, int n)
    {
        // Picking a root keeps the existing cantilever settings, or a default of bend, 40d and 600
        // mm. It changes only TopRoot: a bent bar for a column root, a straight bar running into
        // the inner beam otherwise.
        var roots = new Theme.KitSwitch(
            [
                ("column", RebarForm.Tile(BeamRebarPictures.Root(BmRoot.Column, 66), "ยื่นจากเสา")),
                ("mid", RebarForm.Tile(BeamRebarPictures.Root(BmRoot.Midspan, 66), "ยื่นกลางคาน")),
                ("beam", RebarForm.Tile(BeamRebarPictures.Root(BmRoot.Beam, 66), "ยื่นจากคาน")),
            ],
            _s.Root switch { BmRoot.Beam => "beam", BmRoot.Midspan => "mid", _ => "column" },
            k =>
            {
                var root = k switch { "beam" => BmRoot.Beam, "mid" => BmRoot.Midspan, _ => BmRoot.Column };
                var cant = (_s.Cant ?? new BmCantEnds(BmTopRoot.Bend, BmLd.D40, 600)) with
                {
                    TopRoot = root == BmRoot.Column ? BmTopRoot.Bend : BmTopRoot.Into,
                };
                // A rebuild is needed because Sample, and with it the preview and this page's
                // free-end text, depends on _s.Root.
                Set(_s with { Root = root, Cant = cant }, rebuild: true);
            }, true);
        roots.Element.HorizontalAlignment = HorizontalAlignment.Left;
        roots.Element.Margin = new Thickness(0, 0, 0, 8);
        var group = new StackPanel();
        group.Children.Add(roots.Element);
        // Only the support geometry of the uncovered line is used here.
        var line = Sample.Line;
        IReadOnlyList<BmSupport> sup = line.Supports;
        group.Children.Add(RebarForm.Row("ปลายเปิด", RebarForm.Value(Shape()), 104));
        group.Children.Add(RebarForm.Note((_s.Root switch
        {
            BmRoot.Beam => "ยื่นจากคาน: ต่อออกจากคานแนวเดียวกันผ่านเสา — เหล็กบนวิ่งกลับเข้าคานด้านใน · เหล็กของคานยื่นแยกจากคานด้านใน",
            BmRoot.Midspan => "ยื่นกลางคาน: ยื่นออกจากกลางคานที่ขวางอยู่ — คานนั้นเป็นจุดรองรับแทนเสา",
            _ => "ยื่นจากเสา: เสาที่โคนคานเป็นจุดรองรับ",
        }) + " · ปลายเปิด = ปลายที่ไม่มีเสาหรือคานรองรับ อ่านจากโมเดลเอง ไม่ต้องคลิก · คลิกเฉพาะคานยื่น"));
        page.Children.Add(RebarForm.Group(n + ".1", "รูปแบบคานยื่น", group));

        // Free ends are found by support width under 1 mm. For the column demo the last support
        // has width 0 while the first is 250 wide, so it reads right end, 1625 − 125 = 1500 mm
        // from the grid. A left free end is measured from its own From to the next support's
        // centre.
        string Shape() => sup.Count < 2 ? "—"
            : sup[0].Width < 1 && sup[^1].Width < 1 ? "ทั้งสองปลาย (ไม่พบจุดรองรับ — ตรวจรูปแบบที่เลือก)"
            : sup[0].Width < 1 ? $"ปลายซ้าย · ยื่น {(sup[1].From + sup[1].To) / 2 - sup[0].From:0} มม. จากกริด"
            : sup[^1].Width < 1 ? $"ปลายขวา · ยื่น {sup[^1].To - (sup[^2].From + sup[^2].To) / 2:0} มม. จากกริด"
            : "ไม่มี (ทุกปลายมีจุดรองรับ)";
    }

    /// <summary>Two cards — top bars and bottom bars — each a row table with its
    /// own [+ เพิ่มแถว].</summary>
    void MainPage(StackPanel page, int n)
    {
        // Each card gets a setter that puts a changed layer back into the Main record, so the
        // shared Layer helper serves top and bottom alike.
        Layer($"{n}.1", "เหล็กบน (TOP BAR) — ตลอดแนว", true, _s.Main.Top,
            l => _s.Main with { Top = l });
        Layer($"{n}.2", "เหล็กล่าง (BOTTOM BAR) — ตลอดแนว", false, _s.Main.Bottom,
            l => _s.Main with { Bottom = l });

        void Layer(string number, string title, bool top, BmLayer layer, Func<BmLayer, BmMain> set)
        {
            // Reads the live layer rather than the captured one: edits that only refresh the
            // preview do not rebuild this page, so the captured layer can be out of date.
            BmLayer Current() => top ? _s.Main.Top : _s.Main.Bottom;

            // Replaces one row by index and copies the layer-level hook angles across, since the
            // layer constructor takes only the rows.
            BmLayer With(int at, Func<BmRow, BmRow> change)
            {
                var current = Current();
                return new BmLayer([.. current.Rows.Select((r, i) => i == at ? change(r) : r)])
                { StartAngle = current.StartAngle, EndAngle = current.EndAngle };
            }

            // Row 0 is the outer row and is always on. A row without its own hook angles shows the
            // layer's angles.
            var rows = layer.Rows.Select((r, k) =>
            {
                var label = k == 0 ? "แถว 1 (ผิว)" : "แถว " + (k + 1);
                var on = k == 0 || r.On;
                var hs = r.StartAngle ?? layer.StartAngle;
                var he = r.EndAngle ?? layer.EndAngle;
                // Row 0 keeps at least 2 bars, the two stirrup corners, and other rows at least 1:
                // an entry of 1 on the first row is stored as 2. The form's count flag is stored
                // inverted as BySpacing.
                void Put(BarSpec b, bool rebuild) => Set(_s with
                {
                    Main = set(With(k, row => row with
                    {
                        On = k == 0 || b.On, Bar = b.Bar, BySpacing = !b.ByCount,
                        Spacing = b.Spacing, Count = Math.Max(k == 0 ? 2 : 1, b.Count),
                        StartAngle = b.HookStart, EndAngle = b.HookEnd,
                    })),
                }, rebuild);
                // Row 0 gets no remove action, so a layer can never lose its outer row.
                return new RebarForm.BarRow(label,
                    new BarSpec(on, r.Bar, !r.BySpacing, r.Spacing, r.Count, hs, he),
                    Put, "เส้น", BmHooks.Angles, false, k == 0,
                    k == 0 ? null : () =>
                    {
                        // Removes row k from the current layer, not from the snapshot, and keeps
                        // the layer hook angles.
                        var current = Current();
                        Set(_s with
                        {
                            Main = set(new BmLayer(
                                [.. current.Rows.Where((_, i) => i != k)])
                            { StartAngle = current.StartAngle, EndAngle = current.EndAngle }),
                        }, rebuild: true);
                    },
                    null);
            });
            var holder = new StackPanel();
            holder.Children.Add(RebarForm.BarTable(_bars, "DB", rows));
            // A new row copies the last row's bar and settings with a count of 2 and is added at
            // the end.
            var add = RebarForm.Small("+ เพิ่มแถว", () =>
            {
                var current = Current();
                Set(_s with
                {
                    Main = set(new BmLayer([.. current.Rows, current.Rows[^1] with { Count = 2 }])
                    {
                        StartAngle = current.StartAngle,
                        EndAngle = current.EndAngle,
                    }),
                }, rebuild: true);
            }, false);
            add.HorizontalAlignment = HorizontalAlignment.Right;
            add.Margin = new Thickness(0, 4, 0, 4);
            holder.Children.Add(add);
            // The totals line uses the snapshot layer, which is up to date because every row edit
            // that rebuilds also rebuilds this note.
            holder.Children.Add(RebarForm.Note(
                $"รวม {Label(layer)} · แถวถัดเข้าไปห่างขนาดเหล็ก + 25 มม. " +
                "· แถว 1 ใส่เสมอ อย่างน้อย 2 เส้นที่มุมปลอก · @ ระยะ = ห่างไม่เกินตามความกว้างคาน " +
                "· Hook Start = ปลายต้นคาน · Hook End = ปลายท้ายคาน (แยกรายแถว)"));
            page.Children.Add(RebarForm.Group(number, title, holder));
        }
    }

    /// <summary>Extra top bars at the supports and extra bottom bars at mid-span.</summary>
    void ExtraPage(StackPanel page, int n)
    {
        // x is a snapshot; every setter below builds from the live _s.Extra so edits made since
        // the page was built are kept.
        var x = _s.Extra;
        var near = new StackPanel();
        var rows = new List<RebarForm.BarRow>
        {
            new("ริมเสา",
                new BarSpec(x.TopOn, x.TopBar, !x.TopBySpacing,
                    x.TopSpacing, x.TopCount, x.TopStartAngle, x.TopEndAngle),
                (b, rebuild) =>
                {
                    Set(_s with
                    {
                        Extra = _s.Extra with
                        {
                            TopOn = b.On,
                            TopInnerOn = _s.Extra.InnerOn,
                            TopBar = b.Bar,
                            TopBySpacing = !b.ByCount,
                            TopSpacing = b.Spacing,
                            TopCount = Math.Max(1, b.Count),
                            TopStartAngle = b.HookStart,
                            TopEndAngle = b.HookEnd,
                        },
                    }, rebuild);
                }, "เส้น", BmHooks.Angles, false, false, null, null),
        };
        // Single spans have no inner support, so the second top row exists only for continuous
        // beams and cantilevers.
        if (_kind != BmKind.Single)
            rows.Add(new RebarForm.BarRow(_kind == BmKind.Cantilever ? "เหนือเสา" : "กลางเสา",
                new BarSpec(x.InnerOn, x.InnerBar, !x.InnerBySpacing,
                    x.InnerSpacing, x.InnerCount, x.TopInnerStartAngle, x.TopInnerEndAngle),
                (b, rebuild) =>
                {
                    Set(_s with
                    {
                        Extra = _s.Extra with
                        {
                            TopInnerOn = b.On,
                            TopInnerBar = b.Bar,
                            InnerBySpacing = !b.ByCount,
                            InnerSpacing = b.Spacing,
                            TopInnerCount = Math.Max(1, b.Count),
                            TopInnerStartAngle = b.HookStart,
                            TopInnerEndAngle = b.HookEnd,
                        },
                    }, rebuild);
                }, "เส้น", BmHooks.Angles, false, false, null, null));
        var table = RebarForm.BarTable(_bars, "DB", rows);
        near.Children.Add(table);
        // Length inputs differ by kind: cantilevers set a back length as a multiple of the reach
        // plus a minimum fraction, single spans one end fraction, continuous beams interior and
        // end fractions.
        if (_kind == BmKind.Cantilever)
        {
            // This edit only refreshes the preview; the page itself is left as it is.
            near.Children.Add(RebarForm.Row("ยาวเข้าช่วงใน", RebarForm.Num(x.CantileverBack,
                "เท่าระยะยื่น", v => Set(_s with
                {
                    Extra = _s.Extra with { CantileverBack = v },
                }, rebuild: false), 150, allowZero: false), 104));
            near.Children.Add(RebarForm.Row("หรืออย่างน้อย", RebarForm.Fraction(x.InteriorFrac,
                f => Set(_s with
                {
                    Extra = _s.Extra with { InteriorFrac = f },
                }, rebuild: true)), 104));
        }
        else if (_kind == BmKind.Single)
            near.Children.Add(RebarForm.Row("ยาวจากกริด", RebarForm.Line(RebarForm.Fraction(x.EndFrac,
                f => Set(_s with
                {
                    Extra = _s.Extra with { EndFrac = f },
                }, rebuild: true)), RebarForm.Word("ทั้งสองปลาย แล้วงอลงในเสา")), 104));
        else
        {
            near.Children.Add(RebarForm.Row("หัวเสาใน",
                RebarForm.Fraction(x.InteriorFrac, f => Set(_s with
                {
                    Extra = _s.Extra with { InteriorFrac = f },
                }, rebuild: true)), 104));
            near.Children.Add(RebarForm.Row("หัวเสาริม",
                RebarForm.Fraction(x.EndFrac, f => Set(_s with
                {
                    Extra = _s.Extra with { EndFrac = f },
                }, rebuild: true)), 104));
        }
        // Picks whether the extra top bars share a main-bar row or take a row of their own.
        near.Children.Add(RebarForm.Row("แถว",
            RebarForm.RowSwitch(x.TopRow, v => Set(_s with
            {
                Extra = _s.Extra with { TopRow = v },
            }, rebuild: true)), 104));
        near.Children.Add(RebarForm.Note(
            _kind == BmKind.Single
                ? "วัดจากกริด (กึ่งกลางเสา) · L/4 ทั้งสองปลาย งอลงในเสา · ตามหนังสือคานช่วงเดียวรับโมเมนต์"
                  + "บวก — ปิดไว้ตั้งต้น ใส่เมื่อต้องการ"
                : _kind == BmKind.Cantilever
                ? "เหล็กบนเหนือเสา: ด้านคานยื่นวิ่งถึงปลายอิสระแล้วงอลง · ด้านช่วงในยาว "
                  + "1.5 เท่าระยะยื่น (หรือ L/4 ถ้ามากกว่า)"
                : "วัดจากกริด (กึ่งกลางเสา) · หัวเสาใน = L1/4 หรือ L2/4 ใช้ค่าที่มากกว่า ทั้งสองข้าง "
                  + "· หัวเสาริม = L/4 และงอลงในเสา · แถว 1 = แทรกระหว่างเหล็กหลัก · แถว 2 = แถวของตัวเอง"));
        page.Children.Add(RebarForm.Group(n + ".1", "เหล็กบนเสริมที่หัวเสา (TOP BAR)", near));
        var far = new StackPanel();
        // The bottom extra is one row for every kind.
        var table2 = RebarForm.BarTable(_bars, "DB", new[]
        {
            new RebarForm.BarRow("กลางช่วง",
                new BarSpec(x.BottomOn, x.BottomBar, !x.BottomBySpacing,
                    x.BottomSpacing, x.BottomCount, x.BottomStartAngle, x.BottomEndAngle),
                (b, rebuild) =>
                {
                    Set(_s with
                    {
                        Extra = _s.Extra with
                        {
                            BottomOn = b.On,
                            BottomBar = b.Bar,
                            BottomBySpacing = !b.ByCount,
                            BottomSpacing = b.Spacing,
                            BottomCount = Math.Max(1, b.Count),
                            BottomStartAngle = b.HookStart,
                            BottomEndAngle = b.HookEnd,
                        },
                    }, rebuild);
                }, "เส้น", BmHooks.Angles, false, false, null, null),
        });
        far.Children.Add(table2);
        // Single spans use one cut fraction at both ends; other kinds cut separately before inner
        // and end supports.
        if (_kind == BmKind.Single)
        {
            far.Children.Add(RebarForm.Row("หยุดก่อนกริด", RebarForm.Line(RebarForm.Fraction(x.EndCutFrac,
                f => Set(_s with
                {
                    Extra = _s.Extra with { EndCutFrac = f },
                }, rebuild: true)), RebarForm.Word("ทั้งสองปลาย")), 104));
        }
        else
        {
            far.Children.Add(RebarForm.Row("หยุดก่อนเสาใน",
                RebarForm.Fraction(x.CutFrac, f => Set(_s with
                {
                    Extra = _s.Extra with { CutFrac = f },
                }, rebuild: true)), 104));
            far.Children.Add(RebarForm.Row("หยุดก่อนเสาริม",
                RebarForm.Fraction(x.EndCutFrac, f => Set(_s with
                {
                    Extra = _s.Extra with { EndCutFrac = f },
                }, rebuild: true)), 104));
        }
        // Same row choice as the top extras, for the bottom bars.
        far.Children.Add(RebarForm.Row("แถว",
            RebarForm.RowSwitch(x.BottomRow, v => Set(_s with
            {
                Extra = _s.Extra with { BottomRow = v },
            }, rebuild: true)), 104));
        far.Children.Add(RebarForm.Note(
            (_kind == BmKind.Single
                ? "วัดจากกริด · หยุดก่อนกริดทั้งสองปลาย L/8"
                : "วัดจากกริด · หยุดก่อนเสาใน L/6 · ก่อนเสาริม L/8")
            + (_kind == BmKind.Cantilever ? " · ไม่มีในช่วงคานยื่น" : "")));
        page.Children.Add(RebarForm.Group(n + ".2", "เหล็กล่างเสริมกลางช่วง (EXTRA BAR)", far));
    }

    /// <summary>Stirrups: uniform or zoned, with one group per zone (S0 remainder,
    /// S1 / S2 at the supports).</summary>
    void TiesPage(StackPanel page, int n)
    {
        // Switching between uniform and zoned rebuilds the page, because the number of zone groups
        // changes.
        var ties = _s.Ties;
        var modePage = new StackPanel();
        var mode = new Theme.KitSwitch(
            [
                ("uniform", RebarForm.Tile(BeamRebarPictures.TieMode(false, 52), "เท่ากันตลอดช่วง")),
                ("zoned", RebarForm.Tile(BeamRebarPictures.TieMode(true, 52), "กำหนดช่วง")),
            ],
            ties.Mode == BmTieMode.Uniform ? "uniform" : "zoned",
            k => Set(_s with
            {
                Ties = _s.Ties with
                {
                    Mode = k == "uniform" ? BmTieMode.Uniform : BmTieMode.Zoned,
                },
            }, rebuild: true), true);
        mode.Element.HorizontalAlignment = HorizontalAlignment.Left;
        mode.Element.Margin = new Thickness(0, 0, 0, 10);
        modePage.Children.Add(mode.Element);
        // Changing the first-stirrup offset only refreshes the preview, since Set is called
        // without a rebuild.
        modePage.Children.Add(RebarForm.Row("ปลอกแรกห่างผิวเสา",
            RebarForm.Num(ties.FirstOffset, "มม.",
                v => Set(_s with
                {
                    Ties = _s.Ties with { FirstOffset = v },
                }), 110, allowZero: false), 130));
        page.Children.Add(RebarForm.Group(n + ".1", "รูปแบบช่วงเหล็กปลอก", modePage));
        // Zones shown per mode and kind: uniform has S0 only; zoned cantilevers have S0 and S2,
        // single spans S0 and S1, continuous beams S0, S1 and S2. The third item is the fixed
        // length text used for S0.
        var keys = ties.Mode == BmTieMode.Uniform
            ? new[] { ("S0", "S0 ตลอดช่วง", "ทั้งช่วง จากปลอกแรกถึงปลอกสุดท้าย") }
            : _kind == BmKind.Cantilever
            ? [("S0", "S0 กลางช่วง", "ที่เหลือ ถึงปลายยื่น"), ("S2", "S2 ที่โคนคาน", "")]
            : _kind == BmKind.Single
            ? [("S0", "S0 กลางช่วง", "ที่เหลือระหว่าง S1 ทั้งสองข้าง"), ("S1", "S1 ริมเสา", "")]
            : new[]
            {
                ("S0", "S0 กลางช่วง", "ที่เหลือระหว่าง S1 / S2"),
                ("S1", "S1 ริมเสาริม", ""),
                ("S2", "S2 ริมเสาใน", ""),
            };
        // Zone groups are numbered from .2 because the mode group is .1.
        var next = 2;
        foreach (var (key, title, span) in keys)
        {
            var z = ties.Of(key);
            // Writes a zone back into its own slot; any key other than S1 or S2 goes to S0. The
            // parameter's name hides the counter of the same name only inside this helper.
            void Put(BmTieZone next, bool rebuild = true) => Set(_s with
            {
                Ties = key switch
                {
                    "S1" => _s.Ties with { S1 = next },
                    "S2" => _s.Ties with { S2 = next },
                    _ => _s.Ties with { S0 = next },
                },
            }, rebuild);
            var groupPage = new StackPanel();
            // S0 has no length of its own, so it shows a description; S1 and S2 get a length
            // picker.
            if (key == "S0")
            {
                groupPage.Children.Add(RebarForm.Row("ความยาวช่วง",
                    RebarForm.Value(span), 96));
            }
            else
            {
                // The sample line's height feeds the 2h readout, so 500 mm shows 1000 mm.
                groupPage.Children.Add(RebarForm.Row("ความยาวช่วง", ZoneLength(z.Reach, Sample.Line.H,
                    len => Put(z with { Length = len })), 96));
            }
            groupPage.Children.Add(RebarForm.Row("รูปแบบปลอก", PatternPicker(z.Pattern,
                p => Put(z with { Pattern = p })), 96));
            // Stirrup hooks are fixed at 135° and no hook choice list is passed. Counts are kept
            // at one or more.
            groupPage.Children.Add(RebarForm.BarTable(_bars, null, new[]
            {
                new RebarForm.BarRow(key, new BarSpec(true,
                    z.Bar, z.ByCount, z.Spacing, z.Count,
                    135, 135),
                    (b, rebuild) => Put(z with
                    {
                        Bar = b.Bar, ByCount = b.ByCount, Spacing = b.Spacing,
                        Count = Math.Max(1, b.Count),
                    }, rebuild),
                    "ตัว", null, true, true, null, null),
            }));
            page.Children.Add(RebarForm.Group($"{n}.{next++}", title, groupPage));
        }
        page.Children.Add(RebarForm.Note(
            "ปลอกปิด ขอ 135° · ปลอกคู่ = ปลอกปิดสองวงซ้อนกันที่เหล็กกลางแถว " +
            "(แถวละ 3 เส้นขึ้นไป) · L = ช่วงคานกริดถึงกริด · ระยะห่างไม่เกิน d/2 และ " +
            "600 มม. · @ ระยะ = Layout Maximum Spacing · จำนวน = ต่อช่วงปลอก (Fixed Number) " +
            "กระจายเต็มความยาวช่วง"));
    }

    /// <summary>Zone length choices: 2h, L/4, L/6, L/8 or a set length in mm.</summary>
    static FrameworkElement ZoneLength(BmZoneLength len, double h, Action<BmZoneLength> set)
    {
        // Compares fractions with a 1e-6 tolerance because 1.0/6 is not exact in binary. A
        // fraction other than 1/4, 1/6 or 1/8, and any fixed length, selects "set".
        var kind = len.Kind == BmLenKind.TwoH ? "2h"
            : len.Kind == BmLenKind.Fraction && Math.Abs(len.Value - 0.25) < 1e-6 ? "4"
            : len.Kind == BmLenKind.Fraction && Math.Abs(len.Value - 1.0 / 6) < 1e-6 ? "6"
            : len.Kind == BmLenKind.Fraction && Math.Abs(len.Value - 0.125) < 1e-6 ? "8"
            : "set";
        var box = new StackPanel { Orientation = Orientation.Horizontal };
        // Choosing "set" seeds a fixed length: the current one if already fixed, otherwise 2h (h =
        // 500 gives 1000 mm).
        box.Children.Add(new Theme.KitSwitch(
            [
                ("2h", new TextBlock { Text = "2h" , VerticalAlignment = VerticalAlignment.Center }),
                ("4", new TextBlock { Text = "L/4", VerticalAlignment = VerticalAlignment.Center }),
                ("6", new TextBlock { Text = "L/6", VerticalAlignment = VerticalAlignment.Center }),
                ("8", new TextBlock { Text = "L/8", VerticalAlignment = VerticalAlignment.Center }),
                ("set", new TextBlock { Text = "กำหนดเอง", VerticalAlignment = VerticalAlignment.Center }),
            ], kind, k => set(k switch
            {
                "2h" => BmZoneLength.TwoH,
                "4" => new BmZoneLength(BmLenKind.Fraction, 0.25),
                "6" => new BmZoneLength(BmLenKind.Fraction, 1.0 / 6),
                "8" => new BmZoneLength(BmLenKind.Fraction, 0.125),
                _ => new BmZoneLength(BmLenKind.Fixed, len.Kind == BmLenKind.Fixed ? len.Value : 2 * h),
            }), false).Element);
        // The millimetre field appears only for a set length; 2h shows its computed value, and the
        // fractions show nothing extra.
        if (kind == "set")
        {
            var field = RebarForm.Num(len.Value, "มม.", v => set(
                new BmZoneLength(BmLenKind.Fixed, v)), 100, allowZero: false);
            field.Margin = new Thickness(8, 0, 0, 0);
            box.Children.Add(field);
        }
        else if (kind == "2h")
            box.Children.Add(new TextBlock
            {
                Text = $"= {2 * h:0} มม.", Foreground = Theme.Kit.Brush("Mute"),
                FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            });
        return box;
    }

    /// <summary>A zone's reinforcement: "2-DB16" | "DB16 @150".</summary>
    static string Zone(BmTieZone z) => z.ByCount ? z.Count + "-" + z.Bar : $"{z.Bar} @{z.Spacing:0}";

    /// <summary>Summary words for the stirrups: one pattern across the span, or
    /// the zones.</summary>
    static string TieWords(BmTies t)
    {
        // Uniform mode describes only S0, with its pattern name.
        if (t.Mode == BmTieMode.Uniform)
            return PatternName(t.S0.Pattern) + " " + Zone(t.S0) + " ตลอดช่วง";
        // Cantilever wording drops S1; callers set the Cantilever flag themselves before calling.
        return t.Cantilever
            ? "S0 " + Zone(t.S0) + " · S2 " + Zone(t.S2)
            : "S0 " + Zone(t.S0) + " · S1 " + Zone(t.S1) + " · S2 " + Zone(t.S2);
    }

    /// <summary>Single (ปลอกเดี่ยว) or double (ปลอกคู่) stirrups.</summary>
    static string PatternName(BmTiePattern p) => p == BmTiePattern.Double ? "ปลอกคู่" : "ปลอกเดี่ยว";

    /// <summary>
    /// Offers the enum's default value and Double. PatternName calls every value other than Double
    /// a single stirrup.
    /// </summary>
    static FrameworkElement PatternPicker(BmTiePattern current, Action<BmTiePattern> pick) =>
        RebarForm.Palette(current, [default, BmTiePattern.Double], PatternName,
            (p, size) => BeamRebarPictures.TiePattern(p, size), "รูปแบบปลอก", pick);

    void EndsPage(StackPanel page, int n)
    {
        // Cantilevers have their own anchorage page, so the rest of this method serves single and
        // continuous beams only.
        if (_kind == BmKind.Cantilever)
        {
            CantileverEnds(page, n);
            return;
        }

        var e = _s.Ends;
        // The millimetre readouts use the top layer's bar diameter: a leg of 12d with a 16 mm bar
        // reads 192 mm.
        var bar = _s.Main.Top.Bar.D;
        var model = new StackPanel();
        var anchor = new StackPanel { Orientation = Orientation.Horizontal };
        anchor.Children.Add(RebarForm.Num(e.LegD, "d", v => Set(_s with
        {
            Ends = _s.Ends with { LegD = v },
        }, rebuild: true), 110, allowZero: false));
        anchor.Children.Add(RebarForm.Value(
            $"  = {e.LegD * bar:0} มม. ({_s.Main.Top.Bar})"));
        model.Children.Add(RebarForm.Row("ขางอ 90° ในเสาริม", anchor, 130));
        model.Children.Add(RebarForm.Note(
            "เหล็กหลักวิ่งถึงเสาริมแล้วงอ 90° ขาไม่น้อยกว่า 12d · คานยื่น = งอลงที่ปลายอิสระ"));
        if (_kind == BmKind.Cantilever)
            page.Children.Add(RebarForm.Group(n + ".1", "ยึดปลาย (คานยื่น)", model,
                BeamRebarPictures.Category("ends", 90),
                "งอ 90° ในเสาริม"));
        var lap = new StackPanel();
        var lapRow = new StackPanel { Orientation = Orientation.Horizontal };
        // Lap length is also entered in bar diameters and shown in millimetres from the same top
        // bar.
        lapRow.Children.Add(RebarForm.Num(e.LapD, "d", v => Set(_s with
        {
            Ends = _s.Ends with { LapD = v },
        }, rebuild: true), 110, allowZero: false));
        lapRow.Children.Add(RebarForm.Value($"  = {e.LapD * bar:0} มม."));
        lap.Children.Add(RebarForm.Row("ความยาวต่อทาบ", lapRow, 130));
        // A stock length of zero or less means bars run full length with no laps; the lap-type and
        // stagger choices then stay hidden.
        lap.Children.Add(RebarForm.Row("ความยาวเหล็กเส้น", RebarForm.Stock(e.Stock, v => Set(_s with
        {
            Ends = _s.Ends with { Stock = v },
        }, rebuild: true)), 130));
        if (e.Stock > 0)
        {
            var kind = new Theme.KitSwitch(
                [
                    ("straight", RebarForm.Tile(Obtalix.Ui.Rebar.RebarPictures.LapKind(false, 52), "ตรงไม่หลบ")),
                    ("cranked", RebarForm.Tile(Obtalix.Ui.Rebar.RebarPictures.LapKind(true, 52), "หลบแบบเหล็กเสา")),
                ],
                e.Lap == BmLapKind.Cranked ? "cranked" : "straight",
                k => Set(_s with
                {
                    Ends = _s.Ends with
                    {
                        Lap = k == "cranked" ? BmLapKind.Cranked : BmLapKind.Straight,
                    },
                }, rebuild: true), true);
            lap.Children.Add(RebarForm.Row("การต่อ", kind.Element, 130));
            var position = new Theme.KitSwitch(
                [
                    ("stagger", RebarForm.Tile(Obtalix.Ui.Rebar.RebarPictures.LapStagger(true, 52), "เว้นเส้น")),
                    ("together", RebarForm.Tile(Obtalix.Ui.Rebar.RebarPictures.LapStagger(false, 52), "ตรงกัน")),
                ],
                e.Stagger ? "stagger" : "together",
                k => Set(_s with
                {
                    Ends = _s.Ends with { Stagger = k == "stagger" },
                }, rebuild: true), true);
            lap.Children.Add(RebarForm.Row("ตำแหน่งต่อ", position.Element, 130));
        }
        // The note's stock length is printed in metres with at most one decimal, e.g. 12000 mm
        // becomes 12 m.
        lap.Children.Add(RebarForm.Note(e.Stock <= 0
            ? "ปิด = เหล็กยาวตลอดทั้งเส้น ไม่คำนวณการต่อ · เปิดเมื่อเหล็กยาวเกินความยาวเหล็กเส้น"
            : $"เหล็กบนต่อกลางช่วง (L/4–3L/4) · เหล็กล่างต่อริม (ไม่เกิน L/4 จากกริดเสา) " +
              $"· ทาบอยู่ในช่วงทั้งระยะ · แต่ละท่อนยาวที่สุดที่ไม่เกิน {e.Stock / 1000.0:0.#} ม. " +
              $"· หลบแบบเหล็กเสา = ท่อนที่ทาบเยื้องเข้าในคานหนึ่งขนาดเหล็ก (1:{e.Crank:0}) " +
              "· เว้นเส้น = เส้นเว้นเส้นต่อถอยหลัง 1.3 เท่าระยะทาบ"));
        page.Children.Add(RebarForm.Group($"{n}.{(_kind == BmKind.Cantilever ? 2 : 1)}", "ระยะต่อทาบ", lap));
        var avoid = new StackPanel();
        // Toggling column-cage avoidance also clears TopUnder and BottomOver, so those flags never
        // carry over between the two modes.
        var cage = new Theme.KitSwitch(
            [
                ("none", RebarForm.Tile(Obtalix.Ui.Rebar.RebarPictures.Dodge(false, 72), "ไม่หลบ")),
                ("cage", RebarForm.Tile(Obtalix.Ui.Rebar.RebarPictures.Dodge(true, 72), "หลบแกนเสา")),
            ],
            e.InsideColumnCage ? "cage" : "none",
            k => Set(_s with
            {
                Ends = _s.Ends with { InsideColumnCage = k == "cage", TopUnder = false, BottomOver = false },
            }, rebuild: true), true);
        cage.Element.HorizontalAlignment = HorizontalAlignment.Left;
        cage.Element.Margin = new Thickness(0, 2, 0, 6);
        avoid.Children.Add(cage.Element);
        // The offset from the column face is asked for only when the cage mode is on.
        if (e.InsideColumnCage)
            avoid.Children.Add(RebarForm.Row("ถัดจากผิวเสา", RebarForm.Num(e.ColumnCage,
                "มม.", v => Set(_s with
                {
                    Ends = _s.Ends with { ColumnCage = v },
                }, rebuild: true), 110, allowZero: false), 130));
        avoid.Children.Add(RebarForm.Note(e.InsideColumnCage
            ? "ปลายเหล็กคานหยุดในกรงเหล็กเสา ถัดจากผิวเสาเท่า Cover + ปลอก + เหล็กยืนของเสา ไม่ชนเหล็กยืน"
            : "ปลายเหล็กคานวิ่งถึงผิวเสาด้านไกลหัก Cover"));
        page.Children.Add(RebarForm.Group($"{n}.{(_kind == BmKind.Cantilever ? 3 : 2)}", "หลบเหล็ก", avoid));
    }

    /// <summary>Cantilever anchorage: an L bar bent down in the column, or a
    /// straight bar running Ld past the grid into the inner beam; Ld is 40d, L/4
    /// or a set length.</summary>
    void CantileverEnds(StackPanel page, int n)
    {
        // Falls back to the same default as RootPage when no cantilever settings exist yet.
        var x = _s.Cant ?? new BmCantEnds(BmTopRoot.Bend, BmLd.D40, 600);
        var bar = _s.Main.Top.Bar.D;

        void Put(BmCantEnds next) => Set(_s with
        {
            Cant = next,
        }, rebuild: true);
        var group = new StackPanel();
        // A column root uses the bent bar shape; other roots use the straight bar.
        var model = _s.Root == BmRoot.Column;
        group.Children.Add(RebarForm.Row("รูปเหล็ก",
            RebarForm.Line(BeamRebarPictures.CantTop(model, 44), RebarForm.Value(model
                ? "ตัว L (M_17A) — งอลงในเสายาว Ld"
                : "เส้นตรง (M_00) — ยาวเลยกริดเข้าคานด้านใน Ld")), 104));
        // Any Ld kind other than Quarter or Fixed shows as 40d.
        var pageLd = x.Ld == BmLd.Quarter ? "4" : x.Ld == BmLd.Fixed ? "set" : "40";
        var pass = new StackPanel { Orientation = Orientation.Horizontal };
        var group0 = new Theme.KitSwitch(
            [
                ("40", new TextBlock { Text = "40d", VerticalAlignment = VerticalAlignment.Center }),
                ("4", new TextBlock { Text = "L/4", VerticalAlignment = VerticalAlignment.Center }),
                ("set", new TextBlock { Text = "กำหนดเอง", VerticalAlignment = VerticalAlignment.Center }),
            ], pageLd, k => Put(x with
            {
                Ld = k switch { "4" => BmLd.Quarter, "set" => BmLd.Fixed, _ => BmLd.D40 },
            }), false);
        pass.Children.Add(group0.Element);
        // The reach measures from the support centre next to the free end. With a free right end
        // it is last.To minus that centre (1625 − 125 = 1500 for the demo). A free second support
        // gives 0, a free left end is the next centre minus first.From, and fewer than two
        // supports give 0.
        var spans = Sample.Line.Supports;
        var reach = spans is { Count: >= 2 }
            ? spans[^1].Width < 1 ? spans[^1].To - (spans[^2].From + spans[^2].To) / 2
                : spans[1].Width < 1 ? 0
                : (spans[1].From + spans[1].To) / 2 - spans[0].From
            : 0;
        // A fixed Ld shows an editable millimetre field; the other kinds show the value LdOf works
        // out from bar size and reach.
        if (x.Ld == BmLd.Fixed)
        {
            var custom = RebarForm.Num(x.LdMm, "มม.", v => Put(x with { LdMm = v }),
                110, allowZero: false);
            custom.Margin = new Thickness(8, 0, 0, 0);
            pass.Children.Add(custom);
        }
        else
        {
            pass.Children.Add(new TextBlock
            {
                Text = $"= {x.LdOf(bar, reach):0} มม.",
                Foreground = Theme.Kit.Brush("Mute"), FontSize = 12.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0),
            });
        }
        group.Children.Add(RebarForm.Row("ระยะยึด Ld", pass, 104));
        group.Children.Add(RebarForm.Note(
            (_s.Root == BmRoot.Column
                ? "ยื่นจากเสา: เหล็กบนและล่างวิ่งถึงผิวไกลของเสา (หัก Cover) แล้วงอลงยาว Ld"
                : "ยื่นจากคาน · ยื่นกลางคาน: เหล็กบนและล่างเป็นเส้นตรง วิ่งเลยกริดเข้าคานด้านในยาว Ld")
            + " · L = ระยะยื่นจากกริด · ปลายยื่นเปิด ตาม Hook ต้น/ปลาย ในหัวข้อ 04 (ต้น = โคนคาน · ปลาย = ปลายยื่น) · เหล็กเต็มเส้น ไม่ต่อทาบ"));
        page.Children.Add(RebarForm.Group($"{n}.1", "ยึดปลายคานยื่น (Ld)", group, null, null));
    }

    void CheckPage(StackPanel page, int n)
    {
        var s = _s;
        var shot = Sample;
        // Checks run on the selected or demo line with covers applied.
        var covered = Covered(shot.Line);
        var checks = BeamRebarChecks.Check(covered, s).ToList();
        var picture = new StackPanel();
        foreach (var c in checks)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var mark = new TextBlock
            {
                Text = c.Ok ? "✓" : "⚠", Width = 20, FontWeight = FontWeights.Medium,
                Foreground = c.Ok ? new SolidColorBrush(BeamRebarPictures.Extra) : Theme.Kit.Brush("DangerText"),
            };
            DockPanel.SetDock(mark, Dock.Left);
            row.Children.Add(mark);
            row.Children.Add(new TextBlock
            {
                Text = c.Text, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Foreground = c.Ok ? Theme.Kit.Brush("Ink") : Theme.Kit.Brush("DangerText"),
            });
            picture.Children.Add(row);
        }
        // The group title says either that all checks pass or how many fail.
        var remaining = checks.Count(c => !c.Ok);
        page.Children.Add(RebarForm.Group(n + ".1",
            remaining == 0 ? "ตรวจสอบ — ผ่านทุกข้อ" : $"ตรวจสอบ — ⚠ {remaining} ข้อ", picture));
        var words = new StackPanel();
        // Adds one label-and-value row to the summary group.
        void Facts(string a, string b) => words.Children.Add(RebarForm.Row(a, RebarForm.Value(b), 110));
        Facts("คานที่เลือก", $"{_picked.Count} แนว · {_picked.Sum(p => p.Line.Spans.Count)} ช่วง");
        Facts("เหล็กบน", Label(s.Main.Top));
        Facts("เหล็กล่าง", Label(s.Main.Bottom));
        // The inner-bar part is left out for single spans, which have no inner support.
        Facts("บนเสริม", !s.Extra.TopOn ? "ไม่ใช้"
            : $"ริมเสา {s.Extra.TopCount}-{s.Extra.TopBar}{(_kind == BmKind.Single ? "" : $" · กลางเสา {s.Extra.InnerCount}-{s.Extra.InnerBar}")} แถว {s.Extra.TopRow}");
        Facts("ล่างเสริม", s.Extra.BottomOn ? $"{s.Extra.BottomCount}-{s.Extra.BottomBar} แถว {s.Extra.BottomRow}" : "ไม่ใช้");
        // The cantilever flag comes from the window's kind here, not from the settings.
        Facts("เหล็กปลอก", TieWords(s.Ties with { Cantilever = _kind == BmKind.Cantilever }));
        // Lists the anchor leg only when Anchor is set, then the lap details, or "full length"
        // when stock is zero or less.
        Facts("ยึดปลาย · ทาบ", (s.Ends.Anchor ? $"งอ {s.Ends.LegD:0}d · " : "") +
            (s.Ends.Stock <= 0 ? "ยาวตลอด ไม่ต่อ"
                : $"เหล็กเส้น {s.Ends.Stock / 1000.0:0.#} ม. · ทาบ {s.Ends.LapD:0}d" +
                  (s.Ends.Lap == BmLapKind.Cranked ? " หลบแบบเหล็กเสา" : " ตรง") +
                  (s.Ends.Stagger ? " · เว้นเส้น" : " · ตรงกัน")) +
            (s.Ends.InsideColumnCage ? " · หลบแกนเสา" : ""));
        page.Children.Add(RebarForm.Group(n + ".2", "สรุปการตั้งค่า", words));
        // The bar list covers every picked line in full, unlike the two-span preview; with nothing
        // picked it plans the sample instead.
        var plans = _picked.Count > 0
            ? _picked.Select(p => BeamRebarPlanner.Plan(Covered(p.Line), s))
            : new[] { BeamRebarPlanner.Plan(Covered(shot.Line), s) };
        var bars = BeamRebarSummary.Bars(plans);
        // The header takes row 0, so data starts at row 1 and the total lands on the row after the
        // last bar.
        var table = RebarForm.Table(["รายการ", "ขนาด", "จำนวน", "ยาว/เส้น ม.", "ยาวรวม ม.", "น้ำหนัก กก."],
            [140, 56, 56, 76, 80, 80]);
        int r = 1;
        foreach (var line in bars)
        {
            RebarForm.Cell(table, r, 0, RebarForm.Value(line.Name));
            RebarForm.Cell(table, r, 1, RebarForm.Value(line.Size));
            // Invariant culture keeps the decimal point the same whatever the machine's regional
            // settings.
            RebarForm.Cell(table, r, 2, RebarForm.Value(line.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            RebarForm.Cell(table, r, 3, RebarForm.Value(line.Each.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            RebarForm.Cell(table, r, 4, RebarForm.Value(line.Total.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)));
            RebarForm.Cell(table, r, 5, RebarForm.Value(line.Kg.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
            r++;
        }
        RebarForm.Cell(table, r, 0, Theme.Kit.Label("รวม"));
        // Only the weight column gets a total.
        RebarForm.Cell(table, r, 5, RebarForm.Value(bars.Sum(l => l.Kg).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
        var bom = new StackPanel();
        bom.Children.Add(table);
        bom.Children.Add(RebarForm.Note("ความยาวตามแนวกึ่งกลางเหล็ก · ปลอกรวมขอ 135° · น้ำหนัก 0.00617·d² กก./ม." +
            (_picked.Count > 0 ? " · คานทุกแนวที่เลือก" : " · คานตัวอย่าง")));
        page.Children.Add(RebarForm.Group(n + ".3", "รายการเหล็ก", bom));
        var gate = new StackPanel();
        gate.Children.Add(RebarForm.Note("กด สร้าง ด้านล่างขวา = สร้างเหล็กในคานทุกแนวที่เลือก (Ctrl+Z ย้อนได้ทั้งชุด) · แบบขยาย 2D (Sheet รูปด้าน · หน้าตัด · ตารางเหล็ก) — ขั้นถัดไป"));
        page.Children.Add(RebarForm.Group(n + ".4", "สร้างแบบ", gate));
    }

    /// <summary>Saves the current settings as a standard. <paramref name="over"/>,
    /// or a stored standard of the same name, keeps its id; otherwise a new id
    /// is taken.</summary>
    void Save(string name, BeamStandards.Standard? over)
    {
        // A blank name is refused with a status message and nothing is written.
        if (name.Length == 0)
        {
            SetStatus("ตั้งชื่อ Type ก่อนบันทึก", problem: true);
            return;
        }
        // When a same-named standard exists, saving overwrites it under its id instead of creating
        // a second entry with that name.
        var same = over ?? _library.FirstOrDefault(x => x.Name == name);
        var std = new BeamStandards.Standard(
            same?.Id ?? BeamStandards.NewId(BeamStandards.Load(_folder)), name, _s, _kind);
        Store(std, (same is null ? "บันทึก" : "แทนที่") + "มาตรฐาน " + std.Id + " — " + name + " แล้ว");
        // The saved standard becomes current, so the header and the overwrite button name it.
        _current = std;
        ShowLoaded();
    }

    /// <summary>Writes one standard, keeps the current mark when it is the one
    /// written, and reloads the library.</summary>
    void Store(BeamStandards.Standard std, string said)
    {
        // Only file-system and permission errors are caught; they show as a status, and the
        // library is not reloaded.
        try { BeamStandards.Save(_folder, std); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { SetStatus("บันทึกไม่ได้ — " + ex.Message, problem: true); return; }
        // Keeps _current pointing at the new record when the current standard was rewritten, e.g.
        // renamed.
        if (_current?.Id == std.Id) _current = std;
        Reload(said);
    }

    void Reload(string said)
    {
        // Reads the folder again and keeps this kind only, so the list shows what is on disk after
        // each write or delete.
        _library = [.. BeamStandards.Load(_folder).Where(x => x.Kind == _kind)];
        // Clears any prompt before rebuilding, so the page returns to normal rows.
        _asking = null;
        ShowLoaded();
        SetStatus(said);
        Fill();
    }

    /// <summary>
    /// The header shows the current standard's id and name, or a default text pointing to the
    /// standards page.
    /// </summary>
    void ShowLoaded() => _bench.SetLoaded(_current is { } c
        ? c.Id + " — " + c.Name : "— ค่าตั้งต้น — (ดูที่ 01 แบบมาตรฐาน)");

    void Set(BeamRebarSettings next, bool rebuild = false)
    {
        // Dropped while pages are being built, because new controls can fire their change
        // callbacks with the values they were given.
        if (_filling) return;
        _s = next;
        // Rebuild when the edit changes which controls or derived texts the page shows; otherwise
        // only the preview is re-planned. The host hears SettingsChanged in both cases.
        if (rebuild) Fill(); else Refresh();
        SettingsChanged?.Invoke();
    }

    /// <summary>Re-plans the sample line and updates the preview.</summary>
    void Refresh()
    {
        // The open module's entry decides which bar set the preview highlights.
        var key = ModulesOf(_kind).First(m => m.Key == _bench.Module).Set;
        var shot = Sample;
        // Plans the covered, truncated sample. A continuous line with more than two spans gets a
        // note in the title, followed by the settings summary and the planner's first note, if
        // any.
        var plan = BeamRebarPlanner.Plan(Covered(Shown(shot.Line)), _s);
        _preview.Show(plan, key,
            shot.Title + (Shown(shot.Line) != shot.Line ? " · พรีวิว 2 ช่วงแรก" : "")
            + " · " + Summary(_s) +
            (plan.Notes.Count > 0 ? " · " + plan.Notes[0] : ""));
    }

    /// <summary>The line with the chosen cover types applied; unset covers keep
    /// the line's own values.</summary>
    BmLine Covered(BmLine l) => l with
    {
        CoverSide = CoverMm(_s.Covers.Side) ?? l.CoverSide,
        CoverTop = CoverMm(_s.Covers.Top) ?? l.CoverTop,
        CoverBottom = CoverMm(_s.Covers.Bottom) ?? l.CoverBottom,
    };

    /// <summary>Layer label, e.g. "2-DB16 + DB12@150".</summary>
    static string Label(BmLayer l) => string.Join(" + ",
        l.Rows.Where((r, k) => k == 0 || r.On)
            .Select(r => r.BySpacing ? $"{r.Bar}@{r.Spacing:0}" : $"{r.Count}-{r.Bar}"));

    /// <summary>
    /// Same formats as Label, for the flat fields of the extra bars.
    /// </summary>
    static string Bars(bool bySpacing, double spacing, int count, FtBar bar) =>
        bySpacing ? bar.ToString() + "@" + spacing.ToString("0")
            : count + "-" + bar;

    /// <summary>
    /// Summary text used by the preview title and the library rows.
    /// </summary>
    static string Summary(BeamRebarSettings s)
    {
        var x = s.Extra;
        var ext = new[]
        {
            x.TopOn ? Bars(x.TopBySpacing, x.TopSpacing, x.TopCount, x.TopBar) : null,
            x.InnerOn && (x.TopInnerBar is not null || x.TopInnerCount.HasValue || x.TopInnerOn.HasValue)
                ? Bars(x.InnerBySpacing, x.InnerSpacing, x.InnerCount, x.InnerBar) : null,
        }.OfType<string>().ToList();
        return "บน " + Label(s.Main.Top) + " · ล่าง " + Label(s.Main.Bottom)
            + (ext.Count > 0 ? " · บนเสริม " + string.Join(" / ", ext) : "")
            + (x.BottomOn ? " · ล่างเสริม " + Bars(x.BottomBySpacing, x.BottomSpacing, x.BottomCount, x.BottomBar) : "")
            + " · ปลอก " + TieWords(s.Ties with { Cantilever = s.Cant is { } });
    }

    /// <summary>
    /// The first cover type with a matching name gives the millimetres; a null name or no match
    /// gives null.
    /// </summary>
    double? CoverMm(string? name) => name is null ? null
        : _coverTypes.Where(t => t.Name == name).Select(t => (double?)t.Cover).FirstOrDefault();

    /// <summary>
    /// Passes the line's own cover as the host value along with the text for the "follow each line"
    /// choice.
    /// </summary>
    ComboBox CoverBox(double host, string? chosen, Action<string?> set) =>
        RebarForm.CoverBox(_coverTypes, host, chosen, set, "ตามคานแต่ละแนว");

    ComboBox BarBox(string kind, FtBar current, Action<FtBar> set) =>
        RebarForm.BarBox(_bars, kind, current, set);
}
