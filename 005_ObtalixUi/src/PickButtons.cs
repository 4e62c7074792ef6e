/*
 * Builds a horizontal Finish/Cancel pair of icon-and-text buttons that stays collapsed until
 * Show(true). Each button's click raises the matching parameterless event. An owner places Element
 * in its own layout, subscribes to the events and calls Show to switch the pair with its picking
 * state.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>The shared Finish/Cancel pair for pick surfaces. The two buttons
/// sit side by side at a shared fixed height, icon + text.</summary>
public sealed class PickButtons
{
    private readonly StackPanel _panel;
    private readonly Button _finish, _cancel;

    public PickButtons()
    {
        // The panel starts collapsed, so the pair stays invisible until the first Show(true).
        _panel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed, // selecting-state only
        };

        _finish = Make("M5 12.5l4.5 4.5L19 7.5", "Finish", Color.FromRgb(0x2e, 0x9e, 0x5b),
            "จบการเลือก ใช้ที่เลือกไว้ (Enter)");
        _cancel = Make("M6 6l12 12 M18 6L6 18", "Cancel", Color.FromRgb(0xd6, 0x45, 0x45),
            "เลิกการเลือกรอบนี้ (Esc)");
        // A click with no subscribers does nothing.
        _finish.Click += (_, _) => Finish?.Invoke();
        _cancel.Click += (_, _) => Cancel?.Invoke();

        _panel.Children.Add(_finish);
        _panel.Children.Add(_cancel);
    }

    public FrameworkElement Element => _panel;
    public event Action? Finish, Cancel;

    /// <summary>Shows the pair only while picking. canFinish = false hides
    /// Finish.</summary>
    public void Show(bool picking, bool canFinish = true)
    {
        // picking controls the whole pair, and canFinish controls only Finish. For example,
        // Show(true, false) shows Cancel alone, and Show(false) hides both.
        _panel.Visibility = picking ? Visibility.Visible : Visibility.Collapsed;
        _finish.Visibility = canFinish ? Visibility.Visible : Visibility.Collapsed;
    }

    /// Symbol + text on a secondary button.
    private static Button Make(string icon, string text, Color color, string tip)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(Icons.Shape(icon, 16, new SolidColorBrush(color), 1.6));
        content.Children.Add(new TextBlock
        {
            Text = text,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        // The button is created with empty text, and its content is then replaced by the icon and
        // label stack.
        var button = GlassWindow.SecondaryButton("", false);
        button.Content = content;
        button.MinWidth = 0; // content-sized
        button.Height = 36;
        button.Padding = new Thickness(10, 0, 12, 0);
        button.Margin = new Thickness(4, 0, 0, 0);
        // With IsDefault false, pressing Enter in the owner window does not click Finish through
        // the default-button mechanism.
        button.IsDefault = false;
        button.ToolTip = tip;
        // The content is a panel rather than a string, so the plain label is set as the automation
        // name for screen readers.
        AutomationProperties.SetName(button, text);
        return button;
    }
}
