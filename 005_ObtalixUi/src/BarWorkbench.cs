using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>The bar — a tool that lives in the drawing instead of taking a window above it.
/// Here the tool is a bar at the bottom centre of the drawing, and the tool's own settings — and its
/// <i>change list</i> — live in a docked panel that is the same shape for every tool.</summary>
public sealed class BarWorkbench
{
    private static readonly Color Line = Color.FromRgb(0xD7, 0xE0, 0xEA);   // #D7E0EA
    private readonly Window _window;
    private readonly Window _panel;       // the settings — a window of its own unless docked
    private readonly TextBlock _status = new() { FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(4, 0, 8, 0), MinWidth = 120 };
    private readonly PickButtons _pickButtons = new();
    private readonly PickButtons _panelPickButtons = new();   // the panel's own pair
    private readonly Button _pick;
    private readonly Button _create;
    private readonly Button _panelCreate;
    private readonly Popup _gear;
    private readonly TextBlock _sampleName = new() { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis, MaxWidth = 210 };
    private readonly Border _panelOpen = new();          // the whole-height panel
    private readonly TextBlock _panelTitle = new() { Text = "ตั้งค่า", FontSize = 14, FontWeight = FontWeights.Medium,
        VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    private readonly Border _panelTab = new();           // the thin vertical tab
    private Border? _glass;
    private Button? _fold;
    private string _createWord = "สร้าง";
    private Action<UIElement>? _dock;
    private Border? _sectionBox;
    private Rect? _viewPx;
    private bool _collapsed;
    private int _ready;
    private bool _closing, _closed;
    private bool _noPick;       // the command takes its set(s) from elsewhere
    private Window? _notice;
    private string? _noticeKey;
    private string? _dismissed;

    public BarWorkbench(string title, string subtitle, string icon, string pickLabel, string pickTip,
        string noSample, IntPtr owner, double barWidth = 1340)
    {
        _noSample = noSample;
        _window = BarKit.Floating(title, barWidth, 104, owner);
        BarKit.BottomCentre(_window);

        var mark = new Image { Source = RibbonIcons.Bitmap(icon, 32), Width = 30, Height = 30,
            Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        var words = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        words.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.Medium });
        words.Children.Add(new TextBlock { Text = subtitle, FontSize = 11, Foreground = Arctic.Brush("Muted") });

        _pick = GlassWindow.SecondaryButton(pickLabel, false);
        _pick.MinWidth = 0; _pick.Padding = new Thickness(12, 0, 12, 0); _pick.Margin = new Thickness(0, 0, 8, 0);
        _pick.IsDefault = false;
        _pick.ToolTip = pickTip;
        _pick.Click += (_, _) => Pick?.Invoke();

        _create = GlassWindow.PrimaryButton("สร้าง");
        _create.IsDefault = false;
        _create.Margin = new Thickness(0, 0, 8, 0);
        _create.Click += (_, _) => Create?.Invoke();
        _panelCreate = Kit.Primary("สร้าง");
        _panelCreate.MinWidth = 90;
        _panelCreate.Height = 36;
        _panelCreate.Margin = new Thickness(6, 0, 0, 0);
        _panelCreate.Click += (_, _) => Create?.Invoke();

        // A settings button: the tool's options that rarely change sit in a Popup here.
        var gear = GlassWindow.SecondaryButton("⚙", false);
        gear.MinWidth = 0; gear.Width = 38; gear.Padding = new Thickness(0);
        AutomationProperties.SetName(gear, "ตั้งค่า");
        _gear = new Popup { PlacementTarget = gear,
            Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true };
        // An empty popup is never opened, so a tool with no gear settings gets a button that does
        // nothing.
        gear.Click += (_, _) => { if (_gear.Child is not null) _gear.IsOpen = true; };

        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Click += (_, _) => _window.Close();

        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();

        var barDock = new DockPanel();
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        _pickButtons.Element.Margin = new Thickness(0, 0, 8, 0);
        buttons.Children.Add(_pickButtons.Element);
        buttons.Children.Add(_pick);
        buttons.Children.Add(_create);
        buttons.Children.Add(gear);
        close.Margin = new Thickness(8, 0, 0, 0);
        buttons.Children.Add(close);

        DockPanel.SetDock(buttons, Dock.Right);

        barDock.Children.Add(buttons);

        var head = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        head.Children.Add(mark);
        head.Children.Add(words);
        head.Children.Add(BarKit.Divider());
        head.Children.Add(Chips);
        head.Children.Add(BarKit.Divider());
        DockPanel.SetDock(head, Dock.Left);
        barDock.Children.Add(head);
        // Added last, so the DockPanel gives the status whatever width remains between the head
        // and the buttons.
        barDock.Children.Add(_status);   // fills what is left of the bar

        _window.Content = BarKit.Panel(barDock, _window);
        _panel = SettingsPanel(icon, owner);

        _window.LocationChanged += (_, _) => Place();
        // The panel, dock host and popup are torn down on every Closing, but Closed is raised only
        // once even if Closing comes again.
        _window.Closing += (_, _) =>
        {
            HideNotice();
            _panel.Close();
            // Passing null tells the host to drop the docked content.
            _dock?.Invoke(null);
            _gear.IsOpen = false;
            if (_closing) return;
            _closing = true;
            Closed?.Invoke();
        };
        // _closed is set only after the window has truly closed, so Show, Activate, Close and
        // Place do nothing afterwards.
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);

