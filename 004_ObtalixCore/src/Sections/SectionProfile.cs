using Obtalix.Core.Naming;
using Obtalix.Core.Ui;

namespace Obtalix.Core.Sections;

public sealed record SpType(SpCategory Category, string Family, string Type,
    double WidthMm = 0, double HeightMm = 0, double ThicknessMm = 0,
    double AreaCm2 = 0, double WeightKgM = 0, bool Loaded = false,
    int Used = 0)
{
    public string Key => SectionProfile.Key(Family, Type);
};

/// <summary>
/// The chosen/seen section catalogue, shared by every steel-family command.
/// </summary>
public sealed record SectionSet(IReadOnlyList<string> Chosen, IReadOnlyList<string> Seen)
{
    /// <summary>
    /// Serialises Chosen and Seen under their property names, which Parse reads back.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this);

    /// <summary>Null when the text is not a valid profile.</summary>
    public static SectionSet? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var set = System.Text.Json.JsonSerializer.Deserialize<SectionSet>(json);
            // A document missing either list, or a JSON null, counts as invalid rather than as an
            // empty record.
            return set is { Chosen: not null, Seen: not null } ? set : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    public static string DefaultFile => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "section-profile.json");

    public static SectionSet? Load(string file)
    {
        // A missing file gives null just like a corrupt one, so the caller cannot tell the two
        // apart.
        try { return System.IO.File.Exists(file) ? Parse(System.IO.File.ReadAllText(file)) : null; }
        // An unreadable file falls back to the defaults — delete it to reset.
        catch (System.IO.IOException) { return null; }
        catch (System.UnauthorizedAccessException) { return null; }
    }

    public bool Save(string file)
    {
        try
        {
            // Creates the OBTALIX\Revit folder on the first save. A failure to write is reported
            // through the return value and never throws IO or access errors.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(file)!);
            System.IO.File.WriteAllText(file, ToJson());
            return true;
        }
        catch (System.IO.IOException) { return false; }
        catch (System.UnauthorizedAccessException) { return false; }
    }
};

public static class SectionProfile
{
    /// <summary>The section proper: <c>…)_200x200x6,3 - CHS</c> from
    /// <c>BUILTER_RU_(CHS)_200x200x6,3 - CHS</c>.</summary>
    public static string Section(string type)
    {
        // Only the last ")_" counts: "BUILTER_RU_(CHS)_200x200x6,3 - CHS" gives "200x200x6,3 -
        // CHS". A type without ")_" is returned whole.
        var i = type.Contains(")_", System.StringComparison.Ordinal)
            ? type.LastIndexOf(")_", System.StringComparison.Ordinal) + 2
            : -1;
        return i < 0 ? type : type[i..];
    }

    /// <summary>
    /// The section's identity, independent of the prefix and of a version
    /// suffix: <c>IfcPile01</c> and <c>IfcPileHp01</c> both give
    /// <c>IfcPile|HP 360x20.99</c>. The catalogue is verified unique on it.
    /// </summary>
    public static string Key(string family, string type)
        => LorrivanNames.Bare(family) + "|" + Section(type);

    /// <summary>
    /// The shipped OBTALIX steel sections — the family rows' dimensions
    /// bound to the section properties.
    /// </summary>
    public static IReadOnlyList<SpType> Shipped()
    {
        // ToDictionary throws if the properties list repeats a (Family, Type) pair.
        var props = Families.LorrivanSteelSections.Properties
            .ToDictionary(p => (p.Family, p.Type));
        return Families.LorrivanSteelSections.All
            .Select(s =>
            {
                // A family row with no properties row deconstructs the default tuple, so its
                // thickness, area and weight come out as 0.
                var (_, _, thicknessMm, areaCm2, weightKgM) =
                    props.GetValueOrDefault((s.Family, s.Type));
                return new SpType(SpCategory.Framing, s.Family, s.Type,
                    WidthMm: s.Width, HeightMm: s.Height,
                    ThicknessMm: thicknessMm, AreaCm2: areaCm2, WeightKgM: weightKgM);
            })
            .ToList();
    }

    /// <summary>
    /// The whole catalogue: the shipped sections first, the project's own
    /// sections after. Keyed on
    /// <see cref="Key"/> — a prefix change is not a new section.
    /// </summary>
    public static IReadOnlyList<SpType> Rows(
        IEnumerable<SpType> loaded, IReadOnlyList<SpType> shipped)
    {
        // Remembers each key's first position in the shipped list. TryAdd keeps the first index
        // when a key repeats. Sections that are not shipped fall back to int.MaxValue below and
        // sort after the shipped ones.
        var order = new Dictionary<string, int>(System.StringComparer.Ordinal);
        for (var i = 0; i < shipped.Count; i++) order.TryAdd(shipped[i].Key, i);

        // Shipped sections are unique on the key.
        var shippedByKey = shipped
            .GroupBy(s => s.Key, System.StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), System.StringComparer.Ordinal);

