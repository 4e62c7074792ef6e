using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Families;

/// <summary>Writes a text value into one parameter of a family type.</summary>
public sealed record SetTypeTextOperation(
    string TypeGlobalId,
    string TypeLabel,
    string ParameterKey,
    string ParameterName,
    string Value) : ChangeOperation
{
    public override string Describe() => $"แก้ {ParameterName} ของ {TypeLabel}";
}
