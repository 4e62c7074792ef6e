using Obtalix.Core.Families;

namespace Obtalix.Core.Legends;

/// <summary>
/// Edits are matched to types by TypeGlobalId, and cells by parameter key.
/// </summary>
public static class LegendEdits
{
    /// <summary>the columns shown in the legend table and the op dialog's dropdown --- Type Mark and Description are built in, the rest the legend's shared params in fixed order.</summary>
    public static IReadOnlyList<ParameterColumn> Columns { get; } =
    [
        new("bip:ALL_MODEL_TYPE_MARK", "Type Mark"),
        new("bip:ALL_MODEL_DESCRIPTION", "Description"),
        .. LegendParameters.All.Select(spec => new ParameterColumn(spec.Key, spec.Name)),
    ];

    /// <summary>types with op-dialog edits overlaid --- untouched rows pass through unchanged.</summary>
    public static IReadOnlyList<OpeningType> Apply(IEnumerable<OpeningType> types, IEnumerable<FamilyEdit> edits)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(edits);

        // an existing value keeps its stored name
        var byType = edits.GroupBy(edit => edit.TypeGlobalId).ToDictionary(group => group.Key, group => group.ToList());

        return types
            .Select(type =>
            {
                // A type with no edits is returned as the same instance.
                if (!byType.TryGetValue(type.Row.TypeGlobalId, out var typeEdits)) return type;

                // The row's values are copied first, so the original row stays unchanged.
                var values = new Dictionary<string, ParameterValue>(type.Row.Values);
                foreach (var edit in typeEdits)
                {
                    // A key the type lacks is named from Columns, or by the key itself when no
                    // column matches.
                    var name = values.TryGetValue(edit.Key, out var existing) ? existing.Name : NameOf(edit.Key);
                    // Edits to one cell apply in order, so the last one wins, matching Operations.
                    values[edit.Key] = new ParameterValue(name, edit.Value, true);
                }

                return type with { Row = type.Row with { Values = values } };
            })
            .ToList();
    }

    /// <summary>the edits whose value differs from the type's current one --- the operations that apply on accept.</summary>
    public static IReadOnlyList<SetTypeTextOperation> Operations(IEnumerable<OpeningType> types, IEnumerable<FamilyEdit> edits)
    {
        ArgumentNullException.ThrowIfNull(types);
        ArgumentNullException.ThrowIfNull(edits);

        // Two types with the same TypeGlobalId throw here.
        var byId = types.ToDictionary(type => type.Row.TypeGlobalId);

        // the last value written for each cell wins -- a retype replaces, never piles up
        var cells = new Dictionary<(string TypeGlobalId, string Key), FamilyEdit>();
        foreach (var edit in edits) cells[(edit.TypeGlobalId, edit.Key)] = edit;

        // Edits for unknown types are dropped; a value equal to the stored one after trimming,
        // such as "D1 " against "D1", makes no operation.
        return cells.Values
            .Where(edit => byId.TryGetValue(edit.TypeGlobalId, out var type) && (type.Text(edit.Key) ?? "") != edit.Value.Trim())
            .Select(edit => new SetTypeTextOperation(edit.TypeGlobalId, byId[edit.TypeGlobalId].Row.Label, edit.Key, NameOf(edit.Key), edit.Value.Trim()))
            .ToList();
    }

    /// <summary>
    /// First match wins if two columns share a key.
    /// </summary>
    private static string NameOf(string key) => Columns.FirstOrDefault(column => column.Key == key)?.Name ?? key;
}
