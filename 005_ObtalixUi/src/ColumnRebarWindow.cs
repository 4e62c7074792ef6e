/*
 * Edits one set of column reinforcement settings and shows its effect on a right-hand preview for
 * the picked columns. All values live in the immutable record _s. Each control feeds a new `with`
 * copy to Set, which rebuilds the page through Fill or only redraws the preview through Refresh,
 * then raises SettingsChanged. The left list of Modules chooses which page Fill builds. The host
 * feeds columns in through SetColumns and reacts to the PickMore, Apply, Closed and LoadCoupler
 * events. Saved standards are read from and written to _folder through ColumnStandards, and the
 * list is reloaded after every write.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using Obtalix.Ui.Theme;
using Standard = Obtalix.Core.Rebar.ColumnStandards.Standard;

namespace Obtalix.Ui;

/// <summary>เหล็กเสริมเสา — พรีวิวบนวิว 3D (เสาที่เลือกโปร่งแสง), มาตรฐานเสา, ระยะหุ้ม.</summary>
public sealed class ColumnRebarWindow
{
    /// <summary>เสาที่เลือกอยู่.</summary>
    public sealed record Picked(string Id, CrColumn Column, string Title, CrPlace? Place = null);

    /// <summary>แถบเลือกเสา — เสาขนาดเดียวกันรวมเป็นบรรทัดเดียว.</summary>
    sealed record SampleItem(Picked Picked, int Count)
    {
        /// <summary>
        /// The dropdown shows this text: the title of the group's first column and how many picked
        /// columns share its rounded shape and size. For example, three 300×300×3000 columns give
        /// one entry ending in "(3 ต้น)".
        /// </summary>
        public override string ToString() => $"{Picked.Title} ({Count} ต้น)";
    }
    /// <summary>
    /// The glass window owns the real WPF Window, its footer and its body; Show, Close, Hide and
    /// Activate forward to it.
    /// </summary>
    private readonly Theme.GlassWindow _glass;
    /// <summary>
    /// The right-hand preview panel. Refresh redraws it after every settings or sample change, with
    /// the current module's bar set passed along. The summary page builds its own separate preview
    /// instance.
    /// </summary>
    private readonly ColumnRebarPreview _preview = new();
    /// <summary>
    /// Holds the module tiles. BuildNav clears and rebuilds them so that the highlight follows
    /// _module.
    /// </summary>
    private readonly StackPanel _nav = new();
    /// <summary>
    /// Fill replaces this Content with a newly built page, so no page control outlives a rebuild.
    /// </summary>
    private readonly ContentControl _form = new();
    /// <summary>
    /// Lists one SampleItem per size group of the picked columns. Its selection decides which
    /// column the preview, the section page and the ratio use.
    /// </summary>
    private readonly ComboBox _sample;
    private readonly TextBlock _loaded = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
    /// <summary>
    /// Bar types supplied by the host. BarBox filters them by Kind and sorts them for each
    /// dropdown.
    /// </summary>
    private readonly IReadOnlyList<FtBar> _bars;
    private readonly IReadOnlyList<string> _hooks;
    /// <summary>
    /// Named cover types with their cover in mm. CoverMm turns a chosen name into a number, and
    /// CoverBox lists them.
    /// </summary>
    private readonly IReadOnlyList<(string Name, double Cover)> _coverTypes;
    /// <summary>
    /// Coupler type names. This is the only list here that can change after construction, through
    /// SetCouplers.
    /// </summary>
    private IReadOnlyList<string> _couplers;
    /// <summary>
    /// Folder passed to every ColumnStandards load, save and delete. The preset page also shows it
    /// to the user.
    /// </summary>
    private readonly string _folder;
    /// <summary>
    /// Footing count from the last SetColumns call. It is only shown as text on the section, dowels
    /// and summary pages.
    /// </summary>
    private int _footings = 0;
    private readonly TextBlock _status = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 560 };
    private readonly Button _create = Theme.GlassWindow.PrimaryButton("สร้าง");
    /// <summary>
    /// Every picked column; the BOM and the Create button count use all of them, not just the
    /// sample.
    /// </summary>
    private IReadOnlyList<Picked> _picked = [];
    /// <summary>
    /// Follows the colour checkbox in the footer; the host reads it through the Override property.
    /// </summary>
    private bool _override = true;

    /// <summary>ระบายสีเหล็กตามชุด — Override สี (เหมือนพรีวิว ไม่แตะสีลายเสา).</summary>
    public bool Override => _override;
    /// <summary>
    /// Standards read from _folder; Reload refreshes it after every store or delete so the list
    /// matches the disk.
    /// </summary>
    private IReadOnlyList<ColumnStandards.Standard> _library = [];
    /// <summary>
    /// Standard whose settings are loaded, or null when _s did not come from the library (defaults,
    /// Load, or after deleting it).
    /// </summary>
    private Standard? _current;
    /// <summary>
    /// Whole settings record; it is only ever replaced, never changed in place, so a captured copy
    /// stays stable.
    /// </summary>
    private ColumnRebarSettings _s = ColumnRebarSettings.Default;
    /// <summary>
    /// Id of the open page. It must match one of the Modules ids, because Fill and Refresh look the
    /// entry up by it.
    /// </summary>
    private string _module = "main";

    /// <summary>มอดูลตามลำดับในแถบซ้าย.</summary>
    static readonly (string Id, string Title, string Hint, CrSet? Set)[] Modules =
    [
        ("preset", "แบบมาตรฐาน", "ชุดเหล็กเสริมที่บันทึกไว้ ใช้ซ้ำกับเสาหลายต้น", null),
        ("section", "รูปหน้าตัดและระยะหุ้ม", "หน้าตัด ขนาด และความสูงจากโมเดล · ระยะหุ้มคอนกรีต", null),
        ("main", "เหล็กยืน", "ขนาด · จำนวนต่อด้าน · ปลายบนและล่าง", CrSet.Main),
        ("splice", "การต่อทาบ", "ไม่แบ่งชั้น · แบ่งชั้น · กลางช่วง — แบบตรง · เยื้องเข้า · Coupler", CrSet.Main),
        ("ties", "เหล็กปลอก", "ตลอดความยาว หรือแบ่งช่วง · แต่ละช่วงเลือกรูปแบบ ขนาด ระยะช่วง ระยะห่างเอง", CrSet.Ties),
        ("dowels", "เหล็กเดือย", "งอวางบนตะแกรงล่างฐานราก ขึ้นมาทาบในเสา · เฉพาะเสาชั้นล่างสุดที่เลือก", CrSet.Dowels),
        ("summary", "สรุปผล", "แปลน · รูปด้าน · หน้าตัด · ดีเทล · รายการเหล็กของเสาทุกต้นที่เลือก", null),
    ];
    /// <summary>
    /// Accent blue used for the selected nav tile, badges, group headers, the selected pattern tile
    /// and the active standard's border.
    /// </summary>
    static readonly Color Accent = Color.FromRgb(0x1B, 0x5E, 0xA6);

    /// <summary>เสาสาธิต — ใช้แสดงตัวอย่างเมื่อยังไม่ได้เลือกเสา.</summary>
    static readonly Picked Demo = new("", new CrColumn(CrShape.Rect, 300, 300, 3000, 40, 40, 40),
        "ตัวอย่างเบื้องต้น — เสา 300×300 สูง 3000 (ยังไม่ได้เลือกเสา)");

    /// <summary>
    /// Builds the whole layout, loads the standards library and opens the "main" page. Until
    /// SetColumns is called, the sample falls back to Demo.
    /// </summary>
    public ColumnRebarWindow(IReadOnlyList<FtBar> bars, IReadOnlyList<string> hooks,
        IReadOnlyList<(string Name, double Cover)> coverTypes,
        IReadOnlyList<string> couplers, string folder, nint owner)
    {
        _bars = bars;
        _hooks = hooks;
        _coverTypes = coverTypes;
        _couplers = couplers;
        _folder = folder;
        // Title, subtitle, icon path data and a 1360×820 initial size, owned by the native window
        // handle `owner`.
        _glass = new("OBTALIX Column Reinforcement", "เหล็กเสริมเสา (Column Rebar) — ตั้งค่าซ้าย · หน้าตัดและรูปด้านขวา · 3D ดูในวิว (เสาที่เลือกโปร่งแสง)",
            "M3 8h18v12H3z M5 4h14v4 M9 13h6", 1360, 820, owner);
        _glass.Window.MinWidth = 1100;
        _glass.Window.MinHeight = 640;
        // Starts empty; SetColumns later fills it with SampleItem entries.
        _sample = Theme.Kit.Dropdown(Array.Empty<string>(), null, 330);
        _sample.ToolTip = "เสาที่ใช้แสดงตัวอย่าง (เสาจริงที่เลือก)";
        // Changes made by SetColumns while _filling is set are ignored here. A user pick redraws
        // the preview, and the section page is rebuilt too because its dimension text and cover
        // defaults come from the sample.
        _sample.SelectionChanged += (_, _) => { if (!_filling) { Refresh(); if (_module == "section") Fill(); } };
        var top = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var loaded = new StackPanel { Orientation = Orientation.Horizontal };
        loaded.Children.Add(new TextBlock { Text = "มาตรฐาน", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = Theme.Kit.Brush("Mute") });
        loaded.Children.Add(_loaded);
        // The right-docked standard label is added before the sample stack, so the sample stack
        // takes the remaining width as the DockPanel's last child.
        DockPanel.SetDock(loaded, Dock.Right);
        top.Children.Add(loaded);
        var sample = new StackPanel { Orientation = Orientation.Horizontal };
        sample.Children.Add(new TextBlock { Text = "ตัวอย่าง", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0), Foreground = Theme.Kit.Brush("Mute") });
        sample.Children.Add(_sample);
        top.Children.Add(sample);
        // Fixed 196 px navigation strip; the scroll viewer lets all seven tiles stay reachable in
        // a short window.
        var nav = new Border
        {
            Child = new ScrollViewer { Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Width = 196, Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF7, 0xFB)), Padding = new Thickness(6), CornerRadius = new CornerRadius(4),
        };
        var formScroll = new ScrollViewer
        {
            Content = _form,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(14, 0, 10, 0),
        };
        // The nav is docked left and added first, so formScroll, added last, fills what remains.
        DockPanel.SetDock(nav, Dock.Left);
        var split = new DockPanel();
        split.Children.Add(nav);
        split.Children.Add(formScroll);
        var action = new Grid();
        // The two columns share width 1.3 : 1 with at least 680 px for the form. In a 1300 px area
        // that gives about 735 px and 565 px.
        action.ColumnDefinitions.Add(new() { Width = new GridLength(1.3, GridUnitType.Star), MinWidth = 680 });
        action.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        action.Children.Add(split);
        var preview = new Border
        {
            Child = _preview.Element,
            Margin = new Thickness(12, 0, 0, 0), Padding = new Thickness(8),
            Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0xDE, 0xE8)), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4),
        };
        // The preview border sits in the second grid column, beside the form and nav split.
        Grid.SetColumn(preview, 1);
        action.Children.Add(preview);
        var body = new DockPanel();
        // top is docked and added before action, so the action grid fills the rest of the body.
        DockPanel.SetDock(top, Dock.Top);
        body.Children.Add(top);
        body.Children.Add(action);
        _glass.Body = body;
        var save = Theme.GlassWindow.SecondaryButton("บันทึกเป็นมาตรฐาน", false);
        // The footer's save button only switches to the preset page, where the name field and save
        // actions live.
        save.Click += (_, _) => { _module = "preset"; BuildNav(); Fill(); };
        var pick = Theme.GlassWindow.SecondaryButton("เลือกเสา", false);
        pick.ToolTip = "คลิกเสาเพิ่ม (หลายชั้นได้ — เปลี่ยนวิวแล้วกดอีกครั้ง) · Finish = กลับมาที่หน้าต่าง";
        // The host handles picking columns in the model and is expected to call SetColumns back
        // with the result.
        pick.Click += (_, _) => PickMore?.Invoke();
        // Creation is left to the host, which reads Settings and the picked columns when Apply
        // fires.
        _create.Click += (_, _) => Apply?.Invoke();
        _create.ToolTip = "สร้างเหล็กในทุกเสาที่เลือก (เหล็กจากคำสั่งนี้เดิมในเสา = แทนที่ · เหล็กที่วางเองคงไว้) · ผูกกับ Cover ของ Host — Ctrl+Z ย้อนได้ทั้งชุด";
        // The colour option starts from _override. Its Click handler below copies IsChecked back
        // into the field, and a null check state counts as off.
        var paint = Theme.Kit.Check("Override สี — เหล็กที่สร้างระบายสีตามชุดเหมือนพรีวิว (เฉพาะวิวนี้)", _override);
        paint.VerticalAlignment = VerticalAlignment.Center; paint.Margin = new Thickness(16, 0, 0, 0);
        // สถานะ + override สีอยู่ฝั่งซ้าย
        paint.Click += (_, _) => _override = paint.IsChecked == true;
        _status.VerticalAlignment = VerticalAlignment.Center;
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(_status);
        left.Children.Add(paint);
        // Status text and checkbox go on the left of the footer, followed by the three action
        // buttons.
        _glass.SetFooter(left, save, pick, _create);
        // Closing the window, by any route, is reported to the host through Closed.
        _glass.Window.Closed += (_, _) => Closed?.Invoke();
        // The library must be loaded before ShowLoaded, BuildNav and Fill, because the preset page
        // and header read it.
        _library = ColumnStandards.Load(folder);
        ShowLoaded();
        BuildNav();
        Fill();
    }

    public event System.Action? PickMore;
    public event System.Action? Apply;
    public event System.Action? Closed;
    public event System.Action? LoadCoupler;

    /// <summary>รายชื่อ Type Coupler ใหม่ (หลัง โหลด Family) — เลือก = ค่าผู้ใช้เลือก ไม่ใช่ค่าสร้างอัตโนมัติ.</summary>
    public void SetCouplers(IReadOnlyList<string> couplers, string? chosen = null)
    {
        // The coupler list is replaced first, so a Fill of the splice page lists the new types.
        _couplers = couplers;
        // A chosen name goes into the settings, so the splice dropdown finds it in _couplers and
        // selects it instead of the automatic sleeve.
        if (chosen is not null)
            _s = _s with { Splice = _s.Lap with { Coupler = chosen } };
        // Only the splice page shows couplers, so other pages are left as they are.
        if (_module == "splice")
            Fill();
    }

    /// <summary>ตั้งค่าเปลี่ยน.</summary>
    public event System.Action? SettingsChanged;

    public ColumnRebarSettings Settings => _s;

    /// <summary>
    /// Takes settings from the host, such as those read back from a built column. It drops the link
    /// to any standard, since the values may no longer match one, rebuilds the page and tells
    /// listeners.
    /// </summary>
    public void Load(ColumnRebarSettings settings)
    {
        _s = settings;
        _current = null;
        _loaded.Text = "ค่าที่ใช้สร้างเสานี้ — แก้แล้วกด สร้าง = แทนเหล็กเดิม";
        Fill();
        SettingsChanged?.Invoke();
    }

    /// <summary>หน้าตัดเสาตัวอย่าง.</summary>
    public CrShape Shape => Sample?.Column.Shape ?? CrShape.Rect;
    public void Show() => _glass.Show();
    public void Close() => _glass.Close();
    public void Hide() => _glass.Window.Hide();
    /// <summary>
    /// Reshows a hidden window before activating it, since Hide leaves it loaded but invisible.
    /// </summary>
    public void Activate() { if (!_glass.Window.IsVisible) _glass.Window.Show(); _glass.Window.Activate(); }
    /// <summary>ข้อความแสดงสถานะ — problem = true ระบายสีเตือน.</summary>
    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        // A problem message uses the DangerText brush; any other message uses the muted text
        // brush.
        _status.Foreground = problem ? Theme.Kit.Brush("DangerText") : Theme.Kit.Brush("Mute");
    }

    /// <summary>แสดงเสาที่เลือก (หลายต้นได้) ตัวอย่างใช้เสาแรก กด สร้าง สร้างทั้งหมด.</summary>
    public void SetColumns(IReadOnlyList<Picked> picked, int footings = 0)
    {
        // The footing count is stored along with the columns; it is only shown as text.
        _picked = picked;
        _footings = footings;
        // _filling also blocks Set, so callbacks raised by the dropdown during the swap change
        // nothing.
        _filling = true;                                              // อย่าแทนพรีวิวตอนจัด dropdown
        // Columns are grouped by shape plus B, H and height, each rounded to whole units. For
        // example, 299.6 and 300.2 both become 300 and fall into one group.
        var items = picked.GroupBy(p => (p.Column.Shape, Math.Round(p.Column.B), Math.Round(p.Column.H), Math.Round(p.Column.Height)))
            .Select(g => new SampleItem(g.First(), g.Count())).ToList();
        // The Id of the previously selected group's first column is remembered, so the same sample
        // stays chosen after a reselect when it still leads its group; otherwise the first group
        // is used.
        var was = (_sample.SelectedItem as SampleItem)?.Picked.Id;
        _sample.ItemsSource = items;
        _sample.SelectedItem = items.FirstOrDefault(i => i.Picked.Id == was) ?? items.FirstOrDefault();
        _filling = false;
        // The Create caption shows the picked count, e.g. "สร้าง (12)". With no columns it reads
        // plain "สร้าง" and is disabled.
        _create.Content = picked.Count > 0 ? $"สร้าง ({picked.Count})" : "สร้าง";
        _create.IsEnabled = picked.Count > 0;
        // Fill rebuilds the current page and, through it, refreshes the preview with the new
        // sample.
        Fill();
    }

    /// <summary>
    /// Rebuilds every tile from Modules, highlighting the one whose id equals _module; call it
    /// whenever _module changes.
    /// </summary>
    private void BuildNav()
    {
        _nav.Children.Clear();
        _nav.Children.Add(new TextBlock { Text = "Column Rebar", FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(6, 2, 0, 0) });
        _nav.Children.Add(new TextBlock { Text = "เหล็กเสริมเสา", FontSize = 11.5, Foreground = Theme.Kit.Brush("Mute"), Margin = new Thickness(6, 0, 0, 8) });
        for (var i = 0; i < Modules.Length; i++)
        {
            var (id, group, _, set) = Modules[i];
            var selected = id == _module;
            var row = new DockPanel();
            // The tile number is the position in Modules, zero-padded with invariant culture, so
            // the first tile reads "01" and the seventh "07".
            var num = new TextBlock { Text = (i + 1).ToString("00", CultureInfo.InvariantCulture), FontSize = 11, Width = 20, VerticalAlignment = VerticalAlignment.Center, Foreground = selected ? Brushes.White : Theme.Kit.Brush("Mute") };
            DockPanel.SetDock(num, Dock.Left);
            row.Children.Add(num);
            var icon = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(4), Padding = new Thickness(3), Margin = new Thickness(0, 0, 8, 0) };
            icon.Child = ColumnRebarPictures.Category(id, 40);
            DockPanel.SetDock(icon, Dock.Left);
            row.Children.Add(icon);
            row.Children.Add(new TextBlock
            {
                Text = group, FontSize = 13, FontWeight = selected ? FontWeights.Medium : FontWeights.Normal,
                VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap,
                Foreground = selected ? Brushes.White : Theme.Kit.Brush("Ink"),
            });
            var tile = new Border
            {
                Child = row, Padding = new Thickness(6, 5, 6, 5), Margin = new Thickness(0, 0, 0, 3),
                CornerRadius = new CornerRadius(4), Cursor = Cursors.Hand,
                Background = selected ? new SolidColorBrush(Accent) : Brushes.Transparent,
            };
            // The module title is given as the automation name, so screen readers announce the
            // tile by it.
            AutomationProperties.SetName(tile, group);
            // A per-iteration copy of the id for the click handler below.
            var grp = id;
            tile.MouseLeftButtonUp += (_, _) =>
            {
                // Clicking the open module does nothing, which keeps any inline rename or delete
                // prompt open.
                if (_module == grp) return;
                _module = grp;
                // A pending rename or delete prompt belongs to the preset page, so it is cleared
                // when leaving it.
                _asking = null;
                BuildNav();
                Fill();
            };
            _nav.Children.Add(tile);
        }
    }

    /// <summary>
    /// Rebuilds the current module page from _s and then refreshes the preview. Every rebuild
    /// builds new controls, so previous handlers and typed text are dropped.
    /// </summary>
    private void Fill()
    {
        // Set ignores any change callback raised while the new controls are created with current
        // values, so building a page never feeds back into _s.
        _filling = true;
        // FindIndex gives -1 for an unknown id, which would make the next line throw; _module
        // therefore must be a Modules id.
        var i = Array.FindIndex(Modules, m => m.Id == _module);
        var (_, title, hint, _) = Modules[i];
        var form = new StackPanel { Margin = new Thickness(0, 0, 0, 12) };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        // The badge number is the 1-based module position, the same number the nav tile shows.
        var badge = Badge((i + 1).ToString(CultureInfo.InvariantCulture), 30);
        DockPanel.SetDock(badge, Dock.Left);
        head.Children.Add(badge);
        head.Children.Add(new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(10, 0, 0, 0),
            Children =
            {
                new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.Medium },
                new TextBlock { Text = hint, FontSize = 12, Foreground = Theme.Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap },
            },
        });
        form.Children.Add(head);
        switch (_module)
        {
            case "preset":
                PresetPage(form, i + 1);
                break;
            case "section":
                SectionPage(form, i + 1);
                break;
            case "main":
                MainPage(form, i + 1);
                break;
            case "splice":
                // The splice page gets a ready string number such as "4.1", because it has only
                // one group and builds its group title from it.
                SplicePage(form, $"{i + 1}.1");
                break;
            case "ties":
                TiesPage(form, i + 1);
                break;
            case "dowels":
                DowelsPage(form, i + 1);
                break;
            case "summary":
                SummaryPage(form, i + 1);
                break;
        }
        // The new page replaces the old one in one step before _filling is cleared.
        _form.Content = form;
        _filling = false;
        // Refresh runs after _filling is cleared so the preview reflects the same _s the page
        // shows.
        Refresh();
    }

    /// <summary>เสาตัวอย่าง — เสาที่เลือกใต้จาน "ตัวอย่าง" หรือเสาสาธิตเมื่อยังไม่ได้เลือก.</summary>
    Picked? Sample => (_sample.SelectedItem as SampleItem)?.Picked ?? Demo;

    /// <summary>
    /// Shows a save box for the current settings and a list of stored standards. Each list entry
    /// shows inline rename or delete prompts when _asking names it.
    /// </summary>
    private void PresetPage(StackPanel page, int n)
    {
        // The name field starts with the loaded standard's name, or a label built from shape, main
        // bars and outer ties.
        var name = Theme.Kit.Field(_current?.Name ?? $"เสา {ColumnRebarPlanner.Label(Shape, _s.Main)} ปลอก {_s.Ties.Outer} — ออฟฟิศ", 280);
        // ชื่อ Type อยู่ในกรอบเดียวกับปุ่ม — ปุ่มอยู่ขวา ชื่อกินพื้นที่ที่เหลือ
        var nameRow = new DockPanel();
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        // The name is trimmed before Save, and Save rejects an empty result. A name equal to an
        // existing standard overwrites that standard.
        actions.Children.Add(Small("บันทึกเป็นมาตรฐานใหม่", () => Save(name.Text.Trim(), null), primary: true));
        // Overwriting by Id is offered only while a standard is loaded, so it always targets
        // _current.
        if (_current is { } loaded)
            actions.Children.Add(Small("บันทึกทับ " + loaded.Id, () => Save(name.Text.Trim(), loaded), primary: false));
        DockPanel.SetDock(actions, Dock.Right);
        nameRow.Children.Add(actions);
        var label = new TextBlock { Text = "ชื่อ Type", Width = 64, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Kit.Brush("Mute"), FontSize = 13 };
        DockPanel.SetDock(label, Dock.Left);
        nameRow.Children.Add(label);
        name.HorizontalAlignment = HorizontalAlignment.Stretch;     // กรอกจนถึงปุ่ม
        name.Width = double.NaN;                                    // ยกเลิกความกว้างคงที่ แล้ว Stretch ทำงาน
        nameRow.Children.Add(name);
        var saveFields = new StackPanel();
        saveFields.Children.Add(nameRow);
        saveFields.Children.Add(Note("เก็บที่ " + _folder));
        page.Children.Add(Group($"{n}.1", "บันทึกค่าที่ตั้งตอนนี้", saveFields));
        var list = new StackPanel();
        // An empty library shows a hint instead of rows; the group title then reads (0).
        if (_library.Count == 0)
            list.Children.Add(Note("ยังไม่มีมาตรฐานเสา — ตั้งค่าแล้วบันทึกด้านบน"));
        foreach (var std in _library)
        {
            // The standard whose Id matches _current is shown bold with a thicker accent border.
            var isActive = _current?.Id == std.Id;
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
            var info = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // _asking holds "<Id>:rename" or "<Id>:delete", so at most one row shows an inline
            // prompt at a time.
            if (_asking == std.Id + ":rename")
            {
                var field = Theme.Kit.Field(std.Name, 220);
                var ok = Theme.Kit.Primary("ตกลง");
                ok.Margin = new Thickness(6, 0, 6, 0);
                // A blank trimmed name is ignored. Otherwise a renamed copy with the same Id is
                // stored, which overwrites the file and reloads the list.
                ok.Click += (_, _) => { var t = field.Text.Trim(); if (t.Length == 0) return; Store(std with { Name = t }, $"เปลี่ยนชื่อ {std.Id} แล้ว"); };
                var cancel = Theme.Kit.Link("ยกเลิก");
                cancel.Click += (_, _) => { _asking = null; Fill(); };
                info.Children.Add(field); info.Children.Add(ok); info.Children.Add(cancel);
            }
            else if (_asking == std.Id + ":delete")
            {
                info.Children.Add(new TextBlock { Text = "ลบมาตรฐานนี้?", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
                var yes = Theme.Kit.Danger("ลบ");
                // Deleting clears _current when it was the deleted standard, so the header stops
                // naming it after Reload.
                yes.Click += (_, _) => { ColumnStandards.Delete(_folder, std.Id); if (_current?.Id == std.Id) _current = null; Reload($"ลบมาตรฐาน {std.Id} แล้ว"); };
                var no = Theme.Kit.Link("ไม่");
                no.Margin = new Thickness(6, 0, 0, 0);
                no.Click += (_, _) => { _asking = null; Fill(); };
                info.Children.Add(yes); info.Children.Add(no);
            }
            else
            {
                // Using a standard copies its settings and makes it current. The button is styled
                // as primary only when the standard is not already in use.
                info.Children.Add(Small(isActive ? "ใช้อยู่" : "ใช้", () =>
                {
                    _s = std.Settings;
                    _current = std;
                    ShowLoaded();
                    SetStatus($"โหลด {std.Id} — {std.Name} แล้ว", false);
                    Fill();
                    SettingsChanged?.Invoke();
                }, !isActive));
                // The copy gets a fresh Id from NewId over the current library and a "(สำเนา)"
                // suffix, then goes through Store like any save.
                info.Children.Add(Small("คัดลอก", () => Store(std with { Id = Obtalix.Core.Rebar.ColumnStandards.NewId(_library), Name = std.Name + " (สำเนา)" }, $"คัดลอก {std.Id} แล้ว"), false));
                // Rename and delete first set _asking and rebuild the page, so the prompt replaces
                // this row's buttons.
                info.Children.Add(Small("เปลี่ยนชื่อ", () => { _asking = std.Id + ":rename"; Fill(); }, false));
                var del = Theme.Kit.Delete("ลบ " + std.Name, 18);
                del.Margin = new Thickness(6, 0, 0, 0);
                del.Click += (_, _) => { _asking = std.Id + ":delete"; Fill(); };
                info.Children.Add(del);
            }
            DockPanel.SetDock(info, Dock.Right);
            row.Children.Add(info);
            var faces = new Border
            {
                Child = ColumnRebarPictures.Faces(std.Settings.Main.Nb, std.Settings.Main.Nh, 40),
                Margin = new Thickness(0, 0, 10, 0),
            };
            DockPanel.SetDock(faces, Dock.Left);
            row.Children.Add(faces);
            var meta = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            meta.Children.Add(new TextBlock { Text = std.Id + " · " + std.Name, FontSize = 13, FontWeight = isActive ? FontWeights.Medium : FontWeights.Normal, TextTrimming = TextTrimming.CharacterEllipsis });
            meta.Children.Add(new TextBlock { Text = Summary(std.Shape, std.Settings), FontSize = 11.5, Foreground = Theme.Kit.Brush("Mute"), TextTrimming = TextTrimming.CharacterEllipsis });
            row.Children.Add(meta);
            list.Children.Add(new Border
            {
                Child = row, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4),
                CornerRadius = new CornerRadius(4),
                BorderBrush = isActive ? new SolidColorBrush(Accent) : Theme.Kit.Brush("Line"),
                BorderThickness = new Thickness(isActive ? 2 : 1),
                Background = Brushes.White,
            });
        }
        // The group title carries the library count, e.g. "(3)".
        page.Children.Add(Group($"{n}.2", $"มาตรฐานในคลัง ({_library.Count})", list));
    }

    /// <summary>
    /// Shows the sample's section drawing and dimensions, a per-size breakdown of all picked
    /// columns, and three cover dropdowns that override per-column covers.
    /// </summary>
    private void SectionPage(StackPanel page, int n)
    {
        var dims = new StackPanel();
        {
            // The sample's dimensions come straight from its model column, so they show before any
            // cover override.
            var col = Sample?.Column;
            if (col is not null)
            {
                dims.Children.Add(Row("หน้าตัด", Value(col.Shape == CrShape.Round ? $"วงกลม Ø {col.B:0} มม." : $"สี่เหลี่ยม B {col.B:0} × H {col.H:0} มม.")));
                dims.Children.Add(Row("ความสูง", Value($"{col.Height:0} มม.")));
            }
            dims.Children.Add(Row("เสาที่เลือก", Value($"{_picked.Count} ต้น" + (_footings > 0 ? $" · ฐานราก {_footings} ฐาน" : ""))));
            // Picked columns are grouped by the formatted size text, and each group lists its
            // distinct heights. For example, four 400×400 columns of 3000 and 3500 give "• 400×400
            // — 4 ต้น (สูง 3000 / 3500)".
            foreach (var g in _picked.GroupBy(p => p.Column.Shape == CrShape.Round ? $"กลม Ø{p.Column.B:0}" : $"{p.Column.B:0}×{p.Column.H:0}"))
                dims.Children.Add(new TextBlock { Text = $"• {g.Key} — {g.Count()} ต้น (สูง {string.Join(" / ", g.Select(p => p.Column.Height.ToString("0", CultureInfo.InvariantCulture)).Distinct())})", FontSize = 12.5, Margin = new Thickness(4, 3, 0, 0) });
            dims.Children.Add(Note("หน้าตัดอ่านจากเสาในโมเดลเอง · เหล็กคำนวณตามขนาดและความสูงของเสาแต่ละต้น ชุดเหล็กเดียวกันใช้ได้ทุกขนาด · เสา L / T รุ่นต่อไป"));
        }
        var leftSection = new StackPanel();
        leftSection.Children.Add(SectionDrawing());
        leftSection.Children.Add(dims);
        page.Children.Add(Group($"{n}.1", "รูปหน้าตัด", leftSection));

        // The sample's own covers label the "per column" entry of each dropdown.
        var c = Sample?.Column;
        var covers = _s.Covers;
        var fields = new StackPanel();
        // Each dropdown stores a cover type name or null. Null means each column keeps its own
        // cover when Covered applies _s.
        fields.Children.Add(Row("cs ด้านข้าง", CoverBox(c?.CoverSide, covers.Side,
            v => Set(_s with { Cover = _s.Covers with { Side = v } }))));
        fields.Children.Add(Row("ct ด้านบน", CoverBox(c?.CoverTop, covers.Top,
            v => Set(_s with { Cover = _s.Covers with { Top = v } }))));
        fields.Children.Add(Row("cb ด้านล่าง", CoverBox(c?.CoverBottom, covers.Bottom,
            v => Set(_s with { Cover = _s.Covers with { Bottom = v } }))));
        fields.Children.Add(Note("Cover วัดจากผิวคอนกรีตถึงผิวเหล็กปลอก · เหล็กยืนอยู่ถัดเข้าไป = Cover + ปลอก + ครึ่งเหล็กยืน · เหล็กทุกเส้นผูกกับ Cover ของเสา (แก้ Cover ภายหลัง เหล็กขยับตาม)"));
        page.Children.Add(Group($"{n}.2", "ระยะหุ้มคอนกรีต", fields));
    }

    /// <summary>รูปหน้าตัดผังเหล็กเดียวกับสรุป — ระยะ cs/ct/cb แบบมาตรฐาน.</summary>
    private UIElement SectionDrawing()
    {
        // Draws the sample's rectangular section with the main bars planned from _s, so the
        // picture follows bar count, size and covers.
        var raw = Sample;
        if (raw is null) return new Border();
        // Cover overrides from _s are applied first, so the bar positions use the chosen covers.
        var col = Covered(raw.Column);
        if (col.Shape == CrShape.Round)
            // เสากลมยังใช้รูปนิ่ง
            return ColumnRebarPictures.Category("section", 160);
        // A full plan is made for the sample, and only its main bars are used here.
        var plan = ColumnRebarPlanner.Plan(col, _s, raw.Place);
        var mid = col.Height / 2;
        var dots = plan.Mains.Select(b =>
        {
            // For each main bar, the point whose Z lies closest to mid-height is taken, so end
            // bends or laps do not move the dot.
            var p = b.Points.OrderBy(q => Math.Abs(q.Z - mid)).First();
            // Y is shifted by half of H before drawing. For example, in a 300-deep column a point
            // at Y = -110 is drawn at 40.
            return new RebarSection.Dot(p.X, p.Y + col.H / 2, b.D);
        });
        // The side cover is passed for all three cover arguments, and the outer tie diameter gives
        // the tie outline. The two last labels mark both sides "cs".
        return RebarSection.Draw(col.B, col.H, col.CoverSide, col.CoverSide, col.CoverSide,
            _s.Ties.Outer.D, dots, "B", "H", 330, 280, "cs", "cs");
    }

    /// <summary>
    /// Edits main bar size and count and both bar ends. Count changes rebuild the page, because the
    /// total label, ratio and face picture depend on them.
    /// </summary>
    private void MainPage(StackPanel page, int n)
    {
        var m = _s.Main;
        var p = new StackPanel();
        // Main bars are limited to bar types of Kind "DB", plus the current bar if it is of
        // another kind.
        p.Children.Add(Row("ขนาดเหล็ก", BarBox("DB", m.Bar, b => Set(_s with { Main = _s.Main with { Bar = b } }, rebuild: true))));
        // A round column takes a single total count with a minimum of 4. Typed values are
        // truncated, so 3.7 becomes 3 and is then raised to 4.
        if (Shape == CrShape.Round)
            p.Children.Add(Row("จำนวน", Num(m.Count, "เส้น", v => Set(_s with { Main = _s.Main with { Count = Math.Max(4, (int)v) } }, rebuild: true), width: 110)));
        else
        {
            // Rectangular columns take bars per face; each face keeps at least 2 bars (one per
            // corner), so typing 1 stores 2.
            p.Children.Add(Row("n_b (ด้าน B)", Num(m.Nb, "เส้น", v => Set(_s with { Main = _s.Main with { Nb = Math.Max(2, (int)v) } }, rebuild: true), width: 110)));
            p.Children.Add(Row("n_h (ด้าน H)", Num(m.Nh, "เส้น", v => Set(_s with { Main = _s.Main with { Nh = Math.Max(2, (int)v) } }, rebuild: true), width: 110)));
        }
        // Shows the count label and the steel ratio from Ratio, rounded to two decimals.
        p.Children.Add(Row("รวม", Value($"{ColumnRebarPlanner.Label(Shape, m)}  ·  ρ ≈ {Ratio(m):0.00}%")));
        // A round column shows a fixed section picture; a rectangle shows the n_b and n_h diagram.
        page.Children.Add(Group($"{n}.1", "ขนาดและจำนวนเหล็กยืน", p,
            Shape == CrShape.Round ? ColumnRebarPictures.Category("section", 96) : FacesNamed(m.Nb, m.Nh),
            "แปลนจัดเหล็กยืน"));

        var ends = new StackPanel();
        // The page is rebuilt only when the end kind changes, because that adds or removes the
        // length field. A length change alone only refreshes the preview.
        ends.Children.Add(Row("ปลายบน", EndChoice(true, m.Top, m.TopD,
            (e, d) => Set(_s with { Main = _s.Main with { Top = e, TopD = d } }, rebuild: e != _s.Main.Top))));
        ends.Children.Add(Row("ปลายล่าง", EndChoice(false, m.Bottom, m.BottomD,
            (e, d) => Set(_s with { Main = _s.Main with { Bottom = e, BottomD = d } }, rebuild: e != _s.Main.Bottom))));
        // The depth into the footing is asked for only when the bottom end bends into the base.
        if (m.Bottom == CrEnd.Bend)
            ends.Children.Add(Row("ลึกลงฐาน", Num(m.BottomDepth, "มม.", v => Set(_s with { Main = _s.Main with { BottomDepth = v } }),
                width: 110)));
        ends.Children.Add(Note("ปลายบน = บนสุดของเสาที่เลือกซ้อนกัน · ปลายล่าง = ล่างสุด · ระหว่างเสาที่ซ้อนกันใช้การต่อทาบ (05)"));
        page.Children.Add(Group($"{n}.2", "รายละเอียดปลายเหล็กยืน", ends));
    }

    /// <summary>
    /// Edits where main bars are joined and how. A continuous mode shows only a note and returns
    /// early, so the kind, coupler and lap fields appear only for spliced modes.
    /// </summary>
    private void SplicePage(StackPanel page, string number)
    {
        var s = _s.Lap;
        // Main bar diameter used to turn the lap and crank values from multiples of d into
        // millimetres.
        var bar = _s.Main.Bar.D;

        var where = new StackPanel();
        // Any mode other than Continuous or MidSpan is shown as the "floor" tile, and picking a
        // tile rebuilds the page because the fields below depend on the mode.
        var mode = new KitSwitch(
            [
                ("cont", Tile(ColumnRebarPictures.SpliceAt("cont", 40), "ไม่แบ่งชั้น (ยาวตลอด)")),
                ("floor", Tile(ColumnRebarPictures.SpliceAt("floor", 40), "แบ่งชั้น")),
                ("mid", Tile(ColumnRebarPictures.SpliceAt("mid", 40), "กลางช่วง")),
            ],
            s.Mode == CrSpliceMode.Continuous ? "cont" : s.Mode == CrSpliceMode.MidSpan ? "mid" : "floor",
            k => Set(_s with { Splice = _s.Lap with { Mode = k == "cont" ? CrSpliceMode.Continuous
                : k == "mid" ? CrSpliceMode.MidSpan : CrSpliceMode.AtFloor } }, rebuild: true));
        where.Children.Add(Row("ตำแหน่งต่อ", mode.Element));
        // With continuous bars there is nothing to splice, so the method stops after the note and
        // picture.
        if (s.Mode == CrSpliceMode.Continuous)
        {
            where.Children.Add(Note("เหล็กยืนเส้นเดียวจากล่างสุดถึงบนสุดของเสาที่เลือกซ้อนกัน (อยู่ในเสาต้นล่างสุด) · ปลายบนและล่างตาม 4.2 (เหล็กยืน)"));
            page.Children.Add(Group(number, "การต่อทาบแบ่งชั้น", where, ColumnRebarPictures.SpliceAt("cont", 96), "ยาวตลอด"));
            return;
        }
        // Kinds other than Straight or Coupler show as "cranked". Each pick rebuilds the page to
        // swap the lap and slope fields.
        var way = new KitSwitch(
            [
                ("straight", Tile(ColumnRebarPictures.LapKind("straight", 40), "แบบตรง")),
                ("cranked", Tile(ColumnRebarPictures.LapKind("cranked", 40), "แบบเยื้องเข้า")),
                ("coupler", Tile(ColumnRebarPictures.LapKind("coupler", 40), "แบบ Coupler")),
            ],
            s.Kind == CrLapKind.Straight ? "straight" : s.Kind == CrLapKind.Coupler ? "coupler" : "cranked",
            k => Set(_s with { Splice = _s.Lap with { Kind = k == "straight" ? CrLapKind.Straight
                : k == "coupler" ? CrLapKind.Coupler : CrLapKind.Cranked } }, rebuild: true));
        where.Children.Add(Row("ประเภทการต่อ", way.Element));
        // Coupler joints get a type dropdown plus a button that asks the host to load a coupler
        // family.
        if (s.Kind == CrLapKind.Coupler)
        {
            // A stored coupler name that is not in the current list shows as the automatic sleeve
            // entry.
            var chosen = s.Coupler is { } k2 && _couplers.Contains(k2) ? k2
                : "Coupler Sleeve ตามขนาดเหล็ก (สร้างให้อัตโนมัติ)";
            // The automatic entry always comes first, followed by each known coupler type.
            var items = new List<string> { "Coupler Sleeve ตามขนาดเหล็ก (สร้างให้อัตโนมัติ)" };
            items.AddRange(_couplers);
            var box = Theme.Kit.Dropdown(items, chosen, 330);
            // Choosing the automatic entry stores null, while any other entry stores its type
            // name.
            box.SelectionChanged += (_, _) =>
            {
                var picked = box.SelectedItem as string;
                // ค่าอัตโนมัติเท่ากับ null — จะได้ Sleeve ต่อขนาดเหล็กเสมอ
                Set(_s with { Splice = _s.Lap with { Coupler = picked != null && picked != "Coupler Sleeve ตามขนาดเหล็ก (สร้างให้อัตโนมัติ)" ? picked : null } });
            };
            var load = Small("โหลด Family…", () => LoadCoupler?.Invoke(), false);
            var line = new StackPanel { Orientation = Orientation.Horizontal };
            line.Children.Add(box);
            line.Children.Add(load);
            where.Children.Add(Row("แฟมิลี่ Coupler", line));
        }
        // Straight and cranked joints need a lap length, entered in multiples of the main bar
        // diameter.
        if (s.Kind != CrLapKind.Coupler)
        {
            var lapLine = new StackPanel { Orientation = Orientation.Horizontal };
            lapLine.Children.Add(Num(s.LapD, "d", v => Set(_s with { Splice = _s.Lap with { LapD = v } }, rebuild: true), width: 110));
            // The millimetre figure is LapD × d: for example 45d with a 20 mm bar shows "= 900
            // มม.".
            lapLine.Children.Add(new TextBlock { Text = $"  = {s.LapD * bar:0} มม. ({_s.Main.Bar})", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Kit.Brush("Mute") });
            where.Children.Add(Row("ความยาวต่อทาบ", lapLine));
        }
        // Only cranked laps take a slope.
        if (s.Kind == CrLapKind.Cranked)
        {
            // "1 : N" = เยื้องเข้า 1 ต่อ สูงขึ้น N
            var slope = new StackPanel { Orientation = Orientation.Horizontal };
            slope.Children.Add(new TextBlock { Text = "1 : ", VerticalAlignment = VerticalAlignment.Center });
            slope.Children.Add(Num(s.Crank, "", v => Set(_s with { Splice = _s.Lap with { Crank = v } }, rebuild: true), width: 110));
            // The offset equals one bar diameter and the rise is Crank × d. For example, 1 : 6
            // with a 20 mm bar shows an offset of 20 and a rise of 120.
            slope.Children.Add(new TextBlock { Text = $"  เยื้องเข้า {bar:0} มม. ยกขึ้น {s.Crank * bar:0} มม.", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Kit.Brush("Mute") });
            where.Children.Add(Row("Slope การเยื้อง", slope));
        }
        where.Children.Add(Note(s.Kind == CrLapKind.Coupler
            ? "เหล็กชนกันที่รอยต่อ ใส่ Coupler ที่เลือก (ไม่เลือก = สร้าง Coupler Sleeve ให้ ขนาดตามตารางผู้ผลิต: DB16 ØD 27 · Lc 40 · Lt 20 … DB40 ØD 60 · Lc 90 · Lt 45) · ต่อกับเสาที่เลือกซ้อนอยู่ข้างบน"
            : "ต่อกับเสาที่เลือกซ้อนอยู่ข้างบน (เลือกหลายชั้นพร้อมกัน) · เสาบนสุดใช้ปลายบนตาม 4.2 (เหล็กยืน) · เหล็กข้ออ้อยทาบรับแรงดึง 45d · รับแรงอัด 30d — 45d เป็นค่าตั้งต้น"));
        // The picture caption shows "Coupler" for sleeves, or the lap length such as "ระยะทาบ
        // 45d".
        page.Children.Add(Group(number, "การต่อทาบแบ่งชั้น", where, ColumnRebarPictures.Lap(110),
            s.Kind == CrLapKind.Coupler ? "Coupler" : $"ระยะทาบ {s.LapD:0}d"));
    }

    /// <summary>
    /// Edits tie spacing either as one zone over the whole height or as top, middle and bottom
    /// zones, laid out as a five-column grid with one row per zone.
    /// </summary>
    private void TiesPage(StackPanel page, int n)
    {
        var ties = _s.Ties;
        var form = new StackPanel();

        // Switching between uniform and zoned spacing rebuilds the page, because the number of
        // rows changes.
        var style = new KitSwitch(
            [
                ("uniform", Tile(ColumnRebarPictures.Category("main", 46), "ตลอดความยาว")),
                ("zoned", Tile(ColumnRebarPictures.Category("ties", 46), "แบ่งช่วง")),
            ],
            ties.Mode == CrTieMode.Uniform ? "uniform" : "zoned",
            k => Set(_s with { Ties = _s.Ties with { Mode = k == "uniform" ? CrTieMode.Uniform : CrTieMode.Zoned } }, rebuild: true));
        form.Children.Add(Row("การจัดระยะ", style.Element));

        // หนึ่งช่วง = รูปแบบ ขนาด ระยะช่วง ระยะห่าง
        var grid = new Grid { Margin = new Thickness(0, 4, 0, 0) };
        // Fixed widths for the zone, pattern, bar, length and spacing columns.
        foreach (var w in new[] { 62.0, 120, 96, 100, 100 })
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        // Places an element in the grid, adding Auto rows as needed so rows can be filled in any
        // order.
        void Cell(int row, int col, UIElement e)
        {
            while (grid.RowDefinitions.Count <= row)
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            if (e is FrameworkElement fe) { fe.Margin = new Thickness(0, 3, 6, 3); fe.VerticalAlignment = VerticalAlignment.Center; fe.HorizontalAlignment = HorizontalAlignment.Left; }
            Grid.SetRow(e, row); Grid.SetColumn(e, col);
            grid.Children.Add(e);
        }
        // Row 0 holds the column headers, so zone rows start at 1.
        foreach (var (h, col) in new[] { ("ช่วง", 0), ("รูปแบบปลอก", 1), ("ขนาดเหล็ก", 2), ("ระยะช่วง", 3), ("ระยะห่างสูงสุด", 4) })
            Cell(0, col, Theme.Kit.Label(h));
        (string Name, CrTieZone Zone, Func<CrTieZone, CrTies> Set, bool Cut)[] rows = ties.Mode == CrTieMode.Uniform
            ? [("ตลอด", ties.All, z => _s.Ties with { All = z }, false)]
            : [("ช่วงบน", ties.Top, z => _s.Ties with { Top = z }, true), ("ช่วงกลาง", ties.Middle, z => _s.Ties with { Middle = z }, false), ("ช่วงล่าง", ties.Bottom, z => _s.Ties with { Bottom = z }, true)];
        var r = 1;
        // Each row carries a function that puts an edited zone back into the ties. Top and bottom
        // ("Cut") have their own length, and the middle takes whatever height remains.
        foreach (var (name, host, set, cut) in rows)
        {
            Cell(r, 0, new TextBlock { Text = name, Foreground = Theme.Kit.Brush("Mute"), FontSize = 13 });
            // รูปแบบ — เสากลมมีแค่ปลอกเดี่ยว
            var pattern = Shape == CrShape.Round ? "single" : host.Pattern switch { CrTiePattern.TwoTies => "two", CrTiePattern.Diamond => "diamond", _ => "single" };
            Cell(r, 1, PatternPicker(pattern, Shape == CrShape.Round, v =>
            {
                var kind = v switch { "two" => CrTiePattern.TwoTies, "diamond" => CrTiePattern.Diamond, _ => CrTiePattern.Single };
                // The zone is read again from the current _s through ZoneName before it is
                // changed. Earlier edits to the same row that did not rebuild the page, such as
                // spacing, are therefore kept.
                Set(_s with { Ties = set(_s.Ties.Of(ZoneName(name)) with { Pattern = kind }) }, rebuild: true);
            }));
            // Tie bars are not filtered by kind, so every bar type is offered.
            var bar = BarBox(null, host.Bar, b => Set(_s with { Ties = set(_s.Ties.Of(ZoneName(name)) with { Bar = b }) }));
            bar.Width = 88;                                       // คุมกว้างให้พอดีคอลัมน์
            Cell(r, 2, bar);
            // Only the top and bottom rows get a length field; the others state that they cover
            // the whole height or the remainder.
            Cell(r, 3, cut
                ? Num(host.Length, "มม.", v => Set(_s with { Ties = set(_s.Ties.Of(ZoneName(name)) with { Length = v }) }), width: 92)
                : new TextBlock { Text = ties.Mode == CrTieMode.Uniform ? "ทั้งต้น" : "ที่เหลือ", Foreground = Theme.Kit.Brush("Mute"), FontSize = 13 });
            // Spacing edits only refresh the preview, so focus stays in the field while typing.
            Cell(r, 4, Num(host.Spacing, "มม.", v => Set(_s with { Ties = set(_s.Ties.Of(ZoneName(name)) with { Spacing = v }) }), width: 92));
            r++;
        }
        form.Children.Add(grid);
        form.Children.Add(Note("ปลอกเส้นแรกและเส้นสุดท้ายห่างผิวคอนกรีตเท่า Cover · แต่ละช่วงกระจายเท่ากันไม่เกินระยะที่ตั้ง · เหล็กยืนอยู่ในปลอกเส้นที่ใหญ่สุด · ขอ 135°"));
        page.Children.Add(Group($"{n}.1", "การจัดระยะเหล็กปลอก", form));
    }

    /// <summary>
    /// Builds a read-only summary of the settings, a separate large preview of the sample, detail
    /// pictures, and a bar list over every picked column.
    /// </summary>
    private void SummaryPage(StackPanel page, int n)
    {
        var s = _s;   // ค่าปัจจุบัน — ตัวแปรปิดใน lambda

        // ตารางสรุปการตั้งค่า
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Each row is a label and text pair, later placed into a two-column grid in list order.
        var rows = new List<(string Key, string Value)> { ("เสาที่เลือก", $"{_picked.Count} ต้น" + (_footings > 0 ? $" · ฐานราก {_footings} ฐาน" : "")) };
        rows.Add(("เหล็กยืน", $"{ColumnRebarPlanner.Label(Shape, s.Main)} · ปลายบน {EndName(s.Main.Top, true, s.Main.TopD)} · ปลายล่าง {EndName(s.Main.Bottom, false, s.Main.BottomD)}"));
        // Continuous bars show one phrase; other modes show the position followed by the joint
        // type and its lap or slope.
        rows.Add(("การต่อทาบ", s.Lap.Mode == CrSpliceMode.Continuous ? "ไม่แบ่งชั้น (ยาวตลอด)"
            : (s.Lap.Mode == CrSpliceMode.MidSpan ? "กลางช่วง" : "แบ่งชั้น") + " · " + (s.Lap.Kind == CrLapKind.Straight ? $"แบบตรง ทาบ {s.Lap.LapD:0}d" : s.Lap.Kind == CrLapKind.Coupler ? "Coupler " + (s.Lap.Coupler ?? "Sleeve ตามขนาดเหล็ก") : $"แบบเยื้องเข้า 1:{s.Lap.Crank:0} ทาบ {s.Lap.LapD:0}d")));
        // Uniform ties give one row, zoned ties three. A length is added only for the top and
        // bottom zones when it is above zero.
        foreach (var (zone, name) in s.Ties.Mode == CrTieMode.Uniform ? new[] { (s.Ties.All, "ปลอกตลอด") } : new[] { (s.Ties.Top, "ปลอกช่วงบน"), (s.Ties.Middle, "ปลอกช่วงกลาง"), (s.Ties.Bottom, "ปลอกช่วงล่าง") })
            rows.Add((name, $"{PatternName(zone.Pattern)} {zone.Bar} @{zone.Spacing:0}" + (zone.Length > 0 && (name == "ปลอกช่วงบน" || name == "ปลอกช่วงล่าง") ? $" ยาว {zone.Length:0}" : "")));
        // Dowels show "ไม่ใช้" when off; otherwise they show bar, leg kind, leg length, an
        // optional hook angle and the lap.
        rows.Add(("เหล็กเดือย", !s.Dowels.On ? "ไม่ใช้" : $"{s.DowelBar} ขาพับ{(s.Dowels.Leg == CrDowelLeg.Diagonal ? "แทยงมุม" : "ตรง")} {s.Dowels.LegD:0}d" + (s.Dowels.Hook > 0 ? $" · Hook ปลายล่าง {s.Dowels.Hook:0}°" : "") + $" · ทาบ {s.Dowels.LapD:0}d"));
        // Each pair gets its own Auto row, with the label in column 0 and the value in column 1.
        for (var i = 0; i < rows.Count; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var key = new TextBlock { Text = rows[i].Key, Foreground = Theme.Kit.Brush("Mute"), FontSize = 13, Margin = new Thickness(0, 2, 0, 2) };
            var val = Value(rows[i].Value);
            val.Margin = new Thickness(0, 2, 0, 2);
            Grid.SetRow(key, i); Grid.SetRow(val, i); Grid.SetColumn(val, 1);
            grid.Children.Add(key);
            grid.Children.Add(val);
        }
        page.Children.Add(Group($"{n}.1", "สรุปการตั้งค่า", grid));

        // พรีวิวของเสาตัวอย่าง
        var plan = new ColumnRebarPreview();
        // A second preview object used only on this page; the side preview keeps running
        // separately.
        plan.Element.Height = 520;      // สูงกว่ากรอบเล็กน้อย — เห็นเหล็กชัด
        // The sample falls back to Demo, so the summary draws a column even before any column is
        // picked.
        var sample = Sample;
        if (sample is not null)
            plan.Show(ColumnRebarPlanner.Plan(Covered(sample.Column), s, sample.Place), null, sample.Title);
        else
            plan.Show(null, null, "ยังไม่ได้เลือกเสา");
        page.Children.Add(Group($"{n}.2", "รูปด้าน · หน้าตัด (แปลนเหล็ก)", plan.Element));

        // รูปรายละเอียด — ภาพนิ่ง ไม่ใช้พรีวิว 3D
        var details = new WrapPanel();
        // Adds a 120 px wide card with a scaled picture and a caption to the detail wrap panel.
        void Card(UIElement picture, string caption)
        {
            var card = new StackPanel { Width = 120, Margin = new Thickness(0, 0, 10, 8) };
            card.Children.Add(new Border { Background = Brushes.White, BorderBrush = Theme.Kit.Brush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(8), Height = 110, Child = new Viewbox { Child = picture } });
            card.Children.Add(new TextBlock { Text = caption, FontSize = 11.5, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) });
            details.Children.Add(card);
        }
        // The face diagram appears only for rectangular columns.
        if (Shape == CrShape.Rect)
            Card(FacesNamed(s.Main.Nb, s.Main.Nh), "แปลนจัดเหล็กยืน " + ColumnRebarPlanner.Label(Shape, s.Main));
        // One card per distinct tie pattern in use. For example, zones using single, single and
        // two ties give two cards.
        foreach (var p in (s.Ties.Mode == CrTieMode.Uniform ? new[] { s.Ties.All } : new[] { s.Ties.Top, s.Ties.Middle, s.Ties.Bottom }).Select(z => z.Pattern).Distinct())
            Card(ColumnRebarPictures.CrossKind(p == CrTiePattern.TwoTies ? "two" : p == CrTiePattern.Diamond ? "diamond" : "single", 90), PatternName(p) + " ขอ 135°");
        // Continuous bars have no joint, so no lap card is shown. The lap card shows LapD × d,
        // e.g. 45d with a 16 mm bar reads 720 มม.
        if (s.Lap.Mode != CrSpliceMode.Continuous)
            Card(s.Lap.Kind == CrLapKind.Coupler ? ColumnRebarPictures.LapKind("coupler", 90) : ColumnRebarPictures.Lap(90),
                s.Lap.Kind == CrLapKind.Coupler ? "รอยต่อ Coupler" : $"ต่อทาบ {s.Lap.LapD:0}d = {s.Lap.LapD * s.Main.Bar.D:0} มม.");
        // The dowel leg length is LegD × the dowel bar diameter.
        if (s.Dowels.On)
            Card(ColumnRebarPictures.DowelL(90), $"เหล็กเดือย ขาพับ {s.Dowels.LegD * s.DowelBar.D:0} มม.");
        page.Children.Add(Group($"{n}.3", "ดีเทล", details));

        // รายการเหล็กของเสาทุกต้นที่เลือก
        var bom = ColumnRebarSummary.Bars(_picked.Select(x => ColumnRebarPlanner.Plan(Covered(x.Column), s, x.Place)).ToList());
        // The bar list is planned from every picked column with the cover overrides applied, then
        // combined by ColumnRebarSummary.Bars. With no picked columns, only the headers and the
        // total row appear.
        var table = new Grid();
        foreach (var w in new[] { 150.0, 60, 60, 80, 90, 90 })
            table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w) });
        void Cell(int row, int col, string text, bool head = false)
        {
            while (table.RowDefinitions.Count <= row)
                table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tb = new TextBlock
            {
                Text = text, FontSize = 12.5, Margin = new Thickness(0, 3, 6, 3),
                Foreground = head ? Theme.Kit.Brush("Mute") : Theme.Kit.Brush("Ink"),
                TextAlignment = col == 0 ? TextAlignment.Left : TextAlignment.Right,
            };
            Grid.SetRow(tb, row); Grid.SetColumn(tb, col);
            table.Children.Add(tb);
        }
        // Six columns: name, size, count, length per bar, total length and weight; numbers are
        // right-aligned.
        var headers = new[] { "รายการ", "ขนาด", "จำนวน", "ยาว/เส้น ม.", "ยาวรวม ม.", "น้ำหนัก กก." };
        for (var h = 0; h < headers.Length; h++)
            Cell(0, h, headers[h], head: true);
        {
            var r = 1;
            // Lengths use two decimals and weights one, always formatted with invariant culture.
            foreach (var l in bom)
            {
                Cell(r, 0, l.Name);
                Cell(r, 1, l.Size);
                Cell(r, 2, l.Count.ToString(CultureInfo.InvariantCulture));
                Cell(r, 3, l.Each.ToString("0.00", CultureInfo.InvariantCulture));
                Cell(r, 4, l.Total.ToString("0.00", CultureInfo.InvariantCulture));
                Cell(r, 5, l.Kg.ToString("0.0", CultureInfo.InvariantCulture));
                r++;
            }
            // The last row sums the line weights; the other totals are left blank.
            Cell(r, 0, "รวม", head: true); Cell(r, 5, bom.Sum(l => l.Kg).ToString("0.0", CultureInfo.InvariantCulture), head: true);
            var bomBody = new StackPanel();
            bomBody.Children.Add(table);
            bomBody.Children.Add(Note("ความยาวตามแนวกึ่งกลางเหล็ก · ปลอกรวมขอ 135° สองข้าง · น้ำหนัก 0.00617·d² กก./ม. · เสาทุกต้นที่เลือก"));
            page.Children.Add(Group($"{n}.4", $"รายการเหล็ก ({_picked.Count} ต้น)", bomBody));
        }
    }

    /// <summary>
    /// Returns a copy of the column with each cover replaced by the chosen cover type's value. Any
    /// side without a chosen or known type keeps the column's own cover.
    /// </summary>
    private CrColumn Covered(CrColumn c)
    {
        return c with
        {
            CoverSide = CoverMm(_s.Covers.Side) ?? c.CoverSide,
            CoverTop = CoverMm(_s.Covers.Top) ?? c.CoverTop,
            CoverBottom = CoverMm(_s.Covers.Bottom) ?? c.CoverBottom,
        };
    }

    /// <summary>
    /// Pattern names used on the summary page; any pattern other than TwoTies or Diamond is called
    /// a single tie.
    /// </summary>
    private static string PatternName(CrTiePattern p)
        => p == CrTiePattern.TwoTies ? "ปลอกสองวง" : p == CrTiePattern.Diamond ? "ปลอกเพชร" : "ปลอกเดี่ยว";

    /// <summary>
    /// Ends are labelled with their length in d for lap and bend. For example, a bottom bend of 12
    /// reads "งอเข้าฐาน 12d"; any other end reads "ชน Cover".
    /// </summary>
    private static string EndName(CrEnd e, bool top, double d)
        => e == CrEnd.Lap ? (top ? "ยื่นขึ้น " : "ยื่นลง ") + $"{d:0}d" : e == CrEnd.Bend ? (top ? "งอเข้า " : "งอเข้าฐาน ") + $"{d:0}d" : "ชน Cover";

    /// <summary>แผงแสดง n_b n_h — ตัวเลขสีแดงเน้นจำนวนเหล็กแต่ละด้าน.</summary>
    static UIElement FacesNamed(int nb, int nh)
    {
        // A 2×2 grid: the n_b label sits above the picture and the rotated n_h label to its left,
        // with the top-left cell left empty.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var red = new SolidColorBrush(Color.FromRgb(0xD0, 0x45, 0x3A));
        var topLabel = new TextBlock { Text = $"n_b = {nb}", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = red, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 2) };
        // The LayoutTransform rotates the label by -90°, so it reads upward and lines up with the
        // H face.
        var leftLabel = new TextBlock { Text = $"n_h = {nh}", FontSize = 13, FontWeight = FontWeights.Medium, Foreground = red, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0), LayoutTransform = new System.Windows.Media.RotateTransform(-90) };
        var pic = ColumnRebarPictures.Faces(nb, nh, 100);
        Grid.SetColumn(topLabel, 1); Grid.SetRow(leftLabel, 1); Grid.SetRow(pic, 1); Grid.SetColumn(pic, 1);
        grid.Children.Add(topLabel); grid.Children.Add(leftLabel); grid.Children.Add(pic);
        return grid;
    }

    /// <summary>
    /// Maps a tie row label to the zone key used by Ties.Of; any other label, such as the uniform
    /// row's, becomes "ตลอด".
    /// </summary>
    private static string ZoneName(string row) => row switch { "ช่วงบน" => "บน", "ช่วงกลาง" => "กลาง", "ช่วงล่าง" => "ล่าง", _ => "ตลอด" };

    /// <summary>รูปแบบปลอก — คลิกแล้วเลือกจาก 3 แบบ (เดี่ยว / สองวง / เพชร).</summary>
    private static FrameworkElement PatternPicker(string key, bool roundOnly, Action<string> pick)
    {
        // Picker keys and names match PatternName: "two", "diamond", and single for anything else.
        string Name(string m) => m == "two" ? "ปลอกสองวง" : m == "diamond" ? "ปลอกเพชร" : "ปลอกเดี่ยว";
        var line = new StackPanel { Orientation = Orientation.Horizontal };
        line.Children.Add(ColumnRebarPictures.CrossKind(key, 26));
        line.Children.Add(new TextBlock { Text = Name(key), FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 4, 0) });
        line.Children.Add(new TextBlock { Text = "▾", FontSize = 11, Foreground = Theme.Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center });
        var box = new Border { Child = line, Padding = new Thickness(5, 3, 6, 3), CornerRadius = new CornerRadius(4), Background = Brushes.White, BorderBrush = Theme.Kit.Brush("Line"), BorderThickness = new Thickness(1), Cursor = Cursors.Hand, ToolTip = "คลิกเลือกรูปแบบปลอก" };
        AutomationProperties.SetName(box, "รูปแบบปลอก: " + Name(key));
        var tray = new StackPanel { Orientation = Orientation.Horizontal };
        // The popup opens below the box, and StaysOpen false closes it on any click outside.
        var popup = new Popup { PlacementTarget = box, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true };
        popup.Child = new Border { Child = tray, Background = Brushes.White, BorderBrush = Theme.Kit.Brush("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4), Padding = new Thickness(6), Margin = new Thickness(0, 4, 0, 0) };
        // All three patterns are always shown. For round columns the two non-single tiles are
        // dimmed to 0.4 and do nothing when clicked.
        foreach (var m in new[] { "single", "two", "diamond" })
        {
            var selected = m == key;
            var enabled = !roundOnly || m == "single";
            var card = new StackPanel { Width = 74 };
            card.Children.Add(ColumnRebarPictures.CrossKind(m, 54));
            card.Children.Add(new TextBlock { Text = Name(m), FontSize = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 0), Foreground = selected ? Brushes.White : Theme.Kit.Brush("Ink") });
            var tile = new Border { Child = card, Padding = new Thickness(6), Margin = new Thickness(2), CornerRadius = new CornerRadius(4), Cursor = enabled ? Cursors.Hand : Cursors.No, Background = selected ? new SolidColorBrush(Accent) : Brushes.Transparent, Opacity = enabled ? 1 : 0.4 };
            AutomationProperties.SetName(tile, Name(m));
            var which = m;
            // Clicking a tile closes the popup. The callback runs only when a different pattern is
            // picked, so picking the current one triggers no rebuild.
            if (enabled) tile.MouseLeftButtonUp += (_, _) => { popup.IsOpen = false; if (which != key) pick(which); };
            tray.Children.Add(tile);
        }
        // The small box shows the current pattern; a click opens the tray.
        box.MouseLeftButtonUp += (_, _) => popup.IsOpen = true;
        return box;
    }

    /// <summary>
    /// Edits starter bars for the lowest picked columns. The settings body is always built but is
    /// disabled and faded while dowels are off.
    /// </summary>
    private void DowelsPage(StackPanel page, int n)
    {
        var dowels = _s.Dowels;
        var form = new StackPanel();
        // Turning dowels on or off rebuilds the page, which re-enables or disables the body.
        var use = Theme.Kit.Check("ใช้เหล็กเดือย", dowels.On);
        use.Click += (_, _) => Set(_s with { Dowels = _s.Dowels with { On = use.IsChecked == true } }, rebuild: true);
        form.Children.Add(use);

        var body = new StackPanel { Margin = new Thickness(0, 8, 0, 0), IsEnabled = dowels.On, Opacity = dowels.On ? 1 : 0.5 };
        // When the dowels match the main bars, no bar field is shown and the label repeats the
        // main bar text.
        var same = Theme.Kit.Check("ขนาดและจำนวนเดียวกับเหล็กยืน (" + ColumnRebarPlanner.Label(Shape, _s.Main) + ")", dowels.SameAsMain);
        same.Click += (_, _) => Set(_s with { Dowels = _s.Dowels with { SameAsMain = same.IsChecked == true } }, rebuild: true);
        body.Children.Add(Row("", same));
        if (!dowels.SameAsMain)
            body.Children.Add(Row("ขนาดเหล็ก", BarBox("DB", dowels.Bar, b => Set(_s with { Dowels = _s.Dowels with { Bar = b } }, rebuild: true))));
        // The leg direction only refreshes the preview; no field depends on it.
        var legKind = new KitSwitch(
            [
                ("straight", Tile(ColumnRebarPictures.DowelPlan("straight", 46), "พับตรง")),
                ("diagonal", Tile(ColumnRebarPictures.DowelPlan("diagonal", 46), "พับแทยงมุม")),
            ], dowels.Leg == CrDowelLeg.Diagonal ? "diagonal" : "straight",
            k => Set(_s with { Dowels = _s.Dowels with { Leg = k == "diagonal" ? CrDowelLeg.Diagonal : CrDowelLeg.Straight } }));
        body.Children.Add(Row("ขาพับ", legKind.Element));
        // Dowel bar diameter from the settings, used for every millimetre figure below.
        var bar = _s.DowelBar.D;
        // เหล็กเดือยลึกเท่าฐานรากที่เลือก — fallback ค่ากรอก
        double? footing = Sample?.Place?.Footing;
        // When the sample stands on a picked footing, its depth is shown as fixed text. Otherwise
        // the typed IntoFooting value is used.
        if (footing is { } depth)
            body.Children.Add(Row("ลึกลงฐานราก", Value($"{depth:0} มม. — ถึงตะแกรงล่างของฐานรากที่เลือก")));
        else
            body.Children.Add(Row("ลึกลงฐานราก", Num(dowels.IntoFooting, "มม.", v => Set(_s with { Dowels = _s.Dowels with { IntoFooting = v } }), width: 110)));
        var legLine = new StackPanel { Orientation = Orientation.Horizontal };
        legLine.Children.Add(Num(dowels.LegD, "d", v => Set(_s with { Dowels = _s.Dowels with { LegD = v } }), width: 110));
        legLine.Children.Add(new TextBlock { Text = $"  = {dowels.LegD * bar:0} มม.", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Kit.Brush("Mute") });
        body.Children.Add(Row("ขางอบนตะแกรง", legLine));
        // The hook angle comes from a palette of BmHooks.Angles and rebuilds the page, because the
        // tail text below depends on it.
        var hookLine = RebarForm.Palette(dowels.Hook, BmHooks.Angles, RebarForm.HookName, RebarPictures.Hook,
            "Hook ปลายล่าง", v => Set(_s with { Dowels = _s.Dowels with { Hook = v } }, rebuild: true));
        var hook = new StackPanel { Orientation = Orientation.Horizontal };
        hook.Children.Add(hookLine);
        // With a hook, the tail length comes from RebarBendTable.RuleTail for this bar and angle.
        // An angle of 0 means no hook.
        hook.Children.Add(new TextBlock { Text = dowels.Hook > 0
            ? $"  ที่ปลายขาบนตะแกรง หันขึ้น · ยาว {RebarBendTable.RuleTail(bar, dowels.Hook, false, false):0} มม."
            : "  ไม่มี Hook", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Kit.Brush("Mute") });
        body.Children.Add(Row("Hook ปลายล่าง", hook));
        var lap = new StackPanel { Orientation = Orientation.Horizontal };
        lap.Children.Add(Num(dowels.LapD, "d", v => Set(_s with { Dowels = _s.Dowels with { LapD = v } }), width: 110));
        lap.Children.Add(new TextBlock { Text = $"  = {dowels.LapD * bar:0} มม.", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Kit.Brush("Mute") });
        body.Children.Add(Row("ทาบกับเหล็กยืน", lap));
        // The note changes depending on whether any footing was picked.
        body.Children.Add(Note((_footings > 0 ? $"ฐานรากที่เลือก {_footings} ฐาน — เสาที่ยืนบนฐานที่เลือก เหล็กเดือยลงถึงตะแกรงล่างของฐานจริง · " : "คลิกฐานรากใต้เสาตอน เลือกเสา ได้ — เหล็กเดือยจะลงถึงตะแกรงล่างของฐานจริง · ")
            + "ใส่เฉพาะเสาชั้นล่างสุดที่เลือก · ตำแหน่งเดียวกับเหล็กยืน · ใช้คู่กับปลายล่างแบบ ชน Cover"));
        form.Children.Add(body);
        page.Children.Add(Group($"{n}.1", "เหล็กเดือย (Starter Bars)", form, ColumnRebarPictures.DowelL(96), "งอบนตะแกรงล่าง · ทาบขึ้นในเสา"));
    }

    /// <summary>กลุ่มข้อ — หมายเลข + หัวข้อ · ช่องค่า · รูปประกอบด้านขวา (ถ้ามี).</summary>
    static FrameworkElement Group(string number, string title, UIElement fields, UIElement? picture = null, string? caption = null)
    {
        // A header with a number badge and an accent title above the body, all inside a bordered
        // panel.
        var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        head.Children.Add(new Border
        {
            Background = new SolidColorBrush(Accent), CornerRadius = new CornerRadius(4),
            Padding = new Thickness(6, 1, 6, 1),
            Child = new TextBlock { Text = number, Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.Medium },
        });
        head.Children.Add(new TextBlock
        {
            Text = title, FontSize = 14, FontWeight = FontWeights.Medium,
            Foreground = new SolidColorBrush(Accent), Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var body = new DockPanel();
        // An optional picture is docked right in a 128 px card, scaled to at most 120 px high,
        // with an optional caption.
        if (picture is not null)
        {
            // รูป 128 × 120
            var card = new StackPanel { Width = 128, Margin = new Thickness(10, 0, 0, 0) };
            card.Children.Add(new Border
            {
                Background = Brushes.White, BorderBrush = Theme.Kit.Brush("Line"), BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(4), Padding = new Thickness(8),
                Child = new Viewbox { Child = picture, MaxHeight = 120, Stretch = Stretch.Uniform },
            });
            if (caption is not null)
                card.Children.Add(new TextBlock { Text = caption, FontSize = 11, Foreground = Theme.Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, Margin = new Thickness(0, 4, 0, 0) });
            DockPanel.SetDock(card, Dock.Right);
            body.Children.Add(card);
        }
        // The fields are added after the docked picture so they fill the remaining width.
        body.Children.Add(fields);
        return new Border
        {
            Child = new StackPanel { Children = { head, body } },
            Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10),
            CornerRadius = new CornerRadius(4),
            BorderBrush = Theme.Kit.Brush("Line"), BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(Color.FromRgb(0xFB, 0xFC, 0xFE)),
        };
    }

    /// <summary>
    /// A round badge: the corner radius is half the size, so a 30 px badge becomes a circle.
    /// </summary>
    private static Border Badge(string text, double size) => new()
    {
        Width = size, Height = size, CornerRadius = new CornerRadius(size / 2),
        Background = new SolidColorBrush(Accent),
        Child = new TextBlock { Text = text, Foreground = Brushes.White, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
    };

    /// <summary>ปลายเหล็ก + ระยะ (d).</summary>
    private FrameworkElement EndChoice(bool top, CrEnd end, double d, Action<CrEnd, double> set)
    {
        // Three end kinds are offered; picking one passes the current d on to the new kind.
        var box = new StackPanel { Orientation = Orientation.Horizontal };
        var picker = new KitSwitch(
            [
                ("cover", Tile(ColumnRebarPictures.End(top, "cover", 40), "ชน Cover")),
                ("bend", Tile(ColumnRebarPictures.End(top, "bend", 40), top ? "งอเข้า" : "งอเข้าฐาน")),
                ("lap", Tile(ColumnRebarPictures.End(top, "lap", 40), top ? "ยื่นขึ้น" : "ยื่นลง")),
            ], end == CrEnd.Cover ? "cover" : end == CrEnd.Bend ? "bend" : "lap",
            k => set(k == "lap" ? CrEnd.Lap : k == "bend" ? CrEnd.Bend : CrEnd.Cover, d));
        box.Children.Add(picker.Element);
        // An end that stops at the cover has no length, so the number field and mm text are left
        // out.
        if (end != CrEnd.Cover)
        {
            // The typed length is kept in d, so a later change of end kind carries it instead of
            // the value the form was built with.
            var n = Num(d, "d", v => set(end, d = v), width: 110);
            n.Margin = new Thickness(10, 0, 0, 0);
            n.VerticalAlignment = VerticalAlignment.Center;
            box.Children.Add(n);
            // The mm text is built once, so it shows d × main bar diameter as it was when the page
            // was built. For example, 40d with a 20 mm bar shows 800 มม.
            box.Children.Add(new TextBlock { Text = $" = {d * _s.Main.Bar.D:0} มม.", VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Kit.Brush("Mute") });
        }
        return box;
    }

    /// <summary>การ์ดตัวเลือกรูปค่า — กรอบขาว รูปตรงชื่อ.</summary>
    static UIElement Tile(UIElement picture, string name)
    {
        // A small picture over its name, used as the content of each switch option.
        var stack = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(new Border { Background = Brushes.White, CornerRadius = new CornerRadius(3), Padding = new Thickness(2),
            HorizontalAlignment = HorizontalAlignment.Center, Child = picture });
        stack.Children.Add(new TextBlock { Text = name, FontSize = 11.5, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 3, 0, 0) });
        return stack;
    }

    /// <summary>
    /// Steel ratio in percent: bar count × π d²/4 over the gross section, using the sample column.
    /// </summary>
    private double Ratio(CrMain m)
    {
        var col = Sample?.Column;
        if (col is null) return 0;
        // For example, if Count gives 8 bars of 16 mm, the steel area is 8 × 201.06 ≈ 1608.5 mm².
        var area = ColumnRebarPlanner.Count(col.Shape, m) * Math.PI * m.Bar.D * m.Bar.D / 4;
        // A round gross area uses B as the diameter, and a rectangle uses B × H. For a 300×300
        // column that is 90000 mm², so 1608.5 mm² gives about 1.79%.
        var gross = col.Shape == CrShape.Round ? Math.PI * col.B * col.B / 4 : col.B * col.H;
        return gross > 0 ? 100 * area / gross : 0;   // ρ กันหาร 0
    }

    /// <summary>
    /// One-line description used in the standard list and after the sample title in the preview
    /// caption.
    /// </summary>
    private static string Summary(CrShape shape, ColumnRebarSettings s)
    {
        // Zoned ties list spacing from bottom to top, e.g. "@100/200/100"; uniform ties give one
        // value.
        var zone = s.Ties.Mode == CrTieMode.Uniform ? $"@{s.Ties.All.Spacing:0}" : $"@{s.Ties.Bottom.Spacing:0}/{s.Ties.Middle.Spacing:0}/{s.Ties.Top.Spacing:0}";
        // A lap length is added only when the main bars' top end is a lap, and a dowel marker only
        // when dowels are on.
        return $"{(shape == CrShape.Round ? "กลม" : "สี่เหลี่ยม")} · {ColumnRebarPlanner.Label(shape, s.Main)} · ปลอก {s.Ties.Outer} {zone}"
            + (s.Main.Top == CrEnd.Lap ? $" · ทาบ {s.Lap.LapD:0}d" : "") + (s.Dowels.On ? " · เดือย" : "");
    }

    /// <summary>
    /// Saves _s under a name as a new standard or over an existing one, then makes it current.
    /// </summary>
    private void Save(string name, Standard? over)
    {
        // An empty name stops the save with a warning and writes nothing.
        if (name.Length == 0)
        {
            SetStatus("ตั้งชื่อ Type ก่อนบันทึก", true);
            return;
        }
        // An explicit target wins. Otherwise a stored standard with exactly the same name is
        // overwritten, reusing its Id, so saving twice under one name keeps one entry.
        var existing = over ?? _library.FirstOrDefault(x => x.Name == name);
        // The shape is taken from the sample, so the standard records the section it was set up
        // on.
        var std = new Standard(existing?.Id ?? ColumnStandards.NewId(_library), name, Shape, _s);
        // The status message says "บันทึก" for a new entry and "แทนที่" when it replaced one.
        Store(std, $"{(existing is null ? "บันทึก" : "แทนที่")}มาตรฐาน {std.Id} — {name} แล้ว");
        _current = std;                                    // ค่าปัจจุบัน = มาตรฐานนี้
        ShowLoaded();
    }

    /// <summary>เขียนมาตรฐาน แล้วรีโหลดคลัง.</summary>
    private void Store(Standard std, string said)
    {
        // Only IO and access errors are caught; they end up as a warning status without reloading
        // the library.
        try { ColumnStandards.Save(_folder, std); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            SetStatus("บันทึกไม่ได้ — " + ex.Message, true);
            return;
        }
        // Storing the current standard, such as after a rename, refreshes _current so the header
        // shows the new name.
        if (_current?.Id == std.Id) _current = std;
        Reload(said);
    }

    /// <summary>
    /// Rereads the library from disk, closes any inline prompt, updates header and status, then
    /// rebuilds the page.
    /// </summary>
    private void Reload(string said)
    {
        _library = ColumnStandards.Load(_folder);
        _asking = null;
        ShowLoaded();
        SetStatus(said);
        Fill();
    }

    /// <summary>รหัส — ชื่อ ของมาตรฐานที่ใช้อยู่.</summary>
    private void ShowLoaded() => _loaded.Text = _current is { } c ? c.Id + " — " + c.Name : "— ค่าตั้งต้น — (ดูที่ 01 แบบมาตรฐาน)";

    private bool _filling;        // true = กำลังสร้างฟอร์ม — ไม่รับ Set
    private string? _asking;      // ถามลบ/เปลี่ยนชื่อ inline (รหัส — ใน form)

    /// <summary>
    /// The single path for user edits: it replaces _s, rebuilds or refreshes, then notifies
    /// listeners.
    /// </summary>
    private void Set(ColumnRebarSettings next, bool rebuild = false)
    {
        // Edits that arrive while a page is being built are dropped, so building controls never
        // changes settings or raises SettingsChanged.
        if (_filling) return;
        _s = next;
        // A rebuild is needed when the page's fields or labels depend on the value; otherwise only
        // the preview is redrawn.
        if (rebuild) Fill(); else Refresh();
        SettingsChanged?.Invoke();
    }

    /// <summary>อัปเดตพรีวิวตามเสาตัวอย่างและค่าปัจจุบัน.</summary>
    private void Refresh()
    {
        // The module's bar set tells the preview which bars to stress. It is null for the preset,
        // section and summary pages.
        var module = Modules.First(m => m.Id == _module).Set;
        // The sample falls back to Demo, so a plan is drawn even before any column is picked.
        var col = Sample;
        if (col is null)
        {
            _preview.Show(null, module, "ยังไม่ได้เลือกเสา — กด เลือกเสา แล้วคลิกเสาในวิว (หลายชั้นได้)");
            return;
        }
        // Covers are applied the same way as in Covered before planning.
        var covered = col.Column with
        {
            CoverSide = CoverMm(_s.Covers.Side) ?? col.Column.CoverSide,
            CoverTop = CoverMm(_s.Covers.Top) ?? col.Column.CoverTop,
            CoverBottom = CoverMm(_s.Covers.Bottom) ?? col.Column.CoverBottom,
        };
        var plan = ColumnRebarPlanner.Plan(covered, _s, col.Place);
        // The caption joins the sample title, the settings summary and the plan's first note when
        // it has one.
        _preview.Show(plan, module, col.Title + " · " + Summary(covered.Shape, _s)
            + (plan.Notes.Count > 0 ? " · " + plan.Notes[0] : ""));
    }

    // ---------------------------------------------------------------- Widget

    /// <summary>ระยะหุ้ม (มม.) ของ Type Cover — null = ใช้ค่าของเสาเอง.</summary>
    private double? CoverMm(string? name) => name == null ? null : _coverTypes.Where(t => t.Name == name).Select(t => (double?)t.Cover).FirstOrDefault();

    /// <summary>คอมโบ Type ของ Cover + ค่าตามเสาแต่ละต้น.</summary>
    private ComboBox CoverBox(double? host, string? chosen, Action<string?> set)
    {
        // The first entry has a null name and means "use each column's own cover"; it shows the
        // sample's cover when one is known.
        var items = new List<CoverItem> { new(null, host is { } h ? $"ตามเสาแต่ละต้น ({h:0} มม.)" : "ตามเสาแต่ละต้น") };
        items.AddRange(_coverTypes.Select(t => new CoverItem(t.Name, $"{t.Name} ({t.Cover:0} มม.)")));
        // A stored name that matches no cover type selects the per-column entry.
        var box = Theme.Kit.Dropdown(items, items.FirstOrDefault(i => i.Name == chosen) ?? items[0], 300);
        // The selected entry's name is passed on, and null is passed for the per-column choice.
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is CoverItem i) set(i.Name); };
        return box;
    }

    /// <summary>ชนิดเหล็ก — dropdown.</summary>
    private ComboBox BarBox(string? kind, FtBar current, Action<FtBar> set)
    {
        // A null kind keeps every bar type; otherwise only bars of that kind are kept.
        var bars = _bars.Where(b => kind == null || b.Kind == kind).ToList();
        // The current bar is added when it is missing, so the dropdown can always show the stored
        // value.
        if (!bars.Contains(current)) bars.Add(current);
        // Sorted by kind, then diameter, so sizes read in ascending order within each kind.
        bars = bars.OrderBy(b => b.Kind).ThenBy(b => b.D).ToList();
        var box = Theme.Kit.Dropdown(bars, current, 130);
        box.SelectionChanged += (_, _) => { if (box.SelectedItem is FtBar b) set(b); };
        return box;
    }

    /// <summary>รายชื่อ Hook — dropdown.</summary>
    private ComboBox HookBox(string? current, Action<string?> set)
    {
        // Works on a copy of the host list, so the list passed in is left unchanged.
        var hooks = _hooks.ToList();
        // An unknown current hook is put first, so it can still be shown as selected.
        if (current is not null && !hooks.Contains(current)) hooks.Insert(0, current);
        var box = Theme.Kit.Dropdown(hooks, current, 300);
        box.SelectionChanged += (_, _) => set(box.SelectedItem as string);
        return box;
    }

    /// <summary>ตัวกรอก (ตัวเลข + หน่วย) + เขียนกลับ.</summary>
    private FrameworkElement Num(double value, string unit, Action<double> set, double width = 110)
    {
        // Theme.Kit.Number returns the whole row and the text box inside it.
        var (line, box) = Theme.Kit.Number(value, unit, width);
        // The starting text uses invariant culture with up to two decimals: 45 shows "45" and
        // 1.234 shows "1.23".
        box.Text = value.ToString("0.##", CultureInfo.InvariantCulture);
        box.TextChanged += (_, _) =>
        {
            // Each keystroke is parsed with invariant culture. Only positive numbers are passed
            // on; blank, zero, negative or partial text keeps the last value.
            if (double.TryParse(box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) && parsed > 0)
                set(parsed);
        };
        return line;
    }

    /// <summary>
    /// A cover dropdown entry. A null Name stands for the column's own cover, and ToString gives
    /// the text shown.
    /// </summary>
    private sealed record CoverItem(string? Name, string Display)
    {
        public override string ToString() => Display;
    }

    /// <summary>
    /// A compact button with no minimum width and a 6 px left gap, running `click` each time it is
    /// pressed.
    /// </summary>
    private static Button Small(string text, Action click, bool primary = false)
    {
        var b = primary ? Theme.Kit.Primary(text) : Theme.Kit.Secondary(text, false);
        b.MinWidth = 0;
        b.Padding = new Thickness(10, 0, 10, 0);
        b.Margin = new Thickness(6, 0, 0, 0);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>ป้ายซ้าย + ช่องค่า.</summary>
    private static FrameworkElement Row(string label, UIElement control, double labelWidth = 104)
    {
        // A label docked left at a fixed width, with the control to its right, aligned left, so it
        // keeps its natural width.
        var line = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var text = new TextBlock
        {
            Text = label, Width = labelWidth, VerticalAlignment = VerticalAlignment.Center,
            Foreground = Theme.Kit.Brush("Mute"), FontSize = 13, TextWrapping = TextWrapping.Wrap,
        };
        DockPanel.SetDock(text, Dock.Left);
        line.Children.Add(text);
        if (control is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Left;
        line.Children.Add(control);
        return line;
    }

    /// <summary>ค่าที่คำนวณแล้ว อ่านอย่างเดียว.</summary>
    private static TextBlock Value(string text) => new()
    {
        Text = text, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// Muted, wrapping helper text placed under fields.
    /// </summary>
    private static TextBlock Note(string text) => new()
    {
        Text = text, FontSize = 12, Foreground = Theme.Kit.Brush("Mute"),
        TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 4),
    };
}
