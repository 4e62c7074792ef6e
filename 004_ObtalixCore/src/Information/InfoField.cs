namespace Obtalix.Core.Information;

/// <summary>The ⓘ panel's model of one field. <see cref="InfoField.Scope"/> tells the UI
/// which picker a field belongs in, and <see cref="InfoField.Kind"/> which editor.
///
/// A field with a <see cref="InfoField.ReadOnlyReason"/> is not editable and must disable
/// its editor.</summary>
public sealed record InfoField(
    string Key,
    string Label,
    InfoScope Scope,
    InfoKind Kind,
    string Display,
    string? EditValue,
    string? ReadOnlyReason,
    bool Positive = false,
    IReadOnlyList<InfoOption>? Options = null)
{
    /// <summary>
    /// Editability depends only on whether a reason is present; an empty reason string still makes
    /// the field read-only.
    /// </summary>
    public bool Editable => ReadOnlyReason is null;
}
