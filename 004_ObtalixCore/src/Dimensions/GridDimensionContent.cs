namespace Obtalix.Core.Dimensions;

/// <summary>
/// contents ของ view กริด — วิว + กริดในวิว + มิติ "ของเรา" + ผนัง (ไม่ระบุ = ว่าง).
/// </summary>
public sealed record GridDimensionViewContents(
    DimensionView View,
    IReadOnlyList<GridLine> Grids,
    IReadOnlyList<OurGridDimension> OurDimensions,
    IReadOnlyList<ExteriorWall>? Walls = null)
{
    /// <summary>
    /// Null walls become an empty list, so callers can iterate Walls without a null check; an
    /// explicitly passed list is kept as given.
    /// </summary>
    public IReadOnlyList<ExteriorWall> Walls { get; init; } = Walls ?? Array.Empty<ExteriorWall>();
}

/// <summary>
/// แปลง <see cref="DimensionSide"/> ไป/กลับจาก token ที่เก็บไว้.
/// </summary>
public static class DimensionSides
{
    /// <summary>token ตัวเล็ก.</summary>
    public static string ToRecord(DimensionSide side) =>
        side.ToString().ToLowerInvariant();

    /// <summary>token → side; `null` = ไม่รู้จัก (ค่าพิมพ์มือ).</summary>
    public static DimensionSide? FromRecord(string? value) =>
        Enum.TryParse<DimensionSide>(value, ignoreCase: true, out var s)
        && Enum.IsDefined(s)
            ? s
            : null;
}

/// <summary>
/// กฎว่า view ใดใส่มิติกริดได้.
/// </summary>
public static class GridDimensionRules
{
    /// <summary>
    /// ใส่มิติได้ไหม — ต้องเป็น plan และไม่ใช่ dependent view.
    /// </summary>
    public static bool CanDimension(DimensionView view) =>
        view.IsPlan && !view.IsDependent;

    /// <summary>
    /// กรองเฉพาะ view ที่ผ่าน <see cref="CanDimension"/>.
    /// </summary>
    public static IReadOnlyList<DimensionView> Offerable(IEnumerable<DimensionView> views) =>
        (views ?? throw new ArgumentNullException(nameof(views)))
            .Where(CanDimension).ToList();
}
