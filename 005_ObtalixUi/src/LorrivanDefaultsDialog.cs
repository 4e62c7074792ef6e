using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>How this window reaches the files and the library. Both are passed in explicitly.</summary>
/// <param name="SeedFolder">The <c>Defaults/</c> folder inside the source tree (written, then the add-in is rebuilt).</param>
/// <param name="Local">The library on this machine. It is read fresh each time the window opens.</param>
public sealed record LorrivanDefaultsHost(string SeedFolder, Func<LorrivanLibrary> Local);

/// <summary>
/// Writes the local library out as the shipped defaults. It is a window of its own because it has its own state: the ticks,
/// the preview and what got written.
/// </summary>
/// <remarks>
/// Only the ticked parts are written into <see cref="LorrivanDefaultsHost.SeedFolder"/>. Existing files there are overwritten.
/// The add-in is not rebuilt here.
/// "เพิ่ม", "แก้" and "เลิกใช้" are shown separately for each part.
/// </remarks>
public static class LorrivanDefaultsDialog
{
    /// <summary>Paints the window and blocks until it closes. The library is re-read on every open.</summary>
    public static void Show(Window owner, LorrivanDefaultsHost host)
    {
        ArgumentNullException.ThrowIfNull(host);

        var glass = new GlassWindow("บันทึกเป็นค่าเริ่มต้น LORRIVAN", "เทียบคลังในเครื่องนี้กับค่าเริ่มต้นที่ฝังใน add-in",
            "M12 4v12 M7 11l5 5 5-5 M5 20h14", 720, 640) { Window = { Owner = owner } };
        var overwritten = GlassWindow.Note(string.Empty);
        var cancel = GlassWindow.SecondaryButton("ยกเลิก", isCancel: true);
        cancel.Click += (_, _) => glass.Close();
        var save = GlassWindow.PrimaryButton("บันทึกค่าเริ่มต้น");

        // Both values are assigned only inside the try; the catch always returns, so later code
        // can use them as definitely assigned.
        LorrivanLibrary local;
        IReadOnlyList<LorrivanPartReport> reports;
        try
        {
            // The local library is read once per open and kept in local; the save writes from this
            // snapshot, not from a second read.
            local = host.Local();
            reports = LorrivanDefaults.Compare(LorrivanLibrary.Shipped(), local);
        }
        catch (Exception error) when (error is IOException or InvalidOperationException or System.Data.Common.DbException)
        {
            // หมายเหตุ: ถือว่าอ่านไฟล์คลังในเครื่องไม่ได้ — ไม่มีอะไรจะเทียบหรือเขียน เหลือแค่แจ้ง
            glass.Body = new TextBlock { Text = "อ่านคลังในเครื่องไม่ได้: " + error.Message, TextWrapping = TextWrapping.Wrap };
            // With no save button in the footer, the only way out is cancel or closing the window.
            glass.SetFooter(null, cancel);
            glass.Window.ShowDialog();
            return;
        }

        var ticks = new Dictionary<LorrivanPart, CheckBox>();
        var list = new StackPanel();
        foreach (var report in reports)
        {
            // The starting tick comes from LorrivanDefaults.TickedAtFirst, so each part may open ticked
            // or unticked; RecountSave at the end then sets the button text to match.
            var tick = Kit.Check(string.Empty, LorrivanDefaults.TickedAtFirst(report));
            tick.Margin = new Thickness(0, 0, 10, 0);
            tick.Click += (_, _) => RecountSave();
            // Keyed by part, so a second report for the same part would replace the earlier
            // checkbox in the dictionary while its row stays on screen.
            ticks[report.Part] = tick;

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = report.Title, FontWeight = FontWeights.SemiBold, FontSize = 13.5 });
            text.Children.Add(new TextBlock { Text = report.Size, FontSize = 12, Foreground = Arctic.Brush("Muted") });

            var tally = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // หมายเหตุ: เท่ากัน → ไม่มี "เพิ่ม 0 แก้ 0 เลิกใช้ 0" รกตา บอกแค่ว่าไม่เปลี่ยน
            var details = new Border { Visibility = Visibility.Collapsed, Margin = new Thickness(28, 6, 0, 2) };
            if (report.Changes.Count == 0)
            {
                tally.Children.Add(Chip("ไม่เปลี่ยน", "#EEF1F5", "#6B7A8C"));
            }
            else
            {
                tally.Children.Add(Chip($"เพิ่ม {report.Added:N0}", "#E3F3E8", "#1F6B3A"));
                tally.Children.Add(Chip($"แก้ {report.Edited:N0}", "#E3ECF7", "#2563A8"));
                tally.Children.Add(Chip($"เลิกใช้ {report.Retired:N0}", "#FDE7E5", "#B42318"));
                var show = Kit.Link("ดูรายการ");
                show.Margin = new Thickness(8, 0, 0, 0);
                show.Click += (_, _) =>
                {
                    // หมายเหตุ: สร้างรายการครั้งแรกที่กดดูเท่านั้น
                    if (details.Child is null)
                    {
                        // The child is set once and kept, so later clicks only toggle visibility;
                        // the list shows the report as it was when the window opened.
                        details.Child = Changes(report);
                    }
                    details.Visibility = details.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
                };
                tally.Children.Add(show);
            }

            // หมายเหตุ: ทุก block จบด้วยเส้นคั่น — หมวดที่ไม่เปลี่ยนก็ยังต้องกั้น ไม่งั้นชนกับแถวถัดไป
            var block = new StackPanel { Margin = new Thickness(0, 8, 0, 8) };
            var border = new Border { Height = 1, Background = Arctic.Brush("Hairline") };

