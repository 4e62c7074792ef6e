namespace Obtalix.Core.Online;

/// <summary>The library's shelf lookup: which families a tab and a search show, and how each stands against the model.</summary>
public static class FamilyFilter
{
    /// <summary>The families of the tab (null = every family) whose name or description holds every
    /// word of the search, ignoring case; an empty search matches all.</summary>
    public static IReadOnlyList<CatalogFamily> Apply(FamilyCatalog catalog, int? categoryId, string? search)
    {
        var words = (search ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return catalog.Families
            .Where(f => categoryId is not { } id || f.CategoryId == id)
            .Where(f => words.All(w => $"{f.Name} {f.Description}".Contains(w, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    /// <summary>Absent when the model holds no version of the family, Outdated when it holds an older one.</summary>
    public static FamilyInModel Status(CatalogFamily family, IReadOnlyDictionary<int, int> inModel) =>
        !inModel.TryGetValue(family.Id, out var version) ? FamilyInModel.Absent
        : version < family.Version ? FamilyInModel.Outdated
        : FamilyInModel.Current;
}
