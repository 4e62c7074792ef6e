namespace Obtalix.Core.Estimate.Library;

/// <summary>A row of the cost database: what something costs per one unit (หน่วย).</summary>
public sealed record CostItem(
    string Code,
    string Name,
    string Unit,
    decimal MatRate,
    decimal LabRate,
    DateOnly? PriceDate,
    string Shop,
    string Brand,
    string Remark,
    IReadOnlyList<string> Wbs,
    string Source,
    bool Active = true,
    string Barcode = "",
    string Description = "")
{
    /// <summary>ม.14 is the class of the thing: the first seven characters of a valid code.</summary>
    public string MasterFormat => ProductCode.IsValid(Code) ? Code[..7] : string.Empty;

    /// <summary>Equal in every field, with the WBS codes compared by content rather than by list.</summary>
    public bool SameAs(CostItem other) => this with { Wbs = [] } == other with { Wbs = [] }
        && Wbs.SequenceEqual(other.Wbs, StringComparer.Ordinal);
}
