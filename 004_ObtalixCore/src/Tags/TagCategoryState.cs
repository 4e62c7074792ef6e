namespace Obtalix.Core.Tags;

/// <summary>
/// One tag category's chooser state: which of the file's tag types are eligible, and which one
/// to start at.
/// </summary>
public sealed record TagCategoryState(
    TagCategory Category,
    IReadOnlyList<TagTypeOption> Types,
    string? DefaultTypeId,
    string? WhyNot)
{
    /// <summary>
    /// A category with no loaded tag types is unavailable, and its DefaultTypeId is then null.
    /// </summary>
    public bool Available => Types.Count > 0;
}

/// <summary>
/// The builder for the per-category state: one state per category, with the category's tag
/// types, its starting type, and the reason it cannot be used when it has none.
/// </summary>
public static class TagCategories
{
    public static IReadOnlyList<TagCategoryState> From(IEnumerable<TagTypeOption> types)
    {
        ArgumentNullException.ThrowIfNull(types);
        // Copied once so each category's pass filters the same list instead of re-enumerating the
        // input.
        var all = types.ToList();
        return Enum.GetValues<TagCategory>()
            .Select(category =>
            {
                var of = all.Where(type => type.Category == category).ToList();
                if (of.Count == 0)
                {
                    // The empty state keeps the category with no types and a Thai reason telling
                    // the user to load that category's tag family first.
                    return new TagCategoryState(category, of, null,
                        "ไฟล์นี้ยังไม่มี tag ของ" + TagRules.Name(category) + " — โหลด tag family ของหมวดนี้ก่อน (Insert > Load Family) แล้วเปิดคำสั่งใหม่");
                }

                // The first type marked IsDefault wins if several are marked; with none marked,
                // the first type in input order becomes the start.
                var start = of.FirstOrDefault(type => type.IsDefault) ?? of[0];
                return new TagCategoryState(category, of, start.GlobalId, null);
            })
            .ToList();
    }
}
