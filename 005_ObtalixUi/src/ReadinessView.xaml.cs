/*
 * Defines what the readiness page needs from its host, a set of shared drawing helpers, and the
 * host record for the rebar bend table. The helpers turn a fraction into a rounded percent label,
 * a readiness status into a coloured chip, and a fraction into a progress ring. The ring draws a
 * grey track circle, then an arc over it, then a centred label. Its label and its accessibility
 * name both come from Percent. Colours are fetched by key through Arctic.Brush.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Online;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>สิ่งที่เพจต้องใช้นอก Revit — โหลดรายการต่อโหมด โค้ด และการให้โค้ด จาก Host.cs</summary>
public sealed record ReadinessHost(
    /// <summary>Model ที่กำลัง Active — โชว์ใน toolbar เพื่อยืนยันว่าจะไล่กับไฟล์ใด</summary>
    string ModelName,
    /// <summary>อ่านสรุปต่อโหมดจากโมเดล</summary>
    Action<Action<ModelSnapshot>> ReadModel,
    /// <summary>เลือกใน Revit แล้วซูม</summary>
    Action<IReadOnlyList<string>, Action<int>> SelectInModel,
    /// <summary>กลุ่ม → หมวด BIC — <c>null</c> = ยังดูไม่ได้</summary>
    Func<string, long?> CategoryId,
    IAiCredit? Ai = null,
    /// <summary>โค้ด AI</summary>
    Func<IReadOnlyDictionary<string, AiCode>>? LoadAi = null,
    Action<IReadOnlyDictionary<string, AiCode>>? SaveAi = null,
    /// <summary>ให้โค้ดกับชิ้นงานในโมเดล</summary>
    Action<IReadOnlyList<CodeWrite>, string, Action<CodeWriteResult>>? WriteCodes = null);

/// <summary>ชิ้นส่วนหน้าตาที่ใช้ร่วมกันในเพจความพร้อม</summary>
internal static class ReadinessParts
{
    /// <summary>
    /// Share is a fraction, and the format rounds to whole percent, so 0.456 gives "46%". Invariant
    /// culture keeps the digits independent of the user's locale.
    /// </summary>
    public static string Percent(double share) => (share * 100).ToString("0", CultureInfo.InvariantCulture) + "%";

    /// <summary>สถานะของโหมด (ดู ReadinessSheet.StatusText)</summary>
    public static FrameworkElement Chip(TypeStatus s)
    {
        // Each status maps to a pair of brush keys, text then background. Any status other than
        // the three listed falls through to the Danger pair.
        var (fg, bg) = s switch
        {
            TypeStatus.Ready => ("Success", "SuccessSoft"),
            TypeStatus.NoWbs => ("Accent", "Soft"),
            TypeStatus.Guess => ("Warning", "WarningSoft"),
            _ => ("Danger", "DangerSoft"),
        };
        return new Border
        {
            Background = Arctic.Brush(bg),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8, 1, 8, 2),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new TextBlock
            {
                Text = ReadinessSheet.StatusText(s),
                FontSize = 11.5,
                Foreground = Arctic.Brush(fg),
            },
        };
    }

    /// <summary>วงแหวนความพร้อม พร้อมเปอร์เซ็นต์ตรงกลาง</summary>
    public static FrameworkElement Ring(double share, double size, bool caption = true)
    {
        // The stroke width is 11% of the size but never under 4. For size 100: thickness 11,
        // radius 44.5, center 50.
        double thickness = Math.Max(4, size * 0.11);
        // The radius runs to the middle of the arc's stroke, so its outer edge reaches exactly
        // size / 2 and stays inside the grid.
        double radius = (size - thickness) / 2;
        double center = size / 2;

        var grid = new Grid { Width = size, Height = size };
        grid.Children.Add(new System.Windows.Shapes.Ellipse
        {
            Width = size - thickness,
            Height = size - thickness,
            Stroke = Arctic.Brush("Hairline"),
            StrokeThickness = thickness,
        });

        // The share is capped just below a full turn because an arc whose end equals its start
        // draws nothing in WPF. A negative share is raised to 0.
        double sweep = Math.Clamp(share, 0.0, 0.9999) * 2 * Math.PI;
        // At zero or below, only the track circle is shown.
        if (share > 0)
        {
            // Angles run clockwise from twelve o'clock, and y grows downward. For share 0.25 with
            // size 100, the end point is (94.5, 50).
            var end = new Point(center + radius * Math.Sin(sweep), center - radius * Math.Cos(sweep));
            var figure = new PathFigure { StartPoint = new Point(center, center - radius) };
            // The large-arc flag is set past half a turn; otherwise WPF would take the shorter
            // arc.
            figure.Segments.Add(new ArcSegment(end, new Size(radius, radius), 0,
                sweep > Math.PI, SweepDirection.Clockwise, isStroked: true));
            // A share of 0.9 or more is Success, from 0.5 up to 0.9 is Accent, and anything lower
            // is Warning.
            grid.Children.Add(new System.Windows.Shapes.Path
            {
                Data = new PathGeometry([figure]),
                Stroke = Arctic.Brush(share >= 0.9 ? "Success" : share >= 0.5 ? "Accent" : "Warning"),
                StrokeThickness = thickness,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
            });
        }

        // The label panel is added after the arcs, so it sits on top, centred.
        var text = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock
        {
            Text = Percent(share),
            FontSize = size * 0.22,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
        });
        if (caption)
            text.Children.Add(new TextBlock
            {
                Text = "พร้อม",
                FontSize = 11,
                Foreground = Arctic.Brush("Muted"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            });
        grid.Children.Add(text);

        // Screen readers get the percent whether or not the caption is shown.
        AutomationProperties.SetName(grid, "พร้อม " + Percent(share));
        return grid;
    }
}

/// <summary>
/// Host ของตารางการดัดเหล็ก — Apply ใช้ตารางที่แก้แล้ว, SaveDefault บันทึกเป็นค่าเริ่มต้น</summary>
public sealed record RebarBendHost(
    RebarBendTable Table,
    Action<RebarBendTable> Apply,
    Func<RebarBendTable, bool> SaveDefault);
