using Autodesk.Revit.DB;
using Obtalix.Core.Families;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Reads the types actually <i>used</i> in the open document: a type with no
/// instance is left out of the taxonomy rather than contributing an empty bucket
/// someone has to delete by hand.
/// </summary>
public sealed class RevitFamilyReader
{
    private readonly Document _document;

    public RevitFamilyReader(Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
    }

    public IReadOnlyList<FamilyTypeRow> Types()
    {
        // The counts are keyed by type, and the category kept is the one from the first instance
        // seen of that type.
        var counts = new Dictionary<ElementId, (int Count, string Category)>();
        foreach (var element in new FilteredElementCollector(_document).WhereElementIsNotElementType())
        {
            // Only model categories, less those in `NotListed`.
            if (element.Category is not { CategoryType: CategoryType.Model } category ||
                NotListed.Contains(category.BuiltInCategory))
            {
                continue;
            }

            var typeId = element.GetTypeId();
            // Elements that have no type, such as some system elements, carry an invalid id and
            // are not counted.
            if (typeId == ElementId.InvalidElementId)
            {
                continue;
            }

            counts[typeId] = counts.TryGetValue(typeId, out var existing)
                ? (existing.Count + 1, existing.Category)
                : (1, category.Name);
        }

        var rows = new List<FamilyTypeRow>();
        foreach (var (typeId, info) in counts)
        {
            // A type id that does not resolve to an ElementType is skipped without producing a
            // row.
            if (_document.GetElement(typeId) is not ElementType type) { continue; }

            // The identity travels beside the row. A type whose GlobalId cannot
            // be read is skipped, not failed.
            string globalId;
            try { globalId = GlobalIds.Of(_document, type); }
            catch (Exception) { continue; }

            rows.Add(new FamilyTypeRow(
                globalId,
                info.Category,
                type.FamilyName,
                type.Name,
                info.Count,
                Values(type)));
        }

        return rows;
    }

    /// <summary>
    /// Type parameters by stable key. This tool's contract is type editing only.
    /// </summary>
    internal static Dictionary<string, ParameterValue> Values(ElementType type)
    {
        var values = new Dictionary<string, ParameterValue>();
        foreach (Parameter parameter in type.Parameters)
        {
            if (parameter.Definition is not { } definition) { continue; }

            // Carried twice by a type — see `Repeats`.
            if (definition is InternalDefinition { BuiltInParameter: { } builtIn } &&
                Repeats.Contains(builtIn))
            {
                continue;
            }

            var key = TypeParameters.Key(parameter);
            // The legacy `type` prefix of the WPF plugin's keys, accepted on input
            // and normalised away so one parameter is one identity everywhere.
            var listingKey = ParameterKeys.Listed(key);
            // When the normalised key is already present, a later parameter whose key needed no
            // normalising is dropped, so the first one seen wins that key; a prefixed key that
            // maps onto it still overwrites.
            if (values.ContainsKey(listingKey) && key == listingKey) { continue; }

            // Strings as stored, everything else as Revit formats it.
            var text = parameter.StorageType == StorageType.String
                ? parameter.AsString() ?? ""
                : parameter.AsValueString() ?? "";

            // Only writable string parameters are editable.
            values[listingKey] = new ParameterValue(
                definition.Name,
                text,
                Editable: parameter.StorageType == StorageType.String && !parameter.IsReadOnly);
        }

        return values;
    }

    // Model-category elements that model nothing: datums, links, cameras,
    // lines, model groups, base points and sheets.
    static readonly HashSet<BuiltInCategory> NotListed =
    [
        BuiltInCategory.OST_Levels,
        BuiltInCategory.OST_Grids,
        BuiltInCategory.OST_RvtLinks,
        BuiltInCategory.OST_Cameras,
        BuiltInCategory.OST_Lines,
        BuiltInCategory.OST_SketchLines,
        BuiltInCategory.OST_IOSModelGroups,
        BuiltInCategory.OST_ProjectBasePoint,
        BuiltInCategory.OST_SharedBasePoint,
        BuiltInCategory.OST_Sheets,
    ];

    // Image parameters a type carries twice; keeping both would put a
    // duplicated label in the Image row.
    static readonly HashSet<BuiltInParameter> Repeats =
    [
        BuiltInParameter.ALL_MODEL_TYPE_IMAGE,
        BuiltInParameter.ALL_MODEL_IMAGE,
    ];
}
