/*
 * Hosts the wall-rebar settings window. The window sits on a shared RebarWorkbench that owns
 * navigation, buttons and the preview slot, while this class supplies one page per module key and
 * keeps the current WallRebarSettings record. Every edit replaces that record through Set or
 * SetType and then either rebuilds the pages (Fill) or only re-plans the preview (Refresh). The
 * _filling flag is raised around each programmatic rebuild so that controls firing change events
 * while they are filled do not write back into the settings. Host code feeds in picked walls with
 * SetWalls, or saved settings with Load, and listens to the forwarded events.
 */
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>หน้าต่าง "เหล็กเสริมผนัง (Wall)" — มาตรฐาน / ชนิดผนัง / เหล็กตั้ง / นอน / รอบช่องเปิด / ขอบผนัง / ตรวจ</summary>
public sealed class WallRebarWindow
{
    /// <summary>
    /// One picked wall offered in the sample dropdown; Id is compared in SetWalls to keep the same
    /// sample selected when the list is replaced.
    /// </summary>
    public sealed record Picked(string Id, WlWall Wall, string Title)
    {
        /// <summary>
        /// The dropdown shows items through ToString, so each entry appears as its Title.
        /// </summary>
        public override string ToString() => Title;
    }

    public event System.Action? PickMore;
    public event System.Action? Apply;
    public event System.Action? Closed;
    /// <summary>
    /// Raised after every accepted settings change and after Load, so the host can persist or
    /// re-read Settings.
    /// </summary>
    public event System.Action? SettingsChanged;
    public WallRebarSettings Settings => _s;
    /// <summary>
    /// Reports the Mark of the selected type, which falls back to the first type when the stored
    /// mark no longer exists.
    /// </summary>
    public string? Selected => Sel.Mark;
    public bool Override => _bench.Override;

    private readonly RebarWorkbench _bench;
    /// <summary>
    /// Chooses which picked wall drives the preview and the layer count; when nothing is selected,
    /// Sample falls back to Demo.
    /// </summary>
    private readonly ComboBox _sample;
    private readonly IReadOnlyList<FtBar> _bars;
    private readonly IReadOnlyList<(string Text, double Mm)> _coverTypes;
    private readonly string _folder;
    /// <summary>
    /// True while pages or the dropdown are being filled in code; Set and the dropdown handler
    /// ignore events raised during that time.
    /// </summary>
    private bool _filling;
    private readonly WallRebarPreview _preview = new();

    /// <summary>
    /// Keys must match the cases in Page and the module names tested in Refresh; an unmatched key
    /// gets an empty page and no preview highlight.
    /// </summary>
    private static readonly (string Key, string Text, string Sub)[] Modules =
    {
        ("preset", "Standard (แบบมาตรฐาน)", "ชนิดผนังที่บันทึกไว้ ใช้ซ้ำทุกโปรเจกต์"),
        ("types", "Type of Wall (รูปแบบผนัง)", "ชนิดผนัง W1 W2 … · ชั้นเหล็ก · Cover"),
        ("vertical", "Vertical Bars (เหล็กแนวตั้ง)", "ด้านนอก · ด้านใน · Hook Start · Hook End"),
        ("horizontal", "Horizontal Bars (เหล็กแนวนอน)", "ด้านนอก · ด้านใน · Hook Start · Hook End"),
        ("opening", "Opening Bars (รอบช่องเปิด)", "เหล็กขอบช่องเปิด · กันร้าว 45° · U"),
        ("edge", "Edge Bars (ขอบผนัง)", "U ปลายผนัง · ขอบบน"),
        ("check", "Summary (สรุปผล)", "ตรวจระยะ · รายการเหล็ก"),
    };

