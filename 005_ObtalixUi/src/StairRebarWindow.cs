/*
 * Drives a stair rebar editor window. It wraps a RebarWorkbench and supplies that workbench's
 * seven module pages through the Page callback. It holds one StairRebarSettings, which is a list
 * of stair types keyed by mark, plus the mark being edited. Page edits go through SetType and Set,
 * which swap in a new immutable settings record, then either rebuild every page (Fill) or only
 * redraw the preview and button (Refresh), and raise SettingsChanged. Picked stairs arrive through
 * SetStairs, and each flight becomes a Sample in the dropdown; with nothing picked, a demo of the
 * window's stair kind stands in. Refresh and the summary page pass the active type, flights,
 * landings and cover to StairRebarPlanner and show the bar sets and warnings it returns.
 */
namespace Obtalix.Ui;

/// <summary>
/// Stairs Rebar — the inside list is TYPE (ST1 ST2 …), left to right
/// Standard → Type of Stair → Flight → Landing → Steps → Supports → Summary.
/// </summary>
public sealed class StairRebarWindow
{
    /// <summary>
    /// Stairs passed in by the last SetStairs call; empty means the demo is shown, and Create stays
    /// disabled.
    /// </summary>
    private IReadOnlyList<Picked> _picked = [];
    /// <summary>
    /// Every stored standard read from _folder, of any stair kind; PresetPage filters it by _kind,
    /// and it is reloaded after each save or delete.
    /// </summary>
    private IReadOnlyList<Obtalix.Core.Rebar.StairStandards.Standard> _library = [];
    /// <summary>
    /// Mark of the type being edited and built. Sel resolves it against _s and falls back to the
    /// first type when the mark is not found.
    /// </summary>
    private string _sel = "ST1";
    private readonly Obtalix.Ui.Rebar.RebarWorkbench _bench;
    private readonly System.Windows.Controls.ComboBox _sample;
    private readonly StairRebarPreview _preview = new();
    private readonly IReadOnlyList<Obtalix.Core.Rebar.FtBar> _bars;
    private readonly IReadOnlyList<(string Name, double Cover)> _coverTypes;
    private readonly string _folder;
    /// <summary>
    /// Stair kind the window was opened for; it picks the demo, the default type for new marks and
    /// the standards shown in the library.
    /// </summary>
    private readonly Obtalix.Core.Rebar.StKind _kind;
    private readonly Picked _demo;
    /// <summary>
    /// Cover read from the model for the picked stairs. It is passed to the planner and to the
    /// cover box, separately from the type-level cover stored in _s.Cover.
    /// </summary>
    private double _cover = 25;
    private Obtalix.Core.Rebar.StairRebarSettings _s;
    /// <summary>
    /// True while the workbench rebuilds its pages or the dropdown is repopulated. Set returns
    /// early and the dropdown handler skips Fill, so controls that raise change events during
    /// construction cannot write stale values back or recurse into another rebuild.
    /// </summary>
    private bool _filling;

    /// <summary>Demo when nothing is picked (opened outside Revit or no stairs chosen).</summary>
    private static Picked DemoOf(Obtalix.Core.Rebar.StKind kind) => kind switch
    {
        Obtalix.Core.Rebar.StKind.Landing => new Picked("", new[] { new Obtalix.Core.Rebar.StFlight(
            1, 183.28571428571428, 300, 7, 150, 1100, false,
            new Obtalix.Core.Rebar.StEnd(Obtalix.Core.Rebar.StSupport.Floor, 150, 0, 0, 0),
            new Obtalix.Core.Rebar.StEnd(Obtalix.Core.Rebar.StSupport.Landing, 150, 1300, 0, 0)) },
            new[] { new Obtalix.Core.Rebar.StLanding(1, 1300, 1100, 150) },
            "ตัวอย่างเบื้องต้น — 7 ลูกตั้ง 183×300 จากพื้นขึ้นชานพัก 1.30 ม. (ยังไม่ได้เลือกบันได)"),
        Obtalix.Core.Rebar.StKind.Stepped => new Picked("", new[] { new Obtalix.Core.Rebar.StFlight(
            1, 194, 250, 17, 150, 1150, true,
            new Obtalix.Core.Rebar.StEnd(Obtalix.Core.Rebar.StSupport.Beam, 400, 0, 0, 0),
            new Obtalix.Core.Rebar.StEnd(Obtalix.Core.Rebar.StSupport.Beam, 400, 0, 0, 0)) },
            System.Array.Empty<Obtalix.Core.Rebar.StLanding>(),
            "ตัวอย่างเบื้องต้น — ท้องขั้นบันได 17 ลูกตั้ง 194×250 พาดคาน (ยังไม่ได้เลือกบันได)"),
        _ => new Picked("", new[] { new Obtalix.Core.Rebar.StFlight(
            1, 194, 250, 17, 150, 1150, false,
            new Obtalix.Core.Rebar.StEnd(Obtalix.Core.Rebar.StSupport.Floor, 150, 0, 0, 0),
            new Obtalix.Core.Rebar.StEnd(Obtalix.Core.Rebar.StSupport.Floor, 150, 0, 0, 0)) },
            System.Array.Empty<Obtalix.Core.Rebar.StLanding>(),
            "ตัวอย่างเบื้องต้น — 17 ลูกตั้ง 194×250 จากพื้นถึงพื้น (ยังไม่ได้เลือกบันได)"),
    };

    /// <summary>
    /// Order matters here. _s must hold at least one type before any page or Sel is read, and the
    /// workbench must exist before SetStairs, because SetStairs ends in Fill, which calls
    /// _bench.Fill and reads _bench.Create.
    /// </summary>
    public StairRebarWindow(Obtalix.Core.Rebar.StKind kind, IReadOnlyList<Obtalix.Core.Rebar.FtBar> bars,
        IReadOnlyList<(string Name, double Cover)> coverTypes, string folder, IntPtr owner)
    {
        _kind = kind;
        _demo = DemoOf(kind);
        // Seeds one default type under mark ST1 for this kind, so Sel always has a type to fall
        // back on.
        _s = new Obtalix.Core.Rebar.StairRebarSettings([Obtalix.Core.Rebar.StType.Default("ST1", kind)]);

        _bars = bars;
        _coverTypes = coverTypes;
        _folder = folder;
        // Filled only by SetStairs; each item is a Sample, and its ToString gives the row text.
        _sample = Theme.Kit.Dropdown(System.Array.Empty<string>(), null, 420);
        _sample.ToolTip = "ช่วงบันไดที่ใช้แสดงตัวอย่าง";
        // A user pick triggers a full rebuild, because several pages (flight, steps, landing,
        // supports) lay out differently for the sample flight. Programmatic changes made inside
        // SetStairs are ignored through _filling.
        _sample.SelectionChanged += (_, _) => { if (!_filling) Fill(); };

        var english = Obtalix.Core.Rebar.StType.KindEnglish(kind);
        var sub = Obtalix.Core.Rebar.StType.KindName(kind);
        // The Modules table becomes the navigation, each entry with its own category picture. Page
        // is the callback that fills a module's panel, and "types" is passed as the module key to
        // start on.
        _bench = new Obtalix.Ui.Rebar.RebarWorkbench(
            "OBTALIX " + english,
            $"เหล็กเสริม{sub} ({english}) — ชนิดบันได ST1 ST2 … · ตั้งค่ากลาง · รูปตัดตามยาวขวา · ผลเป็น Rebar ของ Revit ใน Stairs",
            english,
            "เหล็กเสริม" + sub,
            Modules.Select(m => new Obtalix.Ui.Rebar.RebarModule(m.Key, m.Name, m.Note,
                size => StairRebarPictures.Category(m.Key, size))).ToList(),
            "types", Page, _sample, _preview.Element,
            "เลือกบันได",
            "คลิกบันได (Stairs หรือช่วง/ชานพักของมัน) — ระบบอ่านช่วง ชานพัก และที่รองรับเอง · หลายชุดได้ · Finish = กลับมาที่หน้าต่าง",
            overrideOn: true, owner,
            overrideText: "Override สี — เหล็กที่สร้างระบายสีตามชุดเหมือนพรีวิว (เฉพาะวิวนี้)",
            sampleWord: "ตัวอย่าง", standardWord: "มาตรฐาน",
            saveText: "บันทึกเป็นมาตรฐาน",
            createText: "สร้าง");
        // Saving a standard from the workbench jumps to the preset module; Go wraps the jump in
        // _filling like Fill does, then refreshes.
        _bench.SaveStandard += () => Go("preset");
        // Clears any layer highlight when the module changes, since the rows that lit it are no
        // longer on screen.
        _bench.ModuleChanged += () => _preview.Light(null);
        _bench.PickMore += () => PickMore?.Invoke();
        _bench.Apply += () => Apply?.Invoke();
        _bench.Closed += () => Closed?.Invoke();
        _bench.Create.ToolTip = "สร้าง Rebar ตามชนิดที่เลือก (02) ในทุกช่วงและชานพักของบันไดที่เลือก (ของเดิมจากคำสั่งนี้ = แทนที่) — Ctrl+Z ย้อนได้ทั้งชุด";
        // The library is loaded before the first Fill, because PresetPage reads _library when the
        // preset module is built.
        _library = Obtalix.Core.Rebar.StairStandards.Load(folder);
        _bench.SetLoaded("ชนิดบันไดในงานนี้ — ดูที่ 02");
        _bench.BuildNav();
        // Show the sample on open so there's something to look at.
        SetStairs([], 25);
    }

