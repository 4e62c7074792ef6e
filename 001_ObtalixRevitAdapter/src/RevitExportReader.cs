using Autodesk.Revit.DB;
using Obtalix.Core.Export;

namespace Obtalix.Revit.Adapter
{
    // The Revit-dependent half of the export dialog's input: the sheets a document carries and
    // the DWG export setups it holds. Every use of the Revit API lives here; the dialog sits above
    // the Revit line and can be tested on its own.
    public sealed class RevitExportReader
    {
        private readonly Document _document;

        public RevitExportReader(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        // The project's name, the first name the export's paths are built from. Read at the read
        // step, so the dialog holds the answer on its own; empty when the file carries none.
        public string ProjectName => _document.ProjectInformation?.Name ?? string.Empty;

        // The document's title, the part of a saved model's file name worth offering when a
        // project gives the files none.
        public string DocumentTitle => _document.Title;

        // The concrete sheets: every sheet that is not a placeholder and not itself a template,
        // ordered by sheet number and then by the document's stored sheet order. A sheet with no
        // stable identity carries no record and is left out of the choice.
        public IReadOnlyList<ExportSheet> Sheets()
        {
            var sheets = new FilteredElementCollector(_document)
                .OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>()
                .Where(sheet => !sheet.IsPlaceholder && !sheet.IsTemplate)
                .Select(sheet => new
                {
                    HostId = sheet.UniqueId,
                    GlobalId = TryGlobalId(sheet),
                    sheet.SheetNumber,
                    sheet.Name,
                })
                .Where(sheet => sheet.GlobalId is not null)
                .OrderBy(sheet => sheet.SheetNumber, StringComparer.CurrentCulture)
                .ToList();

            // The sheets are first sorted by number, so that a sheet the stored order does not
            // place still lands in a definite spot. The stored order is keyed by the host's
            // UniqueId, not by the global id.
            var arranged = SheetOrderStorage.Read(_document)
                .Arrange(sheets, sheet => sheet.HostId);

            return arranged
                .Select(sheet => new ExportSheet(sheet.GlobalId!, sheet.SheetNumber, sheet.Name, null))
                .ToList();
        }

        // The names of the DWG export setups the document holds, in the way a list reads.
        public IReadOnlyList<string> DwgSetups()
        {
            return new FilteredElementCollector(_document)
                .OfClass(typeof(ExportDWGSettings))
                .Cast<ExportDWGSettings>()
                .Select(setup => setup.Name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .OrderBy(name => name, StringComparer.CurrentCulture)
                .ToList();
        }

        private string? TryGlobalId(Element element)
        {
            try
            {
                return GlobalIds.Of(_document, element);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
