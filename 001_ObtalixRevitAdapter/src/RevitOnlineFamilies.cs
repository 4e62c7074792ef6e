using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Online;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Revit side of the Online Catalog: which versions are installed in the model (read from each
/// family's Obtalix-managed element storage), finding a catalog-sourced family, and loading one in.
/// Pure Revit machinery — the Office decides what is "in" and only hands ids across.
/// </summary>
public static class RevitOnlineFamilies
{
    /// <summary>
    /// What is installed keyed by catalog id. A marked family gives its highest recorded version.
    /// Marked Types from the type sets are read after that and override it: for those the lowest
    /// version among them is the one that still governs.
    /// </summary>
    public static IReadOnlyDictionary<int, int> ReadVersions(Document document)
    {
        var installed = new Dictionary<int, int>();
        foreach (var family in new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>())
        {
            var record = ManagedElementStorage.Read(family);
            // Families with no record or another purpose are skipped, so unmarked families never
            // count as installed.
            if (record?.Purpose != "online-family")
                continue;
            if (OnlineFamilyMark.Parse(record.Source) is (var catalogId, var version))
                installed[catalogId] = Math.Max(version, installed.GetValueOrDefault(catalogId));
        }

        // Runs after the family pass, so a Type mark replaces the family's value for that id. With
        // Types marked 3 and 5, the id reads as 3 even when the family records 7.
        foreach (var group in RevitTypeSets.Marked(document).GroupBy(marked => marked.Catalog))
            installed[group.Key] = group.Min(marked => marked.Version);

        return installed;
    }

    public static Family? Find(Document document, int catalogId) =>
        new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>()
            .FirstOrDefault(family =>
            {
                var record = ManagedElementStorage.Read(family);
                // A Source that Parse cannot read yields no value and never matches, even when the
                // purpose is right.
                return record?.Purpose == "online-family"
                    && OnlineFamilyMark.Parse(record.Source) is var mark
                    && mark.HasValue
                    && mark.Value.catalogId == catalogId;
            });

    /// <summary>The Type that drawing should place: the first of the marked family, else the first marked Type by kind.</summary>
    public static ElementType? Placeable(Document document, int catalogId)
    {
        var marked = Find(document, catalogId);
        // With no marked family, fall back to Types from the type sets, ordered by Kind. Null when
        // neither exists.
        if (marked is null)
            return RevitTypeSets.Types(document, catalogId).OrderBy(RevitTypeSets.Kind).FirstOrDefault();

        // Null when the family holds no Types.
        return marked.GetFamilySymbolIds().Select(document.GetElement).OfType<ElementType>().FirstOrDefault();
    }

    /// <summary>
    /// The Types a family file carries — read through its own Revit API rather than from the
    /// file's streams, so it cannot drift from what the load will create. Opening is the whole cost.
    /// The file is closed at once without saving.
    /// </summary>
    public static IReadOnlyList<string> TypeNames(Application application, string path)
    {
        var document = application.OpenDocumentFile(path);
        try
        {
            // A project file yields an empty list rather than an error. Blank and repeated names
            // are dropped.
            return document.IsFamilyDocument
                ? document.FamilyManager.Types.Cast<FamilyType>()
                    .Select(t => t.Name)
                    .Where(n => !string.IsNullOrWhiteSpace(n))
                    .Distinct()
                    .ToList()
                : new List<string>();
        }
        finally
        {
            // Runs on success and on an empty result alike, so the file never stays open in the
            // session.
            document.Close(false);
        }
    }

    /// <summary>
    /// Bring a family's Type into the model and mark it as owned, so the next listing shows the new
    /// version. Marks the Family, so it survives whichever Types were already in the model.
    /// </summary>
    public static FamilySymbol LoadType(Document document, string path, string typeName, int catalogId, int version)
    {
        FamilySymbol? symbol;
        try
        {
            if (!document.LoadFamilySymbol(path, typeName, new ReplaceAddinFamily(), out symbol) || symbol is null)
            {
                // LoadFamilySymbol returns false both when it loaded NOTHING and when the requested
                // Type is already there — and on a model that already holds this family the second
                // is what happens. Find that case as itself instead of failing on it.
                var existing = FindByName(document, Path.GetFileNameWithoutExtension(path));
                // This lookup assumes the family's name equals the file name without its
                // extension. When it doesn't, symbol stays null and the throw below fires.
                symbol = existing?.GetFamilySymbolIds().Select(document.GetElement).OfType<FamilySymbol>()
                    .FirstOrDefault(s => s.Name == typeName);
            }
        }
        catch (Autodesk.Revit.Exceptions.ApplicationException error)
        {
            // Revit refused to read the file — typically one saved by a newer release.
            // Say that, not "no Type found".
            throw new InvalidOperationException(
                $"Revit โหลดไฟล์นี้ไม่ได้ — อาจบันทึกจาก Revit รุ่นใหม่กว่า ({error.Message})", error);
        }

        // Reached when the Type is neither loaded nor found by name in the existing family.
        if (symbol is null)
            throw new InvalidOperationException($"ไม่พบ Type {typeName} ในไฟล์");

        // The mark goes on the Family, not the Type, so ReadVersions and Find see it. The fixed
        // key per catalog id means a later load writes over the same record instead of adding a
        // second.
        ManagedElementStorage.Write(
            symbol.Family,
            new ManagedElementRecord(
                $"online-family-{catalogId}",
                symbol.Family.UniqueId,
                "online-family",
                null,
                OnlineFamilyMark.Format(catalogId, version),
                null));
        return symbol;
    }

    /// <summary>Every Family already loaded, by name, ignoring case.</summary>
    public static IReadOnlySet<string> FamilyNames(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>()
            .Select(f => f.Name)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matching ignores case, the same way FamilyNames does.
    /// </summary>
    public static Family? FindByName(Document document, string name) =>
        new FilteredElementCollector(document).OfClass(typeof(Family)).Cast<Family>()
            .FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
}
