/*
 * Builds a bending-detail panel on top of a BarWorkbench: a summary chip in the workbench's chip
 * row plus a table with one row per BendItem, showing a tick, a colour stripe, the bar-set count
 * and a state tag. SetItems replaces the list and repaints both the chip and the table. Ticks
 * write into the static Off set, so unticked partitions carry over to any later instance. Chosen
 * reads Off together with each item's bar count, so the workbench count and anything the host
 * builds from Chosen always agree with the ticks. Tick changes reach the host through
 * SettingsChanged, and view links reach it through OpenView.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

public sealed class BendingDetailBar
{
    /// <summary>
    /// Light border colour shared by the chip border and the table frame so both match.
    /// </summary>
    static readonly System.Windows.Media.Color Line = System.Windows.Media.Color.FromRgb(215, 224, 234);

    readonly BarWorkbench _wb;
    readonly System.Windows.Controls.Button _chip;
    /// <summary>
    /// Starts empty so the PaintChip and Fill calls in the constructor draw the "nothing selected"
    /// state before the host supplies any items.
    /// </summary>
    IReadOnlyList<BendItem> _items = [];

    /// <summary>Partition ที่ไม่ติ๊ก — static จึงคงอยู่ข้ามการปิด/เปิดแถบ</summary>
    static readonly HashSet<string> Off = [];

    /// <summary>
    /// The owner handle and the width of 1180 are passed straight to the BarWorkbench; this class
    /// keeps no other reference to them.
    /// </summary>
    public BendingDetailBar(nint owner)
    {
        _wb = new BarWorkbench("Bending Detail", "รายละเอียดตัดเหล็ก", "BendingDetail", "เลือกฐานราก/คาน",
            "คลิกฐานราก เสา คาน พื้น หรือบันไดในวิวทีละตัว · ลากกรอบ = ทุกตัวในกรอบ · คลิกซ้ำ = เอาออก · ฐานรากต่อ Type · เสาต่อ Type ในชั้นที่เลือก · คานต่อแนว · พื้นต่อ Mark · บันไดต่อตัว · Finish = จบการเลือก",
            "ยังไม่ได้เลือก", owner, 1180)
        {
            CreateTip = "สร้าง Drafting View ต่อ Type ที่ติ๊ก (ชื่อ F3_BENDING DETAIL): 3D ประกอบ + ตารางตัดเหล็ก — วิวเดิมวาดใหม่ในที่เดิม · ไม่สร้าง Sheet · Ctrl+Z ย้อนได้ทั้งชุด",
            CreateWord = "สร้าง Bending",
        };
        _wb.HideSection();
        _chip = new System.Windows.Controls.Button
        {
            Height = 44,
            Margin = new Thickness(0, 0, 6, 0),
            Padding = new Thickness(6, 0, 8, 0),
            Background = Brushes.White,
            Cursor = System.Windows.Input.Cursors.Hand,
            BorderBrush = new SolidColorBrush(Line),
            BorderThickness = new Thickness(1),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            ToolTip = "ฐานราก/คานที่เลือก — คลิกเพื่อเปิดแผง",
        };
        AutomationProperties.SetName(_chip, "ที่เลือก");
        // Clicking the chip only unfolds the workbench panel; it does not change the selection.
        _chip.Click += (_, _) => _wb.Unfold();
        _wb.Chips.Children.Add(_chip);
        // The chip must already exist here, because PaintChip writes into _chip.Content.
        PaintChip();
        Fill();
    }

    /// <summary>รหัสที่ยังถูกเลือก (มีเหล็ก + ติ๊ก) — แหล่งเดียว ลำดับ Type</summary>
    public IReadOnlyList<BendItem> Chosen => _items.Where(i => i.Bars > 0 && !Off.Contains(i.Partition)).ToList();

    /// <summary>
    /// Adds the partitions to Off, then recounts and rebuilds the table so the ticks show the
    /// change. Unlike a tick click, this does not raise SettingsChanged.
    /// </summary>
    public void Untick(IEnumerable<string> partitions)
    {
        foreach (var p in partitions) Off.Add(p);
        _wb.SetCount(Chosen.Count);
        Fill();
    }

    /// <summary>สีประจำ Type ตามดัชนี Type — ชิป/แถบ แหล่งเดียว</summary>
    public Color ColourOf(string partition)
    {
        // Colour follows the item's position in the current list, using the first match.
        // Reordering or replacing items can therefore change a Type's colour. A partition not in
        // the list gets a fixed fallback colour.
        var idx = _items.ToList().FindIndex(l => l.Partition == partition);
        // The palette wraps around: if it held 6 colours, the item at index 7 would get colour 1.
        return idx >= 0 ? FootingDetailBar.TypeColours[idx % FootingDetailBar.TypeColours.Length] : Color.FromRgb(240, 154, 94);
    }

    /// <summary>
    /// picked is used only for the chip text; the workbench count comes from Chosen, so items
    /// without bars or with their partition in Off are not counted.
    /// </summary>
    public void SetItems(IReadOnlyList<BendItem> items, int picked)
    {
        _items = items;
        // Blank when there are no items, otherwise for example "3 Type".
        _wb.SetSampleName(_items.Count == 0 ? "" : $"{_items.Count} Type");
        _wb.SetCount(Chosen.Count);
        PaintChip(picked);
        Fill();
    }

    void PaintChip(int picked = 0)
    {
        var head = _items.Count == 0
            ? "–"
            : $"เลือก {picked} ชิ้น · {_items.Count} Type";
        var swatch = new Grid { Width = 22, Height = 22, Margin = new Thickness(0, 0, 7, 0) };
        if (_items.Count == 0) swatch.Children.Add(new Border { CornerRadius = new CornerRadius(4), Background = new SolidColorBrush(Color.FromRgb(227, 232, 238)) });
        else
        {
            // The swatch shows at most four stripes: 2 items give 2 columns, while 9 items give 4
            // columns showing only the first four items' colours.
            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = Math.Min(_items.Count, 4), Rows = 1 };
            foreach (var it in _items.Take(4))
                grid.Children.Add(new Border { Background = new SolidColorBrush(ColourOf(it.Partition)) });
            swatch.Children.Add(new Border { CornerRadius = new CornerRadius(4), ClipToBounds = true, Child = grid });
        }
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = "ฐานราก · เสา · คาน · พื้น · บันได", FontSize = 11, Foreground = Arctic.Brush("Muted") });
        text.Children.Add(new TextBlock { Text = head, FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 12.5 });
        var content = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        content.Children.Add(swatch);
        content.Children.Add(text);
        content.Children.Add(new TextBlock { Text = "▾", Margin = new Thickness(8, 0, 0, 0), Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center });
        _chip.Content = content;
    }

    void Fill()
    {
        // Rebuilds the whole panel on every call, so tick and link handlers are recreated each
        // time and never point at stale items.
        _wb.Sets.Children.Clear();
        _wb.Sets.Children.Add(new TextBlock { Text = $"Bending Detail — {_items.Count} Type", FontWeight = System.Windows.FontWeights.Medium, FontSize = 13, Margin = new Thickness(2, 0, 0, 6) });
        if (_items.Count == 0)
        {
            _wb.Sets.Children.Add(Note("คลิกหรือลากกรอบเลือกฐานราก เสา คาน พื้น หรือบันไดในวิว — ฐานรากต่อ Type (F3_BENDING DETAIL) · เสาต่อ Type ในช่วงชั้นที่เลือก · คานที่ต่อกันในแนวเดียวได้วิวเดียว · พื้นต่อ Mark · บันไดต่อตัว"));
            return;
        }
        var table = new Grid();
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });   // สถานะ + เข้าวิว
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });       // แถวหัวตาราง
        // Local helper that places an element at a row and column and adds it to the table.
        void Cell(UIElement e, int row, int col) { Grid.SetRow(e, row); Grid.SetColumn(e, col); table.Children.Add(e); }
        string[] heads = ["", "Type", "เหล็ก", "วิว"];
        for (int h = 0; h < heads.Length; h++)
            Cell(new TextBlock { Text = heads[h], FontSize = 11, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(6, 0, 10, 4) }, 0, h);
        int row = 1;
        foreach (var it in _items)
        {
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var has = it.Bars > 0;
            // A tick is shown checked only when the item has bars and its partition is not in Off.
            // It is disabled when there are no bars, because Chosen drops such items whatever
            // their tick says.
            var tick = Kit.Check("", has && !Off.Contains(it.Partition));
            tick.IsEnabled = has;
            tick.Margin = new Thickness(4, 4, 4, 4);
            tick.VerticalAlignment = VerticalAlignment.Center;
            tick.ToolTip = has ? "ติ๊ก = สร้าง/วาดใหม่ วิวของ Type นี้" : "ยังไม่มีเหล็กจากคำสั่ง เหล็กเสริม";
            AutomationProperties.SetName(tick, "สร้าง Bending " + it.Partition);
            // Toggles the partition in Off, updates the count and notifies the host. The table is
            // not rebuilt here, because the checkbox already shows the new state.
            tick.Click += (_, _) => { if (tick.IsChecked == true) Off.Remove(it.Partition); else Off.Add(it.Partition); _wb.SetCount(Chosen.Count); SettingsChanged?.Invoke(); };
            Cell(tick, row, 0);
            var who = new DockPanel { Margin = new Thickness(6, 4, 10, 4) };
            var swatch = new Border { Width = 4, Margin = new Thickness(0, 0, 8, 0), CornerRadius = new CornerRadius(2), Background = new SolidColorBrush(ColourOf(it.Partition)) };
            DockPanel.SetDock(swatch, Dock.Left);
            who.Children.Add(swatch);
            var names = new StackPanel();
            names.Children.Add(new TextBlock { Text = it.Partition + " (" + DetailLayout.WorkName(it.Work) + ")", FontSize = 12.5, FontWeight = System.Windows.FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis });
            if (it.Title.Length > 0)
                names.Children.Add(new TextBlock { Text = it.Title, FontSize = 11, Foreground = Arctic.Brush("Muted"), TextTrimming = TextTrimming.CharacterEllipsis });
            who.Children.Add(names);
            Cell(who, row, 1);
            Cell(new TextBlock { Text = has ? $"{it.Bars} ชุด" : "ไม่มีเหล็ก", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 4, 10, 4), Foreground = has ? Arctic.Brush("Text") : Arctic.Brush("Muted") }, row, 2);
            // UpToDate has three states: null gives the "new" tag, false the "update" tag and true
            // the "current" tag.
            var state = it.UpToDate switch
            {
                null => Kit.Tag("ใหม่", TagKind.Info),
                false => Kit.Tag("อัปเดต", TagKind.Note),
                true => Kit.Tag("ทันสมัย", TagKind.Done),
            };
            var cell = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 4, 4, 4) };
            cell.Children.Add(state);
            // The open link appears only when the item already has a view. It passes the
            // partition, not the view name, to OpenView.
            if (it.View != null)
            {
                var open = Kit.Link("↗");
                open.Margin = new Thickness(6, 0, 0, 0);
                open.ToolTip = "เปิดวิว " + it.View + " (ปิดแถบนี้)";
                AutomationProperties.SetName(open, "เปิดวิว " + it.Partition);
                open.Click += (_, _) => OpenView?.Invoke(it.Partition);
                cell.Children.Add(open);
            }
            Cell(cell, row, 3);
            row++;
        }
        _wb.Sets.Children.Add(new Border { BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6), Padding = new Thickness(4, 6, 4, 4), Child = table });
        _wb.Sets.Children.Add(Note("Drafting View ชื่อ F3_BENDING DETAIL · ซ้าย 3D ประกอบ สีตามรหัส A, B, C … · ขวา ตารางตัดเหล็ก: รหัส · รูป 2D ระยะจริงทุกขา · ใน 3D · ขนาด · จำนวน · ยาว/เส้น · น้ำหนัก · รวม · แผ่นงานไม่ถูกแตะ"));
        // This extra note appears only when at least one listed item has zero bars.
        if (_items.Any(i => i.Bars == 0)) _wb.Sets.Children.Add(Note("Type ที่ไม่มีเหล็ก: สร้างเหล็กด้วย เหล็กเสริม › ฐานราก/คาน ก่อน"));
    }

    /// <summary>
    /// Shared style for the muted, wrapping explanatory notes under the table.
    /// </summary>
    static TextBlock Note(string text) => new()
    { Text = text, FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(2, 6, 2, 0) };

    public BarWorkbench Workbench => _wb;
    public bool IsClosed => _wb.IsClosed;

    /// <summary>
    /// Raised only by tick clicks in the table; SetItems and Untick do not raise it.
    /// </summary>
    public event Action? SettingsChanged;

    /// <summary>เปิดวิว Type นี้</summary>
    public event Action<string>? OpenView;

    public void Show() => _wb.Show();
    public void Activate() => _wb.Activate();
    public void Close() => _wb.Close();

    /// <summary>
    /// Forwards to the workbench; problem flags the text as an error state there.
    /// </summary>
    public void SetStatus(string text, bool problem = false) => _wb.SetStatus(text, problem);
}
