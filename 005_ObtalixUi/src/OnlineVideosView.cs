/*
 * Builds a WPF view that browses an online video library held in a VideosSession. It has three
 * pages: a start page with the search box, popular terms and the latest videos; a results page
 * listing matching videos with their timed hits; and a detail page with chapters and attachment
 * files. Update clears one shared panel and rebuilds whichever page the session state selects,
 * then sets the footer buttons on the given GlassWindow. Searches, opening a video's detail and
 * loading files go through OnlineDialog.Run to the session's async methods. Playback goes to a
 * player window if there is one, else to a Revit handler, else to the browser. Nothing here calls
 * Update itself, so the page shows new session state only when the owner calls it again.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

internal sealed class OnlineVideosView
{
    private readonly VideosSession _session;
    private readonly Action _toAccount;
    private readonly Action<Uri> _openInBrowser;
    /// <summary>
    /// Optional; when null, Play sends links to the browser instead.
    /// </summary>
    private readonly Action<Uri, bool>? _openInRevit;
    /// <summary>
    /// Optional; when present it takes precedence over both link handlers in Play.
    /// </summary>
    private readonly IVideoWindow? _player;
    /// <summary>
    /// Base site: its Host appears in the start-page title, and the relative path "library"
    /// resolved against it is the fallback footer link.
    /// </summary>
    private readonly Uri _website;
    /// <summary>
    /// One search box lives for the whole life of the view and is moved between the start and
    /// results pages, so typed text and focus survive each rebuild.
    /// </summary>
    private readonly TextBox _search = new()
    {
        VerticalContentAlignment = VerticalAlignment.Center,
        FontSize = 15,
        MinHeight = 40,
    };
    /// <summary>
    /// Wraps the box and its placeholder; this wrapper is what gets detached and re-added on each
    /// page.
    /// </summary>
    private readonly Border _searchHost;
    /// <summary>
    /// Content root; every Update clears it and fills it again from scratch.
    /// </summary>
    private readonly StackPanel _page = new();

    public OnlineVideosView(
        VideosSession session,
        Action toAccount,
        Action<Uri> openInBrowser,
        Action<Uri, bool>? openInRevit,
        Uri website,
        IVideoWindow? player = null)
    {
        _player = player;
        _session = session;
        _toAccount = toAccount;
        _openInBrowser = openInBrowser;
        _openInRevit = openInRevit;
        _website = website;
        // Placeholder laid over the box in the same Grid cell; with hit testing off, clicks fall
        // through to the TextBox beneath it.
        var hint = new TextBlock
        {
            Text = "ค้นหาความรู้… เช่น ถอดปริมาณฐานราก",
            Foreground = Arctic.Brush("Disabled"),
            FontSize = 15,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            IsHitTestVisible = false,
        };
        _search.TextChanged += (_, _) =>
        {
            // Only a truly empty box shows the hint; whitespace alone hides it.
            hint.Visibility = _search.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;

            // Clearing the box, or leaving only spaces, after a search sends an empty search so
            // the session can drop the old query. The condition keeps an idle empty box from
            // sending requests.
            if (_search.Text.Trim().Length == 0 && (_session.Searched || _session.Query.Length > 0))
                Search(string.Empty);
        };
        _search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            // Marking Enter handled stops the key from bubbling further up the element tree.
            e.Handled = true;
            // The untrimmed text is sent; trimming is left to the session.
            Search(_search.Text);
        };
        // Both children share one cell, and the hint is added second so it draws on top of the
        // box.
        var searchBox = new Grid();
        searchBox.Children.Add(_search);
        searchBox.Children.Add(hint);
        _searchHost = new Border { Child = searchBox };
        Root = new ScrollViewer { Content = _page, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public UIElement Root { get; }

    /// <summary>
    /// Page choice follows a fixed order: a detail page wins, then results when a search has run or
    /// a query is set, else the start page. Each branch also replaces the footer.
    /// </summary>
    public void Update(GlassWindow glass)
    {
        // Clearing removes the column, but the search host can still be parented inside that old
        // column, which is why each page detaches it before adding it.
        _page.Children.Clear();

        if (_session.Detail is { } detail)
        {
            DetailPage(detail);
            var back = GlassWindow.SecondaryButton("กลับ", isCancel: false);
            // Back only changes the session; the page changes on the owner's next call to Update.
            back.Click += (_, _) => _session.Back();
            var open = GlassWindow.PrimaryButton("▶  ดูในจอเล็กมุม Revit");
            // A null position means play from the start.
            open.Click += (_, _) => Play(detail.Id, null, detail.Url, corner: true);
            glass.SetFooter(Note(), back, open);
            return;
        }

        if (_session.Searched || _session.Query.Length > 0)
            ResultsPage();
        else
            StartPage();

        var site = GlassWindow.SecondaryButton("คลังวิดีโอบนเว็บ", isCancel: false);
        site.Click += (_, _) =>
            _openInBrowser(_session.Link(_session.AllUrl) ?? new Uri(_website, "library"));
        glass.SetFooter(Note(), site);
    }

    /// <summary>
    /// A busy message, when the session has one, replaces the usual hint; otherwise the text
    /// depends on SignedIn.
    /// </summary>
    private TextBlock Note() => GlassWindow.Note(_session.Busy ?? (_session.SignedIn
        ? "▶ เวลา = เล่นตรงนั้นในจอเล็กมุม Revit · กดแถว = รายละเอียดและไฟล์ประกอบ"
        : "ไม่ได้เข้าสู่ระบบ — เห็นเฉพาะวิดีโอสาธารณะ · เข้าสู่ระบบที่แท็บบัญชีเพื่อเห็นวิดีโอสมาชิก"));

    // --- Start: the search box, popular queries, and the latest videos.

    private void StartPage()
    {
        var column = new StackPanel { Margin = new Thickness(0, 18, 0, 0) };
        column.Children.Add(new TextBlock
        {
            Text = "ค้นในคลังวิดีโอ " + _website.Host,
            FontSize = 18, FontWeight = FontWeights.Medium,
            HorizontalAlignment = HorizontalAlignment.Center,
        });
        column.Children.Add(Parts.Gap(14));
        // A WPF element can have only one logical parent, so adding the host while it is still in
        // another panel would throw.
        Detach(_searchHost);
        column.Children.Add(_searchHost);

        // The popular-terms block appears only when the session has terms.
        if (_session.Terms.Count > 0)
        {
            column.Children.Add(Parts.Gap(14));
            column.Children.Add(GlassWindow.Note("คำค้นยอดนิยม"));
            column.Children.Add(Parts.Gap(6));
            column.Children.Add(TermChips());
        }

        column.Children.Add(Parts.Gap(16));
        var hint = GlassWindow.Note("ค้นได้ทั้งชื่อ ช่วงเวลา และคำพูดในวิดีโอ");
        hint.HorizontalAlignment = HorizontalAlignment.Center;
        column.Children.Add(hint);

        if (_session.Message is { } note)
        {
            column.Children.Add(Parts.Gap(12));
            column.Children.Add(OnlineLibraryView.Banner(note, warning: true));
        }
        _page.Children.Add(column);

        // Latest-video rows go straight into the page, not into the centered column.
        if (_session.Latest.Count > 0)
        {
            _page.Children.Add(Parts.Gap(18));
            _page.Children.Add(GlassWindow.Label($"วิดีโอล่าสุด {_session.Latest.Count} คลิป"));
            foreach (var video in _session.Latest)
                _page.Children.Add(Row(video));
        }

        // Focus returns to the search box each time the start page is built.
        _search.Focus();
    }

    private WrapPanel TermChips()
    {
        var wrap = new WrapPanel();
        foreach (var term in _session.Terms)
            wrap.Children.Add(OnlineLibraryView.Chip(term, on: false, () =>
            {
                // Setting Text raises TextChanged, but a non-empty term skips the reset branch, so
                // only the following search runs.
                _search.Text = term;
                Search(term);
            }));
        return wrap;
    }

    // --- Results: one row per video, the chapters that matched under it.

    private void ResultsPage()
    {
        // Resync the box with the session query unless the user is typing in it, so an edit in
        // progress is not overwritten. The trimmed comparison means "abc " against query "abc" is
        // left as is.
        if (_search.Text.Trim() != _session.Query && !_search.IsKeyboardFocusWithin)
            _search.Text = _session.Query;
        Detach(_searchHost);
        _page.Children.Add(_searchHost);
        _page.Children.Add(Parts.Gap(10));

        if (_session.Message is { } note)
            _page.Children.Add(OnlineLibraryView.Banner(note, warning: true));

        // While a search is running and nothing has come back yet, only the box and any banner
        // show; no "not found" text appears.
        if (_session.Busy is not null && _session.Results.Count == 0)
            return;

        // A finished search with no hits shows a not-found note that quotes the query, followed by
        // the term chips.
        if (_session.Searched && _session.Results.Count == 0)
        {
            _page.Children.Add(GlassWindow.Note($"ไม่พบวิดีโอที่ตรงกับ “{_session.Query}” — ลองคำอื่น"));
            if (_session.Terms.Count > 0)
            {
                _page.Children.Add(Parts.Gap(8));
                _page.Children.Add(TermChips());
            }
            return;
        }

        if (_session.Results.Count > 0)
            _page.Children.Add(GlassWindow.Note($"พบ {_session.Results.Count} วิดีโอ · กดเวลาเพื่อเปิดที่วินาทีนั้น"));

        foreach (var video in _session.Results)
            _page.Children.Add(Row(video));
    }

    /// <summary>
    /// Builds one result row: thumbnail on the left, then the title, a meta line, and one line per
    /// hit. The row border itself has no click handler; only the title and thumbnail open the
    /// detail.
    /// </summary>
    private Border Row(VideoResult video)
    {
        var thumb = Thumb(video.ThumbnailUrl, 112, 63);
        thumb.Margin = new Thickness(0, 0, 12, 0);
        thumb.VerticalAlignment = VerticalAlignment.Top;

        var body = new StackPanel();
        var title = new TextBlock
        {
            Text = video.Title, FontSize = 14, FontWeight = FontWeights.Medium,
            TextWrapping = TextWrapping.Wrap, Cursor = Cursors.Hand,
        };
        title.MouseLeftButtonUp += (_, _) => OnlineDialog.Run(() => _session.OpenAsync(video.Id));
        body.Children.Add(title);

        // Empty pieces are skipped: Software "Revit", an empty Duration and 2 files give "Revit ·
        // " followed by the files label with 2.
        var detail = string.Join(" · ",
            new[] { video.Software, video.Duration, video.FilesCount > 0 ? $"ไฟล์ประกอบ {video.FilesCount}" : null }
                .Where(s => !string.IsNullOrEmpty(s)));
        if (detail.Length > 0)
            body.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 12, Foreground = Arctic.Brush("Muted"),
                Margin = new Thickness(0, 1, 0, 4),
            });

        foreach (var hit in video.Hits)
            body.Children.Add(Hit(video.Id, hit));

        var dock = new DockPanel();
        DockPanel.SetDock(thumb, Dock.Left);
        dock.Children.Add(thumb);
        dock.Children.Add(body);

        var row = new Border
        {
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 10, 0, 10),
            Child = dock,
        };
        thumb.MouseLeftButtonUp += (_, _) => OnlineDialog.Run(() => _session.OpenAsync(video.Id));
        return row;
    }

    /// <summary>
    /// Builds a clickable time badge followed by the hit text. Kind "chapter" selects a different
    /// tooltip and adds a lead label; any other kind gets no lead.
    /// </summary>
    private UIElement Hit(int videoId, VideoHit hit)
    {
        var time = new Border
        {
            Background = Arctic.Brush("Soft"),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(6, 0, 6, 1),
            Margin = new Thickness(0, 0, 8, 0),
            Cursor = Cursors.Hand,
            VerticalAlignment = VerticalAlignment.Top,
            ToolTip = hit.Kind == "chapter" ? "เล่นช่วงนี้" : "เล่นตรงที่พูดคำนี้",
            Child = new TextBlock
            {
                Text = "▶ " + hit.Time, FontSize = 12, FontWeight = FontWeights.Medium,
                Foreground = Arctic.Brush("Accent"),
            },
        };
        time.MouseLeftButtonUp += (_, e) =>
        {
            // Handled stops this click from bubbling to the badge's ancestors.
            e.Handled = true;
            Play(videoId, hit.Seconds, hit.Url, corner: true);
        };

        var dock = new DockPanel { Margin = new Thickness(0, 2, 0, 2) };
        DockPanel.SetDock(time, Dock.Left);
        dock.Children.Add(time);
        dock.Children.Add(Marked(hit.Kind == "chapter" ? "ช่วง: " : string.Empty, hit.Text));
        return dock;
    }

    /// <summary>
    /// MarkedText.Parse splits the hit text into parts; parts flagged Found get the warning
    /// highlight, and the rest stay plain runs after the muted lead.
    /// </summary>
    private static TextBlock Marked(string lead, string html)
    {
        var text = new TextBlock { FontSize = 12.5, TextWrapping = TextWrapping.Wrap };
        if (lead.Length > 0)
            text.Inlines.Add(new Run(lead) { Foreground = Arctic.Brush("Muted") });
        foreach (var part in MarkedText.Parse(html))
            text.Inlines.Add(part.Found
                ? new Run(part.Text)
                {
                    FontWeight = FontWeights.SemiBold,
                    Foreground = Arctic.Brush("Warning"),
                    Background = Arctic.Brush("WarningSoft"),
                }
                : new Run(part.Text));
        return text;
    }

    // --- Detail: meta, the full chapter list, attachments.

    private void DetailPage(VideoDetail detail)
    {
        // The software segment of the breadcrumb is left out when Software is empty.
        _page.Children.Add(GlassWindow.Note("คลังวิดีโอ"
            + (detail.Software.Length > 0 ? " › " + detail.Software : string.Empty)
            + " › " + detail.Title));
        _page.Children.Add(Parts.Gap(10));

        var header = new DockPanel();
        var thumb = Thumb(detail.ThumbnailUrl, 200, 112);
        thumb.Margin = new Thickness(0, 0, 14, 0);
        thumb.Cursor = Cursors.Hand;
        // Clicking the large thumbnail plays the video from its start.
        thumb.MouseLeftButtonUp += (_, _) => Play(detail.Id, null, detail.Url, corner: true);
        DockPanel.SetDock(thumb, Dock.Left);
        header.Children.Add(thumb);

        var meta = new StackPanel();
        meta.Children.Add(new TextBlock
        {
            Text = detail.Title, FontSize = 16, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap,
        });
        var line = string.Join(" · ", new[] { detail.Software, detail.Duration }.Where(s => !string.IsNullOrEmpty(s)));
        if (line.Length > 0)
            meta.Children.Add(new TextBlock
            {
                Text = line, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 2, 0, 0),
            });
        // The excerpt line appears only when Excerpt is not null.
        if (detail.Excerpt is { } excerpt)
            meta.Children.Add(new TextBlock
            {
                Text = excerpt, TextWrapping = TextWrapping.Wrap,
                Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 6, 0, 0),
            });
        header.Children.Add(meta);
        _page.Children.Add(header);

        if (_session.Message is { } note)
        {
            _page.Children.Add(Parts.Gap(12));
            _page.Children.Add(OnlineLibraryView.Banner(note, warning: true));
        }

        if (detail.Chapters.Count > 0)
        {
            _page.Children.Add(Parts.Gap(14));
            _page.Children.Add(GlassWindow.Label("ช่วงเวลา"));
            foreach (var chapter in detail.Chapters)
            {
                // Copied into a local so each row's handler keeps its own chapter's position.
                var seconds = chapter.Seconds;
                var row = new DockPanel
                {
                    Margin = new Thickness(0, 2, 0, 2), Cursor = Cursors.Hand,
                    Background = Brushes.Transparent,
                };
                var time = new TextBlock
                {
                    Text = chapter.Time, Width = 64,
                    Foreground = Arctic.Brush("Accent"), FontWeight = FontWeights.Medium,
                };
                DockPanel.SetDock(time, Dock.Left);
                row.Children.Add(time);
                row.Children.Add(new TextBlock { Text = chapter.Title, TextWrapping = TextWrapping.Wrap });
                row.MouseLeftButtonUp += (_, _) => Play(detail.Id, seconds, chapter.Url, corner: true);
                _page.Children.Add(row);
            }
        }

        if (detail.Files.Count > 0)
        {
            _page.Children.Add(Parts.Gap(14));
            _page.Children.Add(GlassWindow.Label("ไฟล์ประกอบ"));
            foreach (var file in detail.Files)
                _page.Children.Add(FileRow(file));
        }
    }

    /// <summary>
    /// Picks one of three button states. Without download rights and not signed in, the button
    /// leads to the account tab. Otherwise it loads the file, labelled by the kind its file name
    /// implies.
    /// </summary>
    private Border FileRow(VideoFileInfo file)
    {
        var kind = LibraryItemKinds.Of(file.FileName);
        Button button;
        if (!file.CanDownload && !_session.SignedIn)
        {
            button = GlassWindow.SecondaryButton("เข้าสู่ระบบ", isCancel: false);
            button.Click += (_, _) => _toAccount();
        }
        else
        {
            button = GlassWindow.SecondaryButton(kind switch
            {
                LibraryItemKind.Family => "โหลดเข้าโมเดล",
                LibraryItemKind.Model or LibraryItemKind.Template => "เปิดใน Revit",
                _ => "บันทึกและเปิดโฟลเดอร์",
            }, isCancel: false);
            // Signed in but without rights, the button stays visible but disabled, with a tooltip;
            // it is also disabled while the session is busy.
            button.IsEnabled = file.CanDownload && _session.Busy is null;
            if (!file.CanDownload)
                button.ToolTip = "บัญชีนี้ยังไม่มีสิทธิ์โหลดไฟล์นี้";
            button.Click += (_, _) => OnlineDialog.Run(() => _session.LoadFileAsync(file));
        }
        button.IsDefault = false;
        // The button is docked right and added first, so the file info fills the remaining width.
        DockPanel.SetDock(button, Dock.Right);

        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(new TextBlock
        {
            Text = file.FileName, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis,
        });
        // The title is shown only when it differs from the file name, followed by the size label.
        var detail = string.Join(" · ",
            new[] { file.Title != file.FileName ? file.Title : null, file.SizeLabel }
                .Where(s => !string.IsNullOrEmpty(s)));
        if (detail.Length > 0)
            info.Children.Add(new TextBlock
            {
                Text = detail, FontSize = 12, Foreground = Arctic.Brush("Muted"),
            });

        var dock = new DockPanel();
        dock.Children.Add(button);
        dock.Children.Add(info);

        return new Border
        {
            Background = Arctic.Brush("Field"),
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8, 10, 8),
            Margin = new Thickness(0, 4, 0, 4),
            Child = dock,
        };
    }

    private void Search(string text) =>
        OnlineDialog.Run(() => _session.SearchAsync(text));

    /// <summary>
    /// With a player window, the video plays inside that window; without one
    /// the link goes to Revit when that handler is given, else to the browser.
    /// </summary>
    private void Play(int videoId, int? seconds, string url, bool corner)
    {
        // With a player, the url is unused and the corner flag is passed through; the session
        // resolves no link.
        if (_player is not null)
        {
            _player.PlayVideo(videoId, seconds, corner);
            return;
        }
        var link = _session.Link(url);
        // An unresolvable link makes the click do nothing.
        if (link is null) return;
        if (_openInRevit is not null)
            _openInRevit(link, corner);
        else
            _openInBrowser(link);
    }

    /// <summary>The poster, or a play icon when there is no image.</summary>
    private static Border Thumb(string url, double width, double height)
    {
        var box = new Border
        {
            Width = width, Height = height,
            CornerRadius = new CornerRadius(6),
            ClipToBounds = true,
            Background = Arctic.Brush("Ground"),
        };
        // The image is requested at twice the box width, for example 224 for the 112-wide row
        // thumbnail. When none comes back, a play icon sized at 40% of the height is shown instead
        // (about 25 for a 63-high box).
        box.Child = OnlineCoursesView.RemoteImage(url, (int)(width * 2))
            ?? Icons.Shape("M3 5h18v14H3z M10 9l5 3-5 3z", height * 0.4, Arctic.Brush("Disabled"), 1.2);
        return box;
    }

    /// <summary>An element has only one parent; move it between pages, don't copy it.</summary>
    private static void Detach(FrameworkElement element)
    {
        // Only Panel parents are handled; an element under any other kind of parent stays
        // attached.
        if (element.Parent is Panel panel)
            panel.Children.Remove(element);
    }
}
