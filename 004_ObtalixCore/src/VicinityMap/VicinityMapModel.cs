using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>ประเภทของหมุด/พื้นวาด — ถนนหลัก, ถนน/ซอย, แม่น้ำ, สะพาน, (วัด=สถานที่,) สถานที่, ที่ตั้งโครงการ.</summary>
/// <remarks>"วัด" เป็น <see cref="Landmark"/> ของสถานที่หนึ่ง.</remarks>
public enum MapKind { MainRoad, LocalRoad, River, Bridge, Temple, Place, Project }

/// <summary>หมุด 1 รายการ. ถนน/แม่น้ำ = เส้น, สะพาน = ช่วง, สถานที่ = จุดเดี่ยว. ทั้งหมดอยู่ในพิกัดแบบ Y-up หน่วยมม.</summary>
/// <param name="Kind">ประเภท.</param>
/// <param name="Name">ชื่อแสดง.</param>
/// <param name="Points">จุดของหมุด: เส้น/สะพาน หลายจุด, สถานที่ 1 จุด.</param>
/// <param name="WidthMm">ความกว้างบนกระดาษ มม.</param>
/// <param name="Landmark">ประเภทของสถานที่ (เช่น "วัด").</param>
public sealed record MapItem(
    string Id,
    MapKind Kind,
    string Name,
    IReadOnlyList<Pt> Points,
    double WidthMm,
    MapLabel? Label = null,
    Landmark? Landmark = null)
{
    /// <summary>
    /// Roads are the two road kinds only; rivers and bridges are lines but do not count as roads.
    /// </summary>
    public bool IsRoad => Kind is MapKind.MainRoad or MapKind.LocalRoad;
    /// <summary>
    /// Symbols are single-point pins; this includes Temple even though edits always store a temple
    /// as Place with the Temple landmark.
    /// </summary>
    public bool IsSymbol => Kind is MapKind.Project or MapKind.Temple or MapKind.Place;
}

/// <summary>แผนผังที่ตั้ง.</summary>
/// <param name="FromNewerVersion">อ่านมาจากไฟล์ของรุ่นใหม่กว่า.</param>
public sealed record MapData(
    IReadOnlyList<MapItem> Items,
    bool FromNewerVersion = false,
    MapFrame? Frame = null,
    bool FromOsm = false,
    LatLon? GeoOrigin = null);

/// <summary>ค่าตั้งต้นของแต่ละประเภท — ความกว้างโดยประมาณ (ถนนใหญ่กว้างกว่าซอย, แม่น้ำกว้าง) และชื่อเริ่มต้น.</summary>
public static class MapDefaults
{
    public const double TextHeightMm = 2.5;

    public const double BridgeGapMm = 1.0;

    public const double BridgeFlareMm = 1.5;
    public const double MinBridgeMm = 1.0;
    public const double PickToleranceMm = 3.0;
    public const double PinHeadRadiusMm = 2.8;
    public const double PinHeadHeightMm = 5.2;

    /// <summary>
    /// Widths are paper millimetres, so on the model they scale with the view, e.g. a 4.0 mm main
    /// road at 1:100 gives 400 model units through MapScale.ToModel.
    /// </summary>
    public static double WidthMm(MapKind kind) => kind switch
    {
        MapKind.MainRoad => 4.0,
        MapKind.LocalRoad => 2.0,
        MapKind.River => 5.0,
        MapKind.Bridge => 0.0,
        // "วัด" เป็น Landmark แบบหนึ่ง — ขนาดหมุดเท่าสถานที่
        MapKind.Temple or MapKind.Place => 7.0,
        MapKind.Project => 8.0,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Project has no number in its name because a map holds only one project site.
    /// </summary>
    public static string BaseName(MapKind kind) => kind switch
    {
        MapKind.MainRoad => "ถนน",
        MapKind.LocalRoad => "ซอย",
        MapKind.River => "แม่น้ำ",
        MapKind.Bridge => "สะพาน",
        MapKind.Temple => "วัด",
        MapKind.Place => "สถานที่",
        MapKind.Project => "ที่ตั้งโครงการ",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };
}

/// <summary>ขนาดกระดาษ→โมเดล ตามมาตราส่วนของวิว.</summary>
public static class MapScale
{
    public static double ToModel(double paperMm, int viewScale) => paperMm * viewScale;
}