            var row = new DockPanel();
            // Tick and tally are docked first so the text, added last, fills the space between
            // them (LastChildFill).
            DockPanel.SetDock(tick, Dock.Left);
            row.Children.Add(tick);
            DockPanel.SetDock(tally, Dock.Right);
            row.Children.Add(tally);
            row.Children.Add(text);

            block.Children.Add(row);
            block.Children.Add(details);

            list.Children.Add(block);
            list.Children.Add(border);
        }

        // A null return means no warning; the warning box is only added when text comes back.
        var shaky = LorrivanDefaults.Warning(reports);
        if (shaky is not null)
        {
            list.Children.Add(new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(0xFD, 0xF0, 0xDC)), CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 10, 0, 0),
                Child = new TextBlock { Text = shaky, TextWrapping = TextWrapping.Wrap,
                    Foreground = new SolidColorBrush(Color.FromRgb(0x8A, 0x5A, 0x12)) },
            });
        }
        list.Children.Add(new TextBlock
        {
            Text = $"เขียนไปที่ {host.SeedFolder} · build add-in ใหม่แล้ว commit · คลังใหม่เริ่มจากค่านี้ ผู้ใช้ที่มีคลังแล้วไม่ถูกทับ",
            TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(0, 10, 0, 0),
        });

        glass.Body = new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        save.Click += (_, _) =>
        {
            // Only boxes whose IsChecked is exactly true count; a null (indeterminate) tick is
            // treated as unticked, matching the count in RecountSave.
            var driftingPart = new HashSet<LorrivanPart>(ticks.Where(t => t.Value.IsChecked == true).Select(t => t.Key));
            try
            {
                // Checked before anything is written, so a missing folder fails the whole save
                // with no partial output instead of creating a folder in the wrong place.
                if (!Directory.Exists(host.SeedFolder))
                {
                    throw new DirectoryNotFoundException("ไม่พบโฟลเดอร์ " + host.SeedFolder);
                }
                var written = LorrivanDefaults.Files(local, driftingPart);
                foreach (var (file, text) in written)
                {
                    // UTF8Encoding(false) writes no byte-order mark, so the files carry no leading
                    // BOM bytes. An existing file of the same name is replaced without asking.
                    File.WriteAllText(Path.Combine(host.SeedFolder, file), text, new System.Text.UTF8Encoding(false));
                }

                overwritten.Foreground = Arctic.Brush("Muted");
                // Keys are sorted ordinally so the file list reads the same on every run, for
                // example "a.json, b.json" no matter what order Files returned them in.
                overwritten.Text = $"เขียนแล้ว {written.Count:N0} ไฟล์ ({string.Join(", ", written.Keys.Order(StringComparer.Ordinal))}) — build ใหม่แล้ว commit";
                // Save stays off after one successful write; a tick click re-enables it through
                // RecountSave if any part is still ticked.
                save.IsEnabled = false;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Only IO and access errors are shown in the note; files written before the
                // failure stay written, so a failed save can leave the folder partly updated.
                Parts.Problem(overwritten, "บันทึกไม่ได้: " + error.Message);
            }
        };

        void RecountSave()
        {
            var count = ticks.Count(t => t.Value.IsChecked == true);
            // หมายเหตุ: 0 หมวด ไม่มีอะไรจะเขียน — ปิดปุ่มไว้
            save.Content = $"บันทึกค่าเริ่มต้น ({count} หมวด)";
            // The button text always shows the count, so it reads (0 หมวด) even when disabled.
            save.IsEnabled = count > 0;
        }

        // Runs once before showing, so the label and enabled state match the first ticks before
        // any click.
        RecountSave();
        glass.SetFooter(overwritten, cancel, save);
        glass.Window.ShowDialog();
    }

    /// <summary>One status chip.</summary>
    private static Border Chip(string text, string back, string ink)
        => new()
        {
            CornerRadius = new CornerRadius(4), Background = (Brush)new BrushConverter().ConvertFromString(back)!,
            // หมายเหตุ: ชิดกลางแถว ไม่ปล่อยให้ยืดเต็มความสูง
            Padding = new Thickness(7, 1, 7, 1), Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock { Text = text, FontSize = 11.5, Foreground = (Brush)new BrushConverter().ConvertFromString(ink)! },
        };

    /// <summary>The changed codes under one part, for the "ดูรายการ" drill-in — capped at 500 rows in a scrollable list.</summary>
    private static FrameworkElement Changes(LorrivanPartReport report)
    {
        var panel = new StackPanel();
        // หมายเหตุ: เรียงตามชนิดการเปลี่ยน แล้วค่อยเรียงรหัส
        foreach (var change in report.Changes.OrderBy(c => c.Kind).ThenBy(c => c.Code, StringComparer.Ordinal).Take(500))
        {
            // Any kind other than Added or Edited is labelled as retired.
            var label = change.Kind switch { LorrivanChangeKind.Added => "เพิ่ม", LorrivanChangeKind.Edited => "แก้", _ => "เลิกใช้" };
            var row = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 1) };
            row.Inlines.Add(new Run(change.Code + "  ") { Foreground = Arctic.Brush("Accent"), FontFamily = new FontFamily("Consolas") });
            row.Inlines.Add(new Run(change.Name));
            row.Inlines.Add(new Run($"  · {label}: {change.Detail}") { Foreground = Arctic.Brush("Muted") });
            panel.Children.Add(row);
        }
        if (report.Changes.Count > 500)
        {
            // For example, 730 changes show 500 rows and then "… อีก 230 รายการ".
            panel.Children.Add(new TextBlock { Text = $"… อีก {report.Changes.Count - 500:N0} รายการ", FontSize = 12, Foreground = Arctic.Brush("Muted") });
        }
        // หมายเหตุ: MaxHeight แทน fixed height — รายการสั้นก็สั้นลงเอง
        return new ScrollViewer { Content = panel, MaxHeight = 220, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    }
}
