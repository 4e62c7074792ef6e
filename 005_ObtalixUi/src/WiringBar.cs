/*
 * Builds a borderless, transparent WPF window that sits centred just above the bottom of the work
 * area and holds the wiring steps, the line-shape selector, the pick buttons, the create, settings
 * and close buttons, and a status row. The bar does no routing itself. Each click is forwarded as
 * an event, and the host pushes state back through SetSources, SetDestination, SetRoutes,
 * SetStatus, SetPicking and SetBusy. The routing settings live in one record, `_settings`, which
 * the shape chips, the settings popup and the facts text all read, and which every change replaces
 * with a `with` copy. The `_closing` and `_closed` flags keep `Closed` from being raised more than
 * once and stop Show, Hide and Activate once the window has closed.
 */
namespace Obtalix.Ui;

using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Obtalix.Core.Wiring;
using Obtalix.Ui.Theme;

/// <summary>The Auto Wiring 2D command bar — ONE pill:
/// ① ต้นทาง › ② ปลายทาง › ③ เส้นทาง, the shape well, then pick buttons, create, ⚙ and close.
/// Docked at the bottom of the screen.</summary>
public sealed class WiringBar
{
    /// <summary>
    /// The window this bar builds and shows; every public visibility method works on it.
    /// </summary>
    private readonly Window _window;
    private readonly Button _sources;       // ① — opens "pick on drawing"
    private readonly Button _destination;   // ② — same
    private readonly Button _create;        // "สร้างเส้นทาง NU-01"
    /// <summary>
    /// The elements that SetPicking and SetBusy enable or disable together: the ① and ② steps, the
    /// gear and the shape well. The create button is left out on purpose, because its enabled state
    /// follows SetRoutes.
    /// </summary>
    private readonly List<UIElement> _actions = new() { };
    private readonly TextBlock _step3;
    private readonly StackPanel _routes = new() { Orientation = Orientation.Horizontal };
    private readonly TextBlock _facts = new()
    {
        FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0),
    };
    private readonly TextBlock _status = new()
    {
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        TextWrapping = TextWrapping.NoWrap,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };
    private readonly PickButtons _pickButtons = new();
    private readonly StackPanel _shapes = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// The route index last passed to SetRoutes. The create button reports this index; the bar does
    /// not check it against any route list.
    /// </summary>
    private int _chosen;
    /// <summary>
    /// Set once closing has begun, either from Close() or from the first Closing event. It keeps
    /// the Closing handler from raising `Closed` more than once.
    /// </summary>
    private bool _closing;
    /// <summary>
    /// Set by the window's Closed event. After that, Show, Hide, Activate and Close do nothing.
    /// </summary>
    private bool _closed;
    /// <summary>
    /// Replaced with `with` copies, never changed in place. A reference the host got from
    /// SettingsChanged therefore keeps its old values.
    /// </summary>
    private WiringSettings _settings;

    public WiringBar(
        string viewName, IReadOnlyList<string> lineStyles, WiringSettings settings, nint owner)
    {
        _settings = settings;
        _window = new Window
        {
            Title = "Auto Wiring 2D",
            Width = 1480,
            Height = 150,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.Manual,
        };
        Arctic.Apply(_window);
        // Centres the bar across the work area. For example, with a work area 1920 wide starting
        // at 0, Left is 0 + (1920 − 1480) / 2 = 220.
        _window.Left = SystemParameters.WorkArea.Left
            + (SystemParameters.WorkArea.Width - _window.Width) / 2;
        // Places the bar 40 above the work area's bottom edge. For example, a bottom of 1040 gives
        // a Top of 1040 − 150 − 40 = 850.
        _window.Top = SystemParameters.WorkArea.Bottom - _window.Height - 40;
        // Sets the native owner handle only when one was supplied; a zero handle leaves the window
        // without an owner.
        if (owner != nint.Zero)
        {
            new WindowInteropHelper(_window).Owner = owner;
        }

        _sources = Step("① ต้นทาง");
        _destination = Step("② ปลายทาง");
        _step3 = new TextBlock
        {
            Text = "③ เส้นทาง",
            FontSize = 12.5,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Arctic.Brush("Muted"),
            Margin = new Thickness(4, 0, 0, 0),
        };
        // The step buttons only raise events. With no subscriber, the null-conditional call makes
        // a click do nothing.
        _sources.Click += (_, _) => PickSources?.Invoke();
        _destination.Click += (_, _) => PickDestination?.Invoke();
        _actions.Add(_sources);
        _actions.Add(_destination);

        // ⚙ routing settings — on the bar
        var gear = GlassWindow.SecondaryButton("⚙");
        // Overrides the secondary-button sizing so the gear is a narrow fixed-width 38 button
        // without padding.
        gear.MinWidth = 0;
        gear.Width = 38;
        gear.Padding = new Thickness(0);
        System.Windows.Automation.AutomationProperties.SetName(gear, "ตั้งค่า");
        gear.ToolTip = "Line Style · ขนาดโค้งคร่อม · ความโค้งของเส้น · ตรวจเส้นเดิม";
        // The popup is built once, here, from the settings as they stand at construction.
        var popup = SettingsPopup(gear, lineStyles);
        _actions.Add(gear);
        // Opening is all the gear does. The popup is built with StaysOpen = false, so a click
        // elsewhere closes it.
        gear.Click += (_, _) => popup.IsOpen = true;

        var close = GlassWindow.CloseButton();
        close.Click += (_, _) => _window.Close();

        _create = GlassWindow.PrimaryButton("สร้างเส้นทาง");
        // IsDefault is turned off so that pressing Enter does not create a route. The button stays
        // disabled until SetRoutes receives at least one route.
        _create.IsDefault = false;
        _create.IsEnabled = false;
        // Reports `_chosen`, the index of the candidate shown now, not the index of a chip clicked
        // later.
        _create.Click += (_, _) => Create?.Invoke(_chosen);

        // the identity block
        var mark = new System.Windows.Controls.Border
        {
            Width = 30,
            Height = 30,
            CornerRadius = new CornerRadius(7),
            Background = Arctic.Brush("Field"),
            Child = Icons.Shape(
                "M5 7a2.5 2.5 0 1 0 .01 0z M5 17a2.5 2.5 0 1 0 .01 0z "
                    + "M7.5 9.5H12V5h5 M7.5 17H14V9h3 "
                    + "M17 3h5v8h-5z",
                18,
                Arctic.Brush("Accent"),
                1.6),
            Margin = new Thickness(0, 0, 8, 0),
        };
        var ident = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
        };
        ident.Children.Add(
            new TextBlock
            {
                Text = "Auto Wiring 2D",
                FontSize = 13.5,
                FontWeight = FontWeights.Medium,
            });
        ident.Children.Add(
            new TextBlock
            {
                Text = viewName,
                FontSize = 11,
                Foreground = Arctic.Brush("Muted"),
                MaxWidth = 170,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });

        // the right group is docked from the RIGHT; the left group is whatever room remains.
        var main = new DockPanel();
        // The right group is added to the DockPanel first and docked right. The chain is added
        // last, so it fills whatever width remains.
        var right = new StackPanel { Orientation = Orientation.Horizontal };
        // Forwards the pick buttons' Finish and Cancel as this bar's own FinishPick and CancelPick
        // events.
        _pickButtons.Finish += () => FinishPick?.Invoke();
        _pickButtons.Cancel += () => CancelPick?.Invoke();
        _pickButtons.Element.Margin = new Thickness(0, 0, 8, 0);
        right.Children.Add(_pickButtons.Element);
        _create.Margin = new Thickness(0, 0, 8, 0);
        right.Children.Add(_create);
        right.Children.Add(gear);
        close.Margin = new Thickness(8, 0, 0, 0);
        right.Children.Add(close);
        DockPanel.SetDock(right, Dock.Right);
        main.Children.Add(right);

        // identity, then ① ② ③ as one arrow-joined chain, then the shape well.
        var chain = new StackPanel { Orientation = Orientation.Horizontal };
        chain.Children.Add(mark);
        chain.Children.Add(ident);
        chain.Children.Add(_sources);
        chain.Children.Add(Chevron());
        chain.Children.Add(_destination);
        chain.Children.Add(Chevron());
        chain.Children.Add(_step3);
        chain.Children.Add(
            new Border
            {
                Width = 1,
                Height = 22,
                Background = Arctic.Brush("Hairline"),
                Margin = new Thickness(12, 0, 10, 0),
            });
        var modeWell = new Border
        {
            Background = Arctic.Brush("SoftStrong"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(3),
            Child = _shapes,
            VerticalAlignment = VerticalAlignment.Center,
        };
        chain.Children.Add(modeWell);
        // Adding the shape well to `_actions` disables shape switching while picking or busy.
        _actions.Add(_shapes);
        // Builds the shape chips for the first time from `_settings.Shape`.
        PaintShapes();
        main.Children.Add(chain);

        // The second row. The route chips and facts are docked left, and the status takes the
        // rest, trimming with an ellipsis when space runs out.
        var rail = new DockPanel { Margin = new Thickness(38, 8, 0, 0) };
        var left = new StackPanel { Orientation = Orientation.Horizontal };
        left.Children.Add(_routes);
        left.Children.Add(_facts);
        DockPanel.SetDock(left, Dock.Left);
        rail.Children.Add(left);
        _status.Margin = new Thickness(14, 0, 0, 0);
        rail.Children.Add(_status);

        var column = new StackPanel();
        column.Children.Add(main);
        column.Children.Add(rail);

        var edge = new Border
        {
            Background = Arctic.Brush("Glass"),
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(12, 10, 12, 10),
            Margin = new Thickness(16),
            Effect = new DropShadowEffect
            {
                BlurRadius = 24,
                ShadowDepth = 4,
                Opacity = 0.25,
            },
            Child = column,
        };
        // With WindowStyle.None there is no title bar, so pressing on the card drags the window.
        // DragMove is only called while the left button is actually down.
        edge.MouseLeftButtonDown += (_, e) =>
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                _window.DragMove();
            }
        };
        _window.Content = edge;
        _window.Closed += (_, _) => _closed = true;
        // Raises `Closed` only for a close that did not start from Close(). Close() sets
        // `_closing` first, so the host is not told about a close it asked for itself.
        _window.Closing += (_, _) =>
        {
            if (_closing)
            {
                return;
            }
            _closing = true;
            Closed?.Invoke();
        };
        Shown.Track(_window);

        // Puts the bar into its empty state through the same setters the host uses, so the empty
        // texts and colours come from one place.
        SetSources(System.Array.Empty<string>());
        SetDestination(null);
        SetRoutes(System.Array.Empty<WiringRoute>(), 0);
        SetStatus("กด ① แล้วคลิกอุปกรณ์ต้นทางบนแบบ (เลือกได้หลายตัว) แล้วกด Finish");
    }

    public Window Window => _window;

    public event System.Action PickSources;
    public event System.Action PickDestination;

    /// <summary>Show one candidate route; the bar keeps the shown index.</summary>
    public event System.Action<int> ShowRoute;

    /// <param name="chosen">The index of the shown candidate.</param>
    public event System.Action<int> Create;
    public event System.Action<WiringSettings> SettingsChanged;
    public event System.Action Closed;

    /// <summary>The current routing settings.</summary>
    public WiringSettings Settings => _settings;
    public bool IsClosed => _closed;

    public void Show()
    {
        // WPF throws if Show is called on a window that has already closed, so the call is skipped
        // after `_closed` is set; Hide below is guarded the same way.
        if (!_closed)
        {
            _window.Show();
        }
    }
    public void Hide() { if (!_closed) _window.Hide(); }

    /// <summary>While picking, the pick buttons show and the bar's other actions stand down.</summary>
    public void SetPicking(bool picking, bool canFinish = true)
    {
        // Disables `_actions` but not the create button, which keeps the state SetRoutes last gave
        // it while picking.
        _pickButtons.Show(picking, canFinish);
        foreach (var b in _actions)
        {
            b.IsEnabled = !picking;
        }
    }

    public event System.Action FinishPick;
    public event System.Action CancelPick;

    /// <summary>Bring the bar back to the front.</summary>
    public void Activate()
    {
        if (_closed)
        {
            return;
        }
        // Shows the window again before activating it, so a hidden bar also comes back.
        _window.Show();
        _window.Activate();
    }

    public void SetBusy(bool busy)
    {
        foreach (var b in _actions)
        {
            b.IsEnabled = !busy;
        }
        // The route chips are not in `_actions`, so they are toggled here separately.
        _routes.IsEnabled = !busy;
        // Leaving busy does not re-enable create. Only a later SetRoutes with routes turns it back
        // on.
        if (busy)
        {
            _create.IsEnabled = false;
        }
    }

    /// <summary>① — empty until something is picked, then a count.</summary>
    public void SetSources(IReadOnlyList<string> labels)
    {
        // An empty list shows the plain step text. For example, three labels give "① ต้นทาง 3" and
        // a tooltip listing the three labels, one per line.
        _sources.Content = labels.Count == 0 ? "① ต้นทาง" : $"① ต้นทาง {labels.Count}";
        _sources.ToolTip = labels.Count == 0
            ? "คลิกเพื่อเลือกอุปกรณ์ต้นทางบนแบบ"
            : string.Join("\n", labels) + "\n\nคลิกเพื่อเลือกใหม่ (ตัวที่เลือกไว้ติดมาด้วย)";
        // Turns the step to the success colours once at least one source is picked.
        Mark(_sources, labels.Count > 0);
    }

    public void SetDestination(string label)
    {
        // A null label means no destination and restores the plain step text. Otherwise the label
        // is shortened to fit the button, and the tooltip carries the full label.
        _destination.Content = label == null ? "② ปลายทาง" : "② " + Short(label);
        _destination.ToolTip = label
            ?? "คลิกเพื่อเลือกอุปกรณ์ปลายทางบนแบบ";
        Mark(_destination, label != null);
    }

    /// <summary>③เส้นทาง chips + the three facts of the chosen one.</summary>
    public void SetRoutes(IReadOnlyList<WiringRoute> routes, int shown)
    {
        // Stored before the empty check, so `shown` is kept even when there are no routes.
        _chosen = shown;
        _routes.Children.Clear();
        _step3.Foreground = routes.Count == 0 ? Arctic.Brush("Muted") : Arctic.Brush("Text");
        // With no routes, the row shows a placeholder, clears the facts and disables create with
        // its plain text.
        if (routes.Count == 0)
        {
            _routes.Children.Add(
                new TextBlock
                {
                    Text = "เส้นทาง —",
                    FontSize = 12,
                    Foreground = Arctic.Brush("Muted"),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            _facts.Text = string.Empty;
            _create.IsEnabled = false;
            _create.Content = "สร้างเส้นทาง";
            return;
        }
        var well = new Border
        {
            Background = Arctic.Brush("SoftStrong"),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(3),
        };
        var strip = new StackPanel { Orientation = Orientation.Horizontal };
        well.Child = strip;
        // Rebuilds every chip on each call. The chip for `shown` is drawn checked, with the Field
        // background and the Text colour.
        for (var i = 0; i < routes.Count; i++)
        {
            // Copies the loop variable because a `for` variable is shared across iterations.
            // Without the copy, every chip would report `routes.Count`.
            var index = i;
            var route = routes[i];
            var on = i == shown;
            var chip = new ToggleButton
            {
                Content = $"{route.Number} · {route.Name}",
                IsChecked = on,
            };
            chip.Template = Segment();
            chip.Background = on ? Arctic.Brush("Field") : Brushes.Transparent;
            chip.Foreground = Arctic.Brush(on ? "Text" : "Muted");
            chip.FontSize = 12;
            chip.Padding = new Thickness(12, 4, 12, 4);
            chip.Cursor = System.Windows.Input.Cursors.Hand;
            // A click only asks the host to show that route. The chips change look only when the
            // host calls SetRoutes again with the new index.
            chip.Click += (_, _) => ShowRoute?.Invoke(index);
            strip.Children.Add(chip);
        }
        _routes.Children.Add(
            new TextBlock
            {
                Text = "เส้นทาง",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0),
            });
        _routes.Children.Add(well);

        // `shown` must be a valid index into `routes` whenever the list is not empty.
        var r = routes[shown];
        // The facts show the length in metres with one decimal and the hop count. The Arc shape
        // shows the arc angle from the settings, and the other shapes show the route's bend count.
        _facts.Text = _settings.Shape == WiringShape.Arc
            ? $"{r.LengthMm / 1000:0.0} ม. บนแบบ · โค้ง {_settings.ArcDegrees:0}° · คร่อม {r.Hops}"
            : $"{r.LengthMm / 1000:0.0} ม. บนแบบ · หัก {r.Bends} · คร่อม {r.Hops}";
        _facts.Foreground = Arctic.Brush("Text");
        _create.IsEnabled = true;
        // The create button names the shown route's number, and that route is the one Create will
        // report.
        _create.Content = $"สร้างเส้นทาง {r.Number}";
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        // The status line does not wrap and is trimmed with an ellipsis, so the tooltip carries
        // the full text.
        _status.ToolTip = text;
        // `problem` only changes the colour, from Muted to Danger.
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
    }

    /// <summary>Close the window.</summary>
    public void Close()
    {
        if (_closed)
        {
            return;
        }
        // Setting `_closing` first makes the Closing handler return early, so Close() does not
        // raise `Closed`.
        _closing = true;
        _window.Close();
    }

    /// <summary>Inside the main card: a soft well with one glyph segment per line shape.</summary>
    private void PaintShapes()
    {
        // Rebuilds all shape chips from the `Shapes` table, in table order, checking the one equal
        // to `_settings.Shape`.
        _shapes.Children.Clear();
        foreach (var (shape, label, tip, glyph) in Shapes)
        {
            var on = shape == _settings.Shape;
            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(
                Icons.Shape(glyph, 18, Arctic.Brush(on ? "Accent" : "Muted"), 1.8));
            inner.Children.Add(
                new TextBlock
                {
                    Text = label,
                    Margin = new Thickness(6, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            var chip = new ToggleButton
            {
                Content = inner,
                IsChecked = on,
            };
            chip.Template = Segment();
            chip.Background = on ? Arctic.Brush("Field") : Brushes.Transparent;
            chip.Foreground = Arctic.Brush(on ? "Text" : "Muted");
            chip.FontSize = 12;
            chip.Padding = new Thickness(10, 3, 12, 3);
            chip.Cursor = System.Windows.Input.Cursors.Hand;
            chip.ToolTip = tip + " (" + label + ")";
            System.Windows.Automation.AutomationProperties.SetName(chip, tip + " (" + label + ")");
            // Raises SettingsChanged only when the shape really changes. It always repaints
            // because the click has already flipped the ToggleButton's IsChecked; rebuilding puts
            // the checked state back in line with `_settings`.
            chip.Click += (_, _) =>
            {
                if (_settings.Shape != shape)
                {
                    _settings = _settings with { Shape = shape };
                    SettingsChanged?.Invoke(_settings);
                }
                PaintShapes();
            };
            _shapes.Children.Add(chip);
        }
    }

    /// <summary>
    /// One entry per shape, holding the chip label, the English tip used for the tooltip and the
    /// accessible name, and the icon path.
    /// </summary>
    private static readonly (WiringShape shape, string label, string tip, string glyph)[] Shapes =
    {
        (WiringShape.Linear, "ตรง", "Linear", "M3 17H13V7H21"),
        (WiringShape.Arc, "โค้ง", "Arc", "M3 17Q12 1 21 17"),
        (WiringShape.Chamfer, "ลบมุม", "Chamfer", "M3 17H10L14 13V7H21"),
    };

    private Popup SettingsPopup(Button target, IReadOnlyList<string> lineStyles)
    {
        // Selects the settings' line style if it is in the list; otherwise it selects the default
        // settings' line style.
        var style = new ComboBox
        {
            ItemsSource = lineStyles,
            SelectedItem = lineStyles.FirstOrDefault(s => s == _settings.LineStyle)
                ?? WiringSettings.Defaults.LineStyle,
            Width = 240,
        };
        var hop = new ComboBox
        {
            ItemsSource = WiringSettings.HopSizes.Select(h => h.Label).ToList(),
            Width = 240,
        };
        // FindIndex returns −1 when the hop size is not in the list, which leaves the box with no
        // selection.
        hop.SelectedIndex = WiringSettings.HopSizes.ToList()
            .FindIndex(h => h.Mm == _settings.HopSizeMm);
        var check = new CheckBox
        {
            Content = "ตรวจเส้นเดิมในวิว (Line Style เดียวกัน)",
            IsChecked = _settings.CheckExisting,
            Margin = new Thickness(0, 10, 0, 0),
        };
        var bulge = new ComboBox
        {
            ItemsSource = WiringSettings.ArcAngles.Select(
                a => $"{a:0}°" + (a == 90 ? " · 1/4 วงกลม (ตั้งต้น)" : "")).ToList(),
            Width = 240,
        };
        // Unlike the hop box, an arc angle that is not in the list falls back to the first entry.
        bulge.SelectedIndex = System.Math.Max(
            0, WiringSettings.ArcAngles.ToList().IndexOf(_settings.ArcDegrees));
        var panel = new StackPanel { Margin = new Thickness(14) };
        panel.Children.Add(GlassWindow.Label("Line Style ของเส้นที่สร้าง"));
        panel.Children.Add(style);
        panel.Children.Add(new TextBlock { Text = " ", FontSize = 6 });
        panel.Children.Add(GlassWindow.Label("ขนาดโค้งคร่อม (บนกระดาษ)"));
        panel.Children.Add(hop);
        panel.Children.Add(new TextBlock { Text = " ", FontSize = 6 });
        panel.Children.Add(GlassWindow.Label("ความโค้งของเส้น (รูปเส้น โค้ง)"));
        panel.Children.Add(bulge);
        panel.Children.Add(
            new TextBlock
            {
                Text = "มีผลกับเส้นที่สร้างใหม่เท่านั้น เส้นที่สร้างไปแล้วไม่เปลี่ยน",
                FontSize = 11,
                Foreground = Arctic.Brush("Muted"),
                TextWrapping = TextWrapping.Wrap,
                Width = 240,
                Margin = new Thickness(0, 4, 0, 0),
            });
        panel.Children.Add(check);
        panel.Children.Add(
            new TextBlock
            {
                Text = "ไม่ติ๊ก = ไม่ได้ตรวจกับเส้นเดิม ผลตรวจครอบคลุมเฉพาะเส้นที่สร้างรอบนี้",
                FontSize = 11,
                Foreground = Arctic.Brush("Muted"),
                TextWrapping = TextWrapping.Wrap,
                Width = 240,
                Margin = new Thickness(0, 6, 0, 0),
            });
        // Each change rebuilds all four fields from the controls, not just the one that changed,
        // and keeps the shape through `with`. Max(0, …) turns a −1 selection into the first entry.
        // So if the hop box had no selection, changing any control writes the first hop size.
        void Apply(object _, System.Windows.RoutedEventArgs __)
        {
            _settings = _settings with
            {
                LineStyle = style.SelectedItem as string ?? WiringSettings.Defaults.LineStyle,
                HopSizeMm = WiringSettings.HopSizes[System.Math.Max(0, hop.SelectedIndex)].Mm,
                CheckExisting = check.IsChecked == true,
                ArcDegrees = WiringSettings.ArcAngles[System.Math.Max(0, bulge.SelectedIndex)],
            };
            SettingsChanged?.Invoke(_settings);
        }
        // The handlers are attached after the initial selections are set, so filling the controls
        // does not raise SettingsChanged.
        style.SelectionChanged += Apply;
        hop.SelectionChanged += Apply;
        bulge.SelectionChanged += Apply;
        // The check box uses Click rather than a selection event, so each user toggle applies at
        // once.
        check.Click += Apply;
        // Opens below the gear. StaysOpen = false closes it when focus moves away.
        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = new Border
            {
                Background = Arctic.Brush("Field"),
                BorderBrush = Arctic.Brush("Hairline"),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Child = panel,
            },
        };
        return popup;
    }

    // The narrow ① ② step buttons.
    private static Button Step(string text)
    {
        // Narrower and shorter than a standard secondary button, so the step chain fits on the
        // bar.
        var b = GlassWindow.SecondaryButton(text);
        b.MinWidth = 0;
        b.Padding = new Thickness(14, 0, 14, 0);
        b.Height = 34;
        return b;
    }

    // A done step is marked in the success colours.
    private static void Mark(Button step, bool done)
    {
        // The same two colour keys are used for both states, so Mark can switch a step back and
        // forth.
        step.Foreground = Arctic.Brush(done ? "Success" : "Text");
        step.Background = Arctic.Brush(done ? "SuccessSoft" : "Field");
    }

    // The arrows between the steps.
    private static TextBlock Chevron() => new()
    {
        Text = "›",
        FontSize = 16,
        Foreground = Arctic.Brush("Disabled"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 8, 0),
    };

    /// <summary>
    /// Keeps labels of up to 26 characters. A 30-character label becomes its first 25 characters
    /// plus "…", 26 in all.
    /// </summary>
    private static string Short(string label) =>
        label.Length <= 26 ? label : label.Substring(0, 25) + "…";

    /// <summary>
    /// A minimal toggle template built in code. Its Border takes Background and Padding from the
    /// toggle itself, so the colours set when a chip is built are all that shows it as on; there
    /// are no triggers for checked or hover.
    /// </summary>
    private static ControlTemplate Segment()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        border.SetBinding(
            Border.BackgroundProperty,
            new System.Windows.Data.Binding("Background")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });
        border.SetBinding(
            Border.PaddingProperty,
            new System.Windows.Data.Binding("Padding")
            {
                RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent,
            });
        // The ContentPresenter shows the toggle's Content: the route text for route chips, or the
        // icon-and-label panel for shape chips.
        border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        return new ControlTemplate(typeof(ToggleButton)) { VisualTree = border };
    }
}