    /// <summary>ตัวอย่างในพรีวิว = ผนังที่เลือก · ยังไม่ได้เลือก = ผนังตัวอย่าง</summary>
    public WallRebarWindow(IReadOnlyList<FtBar> bars,
        IReadOnlyList<(string Text, double Mm)> coverTypes, string folder, nint owner)
    {
        // The bar list and cover types are kept for the bar tables and cover boxes built on every
        // page rebuild.
        _bars = bars;
        _coverTypes = coverTypes;
        _folder = folder;
        _sample = Kit.Dropdown(System.Array.Empty<string>(), selected: null, width: 380);
        _sample.ToolTip = "ผนังที่ใช้แสดงตัวอย่าง";
        // Changing the sample wall rebuilds every page, because the layer count and the cover
        // defaults shown depend on that wall's thickness and covers.
        _sample.SelectionChanged += (_, _) =>
        {
            if (!_filling) Fill();
        };
        // Page is passed as the page-builder callback and "types" as the first module shown; each
        // module also gets a picture callback keyed by its key.
        _bench = new RebarWorkbench("OBTALIX Wall", "เหล็กเสริมผนัง (Wall) — ชนิดผนัง W1 W2 … · ตั้งค่ากลาง · รูปด้านและรูปตัดขวา · ผลเป็น Area Reinforcement + Rebar ของ Revit",
            "Wall", "เหล็กเสริมผนัง",
            Modules.Select(m => new RebarModule(m.Key, m.Text, m.Sub, s => WallRebarPictures.Category(m.Key, s))).ToList(),
            "types", Page, _sample, _preview.Element,
            "เลือกผนัง", "คลิกผนัง (Wall) หรือลากกรอบ — หลายผนังได้ · ระบบอ่านช่องประตู/หน้าต่างเอง · Finish = กลับมาที่หน้าต่าง", true, owner,
            "Override สี — เหล็กที่สร้างระบายสีตามชุดเหมือนพรีวิว (เฉพาะวิวนี้)",
            "ตัวอย่าง", "มาตรฐาน", "บันทึกเป็นมาตรฐาน", "สร้าง");
        // Saving a standard from the workbench jumps to the preset page, where the save form
        // lives.
        _bench.SaveStandard += () => Go("preset");
        _bench.PickMore += () => PickMore?.Invoke();
        _bench.Apply += () => Apply?.Invoke();
        _bench.Closed += () => Closed?.Invoke();
        // Switching modules only refreshes the preview, because the highlighted categories depend
        // on the current module.
        _bench.ModuleChanged += Refresh;
        _bench.Create.ToolTip = "สร้างเหล็กตามชนิดที่เลือก (02) ในทุกผนังที่เลือก (ของเดิมจากคำสั่งนี้ = แทนที่) — Ctrl+Z ย้อนได้ทั้งชุด";
        // The standards library is read from the folder once here and re-read after each save or
        // delete on the preset page.
        _library = WallStandards.Load(folder);
        _bench.SetLoaded("ชนิดผนังในงานนี้ — ดูที่ 02");
        _bench.BuildNav();
        // The first Fill builds the pages with the default settings and the Demo wall before any
        // walls are picked.
        Fill();
    }

    /// <summary>
    /// Applies settings read from an existing wall, for example when the user edits rebar that was
    /// made earlier.
    /// </summary>
    public void Load(WallRebarSettings settings, string? selected)
    {
        // Settings with no types are ignored and the current ones are kept, so Types[0] stays
        // available as the fallback for Sel.
        if (settings.Types.Count == 0) return;
        _s = settings;
        // A null or unknown mark selects the first type; for example Load(settings, "W9") with
        // only W1 and W2 selects W1.
        _sel = settings.Of(selected ?? "")?.Mark ?? settings.Types[0].Mark;
        _bench.SetLoaded("ค่าที่ใช้สร้างผนังนี้ (" + _sel + ") — แก้แล้วกด สร้าง = แทนเหล็กเดิม");
        Fill();
        SettingsChanged?.Invoke();
    }

    public void Show() => _bench.Glass.Show();
    public void Close() => _bench.Glass.Close();
    public void Hide() => _bench.Glass.Window.Hide();
    public void Activate()
    {
        // Showing first brings back a window that Hide made invisible, because Activate alone does
        // not make it visible.
        if (!_bench.Glass.Window.IsVisible) _bench.Glass.Window.Show();
        _bench.Glass.Window.Activate();
    }
    public void SetStatus(string text, bool problem = false) => _bench.SetStatus(text, problem);

    /// <summary>ผนังที่เลือกตอนนี้ (รองรับทั้งชุด) — ตัวอย่าง/ปุ่มสร้าง/รายการเหล็ก อิงผนังนี้ (01)</summary>
    public void SetWalls(IReadOnlyList<Picked> picked)
    {
        // Stored for the Create caption and the summary page, which covers all picked walls and
        // not only the sample.
        _picked = picked;
        // The flag stops the SelectionChanged handler from calling Fill while ItemsSource and
        // SelectedItem are replaced; a single Fill runs at the end.
        _filling = true;
        string? was = (_sample.SelectedItem as Picked)?.Id;
        _sample.ItemsSource = picked;
        // Keeps the previously shown wall if its Id is still in the new list, otherwise takes the
        // first; an empty list leaves no selection, and Sample then falls back to Demo.
        _sample.SelectedItem = picked.FirstOrDefault(p => p.Id == was) ?? picked.FirstOrDefault();
        _filling = false;
        // Create stays disabled until at least one wall is picked.
        _bench.Create.IsEnabled = picked.Count > 0;
        Fill();
    }

    /// <summary>ใส่ค่าทั้งชุด — ทุกการแก้ในหน้าผ่านตัวนี้</summary>
    private void Set(WallRebarSettings next, bool rebuild = false)
    {
        // Edits raised while pages are being filled are dropped; otherwise filling a control would
        // overwrite the record with the value it is just displaying.
        if (_filling) return;
        _s = next;
        // rebuild is used when the edit changes which controls exist, such as the layer count or
        // switching to wire mesh; plain number edits only re-plan the preview.
        if (rebuild) Fill(); else Refresh();
        SettingsChanged?.Invoke();
    }

    /// <summary>แก้ค่าของชนิดที่เลือก — แทนชนิดที่ Mark ตรงกันใน Types</summary>
    private void SetType(WlType t, bool rebuild = false)
        => Set(_s with { Types = _s.Types.Select(x => x.Mark == t.Mark ? t : x).ToList() }, rebuild);