    /// <summary>User asked to pick more stairs.</summary>
    public event Action? PickMore;
    /// <summary>
    /// Both events only forward the workbench events of the same name to whoever subscribed on this
    /// window.
    /// </summary>
    public event Action? Apply;
    public event Action? Closed;
    /// <summary>Settings (or the chosen type) changed — push preview & readout.</summary>
    public event Action? SettingsChanged;

    /// <summary>The settings to build the next batch with.</summary>
    public Obtalix.Core.Rebar.StairRebarSettings Settings => _s;

    /// <summary>The type the batch uses — the chosen mark.</summary>
    public Obtalix.Core.Rebar.StType Type => Sel;

    /// <summary>Override colours the result (read-only view).</summary>
    public bool Override => _bench.Override;

    /// <summary>Persisted settings, and which type is the active one. Re-passed when a batch partially failed.</summary>
    public void Load(Obtalix.Core.Rebar.StairRebarSettings settings, string? selected)
    {
        // Settings with no types are ignored, so the invariant that _s holds at least one type,
        // which Sel relies on, is kept.
        if (settings.Types.Count == 0) return;
        _s = settings;
        // Keeps the requested mark when the settings contain it; a null or unknown mark falls back
        // to the first type.
        _sel = settings.Of(selected ?? "")?.Mark ?? settings.Types[0].Mark;
        _bench.SetLoaded("ค่าที่ใช้สร้างบันไดนี้ (" + _sel + ") — แก้แล้วกด สร้าง = แทนเหล็กเดิม");
        // Fill rebuilds every page from the new settings before listeners hear about the change.
        Fill();
        SettingsChanged?.Invoke();
    }

    public void Show() => _bench.Glass.Show();
    public void Close() => _bench.Glass.Close();
    public void Hide() => _bench.Glass.Window.Hide();
    /// <summary>
    /// A hidden window is shown again before it is activated, so Activate also undoes Hide.
    /// </summary>
    public void Activate()
    {
        if (!_bench.Glass.Window.IsVisible) _bench.Glass.Window.Show();
        _bench.Glass.Window.Activate();
    }
    public void SetStatus(string text, bool problem = false) => _bench.SetStatus(text, problem);

    /// <summary>Stairs chosen in Revit — a sample per <b>flight</b> (its landings come along), each tagged with its stairs Id.</summary>
    public void SetStairs(IReadOnlyList<Picked> picked, double cover = 25)
    {
        // Both the list and the cover are stored before Fill, because Refresh reads them for the
        // button label and the plan.
        _picked = picked;
        _cover = cover;
        // Setting ItemsSource and SelectedItem below raises SelectionChanged; the flag keeps that
        // handler from running Fill once per change, leaving the single Fill at the end.
        _filling = true;
        // The previously shown sample is remembered, so a re-pick keeps the user on the same
        // stairs and flight when both still exist.
        var was = _sample.SelectedItem as Sample;
        // With nothing picked, the pool is the demo alone, so the dropdown is never empty.
        var pool = picked.Count > 0 ? (IReadOnlyList<Picked>)picked : [_demo];
        // One dropdown row per flight. Example: two stairs with two flights each give four
        // samples, each carrying its whole Picked so landings and sibling flights stay reachable.
        var items = pool.SelectMany(p => p.Flights.Select(f => new Sample(p, f))).ToList();
        _sample.ItemsSource = items;
        // Matches on stairs Id and flight number rather than on the record, because each call
        // creates new Sample instances.
        _sample.SelectedItem = items.FirstOrDefault(i =>
            was != null && i.Stairs.Id == was.Stairs.Id && i.Flight.No == was.Flight.No)
            ?? items.FirstOrDefault();
        _filling = false;
        // Only real picks enable Create; the demo can be previewed and edited but not built.
        _bench.Create.IsEnabled = picked.Count > 0;
        Fill();
    }

    /// <summary>The sample shown — the demo's first flight when nothing is chosen.</summary>
    private Sample Current => _sample.SelectedItem as Sample ?? new Sample(_demo, _demo.Flights[0]);

    /// <summary>The chosen type.</summary>
    private Obtalix.Core.Rebar.StType Sel => _s.Of(_sel) ?? _s.Types[0];

    /// <summary>
    /// Used when a workbench action must switch module. Like Fill, it suppresses change callbacks
    /// while the pages are built, then refreshes once.
    /// </summary>
    private void Go(string key)
    {
        _filling = true;
        _bench.Go(key);
        _filling = false;
        Refresh();
    }

    /// <summary>
    /// Full rebuild: every page is recreated from the current _s, Sel and sample, and then the
    /// preview and Create label are refreshed.
    /// </summary>
    private void Fill()
    {
        _filling = true;
        _bench.Fill();
        _filling = false;
        Refresh();
    }

    /// <summary>
    /// Single entry point for settings edits. While pages are being built it drops the change, so
    /// controls that fire during construction do not overwrite _s. rebuild is used when the page
    /// layout itself depends on the edited value.
    /// </summary>
    private void Set(Obtalix.Core.Rebar.StairRebarSettings next, bool rebuild = false)
    {
        if (_filling) return;
        _s = next;
        if (rebuild) Fill();
        else Refresh();
        // Raised after every accepted edit, with or without a rebuild.
        SettingsChanged?.Invoke();
    }

    /// <summary>Swap the type of the same mark for <paramref name="t"/>.</summary>
    private void SetType(Obtalix.Core.Rebar.StType t, bool rebuild = false)
        => Set(_s with { Types = _s.Types.Select(x => x.Mark == t.Mark ? t : x).ToList() }, rebuild);

    /// <summary>Readout / preview of the chosen sample under the settings being edited.</summary>
    private void Refresh()
    {
        // The preview always shows one sample flight, but the plan is made for all flights and
        // landings of that sample's stairs.
        var sample = Current;
        // The Create label counts flights over every picked stairs. Example: stairs with 2 and 3
        // flights give 5.
        var places = _picked.Sum(p => p.Flights.Count);
        _bench.Create.Content = _picked.Count > 0 ? $"สร้าง {Sel.Mark} ({places} ช่วง)" : "สร้าง";
        var plan = Obtalix.Core.Rebar.StairRebarPlanner.Plan(sample.Stairs.Flights, sample.Stairs.Landings, Sel, _cover);
        // Supported(...) supplies the sample flight for the preview; the planner's sets and the
        // stairs' Places are passed along with it.
        _preview.Show(Obtalix.Core.Rebar.StairRebarPlanner.Supported(sample.Flight, Sel),
            sample.Stairs.Landings, plan.Sets, Sel, $"{sample} · ชนิด {Sel.Mark}",
            sample.Stairs.Flights, sample.Stairs.Places);
    }

    /// <summary>
    /// Dispatches a module key from Modules to its page builder; n is the module's number, which
    /// each builder uses to number its groups. An unknown key leaves the page empty.
    /// </summary>
    private void Page(string key, System.Windows.Controls.StackPanel page, int n)
    {
        switch (key)
        {
            case "preset": PresetPage(page, n); break;
            case "types": TypesPage(page, n); break;
            case "flight": FlightPage(page, n); break;
            case "landing": LandingPage(page, n); break;
            case "steps": StepsPage(page, n); break;
            case "supports": SupportsPage(page, n); break;
            case "check": CheckPage(page, n); break;
        }

    }

