/*
 * Turns SVG-style path strings drawn on a 24×24 grid into either a live WPF Path or a frozen
 * bitmap. Shape scales the geometry and the stroke width separately by size/24. Bitmap instead
 * pushes one scale onto a drawing context, which scales the geometry and the pen together, and
 * renders at 192 dpi. Both use round caps and joins, so the same string looks alike in either
 * form. Nothing is cached: each call parses the string again, so any of the constants below, or
 * any other path data, can be passed in.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;

namespace Obtalix.Ui.Theme;

/// <summary>
/// ชุดไอคอน "เรขาคณิตแบบเรียบ" — เก็บเป็น path data บน grid 24×24 ทั้งหมด
/// เลือกใช้แบบ <see cref="Shape"/> (Path ขนาด 24 px scale ตาม Width/Height)
/// หรือ <see cref="Bitmap"/> (RenderTargetBitmap สำหรับ ribbon)
/// </summary>
public static class Icons
{
    // # ProjectInfo
    public const string ProjectInfo = "M5 3h14v18H5z M9 8h6 M9 12h6 M9 16h3";
    // # Library
    public const string Library = "M3 8h18v12H3z M5 4h14v4 M9 13h6";
    // # Sheets
    public const string Sheets = "M6 3h8l4 4v14H6z M14 3v4h4 M12 11v6 M9 14h6";
    // # Export
    public const string Export = "M12 15V3 M8 7l4-4 4 4 M4 13v7h16v-7";
    // # ExportCad
    public const string ExportCad = "M3 4h7v10H3z M6 7h7v10H6z M14 12h3 M16 10l2 2-2 2 M18 5h4v15h-4z";
    // # Revise
    public const string Revise = "M7 18a4 4 0 0 1-.6-7.95A5.5 5.5 0 0 1 17 8.5a4.5 4.5 0 0 1 .5 9.5z M10 14l2 2 3-4";
    // # Tag
    public const string Tag = "M3 12V4h8l10 10-8 8z M7.5 7.5h.01";
    // # Dimension
    public const string Dimension = "M4 6v12 M20 6v12 M4 12h16 M7 9l-3 3 3 3 M17 9l3 3-3 3";
    // # GridLevel
    public const string GridLevel = "M7 7v14 M17 7v14 M3 11h18 M3 17h18 M7 1.5a2.5 2.5 0 1 0 .01 0z M17 1.5a2.5 2.5 0 1 0 .01 0z";
    // # Setup
    public const string Setup = "M12 8.5a3.5 3.5 0 1 0 0 7a3.5 3.5 0 1 0 0-7z M10.5 2h3l.5 2.6 2.2.9 2.2-1.5 2.1 2.1-1.5 2.2.9 2.2 2.6.5v3l-2.6.5-.9 2.2 1.5 2.2-2.1 2.1-2.2-1.5-2.2.9-.5 2.6h-3l-.5-2.6-2.2-.9-2.2 1.5-2.1-2.1 1.5-2.2-.9-2.2L2 13.5v-3l2.6-.5.9-2.2L4 5.6l2.1-2.1 2.2 1.5 2.2-.9z";
    // # WallTie
    public const string WallTie = "M3 7l18-4v14L3 21z M6 6.4v13.9 M17.5 3.8v13.9 M6 10l11.5-2.5 M6 15l11.5-2.5 M8.5 10.8l6.5-1.4v3l-6.5 1.4z";
    // # DoorWindowLegend
    public const string DoorWindowLegend = "M3 5h18v16H3z M6 8h5v10H6z M8.5 8v10 M14 8h4v4h-4z M14 15h4 M14 18h3";
    // # VicinityMap
    public const string VicinityMap = "M3 6l6-2 6 2 6-2v14l-6 2-6-2-6 2z M9 4v14 M15 6v14";
    // # SitePlan
    public const string SitePlan = "M3 17l5-11 12 2 1 12z M12 9.5a2 2 0 1 0 .01 0z";
    // # Online
    public const string Online = "M11 3a8 8 0 1 0 0.01 0z M3 11h16 M11 3c-3 3.6-3 12.4 0 16 M11 3c3 3.6 3 12.4 0 16 M14 17l4.5-2.2 4.5 2.2v4.6L18.5 24 14 21.6z M14 17l4.5 2.2 4.5-2.2 M18.5 19.2V24";
    // # Course
    public const string Course = "M3 5h18v14H3z M10 9l5 3-5 3z";

    // # TypeMarkColorizer
    public const string TypeMarkColorizer = "M4 5h6v16H4z M4 13h6 M14.5 13.5l6-6a1.5 1.5 0 0 0-2.1-2.1l-6 6 M12.4 11.4c-1.9.3-2.1 2.5-3.1 3.1 1.9.8 4.4.3 5.2-1z";
    // # Information
    public const string Information = "M3 12V4h8l10 10-8 8z M7.5 7.5h.01 M11 11.5v4 M11 9h.01";
    // # Pencil
    public const string Pencil = "M4 20h4L19 9l-4-4L4 16z M14 6l4 4";
    // # Layers
    public const string Layers = "M12 3l9 5-9 5-9-5z M3 13l9 5 9-5";

    // # AutoWiring
    public const string AutoWiring = "M5 7a2.5 2.5 0 1 0 .01 0z M5 17a2.5 2.5 0 1 0 .01 0z M7.5 9.5H12V5h5 M7.5 17H14V9h3 M17 3h5v8h-5z";
    // # Cleanup
    public const string Cleanup = "M4 3h9l3 3v8 M4 3v18h7 M7 8h6 M7 11h4 M20.5 12.5l-6 6 M13 17l-2.5 4.5 4.5-2.5z";
    // # PermitDocs
    public const string PermitDocs = "M4 3h10l4 4v6 M4 3v18h8 M14 3v4h4 M7 9h7 M7 12h5 M17.5 14.5a3.5 3.5 0 1 0 .01 0z M16 18l1.2 1.2 2-2.2";
    // # Feedback
    public const string Feedback = "M3 4h12v9H8l-4 3v-3H3z M9 10h12v8h-2v3l-3-3H9z";

    // # FamilyList
    public const string FamilyList = "M4 4h16v16H4z M4 9h16 M4 14h16 M10 9v11";
    // # Recipe
    public const string Recipe = "M6 3h9l4 4v14H6z M14 3v5h5 M9 12h2 M13 12h3 M9 16h2 M13 16h3";

    // # Readiness
    public const string Readiness = "M4 20V9l8-5 8 5v11z M9 20v-6h6v6 M15.5 9.5l-4 4-2-2";
    // # Quantity
    public const string Quantity = "M4 9l8-4 8 4v8l-8 4-8-4z M4 9l8 4 8-4 M12 13v8 M3 19l7 3.5 M21 11v6";
    // # ScanModel
    public const string ScanModel = "M3 8V3h5 M16 3h5v5 M21 16v5h-5 M8 21H3v-5 M8 8l4-2 4 2v8l-4 2-4-2z M3 12h18";
    // # Boq
    public const string Boq = "M5 3h10l4 4v14H5z M15 3v4h4 M8 11h8 M8 14h8 M8 17h5";
    // # Wbs
    public const string Wbs = "M4 5h6 M4 12h6 M4 19h6 M10 5v14 M14 12h6 M14 5h6 M14 19h6";


    // # Cost
    public const string Cost = "M12 3a9 9 0 1 0 .01 0z M9 9h4a2 2 0 0 1 0 4H9V8 M9 13h5a2 2 0 0 1 0 4H9z M11 6v2 M11 17v2";

    // # Plus
    public const string Plus = "M12 5v14 M5 12h14";
    // # Trash
    public const string Trash = "M5 7h14 M10 7V4h4v3 M7 7l1 13h8l1-13";
    // # Refresh
    public const string Refresh = "M20 11a8 8 0 0 0-14.6-4.5 M4 4v3.5h3.5 M4 13a8 8 0 0 0 14.6 4.5 M20 20v-3.5h-3.5";
    // # Restore
    public const string Restore = "M4 12a8 8 0 1 0 2.3-5.7 M4 4v4h4";
    // # ChevronRight
    public const string ChevronRight = "M9 6l6 6-6 6";
    // # ChevronDown
    public const string ChevronDown = "M6 9l6 6 6-6";
    // # Upload
    public const string Upload = "M12 16V4 M7 9l5-5 5 5 M5 20h14";
    // # Download
    public const string Download = "M12 4v12 M7 11l5 5 5-5 M5 20h14";
    // # Close
    public const string Close = "M6 6l12 12 M18 6L6 18";
    // # Minimise
    public const string Minimise = "M6 12h12";
    // # Maximise
    public const string Maximise = "M6 6h12v12H6z";
    // # Check
    public const string Check = "M5 12.5l4.5 4.5L19 7.5";

    // # CircleCheck
    public const string CircleCheck = "M12 3a9 9 0 1 0 0.01 0z M8 12l3 3 5-6";
    // # CircleHelp
    public const string CircleHelp = "M12 3a9 9 0 1 0 0.01 0z M9.5 9.5a2.5 2.5 0 1 1 3.5 2.3c-.6.3-1 .8-1 1.5V14 M12 17h.01";
    // # CheckDouble
    public const string CheckDouble = "M3 12.5l4 4L16 7 M9.5 16.5l1.5 1.5L21 8";
    // # Warning
    public const string Warning = "M12 3l10 18H2z M12 10v5 M12 18h.01";
    // # Failed
    public const string Failed = "M12 3a9 9 0 1 0 0.01 0z M9 9l6 6 M15 9l-6 6";
    // # Info
    public const string Info = "M12 3a9 9 0 1 0 0.01 0z M12 11v6 M12 7.5h.01";
    // # Copy
    public const string Copy = "M9 9h11v11H9z M5 15H4V4h11v1";
    // # Search
    public const string Search = "M11 4a7 7 0 1 0 0.01 0z M20 20l-4-4";

    // # Eye
    public const string Eye = "M2 12c2.5-4.7 6-7 10-7s7.5 2.3 10 7c-2.5 4.7-6 7-10 7s-7.5-2.3-10-7z M12 9a3 3 0 1 0 0.01 0z";
    // # EyeOff
    public const string EyeOff = "M2 12c2.5-4.7 6-7 10-7s7.5 2.3 10 7c-2.5 4.7-6 7-10 7s-7.5-2.3-10-7z M3 3l18 18";
    // # Power
    public const string Power = "M12 3v8 M6.3 7.3a8 8 0 1 0 11.4 0";
    // # Lock
    public const string Lock = "M5 11h14v10H5z M8 11V7a4 4 0 0 1 8 0v4";
    // # Hourglass
    public const string Hourglass = "M7 3h10 M7 21h10 M8 3c0 5 8 5 8 9s-8 4-8 9 M16 3c0 5-8 5-8 9s8 4 8 9";
    // # Target
    public const string Target = "M12 5a7 7 0 1 0 0.01 0z M12 2v4 M12 18v4 M2 12h4 M18 12h4";
    /// <summary>ลากเส้น path ของไอคอน (บน grid 24×24) เป็น Shape ตาม stroke style ของ Arctic</summary>
    public static System.Windows.Shapes.Path Shape(string data, double size, Brush stroke, double thickness = 1.6)
    {
        // The transform set next is applied to a clone, so it belongs to this call's geometry
        // alone and is not shared with other parses of the same string.
        var geometry = Geometry.Parse(data).Clone();
        // Maps grid units to device-independent units. For example, with size 16 the factor is
        // 0.667, so the grid corner (24,24) lands at (16,16).
        geometry.Transform = new ScaleTransform(size / 24, size / 24);
        var path = new Path { Data = geometry };
        path.Stroke = stroke;
        // A Geometry.Transform moves only the outline and does not widen the stroke, so the
        // thickness is scaled here by hand. The default 1.6 at size 16 gives about 1.07, and at
        // size 24 it stays 1.6.
        path.StrokeThickness = thickness * size / 24;
        path.StrokeStartLineCap = path.StrokeEndLineCap = PenLineCap.Round;
        path.StrokeLineJoin = PenLineJoin.Round;
        // With Stretch.None the ScaleTransform is the only scaling, and the grid origin stays at
        // the element's top-left. Any other stretch would refit the geometry to its own bounds and
        // shift icons that do not fill the grid.
        path.Width = path.Height = size;
        path.Stretch = Stretch.None;
        // Aligns the rendered stroke to device pixels, which keeps thin strokes at small sizes
        // from blurring across two pixel rows.
        path.SnapsToDevicePixels = true;
        return path;
    }

    /// <summary>เรนเดอร์เป็น BitmapSource (สีขาว หรือ color ที่กำหนด) — # Ribbon (KhLargeButton)</summary>
    public static BitmapSource Bitmap(string data, int size, System.Windows.Media.Color color, double thickness = 1.6)
    {
        // The bitmap is rendered at twice the 96 dpi baseline, so it stays sharp on high-DPI
        // displays while still laying out at size device-independent units.
        const int dpi = 192;
        // Integer arithmetic, so pixelSize is always exactly 2 × size. For example, size 32 gives
        // a 64×64 bitmap.
        int pixelSize = size * dpi / 96;
        // This geometry is not cloned or transformed, because the scale goes onto the drawing
        // context further down.
        var geometry = Geometry.Parse(data);
        // # paths here are 24×24 grid — scale by (size/24)
        var pen = new Pen(new SolidColorBrush(color), thickness)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        // Freezing makes the pen immutable and lets WPF skip change tracking while the visual is
        // drawn.
        pen.Freeze();
        // Uses 24.0 because size is an int, and size/24 would truncate. For example, 16/24 would
        // become 0 and nothing would be drawn.
        double scale = size / 24.0;
        var visual = new DrawingVisual();
        // Drawing is committed to the visual only when the context is disposed, so the using block
        // must close before Render is called.
        using (var dc = visual.RenderOpen())
        {
            // Unlike in Shape, this transform also scales the pen. Thickness 1.6 at size 32
            // becomes about 2.13 device-independent units, or about 4.3 pixels at 192 dpi, which
            // matches Shape's proportion.
            dc.PushTransform(new ScaleTransform(scale, scale));
            dc.DrawGeometry(null, pen, geometry);
        }
        // Pbgra32 keeps an alpha channel, so every pixel the geometry does not touch stays
        // transparent.
        var bitmap = new RenderTargetBitmap(pixelSize, pixelSize, dpi, dpi, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        // A frozen bitmap cannot change afterwards and can be handed to other threads or shared
        // between buttons.
        bitmap.Freeze();
        return bitmap;
    }
}
