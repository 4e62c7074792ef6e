/*
 * Builds the text and geometry for a slab detail sheet: a bar summary per face, sheet and view
 * names, headings and view types keyed by SdPart, and rectangles for the plan, section and
 * schedule. Rectangles come either from fixed shares of the sheet size (Layout) or from named
 * blocks of a DlLayout (FromLayout). StepsOf likewise prefers a layout block and otherwise uses a
 * ladder from the view kind's scale.
 */
using System.Globalization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// แบบขยายพื้น — ชื่อแผ่น ชื่อ view และการจัดช่องบนแผ่น
///
/// <para>
/// แผ่น = แปลนทางซ้าย รูปตัดกับตารางทางขวา
/// </para>
///
/// <para>Pure — อ้าง <see cref="DlLayout"/> ของตัวเอง ไม่อ้าง Revit</para>
/// </summary>
public static class SlabSheet
{
    /// <summary>สเกลแปลน</summary>
    public const int PlanScale = 50;

    /// <summary>รูปตัด</summary>
    public const int SectionScale = 20;

    /// <summary>แปลน 0.6 ของความกว้าง</summary>
    public const double PlanShare = 0.6;

    /// <summary>รูปตัด 0.42 ของความสูง</summary>
    public const double SectionShare = 0.42;

    /// <summary>
    /// คำบรรยายเหล็กแต่ละชั้น — ล่าง/บน<br/>
    /// ถ้า X กับ Y เหมือนกัน เขียนเป็น "สองทาง"
    /// </summary>
    public static IReadOnlyList<string> AreaWords(
        IReadOnlyList<(bool Bottom, bool Along, string Bar, double A)> layers)
    {
        var words = new List<string>();
        // Bottom is handled before top, so the list holds at most two entries in that order, and a
        // face with no layers adds none.
        foreach (var bottom in new[] { true, false })
        {
            var g = layers.Where(l => l.Bottom == bottom).ToList();
            if (g.Count == 0) continue;
            var side = bottom ? "ล่าง" : "บน";
            // FirstOrDefault on a tuple yields a default with Bar null when no layer runs that
            // way, which the null checks below rely on; only the first layer per direction is
            // compared.
            var x = g.FirstOrDefault(l => !l.Along);
            var y = g.FirstOrDefault(l => l.Along);
            // Example: bottom X DB12@200 and Y DB12@200 give "ล่าง DB12@200 สองทาง"; with Y at 150
            // the else branch gives "ล่าง X DB12@200 · Y DB12@150", with X first because false
            // sorts before true.
            if (x.Bar is not null && y.Bar is not null && BarText(x) == BarText(y))
                words.Add(side + " " + BarText(x) + " สองทาง");
            else
                words.Add(side + " " + string.Join(" · ",
                    g.OrderBy(l => l.Along).Select(l => (l.Along ? "Y " : "X ") + BarText(l))));
        }
        return words;
    }

    /// <summary>ชื่อแบบ — "แบบขยายพื้น 23"</summary>
    public static string SheetName(string partition)
        => "แบบขยายพื้น " + partition;

    /// <summary>
    /// ชื่อ view ของส่วนนั้น — <c>{ชั้น}_{ประเภท}(หัวไทย)</c> อ้าง <see cref="SdPart"/><br/>
    /// ไทยต้อง <c>(</c> ติด ไม่คั่น และมีขีดล่าง
    /// </summary>
    public static string ViewName(string partition, SdPart part)
    {
        // Any value other than Plan or Section, including Schedule, gets the schedule name.
        return part switch
        {
            SdPart.Plan     => partition + "_SLAB PLAN(แปลนเหล็กพื้น)",
            SdPart.Section  => partition + "_SECTION(รูปตัดพื้น)",
            _               => partition + "_REBAR SCHEDULE(ตารางปริมาณเหล็ก)",
        };
    }