    /// <summary>
    /// 01 — Standard library for this stair KIND: save this type, apply a stored one to it, delete.
    /// The library is shared across projects (kept in the given folder).
    /// </summary>
    private void PresetPage(System.Windows.Controls.StackPanel page, int n)
    {
        // Save the type being set up right now under a name.
        var name = Theme.Kit.Field($"{Sel.Mark} {Obtalix.Core.Rebar.StType.KindName(Sel.Kind)} {Summary(Sel)}", 300);
        // The button is docked right and added before the name field, so the field, as the last
        // child of the DockPanel, takes the remaining width.
        var save = new System.Windows.Controls.DockPanel();
        var savebtn = Obtalix.Ui.Rebar.RebarForm.Small("บันทึกเป็นมาตรฐาน", () =>
        {
            // A blank title saves nothing and gives no message.
            var title = name.Text.Trim();
            if (title.Length == 0) return;
            // The stored standard carries Sel as it is now, mark included; NewId is derived from
            // the library currently loaded.
            Obtalix.Core.Rebar.StairStandards.Save(_folder,
                new Obtalix.Core.Rebar.StairStandards.Standard(
                    Obtalix.Core.Rebar.StairStandards.NewId(_library), title, Sel));
            // The library is reloaded from the folder rather than updated in memory, so the list
            // matches what was written; Fill then rebuilds the page to show the new entry.
            _library = Obtalix.Core.Rebar.StairStandards.Load(_folder);
            SetStatus("บันทึก " + Sel.Mark + " เป็นมาตรฐานแล้ว");
            Fill();
        }, primary: true);
        System.Windows.Controls.DockPanel.SetDock(savebtn, System.Windows.Controls.Dock.Right);
        save.Children.Add(savebtn);
        name.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // A NaN width clears the fixed width given to the field, so Stretch can take effect inside
        // the dock.
        name.Width = double.NaN;
        save.Children.Add(name);
        var savebox = new System.Windows.Controls.StackPanel();
        savebox.Children.Add(Obtalix.Ui.Rebar.RebarForm.Row("ชนิด " + Sel.Mark, save, 80));
        savebox.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("บันทึกชนิดที่เลือก (02) · เก็บที่ " + _folder));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.1", "บันทึกชนิดบันไดที่ตั้งตอนนี้", savebox));

