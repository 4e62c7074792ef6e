using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Obtalix.Core.Bridge;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// The usable chat. Messages the user types go to the chat inbox, and the replies Claude makes
/// come back through the outbox and show here.
///
/// The text box is the whole input contract.
/// </summary>
public sealed class ClaudeChatPanel
{
    public FrameworkElement Element { get; }

    /// <summary>Reads the app for the context that travels with each message — (view, selection).</summary>
    private readonly Func<(string? view, string? selection)> _context;
    private readonly StackPanel _messages;
    private readonly ScrollViewer _scroll;
    private readonly TextBox _box;
    private readonly TextBlock _contextLine;
    private readonly TextBlock _waiting;
    private readonly HashSet<string> _pending = new();
    private long _outAt, _inAt;
    private readonly HashSet<string> _shown = new();

    private static readonly Color Brand = Color.FromRgb(43, 92, 158);
    private static readonly Color Line = Color.FromRgb(215, 224, 234);

    public ClaudeChatPanel(Func<(string? view, string? selection)> context)
    {
        _context = context;
        _messages = new StackPanel { Margin = new Thickness(10, 8, 10, 8) };
        _scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _messages };

        // Multi-line and resizable. Enter sends, Shift+Enter newlines — the
        // behaviour people already know from every chat app.
        _box = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 38,
            MaxHeight = 120,
            FontSize = 12.5,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(6),
            ToolTip = "Enter = ส่ง · Shift+Enter = ขึ้นบรรทัดใหม่",
        };
        AutomationProperties.SetName(_box, "พิมพ์ถึง Claude");
        _box.PreviewKeyDown += (_, e) =>
        {
            // Shift+Enter falls through to the TextBox, which inserts a newline because
            // AcceptsReturn is set; plain Enter is marked handled first so no newline is added
            // before sending.
            if (e.Key == Key.Enter && (Keyboard.Modifiers & ModifierKeys.Shift) == 0)
            {
                e.Handled = true;
                Send();
            }
        };
        var send = Kit.Primary("ส่ง");
        send.MinWidth = 0;
        send.Width = 56;
        send.Margin = new Thickness(6, 0, 0, 0);
        send.VerticalAlignment = VerticalAlignment.Bottom;
        send.Click += (_, _) => Send();

        var quick = new WrapPanel { Margin = new Thickness(0, 0, 0, 6) };
        foreach (var q in new[] { "ดูแผ่นนี้", "แก้ตามที่เลือก", "สรุปงานวันนี้" })
        {
            var b = Kit.Secondary(q, isCancel: false);
            b.MinWidth = 0;
            b.Height = 26;
            b.Padding = new Thickness(8, 0, 8, 0);
            b.Margin = new Thickness(0, 0, 6, 0);
            b.FontSize = 11.5;
            // A quick prompt only fills the box and puts the caret at the end; the user still
            // presses Enter or Send.
            b.Click += (_, _) => { _box.Text = q; _box.Focus(); _box.CaretIndex = _box.Text.Length; };
            quick.Children.Add(b);
        }

        var input = new StackPanel { Margin = new Thickness(10, 6, 10, 10) };
        input.Children.Add(quick);

        _contextLine = new TextBlock
        {
            FontSize = 11,
            Foreground = Arctic.Brush("Muted"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        input.Children.Add(_contextLine);
        input.Children.Add(new Border { Height = 4 });

        _waiting = new TextBlock
        {
            FontSize = 11.5,
            Margin = new Thickness(10, 0, 10, 4),
            TextWrapping = TextWrapping.Wrap,
            // Status is told apart from replies by its colour alone, not by an italic face.
        };

        var inputRow = new DockPanel();
        DockPanel.SetDock(send, Dock.Right);
        inputRow.Children.Add(send);
        // The last child of a DockPanel fills the remaining space, so the box is added after the
        // send button, which is docked right.
        inputRow.Children.Add(_box);
        input.Children.Add(inputRow);

        var composer = new Border
        {
            BorderBrush = new SolidColorBrush(Line),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(247, 249, 252)),
            Child = input,
        };
        DockPanel.SetDock(composer, Dock.Bottom);

        var root = new DockPanel { Background = Brushes.White };
        root.Children.Add(composer);
        DockPanel.SetDock(_waiting, Dock.Bottom);
        root.Children.Add(_waiting);
        // The scroll viewer is added last so it fills what is left above the status line and the
        // composer.
        root.Children.Add(_scroll);
        Element = root;

        // A read that meets the other process mid-append leaves the cursors at the start, so the
        // poller draws the record on its next tick.
        try { LoadHistory(); }
        catch (IOException) { }

        // Poll, not watch: the files are tiny, a tick keeps the UI thread doing nothing, and a
        // FileSystemWatcher would fire on the other process's writes and need the dispatcher
        // marshaling this avoids.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(700) };
        timer.Tick += (_, _) => Poll();
        // Loaded may fire again when the panel is shown again, so the timer is started and stopped
        // with the panel rather than once in the constructor.
        root.Loaded += (_, _) => { Poll(); timer.Start(); };
        root.Unloaded += (_, _) => timer.Stop();
    }

    /// <summary>
    /// Shows earlier messages. New ones get appended as they arrive; without this the panel
    /// opens empty every time, and the user reasonably reads that as "my message was lost".
    /// Nothing is deleted — the files are the record, the panel renders a tail.
    /// </summary>
    private void LoadHistory()
    {
        var (inbox, inCur) = ChatBox.ReadFrom(ChatBox.Inbox, 0);
        var (outbox, outCur) = ChatBox.ReadFrom(ChatBox.Outbox, 0);
        // Cursor the poller from wherever the loaded history ends, or every message would be drawn twice.
        (_inAt, _outAt) = (inCur, outCur);

        // Both files are merged by timestamp, and only the latest 60 lines are drawn, so a long
        // record opens quickly.
        var all = inbox.Select(l => (l, mine: true))
            .Concat(outbox.Select(l => (l, mine: false)))
            .OrderBy(x => x.l.At)
            .TakeLast(60);                       // a tail — the files are the record, not the panel

        foreach (var (line, mine) in all)
            _messages.Children.Add(Bubble(line, mine));

        // The hint shows only when both files are empty and is not removed when the first message
        // is appended.
        if (_messages.Children.Count == 0)
            _messages.Children.Add(new TextBlock
            {
                Text = "พิมพ์ถึง Claude ได้ที่ช่องด้านล่าง — ข้อความเข้าแชท Claude Code ที่เปิดด้วย --dangerously-load-development-channels server:obtalix-revit พร้อมวิวที่เปิดและสิ่งที่เลือก",
                FontSize = 12,
                Foreground = Arctic.Brush("Muted"),
                TextWrapping = TextWrapping.Wrap,
            });
        _scroll.ScrollToEnd();
    }

    private void Poll()
    {
        var (view, sel) = _context();
        // Missing parts are dropped, and when both view and selection are null the line shows a
        // single dash.
        _contextLine.Text = "แนบไปด้วย: " + string.Join(" · ",
            new[] { view is null ? null : "วิว " + view, sel is null ? null : "เลือก " + sel }
            .OfType<string>().DefaultIfEmpty("—"));

        try
        {
            // Each read starts at the saved cursor and returns the new one, so a tick only sees
            // lines added since the last tick.
            var (outbox, outCur) = ChatBox.ReadFrom(ChatBox.Outbox, _outAt);
            _outAt = outCur;
            foreach (var line in outbox)
            {
                _messages.Children.Add(Bubble(line, me: false));
                // A reply carrying Re clears that message from the pending set, which is what
                // turns off the "waiting for Claude" status; a reply without Re leaves the count
                // unchanged.
                if (line.Re is { } re) _pending.Remove(re);
            }
            if (outbox.Count > 0) _scroll.ScrollToEnd();

            var (inbox, inCur) = ChatBox.ReadFrom(ChatBox.Inbox, _inAt);
            _inAt = inCur;
            // Lines this panel appended are already on screen from Send, so only inbox lines with
            // ids not yet shown are drawn, such as ones another writer added.
            foreach (var line in inbox.Where(l => !_shown.Contains(l.Id)))
                _messages.Children.Add(Bubble(line, me: true));
        }
        catch (IOException)
        {
            // Appended while we were reading — the next tick has both sides whole.
        }

        // The status is worked out after the file reads, even when a read failed, so the
        // connection line updates on every tick.
        var state = ClaudeStatus.Source?.Invoke().State;
        // A missing status source counts the same as not started or stale, so the warning shows
        // until a live state is reported.
        var claudeDown = state is null or ClaudeLinkState.NotStarted or ClaudeLinkState.Stale;
        _waiting.Text = claudeDown
            ? "Claude ยังไม่ได้เชื่อมต่อ — เปิด Claude Code ด้วย --dangerously-load-development-channels server:obtalix-revit ก่อนส่ง"
            : _pending.Count > 0 ? "ส่งแล้ว · รอ Claude ตอบ…" : "";
        _waiting.Foreground = claudeDown ? Arctic.Brush("Warning") : Arctic.Brush("Muted");
    }

    private void Send()
    {
        var text = _box.Text.Trim();
        // Blank or whitespace-only input sends nothing, and the box is left as it was.
        if (text.Length == 0) return;
        var (view, sel) = _context();
        // The id is the local time of day to the millisecond, for example 143005127 at
        // 14:30:05.127; it is not unique across days, so it is only a key for the shown and
        // pending sets.
        var line = new ChatLine(DateTime.Now.ToString("HHmmssfff", CultureInfo.InvariantCulture),
            DateTime.Now, text, view, sel, null);
        try { ChatBox.Append(ChatBox.Inbox, line); }
        catch (IOException ex) { _waiting.Text = "ส่งไม่ได้: " + ex.Message; return; }
        // The id goes into the shown set only after the append succeeds; if the write fails,
        // nothing is drawn or marked pending and the typed text stays in the box.
        _shown.Add(line.Id);
        _pending.Add(line.Id);
        _messages.Children.Add(Bubble(line, me: true));
        _box.Clear();
        _scroll.ScrollToEnd();
    }

    private FrameworkElement Bubble(ChatLine line, bool me)
    {
        // Only the user's own bubbles are recorded here; the inbox poll skips any id already in
        // this set, so a message drawn by Send and then read back from the inbox is drawn once.
        if (me) _shown.Add(line.Id);   // the poller skips ids this panel drew itself

        var who = me
            ? $"คุณ · {line.At:HH:mm}" + (line.View is null ? "" : " · วิว " + line.View)
              + (line.Selection is null ? "" : " · เลือก " + line.Selection)
            : $"Claude · {line.At:HH:mm}";
        var col = new StackPanel
        {
            HorizontalAlignment = me ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 8),
            MaxWidth = 340,
        };
        col.Children.Add(new TextBlock
        {
            Text = who,
            FontSize = 10.5,
            Foreground = Arctic.Brush("Muted"),
            HorizontalAlignment = col.HorizontalAlignment,
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // TextBox (read-only), not TextBlock: UIA sees one named element, and the text can be
        // selected and copied.
        col.Children.Add(new Border
        {
            Background = new SolidColorBrush(me ? Brand : Color.FromRgb(241, 244, 248)),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 7, 10, 7),
            Child = new TextBox
            {
                Text = line.Text,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = me ? Brushes.White : new SolidColorBrush(Color.FromRgb(24, 40, 60)),
                Padding = new Thickness(0),
            },
        });
        return col;
    }
}
