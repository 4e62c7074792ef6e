/*
 * Models a bill of quantities as headings holding assemblies holding product lines, with money
 * totalled upward. Lines price themselves, assemblies sum lines, and headings add their manual
 * lines. Percent lines charge Qty times MatRate as material only.
 */
namespace Obtalix.Core.Estimate;

public sealed record BoqProductLine(
    string CostCode, string Name, string Unit, decimal Qty, decimal MatRate, decimal LabRate,
    decimal WastePct, string Remark, bool Priced, bool Percent, string? Problem = null,
    bool TypeEdited = false, string? ManualId = null, bool ProjectEdited = false,
    IReadOnlyList<LengthPart>? Parts = null)
{
    public int PieceCount => Parts?.Sum(p => p.Count) ?? 0;
    public LineMoney MoneyOf(LengthPart part) => LineMoney.Of(part.Metres, MatRate, LabRate, WastePct);
    public bool Manual => ManualId != null;
    public LineMoney Money => Percent ? new LineMoney(Qty * MatRate, 0m) : LineMoney.Of(Qty, MatRate, LabRate, WastePct);
    /// <summary>
    /// Non-percent quantity is grossed up by waste, e.g. Qty 10 with WastePct 5 shows 10.5.
    /// </summary>
    public decimal ShownQty => Percent ? Qty : Qty * (1m + WastePct / 100m);
    /// <summary>
    /// Derives the rate as Money.Lab over ShownQty, falling back to LabRate for percent lines, no
    /// waste, or zero shown quantity, which avoids dividing by zero.
    /// </summary>
    public decimal ShownLabRate => Percent || WastePct <= 0m || ShownQty == 0m ? LabRate : Money.Lab / ShownQty;
}

public sealed record BoqAssembly(
    string Code, string Name, CodeSource Source, string? RecipeFrom,
    IReadOnlyList<BoqType> Types, IReadOnlyList<BoqProductLine> Lines,
    (decimal Rate, string Unit)? Primary, string Level = "")
{
    public string Title => Level.Length > 0 ? $"{Name} · {Level}" : Name;
    public bool HasRecipe => RecipeFrom != null;
    /// <summary>
    /// An assembly without types sorts at 0.
    /// </summary>
    public int LevelOrder => Types.Count > 0 ? Types.Min(t => t.LevelOrder) : 0;
    public LineMoney Money => new(Lines.Sum(l => l.Money.Mat), Lines.Sum(l => l.Money.Lab));

    // What this assembly counts in on the schedule.
    public string PieceUnit => Primary is { Unit: var unit }
                               && Library.UniFormat.KindFromUnit(unit) == Quantity.QuantityKind.Count
        ? unit
        : "ชิ้น";
}

// One chapter of the schedule: the bodies of work, then the manually entered lines.
public sealed record BoqHeading(
    string Wbs, string Name, IReadOnlyList<BoqAssembly> Assemblies,
    IReadOnlyList<BoqProductLine>? ManualLines = null)
{
    /// <summary>
    /// Null manual lines read as empty so totals need no null checks.
    /// </summary>
    public IReadOnlyList<BoqProductLine> Manual => ManualLines ?? [];
    public LineMoney Money => new(Assemblies.Sum(a => a.Money.Mat) + Manual.Sum(l => l.Money.Mat),
        Assemblies.Sum(a => a.Money.Lab) + Manual.Sum(l => l.Money.Lab));
}
