namespace Obtalix.Core.Estimate.Library;

/// <summary>Result of a library import — row-level upsert counts.</summary>
public sealed record ImportResult(int Added, int Updated, int Unchanged)
{
    /// <summary>
    /// N0 formats with thousands separators and no decimals, using the current culture.
    /// </summary>
    public string Summary => $"เพิ่ม {Added:N0} · แก้ {Updated:N0} · เท่าเดิม {Unchanged:N0}";
}
