/*
 * Shows a floating bar where the user picks a colour theme for a plan, ticks which categories get
 * coloured, and chooses 2D tree styles and a tree size. The bar does no colouring itself: each
 * user action is raised as an event, and the host reads the current choices back through Selected,
 * Parts, TreeStyles and TreeSize. The host pushes state in through SetThemes, SetApplied,
 * SetStatus and SetBusy. Those setters raise _quiet while they change the dropdown, so changes
 * made in code are not reported back as Pick. Tree styles live in _treeStyles, which is kept
 * sorted and non-empty. ShowStyles redraws both the gallery tiles and the summary on the style
 * button from that list.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Shapes;
using Obtalix.Core.Views;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แถบลอย Plan Legend — เลือกเฉดสีใส่แปลน · หมวดที่ใส่สี · ต้นไม้ 2D
/// </summary>
public sealed class PlanLegendBar
{
    private readonly Window _window;
    private readonly ComboBox _theme;
    private readonly Button _style;
    private readonly Popup _gallery;
    /// <summary>
    /// Content of the _style button; ShowStyles rebuilds it with up to four thumbnails followed by
    /// a text label.
    /// </summary>
    private readonly StackPanel _stylePictures = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// One gallery tile per style number, filled by Gallery; ShowStyles only recolours tiles that
    /// are already in this map.
    /// </summary>
    private readonly Dictionary<int, Border> _tiles = [];
    /// <summary>
    /// Selected tree style numbers, kept in ascending order. The constructor removes duplicates,
    /// and the toggle adds a number only when it is absent.
    /// </summary>
    private readonly List<int> _treeStyles = [];
    private readonly TextBox _size;
    private readonly Dictionary<LegendPart, CheckBox> _parts = [];
    private readonly Button _partsButton;
    private readonly Button _place;
    private readonly Button _clear;
    private readonly Button _edit;
    private readonly TextBlock _status;
    /// <summary>
    /// The user's own themes from the last SetThemes call.
    /// </summary>
    private IReadOnlyList<PlanTheme> _own = [];
    /// <summary>
    /// Set only by SetApplied, so Applied stays null until the host calls it, even if the
    /// constructor received a theme name.
    /// </summary>
    private string? _applied;
    /// <summary>
    /// While true, SelectionChanged does not raise Pick; it is raised around every selection change
    /// made in code.
    /// </summary>
    private bool _quiet;
    /// <summary>
    /// _closing lets the Closing handler raise Closed at most once; _closed is set after the window
    /// has really closed and turns Show, Activate and Close into no-ops.
    /// </summary>
    private bool _closing, _closed;

    /// <summary>หมวดที่ใส่สีได้</summary>
    private static readonly IReadOnlyList<(LegendPart Part, string Name)> PartNames =
    [
        (LegendPart.Walls, "ผนัง · เสา (เนื้อตัด)"),
        (LegendPart.Floors, "พื้น · ห้อง"),
        (LegendPart.Furniture, "เฟอร์นิเจอร์ · สุขภัณฑ์"),
        (LegendPart.Ground, "นอกอาคาร · ผิวดิน"),
        (LegendPart.Annotation, "ตัวอักษร · สัญลักษณ์ · Dimension · Grid สีดำ"),
    ];

    /// <summary>
    /// parts holds the categories ticked at start, treeStyles the starting styles (filtered below),
    /// and owner is the native handle passed to BarKit.Floating.
    /// </summary>
    public PlanLegendBar(IReadOnlyList<PlanTheme> own, string? applied, IReadOnlySet<LegendPart> parts,
        IReadOnlyList<int> treeStyles, double treeSize, nint owner)
    {
        _window = BarKit.Floating("Plan Legend", 1440, 84, owner);
        BarKit.BottomCentre(_window);

        var icon = new Image
        {
            Source = RibbonIcons.Bitmap("PlanLegend", 32),
            Width = 30, Height = 30, Margin = new(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        var heading = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 0, 4, 0) };
        heading.Children.Add(new TextBlock { Text = "Plan Legend", FontSize = 13.5, FontWeight = FontWeights.Medium });
        heading.Children.Add(new TextBlock { Text = "แปลนนำเสนอสี", FontSize = 11, Foreground = Arctic.Brush("Muted") });

        _theme = Kit.Dropdown(Array.Empty<ThemeItem>(), null, 230);
        _theme.ItemTemplateSelector = new ThemeTemplates();
        _theme.ToolTip = "เลือกเฉด = ใส่สีในแปลนนี้ทันที (Ctrl+Z ย้อนได้)";
        // This is registered on the preview event with handledEventsToo set to true. TrashPressed
        // therefore sees a press on a row's delete button before the combo box acts on it, even if
        // an inner control already marked the press handled.
        _theme.AddHandler(UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(TrashPressed), true);
        _theme.SelectionChanged += (_, _) =>
        {
            // Only selections made by the user reach Pick; a null selection or a non-ThemeItem is
            // ignored.
            if (!_quiet && _theme.SelectedItem is ThemeItem item) Pick?.Invoke(item.Theme);
        };
        _edit = Small(GlassWindow.SecondaryButton("＋", false));
        _edit.ToolTip = "สร้างเฉดของตัวเอง (เริ่มจากเฉดที่เลือกอยู่) · เลือกเฉดของตัวเองอยู่ = แก้หรือลบเฉดนั้น";
        // Selected may be null when no theme is selected; the host receives it as is.
        _edit.Click += (_, _) => EditTheme?.Invoke(Selected);

        // หมวดที่ใส่สี — ติ๊กเอา
        foreach (var (part, name) in PartNames)
        {
            var box = Kit.Check(name, parts.Contains(part));
            box.Margin = new(0, 3, 0, 3);
            // Hooked to Click, so only user ticks notify; the count label is refreshed before the
            // host is told.
            box.Click += (_, _) => { PartsText(); OptionsChanged?.Invoke(); };
            _parts[part] = box;
        }
        _partsButton = Small(GlassWindow.SecondaryButton("", false));
        _partsButton.ToolTip = "หมวดที่ใส่สี";
        var partsMenu = Menu(_partsButton, [.. _parts.Values.Cast<UIElement>()], 300);
        _partsButton.Click += (_, _) => partsMenu.IsOpen = true;
        PartsText();

        // ต้นไม้ 2D — ติ๊กได้หลายแบบ
        _treeStyles.AddRange(treeStyles.Where(s => TreeShapes.All.Contains(s)).Distinct().Order());
        if (_treeStyles.Count is 0) _treeStyles.AddRange(TreeShapes.All); // ไม่มีแบบที่ใช้ได้ = ทุกแบบ

        _style = Small(GlassWindow.SecondaryButton("", false));
        _style.Content = _stylePictures;
        _style.ToolTip = "แบบต้นไม้ 2D (สองโทนสีเขียว) — ติ๊กได้หลายแบบ: ต้นที่แทนต้นไม้ในโมเดลคละกัน · ต้นที่คลิกวางสุ่มจากแบบที่ติ๊ก";
        // Gallery fills _tiles, so it must run before ShowStyles below for the tiles to be
        // highlighted.
        _gallery = Menu(_style, [Gallery()], 376);
        _style.Click += (_, _) => _gallery.IsOpen = true;
        ShowStyles();

        // Kit.Number returns the layout element and its text box; the element goes into the bar
        // and the text box is read by TreeSize.
        var (size, field) = Kit.Number(treeSize, "ม.", 70);
        _size = field;
        _size.ToolTip = "ขนาด (เส้นผ่านศูนย์กลาง) ของต้นไม้ที่คลิกวาง";
        size.Margin = new(0, 0, 6, 0);
        _place = Small(GlassWindow.SecondaryButton("＋ วางต้นไม้", false));
        _place.ToolTip = "คลิกวางต้นไม้ 2D ในแปลนทีละต้น แบบและขนาดที่ตั้งไว้ · Esc = จบ";
        _place.Click += (_, _) => PlaceTrees?.Invoke();
        _clear = Small(GlassWindow.SecondaryButton("ล้างสี", false));
        _clear.ToolTip = "คืนแปลนเดิม: เอาสีที่คำสั่งนี้ใส่ออกทุกหมวด · ลบต้นไม้ 2D · แสดงต้นไม้ในโมเดลอีกครั้ง";
        _clear.Click += (_, _) => Clear?.Invoke();
        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Margin = new(8, 0, 0, 0);
        close.Click += (_, _) => _window.Close();

        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(_clear);
        right.Children.Add(close);

        _status = new()
        {
            FontSize = 12.0, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = 240, Margin = new(8, 0, 8, 0)
        };

        var list = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        list.Children.Add(icon);
        list.Children.Add(heading);
        list.Children.Add(BarKit.Divider());
        list.Children.Add(Muted("เฉดสี"));
        list.Children.Add(_theme);
        list.Children.Add(new Border { Width = 6 });
        list.Children.Add(_edit);
        list.Children.Add(BarKit.Divider());
        list.Children.Add(_partsButton);
        list.Children.Add(BarKit.Divider());
        list.Children.Add(Muted("ต้นไม้ 2D"));
        list.Children.Add(_style);
        list.Children.Add(size);
        list.Children.Add(_place);

        // Children dock in the order they are added, so the right group claims its space first,
        // then the list, and _status, added last, fills what is left.
        var panel = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        panel.Children.Add(right);
        DockPanel.SetDock(list, Dock.Left);
        panel.Children.Add(list);
        panel.Children.Add(_status);
        _window.Content = BarKit.Panel(panel, _window);

        // Raises Closed while the window is still closing; the flag stops a second Closing from
        // raising it again.
        _window.Closing += (_, _) =>
        {
            if (_closing) return;
            _closing = true;
            Closed?.Invoke();
        };
        _window.Closed += (_, _) => _closed = true;
        Shown.Track(_window);
        // Fills the dropdown and selects the starting theme under _quiet, so building the bar
        // raises no Pick.
        SetThemes(own, applied);
    }

    /// <summary>เลือกเฉดในกล่อง</summary>
    public event Action<PlanTheme>? Pick;
    public event Action<PlanTheme>? EditTheme;
    public event Action<string>? RemoveTheme;
    /// <summary>เปลี่ยนตัวเลือก (หมวด/แบบต้นไม้)</summary>
    public event Action? OptionsChanged;
    public event Action? PlaceTrees;
    public event Action? Clear;
    public event Action? Closed;
    public bool IsClosed => _closed;
    public string? Applied => _applied;
    public PlanTheme? Selected => (_theme.SelectedItem as ThemeItem)?.Theme;
    /// <summary>
    /// Builds a new set on each read from the checkboxes that are ticked right now.
    /// </summary>
    public IReadOnlySet<LegendPart> Parts => _parts.Where(p => p.Value.IsChecked is true).Select(p => p.Key).ToHashSet();
    /// <summary>
    /// Returns a copy, so callers cannot change _treeStyles.
    /// </summary>
    public IReadOnlyList<int> TreeStyles => [.. _treeStyles];
    /// <summary>
    /// Parsing uses the invariant culture without thousands separators. For example, "20" gives 15,
    /// "0.5" gives 1, and "NaN" gives 3 because it is not finite. "2,5" also gives 3, because the
    /// parse fails.
    /// </summary>
    public double TreeSize => double.TryParse(_size.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out var size)
        && double.IsFinite(size) ? Math.Clamp(size, 1, 15) : 3;

    /// <summary>
    /// A WPF window cannot be shown again after it closes, so all three calls are skipped once
    /// _closed is set.
    /// </summary>
    public void Show() { if (!_closed) _window.Show(); }
    public void Activate() { if (!_closed) _window.Activate(); }
    public void Close() { if (!_closed) _window.Close(); }

    /// <summary>
    /// The style button and the size field stay enabled while the bar is busy; only the listed
    /// controls are switched.
    /// </summary>
    public void SetBusy(bool busy)
    {
        _theme.IsEnabled = !busy;
        _edit.IsEnabled = !busy;
        _place.IsEnabled = !busy;
        _clear.IsEnabled = !busy;
        _partsButton.IsEnabled = !busy;
    }

    /// <summary>
    /// Presets are listed first, then the user's own themes, each with its own new delete button.
    /// The selection matches shown by name, ignoring case. If nothing matches, the selection is
    /// cleared.
    /// </summary>
    public void SetThemes(IReadOnlyList<PlanTheme> own, string? shown)
    {
        _own = own;
        _quiet = true;
        var items = PlanTheme.Presets.Select(t => new ThemeItem(t, false))
            .Concat(own.Select(t => new ThemeItem(t, true, Trash(t)))).ToList();
        _theme.ItemsSource = items;
        _theme.SelectedItem = items.FirstOrDefault(i => string.Equals(i.Theme.Name, shown, StringComparison.OrdinalIgnoreCase));
        _quiet = false;
    }

    public void SetApplied(string? theme)
    {
        _applied = theme;
        _quiet = true;
        // Unlike SetThemes, this match is case-sensitive; a null theme clears the selection.
        _theme.SelectedItem = theme is null ? null : (_theme.ItemsSource as IEnumerable<ThemeItem>)?.FirstOrDefault(i => i.Theme.Name == theme);
        _quiet = false;
    }

    public void SetStatus(string text, bool problem = false)
    {
        // The tooltip repeats the text because the block is trimmed with an ellipsis past 240
        // units.
        _status.Text = text;
        _status.ToolTip = text;
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
    }

    /// <summary>แม่แบบแถวเฉด — จุดสี 4 จุด + ชื่อ · withRemove = มีปุ่มลบท้ายแถว</summary>
    private static DataTemplate ThemeTemplate(bool withRemove)
    {
        var row = new FrameworkElementFactory(typeof(StackPanel));
        row.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        foreach (var color in new[] { nameof(ThemeItem.Wall), nameof(ThemeItem.Floor), nameof(ThemeItem.Furniture), nameof(ThemeItem.Tree) })
        {
            var dot = new FrameworkElementFactory(typeof(Ellipse));
            dot.SetValue(FrameworkElement.WidthProperty, 14.0);
            dot.SetValue(FrameworkElement.HeightProperty, 14.0);
            dot.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 3, 0));
            dot.SetValue(Shape.StrokeProperty, new SolidColorBrush(Color.FromArgb(0x33, 0, 0, 0)));
            dot.SetValue(Shape.StrokeThicknessProperty, 1.0);
            // The binding path is resolved against the row's DataContext, which is the ThemeItem.
            dot.SetBinding(Shape.FillProperty, new System.Windows.Data.Binding(color));
            row.AppendChild(dot);
        }
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding(nameof(ThemeItem.Name)));
        label.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        row.AppendChild(label);
        if (withRemove)
        {
            var remove = new FrameworkElementFactory(typeof(ContentControl));
            // Preset items have a null Remove, so their ContentControl shows nothing.
            remove.SetBinding(ContentControl.ContentProperty, new System.Windows.Data.Binding(nameof(ThemeItem.Remove)));
            remove.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
            remove.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            row.AppendChild(remove);
        }
        return new DataTemplate { VisualTree = row };
    }

    /// <summary>ปุ่มลบเฉดของฉัน — Tag = ชื่อเฉด</summary>
    private static Button Trash(PlanTheme theme)
    {
        var button = Kit.Delete($"ลบเฉด {theme.Name} (เฉดของฉัน — ใช้ไม่ได้อีกทุกโปรเจกต์ · สีที่ใส่ในแปลนแล้วยังอยู่)", 16);
        button.Margin = new(0);
        // TrashPressed finds the button by this string Tag and passes it on as the theme name.
        button.Tag = theme.Name;
        return button;
    }

    /// <summary>กดปุ่มลบในรายการ — คงเฉดที่เลือกไว้ แล้วแจ้งชื่อเฉดที่จะลบ</summary>
    private void TrashPressed(object sender, MouseButtonEventArgs e)
    {
        if (e.OriginalSource is not DependencyObject source) return;
        for (DependencyObject? node = source; node is not null && node != _theme;
            node = node is Visual or Visual3D ? VisualTreeHelper.GetParent(node) : LogicalTreeHelper.GetParent(node))
        {
            if (node is Button { Tag: string name })
            {
                // Marking the press handled keeps the combo box from treating it as picking that
                // row.
                e.Handled = true;
                var shown = _theme.SelectedItem;
                _quiet = true;
                _theme.IsDropDownOpen = false;
                _theme.SelectedItem = shown; // คงเฉดที่เลือกไว้เดิม
                _quiet = false;
                // The dropdown is already closed and the old selection restored when the host is
                // told which theme to remove.
                RemoveTheme?.Invoke(name);
                return;
            }
        }
    }

    /// <summary>แผงเลือกแบบต้นไม้ 2D — ติ๊กได้หลายแบบ วางสุ่มคละกัน</summary>
    private UIElement Gallery()
    {
        // Four columns, with one tile per TreeShapes.Styles entry; clicking a tile toggles that
        // style.
        var grid = new UniformGrid { Columns = 4 };
        foreach (var (number, name) in TreeShapes.Styles)
        {
            var items = new StackPanel { Margin = new(4) };
            items.Children.Add(new Image
            {
                Source = TreePictures.Of(number), Width = 64, Height = 64,
                HorizontalAlignment = HorizontalAlignment.Center,
            });
            items.Children.Add(new TextBlock
            {
                Text = name, FontSize = 11.0, TextAlignment = TextAlignment.Center, Margin = new(0, 4, 0, 0),
            });
            var tile = new Border
            {
                Child = items, Width = 88, Margin = new(2),
                CornerRadius = new(6), BorderThickness = new(2), Background = Brushes.White, Cursor = Cursors.Hand,
                ToolTip = $"{name} — คลิกเพื่อติ๊ก/เอาออก (ติ๊กหลายแบบ = วางสุ่มคละกัน)",
            };
            // Toggles the style on mouse-up. With styles [2], clicking 2 returns with no change
            // and no event. With [2, 5], clicking 7 gives [2, 5, 7]. Every change is re-sorted,
            // redrawn and reported.
            tile.MouseLeftButtonUp += (_, _) =>
            {
                if (_treeStyles.Contains(number))
                {
                    if (_treeStyles.Count is 1) return; // ต้องเหลืออย่างน้อยหนึ่งแบบ
                    _treeStyles.Remove(number);
                }
                else _treeStyles.Add(number);
                _treeStyles.Sort();
                ShowStyles();
                OptionsChanged?.Invoke();
            };
            _tiles[number] = tile;
            grid.Children.Add(tile);
        }
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = "ต้นไม้ 2D — ติ๊กได้หลายแบบ วางสุ่มคละกัน", FontSize = 12.0,
            Foreground = Arctic.Brush("Muted"), Margin = new(2, 0, 0, 6),
        });
        panel.Children.Add(grid);
        // Paints the tiles just created with the current selection.
        ShowStyles();
        return panel;
    }

    /// <summary>เน้นช่องที่ติ๊ก + รูปย่อบนปุ่ม ("คละ N แบบ" เมื่อหลายแบบ)</summary>
    private void ShowStyles()
    {
        // Tiles in the selection get the accent border and a light fill; all others get the
        // hairline border on white. A new fill brush is made on each call.
        foreach (var (number, slot) in _tiles)
        {
            var selected = _treeStyles.Contains(number);
            slot.BorderBrush = selected ? Arctic.Brush("Accent") : Arctic.Brush("Hairline");
            slot.Background = selected ? new SolidColorBrush(Color.FromRgb(0xEA, 0xF2, 0xFB)) : Brushes.White;
        }
        _stylePictures.Children.Clear();
        // The button shows at most four thumbnails.
        foreach (var number in _treeStyles.Take(4))
            _stylePictures.Children.Add(new Image
            {
                Source = TreePictures.Of(number), Width = 20, Height = 20, Margin = new(0, 0, 2, 0),
            });
        _stylePictures.Children.Add(new TextBlock
        {
            Text = _treeStyles.Count is 1 ? TreeShapes.Styles.First(s => s.Id == _treeStyles[0]).Label + " ▾"
                : $"{(_treeStyles.Count > 4 ? $"+{_treeStyles.Count - 4} " : "")}คละ {_treeStyles.Count} แบบ ▾",
            VerticalAlignment = VerticalAlignment.Center, Margin = new(4, 0, 0, 0),
        });
    }

    /// <summary>
    /// The count is over all five PartNames entries; for example, three ticked gives 3/5.
    /// </summary>
    private void PartsText() => _partsButton.Content = $"หมวด {_parts.Values.Count(p => p.IsChecked is true)}/{_parts.Count} ▾";

    private static TextBlock Muted(string text) => new()
    {
        Text = text, FontSize = 12.0, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center,
        Margin = new(0, 0, 6, 0)
    };
    /// <summary>
    /// Changes the given button in place and returns it, so it can wrap the factory calls.
    /// </summary>
    private static Button Small(Button button)
    {
        button.MinWidth = 0;
        button.Padding = new(12, 0, 12, 0);
        button.Margin = new(0, 0, 6, 0);
        return button;
    }

    /// <summary>เมนูเด้งขึ้นเหนือปุ่ม — คลิกนอกเมนูแล้วปิดเอง</summary>
    private static Popup Menu(Button target, IReadOnlyList<UIElement> items, double width)
    {
        var panel = new StackPanel { Margin = new(12), Width = width };
        foreach (var item in items) panel.Children.Add(item);
        return new Popup
        {
            PlacementTarget = target, Placement = PlacementMode.Top, StaysOpen = false, AllowsTransparency = true,
            Child = new Border
            {
                Background = Arctic.Brush("Glass"), BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new(1),
                CornerRadius = new(10), Child = panel
            }
        };
    }

    /// <summary>รายการเฉดของ Plan Legend — จุดสีทั้ง 4</summary>
    public sealed class ThemeItem(PlanTheme theme, bool own, UIElement? remove = null)
    {
        public PlanTheme Theme { get; } = theme;
        public UIElement? Remove { get; } = remove;
        /// <summary>เฉดของฉันมีคำว่า ของฉัน ต่อท้าย</summary>
        public string Name => own ? $"{Theme.Name}  ·  ของฉัน" : Theme.Name;
        public Brush Wall { get; } = Freeze(theme.Wall);
        public Brush Floor { get; } = Freeze(theme.Floor);
        public Brush Furniture { get; } = Freeze(theme.Furniture);
        public Brush Tree { get; } = Freeze(theme.Tree);
        public override string ToString() => Theme.Name;
        private static Brush Freeze(Rgb color)
        {
            var brush = new SolidColorBrush(Color.FromRgb(color.R, color.G, color.B));
            brush.Freeze();
            return brush;
        }
    }

    /// <summary>กล่องที่ปิดอยู่ = ไม่มีปุ่มลบ · แถวในรายการ = มีปุ่มลบ</summary>
    private sealed class ThemeTemplates : DataTemplateSelector
    {
        /// <summary>
        /// Dropdown rows are shown through a container whose templated parent is a ComboBoxItem,
        /// so they get the template with a delete button; the closed box gets the one without it.
        /// </summary>
        private readonly DataTemplate _row = ThemeTemplate(true), _box = ThemeTemplate(false);
        /// <summary>
        /// A container that is not a FrameworkElement, including null, gets the closed-box
        /// template.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
            => (container as FrameworkElement)?.TemplatedParent is ComboBoxItem ? _row : _box;
    }
}