        // These calls set the starting texts and disable Create until a count arrives.
        SetSampleName("");
        SetCount(0);
    }

    /// <summary>The panel's heading and the note beside it.</summary>
    public void SetHead(string title, string note)
    {
        _panelTitle.Text = title;
        _sampleName.Text = note;
    }

    /// <summary>The picked sets, reading along the bar. A tool with nothing to show leaves this empty.</summary>
    public StackPanel Chips { get; } = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>The change list, in the settings panel's scroll area.</summary>
    public StackPanel Sets { get; } = new();

    /// <summary>An editor of its own, in a box at the top of the settings panel.</summary>
    public Canvas Section { get; } = new() { Height = 196, ClipToBounds = true };

    /// <summary>The heading over <see cref="Section"/>, so the box reads as an editor and not as blank space.</summary>
    public TextBlock SectionTitle { get; } = new() { FontSize = 11.5, Margin = new Thickness(2, 0, 0, 2) };

    /// <summary>Hides the box, once a tool's later step leaves the editor nothing to ask.</summary>
    public void HideSection()
    {
        // Before the panel is built there is no box, and the call does nothing.
        if (_sectionBox is not null) _sectionBox.Visibility = Visibility.Collapsed;
    }

    /// <summary>The tool's rarely changed settings, shown in the gear's popup.</summary>
    public void SetGear(UIElement content)
    {
        _gear.Child = new Border { Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10), Child = content };
    }

    public string CreateTip { set { _create.ToolTip = value; _panelCreate.ToolTip = value; } }

    /// <summary>The word on the Create buttons, ahead of the count.</summary>
    public string CreateWord { set { _createWord = value; SetCount(_ready); } }   // re-draws "word (n)"

    /// <summary>The command takes its set(s) from elsewhere, so Pick has nothing to do.</summary>
    public void HidePick()
    {
        _noPick = true;
        _pick.Visibility = Visibility.Collapsed;
    }

    public event Action? Pick;
    public void RaisePick() => Pick?.Invoke();
    public event Action? FinishPick, CancelPick, Create, ZoomSample, SectionResized, Closed;
    public bool IsClosed => _closed;

    public void Show()
    {
        if (_closed) return;
        _window.Show();
        // A docked or NoPanel tool never shows its own settings window; Place still runs but
        // returns early when the panel is not loaded.
        if (_dock is null && !NoPanel) _panel.Show();
        Place();
    }

    /// <summary>Move the settings into a host's dock pane and stop managing a window of our own.</summary>
    public void DockInto(Action<UIElement> host)
    {
        _dock = host;
        // Folding has no meaning in a dock pane, so the fold button is hidden.
        if (_fold is not null) _fold.Visibility = Visibility.Collapsed;
        // The content is moved out of _panelOpen first, since a WPF element can have only one
        // parent; _panelOpen stays empty from then on.
        var child = _panelOpen.Child;
        _panelOpen.Child = null;
        host(new Border { Background = Brushes.White, Padding = new Thickness(10, 10, 8, 10), Child = child });
    }
    public event Action? Reveal;   // the panel is docked away and must be brought forward

    public void Activate()
    {
        if (!_closed) _window.Activate();
    }

    public void Close()
    {
        if (!_closed) _window.Close();
    }

    /// <summary>The drawing area, in physical pixels — for placement only; pixels do not scale.</summary>
    public void PlaceBeside(Rect viewPixels)
    {
        _viewPx = viewPixels;
        ViewPlaced?.Invoke(viewPixels);
        Place();
    }
    public bool NoPanel { get; init; }
    public event Action<Rect>? ViewPlaced;

    /// <summary>Unfold the settings so their controls are reachable — for the step that needs one.</summary>
    public void Unfold()
    {
        // When docked, only the host can bring the pane forward, so the request goes out through
        // Reveal.
        if (_dock is not null) Reveal?.Invoke();
        else if (_collapsed) Fold(false);
    }

    public void SetPicking(bool picking)
    {
        _pickButtons.Show(picking, true);
        _panelPickButtons.Show(picking, true);
        // Pick stays hidden while picking, since the finish and cancel pair takes its place, and
        // always hidden once HidePick has run.
        _pick.Visibility = picking || _noPick ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetBusy(bool busy)
    {
        // Create is enabled only when not busy and at least one item is ready, so clearing busy
        // with a count of 0 keeps it off.
        _create.IsEnabled = _panelCreate.IsEnabled = !busy && _ready > 0;
        _pick.IsEnabled = !busy;
    }

    public void SetCount(int ready)
    {
        _ready = ready;
        var c = _create;
        var p = _panelCreate;
        // With a count of 3 the buttons read "word (3)"; with zero just the word.
        var text = ready > 0 ? $"{_createWord} ({ready})" : _createWord;
        p.Content = c.Content = text;
        // The count on its own also decides enabled state, so a SetCount during busy work turns
        // Create back on.
        c.IsEnabled = p.IsEnabled = ready > 0;
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Text");
    }

    public void SetSampleName(string name)
    {
        // An empty name shows the noSample text handed to the constructor, so _noSample must be
        // assigned before SetSampleName runs in the constructor.
        _sampleName.Text = name.Length == 0 ? _noSample : "ตัวอย่าง: " + name;
    }
    private readonly string _noSample;

    /// <summary>A result the user must still read, in a card of its own centred on the drawing.
    /// A second notice replaces the first; one the user closed does not come back under the same key.</summary>
    public void ShowNotice(string key, string title, IReadOnlyList<string> lines, bool warning,
        string? action = null, Action? act = null, bool done = false)
    {
        // A key the user closed by hand is blocked only while it is the latest dismissed key;
        // dismissing another key lets the earlier one show again.
        if (_closed || key == _dismissed) return;
        // The same key still open is left as is, so repeated status updates do not close and
        // reopen the card or move it.
        if (key == _noticeKey && _notice is { IsVisible: true }) return;
        HideNotice();
        _noticeKey = key;
        var tone = done ? Color.FromRgb(0x2E, 0x8B, 0x57) : warning ? Color.FromRgb(0xB5, 0x6A, 0x00) : Color.FromRgb(0xB4, 0x23, 0x18);
        var window = BarKit.Floating(_window.Title + " — แจ้งเตือน", 460, 220, IntPtr.Zero);
        // The card takes the bar's owner and not the bar itself, so it is not minimised or closed
        // along with the bar, yet stays above the host.
        new WindowInteropHelper(window).Owner = new WindowInteropHelper(_window).Owner;  // sibling, not child
        window.SizeToContent = SizeToContent.Height;
        window.ShowActivated = false;
        var close = GlassWindow.CloseButton("ปิด", 26);
        // Only the close button records the dismissal; the action button and HideNotice leave the
        // key free to come back.
        close.Click += (_, _) => { _dismissed = key; HideNotice(); };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        DockPanel.SetDock(close, Dock.Right);
        head.Children.Add(close);
        head.Children.Add(new StackPanel { Orientation = Orientation.Horizontal,
            Children = {
                new Border { Width = 26, Height = 26, CornerRadius = new CornerRadius(13), Background = new SolidColorBrush(tone), Margin = new Thickness(0, 0, 10, 0),
                    Child = new TextBlock { Text = done ? "✓" : "!", Foreground = Brushes.White, FontWeight = FontWeights.Bold, FontSize = 15,
                        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } },
                new TextBlock { Text = title, FontSize = 14.5, FontWeight = FontWeights.Medium,
                    VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = 360 } } });
        var body = new StackPanel();
        body.Children.Add(head);
        foreach (var line in lines)
            body.Children.Add(new TextBlock { Text = "• " + line, FontSize = 12.5, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(36, 0, 0, 4) });
        if (action is not null && act is not null)
        {
            var go = Kit.Primary(action);
            go.HorizontalAlignment = HorizontalAlignment.Right;
            go.Margin = new Thickness(0, 10, 0, 0);
            // The card is hidden before act runs, so a notice raised by act is not closed straight
            // away.
            go.Click += (_, _) => { HideNotice(); act(); };
            body.Children.Add(go);
        }
        window.Content = new Border { Background = Brushes.White, BorderBrush = new SolidColorBrush(tone), BorderThickness = new Thickness(1.5), CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 14, 14), Margin = new Thickness(10), Child = body,
            Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 22, ShadowDepth = 4, Opacity = .25 } };
        // The card's size is unknown until layout, because SizeToContent is Height, so the
        // centring has to wait for Loaded and ActualWidth/ActualHeight.
        window.Loaded += (_, _) =>    // centre on the drawing once our own size is known
        {
            var d = VisualTreeHelper.GetDpi(_window);
            var s = d.DpiScaleX;
            var b = _viewPx is { } w ? new Rect(w.X / s, w.Y / s, w.Width / s, w.Height / s)
                                      : SystemParameters.WorkArea;
            // The card centres in the drawing space left of the open panel, so it does not sit
            // under the settings; folded or hidden, the whole drawing width counts.
            var mid = _collapsed || !_panel.IsVisible ? b.Right : Math.Min(b.Right, _panel.Left);
            window.Left = b.Left + (mid - b.Left - window.ActualWidth) / 2;
            window.Top = b.Top + (b.Height - window.ActualHeight) / 2;
        };
        _notice = window;
        window.Show();
    }

    public void HideNotice() { _notice?.Close(); _notice = null; _noticeKey = null; }

    // ------------------------------------------------------------------ panel

    private void Place()
    {
        // A docked panel is laid out by its host, and positioning before Loaded would be
        // overwritten, so both cases leave the window alone; the Loaded handler in SettingsPanel
        // calls back here.
        if (_closed || _dock is not null || !_panel.IsLoaded) return;
        // Every Place call re-reads the scale from the bar window, so a move to a monitor with a
        // different DPI is picked up on the next LocationChanged.
        var d = VisualTreeHelper.GetDpi(_window);                 // WPF measures in DIPs,
        var s = d.DpiScaleX;                                      // placement arrives in pixels
        // Physical pixels are divided by the DPI scale to get DIPs, e.g. a view at X=2880 px on a
        // 1.5 scale monitor lands at 1920 DIPs; before PlaceBeside is called, the work area stands
        // in as the bounds.
        var b = _viewPx is { } w ? new Rect(w.X / s, w.Y / s, w.Width / s, w.Height / s) : SystemParameters.WorkArea;

        // 56 is the folded tab (38) plus the glass's 4 padding each side and its 4 margin each
        // side; 446 matches the width the window was created with.
        _panel.Width = _collapsed ? 56 : 446;
        _panel.Left = b.Right - _panel.Width - 4;
        // The folded tab sits 200 DIPs down so it clears the drawing's top edge and reads as a
        // side handle.
        _panel.Top = b.Top + (_collapsed ? 200 : 6);
        if (_glass is not null)
            _glass.Padding = _collapsed ? new Thickness(4) : new Thickness(10, 10, 8, 10);
        // Clear the bar — but only where it lies beside the panel's own horizontal range.
        var barTop = _window.Top + 10;
        // Overlap is tested against the panel's new Left and Width set just above, so the steps
        // before this must run first; a narrower folded panel may stop overlapping a bar that an
        // open one would touch.
        var barOverlaps = _window.Left + _window.Width > _panel.Left && _window.Left < _panel.Left + _panel.Width;
        // Whole height reaches from the panel's top to the bar's top when the bar shares the
        // panel's horizontal range, otherwise to the drawing's bottom, less a 6 DIP gap, and never
        // below 260. At 150% scaling with the view at 0..1800 px tall, b.Bottom is 1200 DIPs, so a
        // non-overlapping open panel at Top 6 gets 1200 - 6 - 6 = 1188.
        _panel.Height = _collapsed ? 190 : Math.Max(260, (barOverlaps ? Math.Min(barTop, b.Bottom) : b.Bottom) - _panel.Top - 6);
    }

    private void Fold(bool fold)
    {
        _collapsed = fold;
        _panelOpen.Visibility = fold ? Visibility.Collapsed : Visibility.Visible;
        _panelTab.Visibility = fold ? Visibility.Visible : Visibility.Collapsed;
        Place();
    }

    private Window SettingsPanel(string icon, IntPtr owner)
    {
        var window = BarKit.Floating(_window.Title + " — ตั้งค่า", 446, 600, owner);
        window.ShowActivated = false;

        var go = Kit.Secondary("⌖ ซูม", false);
        go.MinWidth = 0; go.Height = 28; go.Padding = new Thickness(8, 0, 8, 0); go.ToolTip = "ซูมวิวไปที่ตัวอย่าง";
        go.Click += (_, _) => ZoomSample?.Invoke();
        var fold = _fold = Kit.Secondary("›", false);
        fold.MinWidth = 0; fold.Width = 28; fold.Height = 28; fold.Padding = new Thickness(0);
        fold.Margin = new Thickness(6, 0, 0, 0); fold.ToolTip = "พับแผง";
        AutomationProperties.SetName(fold, "พับแผง");
        fold.Click += (_, _) => Fold(true);

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
        var heads = new StackPanel { Orientation = Orientation.Horizontal, Children = { go, fold } };
        DockPanel.SetDock(heads, Dock.Right);
        head.Children.Add(heads);

        var title = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new Image { Source = RibbonIcons.Bitmap(icon, 32), Width = 22, Height = 22, Margin = new Thickness(0, 0, 6, 0) },
                _panelTitle, _sampleName
            } };
        head.Children.Add(title);
        _sampleName.Foreground = Arctic.Brush("Muted");

        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = Sets,
            Padding = new Thickness(0, 0, 4, 0) };   // the bar beside the text, not on top of it

        var section = new Border { BorderBrush = new SolidColorBrush(Line), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8), Background = Brushes.White, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 8) };
        var box = section;
        SectionTitle.Foreground = Arctic.Brush("Muted");
        var col = new StackPanel();
        col.Children.Add(SectionTitle);
        Section.SizeChanged += (_, _) => SectionResized?.Invoke();
        col.Children.Add(Section);
        section.Child = col;
        var sectionBox = box;
        _sectionBox = box;
        _panelPickButtons.Finish += () => FinishPick?.Invoke();
        _panelPickButtons.Cancel += () => CancelPick?.Invoke();

        // LastChildFill is off so the buttons stay at their own width on the right rather than
        // stretching.
        var docked = new DockPanel { Margin = new Thickness(0, 8, 0, 0), LastChildFill = false };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal,
            Children = { _panelPickButtons.Element, _panelCreate } };
        DockPanel.SetDock(buttons, Dock.Right);
        docked.Children.Add(buttons);

        // The panel's whole height: the scroll area fills the middle, so a long list takes the
        // height the window gives.
        DockPanel.SetDock(head, Dock.Top);
        DockPanel.SetDock(sectionBox, Dock.Top);
        DockPanel.SetDock(docked, Dock.Bottom);
        var stack = new DockPanel();
        stack.Children.Add(head);
        stack.Children.Add(sectionBox);
        stack.Children.Add(docked);
        // The scroll area goes in last so it fills the middle and a long list scrolls instead of
        // pushing the bottom buttons away.
        stack.Children.Add(scroll);

        // The open panel and the tab its fold leaves, in one place.
        _panelOpen.Child = stack;
        _panelTab.Child = new TextBlock { Text = "‹  ตั้งค่า", FontSize = 13, Foreground = Arctic.Brush("Text"),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            LayoutTransform = new System.Windows.Media.RotateTransform(-90) };
        _panelTab.Background = Brushes.White;
        _panelTab.BorderBrush = new SolidColorBrush(Line);
        _panelTab.BorderThickness = new Thickness(1);
        _panelTab.CornerRadius = new CornerRadius(6);
        _panelTab.Cursor = System.Windows.Input.Cursors.Hand;
        _panelTab.Height = 170;
        _panelTab.Width = 38;
        _panelTab.Visibility = Visibility.Collapsed;
        _panelTab.ToolTip = "เปิดแผงตั้งค่า";
        // Clicking the tab unfolds; Fold also re-runs Place so the width and height change along
        // with it.
        _panelTab.MouseLeftButtonUp += (_, _) => Fold(false);

        var stage = new Grid();
        stage.Children.Add(_panelOpen);
        stage.Children.Add(_panelTab);

        var glass = new Border { Background = Arctic.Brush("Glass"),
            BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12), Padding = new Thickness(10, 10, 8, 10), Margin = new Thickness(4),
            Child = stage, Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 18,
                ShadowDepth = 3, Opacity = .22 } };
        _glass = glass;
        window.Content = glass;

        window.Loaded += (_, _) => Place();
        Shown.Track(window);
        return window;
    }
}
