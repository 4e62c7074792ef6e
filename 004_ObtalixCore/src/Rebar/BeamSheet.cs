/*
 * Builds the names and page geometry for one beam detail sheet. Cuts places three cuts on a beam
 * line's first span, and Sections merges cuts that share a signature and title into named section
 * cards. Layout or FromLayout gives each view its frame slot, and Scale fits a drawing into that
 * slot. ScaleOf and StepsOf read per-view scales from a DlLayout card and fall back to fixed
 * defaults when there is none.
 */
using System.Globalization;

namespace Obtalix.Core.Rebar;

// ══════════════════════════════════════════════════════════════════════
// BeamSheet — ใบแบบขยายคาน 1 แบบ · สี่ภาพ + รายการเหล็ก
//
//   รูปด้านตามยาว · รูปตัดคาน · ภาพสามมิติ · ตารางปริมาณเหล็ก
// ══════════════════════════════════════════════════════════════════════
public static class BeamSheet
{
    /// <summary>
    /// Span 0 gives the bare letter, 1 adds a prime and 2 a double prime; from span 3 on, the span
    /// plus one is appended, so span 3 with 'A' gives A4.
    /// </summary>
    public static string Mark(int span, char pos) => span switch
    {
        0 => $"{pos}",
        1 => $"{pos}'",
        2 => $"{pos}\"",
        _ => $"{pos}{(span + 1).ToString(CultureInfo.InvariantCulture)}",
    };

    /// <summary>
    /// Repeats the mark on both sides, e.g. A-A or B'-B'.
    /// </summary>
    public static string SectionName(int span, char pos) => $"{Mark(span, pos)}-{Mark(span, pos)}";

    // ───── ชนิดหน้าตัด / รหัสช่วงคาน ─────
    public const string EndTitle = "End Section (ช่วงหัวเสา)";
    public const string MidTitle = "Mid Section (ช่วงกลางคาน)";
    public const string ContinuousTitle = "Continuous (ช่วงต่อเนื่อง)";
    public const string FreeTitle = "Free End (ปลายยื่น)";

    public const string SectionsHeading = "BEAM SECTIONS (รูปตัด)";

    public static IReadOnlyList<BdCut> Cuts(BmLine line)
    {
        // An empty line yields no cuts instead of failing on the first span.
        if (line.Spans.Count == 0) return [];
        var (s0, s1) = line.Spans[0];
        double l = s1 - s0;
        var sups = line.Supports;
        // Supports 0 and 1 are read, so at least two supports are needed. A support narrower than
        // 1 that is not on a beam is a free end, the outermost supports are ends and any other
        // support is continuous.
        string End(int i) => sups[i].Width < 1 && !sups[i].OnBeam
            ? FreeTitle
            : ((i == 0 || i == sups.Count - 1) ? EndTitle : ContinuousTitle);
        // Only the first span is cut, at one eighth, one half and seven eighths of its length, so
        // a span from 0 to 8000 is cut at 1000, 4000 and 7000.
        return
        [
            new BdCut(0, 'A', s0 + l / 8, "", End(0)),
            new BdCut(0, 'B', s0 + l / 2, "", MidTitle),
            new BdCut(0, 'C', s1 - l / 8, "", End(1)),
        ];
    }

    // End Section → End · Mid Section → Mid · Continuous → Con · Free End → Free
    public static string Code(string title) => title switch
    {
        MidTitle => "Mid",
        ContinuousTitle => "Con",
        FreeTitle => "Free",
        _ => "End",
    };

    /// <summary>
    /// GroupBy keeps first-seen order, so each card is named after the first cut in its group.
    /// </summary>
    public static IReadOnlyList<BdSection> Sections(IReadOnlyList<BdCut> cuts) =>
        cuts.GroupBy(c => (c.Signature, c.Title)).Select(g => g.ToList())
            .Select<List<BdCut>, BdSection>(g => new(SectionName(g[0].Span, g[0].Pos), g[0].Title, g)).ToList();

    /// <summary>
    /// A blank type mark falls back to the default word, and the range needs both from and to. For
    /// B1, along A, from 1 and to 3 the result is B1 (A/1-3); with only along it is B1 (A).
    /// </summary>
    public static string LineName(string typeMark, string? along, string? from, string? to)
    {
        string m = string.IsNullOrWhiteSpace(typeMark) ? "คาน" : typeMark.Trim();
        string? s = from != null && to != null ? from + "-" + to : null;
        string? seg = along != null && s != null ? along + "/" + s : along ?? s;
        return seg == null ? m : m + " (" + seg + ")";
    }

    public static string SheetName(string partition) => "แบบขยายคาน " + partition;

    public static string ViewName(string partition, BdPart part, string? section = null) => part switch
    {
        BdPart.Elevation => partition + "_ELEVATION(รูปด้านตามยาว)",
        BdPart.Sections => partition + "_SECTION " + section + "(รูปตัด)",
        BdPart.Iso => partition + "_3D(ภาพสามมิติ)",
        BdPart.Shape => partition + "_REBAR SHAPE(รายละเอียดตัดเหล็ก)",
        _ => partition + "_REBAR SCHEDULE(ตารางปริมาณเหล็ก)",
    };

    public static string Heading(BdPart part, string? section = null) => part switch
    {
        BdPart.Elevation => "BEAM ELEVATION & BENDING DETAIL (รูปด้านตามยาว · รายละเอียดตัดเหล็ก)",
        BdPart.Sections => "SECTION " + section,
        BdPart.Iso => "3D ISOMETRIC VIEW (ภาพสามมิติ)",
        BdPart.Shape => "REBAR SHAPE DETAIL (รายละเอียดตัดเหล็ก)",
        _ => "REBAR SCHEDULE (ตารางปริมาณเหล็ก)",
    };

