/*
 * Builds the pond bar: a workbench with ground and outline chips, an edge switch, a tier table
 * with a road row, a settings panel and the cut/fill result card. The table rows hold the tiers;
 * Tiers() reads them back, orders them with PondProfile.ByLevel and lays the road width and outer
 * slope over the top tier. User edits go through Changed, which re-sorts and repaints the rows and
 * then raises SettingsChanged. ShowResult stores the section points, redraws the section and fills
 * in the volume texts. SetTiers rebuilds the rows under the _filling flag, so programmatic loads
 * raise no events.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Pond;
using Obtalix.Ui.Theme;
using Media = System.Windows.Media;
using Controls = System.Windows.Controls;

namespace Obtalix.Ui;

/// <summary>Pond bar: original-ground and pond-outline chips, a tier table with a road row,
/// a live section through the pond and the cut/fill volumes.</summary>
public sealed partial class PondBar
{
    /// <summary>
    /// Holds the editors of one tier row; Line is the element placed into _rowsPanel, and the two
    /// notes stand in for Flat and Slope on the top row when a road is shown.
    /// </summary>
    private sealed class Row
    {
        public required System.Windows.Controls.TextBox Name, Level, Flat, Slope;
        public required System.Windows.Controls.TextBlock FlatNote, SlopeNote;
        public required System.Windows.FrameworkElement Line;
    }

    /// <summary>
    /// Distance in metres beyond which ShowResult adds a warning about the ground being far from
    /// the pond levels.
    /// </summary>
    private const double FarOff = 30;

    private static readonly Media.Color Line = Media.Color.FromRgb(215, 224, 234);
    private static readonly Media.Color CutColour = Media.Color.FromRgb(226, 109, 92);
    private static readonly Media.Color FillColour = Media.Color.FromRgb(108, 178, 90);

    private static readonly Media.Color RoadColour = Media.Color.FromRgb(224, 122, 16);
    private static readonly Media.Color RoadRow = Media.Color.FromRgb(255, 246, 236);

    private readonly BarWorkbench _wb;
    private readonly Controls.Button _groundChip = Chip();
    private readonly Controls.Button _bottomChip = Chip();
    private readonly Controls.Border _edgeHost = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 6, 0) };
    private readonly Controls.StackPanel _rowsPanel = new();
    /// <summary>
    /// Road width and outer slope; Tiers() writes these over the top tier whenever there is more
    /// than one tier.
    /// </summary>
    private readonly Controls.TextBox _roadWidth = Kit.Field("8.00", 52), _roadSlope = Kit.Field("1.5", 46);
    private readonly Controls.TextBlock _roadLevel = new() { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
    private readonly Controls.Border _roadLine = new();
    private readonly List<Row> _rows = [];
    /// <summary>
    /// Set while SetTiers rebuilds the rows, so Changed does nothing partway through the rebuild.
    /// </summary>
    private bool _filling;
    private readonly Controls.TextBox _pondName = Kit.Field("บ่อ 1", 120);
    private readonly Controls.CheckBox _toBoq = Kit.Check("ส่งเข้า BOQ (บรรทัดเพิ่มเอง ใต้ งานดิน)", true);
    private readonly Controls.TextBlock _cut = Big(CutColour), _fill = Big(FillColour);
    private readonly Controls.TextBlock _area = new() { FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    private readonly Controls.TextBox _cell = Kit.Field("0.5", 70), _spacing = Kit.Field("2", 70), _maxObject = Kit.Field("20", 70);
    private readonly Controls.CheckBox _shared = Kit.Check("พิกัด OBJ = พิกัดสำรวจของโครงการ (Shared Coordinates)", true);
    /// <summary>
    /// Last section from ShowResult, kept so a resize can redraw without new data.
    /// </summary>
    private IReadOnlyList<SectionPoint> _section = Array.Empty<SectionPoint>();
    /// <summary>
    /// "–" means not set; PaintChips, ShowResult and SetBottom all test for it.
    /// </summary>
    private string _ground = "–", _bottom = "–";

    public PondBar(nint owner)
    {
        _wb = new BarWorkbench("Pond", "บ่อน้ำ", "Pond", "วาดแนวบ่อ", "เปิดคำสั่ง Toposolid ของ Revit — วาดเส้นขอบด้วย Line · สี่เหลี่ยม · โค้ง · Pick Lines แล้วกด ✓ · เส้นนี้คือก้นบ่อหรือปากบ่อตามสวิตช์บนแถบ", "ยังไม่ได้วาดแนวบ่อ", owner, 1340)
        {
            CreateTip = "สร้าง Toposolid ผิวดินเดิม (จาก OBJ) และผิวดินใหม่ตามบ่อ แล้วส่งปริมาณดินขุด/ถมเข้า BOQ — Ctrl+Z ย้อนได้ทั้งชุด",
        };
        _wb.SectionTitle.Text = "รูปตัดผ่านกลางก้นบ่อ";
        // A resize redraws from the stored _section.
        _wb.SectionResized += DrawSection;
        {
            var items = new Controls.StackPanel { Margin = new Thickness(6) };
            // StaysOpen = false closes the popup on any click outside it.
            var menu = new System.Windows.Controls.Primitives.Popup { PlacementTarget = _groundChip, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, StaysOpen = false, AllowsTransparency = true };
            menu.Child = new Border { Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = items };
            void Item(string text, Action act)
            {
                var button = Kit.Secondary(text);
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, 2, 0, 2);
                // The menu is closed before the action runs, so it is gone by the time the action
                // starts.
                button.Click += (_, _) =>
                {
                    menu.IsOpen = false;
                    act();
                };
                items.Children.Add(button);
            }
            Item("นำเข้า OBJ · PLY… (ผิวดินจากโดรน)", () => ImportObj?.Invoke());
            Item("ใช้ Toposolid ในไฟล์ (คลิกเลือกในวิว)", () => UseToposolid?.Invoke());
            Item("วาดขอบเขตผิวดิน (คลิกมุม)", () => DrawBoundary?.Invoke());
            _groundChip.Click += (_, _) => menu.IsOpen = true;
        }
        {
            var outlineItems = new Controls.StackPanel { Margin = new Thickness(6) };
            var outlineMenu = new System.Windows.Controls.Primitives.Popup { PlacementTarget = _bottomChip, Placement = System.Windows.Controls.Primitives.PlacementMode.Top, StaysOpen = false, AllowsTransparency = true };
            outlineMenu.Child = new Border { Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = outlineItems };
            void OutlineItem(string text, Action act)
            {
                var button = Kit.Secondary(text);
                button.HorizontalContentAlignment = HorizontalAlignment.Left;
                button.Margin = new Thickness(0, 2, 0, 2);
                button.Click += (_, _) =>
                {
                    outlineMenu.IsOpen = false;
                    act();
                };
                outlineItems.Children.Add(button);
            }
            // This item starts the workbench's own pick rather than raising a PondBar event.
            OutlineItem("วาดแนวบ่อใหม่ (คำสั่ง Toposolid ของ Revit)", () => _wb.RaisePick());
            OutlineItem("เลือก Toposolid ที่วาดไว้ / บ่อที่สร้างแล้ว", () => PickOutline?.Invoke());
            _bottomChip.Click += (_, _) => outlineMenu.IsOpen = true;
        }
        _wb.Chips.Children.Add(_groundChip);
        _wb.Chips.Children.Add(_bottomChip);
        _wb.Chips.Children.Add(_edgeHost);
        var editPond = Kit.Secondary("แก้บ่อเดิม");
        editPond.ToolTip = "คลิกบ่อที่สร้างไว้ในวิว — ดึงชื่อ ตารางชั้น สวิตช์ แนวบ่อ และผิวดินเดิมกลับมา แก้แล้วกด สร้าง = แทนที่บ่อเดิม";
        editPond.VerticalAlignment = VerticalAlignment.Center;
        editPond.Margin = new Thickness(4, 0, 0, 0);
        editPond.Click += (_, _) => EditPond?.Invoke();
        _wb.Chips.Children.Add(editPond);
        // The setup order fills the rows before ShowResult, whose DrawSection reads Tiers();
        // ShowResult(null, …) also sets the "–" volumes and the hint text.
        SetEdge(PondEdge.Rim);
        BuildPanel();
        BuildGear();
        SetTiers(PondPresets.Simple);
        PaintChips();
        ShowResult(null, Array.Empty<SectionPoint>());
    }

    public BarWorkbench Workbench => _wb;
    public bool IsClosed => _wb.IsClosed;

    public event Action? ImportObj;
    public event Action? UseToposolid;
    public event Action? DrawBoundary;
    public event Action? EditPond;
    public event Action? PickOutline;
    public event Action? SettingsChanged;

    public void Show() => _wb.Show();
    public void Activate() => _wb.Activate();
    public void Close() => _wb.Close();
    public void SetStatus(string text, bool problem = false) => _wb.SetStatus(text, problem);

    /// <summary>
    /// A blank name falls back to the default; other names are trimmed.
    /// </summary>
    public string PondName => string.IsNullOrWhiteSpace(_pondName.Text) ? "บ่อ 1" : _pondName.Text.Trim();

    /// <summary>Whether the drawn outline is the pond bottom or its rim.</summary>
    public PondEdge Edge { get; private set; }

    /// <summary>
    /// The switch is rebuilt so its selected key matches edge; only a user toggle calls Changed, so
    /// setting the edge from code raises no SettingsChanged.
    /// </summary>
    public void SetEdge(PondEdge edge)
    {
        Edge = edge;
        var toggle = new KitSwitch(
            new (string Key, UIElement Content)[] { ("bottom", new Controls.TextBlock { Text = "ก้นบ่อ", FontSize = 12 }), ("rim", new Controls.TextBlock { Text = "ปากบ่อ", FontSize = 12 }) }, edge == PondEdge.Rim ? "rim" : "bottom", key =>
        {
            Edge = key == "rim" ? PondEdge.Rim : PondEdge.Bottom;
            Changed();
        });
        _edgeHost.Child = toggle.Element;
        _edgeHost.ToolTip = "เส้นที่วาดคือ ก้นบ่อ หรือ ปากบ่อ (ขอบในของแถว ปากบ่อ ในตาราง) — ชั้นอื่นคำนวณเข้า/ออกจากเส้นนี้";
    }

    public void SetPondName(string name) => _pondName.Text = name;

    /// <summary>
    /// Loads a saved pond without calling Changed, so no SettingsChanged is raised.
    /// </summary>
    public void Restore(string name, IReadOnlyList<PondTier> tiers)
    {
        _pondName.Text = name;
        SetTiers(tiers);
    }

    public bool ToBoq => _toBoq.IsChecked == true;

    /// <summary>
    /// Unparsable text takes the fallback and out-of-range values are clamped; a cell of "0"
    /// becomes 0.1 and "abc" becomes 0.5.
    /// </summary>
    public PondSettings Settings => new(
        Math.Clamp(Number(_cell.Text, 0.5), 0.1, 5),
        Math.Clamp(Number(_spacing.Text, 2), 0.5, 20),
        Math.Clamp(Number(_maxObject.Text, 20), 2, 200),
        _shared.IsChecked == true);

    /// <summary>The rows as tiers, deepest first. With more than one tier, the top tier carries
    /// the road width and the outer slope.</summary>
    public IReadOnlyList<PondTier> Tiers()
    {
        // A blank name becomes the default, level defaults to 0, flat is at least 0, and slope is
        // at least 0 with a default of 1.5.
        var tiers = PondProfile.ByLevel(_rows.Select(r => new PondTier(
            string.IsNullOrWhiteSpace(r.Name.Text) ? "ชั้น" : r.Name.Text.Trim(),
            Number(r.Level.Text, 0), Math.Max(0, Number(r.Flat.Text, 0)), Math.Max(0, Number(r.Slope.Text, 1.5)))))
            .ToList();
        if (tiers.Count > 1)
        {
            // The road replaces the top tier's flat and slope. The road slope is floored at 0.1,
            // while row slopes may be 0, and an unparsable width gives 0.
            tiers[^1] = tiers[^1] with { Flat = Math.Max(0, Number(_roadWidth.Text, 0)), Slope = Math.Max(0.1, Number(_roadSlope.Text, 1.5)) };
        }
        return tiers;
    }

    public void SetGround(string text) { _ground = text; PaintChips(); }
    /// <summary>
    /// Besides the chip, this refreshes the workbench sample name from PondName; the pond-name box
    /// calls it again on losing focus.
    /// </summary>
    public void SetBottom(string text) { _bottom = text; _wb.SetSampleName(text == "–" ? "" : PondName + " · ก้นบ่อ " + text); PaintChips(); }

    public void ShowResult(CutFillResult? result, IReadOnlyList<SectionPoint> section)
    {
        _section = section;
        DrawSection();
        if (result is null)
        {
            _cut.Text = "–";
            _fill.Text = "–";
            _area.Text = _ground == "–" ? "นำเข้าผิวดินเดิมก่อน (ป้าย ผิวดินเดิม)" : "กด สร้าง = Toposolid ผิวดินเดิม · หรือกด วาดแนวบ่อ ก่อนเพื่อทำบ่อไปพร้อมกัน";
            // Without a result the count is 1 if ground is set, otherwise 0.
            _wb.SetCount(_ground != "–" ? 1 : 0);
            return;
        }
        // N0 with the invariant culture gives comma thousands and no decimals: 12345.6 shows as
        // "12,346".
        _cut.Text = result.Cut.ToString("N0", CultureInfo.InvariantCulture);
        _fill.Text = result.Fill.ToString("N0", CultureInfo.InvariantCulture);
        // A positive net means surplus soil, a negative one a shortfall. MaxCutDepth is treated as
        // negative, being negated for display and compared against −FarOff.
        var net = result.Cut - result.Fill;
        _area.Text = $"พื้นที่ที่บ่อครอบคลุม {result.Area:N0} ตร.ม. · ขุดลึกสุด {-result.MaxCutDepth:0.00} ม. · ถมสูงสุด {result.MaxFillHeight:0.00} ม. · " +
            (net >= 0 ? $"ดินเหลือ {net:N0} ลบ.ม." : $"ดินขาด {-net:N0} ลบ.ม.") +
            (result.MaxCutDepth < -FarOff || result.MaxFillHeight > FarOff ? $"\n⚠ ผิวดินเดิมห่างจากระดับบ่อเกิน {FarOff:0} ม. — ตรวจว่า Toposolid ผิวดินถูกย้าย หรือระดับในตารางตรงกับพิกัดโครงการ" : "");
        _wb.SetCount(1);
    }

    private void BuildPanel()
    {
        // The header uses the same Columns() as the rows so they line up; all four header captions
        // are empty, so it shows only as a tinted strip.
        var head = Columns();
        void Head(string text, int column)
        {
            var e = new Controls.TextBlock { Text = text, FontSize = 11, Foreground = Arctic.Brush("Muted") };
            Controls.Grid.SetColumn(e, column);
            head.Children.Add(e);
        }
        Head("", 0); Head("", 1); Head("", 2); Head("", 3);
        var stack = new Controls.StackPanel();
        {
            var headBorder = new Border { Background = new Media.SolidColorBrush(Media.Color.FromRgb(247, 249, 252)), Padding = new Thickness(8, 5, 8, 5), CornerRadius = new CornerRadius(8, 8, 0, 0) };
            headBorder.Child = head;
            stack.Children.Add(headBorder);
        }
        // BuildRoad fills _roadLine, which PaintRows later inserts above the rows.
        BuildRoad();
        stack.Children.Add(_rowsPanel);
        var add = Kit.Secondary("+ เพิ่มชั้น");
        add.ToolTip = "เพิ่มตะพักใต้ชั้นบนสุด (ระดับกลางระหว่างสองชั้นบน) — แก้ค่าได้ทันที";
        add.Click += (_, _) => AddRow();
        var stepped = Kit.Secondary("บ่อขั้นบันได (ค่าตัวอย่าง)");
        stepped.ToolTip = "ก้นบ่อ +156 · ตะพัก +159 +162 และ +165 กว้าง 3.00 · ปากบ่อ +167 · ถนนรอบบ่อ 8.00 · ลาด 1:1.5 ทุกชั้น";
        // Loading the preset replaces every row; Changed then repaints and notifies the host,
        // which SetTiers alone does not do.
        stepped.Click += (_, _) =>
        {
            SetTiers(PondPresets.Stepped);
            Changed();
        };
        var buttons = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Margin = new Thickness(8, 6, 8, 8) };
        add.Margin = new Thickness(0, 0, 6, 0);
        buttons.Children.Add(add);
        buttons.Children.Add(stepped);
        stack.Children.Add(buttons);
        _wb.Sets.Children.Add(Card(stack, new Thickness(0)));
        _wb.Sets.Children.Add(new Controls.TextBlock
        {
            Text = "แถวสีส้ม = คันบ่อ · ถนนรอบบ่อ ระดับเดียวกับชั้นบนสุด กว้างตามช่อง ราบ แล้วลาดคันดินด้านนอกลง (ถม) หรือขึ้น (ขุด) จนชนผิวดินเดิม · ชั้นอื่น: ราบ = ความกว้างทางราบที่ระดับนั้น (ก้นบ่อ = เส้นที่วาด) · ลาด = ลาดขึ้นไปชั้นถัดไป · เรียงตามระดับเอง",
            FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, -2, 2, 8)
        });
        var volumes = new Controls.Grid { Margin = new Thickness(0) };
        volumes.ColumnDefinitions.Add(new Controls.ColumnDefinition());
        volumes.ColumnDefinitions.Add(new Controls.ColumnDefinition());
        var cutPill = Volume("ดินขุด ลบ.ม.", _cut, CutColour);
        var fillPill = Volume("ดินถม ลบ.ม.", _fill, FillColour);
        fillPill.Margin = new Thickness(6, 0, 0, 0);
        Controls.Grid.SetColumn(fillPill, 1);
        volumes.Children.Add(cutPill);
        volumes.Children.Add(fillPill);
        var name = new Controls.StackPanel { Orientation = Controls.Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 4) };
        name.Children.Add(new Controls.TextBlock { Text = "ชื่อบ่อ", FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        name.Children.Add(_pondName);
        // The sample name includes PondName, so it is refreshed when name editing ends.
        _pondName.LostFocus += (_, _) => SetBottom(_bottom);
        var body = new Controls.StackPanel();
        body.Children.Add(new Controls.TextBlock { Text = "ปริมาตรดิน", FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 6) });
        body.Children.Add(volumes);
        body.Children.Add(_area);
        body.Children.Add(name);
        body.Children.Add(_toBoq);
        _wb.Sets.Children.Add(Card(body, new Thickness(10, 8, 10, 10)));
    }

    private void BuildGear()
    {
        var content = new Controls.StackPanel { Margin = new Thickness(14), Width = 300 };
        // Each settings box raises Changed on focus loss, and the Settings getter reads and clamps
        // its text.
        void Box(string label, Controls.TextBox box, string note)
        {
            content.Children.Add(GlassWindow.Label(label));
            content.Children.Add(box);
            box.LostFocus += (_, _) => Changed();
            content.Children.Add(new Controls.TextBlock { Text = note, FontSize = 11, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 10) });
        }
        Box("ความละเอียดคำนวณปริมาตร (ม.)", _cell, "ช่องตารางที่ใช้หาผลต่างผิวดิน — เล็ก = แม่นขึ้น ช้าลง");
        Box("ระยะจุดของ Toposolid (ม.)", _spacing, "จุดบนผิวดินห่างกันเท่านี้ — เส้นขอบบ่อทุกชั้นใส่จุดตรงตามแบบเสมอ");
        Box("กรองสิ่งปลูกสร้างกว้างไม่เกิน (ม.)", _maxObject, "อาคาร ต้นไม้ รถ ที่แคบกว่านี้ถูกตัดออกจากผิวดิน OBJ แล้วเติมพื้นใต้มัน");
        _shared.Click += (_, _) => Changed();
        content.Children.Add(_shared);
        _wb.SetGear(content);
    }

    /// <summary>
    /// A star-width name column plus fixed columns for level, flat, slope and the delete button;
    /// the header, tier rows and road row all share it.
    /// </summary>
    private static Controls.Grid Columns()
    {
        var columns = new Controls.Grid();
        foreach (var width in new[] { -1.0, 74, 58, 52, 26 })
        {
            columns.ColumnDefinitions.Add(new Controls.ColumnDefinition
            {
                Width = width < 0 ? new GridLength(1, GridUnitType.Star) : new GridLength(width)
            });
        }
        return columns;
    }

    private void SetTiers(IReadOnlyList<PondTier> tiers)
    {
        _filling = true;
        _rows.Clear();
        _rowsPanel.Children.Clear();
        var ordered = PondProfile.ByLevel(tiers);
        for (var i = 0; i < ordered.Count; i++)
        {
            var t = ordered[i];
            PondTier tier;
            // For the top tier of a multi-tier set, the row gets flat 3.0 and the slope of the
            // tier below. Its own flat and slope go to the road boxes, so a top tier with flat 8
            // and slope 1.5 fills the road boxes with 8.00 and 1.5.
            if (i == ordered.Count - 1 && i > 0)
            {
                var wide = t with { Flat = 3.0, Slope = ordered[i - 1].Slope };
                tier = wide;
            }
            else
            {
                tier = t;
            }
            // Rows are appended in level order; NewRow does not place them on screen.
            NewRow(tier, _rows.Count);
        }
        if (ordered.Count > 1)
        {
            _roadWidth.Text = ordered[^1].Flat.ToString("0.00", CultureInfo.InvariantCulture);
            _roadSlope.Text = ordered[^1].Slope.ToString("0.0#", CultureInfo.InvariantCulture);
        }
        // _filling is cleared before PaintRows, which raises no event, so SetTiers never triggers
        // SettingsChanged.
        _filling = false;
        PaintRows();
    }

    /// <summary>
    /// Builds the editors and adds the row to _rows at position at; the panel is filled only by
    /// PaintRows.
    /// </summary>
    private void NewRow(PondTier tier, int at)
    {
        Controls.TextBox Box(string text, double width) => Kit.Field(text, width);
        var line = new Border();
        var row = new Row
        {
            Name = Box(tier.Name, 90),
            Level = Box(tier.Level.ToString("0.00", CultureInfo.InvariantCulture), 68),
            Flat = Box(tier.Flat.ToString("0.00", CultureInfo.InvariantCulture), 52),
            Slope = Box(tier.Slope.ToString("0.0#", CultureInfo.InvariantCulture), 46),
            FlatNote = Note("ถนน ↑"),
            SlopeNote = Note("—"),
            Line = line
        };
        var grid = Columns();
        row.Name.HorizontalAlignment = HorizontalAlignment.Stretch;
        // A NaN width clears the fixed field width so the name box stretches across its star
        // column.
        row.Name.Width = double.NaN;
        void Place(System.Windows.FrameworkElement e, int column)
        {
            e.Margin = new Thickness(0, 0, 4, 0);
            Controls.Grid.SetColumn(e, column);
            grid.Children.Add(e);
        }
        Place(row.Name, 0);
        Place(row.Level, 1);
        Place(row.Flat, 2);
        // Flat and its note share a column, as do Slope and its note; PaintRows shows one of each
        // pair.
        Place(row.FlatNote, 2);
        Place(row.Slope, 3);
        Place(row.SlopeNote, 3);
        var remove = Kit.Delete("เอาชั้นนี้ออก");
        remove.Click += (_, _) =>
        {
            // At least one row always remains.
            if (_rows.Count <= 1)
            {
                return;
            }
            _rows.Remove(row);
            PaintRows();
            Changed();
        };
        Place(remove, 4);
        foreach (var box in new[] { row.Name, row.Level, row.Flat, row.Slope })
        {
            // An edit commits on focus loss or Enter, and both can fire for the same edit, so
            // Changed may run twice.
            box.LostFocus += (_, _) => Changed();
            box.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    Changed();
                }
            };
        }
        line.Child = grid;
        line.Padding = new Thickness(8, 3, 8, 3);
        line.BorderBrush = new Media.SolidColorBrush(Line);
        line.BorderThickness = new Thickness(0, 1, 0, 0);
        // This position is temporary, since PaintRows re-sorts _rows by level.
        _rows.Insert(at, row);
    }

    /// <summary>
    /// Notes start collapsed; PaintRows shows them only on the top row when a road exists.
    /// </summary>
    private static Controls.TextBlock Note(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = Arctic.Brush("Muted"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(6, 0, 0, 0),
        Visibility = Visibility.Collapsed
    };

    /// <summary>The road row: its level follows the top tier, its width and outer slope are
    /// typed here.</summary>
    private void BuildRoad()
    {
        // The road row shares the tier columns; the delete column stays empty.
        var grid = Columns();
        void Place(System.Windows.FrameworkElement e, int column)
        {
            e.Margin = new Thickness(0, 0, 4, 0);
            Controls.Grid.SetColumn(e, column);
            grid.Children.Add(e);
        }
        Place(new Controls.TextBlock { Text = "คันบ่อ · ถนนรอบบ่อ", FontSize = 12.5, FontWeight = FontWeights.Medium, Foreground = new Media.SolidColorBrush(Darker(RoadColour)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) }, 0);
        _roadLevel.Foreground = new Media.SolidColorBrush(Darker(RoadColour));
        Place(_roadLevel, 1);
        Place(_roadWidth, 2);
        Place(_roadSlope, 3);
        _roadWidth.ToolTip = "ถนนรอบบ่อ กว้าง (ม.) — ระดับเดียวกับชั้นบนสุด";
        _roadSlope.ToolTip = "ลาดคันดินด้านนอก 1 : ค่านี้ — จากขอบถนนลง (ถม) หรือขึ้น (ขุด) จนชนผิวดินเดิม";
        foreach (var box in new[] { _roadWidth, _roadSlope })
        {
            box.LostFocus += (_, _) => Changed();
            box.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    Changed();
                }
            };
        }
        _roadLine.Child = grid;
        _roadLine.Padding = new Thickness(8, 5, 8, 5);
        _roadLine.Background = new Media.SolidColorBrush(RoadRow);
        _roadLine.BorderBrush = new Media.SolidColorBrush(Line);
        _roadLine.BorderThickness = new Thickness(0, 1, 0, 0);
    }

    private void AddRow()
    {
        // Appears between the two top tiers.
        var current = Tiers();
        // The new row goes just below the top tier, at level midway between the two top tiers.
        // Example: levels 156, 159, 162, 167 give at = 3, so it lands between 162 and 167 at
        // 164.5. With one tier at 156 the upper level is taken as 159, giving 157.5.
        var at = Math.Max(1, current.Count - 1);
        var like = current[Math.Max(0, at - 1)];
        var next = current.Count > 1 ? current[at] : like with { Level = like.Level + 3 };
        // The new tier copies the slope of the tier below it and gets flat 3.
        NewRow(new PondTier("ตะพัก", Math.Round((like.Level + next.Level) / 2, 2), 3, like.Slope), at);
        PaintRows();
        Changed();
    }

    /// <summary>Sorts the rows by level and lists them top first, under the road row when there
    /// is more than one tier; the top tier's own flat and slope then give way to the road's.</summary>
    private void PaintRows()
    {
        // Rows are sorted by parsed level, with unparsable levels counting as 0; OrderBy is
        // stable, so equal levels keep their order.
        var ordered = _rows.OrderBy(r => Number(r.Level.Text, 0)).ToList();
        _rows.Clear();
        _rows.AddRange(ordered);
        _rowsPanel.Children.Clear();
        var road = _rows.Count > 1;
        if (road)
        {
            // The road row goes first, then the tier rows top-down.
            _rowsPanel.Children.Add(_roadLine);
        }
        for (var i = _rows.Count - 1; i >= 0; i--)
        {
            _rowsPanel.Children.Add(_rows[i].Line);
        }
        // The road label shows the top row's level, since the road sits at that level.
        _roadLevel.Text = road ? $"= +{Number(_rows[^1].Level.Text, 0):0.00}" : "";
        for (var i = 0; i < _rows.Count; i++)
        {
            var top = road && i == _rows.Count - 1;
            // The bottom row's flat is disabled because the drawn outline defines it.
            _rows[i].Flat.IsEnabled = i > 0;
            _rows[i].Flat.ToolTip = i == 0 ? "ก้นบ่อ = เส้นที่วาด (หรือคำนวณจากแนวปากบ่อ)" : "ความกว้างทางราบที่ระดับนี้";
            _rows[i].Slope.ToolTip = "ลาดขึ้นไปชั้นด้านบน 1 : ค่านี้";
            // On the top row under a road, Hidden rather than Collapsed keeps the column space
            // while the notes show instead.
            _rows[i].Flat.Visibility = _rows[i].Slope.Visibility = top ? Visibility.Hidden : Visibility.Visible;
            _rows[i].FlatNote.Visibility = _rows[i].SlopeNote.Visibility = top ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private void Changed()
    {
        // Edits made while SetTiers is filling the rows are ignored.
        if (_filling)
        {
            return;
        }
        // Repainting first re-sorts rows after a level edit, before the host is notified.
        PaintRows();
        SettingsChanged?.Invoke();
    }
}
