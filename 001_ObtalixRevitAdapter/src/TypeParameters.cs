using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>Stable keys shared by catalog, records and file patches.</summary>
internal static class TypeParameters
{
    public static string Key(Parameter parameter)
    {
        // A parameter whose built-in is INVALID is not really built-in, so it falls through to the
        // shared or name key.
        if (parameter.Definition is InternalDefinition { BuiltInParameter: { } builtIn }
            && builtIn != BuiltInParameter.INVALID)
        {
            return $"bip:{builtIn}";
        }

        // Shared parameters are keyed by GUID so that renaming one keeps its key; all other
        // parameters are keyed by name.
        return parameter.IsShared
            ? $"guid:{parameter.GUID:D}"
            : $"name:{parameter.Definition!.Name}";
    }

    /// <summary>
    /// The type's mark, read by its built-in rather than by name, so a shared or
    /// project parameter that happens to share the name is never picked up.
    /// </summary>
    public static Parameter? TypeMark(Element? type)
    {
        return type?.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK);
    }

    public static Parameter? Find(Element element, string key)
    {
        // The type-mark location, before the generic `bip:` lookup.
        if (key == "bip:ALL_MODEL_TYPE_MARK")
        {
            // If the element has no type mark, the search falls through to the generic built-in
            // lookup.
            if (TypeMark(element) is { } typeMark)
            {
                return typeMark;
            }
        }

        if (key.StartsWith("bip:", StringComparison.Ordinal))
        {
            return BuiltInParameters.Find(element, key[4..]);
        }

        if (key.StartsWith("guid:", StringComparison.Ordinal)
            && Guid.TryParse(key[5..], out var guid))
        {
            return element.get_Parameter(guid);
        }

        if (key.StartsWith("name:", StringComparison.Ordinal))
        {
            // Matching by name only considers non-shared, non-built-in parameters, so it finds the
            // same kind of parameter that Key names with `name:`.
            return element.Parameters.Cast<Parameter>().FirstOrDefault(parameter =>
                parameter.Definition?.Name == key[5..]
                && parameter.IsShared is false
                && parameter.Definition is not InternalDefinition { BuiltInParameter: not BuiltInParameter.INVALID });
        }

        // An unknown prefix or an unreadable GUID returns null instead of throwing.
        return null;
    }
}
