/*
 * Change operation renaming a family type; its description names the type's label and the new
 * name.
 */
using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Families;

/// <summary>Renames a family type.</summary>
public sealed record RenameTypeOperation(string TypeGlobalId, string TypeLabel, string NewName) : ChangeOperation
{
    public override string Describe() => $"เปลี่ยนชื่อ type {TypeLabel} เป็น {NewName}";
}