    // ชนิดภาพสำหรับ AdditionalViewInfo.ViewType
    public static string? ViewType(BdPart part) => part switch
    {
        BdPart.Elevation or BdPart.Sections => "Beam Section(รูปตัดคาน)",
        BdPart.Shape => "Beam Rebar Shape(รายละเอียดตัดเหล็ก)",
        BdPart.Iso => "Beam 3D(ภาพสามมิติ)",
        _ => null,                                          // ตารางเหล็ก — ไม่ใช่ภาพ
    };

    /// <summary>
    /// Leaves a 15 margin on every side and takes the title strip off the width. Y grows upward,
    /// and the bottom row gets the 30 percent of the height left over. For 420 by 297 with a 40
    /// strip, w is 350 and h is 267, the bottom row is 80.1 high and the elevation runs from y
    /// 153.84 to 282.
    /// </summary>
    public static IReadOnlyDictionary<BdPart, FrSlot> Layout(double width, double height, double titleStrip)
    {
        double w = width - titleStrip - 30, h = height - 30;
        // ชั้นบน: รูปด้านตามยาว
        double elevationH = h * ElevationShare;
        double sectionsH = h * SectionShare;
        double topH = elevationH;
        // ชั้นล่าง: 3D (ซ้าย · กว้าง IsoShare) · ตารางเหล็ก (ขวา · ส่วนที่เหลือ)
        double botY = h - topH - sectionsH;
        return new Dictionary<BdPart, FrSlot>
        {
            [BdPart.Elevation] = new(15, 15 + botY + sectionsH, w, elevationH),
            [BdPart.Sections] = new(15, 15 + botY, w, sectionsH),
            [BdPart.Iso] = new(15, 15, w * IsoShare, botY),
            [BdPart.Schedule] = new(15 + w * IsoShare, 15, w * SchedShare, botY),
        };
    }

    public const double ElevationShare = 0.48, SectionShare = 0.22, IsoShare = 0.55;
    /// <summary>
    /// The schedule takes the width the 3D view leaves, so the bottom row fills w exactly.
    /// </summary>
    const double SchedShare = 1 - IsoShare;

    // แปลง DlLayout → กรอบภาพแต่ละส่วน + การ์ดรูปตัดแต่ละการ์ด
    // (คืน `Sections` เป็นกรอบรวมของทุกการ์ด เพื่อความเข้ากัน)
    public static (IReadOnlyDictionary<BdPart, FrSlot> Parts, IReadOnlyList<FrSlot> Sections) FromLayout(DlLayout layout)
    {
        FrSlot Slot(DlBlock b) => new(b.X, b.Y, b.W, b.H);
        var parts = new Dictionary<BdPart, FrSlot>();
        if (layout.Of("elevation") is { } b) parts[BdPart.Elevation] = Slot(b);
        if (layout.Of("iso") is { } i) parts[BdPart.Iso] = Slot(i);
        if (layout.Of("schedule") is { } s) parts[BdPart.Schedule] = Slot(s);
        var secs = new[] { "section-end", "section-mid", "section-con" }
            .Select(layout.Of).OfType<DlBlock>().Select(Slot).ToList();
        // The Sections part is the bounding box of the section cards found, so cards at x 0 and
        // 100 that are each 90 wide give a box 190 wide.
        if (secs.Count > 0)
        {
            double x = secs.Min(s => s.X), y = secs.Min(s => s.Y);
            parts[BdPart.Sections] = new(x, y,
                secs.Max(s => s.X + s.W) - x, secs.Max(s => s.Y + s.H) - y);
        }
        return (parts, secs);
    }

    // มาตราส่วนตั้งต้น: รูปด้าน 1:40 · รูปตัด 1:20 · ภาพสามมิติ 1:40
    public const int ElevationScale = 40, SectionScale = 20, IsoScale = 40;

    // มาตราส่วนของภาพหนึ่งภาพ: จากการ์ด หรือค่าที่ส่งมา
    public static int ScaleOf(DlLayout layout, string kind, int fallback) =>
        layout?.Of(kind) is { Scale: > 0 } b ? b.Scale : fallback;

    // ขั้นมาตราส่วนที่เลือกได้: จากการ์ด หรือจากมาตราตั้งต้นของชนิดภาพ
    public static IReadOnlyList<int> StepsOf(DlLayout layout, string kind) =>
        layout?.Of(kind) is { } b ? DetailLayout.StepsOf(DlWork.Beam, b)
                                  : DetailLayout.LadderFrom(DetailLayout.KindOf(DlWork.Beam, kind).Scale);
    /// <summary>
    /// Scale takes the first denominator in this ascending list that fits, which gives the largest
    /// drawing the room allows, or 1:200 when none fits. A model 8000 by 600 in a 250 by 60 room
    /// fails at 30 (266.7 wide) and takes 40.
    /// </summary>
    public static readonly IReadOnlyList<int> Scales = [10, 15, 20, 25, 30, 40, 50, 75, 100, 150, 200];

    // ใหญ่ที่สุดที่ยังพอดีกรอบภาพ · ไม่พอดีเลยใช้มาตราเล็กสุดในรายการ
    public static int Scale(double modelW, double modelH, double roomW, double roomH) =>
        Scales.FirstOrDefault(s => modelW / s <= roomW && modelH / s <= roomH, Scales[^1]);
}
