/*
 * Describes loading one catalog family, pinned by catalog id and version, as a single change
 * operation.
 */
using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Online;

/// <summary>"โหลด" แฟมิลี่จากคลังออนไลน์ ระบุด้วยเลขในคลังและรุ่น.</summary>
public sealed record LoadOnlineFamilyOperation(int CatalogId, int Version, string Name, string Path) : ChangeOperation
{
    public override string Describe() => "โหลดแฟมิลี่ " + Name;
}
