/*
 * Builds WPF grids whose fixed-width columns the user can resize by dragging, and keeps those
 * widths and the hidden-column choice in static dictionaries keyed by `key` for later instances.
 * The first negative entry in the width list marks a name column, which Fit sizes to fill the
 * viewport width reported through Sheet. Header builds the header grid with drag handles, and Grid
 * builds matching grids for body rows. Sheet should be called so that `_room` is known; until then
 * Fit leaves the widths alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Obtalix.Ui.Theme;

public sealed class ResizableColumns
{
    /// <summary>
    /// Min is the narrowest width a drag can leave; NameMin is the floor for the auto-fitted name
    /// column.
    /// </summary>
    private const double Min = 28;
    private const double NameMin = 220;
    private readonly double[] _widths;
    private readonly string _key;
    /// <summary>
    /// Index of the first negative width, or -1 when every width is non-negative.
    /// </summary>
    private readonly int _name;
    private readonly Brush _rule;
    /// <summary>
    /// The same set object held in KeptHidden, so Show changes carry over to later instances with
    /// this key.
    /// </summary>
    private readonly HashSet<int> _hidden;
    DockPanel? _sheet;
    double _room;

    static readonly Dictionary<string, double[]> Kept = new(StringComparer.Ordinal);
    static readonly Dictionary<string, HashSet<int>> KeptHidden = new(StringComparer.Ordinal);
    /// <summary>
    /// Once a key appears here, Fit stops auto-fitting its name column for the rest of the process.
    /// </summary>
    static readonly HashSet<string> Dragged = new(StringComparer.Ordinal);

    public ResizableColumns(string key, IReadOnlyList<double> widths, bool onDark = false)
    {
        _key = key;
        _name = widths.ToList().FindIndex(w => w < 0d);
        _rule = new SolidColorBrush(onDark
            ? Color.FromArgb(0x80, 0xFF, 0xFF, 0xFF)
            : Color.FromArgb(0x4D, 0x0F, 0x27, 0x40));
        // Stored widths are reused only when the column count matches, and they are cloned so
        // drags stay private until DragCompleted copies them back.
        _widths = Kept.TryGetValue(key, out var kept) && kept.Length == widths.Count
            ? (double[])kept.Clone() : widths.ToArray();
        // A stored hidden set naming a column past the current count is replaced with an empty
        // one.
        if (!KeptHidden.TryGetValue(key, out var hide) || hide.Any(c => c >= widths.Count))
            KeptHidden[key] = hide = [];
        _hidden = hide;
    }

    public bool IsShown(int column) => !_hidden.Contains(column);

    public void Show(int column, bool shown)
    {
        if (shown) _hidden.Remove(column);
        else _hidden.Add(column);
    }

    /// <summary>
    /// Sums visible non-negative widths; a name column that is still negative adds nothing.
    /// </summary>
    public double Total => _widths.Where((w, i) => w >= 0d && !_hidden.Contains(i)).Sum();

    public Grid Grid()
    {
        var grid = new Grid();
        for (var c = 0; c < _widths.Length; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = _widths[c] < 0d ? new GridLength(1, GridUnitType.Star)
                    : new GridLength(_hidden.Contains(c) ? 0d : _widths[c]),
            });
        // With no star column, a trailing star column takes up any leftover space.
        if (_widths.All(w => w >= 0d))
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        return grid;
    }

    public FrameworkElement Sheet(UIElement header, UIElement body, Action? redraw = null)
    {
        _sheet = new DockPanel { HorizontalAlignment = HorizontalAlignment.Left };
        DockPanel.SetDock(header, Dock.Top);
        _sheet.Children.Add(header);
        _sheet.Children.Add(body);
        var scroll = new ScrollViewer
        {
            Content = _sheet,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
        scroll.SizeChanged += (_, e) =>
        {
            var was = _name < 0 ? 0d : _widths[_name];
            _room = e.NewSize.Width;
            Fit();
            // The first fit moves the name width from negative to positive, so it always redraws
            // when a name column exists.
            if (redraw is not null && _name >= 0 && Math.Abs(_widths[_name] - was) > 1) redraw();
        };
        return scroll;
    }

    public Grid Header(IReadOnlyList<FrameworkElement> cells, Action resized)
    {
        // Fit runs first so the grid is built from widths sized to the current room.
        Fit();
        var grid = Grid();
        for (var c = 0; c < cells.Count && c < _widths.Length; c++)
        {
            if (cells[c] is not { } cell) continue;
            System.Windows.Controls.Grid.SetColumn(cell, c);
            grid.Children.Add(cell);
        }
        for (var i = 0; i < _widths.Length; i++)
        {
            // Hidden columns and a name column that is still unfitted get no drag handle.
            if (_hidden.Contains(i) || _widths[i] < 0d) continue;
            var column = i;
            var handle = new Thumb
            {
                Width = 10,
                Cursor = Cursors.SizeWE,
                HorizontalAlignment = HorizontalAlignment.Right,
                Template = new ControlTemplate(typeof(Thumb)) { VisualTree = Line(_rule) },
                ToolTip = "ลากเพื่อย่อ-ขยายคอลัมน์",
            };
            handle.MouseEnter += (_, _) => Lit(handle, true);
            handle.MouseLeave += (_, _) =>
            {
                if (!handle.IsDragging) Lit(handle, false);
            };
            System.Windows.Controls.Grid.SetColumn(handle, column);
            // Raises the handle above the cell that shares its column so it receives the mouse.
            Panel.SetZIndex(handle, 1);
            handle.DragDelta += (_, e) =>
            {
                Dragged.Add(_key);
                // Example: width 40 with a drag of -30 gives max(28, 10) = 28.
                _widths[column] = Math.Max(Min, _widths[column] + e.HorizontalChange);
                grid.ColumnDefinitions[column].Width = new GridLength(_widths[column]);
                Fit();
            };
            handle.DragCompleted += (_, _) =>
            {
                Lit(handle, false);
                // Stored as a copy so later drags in this instance do not change the stored
                // widths.
                Kept[_key] = (double[])_widths.Clone();
                resized();
            };
            grid.Children.Add(handle);
        }
        return grid;
    }

    private void Fit()
    {
        // Example: room 800 with 300 of other visible columns gives 498; room 400 gives max(220,
        // 98) = 220.
        if (_name >= 0 && _room > 0 && !Dragged.Contains(_key))
        {
            var others = _widths.Where((w, i) => i != _name && w >= 0d && !_hidden.Contains(i)).Sum();
            _widths[_name] = Math.Max(NameMin, _room - others - 2);
        }
        // The sheet is never narrower than the viewport and grows past it so the ScrollViewer can
        // scroll sideways.
        if (_sheet is not null && _room > 0) _sheet.Width = Math.Max(_room, Total);
    }

    static FrameworkElementFactory Line(Brush rule)
    {
        // A transparent border fills the whole 10-pixel thumb as the hit area, with a 1-pixel
        // right-aligned rule named "Rule" inside.
        var zone = new FrameworkElementFactory(typeof(Border));
        zone.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        var line = new FrameworkElementFactory(typeof(Border), "Rule");
        line.SetValue(FrameworkElement.WidthProperty, 1.0);
        line.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
        line.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        line.SetValue(Border.BackgroundProperty, rule);
        zone.AppendChild(line);
        return zone;
    }

    void Lit(Thumb handle, bool on)
    {
        // Returns quietly when the template has not yet been applied.
        if (handle.Template.FindName("Rule", handle) is not Border line) return;
        line.Width = on ? 3 : 1;
        line.Background = on ? Arctic.Brush("Accent") : _rule;
    }
}
