using Obtalix.Ui.Theme;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Obtalix.Ui;

/// <summary>Ceiling Border: a floating, non-modal toolbar, the Roof Border bar's twin. Pick
/// ceilings, choose a Structural Framing Type for the border and whether the openings get one
/// too, create the pieces along the ceiling edges.</summary>
public sealed class CeilingBorderBar
{
    private readonly Window _window;
    private readonly ToolButton _pick = new ToolButton(
        Theme.MapToolIcons.Get("Select"),
        "เลือกฝ้า",
        "เลือกฝ้าแบบปกติของ Revit: คลิก · Ctrl+คลิก = เพิ่ม · ลากเมาส์คลุม = หลายบาน · Finish หรือ Enter = จบ",
        compact: true);
    private readonly ComboBox _types;
    private readonly TextBlock _found = new() { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    private readonly CheckBox _holes;
    private readonly Button _create = Kit.Primary("สร้างบัว");
    private readonly PickButtons _pickButtons = new();
    private readonly TextBlock _status = new() { FontSize = 12, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 5, 0, 0) };
    private readonly List<UIElement> _actions = new();
    private int _pieces;
    private bool _picked;
    private bool _closed;

    public CeilingBorderBar(IReadOnlyList<string> types, string? type, bool holes, IntPtr owner)
    {
        _window = BarKit.Floating("Ceiling Border", 1000, 96, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);

        var bar = new StackPanel { Orientation = Orientation.Horizontal };
        _pick.Button.Click += (_, _) => Pick?.Invoke();
        bar.Children.Add(_pick.Button);
        bar.Children.Add(_found);
        _actions.Add(_pick.Button);

        bar.Children.Add(BarKit.Divider());
        // Falls back to the first type when the preferred one is missing or null; with an empty
        // list nothing is selected and TypeName stays null.
        _types = Kit.Dropdown(types, type != null && types.Contains(type) ? type : types.FirstOrDefault(), width: 320);
        _types.ToolTip = "บัว = Type ของ Structural Framing ในไฟล์ · วางตามแนวขอบฝ้า";
        _types.SelectionChanged += (_, _) => Changed?.Invoke();
        bar.Children.Add(BarKit.Inline("บัว", _types));
        _actions.Add(_types);

        _holes = Kit.Check("ขอบช่องเปิดด้วย", holes);
        _holes.ToolTip = "วางบัวรอบช่องเปิดในฝ้าด้วย ไม่ใช่เฉพาะขอบนอก";
        _holes.VerticalAlignment = VerticalAlignment.Center;
        _holes.Margin = new Thickness(8, 0, 0, 0);
        _holes.Click += (_, _) => Changed?.Invoke();
        bar.Children.Add(_holes);
        _actions.Add(_holes);

        bar.Children.Add(BarKit.Divider());
        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 4, 0);
        bar.Children.Add(_pickButtons.Element);

        _create.Click += (_, _) => Create?.Invoke();
        _create.Margin = new Thickness(4, 0, 0, 0);
        bar.Children.Add(_create);
        _actions.Add(_create);

        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Click += (_, _) => _window.Close();
        var shell = new DockPanel();
        DockPanel.SetDock(close, Dock.Right);
        shell.Children.Add(close);
        shell.Children.Add(bar);

        var stack = new StackPanel();
        stack.Children.Add(shell);
        stack.Children.Add(_status);

        _window.Content = BarKit.Panel(stack, _window);
        // Closed is raised from Closing, so subscribers hear of it before the window is gone,
        // while IsClosed turns true only after the Closed event.
        _window.Closing += (_, _) => Closed?.Invoke();
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        SetFound(0, 0);
    }

    public Window Window => _window;
    public bool IsClosed => _closed;
    public string? TypeName => _types.SelectedItem as string;
    public bool Holes => _holes.IsChecked == true;

    public event Action? Pick, FinishPick, CancelPick, Changed, Create, Closed;

    public void Show()
    {
        // A closed WPF window cannot be shown again, so Show, Activate and Close do nothing once
        // it has closed.
        if (!_closed) _window.Show();
    }

    public void Activate()
    {
        if (_closed) return;
        _window.Show();
        _window.Activate();
    }

    public void Close()
    {
        if (!_closed) _window.Close();
    }

    public void SetPicking(bool picking)
    {
        _pick.SetOn(picking);
        _pickButtons.Show(picking, true);
    }

    public void SetBusy(bool busy)
    {
        // Busy toggles every action together, then the create button is re-gated, since leaving
        // busy must not enable it without pieces and a type.
        foreach (var a in _actions) a.IsEnabled = !busy;
        _create.IsEnabled = !busy && _pieces > 0 && TypeName != null;
    }

    /// <summary>Shows a status line; it stays hidden until ceilings are picked,
    /// unless it reports a problem or <paramref name="show"/> is set.</summary>
    public void SetStatus(string text, bool problem = false, bool show = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Theme.Arctic.Brush(problem ? "Danger" : "Muted");
        _status.Visibility = _picked || problem || show ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetFound(int ceilings, int pieces)
    {
        _pieces = pieces;
        _picked = ceilings > 0;
        _status.Visibility = _picked ? Visibility.Visible : Visibility.Collapsed;
        _found.Text = _picked ? $"{ceilings} ฝ้า" : "ยังไม่ได้เลือก";
        _found.Foreground = Kit.Brush(_picked ? "Ink" : "Mute");
        _create.Content = pieces > 0 ? $"สร้างบัว {pieces} ชิ้น" : "สร้างบัว";
        _create.IsEnabled = pieces > 0 && TypeName != null;
    }
}