    private void Go(string key)
    {
        // Navigation rebuilds the target page, so the flag is raised around it for the same reason
        // as in Fill.
        _filling = true;
        _bench.Go(key);
        _filling = false;
        Refresh();
    }
    private void Fill()
    {
        _filling = true;
        _bench.Fill();
        _filling = false;
        // Refresh runs after the flag is cleared, because the preview must reflect the settings
        // that are current after the rebuild.
        Refresh();
    }

    private void Refresh()
    {
        var sample = Sample;
        // For example, with three walls picked and W2 selected the caption reads "สร้าง W2 (3)";
        // with none it is the bare label.
        _bench.Create.Content = _picked.Count > 0 ? $"สร้าง {Sel.Mark} ({_picked.Count})" : "สร้าง";
        var sel = Sel;
        // The preview plan uses the sample wall only, while CheckPage plans every picked wall.
        var plan = WallRebarPlanner.Plan(sample.Wall, sel.Mark, _s);
        // Chooses which plan categories the preview highlights for the current module; null is
        // used on the other pages.
        _preview.Lit = _bench.Module switch
        {
            "vertical" => new HashSet<string> { "vertical" },
            "horizontal" => new HashSet<string> { "horizontal" },
            "opening" => new HashSet<string> { "edge", "diagonal", "opening-u" },
            "edge" => new HashSet<string> { "wall-u" },
            _ => null,
        };
        // The caption names the resolved layer count, so "by thickness" (0) appears as the 1 or 2
        // layers that the sample wall's thickness produces.
        int layers = sel.LayersFor(sample.Wall.Thickness);
        _preview.Show(sample.Wall, plan,
            $"{sample.Title} · {sel.Mark} · {(layers == 2 ? "2 ชั้น (นอก + ใน)" : "1 ชั้น (กลางผนัง)")}");
    }

    private string _sel = "W1";
    /// <summary>
    /// These fields are initialised before the constructor body runs, so Fill in the constructor
    /// can already read _s, _picked and _library.
    /// </summary>
    private WallRebarSettings _s = WallRebarSettings.Default;
    private IReadOnlyList<Picked> _picked = System.Array.Empty<Picked>();
    private IReadOnlyList<WallStandards.Standard> _library = System.Array.Empty<WallStandards.Standard>();
    /// <summary>
    /// Falls back to Demo when nothing is selected, so preview and pages always have a wall to draw
    /// from.
    /// </summary>
    private Picked Sample => _sample.SelectedItem as Picked ?? Demo;

    /// <summary>ชนิดที่เลือก — ตัวอย่าง/รายการเหล็ก/ปุ่มสร้าง ทุกหน้าอ่านตัวเดียวกัน · หายไป (ถูกลบ) → ตัวแรก</summary>
    private WlType Sel => _s.Of(_sel) ?? _s.Types[0];

    /// <summary>
    /// Hook angles in degrees offered in every bar table on these pages.
    /// </summary>
    private static readonly double[] Hooks = { 0, 90, 135, 180 };

    /// <summary>
    /// Called by the workbench to build a module page; n is the group number prefix, so groups
    /// appear as n.1, n.2 and so on.
    /// </summary>
    private void Page(string key, StackPanel page, int n)
    {
        switch (key)
        {
            case "preset": PresetPage(page, n); break;
            case "types": TypesPage(page, n); break;
            case "vertical": MeshPage(page, n, true); break;
            case "horizontal": MeshPage(page, n, false); break;
            case "opening": OpeningPage(page, n); break;
            case "edge": EdgePage(page, n); break;
            case "check": CheckPage(page, n); break;
        }
    }

