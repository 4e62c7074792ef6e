using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Library;

namespace Obtalix.Ui;

/// <summary>
/// ช่องทางถามคำหน่วยที่ซ่อนไว้ (<see cref="Hidden"/>) และลบคำหน่วย (<see cref="Remove"/>)
/// ตามชนิดปริมาณ
/// </summary>
public sealed record UnitWordHost(
    Func<QuantityKind, IReadOnlySet<string>> Hidden,
    Func<QuantityKind, string, int> Remove)
{
    /// <summary>ผูกกับ <see cref="LibraryStore"/></summary>
    public static UnitWordHost Of(LibraryStore store)
        => new(store.HiddenUnits, store.RemoveUnitWord);
}
