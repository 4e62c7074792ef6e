using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Obtalix.Ui.Theme;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;

namespace Obtalix.Ui;

public static class MessageWindow
{
    public static string? Show(nint owner, MessageKind kind, string context,
        string headline, string? body = null,
        IReadOnlyList<string>? failures = null, IReadOnlyList<string>? details = null,
        params string[] buttons)
        => Present(owner, kind, context, headline, body, failures, details, buttons, true);

    public static string? Choose(nint owner, MessageKind kind, string context,
        string headline, string body, IReadOnlyList<string>? failures,
        IReadOnlyList<string>? details, IReadOnlyList<string> buttons)
        => Present(owner, kind, context, headline, body, failures, details, buttons, false);

    private static string? Present(nint owner, MessageKind kind, string context, string headline,
        string? body, IReadOnlyList<string>? failures, IReadOnlyList<string>? details,
        IReadOnlyList<string> buttons, bool escPressesFirst)
    {
        var glass = Build(owner, kind, context, headline, body, failures, details, out _, copyable: true);

        string? pressed = null;
        // A caller's "ปิด" button is dropped, since Esc and the window's own close already dismiss
        // it.
        var labels = buttons.Where(b => b != "ปิด").ToList();
        // Once a label was dropped, Esc no longer maps to the caller's first button and only
        // closes the window; pressed stays null.
        escPressesFirst &= labels.Count == buttons.Count;
        var built = new List<Button>();
        for (var i = 0; i < labels.Count; i++)
        {
            var label = labels[i];
            // The last button is drawn as the primary one, so callers list the main action last.
            var button = i == labels.Count - 1 ? GlassWindow.PrimaryButton(label) : GlassWindow.SecondaryButton(label, false);
            button.Click += (_, _) =>
            {
                // Only a button click sets the result; closing any other way returns null.
                pressed = label;
                glass.Window.Close();
            };
            built.Add(button);
        }

        // With no buttons at all, the KeyDown handler still lets Esc close the window.
        if (escPressesFirst && built.Count > 0)
            // Esc picks whatever happens first — Cancel, or "ไม่" on a question —
            // since that is what an always-available Esc dismiss resolves to.
            built[0].IsCancel = true;
        else
            glass.Window.KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) glass.Window.Close();
            };
        glass.SetFooter(null, built.ToArray());
        glass.Window.ShowDialog();
        return pressed;
    }

    public static bool Ask(nint owner, string context, string headline, string body,
        string yes, string no)
    {
        var glass = Build(owner, MessageKind.Question, context, headline, body, null, null, out _);
        // Stays false unless "yes" is clicked; closing the window any other way counts as "no".
        var answer = false;

        // Esc and Enter are the cancel path, wherever the user's eyes last were.
        var noButton = GlassWindow.SecondaryButton(no, true);
        // Enter triggers "no" as well, so neither key can run the action.
        noButton.IsDefault = true;
        noButton.Click += (_, _) => glass.Window.Close();

        var yesButton = GlassWindow.PrimaryButton(yes);
        yesButton.IsDefault = false;
        yesButton.Click += (_, _) => { answer = true; glass.Window.Close(); };

        glass.SetFooter(null, noButton, yesButton);

        // Land the initial focus on the cancel path — a destructive question
        // must not default to "yes" — so that Esc, the most instinctive way
        // out, never fires the action by accident.
        glass.Window.Loaded += (_, _) => noButton.Focus();

        glass.Window.ShowDialog();
        return answer;
    }

    /// Builds the window: icon + headline, context + body, then the failure
    /// and detail lists. Nothing here ellipsises — a real message names a
    /// specific problem someone has to find and fix, and a truncated one names
    /// nothing. Content height decides this window's height, so it fits what it
    /// says instead of reserving for a worst case; everything above the buttons
    /// scrolls when it has a lot to say. The copy button is for what someone
    /// will go and fix — it hands over the headline, body, failure and detail
    /// lines rendered in full, headered by kind, context and title, and the
    /// window's own buttons are never part of the text. Callers whose message
    /// the user never looks at (Ask, prompts closed with Cancel) pass
    /// copyable = false and get no button at all.
    internal static GlassWindow Build(nint owner, MessageKind kind, string context,
        string headline, string? body,
        IReadOnlyList<string>? failures, IReadOnlyList<string>? details,
        out string copyText, bool copyable = false)
    {
        var (title, icon, tone) = kind switch
        {
            MessageKind.Success => ("เสร็จแล้ว", "M5 12.5l4.5 4.5L19 7.5", "Success"),
            MessageKind.Partial => ("ทำไม่ครบ", "M12 3l10 18H2z M12 10v5 M12 18h.01", "Warning"),
            MessageKind.Failed => ("ไม่สำเร็จ", "M12 3a9 9 0 1 0 0.01 0z M9 9l6 6 M15 9l-6 6", "Danger"),
            MessageKind.Question => ("ยืนยัน", "M12 3l10 18H2z M12 10v5 M12 18h.01", "Warning"),
            _ => ("แจ้งให้ทราบ", "M12 3a9 9 0 1 0 0.01 0z M12 11v6 M12 7.5h.01", "Accent")
        };

        // The 320 height is overridden just below; content decides the real height.
        var glass = new GlassWindow(title, context, icon, 600, 320, owner, false);
        glass.Window.ResizeMode = ResizeMode.NoResize;
        glass.Window.SizeToContent = SizeToContent.Height;
        // NaN clears the fixed height so SizeToContent can apply, and 760 keeps a tall message on
        // screen.
        glass.Window.Height = double.NaN;
        glass.Window.MinHeight = 0;
        glass.Window.MaxHeight = 760;
        glass.Window.Resources["Kh.HeaderIcon"] = Arctic.Brush(tone);

        // Empty parts drop out of the copy text, so a missing body or blank entries leave no blank
        // lines.
        copyText = string.Join(Environment.NewLine,
            new[] { $"OBTALIX — {context}: {title}", headline, body ?? "" }
                .Concat(failures ?? [])
                .Concat(details ?? [])
                .Where(line => !string.IsNullOrWhiteSpace(line)));

        var stack = new StackPanel();

        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        if (copyable)
        {
            // The copy text is captured once, so what is copied always matches what the window
            // shows when built.
            var text = copyText;
            var copy = Kit.Icon("", "คัดลอกข้อความ");
            copy.Content = Icons.Shape("M9 9h11v11H9z M5 15H4V4h11v1", 16, Arctic.Brush("Muted"), 1.6);
            copy.VerticalAlignment = VerticalAlignment.Top;
            copy.Margin = new Thickness(12, 0, 0, 0);
            copy.Click += (_, _) =>
            {
                try
                {
                    // The clipboard is often held by another process for a
                    // moment — a silent no-op, and telling the user it worked,
                    // is the worst outcome.
                    Clipboard.SetText(text);
                    // The tick and tooltip change only after SetText returns, so the user never
                    // sees success when the copy failed.
                    copy.Content = Icons.Shape("M5 12.5l4.5 4.5L19 7.5", 16, Arctic.Brush("Success"), 1.6);
                    copy.ToolTip = "คัดลอกแล้ว";
                }
                catch (Exception)
                {
                    copy.ToolTip = "คัดลอกไม่ได้";
                }
            };
            // Docking right before the headline is added lets the headline fill the rest as the
            // last child.
            DockPanel.SetDock(copy, Dock.Right);
            header.Children.Add(copy);
        }
        // The headline is the part a user has to find and act on, so it takes
        // the room the copy button doesn't need, and soft-wraps rather than
        // ellipsising under a fixed size.
        header.Children.Add(new TextBlock
        {
            Text = headline,
            FontSize = 17,
            FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap
        });
        stack.Children.Add(header);

        if (!string.IsNullOrWhiteSpace(body))
            stack.Children.Add(new TextBlock
            {
                Text = body,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });

        // An empty failure list adds no box, so no "0 items" line appears.
        if (failures is { Count: > 0 })
            stack.Children.Add(FailureBox(failures));

        if (details is { Count: > 0 })
            foreach (var line in details.Where(line => !string.IsNullOrWhiteSpace(line)))
                stack.Children.Add(new TextBlock { Text = line, FontSize = 13, Foreground = Arctic.Brush("Muted"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });

        // Headline, body and lists scroll under 480 while the footer stays visible.
        glass.Body = new ScrollViewer
        {
            Content = stack,
            MaxHeight = 480,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        return glass;
    }

    /// The failures, listed rather than ellipsised. Capped and scrolls at its
    /// own height so a long list can't grow the window off its monitor; the
    /// copy button hands over every entry.
    private static Border FailureBox(IReadOnlyList<string> failures)
    {
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = $"ไม่สำเร็จ {failures.Count} รายการ",
            FontWeight = FontWeights.Medium,
            Foreground = Arctic.Brush("Danger"),
            Margin = new Thickness(0, 0, 0, 6)
        });
        foreach (var line in failures)
            stack.Children.Add(new TextBlock { Text = line, FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) });

        return new Border
        {
            Background = Arctic.Brush("DangerSoft"),
            BorderBrush = new Media.SolidColorBrush(Media.Color.FromArgb(64, 180, 35, 24)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(14, 12, 14, 12),
            Margin = new Thickness(0, 0, 0, 12),
            Child = new ScrollViewer
            {
                Content = stack,
                MaxHeight = 200,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            }
        };
    }
}
