/*
 * Drives a floating workbench window for editing footing rebar settings. The settings hold a list
 * of footing types marked F1, F2 and so on, plus three cover names shared by all types. Each
 * module page edits the selected type through immutable `with` copies passed to `Set` or
 * `SetType`. Those calls either rebuild every page through `Fill` or only redraw the preview
 * through `Refresh`, and then raise `SettingsChanged` so the host can store the values. The sample
 * dropdown holds the footings picked in the model, or a built-in demo cap of the window's kind
 * when none are picked. Every preview and the summary page plan bars from that cap and the
 * selected type.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using System.Windows.Input;
using K = Obtalix.Ui.Theme.Kit;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;

namespace Obtalix.Ui;

/// <summary>
/// เหล็กเสริมฐานราก — หน้าต่างแยก
/// ฐานราก = ชนิดฐาน (F1 F2 …): แต่ละชนิดบอกว่าสร้างอะไร และใช้กับฐานไหน
/// ค่าฝังตัวบนฐาน (Rebar Footing) = ดึงกลับมาใช้แก้ได้
/// </summary>
public sealed class FootingRebarWindow
{
    /// <summary>ฐานรากในงาน — (รหัส รูป ตัวอย่าง)</summary>
    public sealed record Picked(string Id, FoCap Cap, string Title)
    {
        /// <summary>
        /// The dropdown shows each item by its title, so the title is what the user sees for a
        /// picked footing or the demo.
        /// </summary>
        public override string ToString() => Title;
    }
    /// <summary>
    /// These are the footings picked in the model. An empty list means only the demo is shown and
    /// the create button is disabled.
    /// </summary>
    IReadOnlyList<Picked> _picked = [];
    /// <summary>
    /// This is the saved standards library from `_folder`. It is reloaded after every save or
    /// delete so the preset page lists the current files.
    /// </summary>
    IReadOnlyList<FootingStandards.Standard> _library = [];

    /// <summary>
    /// The workbench owns the window, the module navigation and the page panels. This class only
    /// fills pages and reacts to its events.
    /// </summary>
    readonly RebarWorkbench _bench;
    readonly ComboBox _sample;
    readonly FootingRebarPreview _preview = new();
    readonly IReadOnlyList<FtBar> _bars;
    readonly IReadOnlyList<(string Name, double Mm)> _coverTypes;
    readonly string _folder;
    /// <summary>
    /// This is the footing kind the window was opened for. It filters the standards library and
    /// sets the default for new types, while the shape of the sample cap decides the triangular
    /// page layouts.
    /// </summary>
    readonly FoKind _kind;
    readonly Picked _demo;
    /// <summary>
    /// These are the current settings. They are replaced as a whole by `Set` and never mutated in
    /// place.
    /// </summary>
    FootingRebarSettings _s;
    /// <summary>
    /// This is true while controls are being rebuilt or reselected in code. It makes `Set` and the
    /// dropdown handler ignore change events that the rebuild itself raises.
    /// </summary>
    bool _filling;
    /// <summary>
    /// This is the mark of the selected type. `Sel` falls back to the first type when no type has
    /// this mark.
    /// </summary>
    string _sel = "F1";

    /// <summary>ตัวอย่างของชนิดนั้น (ยังไม่ได้เลือกฐานราก)</summary>
    static Picked DemoOf(FoKind kind) =>
        kind == FoKind.Triangular
            ? new("", new FoCap([new(0, 0), new(1800, 0), new(900, 1560)], 700, [
                  new(450, 300, 250, 50), new(1350, 300, 250, 50), new(900, 1080, 250, 50)], 50, 75, 75),
                  "ตัวอย่างเบื้องต้น — ฐานสามเหลี่ยม ด้าน 1.80 × 0.70 ม. เข็ม 3 ต้น (ยังไม่ได้เลือกฐานราก)")
            : new("", new FoCap([new(0, 0), new(1200, 0), new(1200, 1200), new(0, 1200)], 600, [
                  new(300, 300, 220, 50), new(900, 300, 220, 50),
                  new(300, 900, 220, 50), new(900, 900, 220, 50)], 50, 75, 75),
                  "ตัวอย่างเบื้องต้น — ฐานสี่เหลี่ยม 1.20 × 1.20 × 0.60 ม. เข็ม 4 ต้น (ยังไม่ได้เลือกฐานราก)");

    /// <summary>
    /// The constructor starts with a single default type F1 of the given kind and no cover
    /// overrides. It ends with an empty footing list, so the window opens on the demo cap with
    /// Create disabled.
    /// </summary>
    public FootingRebarWindow(FoKind kind, IReadOnlyList<FtBar> bars,
                              IReadOnlyList<(string Name, double Mm)> coverTypes, string folder, nint owner)
    {
        _kind = kind;
        _demo = DemoOf(kind);
        _s = new([FoType.Default("F1", kind)], null, null, null);
        _bars = bars;
        _coverTypes = coverTypes;
        _folder = folder;
        // An empty item list is fine here, because `SetFootings` at the end of the constructor
        // fills the dropdown.
        _sample = K.Dropdown(Array.Empty<string>(), width: 420);
        _sample.ToolTip = "ฐานรากที่ใช้แสดงตัวอย่าง";
        // The guard stops a double rebuild when `SetFootings` replaces the items and restores the
        // selection in code.
        _sample.SelectionChanged += (_, _) => { if (!_filling) Fill(); };

        var word = FoType.KindEnglish(kind);

        // Each module gets a picture factory keyed by its module key. The keys here must match the
        // cases in `Page`.
        var modules = Modules.Select(m => new RebarModule(m.Key, m.Title, m.Sub,
            size => FootingRebarPictures.Category(m.Key, size))).ToList();
        _bench = new RebarWorkbench(
            "OBTALIX " + word, $"เหล็กเสริม{FoType.KindName(kind)} ({word}) — ชนิดฐาน F1 F2 … · ตั้งค่ากลาง · PLAN · SECTION · 3D ขวา · ผลเป็น Rebar ของ Revit ในฐานราก",
            word, "เหล็กเสริม" + FoType.KindName(kind), modules, "types", Page,
            _sample, _preview.Element, "เลือกฐานราก",
            "คลิกฐานราก หรือลากกรอบ (ทั้งชั้นได้) — ระบบอ่านรูปฐาน เข็ม และระยะหุ้มเอง · Finish = กลับมาที่หน้าต่าง", true, owner,
            overrideText: "Override สี — เหล็กที่สร้างระบายสีตามชุดเหมือนพรีวิว (เฉพาะวิวนี้)", sampleWord: "ตัวอย่าง",
            standardWord: "มาตรฐาน", saveText: "บันทึกเป็นมาตรฐาน", createText: "สร้าง");
        // The workbench's save-standard action only jumps to the preset page. The actual saving
        // happens on that page.
        _bench.SaveStandard += () => Go("preset");
        // Switching module clears any highlighted bar group in the preview.
        _bench.ModuleChanged += () => _preview.Light(null);
        _bench.PickMore += () => PickMore?.Invoke();
        _bench.Apply += () => Apply?.Invoke();
        _bench.Closed += () => Closed?.Invoke();
        _bench.Create.ToolTip = "สร้าง Rebar ตามชนิดที่เลือก (02) ในทุกฐานที่เลือก (ของเดิมจากหน้าต่างนี้ = แทนที่) — Ctrl+Z ย้อนได้ทั้งชุด";
        _library = FootingStandards.Load(folder);
        _bench.SetLoaded("ชนิดฐานในงานนี้ — ดูที่ 02");
        _bench.BuildNav();
        // This shows the demo cap and sets the create button and preview for the initial F1 type.
        SetFootings([]);
    }

    public event Action? PickMore;
    public event Action? Apply;
    public event Action? Closed;
    /// <summary>
    /// This event is raised after every accepted change to the settings, including a `Load`, so the
    /// host can persist them.
    /// </summary>
    public event Action? SettingsChanged;

    /// <summary>ค่าทั้งหมดที่สร้างตอนนี้ (กดสร้างแล้ว = ดึงกลับมาใช้ต่อ)</summary>
    public FootingRebarSettings Settings => _s;

    /// <summary>ชนิดที่เลือกอยู่ (F1 F2 …)</summary>
    public FoType Type => Sel;

    /// <summary>เลือกเอง (กรอบก่อน) = true · ตามโมเดล = false</summary>
    public bool Override => _bench.Override;

    /// <summary>ดึงค่าที่ฝังตัว + ชนิดที่กดสร้าง (สร้างหรือแทนเหล็กเดิม)</summary>
    public void Load(FootingRebarSettings settings, string? selected)
    {
        // ชนิดฐาน = รหัสคงตัว (F1 F2 …) เป็นแหล่งรู้ที่เดียว · งานใหม่ว่าง = ยังไม่สร้าง
        if (settings.Types.Count == 0) return;
        // The loaded settings replace everything at once. The checks above guarantee that `Types`
        // has at least one entry, which `Sel` relies on.
        _s = settings;
        // The requested mark is used if it exists. Otherwise the first type is used, for example a
        // stale "F3" after F3 was deleted selects `Types[0]`.
        _sel = settings.Of(selected ?? "")?.Mark ?? settings.Types[0].Mark;
        _bench.SetLoaded("ค่าที่ใช้สร้างฐานนี้ (" + _sel + ") — แก้แล้วกด สร้าง = แทนเหล็กเดิม");
        Fill();
        SettingsChanged?.Invoke();
    }

    public void Show() => _bench.Glass.Show();
    public void Close() => _bench.Glass.Close();
    public void Hide() => _bench.Glass.Window.Hide();
    public void Activate()
    {
        // A hidden window is shown again before activation, since `Hide` only hides it without
        // closing it.
        if (!_bench.Glass.Window.IsVisible) _bench.Glass.Window.Show();
        _bench.Glass.Window.Activate();
    }
    public void SetStatus(string text, bool problem = false) => _bench.SetStatus(text, problem);
    /// <summary>หน้าต่างแยก — ฐานที่เลือกคือกองใน Revit เลือกเพิ่มได้โดยไม่ต้องปิดหน้าต่าง · ปุ่มสร้างตามจำนวนฐาน</summary>
    public void SetFootings(IReadOnlyList<Picked> picked)
    {
        _picked = picked;
        _filling = true;
        // The previous selection is remembered so a reselection keeps the same footing when its Id
        // is still in the new list.
        var was = _sample.SelectedItem as Picked;
        // With no picks, the demo cap is the only item, so previews and checks always have a cap
        // to work with.
        var items = picked.Count > 0 ? picked : [_demo];
        _sample.ItemsSource = items;
        // The item with the previous Id is preferred, otherwise the first item. Because the demo's
        // Id is empty, a demo selection only carries over to an item with an empty Id.
        _sample.SelectedItem = items.FirstOrDefault(i => was is not null && i.Id == was.Id) ?? items.FirstOrDefault();
        // The guard is cleared before the single explicit `Fill`. This way the selection change
        // above does not trigger a second rebuild.
        _filling = false;
        // Creation needs real footings, so the button stays off while only the demo is listed.
        _bench.Create.IsEnabled = picked.Count > 0;
        Fill();
    }

    /// <summary>
    /// If the dropdown has no selection, the demo cap is used.
    /// </summary>
    Picked Current => _sample.SelectedItem as Picked ?? _demo;
    /// <summary>
    /// This needs at least one type. `Load` rejects empty lists, and deletion is only offered when
    /// more than one type exists.
    /// </summary>
    FoType Sel => _s.Of(_sel) ?? _s.Types[0];
    /// <summary>
    /// The order of this array is the navigation order. Each key is dispatched in `Page` and
    /// highlighted in `Go`.
    /// </summary>
    static readonly (string Key, string Title, string Sub)[] Modules =
    [
        ("preset", "Standard (แบบมาตรฐาน)", "ชนิดฐานที่บันทึกไว้ ใช้ซ้ำทุกโปรเจกต์"),
        ("types", "Type of Footing (ชนิดฐาน)", "ชนิดฐาน F1 F2 … · ชนิดที่ใช้ตอนสร้าง · ระยะหุ้ม"),
        ("bottom", "Bottom (เหล็กล่าง)", "เหล็กล่างสองทาง · ปลายเหล็ก"),
        ("top", "Top (เหล็กบน)", "เหล็กบนสองทาง · ปลายเหล็ก"),
        ("vert", "Vertical (เหล็กยืน)", "เหล็กยืนรอบขอบฐาน · ทางสั้น · ทางยาว"),
        ("ring", "Perimeter (รัดรอบ)", "เหล็กรัดรอบขอบฐาน · จำนวนชั้น"),
        ("mesh", "Extra Mesh (ตะแกรงเสริม)", "ตะแกรงกลางความลึก · ตะแกรงบนหัวเข็ม"),
        ("check", "Summary (สรุปผล)", "ตรวจระยะ · สรุปชนิด · รายการเหล็ก"),
    ];

    // ── ตัวช่วย: ทุก STEP รองรับหลายชนิด (เลือกชนิด → กรอกชุด → กดสร้าง ซ้ำ) ──

    /// <summary>ระยะหุ้มจากชื่อ Cover Type · ไม่พบ = ตามโมเดล (null)</summary>
    double? Mm(string? name)
    {
        // A null name means no override was chosen, so the model's own cover applies.
        if (name is null) return null;
        var c = _coverTypes.FirstOrDefault(c => c.Name == name);
        // When nothing matches, `FirstOrDefault` on the tuple list returns the default tuple with
        // a null `Name`. That null is the "not found" signal, and it also gives null.
        return c.Name is null ? null : c.Mm;
    }

    /// <summary>
    /// The workbench calls back here to build one module page. `n` is the module's number and
    /// prefixes the group numbers, such as "3.1".
    /// </summary>
    void Page(string key, StackPanel page, int n)
    {
        switch (key)
        {
            case "preset": PresetPage(page, n); break;
            case "types": TypesPage(page, n); break;
            case "bottom": BottomPage(page, n); break;
            case "top": TopPage(page, n); break;
            case "vert": VertPage(page, n); break;
            case "ring": RingPage(page, n); break;
            case "mesh": MeshPage(page, n); break;
            case "check": CheckPage(page, n); break;
        }
    }
    /// <summary>
    /// Navigation is wrapped in the guard so that controls built for the new page do not write
    /// settings back.
    /// </summary>
    void Go(string key)
    {
        _filling = true;
        _bench.Go(key);
        _filling = false;
        Refresh();
    }
    /// <summary>
    /// This rebuilds every page from the current settings and then redraws the preview. Use it when
    /// the page layout itself depends on the change.
    /// </summary>
    void Fill()
    {
        _filling = true;
        _bench.Fill();
        _filling = false;
        Refresh();
    }
    /// <summary>
    /// Changes that arrive while controls are being filled in code are dropped. Only user edits
    /// replace the settings.
    /// </summary>
    void Set(FootingRebarSettings next, bool rebuild = false)
    {
        if (_filling) return;
        _s = next;
        // A rebuild is needed when labels, badges or visible groups change. Otherwise only the
        // preview and the button text change.
        if (rebuild) Fill(); else Refresh();
        SettingsChanged?.Invoke();
    }

    /// <summary>ค่าเปลี่ยนของชนิดนี้ · ชนิดอื่นคงเดิม</summary>
    void SetType(FoType t, bool rebuild = false) =>
        Set(_s with { Types = [.. _s.Types.Select(x => x.Mark == t.Mark ? t : x)] }, rebuild);

    void Refresh()
    {
        // For example, with F2 selected and three footings picked, the button reads "สร้าง F2 (3
        // ฐาน)".
        _bench.Create.Content = _picked.Count > 0
            ? $"สร้าง {Sel.Mark} ({_picked.Count} ฐาน)" : "สร้าง";
        var (a, b, c) = Covers;
        // The cover overrides are applied to a copy of the sample cap before planning. A null
        // cover keeps the cap's own value.
        var cap = Current.Cap.WithCover(a, b, c);
        // The planner is run again on every refresh, so the preview always reflects the selected
        // type on the current sample.
        var plan = FootingRebarPlanner.Plan(cap, Sel);
        _preview.Show(cap, plan.Sets, $"{Current.Title} · ชนิด {Sel.Mark}");
    }
    /// <summary>
    /// These are cover names resolved to millimetres in the order top, bottom, side. Each one is
    /// null when no override is set or the name is not found.
    /// </summary>
    public (double? Top, double? Bottom, double? Side) Covers =>
        (Mm(_s.Cover), Mm(_s.CoverBottom), Mm(_s.CoverOther));

    // ── PRESET (แบบมาตรฐาน) ──
    void PresetPage(StackPanel page, int n)
    {
        // บันทึกชนิดตอนนี้ เป็นมาตรฐานที่ใช้ซ้ำได้
        var name = K.Field($"{Sel.Mark} {FoType.KindName(Sel.Kind)} {Summary(Sel)}", 300);
        // This is the suggested standard name, made from the mark, the kind name and the type
        // summary. The user can edit it before saving.
        var save = new DockPanel();
        var saveBtn = Rebar.RebarForm.Small("บันทึกเป็นมาตรฐาน", () =>
        {
            var n0 = name.Text.Trim();
            // A blank name does not save anything.
            if (n0.Length == 0) return;
            // The id comes from the currently loaded library, so `NewId` can avoid ids that are
            // already in use.
            FootingStandards.Save(_folder, new(FootingStandards.NewId(_library), n0, Sel));
            _library = FootingStandards.Load(_folder);
            SetStatus($"บันทึก {Sel.Mark} เป็นมาตรฐานแล้ว", false);
            // A full rebuild is needed so the library list below shows the newly saved entry.
            Fill();
        }, true);
        DockPanel.SetDock(saveBtn, Dock.Right);
        save.Children.Add(saveBtn);
        name.HorizontalAlignment = HorizontalAlignment.Stretch;
        name.Width = double.NaN;
        save.Children.Add(name);
        var saveNote = new StackPanel();
        saveNote.Children.Add(Rebar.RebarForm.Row($"ชนิด {Sel.Mark}", save, 80));
        saveNote.Children.Add(Rebar.RebarForm.Note("บันทึกชนิดที่เลือก (02) · เก็บที่ " + _folder));
        page.Children.Add(Rebar.RebarForm.Group($"{n}.1", "บันทึกชนิดฐานที่ตั้งตอนนี้", saveNote));

        // มาตรฐานของชนิดนี้ ในคลัง
        var lib = new StackPanel();
        // Only standards of the window's own kind are listed, even if the folder also holds other
        // kinds.
        var items = _library.Where(x => x.Type.Kind == _kind).ToList();
        if (items.Count == 0) lib.Children.Add(Rebar.RebarForm.Note(
            "ยังไม่มีมาตรฐาน" + FoType.KindName(_kind) + " — ตั้งค่าแล้วบันทึกด้านบน"));
        foreach (var std in items)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var use = Rebar.RebarForm.Small("ใช้กับ " + Sel.Mark, () =>
            {
                // ใช้กับชนิดนี้ — คำสั่งของชนิดอื่นคงเดิม
                SetType(std.Type with { Mark = Sel.Mark }, rebuild: true);
                SetStatus($"ใช้ {std.Id} กับ {Sel.Mark} แล้ว", false);
            }, true);
            tools.Children.Add(use);
            var del = K.Delete("ลบ " + std.Name, 18);
            del.Margin = new Thickness(6, 0, 0, 0);
            del.Click += (_, _) =>
            {
                // The entry is deleted by id and the library is reloaded from disk before
                // rebuilding, so the list matches the folder.
                FootingStandards.Delete(_folder, std.Id);
                _library = FootingStandards.Load(_folder);
                Fill();
            };
            tools.Children.Add(del);
            DockPanel.SetDock(tools, Dock.Right);
            row.Children.Add(tools);
            var pic = new Border { Child = FootingRebarPictures.Kind(std.Type.Kind, 36), Margin = new Thickness(0, 0, 10, 0) };
            DockPanel.SetDock(pic, Dock.Left);
            row.Children.Add(pic);
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(new TextBlock { Text = $"{std.Id} · {std.Name}", FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            info.Children.Add(new TextBlock
            {
                Text = $"{FoType.KindName(std.Type.Kind)} · " + Summary(std.Type),
                FontSize = 11.5, Foreground = K.Brush("Mute"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            row.Children.Add(info);
            lib.Children.Add(new Border
            {
                Child = row, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new(4), BorderBrush = K.Brush("Line"), BorderThickness = new(1), Background = Brushes.White
            });
        }
        page.Children.Add(Rebar.RebarForm.Group($"{n}.2", $"มาตรฐาน{FoType.KindName(_kind)}ในคลัง ({items.Count})", lib));
    }

    // ── TYPES (ชนิดฐาน) ─────────────────────────────────────────────────────
    void TypesPage(StackPanel page, int n)
    {
        var list = new StackPanel();
        foreach (var t in _s.Types)
        {
            var mark = t.Mark;
            // The selected type gets the "used when creating" badge, a thicker accent border and a
            // medium-weight title.
            var chosen = mark == _sel;
            var row = new DockPanel();
            var pic = new Border { Child = FootingRebarPictures.Kind(t.Kind, 30), Margin = new(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(pic, Dock.Left);
            row.Children.Add(pic);
            var badge = new TextBlock { Text = chosen ? "ใช้ตอนสร้าง" : "",
                Foreground = new SolidColorBrush(Rebar.RebarForm.Accent), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, Margin = new(8, 0, 0, 0) };
            DockPanel.SetDock(badge, Dock.Right);
            row.Children.Add(badge);
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = $"{mark} · {FoType.KindName(t.Kind)}", FontSize = 13,
                FontWeight = chosen ? FontWeights.Medium : FontWeights.Normal });
            info.Children.Add(new TextBlock
            {
                Text = Summary(t), FontSize = 11.5,
                Foreground = K.Brush("Mute"), TextTrimming = TextTrimming.CharacterEllipsis
            });
            row.Children.Add(info);
            var card = new Border
            {
                Child = row, Padding = new(8, 6, 8, 6), Margin = new(0, 0, 0, 4),
                CornerRadius = new(4), Cursor = Cursors.Hand, Background = Brushes.White,
                BorderBrush = chosen ? new SolidColorBrush(Rebar.RebarForm.Accent) : K.Brush("Line"),
                BorderThickness = new(chosen ? 2 : 1)
            };
            // Clicking a card only changes the selection. A full `Fill` is needed to move the
            // badge and border and to refill the other pages for that type.
            card.MouseLeftButtonUp += (_, _) => { _sel = mark; Fill(); };
            list.Children.Add(card);
        }
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new(0, 4, 0, 0) };
        bar.Children.Add(Rebar.RebarForm.Small("+ เพิ่มชนิด", () =>
        {
            // `NewMark` gives the next unused mark. The new type is selected before `Set`, so
            // `Sel` resolves to it once the pages rebuild.
            var fresh = FoType.Default(_s.NewMark(), _kind);
            _sel = fresh.Mark;
            Set(_s with { Types = [.. _s.Types, fresh] }, true);
        }));
        bar.Children.Add(Rebar.RebarForm.Small("คัดลอก", () =>
        {
            // The copy keeps every value of the selected type and only takes a new mark, then
            // becomes the selection.
            var copy = Sel with { Mark = _s.NewMark() };
            _sel = copy.Mark;
            Set(_s with { Types = [.. _s.Types, copy] }, true);
        }));
        // The delete button only appears with two or more types, so `rest` always has at least one
        // entry for the new selection.
        if (_s.Types.Count > 1) bar.Children.Add(Rebar.RebarForm.Small("ลบ " + Sel.Mark, () =>
        {
            var gone = Sel.Mark;
            var rest = _s.Types.Where(t => t.Mark != gone).ToList();
            _sel = rest[0].Mark;
            Set(_s with { Types = rest }, true);
        }));
        list.Children.Add(bar);
        list.Children.Add(Rebar.RebarForm.Note("ชนิดที่เลือก (กรอบน้ำเงิน) ใช้กับทุกฐานที่เลือกตอนกดสร้าง · ฐานชุดอื่นใช้ชนิดอื่น: เลือกชนิด → เลือกฐาน → สร้าง"));
        page.Children.Add(Rebar.RebarForm.Group($"{n}.1", "ชนิด" + FoType.KindName(_kind) + "ในงานนี้", list));
        // This counter numbers the groups after the type list. The cover group becomes n.2 or n.3
        // depending on whether the pattern group is shown.
        var next = 2;

        // ── รูปแบบเหล็กล่าง (เฉพาะ ฐานวงกลม) — สองภาพเลือก ─────────────────────
        if (_kind == FoKind.Triangular)
        {
            var pat = new StackPanel();
            // The switch keys are the exact `FoPattern` member names, so `Enum.Parse` can turn the
            // chosen key straight back into the value.
            var patSwitch = new Obtalix.Ui.Theme.KitSwitch(
            [
                ("Parallel", Rebar.RebarForm.Tile(FootingRebarPictures.Pattern(FoPattern.Parallel, 96), "แบบขนาน")),
                ("Fan",      Rebar.RebarForm.Tile(FootingRebarPictures.Pattern(FoPattern.Fan, 96), "แบบพัด")),
            ], Sel.Pattern.ToString(), k => SetType(Sel with { Pattern = Enum.Parse<FoPattern>(k) }, true), true);
            patSwitch.Element.HorizontalAlignment = HorizontalAlignment.Left;
            pat.Children.Add(patSwitch.Element);
            pat.Children.Add(Rebar.RebarForm.Note("แบบขนาน = แถบเหล็กตามแนวเข็มทุกคู่ (1–2 · 2–3 · 3–1) · แบบพัด = เหล็กแผ่จากด้านยาวแต่ละด้านไปด้านตรงข้าม · ขนาดและจำนวนเส้นตั้งที่ 03"));
            // Touching this group highlights both the band and the fan bar roles in the preview.
            page.Children.Add(Lit(Rebar.RebarForm.Group($"{n}.{next}", Sel.Mark + " รูปแบบเหล็กล่าง", pat), "band", "fan"));
            next++;
        }

        // ── ระยะหุ้มคอนกรีต — ชนิดนี้ทั้งชุด (ตามตัวอย่าง: เลือกชนิด → กรอก → สร้าง) ──
        {
            // The sample cap's own covers are passed in so each box can show the value that
            // applies when "ตามโมเดล" is selected.
            var cur = Current.Cap;
            var cov = new StackPanel();
            cov.Children.Add(Rebar.RebarForm.Row("ผิวบน", Rebar.RebarForm.CoverBox(
                _coverTypes, cur.CoverTop, _s.Cover, v => Set(_s with { Cover = v }, true), "ตามโมเดล"), 130));
            cov.Children.Add(Rebar.RebarForm.Row("ผิวล่าง", Rebar.RebarForm.CoverBox(
                _coverTypes, cur.CoverBottom, _s.CoverBottom, v => Set(_s with { CoverBottom = v }, true), "ตามโมเดล"), 130));
            cov.Children.Add(Rebar.RebarForm.Row("ผิวด้านอื่น", Rebar.RebarForm.CoverBox(
                _coverTypes, cur.CoverSide, _s.CoverOther, v => Set(_s with { CoverOther = v }, true), "ตามโมเดล"), 130));
            cov.Children.Add(Rebar.RebarForm.Note("เหมือน Rebar Cover ของ Revit: Top Face · Bottom Face · Other Faces · ตามโมเดล = ค่าของฐานเอง · เลือก Cover Type = ใช้กับผิวนั้นและตั้งให้ฐานตอนสร้าง · เหล็กล่างวางบนหัวเข็มเมื่อเข็มฝังลึกกว่าระยะหุ้มล่าง"));
            page.Children.Add(Rebar.RebarForm.Group($"{n}.{next}", "ระยะหุ้มคอนกรีต", cov));
        }
    }

    /// <summary>แถวรายการเหล็ก → กลุ่มเหล็กที่เน้นในพรีวิวเมื่อแตะ/โฟกัสแถวนั้น</summary>
    static string[] RolesOf(string row) => row switch
    {
        "ล่าง ทางสั้น" or "กลาง ทางสั้น" or "ล่าง ทางยาว" or "กลาง ทางยาว" => ["bottom"],
        "บน ทางสั้น" or "บน ทางยาว" => ["top"],
        "แถบ" or "พัด" => ["band", "fan"],
        "กลางความลึก" => ["mid"],
        "หัวเข็ม" => ["head"],
        _ => [],
    };
    /// <summary>แตะหรือโฟกัส = เน้นเหล็กกลุ่มนั้นในพรีวิว</summary>
    T Lit<T>(T e, params string[] roles) where T : UIElement
    {
        // Without roles there is nothing to highlight, so the element is returned as it is.
        if (roles.Length == 0) return e;
        var set = roles.ToHashSet();
        // Tunnelling preview events are used so the highlight fires before any child control
        // handles the click or the focus.
        e.PreviewMouseDown += (_, _) => _preview.Light(set);
        e.PreviewGotKeyboardFocus += (_, _) => _preview.Light(set);
        return e;
    }

    /// <summary>ชั้นเหล็กสองทาง → แถวในตารางเหล็ก</summary>
    Grid Layers(params (string Name, SbLayer Layer, Action<SbLayer, bool> Set)[] rows) =>
        Bars(rows.Select(r => new RebarForm.BarRow(r.Name, SpecOf(r.Layer), (b, f) =>
            r.Set(r.Layer with { On = b.On, Bar = b.Bar, ByCount = b.ByCount, Spacing = b.Spacing,
                Count = b.Count, HookStart = b.HookStart, HookEnd = b.HookEnd }, f), "เส้น")));

    /// <summary>
    /// This projects a layer onto the generic bar-row spec that the bar table edits.
    /// </summary>
    static BarSpec SpecOf(SbLayer l) =>
        new(l.On, l.Bar, l.ByCount, l.Spacing, l.Count, l.HookStart, l.HookEnd);

    /// <summary>ตารางเหล็ก · แตะแถวไหน พรีวิวเน้นเหล็กแถวนั้น</summary>
    Grid Bars(IEnumerable<RebarForm.BarRow> rows) =>
        RebarForm.BarTable(_bars, null, rows, (name, e) => Lit(e, RolesOf(name)));

    /// <summary>ปลายเหล็ก — ใช้ทั้งกลุ่ม (ล่าง/บน)</summary>
    FrameworkElement Ends(FoEnd current, bool up, Action<FoEnd> set)
    {
        // `up` picks the picture direction and the caption for the full-depth leg option. Bottom
        // bars use legs going up, and top bars use legs going down.
        var desc = up ? "ขาขึ้นถึงผิวบน" : "ขาลงถึงเหล็กล่าง";
        // Switch keys are the `FoEnd` member names, which are parsed back in the callback.
        return new Obtalix.Ui.Theme.KitSwitch(
        [
            ("ToFace", Rebar.RebarForm.Tile(FootingRebarPictures.End(FoEnd.ToFace, up, 96), desc)),
            ("Leg",    Rebar.RebarForm.Tile(FootingRebarPictures.End(FoEnd.Leg, up, 96), "ขอ 90° (12d)")),
            ("Straight", Rebar.RebarForm.Tile(FootingRebarPictures.End(FoEnd.Straight, up, 96), "ตรง")),
        ], current.ToString(), k => set(Enum.Parse<FoEnd>(k)), true)
        { Element = { HorizontalAlignment = HorizontalAlignment.Left } }.Element;
    }

    /// <summary>เหล็กล่าง — ชนิดเดียว (Sel) = ทั้งกลุ่ม ทางสั้น / ทางยาว / ปลาย</summary>
    void BottomPage(StackPanel page, int n)
    {
        // The callbacks below read `Sel` again instead of the captured `t`. This way each edit
        // starts from the settings as they are when the edit happens.
        FoType t = Sel;
        // The layout follows the shape of the sample cap, not the window's kind. A triangular
        // sample adds the band group and relabels the two-way layers as middle mesh.
        var tri = Current.Cap.Triangular;
        var next = 1;
        if (tri)
        {
            var band = new StackPanel();
            var fan = t.Pattern == FoPattern.Fan;
            band.Children.Add(Bars([new(fan ? "พัด" : "แถบ",
                new(t.Band.On, t.Band.Bar, !t.Band.BySpacing, t.Band.Spacing, t.Band.Count,
                    t.Band.HookStart, t.Band.HookEnd),
                (c, rebuild) => SetType(Sel with { Band = Sel.Band with
                    { On = c.On, Bar = c.Bar, BySpacing = !c.ByCount, Spacing = c.Spacing,
                        Count = c.Count, HookStart = c.HookStart, HookEnd = c.HookEnd } }, rebuild),
                fan ? "เส้น/ด้าน" : "เส้น/แถบ")]));
            band.Children.Add(Rebar.RebarForm.Note(fan
                ? "แบบพัด: จากด้านยาวแต่ละด้าน (8–92 %) แผ่ไปด้านตรงข้าม 3 ชุดซ้อนกันบนหัวเข็ม · เหล็กแต่ละเส้นต่างทิศ สร้างทีละเส้น · Hook Start = ปลายด้านยาว"
                : "แถบตามแนวเข็มทุกคู่ (1–2 · 2–3 · 3–1) กว้างเท่าเข็ม วางซ้อนกันบนหัวเข็ม · ยาวจนถึงระยะหุ้มขอบฐาน"));
            page.Children.Add(Lit(Rebar.RebarForm.Group($"{n}.{next}", t.Mark + " " + (fan ? "เหล็กล่างแบบพัด" : "แถบเหล็กล่างระหว่างเข็ม"), band), "band", "fan"));
            next++;
        }
        var stack = new StackPanel();
        stack.Children.Add(Layers(
            (tri ? "กลาง ทางสั้น" : "ล่าง ทางสั้น", t.BottomX, (l, rebuild) => SetType(Sel with { BottomX = l }, rebuild)),
            (tri ? "กลาง ทางยาว" : "ล่าง ทางยาว", t.BottomY, (l, rebuild) => SetType(Sel with { BottomY = l }, rebuild))));
        // Changing the bar end always rebuilds, because the summary text in other pages includes
        // the end style.
        stack.Children.Add(Rebar.RebarForm.Row("ปลายเหล็ก", Ends(t.BottomEnd, true, e => SetType(Sel with { BottomEnd = e }, true)), 104));
        stack.Children.Add(Rebar.RebarForm.Note(tri
            ? "ตะแกรงสองทางช่วงกลาง วางบนแถบเหล็ก ตัดตามขอบสามเหลี่ยม (เหล็กแต่ละเส้นยาวไม่เท่ากัน สร้างทีละเส้น) · ปลายเหล็กใช้กับแถบด้วย"
            : "ทางสั้น = ตามด้านสั้นของฐาน (ล่างสุด) · ทางยาว วางบนทางสั้น · อยู่ในเหล็กรัดรอบ · ระยะห่างไม่เกินที่ตั้ง ปลายทั้งสองข้างชิดระยะหุ้ม"));
        page.Children.Add(Lit(Rebar.RebarForm.Group($"{n}.{next}", t.Mark + " " + (tri ? "ตะแกรงช่วงกลาง" : "เหล็กล่าง"), stack), "bottom"));
    }

    /// <summary>เหล็กบน — ชนิดเดียว = ทั้งกลุ่ม · ใต้ระยะหุ้มบน · ทางยาวบนสุด ทางสั้นใต้ทางยาว</summary>
    void TopPage(StackPanel page, int n)
    {
        FoType t = Sel;
        var stack = new StackPanel();
        stack.Children.Add(Layers(
            ("บน ทางสั้น", t.TopX, (l, rebuild) => SetType(Sel with { TopX = l }, rebuild)),
            ("บน ทางยาว", t.TopY, (l, rebuild) => SetType(Sel with { TopY = l }, rebuild))));
        // Top bars use downward legs (`up` is false) and a separate end setting from the bottom
        // bars.
        stack.Children.Add(Rebar.RebarForm.Row("ปลายเหล็ก", Ends(t.TopEnd, false, e => SetType(Sel with { TopEnd = e }, true)), 104));
        stack.Children.Add(Rebar.RebarForm.Note("ใต้ระยะหุ้มบน · ทางยาวบนสุด ทางสั้นใต้ทางยาว · เปิดเหล็กบนแล้ว ขาเหล็กล่างหยุดใต้เหล็กบน"));
        page.Children.Add(Lit(Rebar.RebarForm.Group($"{n}.1", t.Mark + " เหล็กบน", stack), "top"));
    }

    /// <summary>เหล็กยืน — ชนิดเดียว (Sel) = ทั้งกลุ่ม · ทางสั้น/ทางยาว</summary>
    void VertPage(StackPanel page, int n)
    {
        FoType t = Sel;
        var tri = Current.Cap.Triangular;
        FoVertical v = t.Verticals;
        // A triangular sample shows a single row for all sides. That row writes only the `Short`
        // part of the verticals.
        RebarForm.BarRow[] rows = tri ?
        [
            new("ทุกด้าน", v.Short, (b, rebuild) => SetType(Sel with { Vertical = Sel.Verticals with { Short = b } }, rebuild), "เส้น"),
        ] : [
            new("ทางสั้น", v.Short, (b, rebuild) => SetType(Sel with { Vertical = Sel.Verticals with { Short = b } }, rebuild), "เส้น"),
            new("ทางยาว", v.Long, (b, rebuild) => SetType(Sel with { Vertical = Sel.Verticals with { Long = b } }, rebuild), "เส้น"),
        ];
        var stack = new StackPanel();
        // All rows in this table highlight the same "vert" role, whatever their label.
        stack.Children.Add(Rebar.RebarForm.BarTable(_bars, null, rows, (_, e) => Lit(e, "vert")));
        stack.Children.Add(Rebar.RebarForm.Note(tri
            ? "ทุกด้านใช้แถวเดียว · เหล็กมุม Hook เอียงตามแนวทแยงเข้าฐาน · อยู่ในเหล็กรัดรอบ · ล่างที่ระยะหุ้มล่าง บนที่ระยะหุ้มบน · Hook Start = ปลายล่าง"
            : "เหล็กมุมนับในทางสั้น (ปิดทางสั้น = มุมไปอยู่ทางยาว) Hook เอียง 45° เข้าฐาน · @ = ห่างไม่เกิน · จำนวน = เส้นต่อด้านรวมมุม · อยู่ในเหล็กรัดรอบ (เหล็กล่าง/บนอยู่ด้านใน) · ล่างที่ระยะหุ้มล่าง บนที่ระยะหุ้มบน · Hook Start = ปลายล่าง"));
        page.Children.Add(Lit(Rebar.RebarForm.Group($"{n}.1", t.Mark + " เหล็กยืน", stack), "vert"));
    }

    /// <summary>รัดรอบ — ชนิดเดียว = รูปเดียว ทุกชั้นเท่ากัน · @ (ระยะแนวตั้ง) หรือ จำนวนชั้น</summary>
    void RingPage(StackPanel page, int n)
    {
        var t = Sel;
        var stack = new StackPanel();
        // This is the fixed hook angle shown for the ring row: 135 for rectangular caps and 0 for
        // triangular ones. The write-back below does not store hooks, so the angle always comes
        // from the cap shape.
        var rcol = Current.Cap.Triangular ? 0.0 : 135.0;
        stack.Children.Add(Rebar.RebarForm.BarTable(_bars, null, [new("รัดรอบ",
            new(t.Ring.On, t.Ring.Bar, !t.Ring.BySpacing, t.Ring.Spacing, t.Ring.Count, rcol, rcol),
            (b, rebuild) => SetType(Sel with { Ring = Sel.Ring with
                { On = b.On, Bar = b.Bar, BySpacing = !b.ByCount, Spacing = b.Spacing, Count = b.Count } }, rebuild), "ชั้น",
            null, true)], (_, e) => Lit(e, "ring")));
        stack.Children.Add(Rebar.RebarForm.Row("รูปแบบ", RebarForm.Value(Current.Cap.Triangular
            ? "ปลอกปิดตามขอบฐาน (Stirrup/Tie)" : "M_T1 · ขอ 135° (Stirrup/Tie Seismic - 135 deg.) — ปลอกมาตรฐานของ Revit"), 104));
        stack.Children.Add(Rebar.RebarForm.Note("ห่างผิวข้างตามระยะหุ้ม · ชั้นแรกบนเหล็กล่าง ชั้นสุดท้ายใต้เหล็กบน (ไม่มีเหล็กบน: ใต้ระยะหุ้มบน) แบ่งเท่ากัน · @ = ระยะแนวตั้งไม่เกิน · จำนวน = ชั้น · ฐานสี่เหลี่ยม = ปลอก M_T1 ขอ 135° · สามเหลี่ยม = ปลอกปิดตามขอบ 3 ด้าน"));
        page.Children.Add(Lit(Rebar.RebarForm.Group($"{n}.1", t.Mark + " เหล็กรัดรอบ", stack), "ring"));
    }

    /// <summary>ตะแกรงเสริม — ชนิดเดียว (Sel) = ตะแกรงกลาง + หัวเข็ม ทั้งกลุ่ม</summary>
    void MeshPage(StackPanel page, int n)
    {
        var t = Sel;
        var mid = new StackPanel();
        mid.Children.Add(Bars([new("กลางความลึก",
            new(t.Mid.On, t.Mid.Bar, t.Mid.ByCount, t.Mid.Spacing, t.Mid.Count, t.Mid.HookStart, t.Mid.HookEnd),
            (b, rebuild) => SetType(Sel with { Mid = Sel.Mid with
                { On = b.On, Bar = b.Bar, ByCount = b.ByCount, Spacing = b.Spacing, Count = b.Count,
                    HookStart = b.HookStart, HookEnd = b.HookEnd } }, rebuild), "เส้น/ทาง")]));
        var layers = Rebar.RebarForm.Num(t.Mid.Layers, "ชั้น",
            v => SetType(Sel with { Mid = Sel.Mid with { Layers = Math.Max(1, (int)Math.Round(v)) } }), 84, false);
        // The layer box is disabled and dimmed while the middle mesh is off. The state is read
        // when the page is built and only updates on the next rebuild.
        layers.IsEnabled = t.Mid.On; layers.Opacity = t.Mid.On ? 1 : .45;
        mid.Children.Add(Rebar.RebarForm.Row("จำนวนชั้น", layers, 104));
        mid.Children.Add(Rebar.RebarForm.Note("ตะแกรงสองทางระหว่างเหล็กล่างกับเหล็กบน แบ่งความสูงเท่ากัน (ฐานหนา) · ปลายตรง อยู่ในเหล็กรัดรอบ"));
        page.Children.Add(Lit(Rebar.RebarForm.Group($"{n}.1", t.Mark + " ตะแกรงกลางความลึก", mid), "mid"));
        var head = new StackPanel();
        head.Children.Add(Bars([new("หัวเข็ม",
            new(t.Head.On, t.Head.Bar, t.Head.ByCount, t.Head.Spacing, t.Head.Count, t.Head.HookStart, t.Head.HookEnd),
            (b, rebuild) => SetType(Sel with { Head = Sel.Head with
                { On = b.On, Bar = b.Bar, ByCount = b.ByCount, Spacing = b.Spacing, Count = b.Count,
                    HookStart = b.HookStart, HookEnd = b.HookEnd } }, rebuild), "เส้น/ทาง")]));
        var wide = Rebar.RebarForm.Num(t.Head.Size, "× D",
            v => SetType(Sel with { Head = Sel.Head with { Size = v } }), 84, false);
        wide.IsEnabled = t.Head.On; wide.Opacity = t.Head.On ? 1 : .45;
        head.Children.Add(Rebar.RebarForm.Row("กว้าง", wide, 104));
        head.Children.Add(Rebar.RebarForm.Note($"ตะแกรงสั้นสองทางบนหัวเข็ม กว้าง × ขนาดเข็ม (D) · ใต้เหล็กล่าง (เหล็กล่างวางบนตะแกรงนี้) · ฐานตัวอย่างมีเข็ม {Current.Cap.Piles.Count} ต้น"));
        page.Children.Add(Lit(Rebar.RebarForm.Group($"{n}.2", t.Mark + " ตะแกรงบนหัวเข็ม", head), "head"));
    }

    /// <summary>ตรวจผล</summary>
    void CheckPage(StackPanel page, int n)
    {
        // The checks run on the real picks, or on the demo cap when nothing is picked, which
        // matches what the preview shows.
        var picked = _picked.Count > 0 ? _picked : [_demo];
        var problems = new List<string>();
        var totals = new Dictionary<FtBar, (int Bars, double Length)>();
        foreach (var it in picked)
        {
            // Each footing is planned with the selected type only, because that is the type Create
            // applies to all picked footings.
            var plan = FootingRebarPlanner.Plan(it.Cap, Sel);
            problems.AddRange(plan.Notes);
            // For example, a 600 mm thick cap flags a bottom short-direction spacing above 1800
            // mm.
            if (Sel.BottomX.On && Sel.BottomX.Spacing > 3 * it.Cap.Thickness)
                problems.Add($"เหล็กล่างห่าง {Sel.BottomX.Spacing:0} เกิน 3 เท่าความหนาฐาน");
            // For triangular windows, a cap is flagged only when a pile count of exactly three and
            // a triangular shape disagree. This covers a three-pile cap that is not triangular, or
            // a triangular cap with another count.
            if ((it.Cap.Piles.Count == 3) != it.Cap.Triangular && _kind == FoKind.Triangular)
                problems.Add($"{it.Title}: ไม่ใช่ฐานสามเหลี่ยมเข็ม 3 ต้น");
            foreach (var s in plan.Sets)
            {
                // `GetValueOrDefault` starts a bar size at zero bars and zero length. Each set
                // adds its bar count and its count times its per-bar length.
                var (bars, length) = totals.GetValueOrDefault(s.Bar);
                totals[s.Bar] = (bars + s.Bars.Count, length + s.Bars.Count * s.Length);
            }
        }
        var o = new StackPanel();
        if (problems.Count == 0) o.Children.Add(Rebar.RebarForm.Value("✓ ผ่านทุกข้อ"));
        // Repeated messages from several footings are shown once, and at most 20 are listed.
        foreach (var p in problems.Distinct().Take(20))
            o.Children.Add(new TextBlock { Text = "⚠ " + p, FontSize = 12.5, Foreground = K.Brush("DangerText"),
                TextWrapping = TextWrapping.Wrap, Margin = new(0, 2, 0, 2) });
        o.Children.Add(Rebar.RebarForm.Note("ตรวจ: ฐานบาง · ระยะเหล็กล่าง · ชนิดฐานตรงกับคำสั่ง — เป็นคำเตือน สร้างได้เสมอ"));
        page.Children.Add(Rebar.RebarForm.Group($"{n}.1", "ตรวจสอบ", o));

        // สรุปชนิดฐาน — ทุกชนิดในงานนี้
        var types = new StackPanel();
        foreach (var t in _s.Types)
            types.Children.Add(Rebar.RebarForm.Row(t.Mark, RebarForm.Value(
                FoType.KindName(t.Kind) + " · " + Summary(t)), 60));
        page.Children.Add(Rebar.RebarForm.Group($"{n}.2", "สรุปชนิดฐาน", types));

        var table = Rebar.RebarForm.Table(["เหล็ก", "จำนวน", "ยาวรวม (ม.)", "น้ำหนัก (กก.)"], [100, 90, 120, 120]);
        var rowN = 1;
        // Rows are sorted by bar diameter, and lengths are totalled in millimetres.
        foreach (var (bar, (bars, length)) in totals.OrderBy(b => b.Key.D))
        {
            Rebar.RebarForm.Cell(table, rowN, 0, RebarForm.Value(bar.ToString()));
            Rebar.RebarForm.Cell(table, rowN, 1, RebarForm.Value(bars.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            Rebar.RebarForm.Cell(table, rowN, 2, RebarForm.Value((length / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
            // The weight is the length in metres times 0.00617·d² kg/m. For example, 10000 mm of a
            // bar with D 12 gives 10 × 0.00617 × 144 = 8.88, shown as "8.9".
            Rebar.RebarForm.Cell(table, rowN, 3, RebarForm.Value((length / 1000 * 0.00617 * bar.D * bar.D).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
            rowN++;
        }
        var totalPanel = new StackPanel();
        totalPanel.Children.Add(table);
        totalPanel.Children.Add(Rebar.RebarForm.Note("คิดจากความยาวเหล็กรวมขา · น้ำหนัก 0.00617·d² กก./ม."));
        page.Children.Add(Rebar.RebarForm.Group($"{n}.3", $"รายการเหล็ก ({picked.Count} ฐาน)", totalPanel));
    }

    /// <summary>คำอธิบายชนิดฐาน (สำหรับ รายการชนิด/มาตรฐาน/สรุปผล)</summary>
    static string Summary(FoType t)
    {
        // This maps a bar end to a short label. Any value other than the two named ones is
        // labelled as straight.
        static string End(FoEnd e) => e switch { FoEnd.ToFace => "ขาถึงผิว", FoEnd.Leg => "ขอ 90°", _ => "ตรง" };
        // The band or fan wording is used only for triangular types with the band on. Every other
        // case describes the two bottom layers.
        var text = t.Kind != FoKind.Triangular || !t.Band.On
            ? $"ล่าง {t.BottomX}/{t.BottomY}"
            : $"{(t.Pattern == FoPattern.Fan ? "พัด" : "แถบ")} {t.Band.Count}-{t.Band.Bar} · กลาง {t.BottomX}/{t.BottomY}";
        text += " " + End(t.BottomEnd);
        // The top bars are added when either direction is on, and both directions are printed.
        if (t.TopX.On || t.TopY.On) text += $" · บน {t.TopX}/{t.TopY} {End(t.TopEnd)}";
        if (t.Ring.On) text += $" · รัดรอบ {t.Ring.Count}-{t.Ring.Bar}";
        if (t.Mid.On) text += $" · ตะแกรงกลาง {t.Mid.Layers} ชั้น";
        if (t.Head.On) text += " · ตะแกรงหัวเข็ม";
        return text;
    }
}
