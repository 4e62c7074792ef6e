/*
 * Reads a document's revisions and sheets into export records without modifying the document. Each
 * record is keyed by a global ID from GlobalIds.Of, obtained through TryGlobalId; elements for
 * which no ID can be obtained are left out. PrintableSheets supplies the filtered, sorted sheet
 * list that both Sheets and SheetsWithCurrentRevision project. CloudsByRevision counts a sheet's
 * revision clouds per revision ID.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Export;
using Obtalix.Core.Revisions;

namespace Obtalix.Revit.Adapter;

/// <summary>Čte revize a listy dokumentu, bez změn dokumentu.</summary>
public sealed class RevitRevisionReader(Document document)
{
    /// <summary>
    /// A null document fails at construction rather than on the first query.
    /// </summary>
    private readonly Document _document = document ?? throw new ArgumentNullException(nameof(document));

    /// <summary>Seznam revizí dokumentu, které mají globální ID.</summary>
    public IReadOnlyList<RevisionInfo> Revisions() =>
        Autodesk.Revit.DB.Revision
            .GetAllRevisionIds(_document)
            .Select(id => _document.GetElement(id))
            .OfType<Autodesk.Revit.DB.Revision>()
            .Select(revision => new { revision, id = TryGlobalId(revision) })
            .Where(item => item.id != null)
            .Select(item => new RevisionInfo(
                item.id!,
                item.revision.SequenceNumber,
                item.revision.RevisionNumber ?? string.Empty,
                item.revision.RevisionDate ?? string.Empty,
                item.revision.Description ?? string.Empty,
                item.revision.IssuedBy ?? string.Empty,
                item.revision.Issued))
            .ToList();

    /// <summary>Revize s nejvyšším pořadovým číslem.</summary>
    public RevisionInfo? Newest() =>
        Revisions().MaxBy(revision => revision.SequenceNumber);

    /// <summary>Listy s počty mraků podle revizí a s dalšími revizemi listu.</summary>
    public IReadOnlyList<RevisionSheet> Sheets() =>
        PrintableSheets()
            .Select(item => new RevisionSheet(
                item.ExportId,
                item.Sheet.SheetNumber,
                item.Sheet.Name,
                CloudsByRevision(item.Sheet),
                item.Sheet.GetAdditionalRevisionIds()
                    .Select(id => TryGlobalId(_document.GetElement(id)))
                    .OfType<string>()
                    .ToList()))
            .ToList();

    /// <summary>Listy s číslem aktuální revize na listu.</summary>
    public IReadOnlyList<ExportSheet> SheetsWithCurrentRevision() =>
        PrintableSheets()
            .Select(item =>
            {
                // A sheet with no current revision gives InvalidElementId, and its label is then
                // null instead of a revision number.
                var current = item.Sheet.GetCurrentRevision();
                var label = current == ElementId.InvalidElementId
                    ? null
                    : item.Sheet.GetRevisionNumberOnSheet(current);
                return new ExportSheet(
                    item.ExportId,
                    item.Sheet.SheetNumber,
                    item.Sheet.Name,
                    label);
            })
            .ToList();

    /// <summary>
    /// For example, three clouds on a sheet, two tied to revision A and one to B, give {A: 2, B:
    /// 1}. Clouds whose revision has no global ID are not counted, and a sheet without clouds gives
    /// an empty dictionary.
    /// </summary>
    private IReadOnlyDictionary<string, int> CloudsByRevision(ViewSheet sheet) =>
        sheet.GetAllRevisionCloudIds()
            .Select(id => _document.GetElement(id))
            .OfType<RevisionCloud>()
            .Select(cloud => TryGlobalId(_document.GetElement(cloud.RevisionId)))
            .OfType<string>()
            .GroupBy(id => id)
            .ToDictionary(group => group.Key, group => group.Count());

    /// <summary>
    /// Placeholder and template sheets are excluded. Sheet numbers sort as culture-aware strings,
    /// not numbers, so "A10" comes before "A2".
    /// </summary>
    private IEnumerable<(ViewSheet Sheet, string ExportId)> PrintableSheets() =>
        new FilteredElementCollector(_document)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Where(sheet => !sheet.IsPlaceholder && !sheet.IsTemplate)
            .Select(sheet => (Sheet: sheet, ExportId: TryGlobalId(sheet)))
            .Where(item => item.ExportId is not null)
            .OrderBy(item => item.Sheet.SheetNumber, StringComparer.CurrentCulture)
            .Select(item => (item.Sheet, item.ExportId!));

    /// <summary>
    /// Any exception is turned into null, so a single element without a resolvable ID is dropped
    /// instead of aborting the whole listing.
    /// </summary>
    private string? TryGlobalId(Element? element)
    {
        if (element is null)
        {
            return null;
        }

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
