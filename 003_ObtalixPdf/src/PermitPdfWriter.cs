/*
 * Fills an official PDF form template with text and tick marks, then saves the result to a
 * separate path. Write opens the template for modification and groups plan items by their 1-based
 * page. Each page gets one XGraphics, released before the next page is handled. Text is laid out
 * with WPF FormattedText in the bold face loaded from the Fonts folder. The glyphs are flattened
 * into polygons and filled in the ink colour. Box Y values are subtracted from the page height to
 * convert them into XGraphics' top-down coordinates.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using Obtalix.Core.Permits;
using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using PDFDocument = PdfSharp.Pdf.PdfDocument;
using XColor = PdfSharp.Drawing.XColor;
using XFillMode = PdfSharp.Drawing.XFillMode;
using XGraphics = PdfSharp.Drawing.XGraphics;
using XPen = PdfSharp.Drawing.XPen;
using XPoint = PdfSharp.Drawing.XPoint;
using XSolidBrush = PdfSharp.Drawing.XSolidBrush;

namespace Obtalix.Pdf;

/// <summary>
/// Draws filling into official form templates.
/// Text is <b>outlined</b> — every glyph becomes a vector path filled at its exact
/// position. The text layer is ignored (no font matching, no bold simulation, no
/// fallback) and nothing about the result can depend on the reader's machine.
/// </summary>
public sealed class PermitPdfWriter
{
    /// <summary>Minimum text size in points.</summary>
    public const double MinSize = 9.0;

    /// <summary>
    /// The same colour fills text and strokes the ticks.
    /// </summary>
    private static readonly XColor Ink = XColor.FromArgb(27, 63, 143);

    private readonly string _formsDirectory;
    /// <summary>
    /// The Uri ends with a separator so it acts as a folder base, and "./#..." resolves the font
    /// family inside that folder.
    /// </summary>
    private readonly Typeface _typeface;

    public PermitPdfWriter(string baseDirectory)
    {
        _formsDirectory = Path.Combine(baseDirectory, "Forms");
        _typeface = new Typeface(
            new FontFamily(new Uri(Path.Combine(baseDirectory, "Fonts") + Path.DirectorySeparatorChar), "./#TH Sarabun New"),
            FontStyles.Normal,
            FontWeights.Bold,
            FontStretches.Normal);
    }

    public string TemplatePath(FormTemplate form) => Path.Combine(_formsDirectory, form.TemplateFile);

    /// <summary>Write the filling into the template and save to <paramref name="outputPath"/>.</summary>
    public void Write(FormTemplate form, IReadOnlyList<FillItem> plan, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(form);
        ArgumentNullException.ThrowIfNull(plan);

        using PDFDocument document = PdfReader.Open(TemplatePath(form), PdfDocumentOpenMode.Modify);
        var ink = new XSolidBrush(Ink);
        var ticks = new XPen(Ink, 1.4) { LineCap = XLineCap.Round, LineJoin = XLineJoin.Round };

        // Grouping lets each page share one XGraphics. Slot.Page is 1-based, hence the - 1 below.
        foreach (var byPage in plan.GroupBy(i => i.Slot.Page))
        {
            PdfSharp.Pdf.PdfPage page = document.Pages[byPage.Key - 1];
            double pageHeight = page.Height.Point;

            XGraphics gfx = XGraphics.FromPdfPage(page);
            try
            {
                foreach (FillItem item in byPage)
                {
                    var slot = item.Slot;
                    // Check slots draw a tick only when Checked and never draw text. Empty text is
                    // skipped before any measuring.
                    if (slot.Kind == SlotKind.Check)
                    {
                        if (item.Checked) DrawTick(gfx, ticks, slot.Box, pageHeight);
                        continue;
                    }
                    if (item.Text.Length == 0)
                        continue;
                    DrawText(gfx, ink, item.Text, slot.Box, pageHeight, form.FontSize);
                }
            }
            finally
            {
                gfx?.Dispose();
            }
        }

        document.Save(outputPath);
    }

    // ---------------------------------------------------------------- text

    private void DrawText(XGraphics gfx, XBrush brush, string text, PdfBox box, double pageHeight, double baseSize)
    {
        // Leaves 3 points of padding on each side. For example, a 100-point box leaves 94 points.
        double availableWidth = box.Width - (2 * 3d);
        // The text is measured at the form's base size. That width goes to TextFit.SizeFor with
        // the available width and MinSize, and the text is formatted again at the returned size.
        double size = TextFit.SizeFor(
            Format(text, baseSize).WidthIncludingTrailingWhitespace, baseSize, availableWidth, MinSize);
        FormattedText formatted = Format(text, size);

        double width = formatted.WidthIncludingTrailingWhitespace;
        // Boxes narrower than 90 points centre text that fits. For example, a 60-point box with
        // 40-point text gives x = X1 + 10. Other text starts 3 points in from the left.
        double x = box.Width < 90 && width < availableWidth
            ? box.X1 + ((box.Width - width) / 2)
            : box.X1 + 3;
        // Visual centre of the line.
        double y = pageHeight - box.Y1 - 7.5;
        // Subtracting Baseline puts the baseline at y. Flattening with a 0.02 absolute tolerance
        // turns glyph curves into straight segments.
        PathGeometry outline = formatted
            .BuildGeometry(new Point(x, y - formatted.Baseline))
            .GetFlattenedPathGeometry(0.02, ToleranceType.Absolute);

        // Keeps the glyph geometry's fill rule so counters, such as the hole in "o", stay open.
        var path = new XGraphicsPath { FillMode = outline.FillRule == FillRule.Nonzero ? XFillMode.Winding : XFillMode.Alternate };
        foreach (PathFigure figure in outline.Figures)
        {
            List<XPoint> pts = [new XPoint(figure.StartPoint.X, figure.StartPoint.Y)];
            foreach (PathSegment segment in figure.Segments)
                if (segment is PolyLineSegment poly) pts.AddRange(poly.Points.Select(p => new XPoint(p.X, p.Y)));
                else if (segment is LineSegment line) pts.Add(new XPoint(line.Point.X, line.Point.Y));
            // A figure with two or fewer points encloses no area, so it is skipped.
            if (pts.Count > 2) { path.AddPolygon(pts.ToArray()); path.CloseFigure(); }
        }
        gfx.DrawPath(brush, path);
    }

    /// <summary>
    /// Only the geometry of this text is used, so the brush is never painted. pixelsPerDip is 1.0,
    /// so sizes are in points.
    /// </summary>
    private FormattedText Format(string text, double size) => new(
        text, new CultureInfo("th-TH"), FlowDirection.LeftToRight, _typeface, size, Brushes.Black, 1.0);

    private static void DrawTick(XGraphics gfx, XPen pen, PdfBox box, double pageHeight)
    {
        // The tick sits in the largest square centred in the box. For example, a 12×10 box gives s
        // = 10 and left = X1 + 1.
        double s = Math.Min(box.Width, box.Height);
        double left = box.X1 + ((box.Width - s) / 2);
        double bottom = pageHeight - box.Y2 + ((box.Height - s) / 2);
        gfx.DrawLines(pen,
        [
            new XPoint(left + (s * 0.18), bottom + (s * 0.52)),
            new XPoint(left + (s * 0.42), bottom + (s * 0.78)),
            new XPoint(left + (s * 0.86), bottom + (s * 0.14)),
        ]);
    }
}
