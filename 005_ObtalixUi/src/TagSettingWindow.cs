/*
 * Builds a grid editor for the per-file default tag settings, with one row of controls per entry
 * in `settings.All`, and turns the edited rows back into a `TagSettings` when the user saves. The
 * constructor remembers each row's controls in a `Row` record. `Read` later walks those records in
 * the same order, validates each offset and applies every row on top of `TagSettings.Default`.
 * Saving raises `Saved` only when every offset parses, and it leaves the window open. Closing the
 * window sets `IsClosed` and raises `Closed`.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Annotate;
using Obtalix.Ui.Theme;
using WContainer = System.Windows.Controls.Border;
using WKeyEvent = System.Windows.Input.KeyEventArgs;

namespace Obtalix.Ui;

/// <summary>ตั้ง Tag เริ่มต้นของไฟล์นี้ (Quick Annotate ใช้ค่านี้)</summary>
public sealed class TagSettingWindow
{
    /// <summary>
    /// Wrapper for the actual window; `Show`, `Activate` and `Close` all act on it.
    /// </summary>
    private readonly GlassWindow _glass;
    /// <summary>
    /// Filled by the constructor and read by `Read`, one entry per settings row, in `settings.All`
    /// order.
    /// </summary>
    private readonly List<Row> _rows = new();
    /// <summary>
    /// Footer text shared by the hint, by `SetStatus` and by validation errors from `Read`.
    /// </summary>
    private readonly TextBlock _note = GlassWindow.Note(
        "ไม่มี Tag ในไฟล์ = โหลด Tag Family ของหมวดนั้นก่อน (Insert › Load Family) · ติ๊กออก = Quick Annotate ไม่ใส่หมวดนั้น · ระยะเป็นมม. ในโมเดล");

    public TagSettingWindow(TagSettings settings,
        IReadOnlyDictionary<AnnotateKind, IReadOnlyList<string>> types, nint owner)
    {
        _glass = new GlassWindow("Tag Setting", "Tag เริ่มต้นของไฟล์นี้ · Quick Annotate ใช้ค่านี้",
            "M3 8h18v12H3z M5 4h14v4 M9 13h6", 980, 520, owner);
        _glass.SetHeaderIcon(RibbonIcons.Draw("TagSetting"));
        _glass.Window.MinWidth = 820;

        var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        // There are seven widths to match the seven titles below. A width of 0 becomes a star
        // column, so the last column takes whatever width remains.
        foreach (var width in new double[] { 34, 190, 300, 70, 110, 90, 0 })
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = width > 0 ? new GridLength(width) : new GridLength(1, GridUnitType.Star),
            });
        var titles = new[] { "", "หมวด", "Tag Family : Type", "Leader", "แนว", "ระยะ (มม.)", "ตำแหน่ง" };
        // Row 0 is the header, so data rows start at `line = 1`.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        for (var i = 0; i < titles.Length; i++)
        {
            var cell = new WContainer
            {
                Background = Kit.Brush("Faint"),
                Padding = new Thickness(8, 7, 8, 7),
                Child = new TextBlock { Text = titles[i], FontWeight = FontWeights.SemiBold, FontSize = 12.5 },
            };
            Grid.SetColumn(cell, i);
            grid.Children.Add(cell);
        }

        var line = 1;
        foreach (var setting in settings.All)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // A kind with no entry in `types` gets an empty list, which sends it to the disabled
            // branch below.
            var family = types.TryGetValue(setting.Kind, out var names) ? names : System.Array.Empty<string>();
            // Sheet-number and sheet-name rows get no leader or orientation controls, so their
            // `Row` stores null for both.
            var sheetLevel = setting.Kind is AnnotateKind.SheetNumber or AnnotateKind.SheetName;
            var use = Kit.Check(string.Empty, setting.Enabled);
            System.Windows.Automation.AutomationProperties.SetName(use,
                "ใช้ " + TagSettings.Name(setting.Kind));
            Place(grid, use, line, 0);
            Place(grid, new TextBlock { Text = TagSettings.Name(setting.Kind), VerticalAlignment = VerticalAlignment.Center }, line, 1);

            ComboBox? type = null;
            if (family.Count > 0)
            {
                // The saved type is preselected only if it is still in the list; otherwise the
                // first type is used, for example when the saved type is no longer in the file.
                type = Kit.Dropdown(family, setting.Type is not null && family.Contains(setting.Type)
                    ? setting.Type : family[0], 284);
                System.Windows.Automation.AutomationProperties.SetName(type,
                    "Tag " + TagSettings.Name(setting.Kind));
                Place(grid, type, line, 2);
            }
            else
            {
                Place(grid, new TextBlock { Text = "ไม่มี Tag ในไฟล์ — โหลด Tag Family ก่อน",
                    Foreground = Arctic.Brush("Danger"), VerticalAlignment = VerticalAlignment.Center }, line, 2);
                // With no types, the row is forced unchecked and locked, so `Read` saves it as
                // disabled with a null type.
                use.IsChecked = false; use.IsEnabled = false;
            }

            CheckBox? leader = null; ComboBox? turn = null;
            if (!sheetLevel)
            {
                leader = Kit.Check(string.Empty, setting.Leader);
                System.Windows.Automation.AutomationProperties.SetName(leader, "Leader " + TagSettings.Name(setting.Kind));
                Place(grid, leader, line, 3);
                // A saved `Vertical` preselects the second label; any other turn value preselects
                // the first.
                turn = Kit.Dropdown(new[] { "แนวนอน", "แนวตั้ง" },
                    setting.Turn == TagTurn.Vertical ? "แนวตั้ง" : "แนวนอน", 96);
                Place(grid, turn, line, 4);
            }
            else
            {
                Place(grid, new TextBlock { Text = "—", Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center }, line, 3);
                Place(grid, new TextBlock { Text = "—", Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center }, line, 4);
            }

            // The offset is shown rounded to a whole number in invariant culture, so 2.6 displays
            // as "3", and saving unchanged writes 3 back.
            var offset = Kit.Field(setting.OffsetMm.ToString("0", CultureInfo.InvariantCulture), 72);
            System.Windows.Automation.AutomationProperties.SetName(offset, "ระยะ " + TagSettings.Name(setting.Kind));
            Place(grid, offset, line, 5);
            Place(grid, new TextBlock { Text = TagSettings.Where(setting.Kind), Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis }, line, 6);
            _rows.Add(new Row(setting.Kind, use, type, leader, turn, offset));
            line++;
        }

        _glass.Body = Parts.Card(new ScrollViewer { Content = grid, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => _glass.Close();
        var ok = GlassWindow.PrimaryButton("บันทึก");
        ok.Click += (_, _) => { if (Read() is { } saved) Saved?.Invoke(saved); };
        _glass.SetFooter(_note, new[] { cancel, ok });
        // Raised however the window closes, whether by Cancel, by the close box or by `Close()`.
        _glass.Window.Closed += (_, _) => { IsClosed = true; Closed?.Invoke(); };
    }

    public bool IsClosed { get; private set; }
    public event System.Action<TagSettings>? Saved;
    public event System.Action? Closed;

    public void Show() => _glass.Show();

    public void Activate()
    {
        // A minimized window is restored first, so that activating it actually brings it into
        // view.
        if (_glass.Window.WindowState == WindowState.Minimized) _glass.Window.WindowState = WindowState.Normal;
        _glass.Window.Activate();
    }

    public void Close() => _glass.Close();

    public void SetStatus(string text, bool problem = false)
    {
        // Problem text uses the shared error styling; other text resets the foreground to the
        // muted brush.
        if (problem) Parts.Problem(_note, text);
        else { _note.Text = text; _note.Foreground = Kit.Brush("Mute"); }
    }

    private TagSettings? Read()
    {
        // Each row replaces its kind's entry through `With`, starting from the defaults rather
        // than from the settings the window was opened with.
        var settings = TagSettings.Default;
        foreach (var row in _rows)
        {
            // Parsing uses invariant culture without thousands separators: "12.5" is accepted,
            // while "-3", "1,5" and an empty field are rejected. The first bad row stops the whole
            // read.
            if (!double.TryParse(row.Offset.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var offset) || offset < 0)
            {
                Parts.Problem(_note, "ระยะของ " + TagSettings.Name(row.Kind) + " ต้องเป็นตัวเลข มม. (0 ขึ้นไป)");
                return null;
            }

            settings = settings.With(new TagSetting(
                row.Kind,
                row.Use.IsChecked == true,
                row.Type?.SelectedItem as string,
                row.Leader?.IsChecked == true,
                row.Turn?.SelectedItem as string == "แนวตั้ง" ? TagTurn.Vertical : TagTurn.Horizontal,
                offset));
        }

        return settings;
    }

    /// <summary>
    /// Every cell gets the same margin and vertical centring, and checkboxes are kept left-aligned
    /// instead of stretching across the column.
    /// </summary>
    private static void Place(Grid grid, FrameworkElement element, int row, int column)
    {
        element.Margin = new Thickness(8, 5, 8, 5);
        element.VerticalAlignment = VerticalAlignment.Center;
        if (element is CheckBox) element.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Grid.SetRow(element, row);
        Grid.SetColumn(element, column);
        grid.Children.Add(element);
    }

    /// <summary>
    /// Holds a row's kind and controls; the nullable members are null where that control was not
    /// created.
    /// </summary>
    private sealed record Row(AnnotateKind Kind, CheckBox Use, ComboBox? Type, CheckBox? Leader, ComboBox? Turn, TextBox Offset);
}
