/*
 * Shows a non-modal progress window for work that runs on the UI thread. Show opens it, Report
 * updates the bar, count and item text, and Dispose closes it. Callers poll CancellationToken,
 * which the Cancel button and the close box both trigger through RequestCancel. Pump lets pending
 * rendering and input be handled between reports.
 */
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Changes;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// Live progress for a long operation — a determinate bar and the current
/// item. It owns a CancellationToken. The window is non-modal and pumps the
/// dispatcher at background priority after each report so it stays responsive.
public sealed class ProgressWindow : IProgress<ChangeProgress>, IDisposable
{
    private readonly CancellationTokenSource _cancellation = new();
    private readonly GlassWindow _glass;
    private readonly Window _window;
    private readonly ProgressBar _bar;
    private readonly TextBlock _item, _count;
    private readonly Button _cancel;
    /// <summary>
    /// _finished lets the window actually close; _percent switches the count text from "done /
    /// total" to a percentage.
    /// </summary>
    private bool _finished, _percent;

    private ProgressWindow(string heading, nint owner)
    {
        _bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Value = 0,
            Margin = new Thickness(0, 12, 0, 0),
        };
        _item = new TextBlock { Text = "กำลังเริ่ม...", TextTrimming = TextTrimming.CharacterEllipsis };
        _count = new TextBlock
        {
            Text = string.Empty,
            FontSize = 12,
            Foreground = Arctic.Brush("Muted"),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 0, 0),
        };
        StackPanel body = new();
        body.Children.Add(_item);
        body.Children.Add(_bar);
        body.Children.Add(_count);
        _glass = new GlassWindow(
            heading,
            "ยกเลิกได้ทุกเมื่อ — งานที่ทำไปแล้วจะถูกย้อนกลับทั้งหมด โมเดลเหมือนก่อนเริ่ม",
            "M7 3h10 M7 21h10 M8 3c0 5 8 5 8 9s-8 4-8 9 M16 3c0 5-8 5-8 9s8 4 8 9",
            540,
            250,
            owner)
        {
            Body = body,
        };
        _window = _glass.Window;
        _window.ResizeMode = ResizeMode.NoResize;
        _window.SizeToContent = SizeToContent.Height;
        // Clearing the fixed height lets SizeToContent fit the window to its three rows.
        _window.Height = double.NaN;
        _window.MinHeight = 0;
        _cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        _cancel.Click += (_, _) => RequestCancel();
        _glass.SetFooter(null, _cancel);
        // A user close becomes a cancel request, and the window stays open until Dispose marks it
        // finished.
        _window.Closing += (_, e) =>
        {
            if (_finished)
            {
                return;
            }

            e.Cancel = true;
            RequestCancel();
        };
    }

    /// Preview-only: the same window without an operation behind it.
    internal static Window PreviewWindow(string heading, string item, int completed, int total)
    {
        // Marked finished so the preview closes normally; a zero owner handle is passed.
        ProgressWindow window = new(heading, nint.Zero) { _finished = true };
        window._bar.Maximum = total;
        window._bar.Value = completed;
        window._count.Text = $"{completed} / {total}";
        window._item.Text = item;
        return window._window;
    }

    public static ProgressWindow Show(string heading, nint owner, bool percent = false)
    {
        ProgressWindow progress = new(heading, owner) { _percent = percent };
        progress._window.Show();
        // Pumping once lets the window render before the caller starts its blocking work.
        progress.Pump();
        return progress;
    }

    public CancellationToken CancellationToken => _cancellation.Token;

    public void Report(ChangeProgress value)
    {
        // A Total of 0 would give an empty range, so Maximum stays at least 1; with Total 0 and
        // Completed 0 the bar shows empty.
        _bar.Maximum = Math.Max(1, value.Total);
        _bar.Value = value.Completed;
        _count.Text = _percent ? $"{value.Completed}%" : $"{value.Completed} / {value.Total}";
        // After cancelling, the cancelling message stays instead of being overwritten by later
        // items.
        if (!_cancellation.IsCancellationRequested && !string.IsNullOrWhiteSpace(value.Item))
        {
            _item.Text = value.Item;
        }

        Pump();
    }

    public void Dispose()
    {
        // Set before Close so the Closing handler lets the window go.
        _finished = true;
        _window.Close();
        _cancellation.Dispose();
    }

    private void RequestCancel()
    {
        // Repeated clicks or close attempts cancel only once.
        if (_cancellation.IsCancellationRequested)
        {
            return;
        }

        _cancellation.Cancel();
        _cancel.IsEnabled = false;
        _item.Text = "กำลังยกเลิกและย้อนกลับ...";
    }

    /// <summary>
    /// Invoking an empty action at Background priority blocks until queued work of higher priority,
    /// such as rendering and input, has run.
    /// </summary>
    private void Pump() =>
        _window.Dispatcher.Invoke(static () => { }, System.Windows.Threading.DispatcherPriority.Background);
}
