using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.RoofCovering;
using static Obtalix.Ui.Theme.GlassWindow;

namespace Obtalix.Ui;

/// <summary>The Roof Panel tool's little always-on-top picker window: Pick, the picked-face count,
/// Finish / Cancel, Create and Close, with a status line underneath. The family rows come from the shared
/// <see cref="RoofPanelSide"/>.</summary>
public sealed class RoofPanelBar {
    private readonly Window _window;
    private readonly ToolButton _pick = new(Theme.MapToolIcons.Get("Select"), "เลือกผิว",
        "คลิกผิวหลังคา / พื้น / ผนัง ด้านที่จะวางแผ่น: คลิก · Ctrl+คลิก = เพิ่ม · Finish หรือ Enter = จบ", true);
    private readonly TextBlock _found = new() { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
    private readonly Button _create = Theme.Kit.Primary("สร้างแผ่น");
    private readonly RoofPanelSide _side;
    private readonly PickButtons _pickButtons = new();

    /// <summary>The status line under the buttons.</summary>
    private readonly TextBlock _status = new() {
        FontSize = 12,
        TextTrimming = TextTrimming.CharacterEllipsis,
        Margin = new Thickness(4, 5, 0, 0),
        MaxWidth = 560
    };

    private readonly StackPanel _body = new();
    private int _panels;
    private bool _picked;
    private bool _closed;

    public RoofPanelBar(IReadOnlyList<string> types,
        IReadOnlyDictionary<PanelHost, (string Family, double Length, double Top)> kept, nint owner) {
        _window = BarKit.Floating("Roof Panel", 600, 110, owner);
        BarKit.BottomCentre(_window);
        BarKit.HugHeight(_window);

        _side = new(types, kept);
        _side.Changed += () => Changed?.Invoke();

        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        _pick.Button.Click += (_, _) => Pick?.Invoke();
        stack.Children.Add(_pick.Button);
        stack.Children.Add(_found);
        stack.Children.Add(BarKit.Divider());
        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 4, 0);
        stack.Children.Add(_pickButtons.Element);
        _create.Click += (_, _) => Create?.Invoke();
        _create.Margin = new Thickness(4, 0, 0, 0);
        stack.Children.Add(_create);
        var closeButton = Theme.GlassWindow.CloseButton("ปิด", 30);
        closeButton.Click += (_, _) => _window.Close();
        var bar = new DockPanel();
        DockPanel.SetDock(closeButton, Dock.Right);
        bar.Children.Add(closeButton);
        bar.Children.Add(stack);
        _body.Children.Add(bar);
        _body.Children.Add(_status);
        _window.Content = BarKit.Panel(_body, _window);
        _window.Closing += (_, _) => Closed?.Invoke();
        // IsClosed turns true only after the window has actually closed. Closing can still be
        // cancelled, but Closed is raised there anyway.
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        // The bar starts with no faces picked, so the status line is hidden and Create is
        // disabled.
        SetFound(0, 0);
    }

    public Window Window => _window;

    public bool IsClosed => _closed;

    /// <summary>The family-rows box, for the tool to place in its own group.</summary>
    public UIElement Side => _side.Element;

    /// <summary>Put the family rows into the bar on their own line, when nothing else holds them yet.</summary>
    public void KeepSideInBar() {
        // The rows are moved only when no other parent holds them, because a WPF element can have
        // just one parent.
        if (Side is not FrameworkElement field || field.Parent is not null) return;
        field.Width = 420;
        field.HorizontalAlignment = HorizontalAlignment.Left;
        // Index 1 places the rows between the button bar and the status line.
        _body.Children.Insert(1, field);
    }

    /// <summary>The picked family for a host.</summary>
    public string Family(PanelHost kind) => _side.Family(kind);

    /// <summary>The spacing and top offset kept for a host.</summary>
    public (double Spacing, double Top) Spacing(PanelHost kind) => _side.Spacing(kind);

    public event Action? Pick, FinishPick, CancelPick, Changed, Create, Closed;

    /// <summary>Show the bar unless it was closed.</summary>
    public void Show() { if (!_closed) _window.Show(); }

    public void Activate() {
        if (_closed) return;
        _window.Show();
        _window.Activate();
    }

    public void Close() { if (!_closed) _window.Close(); }

    /// <summary>Pick mode: the pick button turns on and Finish / Cancel appear.</summary>
    public void SetPicking(bool picking) {
        _pick.SetOn(picking);
        // The second argument is always true in this class.
        _pickButtons.Show(picking, true);
    }

    /// <summary>Step away while a busy view has the model, so no click can land on the bar meanwhile.</summary>
    public void SetBusy(bool busy) {
        _pick.Button.IsEnabled = !busy;
        _side.IsEnabled = !busy;
        // When the bar stops being busy, Create comes back only if the last SetFound reported some
        // panels, so it does not turn on with nothing to place.
        _create.IsEnabled = !busy && _panels > 0;
    }

    /// <summary>Status line text; <paramref name="problem" /> colours it for a warning. The line shows while
    /// faces are picked, for a problem, or when <paramref name="show" /> asks for it.</summary>
    public void SetStatus(string text, bool problem = false, bool show = false) {
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Theme.Arctic.Brush(problem ? "Danger" : "Muted");
        // Unlike SetFound, which shows or hides the line by the pick alone, this keeps a warning
        // visible even when no faces are picked.
        _status.Visibility = _picked || problem || show ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>How many faces are picked, and how many panels Create would place.</summary>
    public void SetFound(int faces, int panels) {
        _panels = panels;
        // A positive face count controls whether the status line and the face text show. The panel
        // count only controls Create, so faces can be picked while Create stays disabled.
        _picked = faces > 0;
        _status.Visibility = _picked ? Visibility.Visible : Visibility.Collapsed;
        _found.Text = _picked ? $"{faces} ผิว" : "ยังไม่ได้เลือก";
        _found.Foreground = Theme.Kit.Brush(_picked ? "Ink" : "Mute");
        // Panel counts are shown with group separators, for example "≈1,250".
        _create.Content = panels > 0 ? $"สร้างแผ่น ≈{panels:#,0}" : "สร้างแผ่น";
        _create.IsEnabled = panels > 0;
    }

    /// <summary>Pass each host's tally on to the family rows.</summary>
    public void SetTally(IReadOnlyDictionary<PanelHost, (int Count, double Metres, int Overlaps, bool Skipped)> tally)
        => _side.SetTally(tally);
}
