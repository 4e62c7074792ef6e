/*
 * Holds editable default reinforcement for one stair type: bar layers for each zone, reach ratios
 * and embedment lengths. Optional layers and support sets may be null, and the read-only *Of
 * properties substitute a built-in layer, so callers always get a value. Default builds a full set
 * whose on/off flags depend on the stair kind. StSupportSet turns a reach setting into a distance
 * on a flight and a bar diameter into an embedment length. For example, ReachOn with Reach 0.25,
 * Run 3000 and Cos 0.8 gives 0.25·3000·0.8 = 600.
 */
using System;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>ค่าตั้งต้นของชนิดบันได — ผู้ใช้แก้ได้ในหน้าจอ</summary>
public sealed record StType(
    string Mark,
    StKind Kind,

    // ── เหล็กประธาน ──
    SbLayer Main,
    SbLayer Dist,

    // ── เหล็กเสริมบนปลายช่วง ──
    SbLayer TopEnd,
    /// <summary>สัดส่วนระยะยื่นของเหล็กเสริมบน</summary>
    double TopReach,
    SbLayer TopDist,

    // ── เหล็กชานพัก — ล่าง/บน ──
    SbLayer LandingBottom,
    SbLayer LandingBottomDist,
    SbLayer LandingTop,
    SbLayer LandingTopDist,

    // ── เหล็กจมูกบันได ──
    SbLayer Nosing,
    /// <summary>ระยะฝังปลายล่าง มม.</summary>
    double LdBottom = 500,
    /// <summary>ระยะฝังปลายบน มม.</summary>
    double LdTop = 500,

    // ── เหล็กขั้นบันได ──
    SbLayer? StepBars = null,
    /// <summary>รูปเหล็กขั้นบันได</summary>
    StStepShape StepShape = StStepShape.Crossed,

    // ── เหล็กด้านใน ──
    SbLayer? InnerBars = null,
    /// <summary>ระยะปลายเหล็กขั้นบันได</summary>
    double StepTail = 0,
    /// <summary>รูปพับ</summary>
    StFoldShape FoldShape = StFoldShape.Zigzag
)
{
    /// <summary>เหล็กด้านใน — ถ้าไม่ระบุใช้ DB12</summary>
    public SbLayer InnerOf => InnerBars ?? new SbLayer(false, new FtBar("DB", 12), 0, 0, 0, false, 0);

    /// <summary>
    /// Fallback step bars are RB9 at 150 with the first flag true, whereas InnerOf's fallback
    /// passes false and spacing 0.
    /// </summary>
    public SbLayer StepOf => StepBars ?? new SbLayer(true, new FtBar("RB", 9), 150, 0, 0, false, 0);

    // ── จุดรองรับหัว-ท้าย ──

    /// <summary>ระยะยื่นเหล็กเสริมบน มม.</summary>
    public double TopReachMm { get; init; }

    /// <summary>จุดรองรับปลายล่าง — null = ใช้ค่าตั้งต้น</summary>
    public StSupportSet? FootSet { get; init; }

    /// <summary>จุดรองรับปลายบน — null = ใช้ค่าตั้งต้น</summary>
    public StSupportSet? HeadSet { get; init; }

    /// <summary>จุดรองรับปลายล่าง หรือค่าตั้งต้น DB12 ถ้าไม่ระบุ</summary>
    public StSupportSet FootOf => FootSet ?? new StSupportSet(null, new SbLayer(false, new FtBar("DB", 12), 150, 0, 0, false, 0), 0.25, 0, LdBottom);

    /// <summary>
    /// The fallback passes LdD 0, so Ld(d) ignores the diameter and returns LdTop (500 unless
    /// changed). FootOf does the same with LdBottom.
    /// </summary>
    public StSupportSet HeadOf => HeadSet ?? new StSupportSet(null, new SbLayer(false, new FtBar("DB", 12), 150, 0, 0, false, 0), 0.25, 0, LdTop);

    /// <summary>
    /// Stepped turns off TopEnd, TopDist, StepBars and InnerBars and tightens Dist spacing to 150.
    /// Landing is the only kind that turns on the four landing layers. FootSet and HeadSet are
    /// filled here, so FootOf and HeadOf never fall back for a type built this way.
    /// </summary>
    public static StType Default(string mark, StKind kind)
    {
        // The same DB12 instance is shared by every main, top, landing, nosing and support layer
        // below.
        var bar = new FtBar("DB", 12);
        // RB9 is used for the distribution layers and the step bars.
        var st = new FtBar("RB", 9);
        // The explicit support sets below use LdD 42 rather than 0, so for a 12 mm bar Ld returns
        // 42·12 = 504, not the 500 in LdMm.
        return new StType(mark, kind,
            Main: new SbLayer(true, bar, 150.0, 0, 0, false, 0),
            Dist: new SbLayer(true, st,  kind == StKind.Stepped ? 150 : 200, 0, 0, false, 0),
            TopEnd: new SbLayer(kind != StKind.Stepped, bar, 200.0, 0, 0, false, 0),
            TopReach: 0.25,
            TopDist: new SbLayer(kind != StKind.Stepped, st,  200, 0, 0, false, 0),
            LandingBottom: new SbLayer(kind == StKind.Landing, bar, 150.0, 0, 0, false, 0),
            LandingBottomDist: new SbLayer(kind == StKind.Landing, st, 200, 0, 0, false, 0),
            LandingTop:    new SbLayer(kind == StKind.Landing, bar, 200.0, 0, 0, false, 0),
            LandingTopDist: new SbLayer(kind == StKind.Landing, st, 200, 0, 0, false, 0),
            Nosing: new SbLayer(true, bar, 0, 0, 0, false, 0),
            LdBottom: 500, LdTop: 500,
            StepBars: new SbLayer(kind != StKind.Stepped, st, 150, 0, 0, false, 0),
            InnerBars: new SbLayer(kind != StKind.Stepped, bar, 0, 0, 0, false, 0),
            StepTail: 100
        )
        {
            FootSet =  new(null, new SbLayer(true, bar, 150.0, 0, 0, false, 0), 0.25, 42, 500),
            HeadSet =  new(null, new SbLayer(true, bar, 150.0, 0, 0, false, 0), 0.25, 42, 500),
        };
    }

    /// <summary>
    /// Any value other than Landing or Stepped, including one not listed, falls through to the
    /// single-flight name.
    /// </summary>
    public static string KindName(StKind kind) => kind switch
    {
        StKind.Landing => "บันไดมีชานพัก",
        StKind.Stepped => "บันไดพับผ้า",
        _ => "บันไดช่วงเดียว"
    };

    /// <summary>
    /// Uses the same mapping as KindName, with the same fallthrough to "Straight Stair".
    /// </summary>
    public static string KindEnglish(StKind kind) => kind switch
    {
        StKind.Landing => "Stair with Landing",
        StKind.Stepped => "Stepped Stair",
        _ => "Straight Stair"
    };

    /// <summary>ชื่อชนิดจุดรองรับ</summary>
    public static string SupportName(StSupport s) => s switch
    {
        StSupport.Floor => "พื้น",
        StSupport.Beam => "คาน",
        StSupport.Landing => "ชานพัก",
        StSupport.Ground => "พื้นดิน",
        _ => "อิสระ"
    };
}

