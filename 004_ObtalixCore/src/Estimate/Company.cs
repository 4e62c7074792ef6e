namespace Obtalix.Core.Estimate;

/// <summary>A company that issues estimates: its names, contact details, tax id and logo file.</summary>
public sealed record Company(
    Guid Id,
    string NameTh,
    string NameEn,
    string Address,
    string Phone,
    string Email,
    string TaxId,
    string LogoFile)
{
    /// <summary>What is missing before the company can be kept; null when nothing is.</summary>
    public string? Problem() => NameTh.Trim().Length == 0 ? "ใส่ชื่อบริษัท" : null;
}
