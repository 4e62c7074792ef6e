/*
 * Builds a floating WPF bar for a roof-covering tool: a top row with pick, finish/cancel, create
 * and close buttons over a status line, and a side panel with summary counts, the chosen curtain
 * panel and its U/V spacing boxes, and cap offset/length boxes above a per-part cap list. The
 * class does no roof work itself; it raises Pick, FinishPick, CancelPick, Changed, Create and
 * Closed, and the caller then reads Panel, UMm, VMm, OffsetMm, MaxMm and Cap. The caller pushes
 * results back through SetFound, SetTally, SetPicking, SetBusy and SetStatus. The side panel is
 * exposed through Side, and KeepSideInBar docks it in the bar only when nothing else has parented
 * it.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.RoofCovering;
using Obtalix.Ui.Theme;
using Button = System.Windows.Controls.Button;
using Cursors = System.Windows.Input.Cursors;
using MenuItem = System.Windows.Controls.MenuItem;
using Orientation = System.Windows.Controls.Orientation;

namespace Obtalix.Ui;

/// <summary>Bar ของ Quick Roof แทน 3 Dialog เดิม (Panel / Cap / Create)</summary>
public sealed class QuickRoofBar
{
    private readonly Window _window;
    private readonly ToolButton _pick;
    private readonly TextBlock _found;
    private readonly Button _create;
    private readonly PickButtons _pickButtons;
    private readonly TextBlock _status;
    private readonly StackPanel _body, _side;
    private readonly IReadOnlyList<string> _panels;
    private readonly RoofCoveringSide _caps;
    private readonly TextBlock _panelName, _panelCount, _sumPanels, _sumCaps, _sumArea;
    private readonly TextBox _u, _v, _offset, _max;
    private string? _panel;
    /// <summary>
    /// Work count from the last SetFound; SetBusy reads it so Create is re-enabled after a busy
    /// spell only when there is something to build.
    /// </summary>
    private int _work;
    /// <summary>
    /// _picked is true once SetFound reports at least one roof and keeps the status line visible;
    /// _closed is set by the window's Closed event and guards Show, Activate and Close.
    /// </summary>
    private bool _picked, _closed;

    public QuickRoofBar(
        IReadOnlyList<string> panels,
        string? panel,
        double uMm,
        double vMm,
        IReadOnlyList<string> caps,
        IReadOnlyDictionary<CoverPart, string> chosen,
        double maxMm,
        double offsetMm,
        nint owner)
    {
        // ── ส่วนบน: เลือก | สร้าง | ปิด  ข้อความสถานะอยู่ใต้ชิด ──
        _pick = new ToolButton(MapToolIcons.Get("Select"), "เลือกหลังคา",
            "เลือกหลังคาทั้งชิ้น: คลิก · Ctrl+คลิก = เพิ่ม · ลากเมาส์คลุม = หลายหลัง · Finish หรือ Enter = จบ",
            compact: true);
        _found = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        _create = Kit.Primary("สร้าง");
        _pickButtons = new PickButtons();
        _status = new TextBlock
        {
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 560,
            Margin = new Thickness(4, 5, 0, 0)
        };
        _panelName = new TextBlock { FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Cursor = Cursors.Hand };
        _panelCount = new TextBlock
        {
            FontSize = 13, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 56, TextAlignment = TextAlignment.Right
        };

        _body = new StackPanel();
        var dock = new DockPanel();
        var close = GlassWindow.CloseButton("ปิด", 30);
        // The handler reads the _window field at click time, so it works even though the field is
        // assigned further down the constructor.
        close.Click += (_, _) => _window.Close();
        DockPanel.SetDock(close, Dock.Right);
        dock.Children.Add(close);
        var actions = new StackPanel { Orientation = Orientation.Horizontal };
        _pick.Button.Click += (_, _) => Pick?.Invoke();
        actions.Children.Add(_pick.Button);
        actions.Children.Add(_found);
        actions.Children.Add(BarKit.Divider());
        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 4, 0);
        actions.Children.Add(_pickButtons.Element);
        _create.Click += (_, _) => Create?.Invoke();
        _create.Margin = new Thickness(4, 0, 0, 0);
        actions.Children.Add(_create);
        dock.Children.Add(actions);
        _body.Children.Add(dock);
        _body.Children.Add(_status);

        _window = BarKit.Floating("Quick Roof", 520, 110, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);
        _window.Content = BarKit.Panel(_body, _window);
        // Closed is raised from Closing, so its handlers run while IsClosed is still false;
        // _closed flips only on the later Closed event.
        _window.Closing += (_, _) => Closed?.Invoke();
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);

        // ── ส่วนข้าง: สรุป · แผ่น(U,V) · ครอบ(Offset, ความยาว) ──
        _panels = panels;
        // The requested panel is kept only if it is in the list, otherwise the first entry is
        // used, or null for an empty list; e.g. "A" with list ["B","C"] gives "B".
        _panel = panel is not null && panels.Contains(panel) ? panel : panels.FirstOrDefault();

        _side = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        _side.Children.Add(new TextBlock { Text = "Quick Roof", FontSize = 14, FontWeight = FontWeights.SemiBold });

        // สรุป — จำนวนที่จะสร้าง (≈ = ค่าประมาณก่อนสร้าง)
        _sumPanels = Big();
        _sumCaps = Big();
        _sumArea = Big();
        var sum = new Grid { Margin = new Thickness(0, 10, 0, 4) };
        // Five columns: even indexes 0, 2 and 4 share the width equally and hold the three stat
        // cards, odd indexes 1 and 3 are fixed 6-pixel gaps.
        for (int column = 0; column < 5; column++)
            sum.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = column % 2 == 1 ? new GridLength(6) : new GridLength(1, GridUnitType.Star)
            });
        Stat(_sumPanels, "แผ่น", 0);
        Stat(_sumCaps, "ครอบ", 2);
        Stat(_sumArea, "ตร.ม.", 4);
        _side.Children.Add(sum);

        _side.Children.Add(Section("แผ่นหลังคา", true));
        _u = Box(uMm, "U (Vertical): ระยะแผ่นขึ้นลาด มม.");
        _v = Box(vMm, "V (Horizontal): ระยะแผ่นตามชายคา มม.");
        var dims = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        dims.Children.Add(Tag("U (Vertical)"));
        dims.Children.Add(_u);
        dims.Children.Add(Tag("  V (Horizontal)"));
        dims.Children.Add(_v);
        dims.Children.Add(Tag(" มม."));

        // ชื่อแผ่นกดเลือกจากเมนู (Curtain Panel แบบ Pattern ในไฟล์) ใต้ชื่อคือช่อง U/V
        var panelStack = new StackPanel { Margin = new Thickness(10, 0, 8, 0) };
        _panelName.MouseLeftButtonUp += (_, _) => OpenPanels();
        panelStack.Children.Add(_panelName);
        panelStack.Children.Add(dims);
        _side.Children.Add(Row("#4A6FA5", panelStack, _panelCount));
        // Must run after _panel is resolved above so the name line shows either the chosen panel
        // or the prompt to pick one.
        ShowPanel();

        var capRow = new DockPanel { Margin = new Thickness(0, 12, 0, 2) };
        _offset = Box(offsetMm, "Offset: ยกครอบขึ้นจากผิวหลังคา ตั้งฉากกับผืนสองข้างของสัน (พ้นกระเบื้อง)");
        _max = Box(maxMm, "ครอบแต่ละชิ้นยาวไม่เกินนี้ มม.");
        var capSize = new StackPanel { Orientation = Orientation.Horizontal };
        capSize.Children.Add(Tag("Offset"));
        capSize.Children.Add(_offset);
        capSize.Children.Add(Tag("  ยาวไม่เกิน"));
        capSize.Children.Add(_max);
        DockPanel.SetDock(capSize, Dock.Right);
        capRow.Children.Add(capSize);
        capRow.Children.Add(Section("ครอบ", false));
        _side.Children.Add(capRow);

        _caps = new RoofCoveringSide(caps, chosen, rowsOnly: true);
        // Cap choices made in the list are forwarded as this bar's own Changed event, the same
        // signal the number boxes and panel menu raise.
        _caps.Changed += () => Changed?.Invoke();
        _side.Children.Add(_caps.Element);

        // Starts in the unpicked state: status collapsed, the "not yet selected" text, and Create
        // disabled because work is 0.
        SetFound(0, 0);

        // Local function so it can add each card straight into the sum grid declared above.
        void Stat(TextBlock value, string label, int column)
        {
            var stack = new StackPanel();
            stack.Children.Add(value);
            stack.Children.Add(new TextBlock { Text = label, FontSize = 11, Foreground = Arctic.Brush("Muted") });
            var card = new Border
            {
                Background = Fill("#EEF4FB"), CornerRadius = new CornerRadius(8),
                Padding = new Thickness(8, 6, 8, 6),
                Child = stack
            };
            Grid.SetColumn(card, column);
            sum.Children.Add(card);
        }
    }

    public Window Window => _window;
    public bool IsClosed => _closed;
    /// <summary>ส่วนข้าง (สรุป · แผ่น · ครอบ) ให้ผู้เรียกนำไปวางเองได้</summary>
    public UIElement Side => _side;

    /// <summary>วางส่วนข้างไว้ใน bar ใต้แถวปุ่ม ถ้ายังไม่ได้วางที่ใด</summary>
    public void KeepSideInBar()
    {
        // A WPF element can have only one parent, so if the caller already placed Side elsewhere
        // it is left there.
        if (_side.Parent != null) return;
        _side.Width = 420;
        _side.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        // Index 1 puts the side panel between the button row at index 0 and the status line.
        _body.Children.Insert(1, _side);
    }

    public event Action? Pick, FinishPick, CancelPick, Changed, Create, Closed;

    /// <summary>Curtain Panel ที่เลือก</summary>
    public string? Panel => _panel;
    /// <summary>
    /// Parsed with the invariant culture; text that fails to parse or is below 10 falls back, e.g.
    /// "5" gives 340, and "1,000" also gives 340 because Float style allows no thousands separator.
    /// </summary>
    public double UMm => Number(_u.Text, 340);
    public double VMm => Number(_v.Text, 300);
    /// <summary>Offset ของแนวครอบ มม.</summary>
    public double OffsetMm => double.TryParse(_offset.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value >= 0 ? value : 0;
    public double MaxMm => Number(_max.Text, 330);
    public string Cap(CoverPart part) => _caps.Family(part);

    public void Show()
    {
        // A WPF window cannot be shown again once closed, so calls after closing are ignored.
        if (_closed) return;
        _window.Show();
    }

    public void Activate()
    {
        if (_closed) return;
        _window.Show();
        _window.Activate();
    }

    public void Close()
    {
        // Closing is skipped when already closed, so calling Close twice is harmless.
        if (!_closed) _window.Close();
    }

    public void SetPicking(bool picking)
    {
        _pick.SetOn(picking);
        _pickButtons.Show(picking, true);
    }

    public void SetBusy(bool busy)
    {
        _pick.Button.IsEnabled = !busy;
        _side.IsEnabled = !busy;
        // Create needs both conditions: not busy and a positive work count from the last SetFound.
        _create.IsEnabled = !busy && _work > 0;
    }

    /// <summary>ข้อความสถานะ</summary>
    public void SetStatus(string text, bool problem = false, bool show = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
        // The text is always stored, but it is visible only when roofs are picked, when it reports
        // a problem, or when show forces it.
        _status.Visibility = _picked || problem || show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>จำนวนหลังคาที่เลือก และจำนวนงานที่จะสร้าง</summary>
    public void SetFound(int roofs, int work)
    {
        _work = work;
        _picked = roofs > 0;
        // Visibility here depends only on _picked, so a problem message set earlier is hidden
        // again if this call reports no roofs.
        _status.Visibility = _picked ? Visibility.Visible : Visibility.Collapsed;
        _found.Text = _picked ? $"{roofs} หลังคา" : "ยังไม่ได้เลือก";
        _found.Foreground = Kit.Brush(_picked ? "Ink" : "Mute");
        // Create follows the new work count directly, even if SetBusy(true) had disabled it.
        _create.IsEnabled = work > 0;
    }

    public void SetTally(int panels, double areaMm2, IReadOnlyDictionary<CoverPart, (int Count, double Area)> caps, bool made)
    {
        // Counts not yet built get an "≈ " prefix to mark an estimate; e.g. 1234 with made false
        // gives "≈ 1,234".
        string value = (made ? "" : "≈ ") + panels.ToString("#,0", CultureInfo.InvariantCulture);
        // With no panel chosen the panel row shows a dash, while the summary card still shows the
        // count.
        _panelCount.Text = _panel == null ? "—" : value;
        _sumPanels.Text = value;
        // Cap total is the sum of every part's Count, with no estimate prefix.
        _sumCaps.Text = caps.Values.Sum(c => c.Count).ToString("#,0", CultureInfo.InvariantCulture);
        // Divides square millimetres by 1,000,000 to get square metres; e.g. 2,500,000 shows
        // "2.5".
        _sumArea.Text = (areaMm2 / 1_000_000).ToString("#,0.0", CultureInfo.InvariantCulture);
        _caps.SetTally(caps);
    }

    private void ShowPanel()
    {
        if (_panel is not null)
        {
            // The short name is shown, followed by a drop-down mark, while the full name goes in
            // the tooltip.
            _panelName.Text = RoofCoveringSide.Short(_panel) + "  ▾";
            _panelName.Foreground = Arctic.Brush("Text");
            _panelName.ToolTip = _panel;
        }
        else
        {
            _panelName.Text = "+ เลือกแผ่น";
            _panelName.Foreground = Fill("#1B5EA6");
            _panelName.ToolTip = "เลือก Curtain Panel แบบ Pattern (Adaptive) ในไฟล์";
        }
    }

    private void OpenPanels()
    {
        // The menu is rebuilt on every open from the panel list, with the current panel shown
        // checked.
        var menu = new ContextMenu { PlacementTarget = _panelName, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (string full in _panels)
        {
            var item = new MenuItem
            {
                Header = RoofCoveringSide.Short(full),
                ToolTip = full,
                IsCheckable = true,
                IsChecked = _panel == full
            };
            // Picking an item stores the full name, refreshes the name line and raises Changed;
            // each closure holds its own loop value.
            item.Click += (_, _) => { _panel = full; ShowPanel(); Changed?.Invoke(); };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    private TextBox Box(double value, string tip)
    {
        // The starting text uses the invariant culture, so Number and OffsetMm can parse it back
        // the same way.
        var box = Kit.Field(value.ToString(CultureInfo.InvariantCulture), 52);
        box.Height = 24;
        box.FontSize = 11.5;
        box.ToolTip = tip;
        // Changed fires only when an edit is committed, on losing focus or pressing Enter, not on
        // every keystroke.
        box.LostFocus += (_, _) => Changed?.Invoke();
        box.KeyDown += (_, e) => { if (e.Key == Key.Enter) Changed?.Invoke(); };
        return box;
    }

    /// <summary>แถวที่มีแถบสีด้านซ้าย ข้อความตรงกลาง และตัวเลขด้านขวา</summary>
    private static UIElement Row(string colour, UIElement words, UIElement count)
    {
        // Three columns: a 3-pixel colour bar, a stretching middle for the words, and an
        // auto-sized right column for the count.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(3) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(new Border { Width = 3, CornerRadius = new CornerRadius(2), Background = Fill(colour) });
        Grid.SetColumn(words, 1);
        grid.Children.Add(words);
        Grid.SetColumn(count, 2);
        grid.Children.Add(count);
        return new Border
        {
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(2, 9, 2, 9),
            Child = grid
        };
    }

    /// <summary>
    /// When margin is false the heading has no spacing, letting it sit in the cap row beside the
    /// offset and length boxes.
    /// </summary>
    private static TextBlock Section(string text, bool margin = true) => new()
    {
        Text = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
        Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center,
        Margin = margin ? new Thickness(0, 12, 0, 2) : new Thickness(0)
    };

    private static TextBlock Tag(string text) => new()
    {
        Text = text, FontSize = 11, VerticalAlignment = VerticalAlignment.Center,
        Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 0, 4, 0)
    };

    private static TextBlock Big() => new() { FontSize = 17, FontWeight = FontWeights.SemiBold, Text = "0" };

    private static double Number(string text, double fallback)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double value) && value >= 10
            ? value : fallback;

    /// <summary>
    /// Parses a hex colour string with WPF's BrushConverter, which yields a SolidColorBrush for
    /// these values.
    /// </summary>
    private static SolidColorBrush Fill(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