    /// <summary>(n.1) บันทึกมาตรฐานผนัง · (n.2) คลัง — ใช้ซ้ำทุกโปรเจกต์</summary>
    private void PresetPage(StackPanel page, int n)
    {
        // The suggested standard name starts from the selected mark and its one-line summary, and
        // the user can edit it.
        var name = Kit.Field(Sel.Mark + " ผนัง " + Summary(Sel), 300);
        var save = new DockPanel();
        var add = RebarForm.Small("บันทึกเป็นมาตรฐาน", () =>
        {
            // An empty or whitespace-only name does nothing, so no nameless standard is saved.
            if (name.Text.Trim().Length == 0) return;
            // NewId is computed from the loaded library, and the library is then reloaded from the
            // folder so the list below includes the new entry after Fill.
            WallStandards.Save(_folder, new WallStandards.Standard(WallStandards.NewId(_library), name.Text.Trim(), Sel));
            _library = WallStandards.Load(_folder);
            SetStatus("บันทึก " + Sel.Mark + " เป็นมาตรฐานแล้ว");
            Fill();
        }, true);
        DockPanel.SetDock(add, Dock.Right);
        save.Children.Add(add);
        name.HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch;
        // Setting Width to NaN removes the fixed 300 width, so the field stretches to fill the
        // dock space left of the button.
        name.Width = double.NaN;
        save.Children.Add(name);
        var form = new StackPanel();
        form.Children.Add(RebarForm.Row("ชนิด " + Sel.Mark, save, 80));
        form.Children.Add(RebarForm.Note("บันทึกชนิดที่เลือก (02) · เก็บที่ " + _folder));
        page.Children.Add(RebarForm.Group(n + ".1", "บันทึกชนิดผนังที่ตั้งตอนนี้", form));

        var list = new StackPanel();
        if (_library.Count == 0) list.Children.Add(RebarForm.Note("ยังไม่มีมาตรฐานผนัง — ตั้งค่าแล้วบันทึกด้านบน"));
        foreach (var std in _library)
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
            // Each list row gets its own standard through the loop variable std, which every
            // lambda in the loop captures.
            actions.Children.Add(RebarForm.Small("ใช้กับ " + Sel.Mark, () =>
            {
                // The standard's Mark is replaced with the selected one, so SetType overwrites the
                // selected type instead of adding another.
                SetType(std.Type with { Mark = Sel.Mark }, rebuild: true);
                SetStatus($"ใช้ {std.Id} กับ {Sel.Mark} แล้ว");
            }, true));
            var del = Kit.Delete("ลบ " + std.Name, 18);
            del.Margin = new Thickness(6, 0, 0, 0);
            // Deleting writes to the folder, reloads the library and rebuilds the page so the row
            // disappears.
            del.Click += (_, _) => { WallStandards.Delete(_folder, std.Id); _library = WallStandards.Load(_folder); Fill(); };
            actions.Children.Add(del);
            DockPanel.SetDock(actions, Dock.Right);
            row.Children.Add(actions);
            var info = new StackPanel { VerticalAlignment = System.Windows.VerticalAlignment.Center};
            info.Children.Add(new TextBlock { Text = std.Id + " · " + std.Name, FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis });
            info.Children.Add(new TextBlock { Text = Summary(std.Type), FontSize = 11.5, Foreground = Kit.Brush("Mute"), TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(info);
            list.Children.Add(new Border
            {
                Child = row,
                Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4), CornerRadius = new CornerRadius(4),
                BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(1), Background = System.Windows.Media.Brushes.White,
            });
        }
        page.Children.Add(RebarForm.Group($"{n}.2", $"มาตรฐานผนังในคลัง ({_library.Count})", list));
    }

    /// <summary>(n.1) ชนิดผนังในงาน — กดการ์ดเพื่อเลือก · เพิ่ม/คัดลอก/ลบมุมขวา · (n.2) ตั้งค่าของชนิดที่เลือก</summary>
    private void TypesPage(StackPanel page, int n)
    {
        var list = new StackPanel();
        foreach (var t in _s.Types)
        {
            // Copied into a local so each card's click handler keeps its own mark.
            string mark = t.Mark;
            var row = new DockPanel();
            var tick = new TextBlock
            {
                Text = mark == _sel ? "ใช้ตอนสร้าง" : "", Foreground = new System.Windows.Media.SolidColorBrush(RebarForm.Accent),
                FontSize = 12, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
            };
            DockPanel.SetDock(tick, Dock.Right);
            row.Children.Add(tick);
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = t.Mark + " · ผนัง", FontSize = 13, FontWeight = mark == _sel ? System.Windows.FontWeights.Medium : System.Windows.FontWeights.Normal });
            info.Children.Add(new TextBlock { Text = Summary(t), FontSize = 11.5, Foreground = Kit.Brush("Mute"), TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(info);
            var card = new Border
            {
                Child = row,
                Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4), CornerRadius = new CornerRadius(4),
                Cursor = System.Windows.Input.Cursors.Hand, Background = System.Windows.Media.Brushes.White,
                BorderBrush = mark == _sel ? new System.Windows.Media.SolidColorBrush(RebarForm.Accent) : Kit.Brush("Line"),
                BorderThickness = new Thickness(mark == _sel ? 2 : 1),
            };
            // Clicking a card only moves the selection and rebuilds; the settings record is not
            // changed, so SettingsChanged is not raised.
            card.MouseLeftButtonUp += (_, _) => { _sel = mark; Fill(); };
            list.Children.Add(card);
        }
        var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
        actions.Children.Add(RebarForm.Small("+ เพิ่มชนิด", () =>
        {
            // _sel is set before Set so the rebuilt list highlights the new type and the following
            // pages edit it.
            var t = WlType.Default(_s.NewMark());
            _sel = t.Mark;
            Set(_s with { Types = _s.Types.Concat(new[] { t }).ToList() }, rebuild: true);
        }));
        actions.Children.Add(RebarForm.Small("คัดลอก", () =>
        {
            // A copy keeps every setting of the selected type and only gets a fresh Mark from
            // NewMark.
            var t = Sel with { Mark = _s.NewMark() };
            _sel = t.Mark;
            Set(_s with { Types = _s.Types.Concat(new[] { t }).ToList() }, rebuild: true);
        }));
        // Delete is offered only when more than one type exists, so rest below always keeps at
        // least one type and rest[0] exists.
        if (_s.Types.Count > 1)
            actions.Children.Add(RebarForm.Small("ลบ " + Sel.Mark, () =>
            {
                string gone = Sel.Mark;
                var rest = _s.Types.Where(t => t.Mark != gone).ToList();
                // After a delete the first remaining type becomes selected.
                _sel = rest[0].Mark;
                Set(_s with { Types = rest }, rebuild: true);
            }));
        list.Children.Add(actions);
        list.Children.Add(RebarForm.Note("ชนิดที่เลือก (กรอบน้ำเงิน) ใช้กับทุกผนังที่เลือกตอนกดสร้าง · ผนังชุดอื่นใช้ชนิดอื่น: เลือกชนิด → เลือกผนัง → สร้าง"));
        page.Children.Add(RebarForm.Group($"{n}.1", "ชนิดผนังในงานนี้", list));

