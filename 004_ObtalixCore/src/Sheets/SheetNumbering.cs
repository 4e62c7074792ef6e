namespace Obtalix.Core.Sheets;

/// <summary>One recognised numbering convention (e.g. "000.A-01" => Prefix "000.A", Separator "-", Digits 2).</summary>
public sealed record SnParts(string Prefix, string Separator, int Digits, int? Value);

/// <summary>A numbering group inside one discipline — sheets that share a prefix and a scheme.</summary>
public sealed record SnGroup(string Prefix, string Separator, int Digits, int Start, int Step, IReadOnlyList<string> Sheets)
{
    /// <summary>
    /// Start below zero becomes 0 and Digits is held to 1..6, so Digits 0 gives 1 and Digits 9
    /// gives 6.
    /// </summary>
    public SheetNumberFormat Format => new(Prefix, Math.Max(0, Start), Math.Clamp(Digits, 1, 6), Separator);
    /// <summary>
    /// An empty prefix gives the key "—", so ungrouped sheets share one key.
    /// </summary>
    public string Key => Prefix.Length == 0 ? "—" : Prefix + Separator;
}

/// <summary>
/// A renumbering plan: the new number for each sheet id, the rename steps to apply, the sheet order,
/// how many sheets change and any clashing numbers.
/// </summary>
public sealed record SnPlan(IReadOnlyDictionary<string, string> Numbers, IReadOnlyList<(string From, string To)> Steps,
    IReadOnlyList<string> Order, int Changed, IReadOnlyList<string> Clashes)
{
    /// <summary>
    /// Throws KeyNotFoundException when the id has no entry in Numbers.
    /// </summary>
    public string Number(string id) => Numbers[id];
}