    /// <summary>หัวเรื่องของแต่ละส่วน</summary>
    public static string Heading(SdPart part) => part switch
    {
        SdPart.Plan     => "SLAB REINFORCEMENT PLAN (แปลนเหล็กพื้น)",
        SdPart.Section  => "SLAB SECTION (รูปตัดพื้น)",
        _               => "REBAR SCHEDULE (ตารางปริมาณเหล็ก)",
    };

    /// <summary>ชื่อ View Type ต่อ part</summary>
    public static string? ViewType(SdPart part) => part switch
    {
        SdPart.Plan    => "Slab Plan(แปลนเหล็กพื้น)",
        SdPart.Section => "Slab Section(รูปตัดพื้น)",
        _              => null,
    };

    /// <summary>
    /// ช่องของสามส่วน — ขอบ 15 รอบแผ่น หักแถบชื่อทางขวา<br/>
    /// แปลน 0.6 ของ<b>ความกว้าง</b> รูปตัด 0.42 ของความสูง ตารางรับที่เหลือ
    /// </summary>
    public static IReadOnlyDictionary<SdPart, FrSlot> Layout(double width, double height, double titleStrip)
    {
        // Example: width 841, height 594 and titleStrip 100 give w 711, h 564, planW 426.6 and
        // sectH 236.88. The plan spans the full height at x 15, while the section (y 342.12,
        // height 236.88) and the schedule (y 15, height 327.12) share the 284.4-wide right column.
        var margin = 15.0;
        var w = width - titleStrip - 2 * margin;
        var h = height - 2 * margin;
        var planW = w * PlanShare;
        var sectH = h * SectionShare;
        return new Dictionary<SdPart, FrSlot>
        {
            [SdPart.Plan]     = new(margin, margin, planW, h),
            [SdPart.Section]  = new(margin + planW, margin + h - sectH, w - planW, sectH),
            [SdPart.Schedule] = new(margin + planW, margin, w - planW, h - sectH),
        };
    }

    /// <summary>ช่องของสามส่วน — อ่านจากบล็อกในเลย์เอาต์</summary>
    public static IReadOnlyDictionary<SdPart, FrSlot> FromLayout(DlLayout layout)
    {
        FrSlot Slot(DlBlock b) => new(b.X, b.Y, b.W, b.H);
        // Unlike Layout, a block missing from the layout leaves its part out, so the result can
        // have fewer than three keys.
        var r = new Dictionary<SdPart, FrSlot>();
        var plan = layout.Of("plan");
        if (plan is not null) r[SdPart.Plan] = Slot(plan);
        var sect = layout.Of("section");
        if (sect is not null) r[SdPart.Section] = Slot(sect);
        var sched = layout.Of("schedule");
        if (sched is not null) r[SdPart.Schedule] = Slot(sched);
        return r;
    }

    /// <summary>
    /// ก้าวของหนึ่ง view — จากบล็อกในเลย์เอาต์ ถ้ามี<br/>
    /// ไม่มี คำนวณจากสเกลของ <see cref="DetailLayout.KindOf"/>
    /// </summary>
    public static IReadOnlyList<int> StepsOf(DlLayout? layout, string kind)
    {
        // A null layout and a layout without a block for this kind both fall back to the ladder
        // built from the kind's scale.
        var b = layout?.Of(kind);
        return b is null
            ? DetailLayout.LadderFrom(DetailLayout.KindOf(DlWork.Slab, kind).Scale)
            : DetailLayout.StepsOf(DlWork.Slab, b);
    }

    /// <summary>
    /// Math.Round uses banker's rounding by default, so with Bar "DB12", an A of 150.4 or 150.5
    /// gives "DB12@150". Invariant culture keeps the digits independent of the machine locale.
    /// </summary>
    internal static string BarText((bool Bottom, bool Along, string Bar, double A) l)
        => l.Bar + "@" + Math.Round(l.A).ToString("0", CultureInfo.InvariantCulture);
}