        var t2 = Sel;                           // ผนัง 1 ชั้น/2 ชั้น — Revit ใส่ตามค่านี้เสมอ
        var picked = Sample;
        var layer = new StackPanel();
        // The key is the Layers value as text: "0" means by thickness, "1" and "2" force the
        // count; parsing with the invariant culture matches how the key was written.
        var layers = new KitSwitch(new (string, UIElement)[]
        {
            ("0", new TextBlock { Text = "ตามความหนา", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
            ("1", new TextBlock { Text = "1 ชั้น (กลาง)", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
            ("2", new TextBlock { Text = "2 ชั้น (นอก + ใน)", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
        }, t2.Layers.ToString(System.Globalization.CultureInfo.InvariantCulture),
            k => SetType(Sel with { Layers = int.Parse(k, System.Globalization.CultureInfo.InvariantCulture) }, rebuild: true), false);
        layers.Element.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        layer.Children.Add(RebarForm.Row("ชั้นเหล็ก", layers.Element, 104));
        var side = new KitSwitch(new (string, UIElement)[]
        {
            ("v", new TextBlock { Text = "แนวตั้ง", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
            ("h", new TextBlock { Text = "แนวนอน", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
        }, t2.VerticalOutside ? "v" : "h", k => SetType(Sel with { VerticalOutside = k == "v" }, rebuild: true), false);
        side.Element.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        layer.Children.Add(RebarForm.Row("ชิดผิวนอกสุด", side.Element, 104));
        // A type with no wire settings shows a default that is off, Ø6 at a 200 grid; it is only
        // stored once one of the switches is used.
        var wire = t2.Wire ?? new SbWire(false, 6, 200);
        var shape = new KitSwitch(new (string, UIElement)[]
        {
            ("bar", new TextBlock { Text = "Bar (Area Reinforcement)", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
            ("mesh", new TextBlock { Text = "Wire Mesh (Fabric)", VerticalAlignment = System.Windows.VerticalAlignment.Center }),
        }, wire.On ? "mesh" : "bar", k => SetType(Sel with { Wire = wire with { On = k == "mesh" } }, rebuild: true), false);
        shape.Element.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        layer.Children.Add(RebarForm.Row("รูปแบบ", shape.Element, 104));
        if (wire.On)
        {
            // The number edits read Sel.Wire again at edit time so a later edit keeps a value
            // changed just before it, falling back to the captured wire only when none is stored.
            var line = RebarForm.Line(RebarForm.Word("Ø"),
                RebarForm.Num(wire.D, "มม.", v => SetType(Sel with { Wire = (Sel.Wire ?? wire) with { D = v } }), 84),
                RebarForm.Word("   @"),
                RebarForm.Num(wire.Grid, "มม.", v => SetType(Sel with { Wire = (Sel.Wire ?? wire) with { Grid = v } }), 84));
            layer.Children.Add(RebarForm.Row("ไวร์เมช", line, 104));
        }
        // The sample's layer count is computed live, so the note shows, for example, "200 มม. → 2
        // ชั้น" for the Demo wall.
        layer.Children.Add(RebarForm.Note($"ตามความหนา = ผนังหนาไม่เกิน 150 มม. ชั้นเดียวกลางผนัง · เกิน 150 สองชั้น (ตัวอย่าง {picked.Wall.Thickness:0} มม. → {t2.LayersFor(picked.Wall.Thickness)} ชั้น) · ชิดผิวนอกสุด = ทางที่อยู่ชิด Cover · Wire Mesh = Fabric Area ของ Revit (แผ่น 2.0 × 6.0 ม.) แทนเหล็กเส้นของ 03/04"));
        page.Children.Add(RebarForm.Group($"{n}.2", t2.Mark + " ตะแกรง", layer));

        var form = new StackPanel();
        // ระยะหุ้มด้านนอก/ใน — ค่าตั้งต้นคือ Cover ของผนังเอง (Rebar Cover – Exterior / Interior)
        form.Children.Add(RebarForm.Row("ระยะหุ้มด้านนอก", RebarForm.CoverBox(_coverTypes,
            picked.Wall.CoverExt, _s.CoverExterior, v => Set(_s with { CoverExterior = v }), "ตามโมเดล"), 104));
        form.Children.Add(RebarForm.Row("ระยะหุ้มด้านใน", RebarForm.CoverBox(_coverTypes,
            picked.Wall.CoverInt, _s.CoverInterior, v => Set(_s with { CoverInterior = v }), "ตามโมเดล"), 104));
        form.Children.Add(RebarForm.Note("ตามโมเดล = Cover ของผนังเอง (Rebar Cover – Exterior / Interior / Other Faces) · เลือก Cover Type = ตั้งให้ผนังตอนสร้าง"));
        page.Children.Add(RebarForm.Group($"{n}.3", "ระยะหุ้มคอนกรีต", form));
    }

    /// <summary>เหล็กตะแกรงของชนิดที่เลือก ด้านนอก + ด้านใน (ตั้งว่าใช้ไวร์เมช → แจ้ง)</summary>
    private void MeshPage(StackPanel page, int n, bool vertical)
    {
        var t = Sel;
        var form = new StackPanel();
        // With wire mesh on, this page only shows a note naming the mesh and returns without bar
        // tables.
        var w = t.Wire;
        if (w is { On: true })
        {
            form.Children.Add(RebarForm.Note($"ใช้ไวร์เมช Ø{w.D:0.#} @{w.Grid:0} (ตั้งที่ 02) — ไม่มีเหล็กเส้น"));
            page.Children.Add(RebarForm.Group($"{n}.1", vertical ? t.Mark + " เหล็กแนวตั้ง" : t.Mark + " เหล็กแนวนอน", form));
            return;
        }
        // The layer count of the sample wall decides the rows: with two layers both faces are
        // listed, with one layer a single mid-wall row edits the exterior spec.
        bool two = t.LayersFor(Sample.Wall.Thickness) == 2;
        var ext = vertical ? t.VerticalExt : t.HorizontalExt;
        var inn = vertical ? t.VerticalInt : t.HorizontalInt;
        // One callback serves both directions; the vertical flag picks which property of the type
        // is replaced, and r passes through whether pages must be rebuilt.
        Action<BarSpec, bool> onExt = (b, r) => SetType(vertical ? Sel with { VerticalExt = b } : Sel with { HorizontalExt = b }, rebuild: r);
        Action<BarSpec, bool> onInt = (b, r) => SetType(vertical ? Sel with { VerticalInt = b } : Sel with { HorizontalInt = b }, rebuild: r);
        var rows = new List<RebarForm.BarRow> { new(two ? "ด้านนอก" : "กลางผนัง", ext, onExt, "เส้น", Hooks) };
        if (two) rows.Add(new("ด้านใน", inn, onInt, "เส้น", Hooks));
        form.Children.Add(RebarForm.BarTable(_bars, null, rows));
        form.Children.Add(RebarForm.Note((vertical
            ? "เหล็กแนวตั้งเต็มผนัง ห่างตามระยะจาก Cover ปลายผนัง"
            : "เหล็กแนวนอนเต็มผนัง ห่างตามระยะจาก Cover ตีนผนัง")
            + " · Revit ตัดเหล็กที่ผ่านช่องเปิดเอง · จำนวน = กระจายเท่ากันจาก Cover ถึง Cover"
            + (vertical ? " · Hook Start = ปลายล่าง · Hook End = ปลายบน" : " · Hook Start = ปลายต้นผนัง · Hook End = ปลายผนัง")
            + (two ? "" : " · ผนังนี้ชั้นเดียว (ตั้งที่ 02) — ใช้แถว กลางผนัง")));
        page.Children.Add(RebarForm.Group($"{n}.1", vertical ? t.Mark + " เหล็กแนวตั้ง" : t.Mark + " เหล็กแนวนอน", form));
    }

    /// <summary>เหล็กขอบช่องเปิด 4 ด้าน 2 ผิว · เหล็กกันร้าวมุม (45° · บน/ล่าง ห่างช่อง) · U ปิดผิวช่อง</summary>
    private void OpeningPage(StackPanel page, int n)
    {
        var t = Sel;
        var edge = new StackPanel();
        // Each bar table here edits one BarSpec of the selected type through SetType; the labels
        // name a count per side or per corner.
        edge.Children.Add(RebarForm.BarTable(_bars, null, new List<RebarForm.BarRow>
        {
            new("ขอบช่องเปิด", t.Edge, (b, r) => SetType(Sel with { Edge = b }, rebuild: r), "เส้น/ด้าน", Hooks),
        }));
        // Plain number fields call SetType without rebuild, so only the preview is re-planned.
        edge.Children.Add(RebarForm.Row("ยื่นเลยมุม", RebarForm.Num(t.EdgeExtend, "มม.", v => SetType(Sel with { EdgeExtend = v }), 110), 104));
        edge.Children.Add(RebarForm.Note("ทุกด้านของช่องเปิด (ข้าง · บน · ล่าง) ทั้งสองผิว · เส้นแรกชิดช่องเปิด (Cover + U) แล้วถัดออก (จำนวน = ห่าง 100) · ยื่นเลยมุมตามที่ตั้ง ไม่เกินผนัง · ช่องที่อยู่ตีนผนัง (ประตู) ไม่มีเหล็กล่าง"));
        page.Children.Add(RebarForm.Group($"{n}.1", "เหล็กขอบช่องเปิด", edge));

        var diag = new StackPanel();
        diag.Children.Add(RebarForm.BarTable(_bars, null, new List<RebarForm.BarRow>
        {
            new("กันร้าว 45°", t.Diagonal, (b, r) => SetType(Sel with { Diagonal = b }, rebuild: r), "เส้น/มุม", Hooks),
        }));
        diag.Children.Add(RebarForm.Row("ความยาว", RebarForm.Num(t.DiagonalLength, "มม.", v => SetType(Sel with { DiagonalLength = v }), 110), 104));
        diag.Children.Add(RebarForm.Note("เหล็กเฉียง 45° ทุกมุมของช่องเปิดที่มีคอนกรีตต่อ ทั้งสองผิว · ตั้งฉากแนวแบ่งมุม เส้นแรกห่างมุม 100 + Cover · สั้นลงเองถ้าเกินขอบผนัง"));
        page.Children.Add(RebarForm.Group($"{n}.2", "เหล็กกันร้าวมุมช่องเปิด", diag));

        var u = new StackPanel();
        u.Children.Add(RebarForm.BarTable(_bars, null, new List<RebarForm.BarRow>
        {
            new("U ช่องเปิด", t.OpeningU, (b, r) => SetType(Sel with { OpeningU = b }, rebuild: r), "เส้น/ด้าน", Hooks),
        }));
        u.Children.Add(RebarForm.Row("ขายาว", RebarForm.Num(t.OpeningULeg, "มม.", v => SetType(Sel with { OpeningULeg = v }), 110), 104));
        u.Children.Add(RebarForm.Row("ช่องเปิดเล็กสุด", RebarForm.Num(t.MinOpening, "มม.", v => SetType(Sel with { MinOpening = v }), 110), 104));
        u.Children.Add(RebarForm.Note("เหล็ก U ปิดผิวช่องเปิด ขาเข้าผนังตามที่ตั้ง (วัดจากผิวช่อง) วางตามระยะตลอดด้าน · ช่องที่กว้างหรือสูงน้อยกว่า ช่องเปิดเล็กสุด ไม่ใส่เหล็กรอบช่อง (ตะแกรงยังถูกตัดรอบช่อง)"));
        page.Children.Add(RebarForm.Group($"{n}.3", "เหล็ก U ขอบช่องเปิด", u));
    }

    /// <summary>เหล็ก U 4 ปลายผนัง + ขอบบน — วางตามระยะ ปลายชิดขอบ · ขอบบน (Free Top) เว้นช่วงช่องเปิด</summary>
    private void EdgePage(StackPanel page, int n)
    {
        var t = Sel;
        var form = new StackPanel();
        // Same pattern for the wall-end and top-edge U bars; the two ticks rebuild the pages
        // because they switch whole bar groups on or off.
        form.Children.Add(RebarForm.BarTable(_bars, null, new List<RebarForm.BarRow>
        {
            new("U ขอบผนัง", t.WallU, (b, r) => SetType(Sel with { WallU = b }, rebuild: r), "เส้น", Hooks),
        }));
        form.Children.Add(RebarForm.Row("ขายาว", RebarForm.Num(t.WallULeg, "มม.", v => SetType(Sel with { WallULeg = v }), 110), 104));
        form.Children.Add(RebarForm.Row("ตำแหน่ง", RebarForm.Line(
            RebarForm.Tick(t.WallUEnds, on => SetType(Sel with { WallUEnds = on }, rebuild: true), "ปลายผนัง"),
            RebarForm.Tick(t.WallUTop, on => SetType(Sel with { WallUTop = on }, rebuild: true), "ขอบบน")), 104));
        form.Children.Add(RebarForm.Note("เหล็ก U ปิดปลายตะแกรงที่ปลายผนังและขอบบน · ปลายที่ต่อกับผนังอื่น (Join) ไม่ใส่ · ขอบบนเว้นช่วงช่องเปิดที่สูงถึงขอบบน"));
        page.Children.Add(RebarForm.Group($"{n}.1", "เหล็ก U ขอบผนัง", form));
    }

    /// <summary>รายการเหล็ก (n.2) + คำเตือน (n.1) — รวม "ทุกผนังที่เลือก"</summary>
    private void CheckPage(StackPanel page, int n)
    {
        // With no picked walls the summary falls back to Demo, so the page always has something to
        // plan.
        var picked = _picked.Count > 0 ? _picked : new[] { Demo };
        var warnings = new List<string>();
        var totals = new Dictionary<FtBar, (int Count, double Length)>();
        foreach (var p in picked)
        {
            // Warnings come from two sources per wall: planner checks on the selected type and
            // notes attached to its plan.
            warnings.AddRange(WallRebarPlanner.Checks(p.Wall, Sel));
            var plan = WallRebarPlanner.Plan(p.Wall, Sel.Mark, _s);
            warnings.AddRange(plan.Notes);
            // Area bars are laid out against their wall, while bar sets carry their own paths;
            // both feed the same per-bar totals through Add.
            foreach (var a in plan.Areas)
                foreach (var b in WallRebarPlanner.Bars(p.Wall, a))
                    Add(b.Bar, b.Path);
            foreach (var s in plan.Sets)
                foreach (var path in WallRebarPlanner.Bars(s))
                    Add(s.Bar, path);
        }
        var body = new StackPanel();
        if (warnings.Count == 0) body.Children.Add(RebarForm.Value("✓ ผ่านทุกข้อ"));
        // Repeated warnings from several walls are shown once each, and the list is cut at twenty.
        foreach (var w in warnings.Distinct().Take(20))
            body.Children.Add(new TextBlock
            {
                Text = "⚠ " + w, FontSize = 12.5, Foreground = Kit.Brush("DangerText"), TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 2),
            });
        body.Children.Add(RebarForm.Note("ตรวจ: ระยะตะแกรงไม่เกิน 3t และ 450 มม. · ช่องเปิดเล็ก · เหล็กกันร้าวสั้นลง — เป็นคำเตือน สร้างได้เสมอ"));
        page.Children.Add(RebarForm.Group($"{n}.1", "ตรวจสอบ", body));

        var grid = RebarForm.Table(new[] { "เหล็ก", "จำนวน", "ยาวรวม (ม.)", "น้ำหนัก (กก.)" }, 100, 90, 120, 120);
        int r = 1;
        // Totals are listed from the smallest to the largest bar diameter.
        foreach (var (bar, (count, length)) in totals.OrderBy(b => b.Key.D))
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            RebarForm.Cell(grid, r, 0, RebarForm.Value(bar.ToString()));
            RebarForm.Cell(grid, r, 1, RebarForm.Value(count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
            // Lengths are added in model units and divided by 1000 for metres; for example 10000
            // shows as "10.0".
            RebarForm.Cell(grid, r, 2, RebarForm.Value((length / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
            // Weight uses 0.00617·d² kg per metre with d in millimetres; for a 12 mm bar that is
            // 0.888 kg/m, so 10 m gives 8.88 and shows "8.9".
            RebarForm.Cell(grid, r, 3, RebarForm.Value((length / 1000 * 0.00617 * bar.D * bar.D).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
            r++;
        }
        var weight = new StackPanel();
        weight.Children.Add(grid);
        weight.Children.Add(RebarForm.Note("คิดจากเหล็กที่วาง (ไม่รวม Hook) · น้ำหนัก 0.00617·d² กก./ม."));
        page.Children.Add(RebarForm.Group($"{n}.2", $"รายการเหล็ก {Sel.Mark} ({picked.Count} ผนัง)", weight));

        // Local helper that adds one bar: the path length is the sum of the straight segment
        // lengths in 3D; a path with fewer than two points adds a count but no length.
        void Add(FtBar b, IReadOnlyList<FrPt> path)
        {
            double l = 0;
            // For example the points (0,0,0), (0,0,3000), (300,0,3000) give 3000 + 300 = 3300.
            for (int i = 0; i + 1 < path.Count; i++)
                l += System.Math.Sqrt((path[i + 1].X - path[i].X) * (path[i + 1].X - path[i].X)
                    + (path[i + 1].Y - path[i].Y) * (path[i + 1].Y - path[i].Y)
                    + (path[i + 1].Z - path[i].Z) * (path[i + 1].Z - path[i].Z));
            // A missing key yields a zero pair, so the first bar of a kind starts from count 0 and
            // length 0.
            var cur = totals.GetValueOrDefault(b);
            totals[b] = (cur.Count + 1, cur.Length + l);
        }
    }

    /// <summary>
    /// Builds the one-line description used on type cards and in the standards list: mesh or the
    /// vertical/horizontal exterior specs, then the forced layer count, then opening edge and
    /// diagonal bars if they are on.
    /// </summary>
    private static string Summary(WlType t)
    {
        var w = t.Wire;
        string bars = (w is { On: true }) ? $"ไวร์เมช Ø{w.D:0.#}@{w.Grid:0}" : $"ตั้ง {Spec(t.VerticalExt)} · นอน {Spec(t.HorizontalExt)}";
        // Layers 0 (by thickness) adds nothing, because the count depends on the wall.
        string layer = t.Layers switch { 1 => " · 1 ชั้น", 2 => " · 2 ชั้น", _ => "" };
        return bars + layer + (t.Edge.On ? " · ขอบช่อง " + Spec(t.Edge) : "") + (t.Diagonal.On ? " · กันร้าว " + Spec(t.Diagonal) : "");
    }
    /// <summary>
    /// A count-based spec shows as count-bar, a spaced one as bar@spacing with no decimals, and a
    /// spec that is off shows a dash.
    /// </summary>
    private static string Spec(BarSpec b) => b.On ? (b.ByCount ? $"{b.Count}-{b.Bar}" : $"{b.Bar}@{b.Spacing:0}") : "—";

    /// <summary>
    /// A fixed 6000 by 3000 wall, 200 thick with 25 covers and two openings, used whenever no real
    /// wall is picked; its title tells the user that no wall has been picked yet.
    /// </summary>
    private static readonly Picked Demo = new("", new WlWall(6000, 3000, 200, 25, 25, 25,
            new[] { new WlOpening(700, 0, 1600, 2100), new WlOpening(3000, 900, 4500, 2100) }, true, true, true),
        "ตัวอย่างเบื้องต้น — ผนัง 6.00 × 3.00 ม. หนา 200 ประตู + หน้าต่าง (ยังไม่ได้เลือกผนัง)");
}
