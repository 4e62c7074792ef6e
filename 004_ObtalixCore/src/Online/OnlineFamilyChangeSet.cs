/*
 * Turns a list of online family loads into one change set with a fixed description. It adds one
 * operation per load, in list order, and copies the id, version and name from each load's Family.
 */
using System.Collections.Generic;
using System.Linq;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Online;

/// <summary>
/// แพ็กโหลดเดียว = <b>ความสำเร็จ</b> ไม่ใช่เดลตา — ยกเลิกคืนทั้งก้อน.
/// ส่งเลข CatalogId ตรง ๆ.
/// </summary>
public static class OnlineFamilyChangeSet
{
    public const string Description = "โหลดแฟมิลี่จากคลังออนไลน์";

    public static IChangeSet Build(IReadOnlyList<FamilyLoad> loads)
    {
        ArgumentNullException.ThrowIfNull(loads);
        // An empty list gives a change set with no operations. ToList fixes the operations when
        // the set is built.
        return new ChangeSet(Description,
            loads.Select(l => (ChangeOperation)new LoadOnlineFamilyOperation(
                l.Family.Id, l.Family.Version, l.Family.Name, l.Path)).ToList());
    }
}
