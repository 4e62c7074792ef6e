namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// One code of the UniFormat catalog (C · C10 · C1001 · C1001001 — levels 1 to 4): its parent,
/// level, names, the unit it is shown in, whether it is in use, and its sub-group, spec and
/// weight per metre.
/// </summary>
public sealed record UniFormatCode(
    string Code,
    string Parent,
    int Level,
    string NameTh,
    string NameEn,
    string Unit,
    bool Active,
    string Group,
    string Spec,
    decimal? Kg)
{
    /// <summary>The shapes a code may take: a letter, then 2, 4 or 7 digits.</summary>
    public const string Pattern = @"^[A-Z](\d{2}(\d{2}(\d{3})?)?)?$";
}
