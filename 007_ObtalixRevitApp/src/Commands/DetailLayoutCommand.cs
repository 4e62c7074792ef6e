/*
 * Runs the Detail Layout command on an open project model. It builds a list of title block keys
 * from the loaded title block types plus any paper families that have no loaded type, and collects
 * the model's view templates. It then shows a modal dialog that measures a key's outline in
 * millimetres when first asked and caches the result. Loaded types are measured by opening their
 * family for editing and reading its curve lines and filled-region edges. Unloaded paper families
 * get a rectangle inset 15 mm from each paper edge.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Revit.App.Online;
using Obtalix.Core.Rebar;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

[Transaction(TransactionMode.Manual), Regeneration(RegenerationOption.Manual)]
public sealed class DetailLayoutCommand : CommandBase
{
    protected override string CommandName => "Detail Layout";

    public static string Folder => DetailLayout.Folder(PurchaseFileStore.ConfiguredRoot());

    protected override Result Run(ExternalCommandData commandData)
    {
        var uiDocument = commandData.Application.ActiveUIDocument;
        var document = uiDocument?.Document;
        // A missing active document and an open family document are both cancelled here, before
        // any collector runs.
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        var symbols = TitleBlocks(document);
        // Keys have the form "family : type", and when several symbols share one key only the
        // first is kept.
        var keys = symbols.Keys.ToList();

        foreach (var paper in FrSheet.Papers)
        {
            // Keys begin with the family name, so a loaded type such as "A1 : Standard" keeps the
            // bare paper family "A1" out of the list.
            if (!keys.Any(key => key.StartsWith(paper.Family, StringComparison.Ordinal)))
                keys.Add(paper.Family);
        }

        var shapes = new Dictionary<string, DlTitleBlock>();
        // template ของ view ที่มีในโมเดล
        var views = new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>()
            .Where(v => v.IsTemplate)
            .Select(v => (Name: v.Name, Type: v.ViewType.ToString()))
            .ToList();

        // The callback measures each key at most once per dialog, and a null result is cached as
        // well, so a failed measurement is not retried.
        new DetailLayoutWindow(keys,
                key => shapes.TryGetValue(key, out var shape) ? shape : shapes[key] = Measure(document, symbols, key),
                Folder, DlWork.Footing, commandData.Application.MainWindowHandle, views)
            .Window.ShowDialog();
        return Result.Succeeded;
    }

    /// <summary>
    /// ประเภทกรอบในโมเดล — คีย์คือ "ชื่อ family : ชื่อประเภท"
    /// </summary>
    public static Dictionary<string, FamilySymbol> TitleBlocks(Document document)
        => new FilteredElementCollector(document)
            .OfCategory(BuiltInCategory.OST_TitleBlocks)
            .OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .GroupBy(symbol => $"{symbol.FamilyName} : {symbol.Name}")
            .ToDictionary(group => group.Key, group => group.First());

    /// <summary>
    /// ขนาดและ border ของกรอบนั้น (มม.) — เปิด family มาวัดแล้วปิด
    /// </summary>
    internal static DlTitleBlock? Measure(Document document, Dictionary<string, FamilySymbol> symbols, string key)
    {
        // ยังไม่มี symbol ในโมเดล — ใช้ขนาดกระดาษ เว้นขอบรอบด้าน
        if (!symbols.TryGetValue(key, out var symbol))
        {
            // A key that is neither loaded nor a paper family yields null.
            if (FrSheet.Papers.FirstOrDefault(p => p.Family == key) is not { } paper) return null;
            const double margin = 15;
            var (w, h) = (paper.WidthMm, paper.HeightMm);
            // For a 297 × 210 paper the four segments run clockwise around (15,15)–(282,195).
            return new DlTitleBlock(key, w, h,
            [
                (margin, margin, w - margin, margin),
                (w - margin, margin, w - margin, h - margin),
                (w - margin, h - margin, margin, h - margin),
                (margin, h - margin, margin, margin),
            ]);
        }
        Document? family = null;
        try
        {
            // EditFamily opens a separate family document, and the finally block closes it on
            // every exit path.
            family = document.EditFamily(symbol.Family);
            var lines = new List<(double X0, double Y0, double X1, double Y1)>();

            foreach (var line in new FilteredElementCollector(family).OfClass(typeof(CurveElement)).Cast<CurveElement>())
            {
                if (line.GeometryCurve is { } curve) Add(curve, lines);
            }

            // เส้นขอบของ filled region ก็นับเป็น border
            foreach (var region in new FilteredElementCollector(family).OfClass(typeof(FilledRegion)).Cast<FilledRegion>())
            {
                foreach (var loop in region.GetBoundaries())
                    foreach (var curve in loop) Add(curve, lines);
            }
            // A family with no curves or region edges has no measurable outline.
            if (lines.Count == 0) return null;

            // Every segment is shifted by the minimum corner, so the bounding box starts at (0,0);
            // for example, x values spanning −10 to 400 give a width of 410.
            var (x0, y0) = (lines.Min(l => Math.Min(l.X0, l.X1)), lines.Min(l => Math.Min(l.Y0, l.Y1)));
            var (x1, y1) = (lines.Max(l => Math.Max(l.X0, l.X1)), lines.Max(l => Math.Max(l.Y0, l.Y1)));
            return new DlTitleBlock(key, x1 - x0, y1 - y0,
                lines.Select(l => (l.X0 - x0, l.Y0 - y0, l.X1 - x0, l.Y1 - y0)).ToList());
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException)
        {
            // Revit API failures, such as a family that cannot be opened for editing, make the
            // result null.
            return null;
        }
        finally
        {
            // Passing false discards the opened family without saving.
            family?.Close(false);
        }
    }

    private static void Add(Curve c, List<(double, double, double, double)> into)
    {
        // แบ่งโค้งเป็นท่อนตรง
        var points = c is Line ? (IList<XYZ>)[c.GetEndPoint(0), c.GetEndPoint(1)] : c.Tessellate();
        for (var i = 1; i < points.Count; i++)
            into.Add((Mm(points[i - 1].X), Mm(points[i - 1].Y), Mm(points[i].X), Mm(points[i].Y)));
    }

    /// <summary>
    /// Revit stores lengths internally in feet, so every coordinate is converted to millimetres
    /// here.
    /// </summary>
    private static double Mm(double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);
}