/// <summary>ค่าจุดรองรับหัว-ท้าย — Kind ว่าง = ไม่ระบุ</summary>
public sealed record StSupportSet(
    StSupport? Kind,
    SbLayer Bars,                  // เหล็กยื่นเข้าจุดรองรับ
    double Reach = 0.25,          // ≥1 = เต็มช่วง
    double LdD = 42,              // ระยะฝังเป็นเท่าของ db; 0 = ใช้ LdMm
    double LdMm = 500)
{
    /// <summary>ระยะยื่นกำหนดเป็น มม. — 0 = ใช้ Reach</summary>
    public double ReachMm { get; init; }

    /// <summary>ระยะยื่นบนช่วงบันได</summary>
    public double ReachOn(StFlight f) => ReachMm > 0 ? Math.Min(f.Run, ReachMm * f.Cos)
                                       : Reach >= 1 ? f.Run
                                       : Math.Max(0, Reach) * f.Run * f.Cos;

    /// <summary>
    /// Uses the same precedence as ReachOn: a positive ReachMm wins, then Reach ≥ 1 reads as full
    /// span. Only a fractional Reach is passed to SbType.ReachName.
    /// </summary>
    public string ReachWords => ReachMm > 0 ? $"{ReachMm:0} มม." :
                                Reach >= 1 ? "เต็มช่วง" : SbType.ReachName(Reach);

    /// <summary>ระยะฝัง มม. — LdD·d หรือ LdMm</summary>
    public double Ld(double d) => LdD > 0 ? LdD * d : LdMm;
}
