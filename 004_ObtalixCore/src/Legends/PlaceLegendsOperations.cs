using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Legends;

/// <summary>One type's elevation and plan on a page.</summary>
public sealed record PlaceLegendDrawingsOperation(
    string PageKey,
    string TypeGlobalId,
    string TypeMark,
    PagePoint ElevationBase,
    PagePoint PlanCentre,
    int WidthMm,
    int HeightMm,
    OpeningKind Kind,
    int SillMm = 0) : ChangeOperation
{
    public override string Describe() => $"วางรูปด้านและแปลน {TypeMark}";
}

/// <summary>Texts on a page, under a key. Two are equal when their page, key and texts are.</summary>
public sealed record PlaceLegendTextsOperation(string PageKey, string TypeMark, IReadOnlyList<LegendText> Texts) : ChangeOperation
{
    public override string Describe() => $"เขียนตาราง {TypeMark}";

    /// <summary>
    /// Texts are compared in order, item by item, so two operations with equal but separately built
    /// lists are equal.
    /// </summary>
    public bool Equals(PlaceLegendTextsOperation? other) =>
        other is not null && PageKey == other.PageKey && TypeMark == other.TypeMark && Texts.SequenceEqual(other.Texts);

    /// <summary>
    /// The hash leaves out the texts; equal operations still share a page and key, so they hash the
    /// same.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(PageKey, TypeMark);
}

/// <summary>The 3D picture, placed in its area on a page.</summary>
public sealed record PlaceLegendPictureOperation(string PageKey, string ImagePath, Rect Area) : ChangeOperation
{
    public override string Describe() => "วางภาพ 3D";
}
