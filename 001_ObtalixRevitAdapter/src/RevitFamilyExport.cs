using Autodesk.Revit.DB;
using Obtalix.Core.Families;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Writes editable families from the open document through <c>EditFamily</c>.
/// </summary>
public static class RevitFamilyExport
{
    /// <summary>
    /// Returns every editable, non-in-place family, including the ones with no placements, whose
    /// usage count is then 0.
    /// </summary>
    public static IReadOnlyList<ExportableFamily> Read(Document document)
    {
        var loadedIn = new Dictionary<ElementId, int>();
        foreach (var instance in new FilteredElementCollector(document)
            .OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
        {
            if (instance.Symbol?.Family is { } family)
            {
                // The counts are keyed by family rather than by type, so instances of all of a
                // family's types add up together.
                loadedIn[family.Id] = loadedIn.GetValueOrDefault(family.Id) + 1;
            }
        }

        // Tags are counted too: their families are placed as tags, not as
        // family instances.
        foreach (var tag in new FilteredElementCollector(document).OfClass(typeof(IndependentTag))
            .WhereElementIsNotElementType())
        {
            if (document.GetElement(tag.GetTypeId()) is FamilySymbol { Family: { } tagFamily })
            {
                loadedIn[tagFamily.Id] = loadedIn.GetValueOrDefault(tagFamily.Id) + 1;
            }
        }

        var families = new List<ExportableFamily>();
        foreach (var family in new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>())
        {
            // In-place and non-editable families cannot be opened with EditFamily, so they are
            // never offered for saving.
            if (family.IsInPlace || !family.IsEditable)
            {
                continue;
            }

            var category = family.FamilyCategory;
            families.Add(new ExportableFamily(
                family.Id.Value, family.Name,
                category?.Name ?? "(ไม่มี Category)",
                category?.CategoryType == CategoryType.Annotation,
                family.GetFamilySymbolIds().Count,
                loadedIn.GetValueOrDefault(family.Id)));
        }

        return families;
    }

    /// <returns>Null on success, otherwise why.</returns>
    public static string? Save(Document document, long familyId, string path)
    {
        if (document.GetElement(new ElementId(familyId)) is not Family family)
        {
            return "ไม่พบแฟมิลี่ในไฟล์แล้ว";
        }

        if (!family.IsEditable)
        {
            return "แฟมิลี่นี้เปิดแก้ไม่ได้";
        }

        // The directory the user just picked may not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        // EditFamily opens a separate family document; the finally block always closes it, without
        // saving, even when SaveAs throws.
        var definition = document.EditFamily(family);
        try
        {
            definition.SaveAs(path, new SaveAsOptions
            {
                OverwriteExistingFile = true,
                MaximumBackups = 1,
            });
            return null;
        }
        finally
        {
            definition.Close(false);
            // Backup copies the save left beside the family are removed.
            foreach (var backup in BackupsOf(path))
            {
                try { File.Delete(backup); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    // The family was written; a locked copy beside it is not a failure.
                }
            }
        }
    }

    // Revit's own suffix: `<stem>.0001.rfa`, counter zero-padded to four digits.
    // Matched narrowly so an unrelated `.rfa` that merely shares the prefix stays.
    static IEnumerable<string> BackupsOf(string path)
    {
        var directory = Path.GetDirectoryName(path);
        var stem = Path.GetFileNameWithoutExtension(path);
        if (!Directory.Exists(directory))
        {
            return [];
        }

        // The `????` wildcard limits the match to four characters, and the parse check then
        // insists they are digits, so `stem.abcd.rfa` is kept.
        return Directory.EnumerateFiles(directory, stem + ".????.rfa")
            .Where(file => int.TryParse(
                Path.GetFileNameWithoutExtension(file)[(stem.Length + 1)..], out _))
            .ToList();
    }
}
