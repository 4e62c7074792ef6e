namespace Obtalix.Core.Online;

/// <summary>One system's type in a personal library — enough to place and to swap.</summary>
public sealed record SystemType(long Id, SystemTypeKind Kind);

/// <summary>One element the user picked, by id and — when it is a system the library knows —
/// by its kind. An element that is not one carries no kind and is skipped.</summary>
public sealed record PickedElement(long Id, SystemTypeKind? Kind);

/// <summary>One swap: an element and the type to give it — both bare ids.</summary>
public sealed record TypeChange(long ElementId, long TypeId);

/// <summary>
/// Which of the library's types each pick becomes, and how many picks are left unchanged.
/// </summary>
public sealed record TypeSwapPlan(IReadOnlyList<TypeChange> Changes, int Left)
{
    /// <summary>The run's outcome in Thai — how many were changed and, when some were not,
    /// how many were skipped because the kind did not match.</summary>
    public string Note() => Left == 0
        ? $"เปลี่ยน Type {Changes.Count} ชิ้น"
        : $"เปลี่ยน Type {Changes.Count} ชิ้น · ข้าม {Left} ชิ้น (หมวดไม่ตรง)";
}

/// <summary>
/// Naming and pairing of system types, free from Revit on purpose — every function takes and
/// returns data.
/// </summary>
public static class TypeSet
{
    /// <summary>The system's Thai name.</summary>
    public static string KindName(SystemTypeKind kind) => kind switch
    {
        SystemTypeKind.Wall => "ผนัง",
        SystemTypeKind.Floor => "พื้น",
        SystemTypeKind.Ceiling => "ฝ้าเพดาน",
        SystemTypeKind.Roof => "หลังคา",
        _ => "ราวกันตก",
    };

    /// <summary>Whether a catalog entry is a type bundle rather than a family — told apart by
    /// its .rvt file name.</summary>
    public static bool IsTypeSet(CatalogFamily family)
        => family.FileName.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The type to place with — the first one in order of kind, or null when there is none.
    /// </summary>
    public static SystemType? ToPlace(IReadOnlyList<SystemType> types) => types.OrderBy(t => t.Kind).FirstOrDefault();

    /// <summary>
    /// Every pick re-typed with the library's type for its kind; a pick whose kind has no
    /// entry — or that names no kind — is counted left rather than assigned a type that is
    /// not its system.
    /// </summary>

    public static TypeSwapPlan Swap(IReadOnlyList<PickedElement> picked, IReadOnlyList<SystemType> types)
    {
        // With two library types of the same kind, only the first in list order is used; later
        // ones are never assigned.
        Dictionary<SystemTypeKind, long> byKind = types.GroupBy(t => t.Kind).ToDictionary(g => g.Key, g => g.First().Id);
        // A pick whose kind is null, or whose kind has no library type, is filtered out here, so
        // Kind!.Value below is never read on a null.
        List<TypeChange> changes = picked
            .Where(p => p.Kind is { } kind && byKind.ContainsKey(kind))
            .Select(p => new TypeChange(p.Id, byKind[p.Kind!.Value]))
            .ToList();
        // Left is whatever the filter dropped: with 5 picks and 3 changes, Left is 2. An empty
        // picks list yields no changes and Left 0.
        return new(changes, picked.Count - changes.Count);
    }
}
