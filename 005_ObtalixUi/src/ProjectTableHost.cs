using System;
using Obtalix.Core.Estimate.Readiness;

namespace Obtalix.Ui
{
    /// <summary>วิธีที่ Ui ใช้คุยกับ Revit เรื่องตารางโครงการ</summary>
    public sealed record ProjectTableHost(
        Func<string, long?> CategoryId,
        Action<Action<ProjectTable>> Read,
        Action<string, int, Action<TableLoadResult>> Load);
}
