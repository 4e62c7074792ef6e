namespace Obtalix.Core.Dimensions;

/// <summary>
/// Which linear dimension type to create new dimensions with, as the place the
/// user's choice is built.
/// </summary>
public static class DimensionTypeChoice
{
    /// <summary>Why a file cannot be asked anything.</summary>
    public const string WhyNone =
        "ไฟล์นี้ยังไม่มี dimension type แบบ linear — สร้างหรือโหลดจากไฟล์อื่นก่อน " +
        "(Transfer Project Standards) แล้วเปิดคำสั่งใหม่";

    /// <summary>
    /// "OBTALIX (ตามตั้งค่า)" first, then the file's own types in their given
    /// order. No types at all is no options.
    /// </summary>
    public static IReadOnlyList<DimensionTypeOption> Options(IReadOnlyList<DimensionTypeOption> types)
    {
        ArgumentNullException.ThrowIfNull(types);

        // With no file types the list is empty, not just the standard entry; callers use that to
        // show WhyNone.
        if (types.Count == 0)
        {
            return Array.Empty<DimensionTypeOption>();
        }

        // The standard entry comes first, and it is the only entry with IsDefault.
        var options = new List<DimensionTypeOption> { Standard };
        // IsDefault is cleared on the file's types so Starting always opens on the standard entry.
        options.AddRange(types.Select(type => type with { IsDefault = false }));
        return options.AsReadOnly();
    }

    /// <summary>
    /// What the selector opens on: the default option, else the first, or — for
    /// an empty options list — nothing.
    /// </summary>
    public static DimensionTypeOption? Starting(IReadOnlyList<DimensionTypeOption> types)
    {
        ArgumentNullException.ThrowIfNull(types);
        // Falls back to the first entry when none is marked default, and to null for an empty
        // list.
        return types.FirstOrDefault(type => type.IsDefault) ?? types.FirstOrDefault();
    }

    /// <summary>
    /// "kh:standard" is a fixed id for the settings-driven choice; it is not a type in the file.
    /// </summary>
    public static DimensionTypeOption Standard { get; } =
        new(GlobalId: "kh:standard", Name: "OBTALIX (ตามตั้งค่า)", IsDefault: true);
}

/// <summary>
/// A linear dimension type as the file sees it.
/// </summary>
/// <param name="GlobalId">Identity to create the new dimensions with.</param>
/// <param name="Name">What the user reads the choice by.</param>
/// <param name="IsDefault">Whether the selector opens on this option.</param>
public sealed record DimensionTypeOption(string GlobalId, string Name, bool IsDefault);
