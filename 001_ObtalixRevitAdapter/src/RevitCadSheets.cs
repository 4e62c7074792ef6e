using Autodesk.Revit.DB;
using Obtalix.Core.CadSet;
using Obtalix.Core.Export;

namespace Obtalix.Revit.Adapter
{
    // The sheets' plates read out of a Revit document, each as the sheet's own size in drawing
    // millimetres and the main scale of the views it carries.
    public static class RevitCadSheets
    {
        private const double MillimetresPerFoot = 304.8;

        // The plates of the given sheets, in their order, a sheet with no stable identity left
        // out; the main scale comes from the views the sheet carries.
        public static IReadOnlyList<CadSheet> Read(Document document, IReadOnlyList<ExportSheet> sheets)
        {
            ArgumentNullException.ThrowIfNull(document);
            ArgumentNullException.ThrowIfNull(sheets);

            // The sheets are keyed by global id with ordinal comparison. If two sheets gave the
            // same id, ToDictionary would throw.
            var byIdentity = new FilteredElementCollector(document)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Select(sheet => new { GlobalId = TryGlobalId(document, sheet), Sheet = sheet })
                .Where(sheet => sheet.GlobalId is not null)
                .ToDictionary(sheet => sheet.GlobalId!, sheet => sheet.Sheet, StringComparer.Ordinal);

            var plates = new List<CadSheet>(sheets.Count);
            foreach (var sheet in sheets)
            {
                // An export sheet whose identity no longer matches any sheet in the document is
                // skipped, so the result can be shorter than the input.
                if (!byIdentity.TryGetValue(sheet.GlobalId, out var revitSheet))
                {
                    continue;
                }

                // The sheet's own outline, in sheet feet.
                var crop = revitSheet.Outline;
                // The outline is in feet and 304.8 mm make a foot, so a sheet 2.7559 feet wide
                // comes to about 840 mm.
                var width = (crop.Max.U - crop.Min.U) * MillimetresPerFoot;
                var height = (crop.Max.V - crop.Min.V) * MillimetresPerFoot;

                plates.Add(new CadSheet(sheet, width, height, MainScale(document, revitSheet)));
            }

            return plates;
        }

        // The main scale of the views a sheet carries, by the placing area of its viewports.
        private static int MainScale(Document document, ViewSheet sheet)
        {
            var placements = new List<(double Area, int Scale)>();
            foreach (var viewportId in sheet.GetAllViewports())
            {
                if (document.GetElement(viewportId) is not Viewport viewport
                    || document.GetElement(viewport.ViewId) is not View view)
                {
                    continue;
                }

                var box = viewport.GetBoxOutline();
                // The area is taken in the sheet's own units; it is used only to weigh the
                // viewports against each other, so the unit does not matter.
                var area = (box.MaximumPoint.X - box.MinimumPoint.X)
                    * (box.MaximumPoint.Y - box.MinimumPoint.Y);
                var scale = 0;
                try
                {
                    // A scale of zero stands for a view with no scale, and such a placement is
                    // still passed on with its area.
                    scale = view.Scale;
                }
                catch (Exception)
                {
                    // A view kind that carries no scale reads as zero.
                }

                placements.Add((area, scale));
            }

            return SheetScale.Main(placements);
        }

        private static string? TryGlobalId(Document document, Element element)
        {
            try
            {
                return GlobalIds.Of(document, element);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
