/*
 * Builds a WPF window for configuring rebar modules: a header with a sample and the loaded
 * standard, a left list of modules, a scrolling settings form, and a preview pane that can be
 * resized or folded. The module list and the current key in Module drive both the list (BuildNav)
 * and the form (Fill). Fill hands the caller's page callback a panel that already holds a numbered
 * heading, and the callback adds the module's own controls. Buttons and closing the window only
 * raise events, so the caller does the real work. The constructor stores the start key but builds
 * neither pane, so the caller must call Go, or BuildNav and Fill, before anything shows.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui.Rebar;

/// <summary>
/// <para>พื้น Glass ที่เครื่องมือวางโมดูลมาแสดง (รายการโมดูลด้านซ้าย, ช่องตั้งค่า และ Preview) —
/// แก้ในนี้ครั้งเดียวใช้ได้ทุกงาน.</para>
/// <para>ลากขอบซ้ายของ Preview เพื่อขยาย/ย่อช่องตั้งค่าเองได้. ดับเบิลคลิกขอบนี้เพื่อกลับเป็นความกว้างเดิม.
/// กดแถบ‹› เพื่อพับ Preview ชั่วคราว และกดอีกครั้งถึงกลับมา.</para>
/// </summary>
public sealed class RebarWorkbench
{
    /// <summary>
    /// The list order sets both the two-digit number in the list and the number on the form badge.
    /// </summary>
    private readonly IReadOnlyList<RebarModule> _modules;
    /// <summary>
    /// Receives the module key, the page panel with its heading already added, and the 1-based
    /// module number.
    /// </summary>
    private readonly Action<string, StackPanel, int> _page;
    private readonly string _navTitle, _navLine;
    /// <summary>
    /// Cleared and rebuilt on every BuildNav call.
    /// </summary>
    private readonly StackPanel _nav = new();
    /// <summary>
    /// Its content is replaced on every Fill call.
    /// </summary>
    private readonly ContentControl _form = new();
    /// <summary>
    /// Shows the text passed to SetLoaded, next to the standard word in the header.
    /// </summary>
    private readonly TextBlock _loaded = new() { VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
    private readonly TextBlock _status = new()
    { FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 520, VerticalAlignment = VerticalAlignment.Center };
    /// <summary>
    /// None of these events carry data, so handlers read Module and Override themselves.
    /// </summary>
    public event Action? PickMore, Apply, Closed, SaveStandard, ModuleChanged;
    public RebarWorkbench(string title, string subtitle, string navTitle, string navLine,
        IReadOnlyList<RebarModule> modules, string start, Action<string, StackPanel, int> page,
        FrameworkElement sample, FrameworkElement preview,
        string pickText, string pickTip, bool overrideOn, nint owner,
        string overrideText = "Override สี — เหล็กที่สร้างระบายสีตามชุดเหมือนพรีวิว (เฉพาะวิวนี้)",
        string sampleWord = "ตัวอย่าง", string standardWord = "มาตรฐาน",
        string saveText = "บันทึกเป็นมาตรฐาน", string createText = "สร้าง")
    {
        _modules = modules;
        _page = page;
        _navTitle = navTitle;
        _navLine = navLine;
        // The start key is not checked; if it matches no module, Fill shows the first one.
        Module = start;

        Glass = new GlassWindow(title, subtitle,
            "M3 8h18v12H3z M5 4h14v4 M9 13h6", 1400, 840, owner);
        // 1120 is also the width restored when the preview is unfolded; the fold handler lowers it
        // only while the preview is folded.
        Glass.Window.MinWidth = 1120;
        Glass.Window.MinHeight = 640;

        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var pair = new StackPanel { Orientation = Orientation.Horizontal };
        pair.Children.Add(new TextBlock
        { Text = standardWord, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0), Foreground = Kit.Brush("Mute") });
        pair.Children.Add(_loaded);
        // The pair is docked right and added first, so the sample row, added last, fills the
        // remaining width.
        DockPanel.SetDock(pair, Dock.Right);
        head.Children.Add(pair);
        var sampleRow = new StackPanel { Orientation = Orientation.Horizontal };
        sampleRow.Children.Add(new TextBlock
        { Text = sampleWord, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0), Foreground = Kit.Brush("Mute") });
        sampleRow.Children.Add(sample);
        head.Children.Add(sampleRow);

        var navBox = new Border
        {
            Child = new ScrollViewer { Content = _nav, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
            Width = 196,
            Background = new SolidColorBrush(Color.FromRgb(0xF4, 0xF7, 0xFB)),
            Padding = new Thickness(6), CornerRadius = new CornerRadius(4)
        };
        var formBox = new ScrollViewer
        { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(14, 0, 10, 0) };
        var body = new DockPanel();
        DockPanel.SetDock(navBox, Dock.Left);
        body.Children.Add(navBox);
        body.Children.Add(formBox);

        var split = new Grid();
        // The settings column starts at 760 and the preview takes the rest; a middle Auto column
        // holds the divider line, the splitter and the fold tab.
        var settingsColumn = new ColumnDefinition { Width = new GridLength(760), MinWidth = 560 };
        var previewColumn = new ColumnDefinition
        { Width = new GridLength(1, GridUnitType.Star), MinWidth = 240 };
        split.ColumnDefinitions.Add(settingsColumn);
        split.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        split.ColumnDefinitions.Add(previewColumn);
        split.Children.Add(body);

        // It resizes the settings column and the preview column on either side of column 1.
        var drag = new GridSplitter
        {
            Width = 8, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            Background = Brushes.Transparent,
            ResizeBehavior = GridResizeBehavior.PreviousAndNext,
            ResizeDirection = GridResizeDirection.Columns, ShowsPreview = false,
            Cursor = Cursors.SizeWE,
            ToolTip = "ลากเพื่อขยาย/ย่อช่องตั้งค่า · ดับเบิลคลิก = กว้างเดิม"
        };
        // The line is not hit-testable, so mouse input reaches the splitter stacked on the same
        // cell.
        var line = new Border
        {
            Width = 2, HorizontalAlignment = HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromRgb(0xD5, 0xDE, 0xE8)),
            IsHitTestVisible = false
        };
        drag.MouseEnter += (_, _) => line.Background = new SolidColorBrush(RebarForm.Accent);
        drag.MouseLeave += (_, _) => line.Background = new SolidColorBrush(Color.FromRgb(0xD5, 0xDE, 0xE8));
        // A double click restores the 760 start width and does not touch the preview column.
        drag.MouseDoubleClick += (_, _) => settingsColumn.Width = new GridLength(760);
        AutomationProperties.SetName(drag, "ขยายช่องตั้งค่า");

        var previewBox = new Border
        {
            Child = preview,
            Padding = new Thickness(8),
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD5, 0xDE, 0xE8)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(4)
        };
        Grid.SetColumn(previewBox, 2);
        split.Children.Add(previewBox);

        // A small Visual Studio-style tab hides the preview while editing.
        var chevron = new TextBlock
        {
            Text = "›", Foreground = Brushes.White, FontSize = 15, FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var fold = new Border
        {
            Child = chevron,
            Width = 18, Height = 70, Margin = new Thickness(8, 0, 0, 0),
            CornerRadius = new CornerRadius(6, 0, 0, 6),
            Background = new SolidColorBrush(RebarForm.Accent),
            VerticalAlignment = VerticalAlignment.Center, Cursor = Cursors.Hand,
            ToolTip = "พับ Preview"
        };
        AutomationProperties.SetName(fold, "พับ Preview");
        // Holds the window width from the last fold, so the next unfold can restore it.
        double wide = 0;
        fold.MouseLeftButtonUp += (_, _) =>
        {
            // A visible preview means this click folds it, and a collapsed one means it unfolds.
            var collapse = previewBox.Visibility == Visibility.Visible;
            var w = Glass.Window;
            if (collapse)
            {
                wide = w.ActualWidth;
                // Example: a 1400 window with an 800 preview gives 600, and a 1200 window with a
                // 700 preview gives 500, raised to 600; MinWidth is set before Width so the window
                // can shrink below 1120.
                double settings = Math.Max(600, w.ActualWidth - previewBox.ActualWidth);
                w.MinWidth = settings;
                w.Width = settings;
            }
            else
            {
                w.MinWidth = 1120;
                // The window never unfolds narrower than 1120, even if it was narrower when
                // folded.
                w.Width = Math.Max(1120, wide);
            }

            previewBox.Visibility = collapse ? Visibility.Collapsed : Visibility.Visible;
            // The splitter is disabled while folded because the column it would resize is zero
            // wide.
            drag.IsEnabled = !collapse;
            previewColumn.MinWidth = collapse ? 0 : 240;
            // A zero-width preview column lets the settings side take the whole window; unfolding
            // restores the star width and the 240 minimum.
            previewColumn.Width = collapse ? new GridLength(0) : new GridLength(1, GridUnitType.Star);
            chevron.Text = collapse ? "‹" : "›";
            fold.ToolTip = collapse ? "แสดง Preview" : "พับ Preview";
            AutomationProperties.SetName(fold, collapse ? "แสดง Preview" : "พับ Preview");
        };
        Grid.SetColumn(line, 1);
        Grid.SetColumn(drag, 1);
        split.Children.Add(line);
        split.Children.Add(drag);
        Grid.SetColumn(fold, 1);
        // Added after the line and splitter, so the tab draws on top of them in the shared column.
        split.Children.Add(fold);
        var stack = new DockPanel();
        DockPanel.SetDock(head, Dock.Top);
        stack.Children.Add(head);
        stack.Children.Add(split);
        Glass.Body = stack;

        // Keep apply separate from the canonical standard.
        var save = GlassWindow.SecondaryButton(saveText, false);
        // Saving only raises SaveStandard; no values are passed with it.
        save.Click += (_, _) => SaveStandard?.Invoke();
        var pick = GlassWindow.SecondaryButton(pickText, false);
        pick.ToolTip = pickTip;
        pick.Click += (_, _) => PickMore?.Invoke();
        Create = GlassWindow.PrimaryButton(createText);
        Create.Click += (_, _) => Apply?.Invoke();
        // Override takes its start value from overrideOn even when no toggle is shown.
        Override = overrideOn;

        var statusRow = new StackPanel { Orientation = Orientation.Horizontal };
        statusRow.Children.Add(_status);
        // A null label omits the paint toggle.
        if (overrideText is not null)
        {
            var paint = Kit.Check(overrideText, overrideOn);
            paint.VerticalAlignment = VerticalAlignment.Center;
            paint.Margin = new Thickness(16, 0, 0, 0);
            // A null IsChecked counts as off.
            paint.Click += (_, _) => Override = paint.IsChecked == true;
            statusRow.Children.Add(paint);
        }
        Glass.SetFooter(statusRow, save, pick, Create);
        // Closed fires for every close of the window, whichever way it was closed.
        Glass.Window.Closed += (_, _) => Closed?.Invoke();
    }

    public GlassWindow Glass { get; }
    public Button Create { get; }

    /// <summary>True ระบายสีเหล็กตามชุด override.</summary>
    public bool Override { get; private set; }

    /// <summary>โมดูลที่แสดงตอนนี้.</summary>
    public string Module { get; private set; }
    /// <summary>
    /// The problem flag only switches the text colour; the same text is also passed to the window's
    /// fold note.
    /// </summary>
    public void SetStatus(string text, bool problem = false)
    {
        _status.Text = text;
        _status.Foreground = problem ? Kit.Brush("DangerText") : Kit.Brush("Mute");
        Glass.SetFoldNote(text);
    }
    public void SetLoaded(string text) => _loaded.Text = text;
    /// <summary>
    /// Unlike a click in the list, Go does not raise ModuleChanged.
    /// </summary>
    public void Go(string key)
    {
        Module = key;
        BuildNav();
        Fill();
    }
    /// <summary>
    /// Rebuilds the whole list each time: the title and line, then one row per module with its
    /// number, a 40-unit picture and its name.
    /// </summary>
    public void BuildNav()
    {
        _nav.Children.Clear();
        _nav.Children.Add(new TextBlock
        {
            Text = _navTitle, FontSize = 13, FontWeight = FontWeights.Medium,
            Margin = new Thickness(6, 2, 0, 0)
        });
        _nav.Children.Add(new TextBlock
        {
            Text = _navLine, FontSize = 11.5, Foreground = Kit.Brush("Mute"),
            Margin = new Thickness(6, 0, 0, 8)
        });
        for (int i = 0; i < _modules.Count; i++)
        {
            var m = _modules[i];
            // If Module matches no key, no row is highlighted.
            bool on = m.Key == Module;
            var row = new DockPanel();
            var no = new TextBlock
            {
                Text = (i + 1).ToString("00", System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 11, Width = 20, VerticalAlignment = VerticalAlignment.Center,
                Foreground = on ? Brushes.White : Kit.Brush("Mute")
            };
            DockPanel.SetDock(no, Dock.Left);
            row.Children.Add(no);
            var thumb = new Border
            {
                Child = m.Picture(40), Background = Brushes.White,
                CornerRadius = new CornerRadius(4), Padding = new Thickness(3),
                Margin = new Thickness(0, 0, 8, 0)
            };
            DockPanel.SetDock(thumb, Dock.Left);
            row.Children.Add(thumb);
            row.Children.Add(NavName(m.Name, on));
            var box = new Border
            {
                Child = row, Padding = new Thickness(6, 5, 6, 5),
                Margin = new Thickness(0, 0, 0, 3), CornerRadius = new CornerRadius(4),
                Cursor = Cursors.Hand, Background = on ? new SolidColorBrush(RebarForm.Accent) : Brushes.Transparent
            };
            AutomationProperties.SetName(box, m.Name);
            // Copies the key so each row's handler keeps its own module.
            string which = m.Key;
            box.MouseLeftButtonUp += (_, _) =>
            {
                // Clicking the current module does nothing; otherwise ModuleChanged fires after
                // Module changes but before both panes are rebuilt.
                if (Module == which) return;
                Module = which;
                ModuleChanged?.Invoke();
                BuildNav();
                Fill();
            };
            _nav.Children.Add(box);
        }
    }
    public void Fill()
    {
        // FindIndex returns -1 for an unknown key, and Max turns that into 0, while Module keeps
        // the unknown key; an empty module list fails when it is indexed.
        int i = Math.Max(0, _modules.ToList().FindIndex(m => m.Key == Module));
        RebarModule m = _modules[i];
        StackPanel page = new() { Margin = new Thickness(0, 0, 0, 12) };
        var head = new DockPanel { Margin = new Thickness(0, 0, 0, 10) };
        var badge = new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            Background = new SolidColorBrush(RebarForm.Accent),
            Child = new TextBlock
            {
                Text = (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), Foreground = Brushes.White,
                FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        DockPanel.SetDock(badge, Dock.Left);
        head.Children.Add(badge);
        var heads = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        heads.Children.Add(HeadName(m.Name));
        heads.Children.Add(new TextBlock
        { Text = m.Line, FontSize = 12, Foreground = Kit.Brush("Mute"), TextWrapping = TextWrapping.Wrap });
        head.Children.Add(heads);
        page.Children.Add(head);
        // Called after the heading is added, so the caller's controls always appear below it.
        _page(m.Key, page, i + 1);
        _form.Content = page;
    }
    // The title is Thai; an English parenthesis is a smaller secondary line.
    private static (string Th, string? En) Split(string name)
    {
        // Example: "ฐาน (Footing)" splits into "ฐาน" and "Footing". A name that starts with " ("
        // or does not end in ")" stays whole, with no second part.
        var k = name.IndexOf(" (", StringComparison.Ordinal);
        return k > 0 && name.EndsWith(')')
            ? (name[..k], name[(k + 2)..^1])
            : (name, null);
    }
    /// <summary>
    /// The selected row uses white text and the others use Ink; the English line is lighter, with
    /// opacity 0.8 when selected and 0.6 when not.
    /// </summary>
    private static UIElement NavName(string name, bool on)
    {
        var (th, en) = Split(name);
        var fg = on ? Brushes.White : Kit.Brush("Ink");
        var page = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        page.Children.Add(new TextBlock
        {
            Text = th, FontSize = 13, FontWeight = on ? FontWeights.Medium : FontWeights.Normal,
            TextWrapping = TextWrapping.Wrap, Foreground = fg
        });
        if (en is not null)
        {
            page.Children.Add(new TextBlock
            {
                Text = en, FontSize = 11, FontWeight = FontWeights.Light, TextWrapping = TextWrapping.Wrap,
                Foreground = fg, Opacity = on ? 0.8 : 0.6
            });
        }
        return page;
    }
    private static TextBlock HeadName(string name)
    {
        var (th, en) = Split(name);
        var text = new TextBlock { FontSize = 17, FontWeight = FontWeights.Medium };
        // Both parts share one TextBlock as two runs, with the English run smaller, light and
        // muted after two spaces.
        text.Inlines.Add(new System.Windows.Documents.Run(th));
        if (en is not null)
        {
            text.Inlines.Add(new System.Windows.Documents.Run("  " + en)
            {
                FontSize = 13, FontWeight = FontWeights.Light, Foreground = Kit.Brush("Mute")
            });
        }
        return text;
    }
}
