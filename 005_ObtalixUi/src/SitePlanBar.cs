/*
 * Builds the floating UI for a site plan: a wide toolbar docked at the bottom centre and a
 * separate pin panel window on the right. It holds no plan logic of its own. Clicks are raised as
 * events, and the host sends state back through SetData, SetTool, SetImage, SetBusy and SetStatus.
 * Those calls update the fields _data, _tool, _drawing and _renaming, and Render then rebuilds the
 * context row and the pin list from those fields. Closing the toolbar also closes the pin panel
 * and raises Closed, while closing only the pin panel just hides it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.SitePlan;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

// แถบเครื่องมือลอยของ "ผังบริเวณ" + แผงหมุด
public sealed class SitePlanBar
{
    /// <summary>
    /// Raised straight from the three tool buttons with no arguments; the host decides what each
    /// tool does.
    /// </summary>
    public event Action? ImportDeed, DrawPins, EditPin;
    /// <summary>
    /// Carries one of the keys "undo-point", "cancel" or "finish" from the buttons shown while
    /// drawing.
    /// </summary>
    public event Action<string>? PickAction;
    /// <summary>
    /// Arguments are the pin id and the new name exactly as typed, without trimming.
    /// </summary>
    public event Action<string, string>? Rename;
    public event Action<string>? DeletePin;

    /// <summary>
    /// Argument is the deed area in square metres, parsed from the rai, ngan and wa fields.
    /// </summary>
    public event Action<double>? ToDeed;
    /// <summary>
    /// Arguments are the paper name, whether it is landscape, and the scale step, where 0 means fit
    /// to paper.
    /// </summary>
    public event Action<string, bool, int>? SetFrame;
    public event Action<SiteLabels>? LabelsChanged;
    /// <summary>
    /// These two events are forwarded from PictureTools unchanged.
    /// </summary>
    public event Action<int>? ImageTransparency;
    public event Action<bool>? HideImageForNow;
    public event Action? Undo, Closed;

    /// <summary>
    /// Portrait and landscape alternate for each size, so the index is 2 × size + landscape; the
    /// constructor's SelectedIndex and the FindIndex in SetData both rely on this order.
    /// </summary>
    private static readonly (string Name, bool Landscape)[] Papers =
    [
        ("A4", false), ("A4", true),
        ("A3", false), ("A3", true),
        ("A2", false), ("A2", true),
        ("A1", false), ("A1", true)
    ];

    private readonly Window _window;
    private readonly Window _listWindow;
    private readonly ToolButton _deed, _pins, _edit;
    private readonly StackPanel _context;
    private readonly TextBox _rai, _ngan, _wa;
    private readonly ComboBox _paper, _scale;
    private readonly PictureTools _picture;
    private readonly TextBlock _status;
    private readonly StackPanel _list;
    /// <summary>
    /// _actions holds controls built once and enabled or disabled by SetBusy. _drawn holds controls
    /// from the latest render only, and it is cleared on every Render.
    /// </summary>
    private readonly List<UIElement> _actions = [], _drawn = [];
    private readonly nint _owner;

    /// <summary>
    /// Starts empty with no deed area, so the first SetData treats the previous plan as blank and
    /// fills or clears the area fields.
    /// </summary>
    private SitePlanData _data = new([], false, null, null, null, false, null);
    private SiteTool _tool = SiteTool.None;
    private bool _drawing;
    /// <summary>
    /// Id of the pin whose row is being edited, or null; RenderList shows a text box in place of
    /// that row.
    /// </summary>
    private string? _renaming;
    /// <summary>
    /// _closing is set as soon as the toolbar begins to close, so the pin panel's Closing handler
    /// lets it close for real. _closed is set only after the toolbar has closed, and it turns Show,
    /// Activate and Close into no-ops.
    /// </summary>
    private bool _closing, _closed;

    public SitePlanBar(string viewName, nint owner)
    {
        _deed = new ToolButton(MapToolIcons.Get("Deed"), "นำเข้า",
            "นำเข้ารูปโฉนด: คลิกหมุดบนรูป · เนื้อที่ · กรอบกระดาษ → สร้างผังบริเวณ");
        _pins = new ToolButton(MapToolIcons.Get("SitePins"), "หมุด",
            "หมุด: คลิกหมุดบนรูปทีละจุด ต่อเส้นเขตให้");
        _edit = new ToolButton(MapToolIcons.Get("Select"), "เลือก/แก้",
            "แก้หมุด: คลิกใกล้หมุด แล้วคลิกตำแหน่งใหม่");

        _context = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _rai = BarKit.Field("", 44); _ngan = BarKit.Field("", 40); _wa = BarKit.Field("", 52);
        _paper = new ComboBox { Width = 96, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        _scale = new ComboBox { Width = 124, Height = 28, VerticalContentAlignment = VerticalAlignment.Center };
        _picture = new PictureTools();
        _status = new TextBlock
        {
            FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(4, 6, 0, 0)
        };
        _list = new StackPanel();
        _owner = owner;

        // ── แผงหมุด: หน้าต่างของมันเอง ชิดขวา ─────
        _listWindow = BarKit.Floating("ผังบริเวณ — หมุด", 300, 600, owner);
        BarKit.RightSide(_listWindow);
        _listWindow.Content = BarKit.Panel(new ScrollViewer { Content = _list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }, _listWindow);
        // A user closing the pin panel only hides it, so it can be shown again from the list
        // button. It really closes only after the toolbar has set _closing.
        _listWindow.Closing += (_, e) => { if (!_closing) { e.Cancel = true; _listWindow.Hide(); } };

        _window = BarKit.Floating("ผังบริเวณ", 1560, 132, owner);
        BarKit.BottomCentre(_window);

        _deed.Button.Click += (_, _) => ImportDeed?.Invoke();
        _pins.Button.Click += (_, _) => DrawPins?.Invoke();
        _edit.Button.Click += (_, _) => EditPin?.Invoke();

        var center = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var tool in new[] { _deed, _pins, _edit })
        {
            center.Children.Add(tool.Button);
            _actions.Add(tool.Button);
        }
        center.Children.Add(BarKit.Divider());
        center.Children.Add(_context);

        foreach (var (name, landscape) in Papers)
            _paper.Items.Add(new ComboBoxItem { Content = name + (landscape ? " นอน" : " ตั้ง"), Tag = (name, landscape) });
        // Following the Papers order: index 3 = A-size 3 (1) × 2 + landscape (1).
        _paper.SelectedIndex = 3; // A3 นอน
        // Tag 0 stands for fit to paper; it reaches SetFrame as step 0.
        _scale.Items.Add(new ComboBoxItem { Content = "พอดีกระดาษ", Tag = 0 });
        foreach (var step in SitePlanDraw.Scales)
            _scale.Items.Add(new ComboBoxItem { Content = $"1:{step:N0}", Tag = step });
        _scale.SelectedIndex = 0;
        AutomationProperties.SetName(_paper, "กระดาษ");
        AutomationProperties.SetName(_scale, "สเกล");

        _picture.Transparency += t => ImageTransparency?.Invoke(t);
        _picture.HideForNow += h => HideImageForNow?.Invoke(h);
        // The picture controls join _actions so SetBusy disables them too. The list toggle and
        // close buttons are never added, so they stay usable while busy.
        _actions.AddRange(_picture.Actions);

        var undo = BarKit.IconButton("M9 7L4 12l5 5 M4 12h11a5 5 0 0 1 0 10h-3", "ย้อนกลับการแก้ล่าสุดของผังบริเวณ");
        undo.Click += (_, _) => Undo?.Invoke();
        var showList = BarKit.IconButton("M8 6h13 M8 12h13 M8 18h13 M3.5 6h.01 M3.5 12h.01 M3.5 18h.01", "แผงหมุด (แสดง / ซ่อน)");
        showList.Click += (_, _) => { if (_listWindow.IsVisible) _listWindow.Hide(); else _listWindow.Show(); };
        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Click += (_, _) => _window.Close();

        _actions.Add(undo);
        var top = new StackPanel { Orientation = Orientation.Horizontal };
        top.Children.Add(_picture.Panel);
        foreach (var tool in new Button[] { undo, showList, close }) top.Children.Add(tool);

        var bar = new DockPanel();
        DockPanel.SetDock(top, Dock.Right);
        bar.Children.Add(top);
        bar.Children.Add(center);

        var stacked = new StackPanel();
        stacked.Children.Add(bar);
        stacked.Children.Add(_status);
        _window.Content = BarKit.Panel(stacked, _window);

        // × ของแถบ = ปิดงาน แผงหมุดปิดตามด้วย
        _window.Closing += (_, _) =>
        {
            // Setting _closing before closing the pin panel matters: without it the panel's
            // Closing handler would cancel and only hide it.
            if (_closing) return;
            _closing = true;
            _listWindow.Close();
            Closed?.Invoke();
        };
        _window.Closed += (_, _) => _closed = true;
        _window.ToolTip = viewName;
        Shown.Track(_window);
        // First render uses the empty initial data, so the pin panel shows the no-pins hint.
        Render();
    }

    public Window Window => _window;
    public Window ListWindow => _listWindow;
    public bool IsClosed => _closed;

    /// <summary>
    /// Uses the owner handle kept from the constructor to convert the workspace rectangle.
    /// </summary>
    public void PlaceListAt(Rect workspacePixels)
        => BarKit.TopRightOf(_listWindow, workspacePixels, _owner);

    /// <summary>
    /// Shows the pin panel as well, even if the user had hidden it.
    /// </summary>
    public void Show() { if (!_closed) { _window.Show(); _listWindow.Show(); } }
    public void Activate() { if (!_closed) { Show(); _window.Activate(); } }

    public void Close()
    {
        // Goes through the normal window close, so the Closing handler closes the pin panel and
        // raises Closed.
        if (!_closed) _window.Close();
    }

    public void SetData(SitePlanData data)
    {
        // True when the plan before this call had no pins and no deed area, that is, a fresh plan.
        bool preserveDeed = _data.Pins.Count == 0 && _data.DeedAreaM2 is null;
        _data = data;
        // เติมช่องเนื้อที่เมื่อผังเดิมว่าง มีเนื้อที่โฉนด หรือช่องยังว่างและปิดกรอบแล้ว
        bool blank = _rai.Text.Length + _ngan.Text.Length + _wa.Text.Length == 0;
        // Fields are refilled when the old plan was blank, when a deed area exists, or when the
        // fields are empty and the outline is closed. Otherwise text the user typed is kept.
        // Example: no deed area, outline closed, fields empty, so the fields get the computed pin
        // area. With no deed area and an open outline on a fresh plan, FillDeed(0) clears them.
        if (preserveDeed || data.DeedAreaM2 is not null || (blank && data.Closed))
            FillDeed(data.DeedAreaM2 ?? (data.Closed ? SiteGeometry.AreaM2(data.Pins) : 0));
        if (data.Frame is { } f)
        {
            // Orientation is inferred from width > height. If no Papers entry matches, the paper
            // selection is left as it was.
            int paperIndex = Array.FindIndex(Papers, p => p.Name == f.Paper.Name && p.Landscape == f.Paper.WidthMm > f.Paper.HeightMm);
            if (paperIndex >= 0) _paper.SelectedIndex = paperIndex;
            // Selects the scale item whose Tag equals the frame's scale; a scale of 0 selects fit
            // to paper.
            foreach (ComboBoxItem item in _scale.Items)
                if (item.Tag is int step && step == f.Scale) _scale.SelectedItem = item;
        }

        Render();
    }

    public void SetTool(SiteTool tool, bool drawing)
    {
        _tool = tool;
        _drawing = drawing;
        Render();
    }

    public void SetImage(bool has, int transparency, bool hiddenForNow)
    {
        _picture.Set(has, transparency, hiddenForNow);
        _deed.Button.ToolTip = has
            ? "นำเข้ารูปโฉนด: เปิดรูปเดิมพร้อมหมุดที่คลิกไว้ (เปลี่ยนรูปได้ในหน้าต่าง)"
            : "นำเข้ารูปโฉนด: เลือกไฟล์ JPG / PNG";
    }

    public void SetBusy(bool busy)
    {
        // Disables or enables every control in _actions as a group.
        foreach (var element in _actions) element.IsEnabled = !busy;
        // Controls tagged "off" stay disabled when busy ends, so a disabled "adjust to deed" or
        // "set frame" button is not switched back on.
        foreach (var element in _drawn) element.IsEnabled = !busy && ((element as FrameworkElement)?.Tag as string) != "off";
        _list.IsEnabled = !busy;
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        // ข้อความยาวถูกตัด — ดูเต็มได้ที่ tooltip
        _status.ToolTip = text;
        // Problem messages use the Danger colour; all others use Muted.
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
    }

    private void FillDeed(double squareMetres)
    {
        // Zero or negative area clears all three fields rather than showing 0 rai 0 ngan 0 wa.
        if (squareMetres <= 0) { _rai.Text = _ngan.Text = _wa.Text = ""; return; }
        var area = ThaiArea.FromSquareMetres(squareMetres);
        _rai.Text = area.Rai.ToString(CultureInfo.InvariantCulture);
        _ngan.Text = area.Ngan.ToString(CultureInfo.InvariantCulture);
        // Wa is kept in tenths; for example 235 tenths is shown as "23.5", and 230 tenths as "23"
        // because of the "0.#" format.
        _wa.Text = (area.WaTenths / 10.0).ToString("0.#", CultureInfo.InvariantCulture);
    }

    // ── rendering ─────────────────────────────────────────────────────────

    private void Render()
    {
        // Cleared first so RenderContext and RenderList refill it with only the controls now on
        // screen.
        _drawn.Clear();
        _pins.SetOn(_tool == SiteTool.Pins);
        _edit.SetOn(_tool == SiteTool.Edit);
        RenderContext();
        RenderList();
    }

    // แถว 2 = บริบทของ *เครื่องมือที่เปิด* (ปรับตามงาน)
    private void RenderContext()
    {
        _context.Children.Clear();
        // While drawing, the row shows only the pin count and the three pick buttons. The early
        // return hides the area fields and frame controls, and these buttons are not in _drawn or
        // _actions.
        if (_drawing)
        {
            _context.Children.Add(new TextBlock
            {
                Text = $"{_data.Pins.Count} หมุด", FontSize = 12.5, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 10, 0)
            });
            _context.Children.Add(BarKit.Small("ย้อนจุด", () => PickAction?.Invoke("undo-point")));
            _context.Children.Add(BarKit.Small("ยกเลิก", () => PickAction?.Invoke("cancel")));
            _context.Children.Add(BarKit.Small("ปิดกรอบ ✓", () => PickAction?.Invoke("finish"), true));
            return;
        }

        // The same three TextBox instances are reused on every render, so typed text survives
        // re-rendering.
        foreach (var (label, field) in new[] { ("ไร่", _rai), ("งาน", _ngan), ("ตร.วา", _wa) })
        {
            AutomationProperties.SetName(field, "เนื้อที่ตามโฉนด " + label);
            _context.Children.Add(BarKit.Labelled(label, Loose(field)));
        }
        var toDeed = BarKit.Small("ปรับตามโฉนด", OnToDeed);
        toDeed.IsEnabled = _data.Closed;
        // The "off" tag marks this button for SetBusy so it stays disabled while the outline is
        // open.
        if (!_data.Closed) toDeed.Tag = "off";
        toDeed.ToolTip = _data.Closed
            ? "ย่อขยายเส้นเขตและรูปโฉนดรอบกลางแปลง จนเนื้อที่เท่าโฉนด"
            : "ปิดกรอบหมุดก่อน (อย่างน้อย 3 หมุด)";
        _drawn.Add(toDeed);
        _context.Children.Add(toDeed);

        _context.Children.Add(BarKit.Divider());
        _context.Children.Add(BarKit.Labelled("กระดาษ", Loose(_paper)));
        _context.Children.Add(BarKit.Labelled("สเกล", Loose(_scale)));
        var frame = BarKit.Small("ตั้งกรอบ", () =>
        {
            // Both tags must match their expected types: the (name, landscape) tuple from Papers
            // and the int scale step. If either selection is missing, no event is raised.
            if (_paper.SelectedItem is ComboBoxItem { Tag: ValueTuple<string, bool> paper }
                && _scale.SelectedItem is ComboBoxItem { Tag: int step })
                SetFrame?.Invoke(paper.Item1, paper.Item2, step);
        }, true);
        // Setting a frame needs at least one pin; the "off" tag keeps it disabled through SetBusy.
        frame.IsEnabled = _data.Pins.Count > 0;
        if (_data.Pins.Count == 0) frame.Tag = "off";
        frame.ToolTip = "ตั้งสเกลแปลน + Crop ตามกรอบกระดาษ (พอดีกระดาษ = เลือกสเกลกลมที่แปลงพอดีให้)";
        _drawn.Add(frame);
        _context.Children.Add(frame);
    }

    // ถอดออกจากแผงเดิมก่อนใส่ใหม่
    private static UIElement Loose(FrameworkElement field)
    {
        (field.Parent as Panel)?.Children.Remove(field);
        // Clearing _context removes the old label wrappers, but a field still belongs to its
        // wrapper panel until it is detached here. Fields whose parent is not a Panel are returned
        // unchanged.
        return field;
    }

    private void OnToDeed()
    {
        // Invalid input shows the parser's error in the status line in the Danger colour, and
        // ToDeed is not raised.
        if (!ThaiArea.TryParse(_rai.Text, _ngan.Text, _wa.Text, out var area, out var error))
        {
            SetStatus(error, problem: true);
            return;
        }
        ToDeed?.Invoke(area.SquareMetres);
    }

    // แผงขวา: รายการหมุด + เนื้อที่ + ตัวเลือกป้าย
    private void RenderList()
    {
        _list.Children.Clear();
        var header = new DockPanel { Margin = new Thickness(4, 0, 4, 6) };
        var chip = BarKit.Chip(_data.Closed ? "ปิดกรอบแล้ว" : $"{_data.Pins.Count} หมุด · ยังไม่ปิดกรอบ",
            _data.Closed ? "Success" : "Warning");
        DockPanel.SetDock(chip, Dock.Right);
        header.Children.Add(chip);
        header.Children.Add(new TextBlock { Text = "หมุดหลักเขต", FontSize = 13.5, FontWeight = FontWeights.Medium });
        _list.Children.Add(header);

        // Side lengths are computed only with two or more pins; otherwise the array is empty.
        var sides = _data.Pins.Count >= 2 ? SiteGeometry.SideLengthsM(_data.Pins) : [];
        for (int i = 0; i < _data.Pins.Count; i++)
        {
            var pin = _data.Pins[i];
            // The pin being renamed gets an editable row in place of its normal row.
            if (pin.Id == _renaming) { _list.Children.Add(RenameRow(pin)); continue; }

            // Each pin shows the side to the next pin. The last pin shows one only when the
            // outline is closed, and it wraps to the first pin; for example, with 4 pins closed,
            // pin 3 uses sides[3] and names pin 0. A single open pin gets no text, so the empty
            // sides array is never indexed.
            string side = i < _data.Pins.Count - 1 || _data.Closed
                ? SitePlanText.SideLabel(sides[i]) + " → " + _data.Pins[(i + 1) % _data.Pins.Count].Name
                : "";
            var text = new StackPanel { Margin = new Thickness(8, 4, 4, 4) };
            text.Children.Add(new TextBlock { Text = pin.Name, FontSize = 12.5 });
            if (side.Length > 0) text.Children.Add(new TextBlock { Text = side, FontSize = 11, Foreground = Arctic.Brush("Muted") });

            string id = pin.Id;
            var rename = BarKit.RowIcon("M4 20h4L19 9l-4-4L4 16z M13.5 6.5l4 4", "แก้ชื่อ " + pin.Name, Arctic.Brush("Muted"));
            // Only the list is rebuilt, because renaming does not change the context row.
            rename.Click += (_, _) => { _renaming = id; RenderList(); };
            var delete = BarKit.RowIcon("M4 7h16 M9 7V4h6v3 M6 7l1 13h10l1-13 M10 11v6 M14 11v6", "ลบ " + pin.Name, Arctic.Brush("Danger"));
            delete.Click += (_, _) => DeletePin?.Invoke(id);

            var row = new DockPanel();
            DockPanel.SetDock(delete, Dock.Right);
            DockPanel.SetDock(rename, Dock.Right);
            row.Children.Add(delete);
            row.Children.Add(rename);
            row.Children.Add(text);
            _list.Children.Add(new Border { Child = row, BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(0, 0, 0, 1) });
        }
        // With no pins, the loop above adds nothing and this hint takes its place.
        if (_data.Pins.Count == 0)
            _list.Children.Add(new TextBlock
            {
                Text = "ยังไม่มีหมุด — วางรูปโฉนด แล้วกด หมุด คลิกหมุดบนรูปทีละจุด",
                FontSize = 12, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4)
            });

        var land = new StackPanel { Margin = new Thickness(4, 10, 4, 0) };
        land.Children.Add(new TextBlock { Text = "เนื้อที่", FontSize = 13, FontWeight = FontWeights.Medium });
        if (_data.Closed)
        {
            double now = SiteGeometry.AreaM2(_data.Pins);
            land.Children.Add(new TextBlock { Text = $"ตอนนี้ {SitePlanText.AreaOnScreen(now)} · {SitePlanText.SquareMetres(now)} ตร.ม.", FontSize = 12, TextWrapping = TextWrapping.Wrap });
            if (_data.DeedAreaM2 is { } deed)
            {
                // The area counts as matching the deed when it is within 0.05 m².
                bool matches = Math.Abs(deed - now) < 0.05;
                var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                row.Children.Add(new TextBlock { Text = "โฉนด " + SitePlanText.AreaOnScreen(deed), FontSize = 12 });
                row.Children.Add(BarKit.Chip(matches ? "ตรงโฉนด" : "ยังไม่ตรงโฉนด", matches ? "Success" : "Warning"));
                land.Children.Add(row);
            }
        }
        else land.Children.Add(new TextBlock { Text = "ปิดกรอบก่อนจึงคิดเนื้อที่", FontSize = 12, Foreground = Arctic.Brush("Muted") });
        _list.Children.Add(land);

        var labels = new StackPanel { Margin = new Thickness(4, 12, 4, 0) };
        labels.Children.Add(new TextBlock { Text = "ป้าย", FontSize = 13, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 4) });
        // Each tick box gets a function that copies these labels with one flag changed. The copy
        // is based on the labels as they were at this render.
        var shown = _data.Shown;
        labels.Children.Add(Tick("เนื้อที่ + ระยะข้าง", shown.AreaAndSides, on => shown with { AreaAndSides = on }));
        labels.Children.Add(Tick("ชื่อหมุด", shown.PinNames, on => shown with { PinNames = on }));
        labels.Children.Add(Tick("ทิศเหนือ", shown.North, on => shown with { North = on }));
        labels.Children.Add(Tick("ตารางหมุด / ระยะ", shown.Table, on => shown with { Table = on }));
        _list.Children.Add(labels);

        _list.Children.Add(new TextBlock
        {
            Text = "ดินสอ = แก้ชื่อหมุด (เช่น ล.1234 ตามโฉนด) · ถังขยะ = ลบหมุด (↶ ย้อนได้)",
            FontSize = 11.5, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(4, 10, 4, 0)
        });
    }

    private CheckBox Tick(string text, bool on, Func<bool, SiteLabels> change)
    {
        var box = new CheckBox { Content = text, IsChecked = on, Margin = new Thickness(0, 2, 0, 2), FontSize = 12.5 };
        // A null IsChecked counts as unchecked.
        box.Click += (_, _) => LabelsChanged?.Invoke(change(box.IsChecked == true));
        // Tick boxes join _drawn so SetBusy disables them too.
        _drawn.Add(box);
        return box;
    }

    private UIElement RenameRow(SitePin pin)
    {
        var field = new TextBox { Text = pin.Name, Height = 28, VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(6, 0, 6, 0) };
        AutomationProperties.SetName(field, "ชื่อใหม่ของ " + pin.Name);
        void Save(bool keep)
        {
            // Cleared before raising Rename so the next RenderList draws a normal row again.
            _renaming = null;
            // Blank names and names that only differ by surrounding spaces are ignored; Escape
            // passes keep = false and drops the edit.
            if (keep && !string.IsNullOrWhiteSpace(field.Text) && field.Text.Trim() != pin.Name)
                Rename?.Invoke(pin.Id, field.Text);
            RenderList();
        }
        field.KeyDown += (_, e) =>
        {
            // Marking the key handled stops it from also reaching other handlers.
            if (e.Key == Key.Enter) { e.Handled = true; Save(true); }
            else if (e.Key == Key.Escape) { e.Handled = true; Save(false); }
        };
        var ok = GlassWindow.PrimaryButton("");
        ok.Content = Icons.Shape("M5 12.5l4.5 4.5L19 7.5", 14, Brushes.White, 1.6);
        ok.MinWidth = 0; ok.Width = 30; ok.Height = 28; ok.Padding = new Thickness(0);
        ok.Margin = new Thickness(4, 0, 0, 0);
        ok.IsDefault = false; // Enter ในช่องจัดการเองแล้ว
        AutomationProperties.SetName(ok, "บันทึกชื่อ");
        ok.Click += (_, _) => Save(true);
        var row = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(ok, Dock.Right);
        row.Children.Add(ok);
        row.Children.Add(field);
        // โฟกัสช่องพร้อมเลือกชื่อเดิมทั้งหมด
        field.Loaded += (_, _) => { field.Focus(); field.SelectAll(); };
        return row;
    }
}
