/*
 * Builds one WPF window in code. It has a title bar with the list and corner toggles, a black
 * stage holding the video with a collapsed sheet layered over it, a list pane docked on the right,
 * and a footer of host buttons. The host fills the places through the Set methods and OpenSheet
 * and listens to the events. Those methods and CloseSheet raise nothing. The list toggle and the
 * sheet's close button change the look and also raise an event, while the corner toggle only asks
 * the host through ToggleCorner. The static builders make contents for those places from a course
 * or a library video and send clicks back through the delegates they are given.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// The video player's window, <see cref="LessonFrame"/>'s sibling for courses and the video
/// library: the video in the middle, the lesson list or the chapters beside it, the course
/// documents and files under it, the step-over buttons at the foot, and a sheet that slides over
/// the video for a topic document. The host fills each place; the window only lays them out.
/// </summary>
public sealed class VideoPlayerFrame
{
    private readonly TextBlock _main = new() { FontSize = 13.5, FontWeight = FontWeights.Medium, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly TextBlock _sub = new() { FontSize = 11.5, TextTrimming = TextTrimming.CharacterEllipsis };
    /// <summary>
    /// The holders are not focusable, so they take no tab stop themselves; the content put in them
    /// keeps its own focus behaviour.
    /// </summary>
    private readonly ContentControl _video = new() { Focusable = false };
    private readonly ContentControl _list = new() { Focusable = false }, _info = new() { Focusable = false }, _side = new() { Focusable = false };
    /// <summary>
    /// Built in the constructor around _list, _info and _side; only ShowList changes its
    /// visibility.
    /// </summary>
    private readonly Border _listPane;
    private readonly StackPanel _footLeft = new() { Orientation = Orientation.Horizontal };
    private readonly StackPanel _footRight = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
    /// <summary>
    /// Starts collapsed. OpenSheet and CloseSheet set its visibility, and SheetOpen reads it.
    /// </summary>
    private readonly Grid _sheet = new() { Visibility = Visibility.Collapsed, Background = Arctic.Brush("Glass") };
    private readonly TextBlock _sheetTitle = new() { FontSize = 13, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _sheetTree = new() { Focusable = false }, _sheetDocs = new() { Focusable = false };
    private readonly ToggleButton _listToggle = new() { Content = "☰ รายการ", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };
    /// <summary>
    /// Its check mirrors IsCorner: SetCorner sets it, and a click puts it straight back.
    /// </summary>
    private readonly ToggleButton _cornerToggle = new() { Content = "ย่อมุมจอ", Padding = new Thickness(8, 2, 8, 2), Margin = new Thickness(0, 0, 6, 0) };

    public VideoPlayerFrame(nint owner)
    {
        // With a manual startup location, the window opens at its Left and Top, and none are set
        // here.
        Window = new Window
        {
            Title = "OBTALIX — วิดีโอ",
            Width = 1180, Height = 720, MinWidth = 320, MinHeight = 200,
            ShowInTaskbar = false, WindowStartupLocation = WindowStartupLocation.Manual,
        };
        Arctic.Apply(Window);
        Window.Background = Arctic.Brush("Glass");

        _sub.Foreground = Arctic.Brush("Muted");
        var titles = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 10, 0) };
        titles.Children.Add(_main);
        titles.Children.Add(_sub);
        // The pane is shown or hidden at once and the host is told the new state; in corner mode
        // ShowList keeps the pane hidden even when the toggle is checked.
        _listToggle.Click += (_, _) => { ShowList(_listToggle.IsChecked == true); ListToggled?.Invoke(_listToggle.IsChecked == true); };
        // A click would flip the check, so it is reset to IsCorner at once. The check changes only
        // when the host answers ToggleCorner by calling SetCorner.
        _cornerToggle.Click += (_, _) => { _cornerToggle.IsChecked = IsCorner; ToggleCorner?.Invoke(); };
        var tools = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
        tools.Children.Add(_listToggle);
        tools.Children.Add(_cornerToggle);
        var bar = new DockPanel { Height = 46, Background = Arctic.Brush("Header") };
        // The tools are docked right and added first, so the titles, as the last child, fill the
        // rest and trim their text before the buttons are squeezed.
        DockPanel.SetDock(tools, Dock.Right);
        bar.Children.Add(tools);
        bar.Children.Add(titles);

        // The list pane: the lessons or chapters, then the course's information and documents.
        var pane = new StackPanel();
        pane.Children.Add(_list);
        pane.Children.Add(_info);
        pane.Children.Add(_side);
        // The single scroll viewer scrolls the list, the info and the side content together.
        _listPane = new Border
        {
            Width = 340, BorderBrush = Arctic.Brush("Hairline"), BorderThickness = new Thickness(1, 0, 0, 0),
            Child = new ScrollViewer { Content = pane, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        };

        // The sheet: a topic's tree beside its page, over the video.
        var close = GlassWindow.CloseButton("ปิดเอกสาร", 28);
        // Closing by the button collapses the sheet and also tells the host; a call to CloseSheet
        // alone does not.
        close.Click += (_, _) => { CloseSheet(); SheetClosed?.Invoke(); };
        var sheetHead = new DockPanel { Margin = new Thickness(10, 6, 10, 6) };
        DockPanel.SetDock(close, Dock.Right);
        sheetHead.Children.Add(close);
        sheetHead.Children.Add(_sheetTitle);
        // The head spans both columns of the top row; under it the tree sits in a 260-wide column
        // and the page fills the rest.
        _sheet.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        _sheet.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        _sheet.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(260) });
        _sheet.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumnSpan(sheetHead, 2);
        _sheet.Children.Add(sheetHead);
        var tree = new ScrollViewer { Content = _sheetTree, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Grid.SetRow(tree, 1);
        Grid.SetRow(_sheetDocs, 1);
        Grid.SetColumn(_sheetDocs, 1);
        _sheet.Children.Add(tree);
        _sheet.Children.Add(_sheetDocs);

        // The sheet is added after the video, so when it is visible it lies over the video with
        // its Glass background.
        var stage = new Grid { Background = System.Windows.Media.Brushes.Black };
        stage.Children.Add(_video);
        stage.Children.Add(_sheet);

        var foot = new DockPanel { Margin = new Thickness(10, 6, 10, 8) };
        DockPanel.SetDock(_footLeft, Dock.Left);
        foot.Children.Add(_footLeft);
        foot.Children.Add(_footRight);

        var middle = new DockPanel();
        // The pane is docked right before the stage is added, so the stage takes the remaining
        // space.
        DockPanel.SetDock(_listPane, Dock.Right);
        middle.Children.Add(_listPane);
        middle.Children.Add(stage);

        var root = new DockPanel();
        // The bar and the foot are docked and added first, so middle, as the last child, fills the
        // space between them.
        DockPanel.SetDock(bar, Dock.Top);
        DockPanel.SetDock(foot, Dock.Bottom);
        root.Children.Add(bar);
        root.Children.Add(foot);
        root.Children.Add(middle);
        Window.Content = root;
        // A nonzero native handle becomes the window's owner through WindowInteropHelper; with 0
        // the window has no owner.
        if (owner != 0) new System.Windows.Interop.WindowInteropHelper(Window) { Owner = owner };
        // Starts with the list shown and its toggle checked.
        SetList(true);
    }

    public Window Window { get; }

    /// <summary>The player itself — the host's web view.</summary>
    public UIElement? Video
    {
        get => _video.Content as UIElement;
        set => _video.Content = value;
    }

    public bool IsCorner { get; private set; }

    public bool SheetOpen => _sheet.Visibility == Visibility.Visible;

    /// <summary>The list pane was shown (true) or hidden by the person.</summary>
    public event Action<bool>? ListToggled;
    public event Action? ToggleCorner, SheetClosed;

    public void SetTitles(string main, string? sub)
    {
        _main.Text = main;
        _sub.Text = sub ?? string.Empty;
        Window.Title = "OBTALIX — " + main;
    }

    /// <summary>Shows or hides the list pane, without telling.</summary>
    public void SetList(bool shown)
    {
        // The check is stored first, because SetCorner(false) reads it later to decide whether the
        // pane comes back. Setting IsChecked from code raises no Click.
        _listToggle.IsChecked = shown;
        ShowList(shown);
    }

    /// <summary>Corner mode: the video alone, small; the host moves the window.</summary>
    public void SetCorner(bool on)
    {
        // IsCorner must be set before ShowList, which reads it. Leaving corner mode shows the pane
        // again only if its toggle is still checked.
        IsCorner = on;
        _cornerToggle.IsChecked = on;
        // The window stays on top only while in corner mode.
        Window.Topmost = on;
        ShowList(!on && _listToggle.IsChecked == true);
    }

    public void SetListContent(UIElement? content) => _list.Content = content;
    public void SetInfo(UIElement? content) => _info.Content = content;
    public void SetSideContent(UIElement? content) => _side.Content = content;

    public void SetFooter(IReadOnlyList<Button> left, IReadOnlyList<Button> right)
    {
        // Earlier buttons are removed first. Right-hand buttons get a left margin of 6, replacing
        // any margin they had, while left-hand buttons keep their own.
        _footLeft.Children.Clear();
        _footRight.Children.Clear();
        foreach (var button in left) _footLeft.Children.Add(button);
        foreach (var button in right)
        {
            button.Margin = new Thickness(6, 0, 0, 0);
            _footRight.Children.Add(button);
        }
    }

    /// <summary>Opens the sheet over the video on a topic: its tree, and the page view.</summary>
    public void OpenSheet(string title, UIElement tree, UIElement docs)
    {
        // Replaces the title, tree and page each time; a sheet that is already open just shows the
        // new content.
        _sheetTitle.Text = title;
        _sheetTree.Content = tree;
        _sheetDocs.Content = docs;
        _sheet.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Replaces only the tree; the page and the sheet's visibility stay as they are.
    /// </summary>
    public void SetSheetTree(UIElement tree) => _sheetTree.Content = tree;

    /// <summary>Closes the sheet, if open, without telling.</summary>
    public void CloseSheet()
    {
        _sheet.Visibility = Visibility.Collapsed;
        // Drops the page but keeps the tree; OpenSheet sets both again.
        _sheetDocs.Content = null;
    }

    // ---- what goes in the places -----------------------------------------------------------

    /// <summary>The course's lessons by section: the current one marked, finished ones ticked; a click chooses one.</summary>
    public static UIElement CourseList(CoursePlayer course, Action<int> choose)
    {
        var list = new StackPanel { Margin = new Thickness(8) };
        foreach (var section in course.Outline.Sections)
        {
            // A null or empty section title gives no heading, but that section's lessons are still
            // listed.
            if (section.Title is { Length: > 0 } title)
                list.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 8, 0, 2) });
            foreach (var lesson in section.Lessons)
            {
                // Each lesson's id is copied into a local, so each click passes its own lesson.
                var id = lesson.Id;
                // The current lesson gets the AccentSoft background. A lesson that cannot be
                // watched is disabled and explains why in its tooltip. Its text starts with ✓ when
                // done and ○ otherwise, and gains " · duration" when a duration is present.
                var button = new Button
                {
                    HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 4, 6, 4),
                    Background = lesson.Id == course.Current.Id ? Arctic.Brush("AccentSoft") : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0), IsEnabled = lesson.CanWatch,
                    Content = new TextBlock
                    {
                        Text = (course.IsDone(lesson.Id) ? "✓ " : "○ ") + lesson.Title + (lesson.Duration is { } d ? " · " + d : string.Empty),
                        TextWrapping = TextWrapping.Wrap,
                    },
                    ToolTip = lesson.CanWatch ? null : "ลงทะเบียนคอร์สก่อนเพื่อดูบทนี้",
                };
                button.Click += (_, _) => choose(id);
                list.Children.Add(button);
            }
        }
        return list;
    }

    /// <summary>How far the course has come.</summary>
    public static UIElement CourseInfo(CoursePlayer course) => new TextBlock
    {
        Text = $"{course.Outline.Title} · เรียนจบ {course.DoneCount} จาก {course.Ordered.Count} บท",
        Margin = new Thickness(8, 4, 8, 4), TextWrapping = TextWrapping.Wrap, Foreground = Arctic.Brush("Muted"),
    };

    /// <summary>The course's documents (a click opens the topic) and its lessons' files.</summary>
    public static UIElement DocsPanel(CoursePlayer course, Action<string> openTopic, Func<LessonFiles, VideoFileInfo, UIElement> fileRow)
    {
        var panel = new StackPanel { Margin = new Thickness(8) };
        // The documents heading and tree appear only when there is at least one document. No topic
        // is passed, so nothing in the tree is marked.
        if (course.Outline.Docs.Count > 0)
        {
            panel.Children.Add(new TextBlock { Text = "เอกสารประกอบ", FontWeight = FontWeights.Medium, Margin = new Thickness(0, 8, 0, 2) });
            panel.Children.Add(DocTree(course.Outline.Docs, null, openTopic));
        }
        // Each file group gets a heading with its number, marked when it is the current lesson.
        // fileRow builds every file's row, so the host decides how a file looks and what it does.
        foreach (var group in course.FileGroups)
        {
            panel.Children.Add(new TextBlock
            {
                Text = $"ไฟล์บทที่ {group.Number}" + (group.IsCurrent ? " (บทนี้)" : string.Empty),
                FontWeight = FontWeights.Medium, Margin = new Thickness(0, 8, 0, 2),
            });
            foreach (var file in group.Lesson.Files) panel.Children.Add(fileRow(group, file));
        }
        return panel;
    }

    /// <summary>A library video: its chapters (a click seeks there) and its files.</summary>
    public static UIElement LibraryList(VideoDetail video, Action<int> seek, Func<VideoFileInfo, UIElement> fileRow)
    {
        var list = new StackPanel { Margin = new Thickness(8) };
        // Each heading appears only when its list has items.
        if (video.Chapters.Count > 0)
            list.Children.Add(new TextBlock { Text = "ช่วงในวิดีโอ", FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 2) });
        foreach (var chapter in video.Chapters)
        {
            // Each chapter's seconds are copied into a local, so each button seeks to its own
            // chapter.
            var seconds = chapter.Seconds;
            var button = new Button
            {
                HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6, 3, 6, 3),
                Background = System.Windows.Media.Brushes.Transparent, BorderThickness = new Thickness(0),
                Content = new TextBlock { Text = $"{chapter.Time}  {chapter.Title}", TextWrapping = TextWrapping.Wrap },
            };
            button.Click += (_, _) => seek(seconds);
            list.Children.Add(button);
        }
        if (video.Files.Count > 0)
            list.Children.Add(new TextBlock { Text = "ไฟล์ประกอบ", FontWeight = FontWeights.Medium, Margin = new Thickness(0, 8, 0, 2) });
        foreach (var file in video.Files) list.Children.Add(fileRow(file));
        return list;
    }

    /// <summary>The documents' tree, the topic shown marked; a click opens a topic.</summary>
    public static UIElement DocTree(IReadOnlyList<CourseDoc> docs, string? topicId, Action<string> open)
    {
        var tree = new StackPanel();
        // Walks the tree depth-first: each document's button is followed by those of its children,
        // each level indented 14 more. A document at depth 2 gets a left padding of 6 + 28 = 34.
        void Add(IReadOnlyList<CourseDoc> level, int depth)
        {
            foreach (var doc in level)
            {
                var id = doc.Id;
                var button = new Button
                {
                    HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(6 + 14 * depth, 3, 6, 3),
                    Background = doc.Id == topicId ? Arctic.Brush("AccentSoft") : System.Windows.Media.Brushes.Transparent,
                    BorderThickness = new Thickness(0),
                    Content = new TextBlock { Text = doc.Title, TextWrapping = TextWrapping.Wrap },
                };
                button.Click += (_, _) => open(id);
                tree.Children.Add(button);
                Add(doc.Children, depth + 1);
            }
        }
        Add(docs, 0);
        return tree;
    }

    /// <summary>
    /// The pane shows only when asked and not in corner mode, so a shown value of true still
    /// collapses it while IsCorner is true.
    /// </summary>
    private void ShowList(bool shown) => _listPane.Visibility = shown && !IsCorner ? Visibility.Visible : Visibility.Collapsed;
}
