/*
 * Builds a floating WPF bar for roof covering, docked at the bottom centre. It holds a roof pick
 * button with a found-count label, three line-kind checkboxes, max-length and offset fields, pick
 * finish/cancel buttons, a create button and a close button, above a status line. The bar does no
 * roof work itself: user actions go out through the Pick, FinishPick, CancelPick, Changed, Create
 * and Closed events, and the host sends results back through SetPicking, SetFound, SetStatus,
 * SetBusy and SetTally. SetFound stores the picked state and piece count, which SetBusy and
 * SetStatus then use to decide whether Create is enabled and whether the status line shows. A
 * separate RoofCoveringSide panel holds the type choices, and the caller either places Side
 * elsewhere or calls KeepSideInBar before showing the bar.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.RoofCovering;
using Obtalix.Ui.Theme;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using RadioButton = System.Windows.Controls.RadioButton;

namespace Obtalix.Ui;

/// <summary>
/// แถบ Roof Covering — ฟอร์มเดียวกับ normal roofing ต่างแค่<b>ตัวเลือก
/// เสริม</b> ที่นี่: เลือก<b>ชนิดเส้น</b>ที่จะครอบ + ระยะ/การแบ่งชิ้น ของโลหะครอบ.
/// อาศัย event &amp; property เดิม
/// (Pick/Finish/Cancel/Changed — ชุดเดียวกับเครื่องมืออื่น).
/// </summary>
public sealed class RoofCoveringBar
{
    private readonly Window _window;
    private readonly TextBox _max, _offset;
    private readonly RoofCoveringSide _families;           // เลือกครอบ แบบลาดเดี่ยว/บ้าน
    /// <summary>
    /// Piece count from the last SetFound call; SetBusy re-enables Create only when this is above
    /// zero.
    /// </summary>
    private int _pieces;
    /// <summary>
    /// True once SetFound reports at least one roof; while true, SetStatus keeps the status line
    /// visible.
    /// </summary>
    private bool _picked;
    /// <summary>
    /// Set only by the window's Closed event, so Show, Activate and Close do nothing once the
    /// window has closed.
    /// </summary>
    private bool _closed;

    private readonly ToolButton _pick = new(MapToolIcons.Get("Select"), "เลือกหลังคา",
        "เลือกหลังคา แบบปกติของ Revit: คลิก · Ctrl+คลิก = เพิ่ม · ลากเมาส์คลุม = หลายหลัง · Finish หรือ Enter = จบ", compact: true);
    private readonly TextBlock _found = new()
    { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    private readonly CheckBox _ridge = Kit.Check("สันบน", true),
        _hip = Kit.Check("ตะเข้", true),
        _rake = Kit.Check("ขอบจั่ว", false);
    private readonly Button _create = Kit.Primary("สร้างครอบ");
    private readonly PickButtons _pickButtons = new();
    private readonly TextBlock _status = new()
    { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 5, 0, 0) };
    /// <summary>
    /// Controls that SetBusy disables together; the pick finish/cancel buttons, the close button
    /// and the side panel are not in this list.
    /// </summary>
    private readonly List<UIElement> _actions = [];
    private readonly StackPanel _body = new();

    public RoofCoveringBar(IReadOnlyList<string> types,
        IReadOnlyDictionary<CoverPart, string> chosen, ISet<RoofLineKind> kinds,
        double maxMm, double offsetMm, nint owner)
    {
        _window = BarKit.Floating("Roof Covering", 820, 120, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);

        // ── รายการหลักแบบเดียวกับ normal roofing — เลือกหลังคา → ฟอร์ม (ถัดไป) → ครอบ → จบ ──
        var bar = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        _pick.Button.Click += (_, _) => Pick?.Invoke();
        bar.Children.Add(_pick.Button);
        bar.Children.Add(_found);
        _actions.Add(_pick.Button);

        bar.Children.Add(BarKit.Divider());

        // The check state passed in through kinds overrides the defaults given to Kit.Check above.
        _ridge.IsChecked = kinds.Contains(RoofLineKind.Ridge);
        _hip.IsChecked = kinds.Contains(RoofLineKind.Hip);
        _rake.IsChecked = kinds.Contains(RoofLineKind.Rake);
        foreach (var box in new[] { _ridge, _hip, _rake })
        {
            box.Margin = new Thickness(0, 0, 10, 0);
            // Changed is raised on both Checked and Unchecked, so the host recomputes whichever
            // way a box is toggled.
            box.Checked += (_, _) => Changed?.Invoke();
            box.Unchecked += (_, _) => Changed?.Invoke();
            bar.Children.Add(box);
            _actions.Add(box);
        }

        bar.Children.Add(BarKit.Divider());

        var (lenBox, lenField) = Kit.Number(maxMm, "มม.", 90);
        _max = lenField;
        _max.ToolTip = "ครอบแต่ละชิ้นยาวไม่เกินนี้ (Maximum Distance ของชุดครอบ) — แต่ละสันแบ่งเท่ากัน";
        // Changed fires when the field loses focus or Enter is pressed, not on each keystroke, so
        // half-typed values are not reported.
        _max.LostFocus += (_, _) => Changed?.Invoke();
        _max.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Changed?.Invoke(); };
        bar.Children.Add(BarKit.Inline("ยาวไม่เกิน", lenBox));
        _actions.Add(_max);

        var (gapBox, gapField) = Kit.Number(offsetMm, "มม.", 80);
        _offset = gapField;
        _offset.ToolTip = "Offset: ยกครอบขึ้นจากผิวหลังคา ตั้งฉากกับผืนสองข้างของสัน (เช่น 50 ให้พ้นกระเบื้องจาก Roof Panel)";
        _offset.LostFocus += (_, _) => Changed?.Invoke();
        _offset.KeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Enter) Changed?.Invoke(); };
        bar.Children.Add(BarKit.Inline("Offset", gapBox));
        _actions.Add(_offset);

        bar.Children.Add(BarKit.Divider());

        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 4, 0);
        bar.Children.Add(_pickButtons.Element);     // ตอนเลือก: เห็นคลิก/ลาก — เสร็จ/ยกเลิก แบบ normal roofing

        _create.Click += (_, _) => Create?.Invoke();
        _create.Margin = new Thickness(4, 0, 0, 0);
        bar.Children.Add(_create);
        _actions.Add(_create);

        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Click += (_, _) => _window.Close();
        var row = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
        row.Children.Add(close);
        row.Children.Add(bar);

        // The side panel is built here but not added to the window; KeepSideInBar or the caller
        // decides where it goes.
        _families = new RoofCoveringSide(types, chosen, false);
        _families.Changed += () => Changed?.Invoke();

        // -- แท่งเดียว : เครื่องมือ + แถบสถานะ --
        _body.Children.Add(row);
        _body.Children.Add(_status);
        _window.Content = BarKit.Panel(_body, _window);
        // Closing raises Closed before _closed is set on the Closed event, so handlers of Closed
        // still read IsClosed as false.
        _window.Closing += (_, _) => Closed?.Invoke();
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        // With zero roofs and pieces, the status line starts collapsed, the label reads not
        // selected, and Create is disabled.
        SetFound(0, 0);    // ปุ่ม "สร้างครอบ" เริ่มจางเสมอ จนกว่าจะเลือกหลังคา
    }

    public Window Window => _window;

    /// <summary>ด้าน SIDE ของครอบ. ให้เรียกหลังสร้าง
    /// เสร็จ ก่อนแสดง: ถ้า Side ยังไร้ parent → ใส่ลงแถบ กว้าง 420 —
    /// ถ้า Side มี parent แล้ว: ไม่สน.</summary>
    public UIElement Side => _families.Element;
    public void KeepSideInBar()
    {
        // Returns early when Side is already parented, since a WPF element can have only one
        // parent, or when Side is not a FrameworkElement.
        if (Side is not FrameworkElement fe || fe.Parent != null) return;
        fe.Width = 420; fe.HorizontalAlignment = HorizontalAlignment.Left;
        // Index 1 places the side panel between the tool row and the status line.
        _body.Children.Insert(1, fe);
    }
    public bool IsClosed => _closed;

    /// <summary>ชนิดเส้น ที่เลือกครอบ.</summary>
    public ISet<RoofLineKind> Kinds
    {
        get
        {
            // A new set is built on every read, so callers get a snapshot that later checkbox
            // changes do not alter.
            var k = new HashSet<RoofLineKind>();
            if (_ridge.IsChecked == true) k.Add(RoofLineKind.Ridge);
            if (_hip.IsChecked == true) k.Add(RoofLineKind.Hip);
            if (_rake.IsChecked == true) k.Add(RoofLineKind.Rake);
            return k;
        }
    }

    /// <summary>ครอบแต่ละชิ้นยาวไม่เกิน (มม.) — Maximum Distance ของชุด.</summary>
    public double MaxMm => double.TryParse(_max.Text, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 50 ? v : 330;

    /// <summary>Offset ยกครอบขึ้นจากผิวหลังคา ตั้งฉากกับผืน (มม.) — ค่าลบคืนค่า 0.</summary>
    public double OffsetMm => double.TryParse(_offset.Text, System.Globalization.NumberStyles.Float,
        System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : 0;

    /// <summary>ชื่อครอบของเลเยอร์ ที่เลือกไว้ (ชื่อ type ครอบตามที่ผู้ใช้ตั้ง).</summary>
    public string Family(CoverPart part) => _families.Family(part);

    public event Action? Pick, FinishPick, CancelPick, Changed, Create, Closed;

    public void Show()
    {
        if (!_closed)
            _window.Show();
    }

    public void Activate()
    {
        if (_closed)
            return;

        // Show comes before Activate so that a hidden window is made visible before it takes
        // focus.
        _window.Show();
        _window.Activate();
    }

    public void Close()
    {
        if (!_closed)
            _window.Close();
    }

    public void SetPicking(bool picking)
    {
        _pick.SetOn(picking);
        // canFinish is always true here, so Finish is offered during every pick.
        _pickButtons.Show(picking, canFinish: true);
    }

    /// <summary>ล็อก — ระหว่างรอฝั่ง Revit — ห้ามกดซ้ำ.</summary>
    public void SetBusy(bool busy)
    {
        // Enables every listed action, then Create is recomputed so that it stays disabled while
        // the last SetFound reported no pieces.
        foreach (var e in _actions) e.IsEnabled = !busy;
        _families.IsEnabled = !busy;
        _create.IsEnabled = !busy && _pieces > 0;
    }

    /// <summary>แถบสถานะ: แสดงเมื่อเลือกหลังคาแล้ว มีปัญหา หรือสั่งให้แสดง.</summary>
    public void SetStatus(string text, bool problem = false, bool show = false)
    {
        _status.Text = text; _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
        // The line stays visible when roofs are picked, the message is a problem, or show is set;
        // otherwise it is collapsed even though its text is updated.
        _status.Visibility = _picked || problem || show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>หลังเลือกหลังคา → จำนวนหลังคา / ชิ้นครอบ บนแถบและปุ่ม.</summary>
    public void SetFound(int roofs, int pieces)
    {
        // For example, SetFound(2, 14) shows two roofs, puts 14 in the button text and enables it,
        // while SetFound(2, 0) keeps the status visible but disables Create.
        _pieces = pieces; _picked = roofs > 0;
        _status.Visibility = _picked ? Visibility.Visible : Visibility.Collapsed;
        _found.Text = _picked ? $"{roofs} หลังคา" : "ยังไม่ได้เลือก";
        _found.Foreground = Kit.Brush(_picked ? "Ink" : "Mute");
        _create.Content = pieces > 0 ? $"สร้างครอบ {pieces} ชิ้น" : "สร้างครอบ";
        _create.IsEnabled = pieces > 0;
    }

    /// <summary>
    /// Per-part piece counts and lengths in metres are passed straight to the side panel for
    /// display.
    /// </summary>
    public void SetTally(System.Collections.Generic.IReadOnlyDictionary<CoverPart, (int Pieces, double Metres)> tally)
        => _families.SetTally(tally);
}
