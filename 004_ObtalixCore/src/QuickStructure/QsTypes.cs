using System;
using System.Collections.Generic;
using System.Linq;
using Obtalix.Core.Naming;

namespace Obtalix.Core.QuickStructure;

/// <summary>
/// แม็ปรายการชนิดบนเครื่อง ← <c>plan_quick.quick_start</c> ·
/// <c>_quick_factory_pick</c>
/// </summary>
public static class QsTypes
{
    /// <summary>`Footing(` · `Column(` · `Beam(` จาก ifc_fixes</summary>
    public static string FamilyOf(QsKind kind) => kind switch
    {
        QsKind.Footing => "Footing(",
        QsKind.Column => "Column(",
        _ => "Beam(",
    };

    /// <summary>
    /// เลือกชนิดที่จะตั้งทันที — ตระกูลตรงกับประเภทก่อน
    /// ถ้าไม่มีใช้ตระกูลเก่า ถ้าไม่มีอีกใช้ตัวแรก
    /// </summary>
    public static QsType? Preferred(IReadOnlyList<QsType> types, QsKind kind)
        => types.FirstOrDefault(t => LorrivanNames.StartsWith(
               t.Family, FamilyOf(kind), StringComparison.Ordinal))
        ?? types.FirstOrDefault(t => LorrivanNames.IsOld(t.Family))
        ?? types.FirstOrDefault();
}
