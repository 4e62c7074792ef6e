/*
 * Builds the sheet name, view names, headings, section cuts and part placement for a column rebar
 * detail sheet with four parts: elevation, sections, 3D view and schedule. Cuts keeps one cut per
 * zone name, skips the zone named ฐาน and any zone whose top is not above its bottom, and places
 * each cut at the midpoint of that name's lowest zone, rounded to one decimal. The cuts are
 * lettered A, B, … from the highest zone down, and those letters feed ViewName and Heading.
 * Placement comes either from fixed shares of the sheet in Layout or from a saved DlLayout in
 * FromLayout, and StepsOf falls back to DetailLayout's column kinds when a layout lacks a block.
 */
using System.Globalization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// งาน "รายละเอียดเหล็กเสา" — ชื่อแผ่น/view/หัวรูป, รอยตัด และการจัด 4 part
/// (รูปด้าน, รูปตัด, ภาพสามมิติ, ตารางเหล็ก) บนแผ่น
/// </summary>
public static class ColumnSheet
{
    public const int ElevationScale = 50;
    public const int SectionScale = 20;
    public const int IsoScale = 50;

    /// <summary>ส่วน default ของแต่ละ part ใน <see cref="Layout"/></summary>
    public const double ElevationShare = 0.30;
    /// <summary>
    /// Share of the usable height taken by the sections band; IsoShare is the 3D view's share of
    /// the width right of the elevation, and the schedule gets the remaining 0.58 of it.
    /// </summary>
    public const double SectionShare = 0.45;
    public const double IsoShare = 0.42;

    /// <summary>หัวช่วงรอยตัด</summary>
    public const string SectionsHeading = "COLUMN SECTIONS (รูปตัดเสา)";

    /// <summary>ชื่อเสา + ช่วงชั้น (ชั้นแรก–ชั้นสุดท้าย)</summary>
    public static string Name(string mark, IReadOnlyList<string> levels) => levels.Count switch
    {
        0 => mark,
        1 => mark + " (" + levels[0] + ")",
        _ => $"{mark} ({levels[0]}–{levels[levels.Count - 1]})",
    };

    /// <summary>รอยตัดหนึ่งต่อช่วง (ไม่รวมฐาน) เรียงจากบนลงล่าง ที่กึ่งกลางช่วงล่างสุดของแต่ละชื่อ</summary>
    public static IReadOnlyList<CdCut> Cuts(IReadOnlyList<(string, double, double)> zones) =>
        zones.Where(z => z.Item1 != "ฐาน" && z.Item3 > z.Item2)
             .GroupBy(z => z.Item1)
             .Select(g => g.OrderBy(z => z.Item2).First())
             .OrderByDescending(z => z.Item2)
             .ToList()
             .Select((z, i) => new CdCut(((char)('A' + i)).ToString(CultureInfo.InvariantCulture),
                                         z.Item1, Math.Round((z.Item2 + z.Item3) / 2, 1)))
             .ToList();

    public static string SheetName(string partition) => "แบบขยายเสา " + partition;

    /// <summary>
    /// section is read only for the Sections part, and Schedule or any other part falls to the
    /// schedule name; partition P1 with section A gives P1_SECTION A-A plus the Thai suffix.
    /// </summary>
    public static string ViewName(string partition, CdPart part, string? section = null) => part switch
    {
        CdPart.Elevation => partition + "_ELEVATION(รูปด้านเสา)",
        CdPart.Sections => $"{partition}_SECTION {section}-{section}(รูปตัดเสา)",
        CdPart.Iso => partition + "_3D(ภาพสามมิติ)",
        _ => partition + "_REBAR SCHEDULE(ตารางปริมาณเหล็ก)",
    };

    public static string Heading(CdPart part, string? section = null, string? zone = null) => part switch
    {
        CdPart.Elevation => "COLUMN ELEVATION (รูปด้านเสา)",
        CdPart.Sections => "SECTION " + section + "-" + section + (zone == null ? "" : " (ช่วง" + zone + ")"),
        CdPart.Iso => "3D ISOMETRIC VIEW (ภาพสามมิติ)",
        _ => "REBAR SCHEDULE (ตารางปริมาณเหล็ก)",
    };

    /// <summary>ชื่อ view type ของ part; null = part ที่ไม่ใช่ view</summary>
    public static string? ViewType(CdPart part) => part switch
    {
        CdPart.Elevation or CdPart.Sections => "Column Section(รูปตัดเสา)",
        CdPart.Iso => "Column 3D(ภาพสามมิติ)",
        _ => null,
    };

    /// <summary>จัด 4 part ตามส่วน default — ขอบ 15 รอบแผ่น, เว้น title strip ทางขวา</summary>
    public static IReadOnlyDictionary<CdPart, FrSlot> Layout(double width, double height, double titleStrip)
    {
        // Removes the 15 margin on both sides (30) and the title strip on the right. Example:
        // width 841, height 594 and strip 100 give usableW 711, usableH 564, elevation 213.3 wide,
        // rest 497.7 and a sections band 253.8 high.
        double usableW = width - titleStrip - 30;
        double usableH = height - 30;
        double elevationW = usableW * ElevationShare;
        double restW = usableW - elevationW;
        double sectionsH = usableH * SectionShare;
        // The elevation fills the full usable height on the left; Sections sits at the high-Y end
        // of the right region so its far edge lands at 15 + usableH, and Iso and Schedule share
        // the band below it side by side.
        return new Dictionary<CdPart, FrSlot>
        {
            [CdPart.Elevation] = new FrSlot(15, 15, elevationW, usableH),
            [CdPart.Sections] = new FrSlot(15 + elevationW, 15 + usableH - sectionsH, restW, sectionsH),
            [CdPart.Iso] = new FrSlot(15 + elevationW, 15, restW * IsoShare, usableH - sectionsH),
            [CdPart.Schedule] = new FrSlot(15 + elevationW + restW * IsoShare, 15, restW * (1 - IsoShare), usableH - sectionsH),
        };
    }

    /// <summary>ช่องของแต่ละ part จาก layout — part ที่ไม่มี block ไม่อยู่ในผล</summary>
    public static IReadOnlyDictionary<CdPart, FrSlot> FromLayout(DlLayout layout)
    {
        static FrSlot Slot(DlBlock block) => new FrSlot(block.X, block.Y, block.W, block.H);

        var slots = new Dictionary<CdPart, FrSlot>();
        // Of returns only the first block of a kind; the column section block is looked up under
        // the key section.
        if (layout.Of("elevation") is { } elevation) slots[CdPart.Elevation] = Slot(elevation);
        if (layout.Of("section") is { } section) slots[CdPart.Sections] = Slot(section);
        if (layout.Of("iso") is { } iso) slots[CdPart.Iso] = Slot(iso);
        if (layout.Of("schedule") is { } schedule) slots[CdPart.Schedule] = Slot(schedule);
        return slots;
    }

    /// <summary>บันไดจัด scale ของ kind — ไม่มี block = บันไดจาก scale ของ kind</summary>
    public static IReadOnlyList<int> StepsOf(DlLayout? layout, string kind)
    {
        // A null layout and a layout without this kind both use the kind's default scale from the
        // column kinds; an unknown kind has scale 0 and so yields an empty list.
        var block = layout?.Of(kind);
        if (block is null)
            return DetailLayout.LadderFrom(DetailLayout.KindOf(DlWork.Column, kind).Scale);
        return DetailLayout.StepsOf(DlWork.Column, block);
    }
}
