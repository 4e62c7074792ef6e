/*
 * Builds one change set from purchased library items, with one file-load operation per item, in
 * list order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Online;

/// <summary>
/// ชุดการเปลี่ยนของ "โหลดแฟมิลี่จากไฟล์ที่ซื้อ"
/// 
/// แต่ละไฟล์เป็นการเปลี่ยนของตัวเอง — ยกเลิกทีละรายการได้
/// (ซื้อ N แล้วยกเลิก 1 ควรเหลือ N−1 ไม่ใช่ 0).
/// </summary>
public static class PurchasedFamilyChangeSet
{
    public const string Description = "โหลดแฟมิลี่จากไฟล์ที่ซื้อ";

    public static IChangeSet Build(IReadOnlyList<LibraryItem> families)
    {
        ArgumentNullException.ThrowIfNull(families);

        return new ChangeSet(Description,
            families.Select(f => (ChangeOperation)new LoadFamilyFileOperation(
                f.Path, Path.GetFileNameWithoutExtension(f.Name))).ToList());
    }
}
