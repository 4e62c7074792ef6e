/*
 * Wraps a plan schema version number and checks whether it lies in the supported range.
 */
namespace Obtalix.Core.Provenance;

/// <summary>
/// รุ่นของแบบแปลน ← <c>plan_spec.PLAN_SCHEMA_VERSION · ALLOWED_PLAN_SCHEMAS</c>
/// </summary>
public readonly record struct SchemaVersion(int Value)
{
    /// <summary><c>1</c> · เพิ่ม <c>schema_version</c> + <c>design_check</c></summary>
    public const int CurrentValue = 1;

    public static SchemaVersion Current => new(CurrentValue);

    /// <summary>
    /// Only 1 through CurrentValue inclusive pass; zero, negatives and newer versions fail.
    /// </summary>
    public bool IsSupported => Value >= 1 && Value <= CurrentValue;

    public override string ToString() => $"v{Value}";
}
