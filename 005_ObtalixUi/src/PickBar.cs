using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>The pick/select bar: a small floating window with the tool's icon,
/// title and instruction and the shared Finish/Cancel pair
/// (<see cref="PickButtons"/>).</summary>
public sealed class PickBar
{
    private readonly Window _window;
    private readonly StackPanel _row;
    private readonly PickButtons _buttons = new PickButtons();

    /// canFinish = false removes Finish while the bar still carries the
    /// instruction and Cancel.
    public PickBar(string icon, string title, string prompt, bool canFinish, IntPtr owner)
    {
        // Floating sets the width. SizeToContent then lets the height follow the content, so 92 is
        // only a starting value.
        _window = BarKit.Floating(title, width: 760, height: 92, owner: owner);
        _window.SizeToContent = SizeToContent.Height;
        // The bar must not take activation when shown, so focus stays where the user is picking.
        _window.ShowActivated = false;

        // _row is kept so Add can insert buttons later.
        var row = _row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        row.Children.Add(new System.Windows.Controls.Image
        {
            Source = RibbonIcons.Bitmap(icon, 32),
            Width = 28,
            Height = 28,
            Margin = new Thickness(2, 0, 8, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        var text = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0),
            // A long prompt must ellipsize, never widen the bar.
            MaxWidth = 520,
        };
        text.Children.Add(new TextBlock { Text = title, FontSize = 13.5, FontWeight = FontWeights.Medium });
        text.Children.Add(new TextBlock
        {
            Text = prompt, FontSize = 11, Foreground = Arctic.Brush("Muted"),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = prompt,
        });
        row.Children.Add(text);
        row.Children.Add(_buttons.Element);
        // PickButtons starts collapsed, so the bar shows it at once in the picking state.
        _buttons.Show(true, canFinish);
        // The bar re-raises the pair's events, and callers subscribe on the bar only.
        _buttons.Finish  += () => Finish?.Invoke();
        _buttons.Cancel  += () => Cancel?.Invoke();

        _window.Content = BarKit.Panel(row, _window);
        // Placement waits for Loaded, when the window's rendered size is known.
        _window.Loaded += (_, _) => BarKit.BottomCentre(_window);
    }

    public event Action? Finish;
    public event Action? Cancel;

    /// <summary>Inserts a secondary button between the text and the
    /// Finish/Cancel pair, for the command's in-bar options.</summary>
    public void Add(string text, Action click)
    {
        var button = Kit.Secondary(text, false);
        button.MinWidth = 0;
        button.Padding = new Thickness(10, 0, 10, 0);
        button.Margin = new Thickness(0, 0, 6, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Click += (_, _) => click();
        // Insertion comes right before the pair, so Finish/Cancel stay last and several Add calls
        // keep their call order.
        _row.Children.Insert(_row.Children.IndexOf(_buttons.Element), button);
    }

    public void Show() => _window.Show();
    public void Close()
    {
        // The IsLoaded guard makes Close a no-op before Show.
        if (_window.IsLoaded) _window.Close();
    }
}
