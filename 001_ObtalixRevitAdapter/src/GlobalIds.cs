using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// The export id Revit assigns to an element, as a GUID string.
/// </summary>
public static class GlobalIds
{
    public static string Of(Document document, Element element)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(element);

        // "D" gives 32 hex digits in hyphenated groups, without braces.
        return ExportUtils.GetExportId(document, element.Id).ToString("D");
    }
}
