using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>
/// พิมพ์เขียวพื้นที่แผนที่บริเวณงาน — ล้วนโดเมน ไม่แตะ SQLite
///
/// ระบบพิกัด: microns เหมือนระบบลาก (Pt = (X,Y) หน่วย µm) และ "1:N บนขนาดจริง
/// คือ ×N" — เลเอาต์ ×(10^6/N) ล้อระบบนี้พอดี เลยใช้ Pt เลย ไม่สร้างระบบพิกัด
/// แยก. ระนาบ UI แกน Y ลงล่าง (เพิ่ม Y = ลง), ค่าจาก OSM (waymarks) แกน Y
/// ขึ้น (+lat=เหนือ)
/// </summary>

/// <summary>
/// ขนาดกระดาษหน่วย mm (A4–A1) — ล้วนตัวเลข ไม่ยุ่งปุ่มพิมพ์ PDF (ISO 216,
/// มิลลิเมตรตรงพิมพ์ตามระนาบแผนพอดี ไม่สเกลเพี้ยน) [BEAN-OSM-CIVIL-MAP]
/// </summary>
/// <param name="Name">ชื่อสำเร็จรูป หรือ "กำหนดเอง" จาก <see cref="Custom"/></param>
public sealed record MapPaper(string Name, double WidthMm, double HeightMm)
{
    public static IReadOnlyList<string> Names { get; } = ["A4", "A3", "A2", "A1"];

    public static MapPaper Of(string name, bool landscape)
    {
        // Any name outside A4–A1, including the custom label, throws here, so custom sizes must go
        // through Custom.
        var (w, h) = name switch
        {
            "A4" => (210.0, 297.0),
            "A3" => (297.0, 420.0),
            "A2" => (420.0, 594.0),
            "A1" => (594.0, 841.0),
            _ => throw new ArgumentOutOfRangeException(nameof(name)),
        };
        // Landscape swaps width and height but keeps the name, so A3 landscape is 420 × 297 mm.
        return landscape ? new MapPaper(name, h, w) : new MapPaper(name, w, h);
    }

    public static MapPaper Custom(double widthMm, double heightMm)
        => new("กำหนดเอง", widthMm, heightMm);

    /// <summary>มาตราส่วนปัดสวย — แถว default</summary>
    public static IReadOnlyList<int> Scales { get; } =
        [500, 1000, 1500, 2000, 2500, 3000, 4000, 5000, 7500, 10000, 15000, 20000, 25000, 50000];

    /// <summary>
    /// Picks the smallest listed scale not below exact, with a 1e-6 tolerance so an exact of
    /// 999.9999999 still gives 1000; anything above 50000 falls back to the last entry, 50000.
    /// </summary>
    public static int RoundScale(double exact)
        => Scales.FirstOrDefault(s => s >= exact - 1e-6, Scales[^1]);
}

/// <summary>
/// กรอบพิมพ์แผนที่: ศูนย์กรอบ + ขนาดกระดาษ × มาตราส่วน (screen-intent
/// 2026-07-21) — กระดาษคือขอบเขต; ขอบเขตส่งออกคำนวณจากกรอบ+กินแบ่งแปลน,
/// แปลนที่อยู่ใน/ติดกรอบดึงฉากทั้งใบ. ไม่แตะระบบพิกัด: กรอบ×scale คือ
/// ระยะจริงแล้ว และ 1:N บนขนาดจริง = ×N
/// </summary>
public sealed record MapFrame(Pt Centre, MapPaper Paper, int Scale)
{
    /// <summary>
    /// Paper mm × Scale gives real size in mm, which reads as µm in the ×(10^6/N) layout; A3
    /// landscape at 1:1000 is 420,000 wide.
    /// </summary>
    public double WidthMm => Paper.WidthMm * Scale;
    public double HeightMm => Paper.HeightMm * Scale;

    /// <summary>
    /// Min and Max span the frame symmetrically about Centre; Y grows downward on the UI plane, so
    /// Min.Y is the top edge there.
    /// </summary>
    public Pt Min => new(Centre.X - WidthMm / 2, Centre.Y - HeightMm / 2);
    public Pt Max => new(Centre.X + WidthMm / 2, Centre.Y + HeightMm / 2);

    /// <summary>กรอบขยายออกทุกด้าน <paramref name="share"/> (0.15 = ขยาย 15%
    /// ของขนาด) — ขอบเขตส่งออกกิน ~15% นอกกรอบ, แบ่งแปลน centre-out ยิงนอกขอบ</summary>
    public (Pt Min, Pt Max) Grown(double share) => (
        new Pt(Min.X - WidthMm * share, Min.Y - HeightMm * share),
        new Pt(Max.X + WidthMm * share, Max.Y + HeightMm * share));
}

/// <summary>
/// แปลง lat/lon ↔ µm โปรเจกต์เฉพาะจุด ปรับด้วย cos ละติจูดที่จุดศูนย์กลาง
/// (span ≤ 5 กม. ความคลาดเคลื่อนเล็กมาก). +lat → +Y, +lon → +X
/// </summary>
public sealed record GeoProjection(double CentreLat, double CentreLon)
{
    /// <summary>
    /// Metres per degree of arc on a 6,371 km sphere, so both axes share one constant; only
    /// longitude is scaled by Cos.
    /// </summary>
    private const double MetresPerDegree = 111_194.92664455873; // เมตรต่อองศา บนทรงกลมรัศมีเฉลี่ย 6,371 กม.

    /// <summary>
    /// Cos is taken at the centre latitude only, so east-west distances drift as a point moves
    /// north or south of the centre.
    /// </summary>
    private double Cos => Math.Cos(CentreLat * Math.PI / 180);

    /// <summary>ภูมิศาสตร์ → model µm (ใช้จริง)</summary>
    public Pt ToModel(double lat, double lon) => new(
        (lon - CentreLon) * MetresPerDegree * Cos * 1000,
        (lat - CentreLat) * MetresPerDegree * 1000);

    /// <summary>model µm → ภูมิศาสตร์ (test round-trip)</summary>
    public (double Lat, double Lon) ToLatLon(Pt model) => (
        CentreLat + (model.Y / 1000) / MetresPerDegree,
        CentreLon + (model.X / 1000) / MetresPerDegree / Cos);
}

/// <summary>เลเยอร์เปิด/ปิด [BEAN-OSM-CIVIL-MAP] — ค่าเริ่มต้นเปิดทุกชั้น
/// ยกเว้นถนนเล็ก</summary>
public sealed record MapLayers(bool MainRoads, bool LocalRoads, bool Rivers,
    bool Bridges, bool Temples, bool Places, bool SmallRoads)
{
    public static MapLayers Default { get; } = new(true, true, true, true, true, true, false);
}

/// <summary>ฟีเจอร์จาก OSM — ประเภท + ชื่อ (ว่างถ้าไม่มี) + จุดพิกัด model
/// และชนิดสถานที่สำคัญ (ถ้ามี)</summary>
public sealed record OsmFeature(MapKind Kind, string Name,
    IReadOnlyList<Pt> Points, Landmark? Landmark = null);
