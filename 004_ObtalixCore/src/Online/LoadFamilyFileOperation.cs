/*
 * Describes loading one purchased family file, identified by its path, as a single change
 * operation.
 */
using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Online;

/// <summary>
/// "โหลด" แฟมิลี่จากไฟล์ที่ซื้อ — หนึ่งไฟล์ต่อหนึ่งการเปลี่ยน.
/// </summary>
public sealed record LoadFamilyFileOperation(string Path, string Name) : ChangeOperation
{
    public override string Describe() => "โหลดแฟมิลี่ " + Name;
}
