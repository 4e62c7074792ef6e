using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace Obtalix.Ui.Theme;

/// <summary>
/// One of a set of named choices, mutually exclusive — the dialog's "หน่วย เมตร/เฮกซ์" and the tab
/// rail's rows: borderless chips inside one faint tray, the chosen filled with the accent. Not
/// RadioButton — its two-row template is what the setting sat under twice. The caller puts the
/// caption above or beside <see cref="Element"/>.
/// </summary>
public sealed class KitSwitch
{
    private string? _chosen;
    /// <summary>
    /// Keyed by option key, so a repeated key keeps only the last chip in this map while both are
    /// still added to the tray.
    /// </summary>
    private readonly Dictionary<string, Border> _buttons = [];

    public KitSwitch(IReadOnlyList<(string Key, UIElement Content)> options, string? chosen,
        Action<string> picked, bool tiles = false)
    {
        _chosen = chosen;
        Panel = new WrapPanel();
        foreach (var (key, content) in options)
        {
            var button = new Border
            {
                Child = content,
                CornerRadius = new CornerRadius(4),
                Padding = tiles ? new Thickness(8, 5, 8, 4) : new Thickness(10, 0, 10, 0),
                Height = tiles ? double.NaN : 26,
                MinWidth = tiles ? 48 : 26,
                Margin = new Thickness(0, 0, 2, 0),
                Cursor = Cursors.Hand,
            };
            button.MouseLeftButtonUp += (_, _) =>
            {
                // Disabled chips ignore clicks; re-picking the current choice raises nothing.
                if (!button.IsEnabled || _chosen == key) return;
                _chosen = key;
                Paint();
                picked(key);
            };
            _buttons[key] = button;
            Panel.Children.Add(button);
        }
        Element = new Border
        {
            Child = Panel,
            Background = Kit.Brush(nameof(Palette.Faint)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(3),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        Paint();
    }

    /// <summary>What to put in the row.</summary>
    public FrameworkElement Element { get; }

    /// <summary>The tray's chips — adding a tab stop, re-ordering, a tooltip.</summary>
    public WrapPanel Panel { get; }

    /// <summary>Picks without calling back — the window changing the tool underneath it.</summary>
    public void Choose(string key)
    {
        // Unknown keys are ignored so the current selection is never cleared by mistake.
        if (!_buttons.ContainsKey(key)) return;
        _chosen = key;
        Paint();
    }

    public void Enable(string key, bool enabled)
    {
        // Throws on an unknown key, unlike Choose.
        _buttons[key].IsEnabled = enabled;
        Paint();
    }

    private void Paint()
    {
        foreach (var (key, button) in _buttons)
        {
            // A disabled chip that is chosen keeps its accent fill but takes the disabled ink.
            var on = key == _chosen;
            button.Background = on ? Arctic.Brush(nameof(Palette.Accent)) : Brushes.Transparent;
            var ink = !button.IsEnabled ? Arctic.Brush(nameof(Palette.Disabled))
                : on ? Arctic.Brush(nameof(Palette.OnAccent)) : Arctic.Brush(nameof(Palette.Muted));
            TextElement.SetForeground(button, ink);
            TextElement.SetFontWeight(button, on ? FontWeights.Medium : FontWeights.Normal);
            // A glyph inked from its own neutral instead follows its label onto the mark.
            foreach (var shape in Parts<Shape>(button.Child))
                shape.Stroke = ink;
            // Set directly as well, because a TextBlock with its own Foreground would not inherit
            // the value set on the border.
            foreach (var text in Parts<TextBlock>(button.Child))
                text.Foreground = ink;
        }
    }

    /// <summary>Every part of one type under one element, itself included.</summary>
    private static IEnumerable<T> Parts<T>(object element) where T : class
    {
        if (element is T one) yield return one;
        if (element is not DependencyObject branch) yield break;
        // Walks the logical tree, so parts reached only through a template are not found.
        foreach (var child in LogicalTreeHelper.GetChildren(branch))
            foreach (var part in Parts<T>(child))
                yield return part;
    }
}
