/*
 * Builds a scrollable table of add-in family files from an AddinFamilySession, plus a footer note
 * and action button for a glass window. Update rebuilds the whole table from the session's current
 * rows, message and state, then replaces the footer. Nothing here listens for session changes, so
 * the caller must call Update again to show new data. When the session is signed out, the button
 * runs the toAccount callback; otherwise it starts a sync through OnlineDialog.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.Online;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

internal sealed class OnlineAddinFamilyView
{
    private readonly AddinFamilySession _session;
    private readonly Action _toAccount;
    private readonly ScrollViewer _root;
    /// <summary>
    /// The ScrollViewer keeps this one ContentControl as its content, and each Update swaps only
    /// the control's Content.
    /// </summary>
    private readonly ContentControl _body = new();

    public OnlineAddinFamilyView(AddinFamilySession session, Action toAccount)
    {
        _session = session;
        _toAccount = toAccount;
        _root = new ScrollViewer { Content = _body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }

    public UIElement Root => _root;

    /// <summary>
    /// The footer comes from the glass window passed in, so each call sets that window's footer
    /// again.
    /// </summary>
    public void Update(Theme.GlassWindow glass)
    {
        _body.Content = List();

        Button action;
        if (_session.State == LibraryState.SignedOut)
        {
            action = Theme.GlassWindow.PrimaryButton("เข้าสู่ระบบเพื่อซิงค์");
            action.Click += (_, _) => _toAccount();
        }
        else
        {
            var waiting = _session.Waiting;
            // Counts only rows with Update status, and a null Bytes counts as 0. For example,
            // Update rows of 2 MB and null plus an InMachine row of 5 MB give 2 MB.
            var size = _session.Rows
                .Where(x => x.Status == AddinFamilyStatus.Update)
                .Sum(x => x.Bytes.GetValueOrDefault());
            action = Theme.GlassWindow.PrimaryButton(
                waiting > 0 ? $"ซิงค์ทั้งหมด ({waiting} · {AddinFamilies.Size(size)})" : "ซิงค์ทั้งหมด");
            // The button stays disabled while the session is loading, while Busy holds text, and
            // in any state other than Ready.
            action.IsEnabled = _session.State == LibraryState.Ready && _session.Busy is null;
            action.Click += (_, _) => Sync();
        }

        // The note shows the Busy text if there is any, else the loading text while State is
        // Loading, else the fixed hint.
        var text = _session.Busy
                   ?? (_session.State == LibraryState.Loading
                       ? "กำลังอ่านรายการจากเว็บ…"
                       : "เข้าสู่ระบบเฉพาะตอนซิงค์ · ซิงค์แล้วคำสั่งใช้ไฟล์ในเครื่องได้เลย");

        glass.SetFooter(Theme.GlassWindow.Note(text), action);
    }

    private UIElement List()
    {
        var stack = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
        stack.Children.Add(new TextBlock
        {
            Text = "แฟมิลี่ที่คำสั่งใช้ · คำสั่งหยิบตัวที่ใหม่กว่าระหว่างไฟล์ที่ซิงค์กับไฟล์ที่แนบมากับ add-in · ยังไม่ซิงค์ใช้ไฟล์ที่แนบมา",
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Foreground = Kit.Brush("Mute"),
            Margin = new Thickness(0, 0, 0, 10)
        });

        // The second Banner argument is true when the message contains any of three Thai phrases.
        // The match is plain Contains on substrings.
        if (_session.Message is { } banner)
            stack.Children.Add(OnlineLibraryView.Banner(
                banner, banner.Contains("ไม่สำเร็จ") || banner.Contains("ออฟไลน์") || banner.Contains("ออกจากระบบ")));

        var grid = new Grid();
        // Local helper that places an element in one grid cell and adds it to the grid, so each
        // cell needs only one line below.
        void Cell(UIElement element, int row, int column)
        {
            Grid.SetRow(element, row);
            Grid.SetColumn(element, column);
            grid.Children.Add(element);
        }

        // A star-width name column takes the leftover space, and the other three columns have
        // fixed widths.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell(Kit.Label("ไฟล์"), 0, 0);
        Cell(Kit.Label("คำสั่ง"), 0, 1);
        var sizeLabel = Kit.Label("ขนาด");
        sizeLabel.HorizontalAlignment = HorizontalAlignment.Right;
        sizeLabel.Margin = new Thickness(0, 0, 16, 0);
        Cell(sizeLabel, 0, 2);
        Cell(Kit.Label("สถานะ"), 0, 3);

        // Row 0 holds the headers, so each file fills the next row, starting at 1.
        int row = 1;
        foreach (var file in _session.Rows)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // The separator spans all four columns and is added before the row's text, so the text
            // draws on top of it in the same cell.
            var line = new Border { BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0) };
            Grid.SetColumnSpan(line, 4);
            Cell(line, row, 0);
            Cell(new TextBlock
            {
                Text = file.Name, Foreground = Kit.Brush("Ink"), TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 7, 8, 7), VerticalAlignment = VerticalAlignment.Center
            }, row, 0);
            Cell(new TextBlock
            {
                Text = file.Command.Length > 0 ? file.Command : "—",
                Foreground = Kit.Brush("Mute"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center
            }, row, 1);
            Cell(new TextBlock
            {
                Text = AddinFamilies.Size(file.Bytes), Foreground = Kit.Brush("Mute"), FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 0, 16, 0)
            }, row, 2);

            // Any status other than InMachine or Update gets a plain tag with no version.
            var tag = file.Status switch
            {
                AddinFamilyStatus.InMachine => Kit.Tag($"ในเครื่อง v{file.Version}", TagKind.Done),
                AddinFamilyStatus.Update => Kit.Tag($"มีรุ่นใหม่ v{file.Version}", TagKind.Note),
                _ => Kit.Tag("แนบกับ add-in", TagKind.Plain)
            };
            tag.HorizontalAlignment = HorizontalAlignment.Left;
            tag.VerticalAlignment = VerticalAlignment.Center;
            Cell(tag, row, 3);
            row++;
        }

        // A totals row goes after the last file, and its top border closes the table.
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var bottom = new Border { BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(0, 1, 0, 0) };
        Grid.SetColumnSpan(bottom, 4);
        Cell(bottom, row, 0);
        Cell(new TextBlock
            { Text = "รวม", FontWeight = FontWeights.Medium, Foreground = Kit.Brush("Ink"), Margin = new Thickness(0, 8, 8, 8) },
            row, 0);
        Cell(new TextBlock
            { Text = $"{_session.Rows.Count:N0} ไฟล์", Foreground = Kit.Brush("Ink"), FontSize = 12, VerticalAlignment = VerticalAlignment.Center },
            row, 1);
        // Sums Bytes over every row, whatever its status, with null as 0. The footer button counts
        // only Update rows.
        Cell(new TextBlock
        {
            Text = AddinFamilies.Size(_session.Rows.Sum(x => x.Bytes.GetValueOrDefault())),
            Foreground = Kit.Brush("Ink"), FontSize = 12, FontWeight = FontWeights.Medium,
            VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 0, 16, 0)
        }, row, 2);

        stack.Children.Add(grid);
        return stack;
    }

    /// <summary>
    /// Passes the SyncAsync method group to OnlineDialog.Run and does not call Update afterwards.
    /// </summary>
    private void Sync()
    {
        OnlineDialog.Run(_session.SyncAsync);
    }
}
