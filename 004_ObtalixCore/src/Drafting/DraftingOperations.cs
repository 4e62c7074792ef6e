/*
 * Defines record commands for drafting changes to a layer or view, each a ChangeOperation whose
 * Describe returns a short Thai label, with record value equality letting matching operations
 * compare equal.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.Drafting;

public sealed record ScaleLayerImageOperation(string Layer, string ViewId, Pt Centre, double Factor)
    : ChangeOperation
{
    /// <summary>
    /// Factor is shown with up to three decimals, so 1.23456 gives ×1.235 and 2 gives ×2.
    /// </summary>
    public override string Describe() => $"ย่อขยายภาพอ้างอิง ×{Factor:0.###}";
}

/// <summary>บันทึกเลย์เอาต์ของ layer หนึ่งแผน</summary>
public sealed record SaveLayerOperation(string Layer, string ViewId, string Json) : ChangeOperation
{
    public override string Describe() => "บันทึกข้อมูล";
}

/// <summary>ตั้งสเกล + กรอบวิวของแผน</summary>
public sealed record FrameViewOperation(string ViewId, int Scale, Pt Min, Pt Max, bool Crop = true)
    : ChangeOperation
{
    /// <summary>
    /// Crop chooses whether the label mentions the view frame; Scale 1200 shows as 1:1,200 under a
    /// culture using comma group separators.
    /// </summary>
    public override string Describe() => Crop
        ? $"ตั้งสเกล 1:{Scale:N0} + กรอบวิว"
        : $"ตั้งสเกล 1:{Scale:N0}";
}

public sealed record UngroupLayerOperation(string Layer, string ViewId) : ChangeOperation
{
    public override string Describe() => "แยกกลุ่มเดิม";
}

public sealed record GroupLayerOperation(string Layer, string ViewId, string Name)
    : ChangeOperation
{
    public override string Describe() => "รวมกลุ่ม " + Name;
}

public sealed record ForgetLayerOperation(string Layer, string ViewId,
    IReadOnlyList<string> Keep) : ChangeOperation
{
    public override string Describe() => "ปล่อยของที่วาดเป็นเส้น/อักษรธรรมดา";
    /// <summary>
    /// Compares Keep element by element, since default record equality would compare the list
    /// references; operations keeping the same names in the same order are equal.
    /// </summary>
    public bool Equals(ForgetLayerOperation? other) => other is not null && Layer == other.Layer
        && ViewId == other.ViewId && Keep.SequenceEqual(other.Keep);
    /// <summary>
    /// Keep is left out of the hash, which stays consistent because equal operations always share
    /// Layer and ViewId.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Layer, ViewId);
}

public sealed record MoveLayerImageOperation(string Layer, string ViewId, double Dx, double Dy)
    : ChangeOperation
{
    public override string Describe() => "ย้ายภาพอ้างอิงตามกลุ่ม";
}
