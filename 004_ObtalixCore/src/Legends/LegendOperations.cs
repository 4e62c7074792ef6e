/*
 * Defines the change operations for legend pages: adding shared parameters, preparing, reusing or
 * clearing a page, and drawing sheet frames and table lines. Each one returns a Thai description
 * from Describe. Records holding lists override Equals to compare list contents, because default
 * record equality compares list references. GetHashCode then uses only the key and list count, so
 * equal operations still hash alike.
 */
using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Legends;

public sealed record EnsureLegendParametersOperation(
    IReadOnlyList<SharedParameterSpec> Parameters) : ChangeOperation
{
    public override string Describe() => "เพิ่ม Shared Parameter ของประตูหน้าต่าง";
    /// <summary>
    /// Equal when both hold the same parameters in the same order.
    /// </summary>
    public bool Equals(EnsureLegendParametersOperation? other) => other is not null
        && Parameters.SequenceEqual(other.Parameters);
    /// <summary>
    /// Count alone keeps hashes consistent with the element-wise Equals.
    /// </summary>
    public override int GetHashCode() => Parameters.Count;
}

public sealed record PrepareLegendPageOperation(string Key, string Name, int Scale) : ChangeOperation
{
    public override string Describe() => $"เตรียมหน้า {Name}";
}

public sealed record UseOpenLegendOperation(
    string ViewGlobalId,
    string Name,
    double OriginX,
    double OriginY) : ChangeOperation
{
    public override string Describe() => $"วางต่อท้ายใน {Name}";
}

public sealed record ClearLegendPageOperation(string ViewGlobalId, string Name) : ChangeOperation
{
    public override string Describe() => $"ล้างหน้า {Name} ที่ไม่ใช้แล้ว";
}

public sealed record DrawLegendSheetsOperation(string PageKey, IReadOnlyList<Rect> Frames) : ChangeOperation
{
    public override string Describe() => $"ตีกรอบกระดาษ {Frames.Count} หน้า";
    public bool Equals(DrawLegendSheetsOperation? other) => other is not null
        && PageKey == other.PageKey && Frames.SequenceEqual(other.Frames);
    /// <summary>
    /// Frames.Count rather than the list reference, matching SequenceEqual equality.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PageKey, Frames.Count);
}

public sealed record DrawLegendLinesOperation(string PageKey, IReadOnlyList<Segment> Lines) : ChangeOperation
{
    public override string Describe() => $"ตีเส้นตาราง {PageKey}";
    public bool Equals(DrawLegendLinesOperation? other) => other is not null
        && PageKey == other.PageKey && Lines.SequenceEqual(other.Lines);
    /// <summary>
    /// Same pattern as the frame operation: key plus count, matching element-wise Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PageKey, Lines.Count);
}
