using Obtalix.Core.Abstractions;

namespace Obtalix.Core.ProjectInfo;

/// <summary>Writes a text value into one built-in parameter of an element.</summary>
public sealed record SetParameterOperation(
    string GlobalId,
    string BuiltInParameter,
    string Value,
    string DisplayName) : ChangeOperation
{
    public override string Describe() => "ตั้ง " + DisplayName;
}
