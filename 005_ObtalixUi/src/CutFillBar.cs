/*
 * Builds a floating toolbar window, centred at the bottom, for picking a cut-fill colour theme
 * from a dropdown of preset and user-owned themes, with buttons to edit a theme, open a section
 * box and clear colours, plus a status line. The bar acts on nothing itself: each user action is
 * raised as an event (Pick, EditTheme, RemoveTheme, SectionBox, Clear), and the owner pushes state
 * back through SetThemes, SetApplied, SetBox, SetBusy and SetStatus. The shared _quiet flag blocks
 * Pick while the code changes the selection itself, so only a user's choice fires it. Delete
 * buttons inside dropdown rows are caught by a preview mouse handler on the ComboBox, which finds
 * the theme name in the clicked button's Tag.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.Views;
using Obtalix.Ui.Theme;


namespace Obtalix.Ui;

public sealed class CutFillBar
{
    /// <summary>
    /// Wraps one theme for the dropdown: own marks a user theme, which adds a suffix to Name, and
    /// remove is that row's delete button, left null for presets.
    /// </summary>
    public sealed class ThemeItem(CutTheme theme, bool own, UIElement remove = null)
    {
        public CutTheme Theme { get; } = theme;
        public string Name => Theme.Name + (own ? "  ·  ของฉัน" : "");
        /// <summary>
        /// Brushes are built and frozen once per item, so every row and the selection box share the
        /// same unmodifiable brush instead of allocating one per render.
        /// </summary>
        public Brush Fill { get; } = Freeze(theme.Fill);
        public Brush Line { get; } = Freeze(theme.Line);

        // กากบาทแดงท้ายบรรทัด — มีเฉพาะของตัวเอง
        public UIElement Remove { get; } = remove;

        static Brush Freeze(Rgb c)
        {
            var b = new SolidColorBrush(Color.FromRgb(c.R, c.G, c.B));
            b.Freeze();
            return b;
        }

        /// <summary>
        /// Returns the bare theme name without the ownership suffix wherever the item is turned
        /// into plain text.
        /// </summary>
        public override string ToString() => Theme.Name;
    }

    // บรรทัดในดรอปดาวน์มีกากบาท · ช่องที่เลือกอยู่ในแถบไม่มี
    sealed class ThemeTemplates : DataTemplateSelector
    {
        readonly DataTemplate _row = ThemeTemplate(withRemove: true);
        readonly DataTemplate _box = ThemeTemplate(withRemove: false);

        /// <summary>
        /// The selection box's content has the ComboBox itself as templated parent and gets the
        /// template without a delete button; dropdown rows and any other container get the row
        /// template.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
            => (container as FrameworkElement)?.TemplatedParent is ComboBox ? _box : _row;
    }

    readonly Window _window;
    readonly ComboBox _theme;
    readonly Button _edit, _box, _clear;
    readonly TextBlock _status = new()
    {
        FontSize = 12,
        VerticalAlignment = VerticalAlignment.Center,
        TextTrimming = TextTrimming.CharacterEllipsis,
        MaxWidth = 420,
        Margin = new Thickness(8, 0, 8, 0),
    };
    /// <summary>
    /// Name of the theme last reported as applied; it can differ from Selected, which follows the
    /// dropdown.
    /// </summary>
    string _applied;
    /// <summary>
    /// _closed becomes true once the window's Closed event fires, and from then on Show, Activate
    /// and Close do nothing, because a closed Window cannot be shown again.
    /// </summary>
    bool _quiet, _closed;

    public event System.Action<CutTheme> Pick, EditTheme;
    public event System.Action<string> RemoveTheme;
    public event System.Action SectionBox, Clear;

    public string Applied => _applied;
    public CutTheme Selected => (_theme.SelectedItem as ThemeItem)?.Theme;

    public CutFillBar(IReadOnlyList<CutTheme> own, string applied, nint owner)
    {
        _window = BarKit.Floating("Cut Fill", 1000, 84, owner);
        BarKit.BottomCentre(_window);
        _applied = applied;

        var icon = new Image
        {
            Source = RibbonIcons.Bitmap("CutFill", 32),
            Width = 30,
            Height = 30,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        var label = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
        label.Children.Add(new TextBlock { Text = "Cut Fill", FontSize = 13.5, FontWeight = FontWeights.Medium });
        label.Children.Add(new TextBlock { Text = "สีหน้าตัด", FontSize = 11, Foreground = Arctic.Brush("Muted") });

        // Starts empty; SetThemes at the end of the constructor fills it.
        _theme = Kit.Dropdown(System.Array.Empty<ThemeItem>(), null, 210);
        _theme.ItemTemplateSelector = new ThemeTemplates();
        _theme.ToolTip = "เลือกเฉด = ถมสีหน้าตัดในวิวนี้ทันที (Ctrl+Z ย้อนได้)";
        // Registered with handledEventsToo so a click on a row's delete button still reaches
        // TrashPressed even if an inner control has already marked the event handled.
        _theme.AddHandler(
            UIElement.PreviewMouseLeftButtonDownEvent,
            new MouseButtonEventHandler(TrashPressed),
            handledEventsToo: true
        );
        _theme.SelectionChanged += (_, _) =>
        {
            // Skips changes made by code while _quiet is set, and selections cleared to null.
            if (_quiet || _theme.SelectedItem is not ThemeItem item)
                return;
            Pick?.Invoke(item.Theme);
        };
        _edit = Small(GlassWindow.SecondaryButton("＋", false));
        _edit.ToolTip = "สร้างเฉดของตัวเอง (เริ่มจากเฉดที่เลือกอยู่) · เลือกเฉดของตัวเองอยู่ = แก้หรือลบเฉดนั้น";
        _edit.Click += delegate
        {
            // Selected can be null when nothing is chosen, and the handler then receives null.
            EditTheme?.Invoke(Selected);
        };

        _box = Small(GlassWindow.SecondaryButton("เปิด Section Box", false));
        _box.ToolTip = "เปิด Section Box ของวิวนี้ — หน้าตัดที่กล่องตัดจะถมสี (ลากหน้ากล่องด้วยคำสั่งปกติของ Revit)";
        // Hidden at start; SetBox(false) shows it.
        _box.Visibility = Visibility.Collapsed;
        _box.Click += delegate
        {
            SectionBox?.Invoke();
        };
        _clear = Small(GlassWindow.SecondaryButton("ล้างสี", false));
        _clear.ToolTip =
            "คืนวิวเดิม: เอาสีหน้าตัดและสีเส้นตัดที่คำสั่งนี้ใส่ออกทุกหมวด (ค่า V/G อื่นไม่แตะ)";
        _clear.Click += delegate
        {
            Clear?.Invoke();
        };

        var close = GlassWindow.CloseButton("ปิด", 30);
        close.Margin = new Thickness(8, 0, 0, 0);
        close.Click += delegate
        {
            _window.Close();
        };

        // แอ็กชันของวิวอยู่ขวา
        var right = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        right.Children.Add(_box);
        right.Children.Add(_clear);
        right.Children.Add(close);

        var left = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(icon);
        left.Children.Add(label);
        left.Children.Add(BarKit.Divider());
        left.Children.Add(
            new TextBlock
            {
                Text = "เฉดสี",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 6, 0),
            }
        );
        left.Children.Add(_theme);
        left.Children.Add(new Border { Width = 6 });
        left.Children.Add(_edit);
        left.Children.Add(BarKit.Divider());

        // ซ้าย=เฉดสี ขวา=ของวิว
        var body = new DockPanel();
        // The right panel is docked first so it keeps the right edge, then the left panel, and
        // _status as the last child fills the space between them.
        DockPanel.SetDock(right, Dock.Right);
        body.Children.Add(right);
        DockPanel.SetDock(left, Dock.Left);
        body.Children.Add(left);
        body.Children.Add(_status);
        _window.Content = BarKit.Panel(body, _window);

        _window.Closed += delegate
        {
            _closed = true;
        };
        Shown.Track(_window);
        // Fills the dropdown and selects the applied theme without firing Pick.
        SetThemes(own, applied);
    }

    public bool IsClosed => _closed;

    public void Show()
    {
        if (!_closed)
            _window.Show();
    }

    public void Activate()
    {
        if (!_closed)
            _window.Activate();
    }

    public void Close()
    {
        if (!_closed)
            _window.Close();
    }

    /// <summary>
    /// Disables the four action controls while work runs; the close button stays usable.
    /// </summary>
    public void SetBusy(bool busy)
    {
        _theme.IsEnabled = !busy;
        _edit.IsEnabled = !busy;
        _box.IsEnabled = !busy;
        _clear.IsEnabled = !busy;
    }

    // กล่องเปิดอยู่แล้ว = ซ่อนปุ่มเปิดกล่อง
    public void SetBox(bool on)
    {
        _box.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
    }

    public void SetThemes(IReadOnlyList<CutTheme> own, string shown)
    {
        _quiet = true;
        // Presets come first, then own themes, each own theme with a new delete button. Because
        // FirstOrDefault takes the first match, a preset and an own theme sharing a name resolve
        // to the preset. Matching here ignores case: shown "ocean" selects "Ocean". No match
        // leaves nothing selected.
        var items = CutTheme
            .Presets.Select(t => new ThemeItem(t, own: false))
            .Concat(own.Select(t => new ThemeItem(t, own: true, remove: Trash(t))))
            .ToList();
        _theme.ItemsSource = items;
        _theme.SelectedItem = items.FirstOrDefault(i =>
            string.Equals(i.Theme.Name, shown, System.StringComparison.OrdinalIgnoreCase)
        );
        _quiet = false;
    }

    // เลือกเฉดที่ใช้อยู่โดยไม่ยิง Pick
    public void SetApplied(string theme)
    {
        _applied = theme;
        _quiet = true;
        // Unlike SetThemes, this match is case-sensitive, so "ocean" would not select "Ocean" and
        // the selection becomes null; a null theme clears it as well.
        _theme.SelectedItem = theme == null ? null : (_theme.ItemsSource as IEnumerable<ThemeItem>)?.FirstOrDefault(i =>
            i.Theme.Name == theme
        );
        _quiet = false;
    }

    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        _status.ToolTip = text;
        // Uses the Danger brush for problems and Muted otherwise, and mirrors the text into the
        // tooltip because long text is trimmed at MaxWidth.
        _status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
    }

    // เทมเพลตช่องวาง + บรรทัด — ● ชื่อ (กากบาทแดงเฉพาะบรรทัด)
    static DataTemplate ThemeTemplate(bool withRemove)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

        // สีเส้นตัดเป็น Stroke สีถมเป็น Fill
        var swatch = new FrameworkElementFactory(typeof(Ellipse));
        swatch.SetValue(FrameworkElement.WidthProperty, 18d);
        swatch.SetValue(FrameworkElement.HeightProperty, 18d);
        swatch.SetValue(Shape.StrokeThicknessProperty, 2d);
        // The outline uses the theme's line colour and the inside uses its fill colour.
        swatch.SetBinding(Shape.StrokeProperty, new Binding(nameof(ThemeItem.Line)));
        swatch.SetBinding(Shape.FillProperty, new Binding(nameof(ThemeItem.Fill)));
        panel.AppendChild(swatch);

        var name = new FrameworkElementFactory(typeof(TextBlock));
        name.SetBinding(TextBlock.TextProperty, new Binding(nameof(ThemeItem.Name)));
        name.SetValue(FrameworkElement.MarginProperty, new Thickness(8, 0, 0, 0));
        name.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        panel.AppendChild(name);

        if (withRemove)
        {
            var remove = new FrameworkElementFactory(typeof(ContentControl));
            // Presets have a null Remove, so their ContentControl renders empty.
            remove.SetBinding(ContentControl.ContentProperty, new Binding(nameof(ThemeItem.Remove)));
            remove.SetValue(FrameworkElement.MarginProperty, new Thickness(10, 0, 0, 0));
            remove.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(remove);
        }

        return new DataTemplate { VisualTree = panel };
    }

    static Button Trash(CutTheme theme)
    {
        var b = Kit.Delete("ลบเฉด " + theme.Name + " (เฉดของฉัน — ใช้ไม่ได้อีกทุกโปรเจกต์ · สีที่ถมในวิวแล้วยังอยู่)", 16);
        b.Margin = new Thickness(0);
        // TrashPressed reads the theme name from Tag to know which theme to delete.
        b.Tag = theme.Name; // TrashPressed หาชื่อเฉดจาก Tag
        return b;
    }

    void TrashPressed(object sender, MouseButtonEventArgs e)
    {
        // Walks up from the clicked element to the ComboBox, following visual parents and falling
        // back to logical parents for non-visual nodes such as text runs.
        for (var node = e.OriginalSource as DependencyObject; node != null && node != _theme;
             node = node is Visual or System.Windows.Media.Media3D.Visual3D
                 ? System.Windows.Media.VisualTreeHelper.GetParent(node)
                 : System.Windows.LogicalTreeHelper.GetParent(node))
        {
            // Only a Button carrying a string Tag, such as the delete buttons, counts; any other
            // node keeps the walk going.
            if (node is not Button { Tag: string name })
                continue;
            // Marking the event handled stops the ComboBoxItem from also selecting the row being
            // deleted.
            e.Handled = true;

            // ปิดดรอปดาวน์โดยคงเฉดที่เลือกไว้
            var current = _theme.SelectedItem;
            // Closing the dropdown can disturb the selection, so the previous item is put back
            // under _quiet to avoid a stray Pick.
            _quiet = true;
            _theme.IsDropDownOpen = false;
            _theme.SelectedItem = current;
            _quiet = false;
            // The row is not removed here; the list changes only when SetThemes is called again.
            RemoveTheme?.Invoke(name);
            return;
        }
    }

    // ปุ่มเล็กสำหรับแถบ
    static Button Small(Button button)
    {
        // Drops the default minimum width and applies tight padding so the buttons fit the
        // 84-pixel-high bar.
        button.MinWidth = 0;
        button.Padding = new Thickness(12, 0, 12, 0);
        button.Margin = new Thickness(0, 0, 6, 0);
        return button;
    }
}