        var byKey = new Dictionary<string, SpType>(System.StringComparer.Ordinal);
        foreach (var t in loaded)
        {
            var key = t.Key;
            // When the key is shipped, the catalogue row supplies the dimensions and properties.
            // Only the display name, Loaded and Used come from the project.
            var catalogue = shippedByKey.GetValueOrDefault(key);
            var section = Section(t.Type);
            // The first loaded type for a key fixes the row's data. Later ones only add their Used
            // count.
            if (byKey.TryGetValue(key, out var existing))
                // More than one type resolving to a section — their uses add up.
                byKey[key] = existing with { Used = existing.Used + t.Used };
            else
                byKey[key] = (catalogue ?? t) with
                {
                    Category = catalogue?.Category ?? t.Category,
                    // The display name follows the prefix the project uses.
                    Type = section,
                    Loaded = true,
                    Used = t.Used,
                };
        }

        // Shipped sections the project doesn't use are offered too.
        foreach (var s in shipped) byKey.TryAdd(s.Key, s);

        // Sorted by category, then family, then shipped order within the family, then name. For
        // example, project-only sections of a family come after all of its shipped ones.
        return byKey.Values
            .OrderBy(r => r.Category)
            .ThenBy(r => r.Family, System.StringComparer.CurrentCulture)
            .ThenBy(r => order.GetValueOrDefault(r.Key, int.MaxValue))
            .ThenBy(r => r.Type, System.StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>Whether a section is ticked: chosen, or loaded and not yet
    /// seen — a newly loaded section shows.</summary>
    public static bool Shows(SectionSet? set, string family, string type, bool loaded)
    {
        // A set that exists but is empty hides everything except loaded sections, because nothing
        // in it is chosen or seen.
        if (set == null) return true; // no record — show everything
        var key = Key(family, type);
        return set.Chosen.Contains(key, System.StringComparer.Ordinal)
            || (loaded && !set.Seen.Contains(key, System.StringComparer.Ordinal));
    }

    /// <summary>
    /// What the dialog ticks when it opens: the project's own record, else
    /// the fallback via <see cref="Shows"/>; with neither, every loaded section.
    /// </summary>
    public static IReadOnlyList<string> Ticks(
        IReadOnlyList<SpType> rows, SectionSet? project, SectionSet? fallback)
    {
        // The project record replaces the fallback entirely; the two are never merged.
        var set = project ?? fallback;
        // With no record at all, only loaded rows are ticked, not every catalogue row.
        return rows.Where(r => set == null ? r.Loaded : Shows(set, r.Family, r.Type, r.Loaded))
            .Select(r => r.Key)
            .ToList();
    }

    /// <summary>
    /// What OK records — every section as seen, so an unticked one stays off
    /// and a newly loaded one shows.
    /// </summary>
    public static SectionSet Save(IReadOnlyList<SpType> rows, IEnumerable<string> ticks)
    {
        // Chosen keeps the row order, and any tick whose key is not in the rows is dropped. Seen
        // lists every row, so a section added to the catalogue later is not in Seen and shows when
        // loaded.
        var all = rows.Select(r => r.Key).ToList();
        var on = ticks.ToHashSet(System.StringComparer.Ordinal);
        return new SectionSet(all.Where(on.Contains).ToList(), all);
    }

    /// <summary>The sections an OK materialises — ticked, offered by the
    /// catalogue, not loaded.</summary>
    public static IReadOnlyList<SpType> ToLoad(
        IReadOnlyList<SpType> rows, IEnumerable<string> ticks)
    {
        var on = ticks.ToHashSet(System.StringComparer.Ordinal);
        // Rows already loaded are never returned, even when ticked.
        return rows.Where(r => !r.Loaded && on.Contains(r.Key)).ToList();
    }

    /// <summary>
    /// Narrows an element list to the catalogue's sections. If the set hides
    /// every one, none is hidden instead — hiding them all would leave the
    /// pick nothing to act on.
    /// </summary>
    public static IReadOnlyList<T> Filter<T>(
        IEnumerable<T> items,
        Func<T, (string Family, string Type, bool Loaded)> of,
        SectionSet? set,
        IEnumerable<(string Family, string Type)>? keep = null)
    {
        // Sections already chosen this pick stay reachable — Escape with a
        // profile narrowed to one section would otherwise lose them.
        var kept = (keep ?? []).Select(k => Key(k.Family, k.Type))
            .ToHashSet(System.StringComparer.Ordinal);
        // Materialised once, so the list can be returned whole as the fallback. An empty input
        // still gives an empty result.
        var all = items.ToList();
        var narrowed = all.Where(i =>
        {
            var (family, type, loaded) = of(i);
            return Shows(set, family, type, loaded) || kept.Contains(Key(family, type));
        }).ToList();
        // An empty narrowing means nothing would be shown, so every item is returned instead.
        return narrowed.Count > 0 ? narrowed : all;
    }

    public static bool Matches(SpType row, string query)
        => DropdownSearch.Matches(row.Type, query) || DropdownSearch.Matches(row.Family, query);
}