        // The library — only standards of the stair kind being set up.
        var box = new System.Windows.Controls.StackPanel();
        // Standards of other stair kinds are hidden, even though they share the same folder and
        // library.
        var mine = _library.Where(x => x.Type.Kind == _kind).ToList();
        if (mine.Count == 0)
            box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("ยังไม่มีมาตรฐาน" + Obtalix.Core.Rebar.StType.KindName(_kind) + " — ตั้งค่าแล้วบันทึกด้านบน"));
        foreach (var std in mine)
        {
            // Applying loads the stored type under the current mark.
            var row = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 0, 0, 4) };
            var side = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Each list row gets its own apply and delete handlers, each capturing that row's std.
            side.Children.Add(Obtalix.Ui.Rebar.RebarForm.Small("ใช้กับ " + Sel.Mark, () =>
            {
                // The stored type takes the current mark, so SetType replaces the active type in
                // place and the selection does not move. A rebuild is needed because the stored
                // type can differ in everything the pages show, for example the step shape.
                SetType(std.Type with { Mark = Sel.Mark }, rebuild: true);
                SetStatus($"ใช้ {std.Id} กับ {Sel.Mark} แล้ว");
            }, primary: true));
            var delete = Theme.Kit.Delete("ลบ " + std.Name, 18);
            delete.Margin = new System.Windows.Thickness(6, 0, 0, 0);
            delete.Click += (_, _) =>
            {
                // Deletion goes straight to the folder, by Id, with no confirmation; the list is
                // then reloaded and the pages rebuilt.
                Obtalix.Core.Rebar.StairStandards.Delete(_folder, std.Id);
                _library = Obtalix.Core.Rebar.StairStandards.Load(_folder);
                Fill();
            };
            side.Children.Add(delete);
            System.Windows.Controls.DockPanel.SetDock(side, System.Windows.Controls.Dock.Right);
            row.Children.Add(side);
            // The drawing of the stored type's kind.
            var pic = new System.Windows.Controls.Border { Child = StairRebarPictures.Kind(std.Type.Kind, 36), Margin = new System.Windows.Thickness(0, 0, 10, 0) };
            System.Windows.Controls.DockPanel.SetDock(pic, System.Windows.Controls.Dock.Left);
            row.Children.Add(pic);
            var lab = new System.Windows.Controls.StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center };
            lab.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = std.Id + " · " + std.Name,
                FontSize = 13,
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            lab.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = Obtalix.Core.Rebar.StType.KindName(std.Type.Kind) + " · " + Summary(std.Type),
                FontSize = 11.5,
                Foreground = Theme.Kit.Brush("Mute"),
                TextTrimming = System.Windows.TextTrimming.CharacterEllipsis
            });
            row.Children.Add(lab);
            box.Children.Add(new System.Windows.Controls.Border
            {
                Child = row,
                Padding = new System.Windows.Thickness(8, 6, 8, 6),
                Margin = new System.Windows.Thickness(0, 0, 0, 4),
                CornerRadius = new System.Windows.CornerRadius(4),
                BorderBrush = Theme.Kit.Brush("Line"),
                BorderThickness = new System.Windows.Thickness(1),
                Background = System.Windows.Media.Brushes.White
            });
        }
        // The group title includes the count of listed standards, which is zero when the empty
        // note is shown.
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.2", $"มาตรฐาน{Obtalix.Core.Rebar.StType.KindName(_kind)}ในคลัง ({mine.Count})", box));
    }

    // 02 — the TYPE STRIP: the marks in this job (ST1 ST2 …) for the one stair KIND being set up, each a chosen drawing. No dropdown; add / remove / duplicate buttons.
    private void TypesPage(System.Windows.Controls.StackPanel page, int n)
    {
        var box = new System.Windows.Controls.StackPanel();
        // One clickable card per type, in list order; the card whose mark equals _sel gets the
        // accent border and the marker text.
        for (var i = 0; i < _s.Types.Count; i++)
        {
            var t = _s.Types[i];
            var chosen = t.Mark == _sel;
            var row = new System.Windows.Controls.DockPanel();
            var picture = new System.Windows.Controls.Border
            {
                Child = StairRebarPictures.Kind(t.Kind, 30),
                Margin = new System.Windows.Thickness(0, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            System.Windows.Controls.DockPanel.SetDock(picture, System.Windows.Controls.Dock.Left);
            row.Children.Add(picture);
            var use = new System.Windows.Controls.TextBlock
            {
                Text = chosen ? "ใช้ตอนสร้าง" : "", Foreground = new System.Windows.Media.SolidColorBrush(Obtalix.Ui.Rebar.RebarForm.Accent),
                FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new System.Windows.Thickness(8, 0, 0, 0)
            };
            System.Windows.Controls.DockPanel.SetDock(use, System.Windows.Controls.Dock.Right);
            row.Children.Add(use);
            var lab = new System.Windows.Controls.StackPanel();
            lab.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = t.Mark + " · " + Obtalix.Core.Rebar.StType.KindName(t.Kind), FontSize = 13,
                FontWeight = chosen ? System.Windows.FontWeights.Medium : System.Windows.FontWeights.Normal
            });
            lab.Children.Add(new System.Windows.Controls.TextBlock
            { Text = Summary(t), FontSize = 11.5, Foreground = Theme.Kit.Brush("Mute"), TextTrimming = System.Windows.TextTrimming.CharacterEllipsis });
            row.Children.Add(lab);
            var card = new System.Windows.Controls.Border
            {
                Child = row, Padding = new System.Windows.Thickness(8, 6, 8, 6), Margin = new System.Windows.Thickness(0, 0, 0, 4),
                CornerRadius = new System.Windows.CornerRadius(4), Cursor = System.Windows.Input.Cursors.Hand,
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = chosen ? new System.Windows.Media.SolidColorBrush(Obtalix.Ui.Rebar.RebarForm.Accent) : Theme.Kit.Brush("Line"),
                BorderThickness = new System.Windows.Thickness(chosen ? 2 : 1)
            };
            // The mark is copied into a local captured by the handler, so each card selects its
            // own type.
            var keep = t.Mark;
            // Selecting a card only moves _sel; Fill is needed because every page and the preview
            // are built for Sel.
            card.MouseLeftButtonUp += (_, _) => { _sel = keep; Fill(); };
            box.Children.Add(card);
        }
        var strip = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0, 4, 0, 0) };
        strip.Children.Add(Obtalix.Ui.Rebar.RebarForm.Small("+ เพิ่มชนิด", () =>
        {
            // A new default type of this window's kind under a fresh mark. _sel is moved first, so
            // the rebuild that Set triggers already shows the new type as the active one.
            var next = Obtalix.Core.Rebar.StType.Default(_s.NewMark(), _kind);
            _sel = next.Mark;
            Set(_s with { Types = [.. _s.Types, next] }, rebuild: true);
        }));
        strip.Children.Add(Obtalix.Ui.Rebar.RebarForm.Small("คัดลอก", () =>
        {
            // Copies every setting of the active type; only the mark changes.
            var copy = Sel with { Mark = _s.NewMark() };
            _sel = copy.Mark;
            Set(_s with { Types = [.. _s.Types, copy] }, rebuild: true);// the menu + the selection both snap onto the copy
        }));
        // The remove button is offered only while more than one type exists, so the list can never
        // be emptied from here.
        if (_s.Types.Count > 1)
            strip.Children.Add(Obtalix.Ui.Rebar.RebarForm.Small("ลบ " + Sel.Mark, () =>
            {
                var gone = Sel.Mark;
                // Removes every type with the active mark; the first remaining type becomes the
                // active one.
                var rest = _s.Types.Where(t => t.Mark != gone).ToList();
                _sel = rest[0].Mark;   // a different type becomes the active one — Sel never points at a mark that's gone
                Set(_s with { Types = rest }, rebuild: true);
            }));
        box.Children.Add(strip);
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("ชนิดที่เลือก (กรอบน้ำเงิน) ใช้กับทุกช่วงและชานพักของบันไดที่เลือกตอนกดสร้าง · บันไดชุดอื่นใช้ชนิดอื่น: เลือกชนิด → เลือกบันได → สร้าง"));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.1", "ชนิด" + Obtalix.Core.Rebar.StType.KindName(_kind) + "ในงานนี้", box));
        var cb = new System.Windows.Controls.StackPanel();
        // Cover edits go through Set without a rebuild; the preview follows, and the box keeps its
        // own state. _cover is passed so the box can show the model's reading beside the type's
        // value.
        cb.Children.Add(Obtalix.Ui.Rebar.RebarForm.Row("ระยะหุ้ม", Obtalix.Ui.Rebar.RebarForm.CoverBox(_coverTypes, _cover, _s.Cover, v => Set(_s with { Cover = v }),
            "ตามโมเดล"), 104));
        cb.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("ตามโมเดล = Rebar Cover ของ Stairs เอง (ค่าเดียวทุกผิว) · เลือก Cover Type = ตั้งให้ Stairs ตอนสร้าง · เหล็กทุกชุดวางห่างผิวตามระยะนี้"));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.2", "ระยะหุ้มคอนกรีต", cb));
    }

    /// <summary>Which preview layers each row lights when focused.</summary>
    private static string[] RolesOf(string row) => row switch
    {
        "หลักล่าง" => ["main"],
        "กระจาย" => ["dist"],
        "บนปลายช่วง" => ["top-foot", "top-head", "top-full"],
        "กระจายบน" => ["top-foot-dist", "top-head-dist", "top-full-dist"],
        "ล่าง ทางยาว" => ["landing-bottom", "landing-cross-bottom"],
        "ล่าง ทางขวาง" => ["landing-bottom-dist"],
        "บน ทางยาว" => ["landing-top", "landing-cross-top"],
        "บน ทางขวาง" => ["landing-top-dist"],
        "หักตามขั้น" => ["step"],
        "ยึดขั้น" => ["fold-tie"],
        "ปลอก" => ["fold-link"],
        _ => [],
    };

    /// <summary>Light these layers when the element is focused, nothing when not.</summary>
    private T Lit<T>(T e, params string[] roles) where T : System.Windows.UIElement
    {
        // Without roles the element is returned untouched, so rows that have nothing to highlight
        // get no handlers.
        if (roles.Length == 0) return e;
        // One set is built per element and shared by both handlers.
        var set = roles.ToHashSet();
        // Preview events tunnel from the window down, so a click or keyboard focus on any control
        // inside the element, such as a dropdown in the row, lights the layers before that control
        // handles it.
        e.PreviewMouseDown += (_, _) => _preview.Light(set);
        e.PreviewGotKeyboardFocus += (_, _) => _preview.Light(set);
        return e;
    }
    /// <summary>
    /// The one BARS table (with hooks) for the layers in a section. ONE builder is used
    /// everywhere so layers line up down their columns.
    /// </summary>
    private System.Windows.Controls.Grid Layers(bool hooksFixed, params (string Name, Obtalix.Core.Rebar.SbLayer L, Action<Obtalix.Core.Rebar.SbLayer, bool> Set)[] rows)
        => Obtalix.Ui.Rebar.RebarForm.BarTable(_bars, null, rows.Select(r => new Obtalix.Ui.Rebar.RebarForm.BarRow(r.Name,
                new Obtalix.Core.Rebar.BarSpec(r.L.On, r.L.Bar, r.L.ByCount, r.L.Spacing, r.L.Count > 0 ? r.L.Count : 5, r.L.HookStart, r.L.HookEnd), (b, rebuild) => r.Set(r.L with
                {
                    On = b.On,
                    Bar = b.Bar,
                    ByCount = b.ByCount,
                    Spacing = b.Spacing,
                    Count = b.Count,
                    HookStart = b.HookStart,
                    HookEnd = b.HookEnd
                }, rebuild), "เส้น", Hooks, hooksFixed)), (nm, e) => Lit(e, RolesOf(nm)));

    /// <summary>The same for a layer that is ONE bar each (เหล็กมุมขั้น · เหล็กมุมในลูกนอน · เหล็กเสริมหลัก).</summary>
    private System.Windows.Controls.Grid OneEach(string name, string words, Obtalix.Core.Rebar.SbLayer l, Action<Obtalix.Core.Rebar.SbLayer, bool> set, params string[] roles)
        => Obtalix.Ui.Rebar.RebarForm.BarTable(_bars, null, [
            new(name, new Obtalix.Core.Rebar.BarSpec(
                l.On, l.Bar, false, l.Spacing, 1, l.HookStart, l.HookEnd),
                (b, rebuild) => set(l with
                {
                    On = b.On,
                    Bar = b.Bar,
                    HookStart = b.HookStart,
                    HookEnd = b.HookEnd
                }, rebuild), "เส้น", Hooks, false, Fixed: words)
        ], (_, e) => Lit(e, roles));

    /// <summary>
    /// "ยาวเข้าช่วง" L by one shared shape: a preset
    /// S/3 · S/4 · S/6 · เต็มช่วง or any mm. <c>put</c> writes the chosen reach back.
    /// </summary>
    private System.Windows.FrameworkElement ReachRow(double fraction, double mm, Action<double, double> put)
    {
        (string K, string Name, double F)[] reaches = [("3", "S/3", 1.0 / 3), ("4", "S/4", 0.25), ("6", "S/6", 1.0 / 6), ("all", "เต็มช่วง", 1)];
        // The preset lengths depend on the sample flight, so the same type can show different
        // millimetre values for different samples.
        var f = Current.Flight;
        // The preset maps to S at that flight's own tilt, rounded to 50 — the field never shows a long decimal tail.
        double MmOf(double x) => Math.Round((x >= 1 ? f.Run : x * f.Run * f.Cos) / Math.Max(1e-6, f.Cos) / 50) * 50;
        // A stored millimetre value wins. Otherwise the fraction is matched to a preset within
        // 1e-6, for example 0.25 selects S/4. With no match, FirstOrDefault returns a default
        // tuple whose key is null, so the millimetre segment is shown.
        var cur = mm > 0 ? "mm" : reaches.FirstOrDefault(r => Math.Abs(r.F - fraction) < 1e-6).K ?? "mm";
        // The field shows either the stored millimetres or the preset converted through MmOf, so
        // switching to millimetres starts from the length the preset meant.
        var shown = mm > 0 ? mm : MmOf(fraction);
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        var seg = new Obtalix.Ui.Theme.KitSwitch(
            [.. reaches.Select(r => (r.K, (System.Windows.UIElement)new System.Windows.Controls.TextBlock { Text = r.Name, VerticalAlignment = System.Windows.VerticalAlignment.Center })),
             ("mm", (System.Windows.UIElement)new System.Windows.Controls.TextBlock { Text = "อื่นๆ", VerticalAlignment = System.Windows.VerticalAlignment.Center })],
            cur, k =>
            {
                // Choosing millimetres keeps the fraction and stores the shown length; choosing a
                // preset stores its fraction with millimetres set to 0, which is how the preset
                // form is recognised on the next build.
                if (k == "mm") put(fraction, shown); else put(reaches.First(r => r.K == k).F, 0);
            }, tiles: false);
        row.Children.Add(seg.Element);
        // The number field exists only in millimetre mode, which is why callers rebuild after a
        // reach change.
        if (cur == "mm")
        {
            var fld = Obtalix.Ui.Rebar.RebarForm.Num(shown, "มม.", v => put(fraction, v));
            fld.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            row.Children.Add(fld);
        }
        return row;
    }

    // ข้อ 03 — ช่วงบันได: เหล็กหลัก + เหล็กกระจาย
    private void FlightPage(System.Windows.Controls.StackPanel page, int n)
    {
        var t = Sel;
        // The current sample's flight, not the type's kind, decides the layout. A stepped sample
        // flight shows the fold page and nothing below runs.
        if (Current.Flight.Stepped) { FoldPage(page, n); return; }   // บันไดพับผ้า ไม่มี เหล็กบนปลาย / เหล็กหักตามขั้น
        var core = new System.Windows.Controls.StackPanel();
        // Both callbacks start from Sel at the moment of the edit, not from t: edits made without
        // a rebuild leave this page, and t with it, unchanged, so building from t would drop
        // earlier edits.
        core.Children.Add(Layers(false,
            ("หลักล่าง", t.Main, (l, rebuild) => SetType(Sel with { Main = l }, rebuild)),
            ("กระจาย", t.Dist, (l, rebuild) => SetType(Sel with { Dist = l }, rebuild))));
        core.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note(Current.Flight.Stepped
            ? "ท้องขั้นบันได (Stepped): เหล็กหลักพับตามขั้น ใต้ลูกนอนและหลังลูกตั้ง · เหล็กกระจายที่มุมพับทุกขั้น"
            : "เหล็กหลักตามแนวท้องบันได ห่างผิวล่างตามระยะหุ้ม (ตั้งฉากกับแนวเอียง) · ปลายบนเข้าชานพัก: ไขว้มุมพับขึ้นถึงผิวบนชานพักแล้วต่อ Ld · ปลายล่างจากชานพัก: พับตามท้องชานพัก · เหล็กกระจายวางบนเหล็กหลัก · Hook Start = ปลายล่าง · Hook End = ปลายบน"));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.1", t.Mark + " เหล็กหลักและเหล็กกระจาย", core));
        var side = new System.Windows.Controls.StackPanel();
        if (Current.Flight.Stepped)
        {
            side.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("ท้องขั้นบันได (Stepped) ไม่มีเหล็กบนปลายช่วง — เหล็กหลักพับตามขั้นทั้งช่วง"));
        }
        else
        {
            side.Children.Add(Layers(false,
                ("บนปลายช่วง", t.TopEnd, (l, rebuild) => SetType(Sel with { TopEnd = l }, rebuild)),
                ("กระจายบน", t.TopDist, (l, rebuild) => SetType(Sel with { TopDist = l }, rebuild))));
            // Reach edits always rebuild, because switching between preset and millimetres adds or
            // removes the number field.
            side.Children.Add(Obtalix.Ui.Rebar.RebarForm.Row("ยาวเข้าช่วง", ReachRow(t.TopReach, t.TopReachMm,
                (f, mm) => SetType(Sel with { TopReach = f, TopReachMm = mm }, rebuild: true)), 104));
            side.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note(
                "เหล็กบนที่ปลายช่วงทั้งสองข้าง ใต้มุมขั้นตามระยะหุ้ม (ปลายที่ไม่มีที่รองรับ เช่น วางบนดิน · อิสระ: เส้นตรงตามแนวลาดยาว L) · " +
                "S = ความยาวช่วงบันไดบนแปลน · L = S/x หรือระยะ มม. วัดตามแนวลาดจากที่รองรับ · " +
                "ปลายล่าง: ยาว L ลงไขว้มุมเข้าที่รองรับ Ld · ปลายบน: ยาว L ขึ้นถึงผิวบนแล้วพับตามผิวชานพัก/พื้น · " +
                "เต็มช่วง = เหล็กบนเส้นเดียวจากที่รองรับล่างถึงบน (ช่วยรับแรงกลับทิศและกันคอนกรีตไหลตอนเท)"));
        }
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.2", t.Mark + " เหล็กบนปลายช่วง", side));
    }
    /// <summary>
    /// บันไดพับผ้า แทนหน้าท้องบันได: รูปแบบ 1 เหล็กยึดขั้น /
    /// รูปแบบ 2 เหล็กปลอก · เหล็กเสริมหลักที่มุมแผ่น
    /// </summary>
    private void FoldPage(System.Windows.Controls.StackPanel page, int n)
    {
        var t = Sel;
        var box = new System.Windows.Controls.StackPanel();
        // The switch keys are the StFoldShape member names, because the callback parses them back
        // with Enum.Parse; renaming either side breaks that parse.
        var shapes = new Obtalix.Ui.Theme.KitSwitch(
            new (string, System.Windows.UIElement)[] { ("Zigzag", Obtalix.Ui.Rebar.RebarForm.Tile(StairRebarPictures.FoldShape(Obtalix.Core.Rebar.StFoldShape.Zigzag, 150), "1 เหล็กยึดขั้น")), ("Links", Obtalix.Ui.Rebar.RebarForm.Tile(StairRebarPictures.FoldShape(Obtalix.Core.Rebar.StFoldShape.Links, 150), "2 เหล็กปลอก")) },
            t.FoldShape.ToString(),
            k => SetType(Sel with { FoldShape = Enum.Parse<Obtalix.Core.Rebar.StFoldShape>(k) }, rebuild: true), tiles: true);
        shapes.Element.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        shapes.Element.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        box.Children.Add(shapes.Element);

        // The shape read here decides the row label and whether the hooks are fixed; a shape
        // change rebuilds the page so both follow.
        var isZigzag = t.FoldShape == Obtalix.Core.Rebar.StFoldShape.Zigzag;
        // In link mode the hooks are fixed, so the table does not let them be edited. Either shape
        // edits the type's Dist layer.
        box.Children.Add(Layers(hooksFixed: !isZigzag,
            ((isZigzag ? "ยึดขั้น" : "ปลอก"), t.Dist, (l, rebuild) => SetType(Sel with { Dist = l }, rebuild))));
        // In the fold form, the type's Main layer is the single bar at each corner, and it lights
        // both fold corner roles.
        box.Children.Add(OneEach("เสริมหลัก", "ทุกมุม", t.Main, (l, rebuild) => SetType(Sel with { Main = l }, rebuild), "fold-top", "fold-bottom"));
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note(isZigzag
            ? "แบบ 1: เหล็กยึดขั้นบันไดเส้นเดียวต่อช่วง จากมุมล่างที่ฐาน ขึ้นลูกตั้งถึงจมูกขั้น แล้วเฉียงข้ามแผ่นลูกนอนลงมุมล่างของลูกตั้งถัดไป จนถึงปลายบน · พันรอบเหล็กเสริมหลักที่ทุกมุม (มุมบน = เหล็กเสริมหลัก · มุมล่าง = เหล็กล่างยึดขั้นทุกมุม) · ห่างผิวตามระยะหุ้ม · Hook Start = ปลายล่าง · Hook End = ปลายบน"
            : "แบบ 2: เหล็กปลอกปิดรอบแผ่นลูกนอนและแผ่นลูกตั้งทุกแผ่น (ซ้อนกันที่มุม) ห่างผิวตามระยะหุ้ม · เหล็กเสริมหลักที่มุมปลอกทุกมุม · สร้างเป็น Rebar แบบปลอก (Stirrup/Tie) แผ่นละชุด"));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.1", t.Mark + " เหล็กบันไดพับผ้า", box));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.2", t.Mark + " เหล็กบนปลายช่วง",
            Obtalix.Ui.Rebar.RebarForm.Note("บันไดพับผ้าไม่มีเหล็กบนปลายช่วง — เหล็กยึดขั้น/เหล็กปลอกพันตามแผ่นทั้งช่วง")));
    }
    // ข้อ 04 — ชานพัก: เหล็กล่าง + เหล็กบน
    private void LandingPage(System.Windows.Controls.StackPanel page, int n)
    {
        var t = Sel;
        var box = new System.Windows.Controls.StackPanel();
        // Four rows in one table, so each landing layer keeps the same column layout as the other
        // bar tables.
        box.Children.Add(Layers(false,
            ("ล่าง ทางยาว", t.LandingBottom, (l, rebuild) => SetType(Sel with { LandingBottom = l }, rebuild)),
            ("ล่าง ทางขวาง", t.LandingBottomDist, (l, rebuild) => SetType(Sel with { LandingBottomDist = l }, rebuild)),
            ("บน ทางยาว", t.LandingTop, (l, rebuild) => SetType(Sel with { LandingTop = l }, rebuild)),
            ("บน ทางขวาง", t.LandingTopDist, (l, rebuild) => SetType(Sel with { LandingTopDist = l }, rebuild))));
        // Counts the landings of the stairs the sample belongs to; the demo of most kinds has
        // none.
        var lcount = Current.Stairs.Landings.Count;
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note(
            (lcount == 0 ? "บันไดตัวอย่างนี้ไม่มีชานพัก · " : $"ชานพัก {lcount} ชิ้น · ") +
            "ทางยาว = ตามแนวช่วงบันไดที่ขึ้นมาถึงชานพัก · ทางขวาง = ตั้งฉาก · ห่างผิวตามระยะหุ้ม · เหล็กหลักของช่วงบันไดไขว้เข้าชานพักเพิ่มเอง"));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.1", t.Mark + " เหล็กชานพัก", box));
    }

    // ข้อ 05 — ขั้นบันได: เหล็กหักตามขั้น + เหล็กมุมขั้น ขั้นละ 1 เส้น
    private void StepsPage(System.Windows.Controls.StackPanel page, int n)
    {
        var t = Sel;
        var fold = new System.Windows.Controls.StackPanel();
        // Stepped sample flights have no separate step bars here, so only a pointer note is shown
        // and the method ends.
        if (Current.Flight.Stepped)
        {
            fold.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("บันไดพับผ้า: เหล็กยึดขั้น/เหล็กปลอกและเหล็กเสริมหลักทุกมุมตั้งที่หน้า 03 Flight"));
            page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.1", t.Mark + " เหล็กตามขั้น", fold));
            return;
        }
        // As with the fold shapes, the keys must equal the StStepShape member names for
        // Enum.Parse.
        var protest = new Obtalix.Ui.Theme.KitSwitch(
            new (string, System.Windows.UIElement)[] {
                ("Crossed", Obtalix.Ui.Rebar.RebarForm.Tile(StairRebarPictures.StepShape(Obtalix.Core.Rebar.StStepShape.Crossed, 150), "1 ไขว้กันถึง Covering")),
                ("Continuous", Obtalix.Ui.Rebar.RebarForm.Tile(StairRebarPictures.StepShape(Obtalix.Core.Rebar.StStepShape.Continuous, 150), "2 ต่อเนื่อง")) },
            t.StepShape.ToString(),
            k => SetType(Sel with { StepShape = Enum.Parse<Obtalix.Core.Rebar.StStepShape>(k) }, rebuild: true), tiles: true);
        protest.Element.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        protest.Element.Margin = new System.Windows.Thickness(0, 0, 0, 10);
        fold.Children.Add(protest.Element);
        // The row reads from StepOf and writes into StepBars, both used as they stand.
        fold.Children.Add(Layers(false,
            ("หักตามขั้น", t.StepOf, (l, rebuild) => SetType(Sel with { StepBars = l }, rebuild))));
        // The tail length applies only to the crossed shape, so the field is added only then; a
        // shape change rebuilds so this test is run again.
        if (t.StepShape == Obtalix.Core.Rebar.StStepShape.Crossed)
            fold.Children.Add(Obtalix.Ui.Rebar.RebarForm.Row("ปลายขางอตามท้อง", Obtalix.Ui.Rebar.RebarForm.Line(
                Obtalix.Ui.Rebar.RebarForm.Num(t.StepTail, "มม.",
                    v => SetType(Sel with { StepTail = v }, rebuild: true), 110, true),
                Obtalix.Ui.Rebar.RebarForm.Word("0 = ตรง")), 130));
        fold.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note(t.StepShape == Obtalix.Core.Rebar.StStepShape.Crossed
            ? "ปลายขางอตามท้อง: ขาลูกตั้งงอลง ขาลูกนอนงอขึ้น ตามแนวท้องบันได · แบบ 1: ทุกขั้นเหล็กตัว L ที่จมูกขั้น ขาหนึ่งลงตามลูกตั้ง อีกขาไปตามลูกนอน ทั้งสองขายาวลงในท้องบันไดจนถึงระยะหุ้มผิวล่าง (บนเหล็กหลัก) ไขว้กับขาของขั้นถัดไป · สร้างเป็น Rebar ขั้นละชุด · Hook Start = ปลายขาลูกตั้ง · Hook End = ปลายขาลูกนอน"
            : "แบบ 2: เหล็กเส้นเดียวพับขึ้นลูกตั้งและไปตามลูกนอนทุกขั้น ห่างผิวตามระยะหุ้ม จากระยะหุ้มผิวล่างที่ฐาน ถึงปลายบน (มีที่รองรับ: ขึ้นลูกตั้งสุดท้ายแล้วต่อตามผิวบน Ld) · สร้างเป็น Rebar ชุดเดียวต่อช่วง · Hook Start = ปลายล่าง · Hook End = ปลายบน"));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.1", t.Mark + " เหล็กหักตามขั้น", fold));
        var nos = new System.Windows.Controls.StackPanel();
        nos.Children.Add(OneEach("มุมขั้น", "ขั้นละ 1 เส้น", t.Nosing, (l, rebuild) => SetType(Sel with { Nosing = l }, rebuild), "nosing"));
        // The step count is risers minus one. Example: the 17-riser demo reports 16.
        nos.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note(
            $"เหล็กตามความกว้างบันได ที่มุมขั้นทุกขั้น ในมุมของเหล็กหักตามขั้น · ช่วงตัวอย่าง {Current.Flight.Risers - 1} ขั้น" + " · Hook Start = ปลายซ้าย · Hook End = ปลายขวา (มองขึ้นบันได)"));
        // Wrapping the whole group in Lit lights the nosing bars from its note as well as from its
        // table.
        page.Children.Add(Lit(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.2", t.Mark + " เหล็กมุมขั้น", nos), "nosing"));
        var inner = new System.Windows.Controls.StackPanel();
        inner.Children.Add(OneEach("มุมในลูกนอน", "ขั้นละ 1 เส้น", t.InnerOf, (l, rebuild) => SetType(Sel with { InnerBars = l }, rebuild), "inner"));
        inner.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note(
            "เหล็กตามความกว้างบันได ที่จุดตัดของเหล็กหักตามขั้นทุกขั้น (ขาลูกนอนตัดขาลูกตั้งขั้นถัดไป) ในมุมใต้ขาลูกนอน หลังขาลูกตั้ง · คู่กับเหล็กมุมขั้น = ขั้นละ 2 เส้น"));
        page.Children.Add(Lit(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.3", t.Mark + " เหล็กมุมในลูกนอน", inner), "inner"));
    }

    // ข้อ 06 — ที่รองรับ: บน/ล่าง
    private void SupportsPage(System.Windows.Controls.StackPanel page, int n)
    {
        var f = Current.Flight;
        // The top end of the sample flight pairs with the type's head settings and the bottom end
        // with its foot settings. Both rebuild, because the choice of holder and the Ld mode
        // change what the card contains.
        SupportCard(page, $"{n}.1", "ที่รองรับปลายบน", f.Top, Sel.HeadOf, v => SetType(Sel with { HeadSet = v }, true), "support-head");
        SupportCard(page, $"{n}.2", "ที่รองรับปลายล่าง", f.Bottom, Sel.FootOf, v => SetType(Sel with { FootSet = v }, true), "support-foot");
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("ตามโมเดล = ที่อ่านได้: ชานพักของบันไดเอง → คาน (Structural Framing ลึกกว่ากว้าง) → พื้น (Floor) ที่ปลายช่วง · ไม่พบ: ปลายล่าง = พื้นดิน · ปลายบน = อิสระ (ไม่มีเหล็กฝาก) · ชานพักใช้เหล็กของชานพักเอง · เลือกคาน: เหล็กฝากพับลงกลางคาน (คานที่ไม่ได้อ่านจากโมเดล: ใต้ลูกตั้งแรก/หลังลูกตั้งสุดท้าย ลึก 400) · เลือกพื้น: เหล็กฝากตรงเข้าในพื้น · ระยะฝังใช้กับเหล็กหลักและเหล็กบนที่ปลายนั้นด้วย"));
    }

    /// <summary>
    /// Builds one end's card: holder choice, embedded bars, reach and anchorage. Every change is
    /// written through put as a modified copy of set, and the whole card is wrapped in Lit with
    /// role.
    /// </summary>
    private void SupportCard(System.Windows.Controls.StackPanel page, string no, string title,
        Obtalix.Core.Rebar.StEnd model, Obtalix.Core.Rebar.StSupportSet set,
        Action<Obtalix.Core.Rebar.StSupportSet> put, string role)
    {
        // What the model SAYS this end is — always the first alternative.
        static string Read(Obtalix.Core.Rebar.StEnd j) => j.Support switch
        {
            Obtalix.Core.Rebar.StSupport.Landing => $"ชานพัก (ยาว {j.Extent:0})",
            Obtalix.Core.Rebar.StSupport.Beam => $"คาน (ลึก {j.Thickness:0})",
            Obtalix.Core.Rebar.StSupport.Floor => $"พื้น (หนา {j.Thickness:0})",
            _ => Obtalix.Core.Rebar.StType.SupportName(j.Support),
        };

        var box = new System.Windows.Controls.StackPanel();

        // 1) What holds this end — the model's reading, or what you chose instead.
        var what = new System.Collections.Generic.List<(string, System.Windows.UIElement)>
        {
            ("model", new System.Windows.Controls.TextBlock { Text = "ตามโมเดล · " + Read(model), VerticalAlignment = System.Windows.VerticalAlignment.Center }),
            ("beam", new System.Windows.Controls.TextBlock { Text = "คาน", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
            ("floor", new System.Windows.Controls.TextBlock { Text = "พื้น", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
        };
        // The saved Kind picks the segment: Floor and Beam map to their own keys, and any other
        // value, including no override, shows the model's reading. The callback maps back, with
        // the model segment storing null, so the end follows the model again.
        var seg = new Obtalix.Ui.Theme.KitSwitch(what,
            set.Kind switch { Obtalix.Core.Rebar.StSupport.Floor => "floor", Obtalix.Core.Rebar.StSupport.Beam => "beam", _ => "model" }, k =>
            {
                put(set with
                {
                    Kind = k == "beam"
                        ? Obtalix.Core.Rebar.StSupport.Beam
                        : (k == "floor" ? Obtalix.Core.Rebar.StSupport.Floor : null),
                });
            }, tiles: false);
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Row("รองรับด้วย", seg.Element, 96));

        // 2) The embedded bars that go INTO the support.
        var bars = set.Bars;
        // Same single-row table as Layers for the embedded bars, with the same default count of 5,
        // written back inside set.Bars so the end's other settings are kept.
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.BarTable(_bars, null, [
            new("เหล็กฝาก", new Obtalix.Core.Rebar.BarSpec(
                bars.On, bars.Bar, bars.ByCount, bars.Spacing, bars.Count > 0 ? bars.Count : 5,
                bars.HookStart, bars.HookEnd),
                (b, rebuild) => put(set with
                {
                    Bars = bars with
                    {
                        On = b.On,
                        Bar = b.Bar,
                        ByCount = b.ByCount,
                        Spacing = b.Spacing,
                        Count = b.Count,
                        HookStart = b.HookStart,
                        HookEnd = b.HookEnd
                    }
                }), "เส้น", Hooks)
        ], (_, e) => Lit(e, role)));

        // L by the SAME two widgets the main and the top bars use.
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Row("ยาวเข้าช่วง L", ReachRow(set.Reach, set.ReachMm,
            (f, mm) => put(set with { Reach = f, ReachMm = mm })), 96));

        // Ld: an anchorage of d, or a number, whole mm.
        var ldrow = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // Choosing d mode stores 42 times d. Choosing millimetres clears LdD and, when coming from
        // d mode, keeps the current anchorage as whole millimetres computed from the embedded
        // bar's diameter, so the number field starts at the same length; otherwise the stored
        // millimetres are kept.
        var ldmode = new Obtalix.Ui.Theme.KitSwitch(
            [("d", new System.Windows.Controls.TextBlock { Text = "42d", VerticalAlignment = System.Windows.VerticalAlignment.Center }), ("mm", new System.Windows.Controls.TextBlock { Text = "อื่นๆ", VerticalAlignment = System.Windows.VerticalAlignment.Center })], set.LdD > 0 ? "d" : "mm",
            k => put(k == "d" ? set with { LdD = 42 } : set with { LdD = 0, LdMm = set.LdD > 0 ? Math.Round(set.Ld(bars.Bar.D)) : set.LdMm }), tiles: false);
        ldrow.Children.Add(ldmode.Element);
        // In d mode, the anchorage is shown for both the embedded bar and the type's main bar,
        // since the summary note applies this anchorage to the main bars at that end too.
        if (set.LdD > 0)
            ldrow.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = $"= {set.Ld(bars.Bar.D):0} มม. ({bars.Bar}) · เหล็กหลัก {set.Ld(Sel.Main.Bar.D):0}",
                Foreground = Theme.Kit.Brush("Mute"), FontSize = 12.5,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(8, 0, 0, 0)
            });
        else
        {
            // Typed millimetres go through put directly; the mode stays millimetres because LdD is
            // already 0.
            var fld = Obtalix.Ui.Rebar.RebarForm.Num(set.LdMm, "มม.", v => put(set with { LdMm = v }));
            fld.Margin = new System.Windows.Thickness(8, 0, 0, 0);
            ldrow.Children.Add(fld);
        }
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Row("ระยะฝัง", ldrow, 96));
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note(
            "Hook Start = ปลายในที่รองรับ · Hook End = ปลายในบันได · L วัดตามแนวลาดจากที่รองรับ: S/x (S = ช่วงบันไดบนแปลน) หรือระยะ มม."));
        page.Children.Add(Lit(Obtalix.Ui.Rebar.RebarForm.Group(no, Sel.Mark + " " + title, box), role));
    }

    /// <summary>
    /// Order and keys of the workbench modules; each key must match a case in Page, or that
    /// module's panel stays empty.
    /// </summary>
    private static readonly (string Key, string Name, string Note)[] Modules =
    [
        ("preset", "Standard (แบบมาตรฐาน)", "ชนิดบันไดที่บันทึกไว้ ใช้ซ้ำทุกโปรเจกต์"),
        ("types", "Type of Stair (ชนิดบันได)", "ชนิดบันได ST1 ST2 … · ชนิดที่ใช้ตอนสร้าง · ระยะหุ้ม"),
        ("flight", "Flight (ท้องบันได)", "เหล็กหลักล่าง · เหล็กกระจาย · เหล็กบนปลายช่วง S/4"),
        ("landing", "Landing (ชานพัก)", "เหล็กล่าง · เหล็กบน · สองทาง"),
        ("steps", "Steps (ขั้นบันได)", "เหล็กหักตามขั้น · เหล็กมุมขั้น ขั้นละ 1 เส้น"),
        ("supports", "Supports (ที่รองรับ)", "ที่รองรับอ่านจากโมเดล · Ld ปลายล่าง · Ld ปลายบน"),
        ("check", "Summary (สรุปผล)", "ตรวจระยะ · สรุปชนิด · รายการเหล็ก"),
    ];

    /// <summary>
    /// Hook angles offered in every bar table.
    /// </summary>
    private static readonly double[] Hooks = [0, 90, 135, 180];

    // ข้อ 07 — ตรวจสอบ
    private void CheckPage(System.Windows.Controls.StackPanel page, int n)
    {
        // Checks and totals cover every picked stairs, or the demo when none are picked.
        var picked = _picked.Count > 0 ? _picked : (IReadOnlyList<Picked>)[_demo];
        var warnings = new List<string>();
        var totals = new Dictionary<Obtalix.Core.Rebar.FtBar, (int Bars, double Length)>();
        foreach (var p in picked)
        {
            // Flight checks run once per flight against the active type; planner notes are added
            // once per stairs.
            foreach (var f in p.Flights) warnings.AddRange(Obtalix.Core.Rebar.StairRebarPlanner.Checks(f, Sel));
            var plan = Obtalix.Core.Rebar.StairRebarPlanner.Plan(p.Flights, p.Landings, Sel, _cover);
            warnings.AddRange(plan.Notes);
            // Totals are grouped by bar type. Example: a set of 10 bars of 2400 adds 10 bars and
            // 24000 to that bar's length.
            foreach (var set in plan.Sets)
            { var (bars, length) = totals.GetValueOrDefault(set.Bar); totals[set.Bar] = (bars + set.Bars, length + set.Bars * set.Length); }
        }

        var box = new System.Windows.Controls.StackPanel();
        // The pass line appears only when there are no warnings at all.
        if (warnings.Count == 0) box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Value("✓ ผ่านทุกข้อ"));
        // Duplicate messages from several flights or stairs are shown once, and at most 20 are
        // listed.
        foreach (var msg in warnings.Distinct().Take(20))
            box.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "⚠ " + msg, FontSize = 12.5, Foreground = Theme.Kit.Brush("DangerText"),
                TextWrapping = System.Windows.TextWrapping.Wrap, Margin = new System.Windows.Thickness(0, 2, 0, 2)
            });
        box.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("ตรวจ: ระยะเหล็กหลักไม่เกิน 3 เท่าความหนาท้องบันไดและ 450 มม. · ชานพักสั้นกว่า Ld — เป็นคำเตือน สร้างได้เสมอ"));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.1", "ตรวจสอบ", box));

        // Summary: the types the job will build.
        var types = new System.Windows.Controls.StackPanel();
        // The summary lists every type in the job, not only the active one, while the checks and
        // totals above use the active type alone.
        foreach (var t in _s.Types)
            types.Children.Add(Obtalix.Ui.Rebar.RebarForm.Row(t.Mark, Obtalix.Ui.Rebar.RebarForm.Value(Obtalix.Core.Rebar.StType.KindName(t.Kind) + " · " + Summary(t)), 60));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.2", "สรุปชนิดบันได", types));

        var steel = Obtalix.Ui.Rebar.RebarForm.Table(["เหล็ก", "จำนวน", "ยาวรวม (ม.)", "น้ำหนัก (กก.)"], [100, 90, 120, 120]);
        // Data rows are numbered from 1, one per bar type, smallest diameter first.
        var r = 1;
        foreach (var (bar, (bars, length)) in totals.OrderBy(b => b.Key.D))
        {
            Obtalix.Ui.Rebar.RebarForm.Cell(steel, r, 0, Obtalix.Ui.Rebar.RebarForm.Value(bar.ToString()));
            Obtalix.Ui.Rebar.RebarForm.Cell(steel, r, 1, Obtalix.Ui.Rebar.RebarForm.Value(bars.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Lengths are summed in millimetres and shown in metres with one decimal, using the
            // invariant culture so the separator does not depend on the machine's locale.
            Obtalix.Ui.Rebar.RebarForm.Cell(steel, r, 2, Obtalix.Ui.Rebar.RebarForm.Value((length / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
            // Weight per metre is 0.00617 times d squared. Example: 24000 of a bar with d 12 is
            // 24.0 m at about 0.888 per metre, shown as 21.3.
            Obtalix.Ui.Rebar.RebarForm.Cell(steel, r, 3, Obtalix.Ui.Rebar.RebarForm.Value((length / 1000 * 0.00617 * bar.D * bar.D).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
            r++;
        }
        var rebox = new System.Windows.Controls.StackPanel();
        rebox.Children.Add(steel);
        rebox.Children.Add(Obtalix.Ui.Rebar.RebarForm.Note("คิดจากช่วงและระยะเหล็ก (ไม่รวม Hook) · น้ำหนัก 0.00617·d² กก./ม."));
        page.Children.Add(Obtalix.Ui.Rebar.RebarForm.Group($"{n}.3", $"รายการเหล็ก ({picked.Count} บันได)", rebox));
    }

    /// <summary>One line that summarises a TYPE — kind, the layers in it, each end.</summary>
    private static string Summary(Obtalix.Core.Rebar.StType t)
    {
        // Describes one end: the override name, or the model-reading label when Kind is null; the
        // embedded bars and their reach only when those bars are on; then Ld as a multiple of d,
        // for example "42d", or as millimetres when LdD is 0.
        static string End(Obtalix.Core.Rebar.StSupportSet e)
            => (e.Kind == null ? "ตามโมเดล" : Obtalix.Core.Rebar.StType.SupportName(e.Kind.Value))
               + (e.Bars.On ? $" ฝาก {e.Bars} L {e.ReachWords}" : "")
               + " Ld " + (e.LdD > 0 ? $"{e.LdD:0}d" : $"{e.LdMm:0}");
        // Types of the stepped kind get a short form: fold shape with its layer and the corner
        // bar; other layers are not listed.
        if (t.Kind == Obtalix.Core.Rebar.StKind.Stepped)
            return $"{(t.FoldShape == Obtalix.Core.Rebar.StFoldShape.Zigzag ? "เหล็กยึดขั้น" : "เหล็กปลอก")} {t.Dist} · เหล็กเสริมหลักทุกมุม {t.Main.Bar}";
        // Main and distribution layers are always listed; each optional part below is added only
        // when its layer is on.
        var s = $"หลัก {t.Main} · กระจาย {t.Dist}";
        // The top reach is shown as millimetres when set, otherwise by the preset name for the
        // stored fraction.
        if (t.TopEnd.On) s += $" · บนปลายช่วง {t.TopEnd} {(t.TopReachMm > 0 ? $"{t.TopReachMm:0} มม." : Obtalix.Core.Rebar.SbType.ReachName(t.TopReach))}";
        if (t.LandingBottom.On || t.LandingTop.On) s += $" · ชานพัก ล่าง {t.LandingBottom} บน {t.LandingTop}";
        if (t.StepOf.On && t.Kind != Obtalix.Core.Rebar.StKind.Stepped) s += $" · หักตามขั้น{(t.StepShape == Obtalix.Core.Rebar.StStepShape.Crossed ? "ไขว้" : "ต่อเนื่อง")} {t.StepOf}";
        if (t.Nosing.On) s += $" · มุมขั้น {t.Nosing.Bar}";
        if (t.InnerOf.On) s += $" · มุมใน {t.InnerOf.Bar}";
        // Both ends close the line, foot first and then head.
        return s + " · ปลายล่าง " + End(t.FootOf) + " · ปลายบน " + End(t.HeadOf);
    }

    // ───────────── MODEL ─────────────────────────────────────────────────

    /// <summary>One picked stairs instance: its flights, its landings and a title.</summary>
    public sealed record Picked(
        string Id,
        IReadOnlyList<Obtalix.Core.Rebar.StFlight> Flights,
        IReadOnlyList<Obtalix.Core.Rebar.StLanding> Landings,
        string Title,
        IReadOnlyList<Obtalix.Core.Rebar.StPlace>? Places = null);

    /// <summary>A combo row — the stairs instance plus one of its flights (its landings come along).</summary>
    public sealed record Sample(Picked Stairs, Obtalix.Core.Rebar.StFlight Flight)
    {
        /// <summary>
        /// This text is both the dropdown row and the start of the preview caption built in
        /// Refresh, so changing it changes both.
        /// </summary>
        public override string ToString() =>
            $"{Stairs.Title} · ช่วง {Flight.No} " +
            $"({Flight.Risers} ลูกตั้ง · {Obtalix.Core.Rebar.StType.SupportName(Flight.Bottom.Support)} → {Obtalix.Core.Rebar.StType.SupportName(Flight.Top.Support)})";
    }
}
