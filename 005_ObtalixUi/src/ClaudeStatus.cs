using System.Windows.Shapes;
using System.Windows.Threading;
using Obtalix.Core.Bridge;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Where the link to Claude Code stands, as the host reports it, and a way for any window to ask
/// for the chat to be shown.
/// </summary>
public static class ClaudeStatus
{
    /// <summary>The host's report of the link and the project it is on; null when there is no chat.</summary>
    public static Func<(ClaudeLinkState State, string Project)>? Source { get; set; }

    /// <summary>Raised when the chat is asked for.</summary>
    public static event Action? Opened;

    /// <summary>
    /// A small dot and word for the link, kept current while shown; clicking it asks for the chat.
    /// Null when the host gives no report.
    /// </summary>
    public static FrameworkElement? Chip()
    {
        if (Source is null) return null;
        var dot = new Ellipse { Width = 8, Height = 8, Margin = new Thickness(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center };
        var word = new TextBlock { FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        var chip = new Border
        {
            Child = new StackPanel { Orientation = Orientation.Horizontal, Children = { dot, word } },
            Cursor = System.Windows.Input.Cursors.Hand,
            Background = Brushes.Transparent,
        };
        void Paint()
        {
            var (state, project) = Source?.Invoke() ?? (ClaudeLinkState.NotStarted, "");
            dot.Fill = Arctic.Brush(state switch { ClaudeLinkState.Live => "Success", ClaudeLinkState.Stale => "Warning", _ => "Disabled" });
            word.Text = state switch { ClaudeLinkState.Live => "Claude", ClaudeLinkState.Stale => "Claude เงียบ", _ => "Claude ยังไม่เชื่อม" };
            chip.ToolTip = project.Length > 0 ? "โครงการ " + project : null;
        }
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        timer.Tick += (_, _) => Paint();
        chip.Loaded += (_, _) => { Paint(); timer.Start(); };
        chip.Unloaded += (_, _) => timer.Stop();
        chip.MouseLeftButtonUp += (_, _) => Opened?.Invoke();
        return chip;
    }
}
