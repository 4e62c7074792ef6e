/*
 * Describes official forms as data. Each FormTemplate names a blank PDF and lists its FormSlot
 * entries, giving for each the page, the box, text or tick box, the source key and how a blank
 * value prints. PermitForms builds its two templates through small factories. T and C take boxes
 * already in bottom-left points, while D converts B.1 positions measured from the page top: a
 * baseline 125 pt down gives a box from 792 − 125 − 6 = 661 to 792 − 125 + 12 = 679. DP and DJ pin
 * page-one slots to an applicant.kind condition. Static initializers run top to bottom, so All
 * must stay below N2 and B1.
 */
namespace Obtalix.Core.Permits;

/// A value that drives an optional slot: the slot is filled only when the key holds this value.
public sealed record SlotCondition(string Key, string Value);

/// <summary>
/// One official form. <see cref="TemplateFile"/> holds the blank PDF; <see cref="Slots"/>
/// the exact place each printed value goes; <see cref="PageCount"/> how many pages it has.
/// </summary>
/// <remarks>
/// <see cref="FontSize"/> is per form: N.๒ prints at 15 pt and B.1 at 13.5 pt.
/// </remarks>
public sealed record FormTemplate(
    string Code,
    string Title,
    string TemplateFile,
    int PageCount,
    IReadOnlyList<FormSlot> Slots,
    double FontSize = 15);

/// <summary>
/// The forms the permit cabinet knows, each slot's box given in the PDF's own bottom-left points.
/// </summary>
public static class PermitForms
{
    /// <summary>The height of a B.1 page in points.</summary>
    private const double B1Height = 792;

    /// <summary>A text gap of the N.๒ form.</summary>
    private static FormSlot T(string id, int page, double x1, double y1, double x2, double y2, string source,
        BlankAs blank = BlankAs.Missing) =>
        new(id, page, new PdfBox(x1, y1, x2, y2), SlotKind.Text, source, null, blank, null);

    /// <summary>A tick box, covering the drawn cell with ~1 pt of slack each way so a glyph that
    /// sits a pixel high still lands inside it.</summary>
    private static FormSlot C(string id, int page, double x1, double y1, double x2, double y2,
        string source, string when) =>
        new(id, page, new PdfBox(x1, y1, x2, y2), SlotKind.Check, source, when, BlankAs.Missing, null);

    /// <summary>A building row's property name in the exchange; the forms print three rows.</summary>
    private static string B(int row, string part) => PermitKeys.Building(row, part);

    /// <summary>
    /// One B.1 text gap, measured from the page top: the printed left, right and baseline, with
    /// the box reaching 6 pt below the baseline and 12 pt above it.
    /// </summary>
    private static FormSlot D(string id, int page, double left, double right, double bottom, string source,
        BlankAs blank = BlankAs.Missing, SlotCondition? when = null) =>
        new(id, page, new PdfBox(left, B1Height - bottom - 6, right, B1Height - bottom + 12),
            SlotKind.Text, source, null, blank, when);

    /// <summary>B.1's actant: an individual's licence, one applicant per form.</summary>
    private static FormSlot DP(string id, double left, double right, double bottom, string source,
        BlankAs blank = BlankAs.Missing) => D(id, 1, left, right, bottom, source, blank, AsPerson);

    /// <summary>A juristic person's licence: the same cells, the applicant's place the company's.</summary>
    private static FormSlot DJ(string id, double left, double right, double bottom, string source,
        BlankAs blank = BlankAs.Missing) => D(id, 1, left, right, bottom, source, blank, AsJuristic);

    /// <summary>The professional's certificate — two pages.</summary>
    public static FormTemplate N2 { get; } = new(
        "น.๒", "หนังสือรับรองผู้ประกอบวิชาชีพ", "N2.pdf", 2, new[]
        {
            T("Text1", 1, 360.7, 708.2, 551.9, 730.3, "submit.written_at", BlankAs.Missing),
            T("Text2", 1, 324.2, 688.9, 366.6, 710.5, "=submit.day", BlankAs.Missing),
            T("Text3", 1, 391.4, 688, 465.2, 711.1, "=submit.month", BlankAs.Missing),
            T("Text4", 1, 498.3, 689.5, 552, 710.5, "=submit.year", BlankAs.Missing),
            T("Text5", 1, 232.2, 654.1, 441.1, 679.2, "pro.name", BlankAs.Missing),
            T("Text6", 1, 460.3, 653.7, 512, 678.3, "pro.age", BlankAs.Missing),
            T("Text7", 1, 110.7, 632.6, 187.1, 656.7, "pro.nationality", BlankAs.Missing),
            T("Text8", 1, 285, 633, 439.1, 656.6, "pro.citizen_id", BlankAs.Missing),
            T("Text9", 1, 494.1, 633.2, 551.9, 656.4, "pro.house_no", BlankAs.Missing),
            T("Text11", 1, 125.7, 612.7, 294, 635.6, "pro.soi", BlankAs.Dash),
            T("Text12", 1, 315.4, 612.1, 551.8, 635.4, "pro.road", BlankAs.Dash),
            T("Text10", 1, 100.3, 594.2, 116.4, 610.5, "pro.moo", BlankAs.Dash),
            T("Text13", 1, 169.6, 591.2, 330.3, 615.1, "pro.tambon", BlankAs.Missing),
            T("Text14", 1, 379.1, 590.4, 551.4, 615.9, "pro.amphoe", BlankAs.Missing),
            T("Text15", 1, 110.4, 570.8, 251.9, 594.7, "pro.province", BlankAs.Missing),
            T("Text16", 1, 315.5, 570.9, 400.7, 594.4, "pro.postcode", BlankAs.Missing),
            T("Text17", 1, 440.6, 570.6, 551.3, 593.9, "pro.phone", BlankAs.Missing),
            T("Text18", 1, 139.2, 550.7, 366.1, 574.4, "pro.workplace", BlankAs.Dash),
            T("Text19", 1, 400.1, 551, 551.3, 574.6, "pro.fax", BlankAs.Dash),
            C("Check Box57", 1, 222.5, 531, 234.8, 546.8, "pro.profession", "engineer"),
            C("Check Box58", 1, 222.6, 507.4, 234.2, 523.6, "pro.profession", "architect"),
            T("Text20", 1, 113.6, 483.1, 222.7, 503.8, "pro.category", BlankAs.Missing),
            T("Text21", 1, 246.7, 481.8, 402.2, 505.9, "pro.branch", BlankAs.Missing),
            T("Text22", 1, 426.7, 481.4, 549.9, 505.2, "pro.sub_branch", BlankAs.Dash),
            T("Text23", 1, 103, 462, 186.2, 484.2, "pro.level", BlankAs.Missing),
            T("Text24", 1, 300.4, 461.2, 401.6, 485.5, "pro.license_no", BlankAs.Missing),
            C("Check Box1", 1, 294.2, 423.4, 305.6, 436.9, "pro.profession", "engineer"),
            C("Check Box2", 1, 294.4, 398.9, 306.2, 413.1, "pro.profession", "architect"),
            C("Check Box30", 1, 150.4, 375.5, 162.3, 390.5, "pro.role", "design_calc"),
            C("Check Box31", 1, 149.1, 351.5, 161.1, 366.6, "pro.role", "design"),
            T("Text25", 1, 173, 325.5, 339, 350.2, B(1, "kind"), BlankAs.Missing),
            T("Text26", 1, 325.1, 325.3, 376.6, 349.6, B(1, "count"), BlankAs.Missing),
            T("Text27", 1, 421.4, 325.5, 577.3, 350.3, B(1, "use"), BlankAs.Missing),
            T("Text28", 1, 170.5, 302.8, 295.4, 327.6, B(2, "kind"), BlankAs.Dash),
            T("Text29", 1, 325.1, 303.3, 377.3, 328.7, B(2, "count"), BlankAs.Dash),
            T("Text70", 1, 421.4, 303.1, 577, 329.5, B(2, "use"), BlankAs.Dash),
            T("Text68", 1, 171.3, 283, 296, 307.3, B(3, "kind"), BlankAs.Dash),
            T("Text69", 1, 324.7, 282.2, 376.3, 306.9, B(3, "count"), BlankAs.Dash),
            T("Text74", 1, 421.8, 281.8, 576.6, 307.6, B(3, "use"), BlankAs.Dash),
            T("Text71", 1, 103.7, 240.5, 366.7, 265.1, "=owner", BlankAs.Missing),
            C("Check Box62", 1, 77.8, 222.8, 91.3, 238.9, "submit.work_type", "construct"),
            C("Check Box63", 1, 186.4, 223.5, 199.5, 239.2, "submit.work_type", "modify"),
            C("Check Box64", 1, 294.1, 222.8, 306.3, 238.1, "submit.work_type", "demolish"),
            C("Check Box65", 1, 402.2, 223.2, 414.8, 238.5, "submit.work_type", "move"),
            T("Text72", 1, 127.1, 196.2, 186.7, 219.8, "site.house_no", BlankAs.Missing),
            T("Text73", 1, 234.3, 197.4, 368.1, 221.6, "site.soi", BlankAs.Dash),
            T("Text30", 1, 387.3, 198.7, 574.3, 221.8, "site.road", BlankAs.Dash),
            T("Text31", 1, 98.7, 175.5, 118.7, 197.4, "site.moo", BlankAs.Dash),
            T("Text33", 1, 169.8, 176.1, 331, 198.9, "site.tambon", BlankAs.Missing),
            T("Text32", 1, 378.7, 176.5, 574.5, 200, "site.amphoe", BlankAs.Missing),
            T("Text34", 1, 109.6, 155.7, 258.9, 178.5, "site.province", BlankAs.Missing),
            T("Text43", 1, 315.9, 156.3, 404, 178.3, "site.postcode", BlankAs.Missing),
            C("Check Box66", 1, 114.3, 137, 125.2, 152.7, "land.deed_type", "chanote"),
            C("Check Box3", 1, 186.2, 136.8, 198.9, 151.8, "land.deed_type", "ns3"),
            C("Check Box4", 1, 235.3, 136.8, 247.3, 152.2, "land.deed_type", "ns3k"),
            C("Check Box5", 1, 293, 137.2, 304.6, 152.2, "land.deed_type", "sk1"),
            C("Check Box6", 1, 341.7, 137.6, 354, 152.2, "land.deed_type", "other"),
            T("Text44", 1, 408.2, 131.8, 573.3, 155.3, "land.deed_no", BlankAs.Missing),
            T("Text45", 1, 135.2, 111, 475, 134.5, "=land_owner", BlankAs.Missing),
            T("Text35", 2, 107.9, 729.6, 150.7, 751.6, "n2.license_copies", BlankAs.Missing),
            T("Text36", 2, 431.6, 686.9, 474.8, 708.9, "n2.cert_sheets", BlankAs.Missing),
            T("Text37", 2, 331.6, 604.5, 476.7, 626.5, "pro.name", BlankAs.Missing),
            T("Text38", 2, 331.9, 521.3, 476.7, 543.3, "=applicant", BlankAs.Missing),
            T("Text39", 2, 332.3, 456.1, 477.1, 478.1, "sign.witness1", BlankAs.Empty),
            T("Text40", 2, 331.9, 393.6, 476.7, 415.6, "sign.witness2", BlankAs.Empty),
        });

    /// <summary>
    /// DP attaches this condition to each B.1 slot for an individual applicant's address. The tick
    /// box applicant.person uses the same key and value. This field must stay above B1, because
    /// static initializers run in textual order. B1's initializer calls DP, which reads this field,
    /// so moving it below B1 would leave those slots with a null condition. N2 never uses it, so
    /// its place relative to N2 does not matter.
    /// </summary>
    private static readonly SlotCondition AsPerson = new("applicant.kind", "person");
    /// <summary>
    /// DJ attaches this condition to the company, registration and signer slots. Like AsPerson, it
    /// must be initialized before B1 is built. It carries the same key and value as the
    /// applicant.juristic tick box. Because both conditions test one key, at most one of the two
    /// slot groups is filled for a given applicant.kind. If the key holds any other value, neither
    /// group is filled.
    /// </summary>
    private static readonly SlotCondition AsJuristic = new("applicant.kind", "juristic");

    /// <summary>The building construction permit application.</summary>
    public static FormTemplate B1 { get; } = new(
        "ข.๑", "คำขออนุญาตก่อสร้างอาคาร", "B1.pdf", 2, new[]
        {
            D("written_at", 1, 334, 519, 125, "b1.written_at", BlankAs.Missing),
            D("day", 1, 325, 356, 146, "=submit.day", BlankAs.Missing),
            D("month", 1, 376, 470, 146, "=submit.month", BlankAs.Missing),
            D("year", 1, 486, 520, 146, "=submit.year", BlankAs.Missing),
            D("applicant", 1, 137, 371, 166, "=applicant", BlankAs.Missing),
            new("applicant.person", 1, new PdfBox(83.0, 601.0, 100.5, 618.5), SlotKind.Check,
                "applicant.kind", "person", BlankAs.Missing, null),
            new("applicant.juristic", 1, new PdfBox(83.0, 560.0, 100.5, 577.5), SlotKind.Check,
                "applicant.kind", "juristic", BlankAs.Missing, null),
            DP("applicant.house_no", 214, 262, 186, "applicant.house_no"),
            DP("applicant.soi", 304, 461, 186, "applicant.soi", BlankAs.Dash),
            DP("applicant.road", 479, 535, 186, "applicant.road", BlankAs.Dash),
            DP("applicant.moo", 90, 118, 206, "applicant.moo", BlankAs.Dash),
            DP("applicant.tambon", 164, 232, 206, "applicant.tambon"),
            DP("applicant.amphoe", 275, 387, 206, "applicant.amphoe"),
            DP("applicant.province", 414, 535, 206, "applicant.province"),
            DJ("juristic.type", 187, 367, 226, "juristic.type"),
            DJ("juristic.registered_at", 424, 536, 226, "juristic.registered_at"),
            DJ("juristic.reg_no", 117, 265, 246, "juristic.reg_no"),
            DJ("juristic.house_no", 334, 403, 246, "juristic.house_no"),
            DJ("juristic.soi", 445, 536, 246, "juristic.soi", BlankAs.Dash),
            DJ("juristic.road", 90, 193, 266, "juristic.road", BlankAs.Dash),
            DJ("juristic.moo", 211, 251, 266, "juristic.moo", BlankAs.Dash),
            DJ("juristic.tambon", 296, 379, 266, "juristic.tambon"),
            DJ("juristic.amphoe", 421, 535, 266, "juristic.amphoe"),
            DJ("juristic.province", 98, 205, 286, "juristic.province"),
            DJ("juristic.signer", 226, 379, 286, "juristic.signer"),
            DJ("juristic.signer_house_no", 119, 193, 306, "juristic.signer_house_no"),
            DJ("juristic.signer_soi", 234, 315, 306, "juristic.signer_soi", BlankAs.Dash),
            DJ("juristic.signer_road", 333, 452, 306, "juristic.signer_road", BlankAs.Dash),
            DJ("juristic.signer_moo", 471, 535, 306, "juristic.signer_moo", BlankAs.Dash),
            DJ("juristic.signer_tambon", 117, 228, 327, "juristic.signer_tambon"),
            DJ("juristic.signer_amphoe", 271, 378, 327, "juristic.signer_amphoe"),
            DJ("juristic.signer_province", 405, 535, 327, "juristic.signer_province"),
            D("request", 1, 200, 415, 347, "=work_type_text", BlankAs.Missing),
            D("site.house_no", 1, 369, 445, 367, "site.house_no"),
            D("site.soi", 1, 486, 535, 367, "site.soi", BlankAs.Dash),
            D("site.road", 1, 90, 141, 387, "site.road", BlankAs.Dash),
            D("site.moo", 1, 162, 190, 387, "site.moo", BlankAs.Dash),
            D("site.tambon", 1, 235, 306, 387, "site.tambon"),
            D("site.amphoe", 1, 349, 438, 387, "site.amphoe"),
            D("site.province", 1, 464, 538, 387, "site.province"),
            D("owner", 1, 87, 350, 407, "=owner", BlankAs.Missing),
            D("deed", 1, 142, 310, 427, "=deed_text", BlankAs.Missing),
            D("land_owner", 1, 358, 534, 427, "=land_owner", BlankAs.Missing),
            D("building1.kind", 1, 140, 277, 467, B(1, "kind")),
            D("building1.count", 1, 304, 373, 467, B(1, "count"), BlankAs.Missing),
            D("building1.use", 1, 412, 535, 467, B(1, "use")),
            D("building1.parking", 1, 275, 328, 487, B(1, "parking"), BlankAs.Dash),
            D("building2.kind", 1, 140, 277, 508, B(2, "kind"), BlankAs.Dash),
            D("building2.count", 1, 304, 373, 508, B(2, "count"), BlankAs.Dash),
            D("building2.use", 1, 412, 535, 508, B(2, "use"), BlankAs.Dash),
            D("building2.parking", 1, 275, 328, 528, B(2, "parking"), BlankAs.Dash),
            D("building3.kind", 1, 140, 277, 548, B(3, "kind"), BlankAs.Dash),
            D("building3.count", 1, 304, 373, 548, B(3, "count"), BlankAs.Dash),
            D("building3.use", 1, 412, 535, 548, B(3, "use"), BlankAs.Dash),
            D("building3.parking", 1, 275, 328, 568, B(3, "parking"), BlankAs.Dash),
            D("supervisor", 1, 137, 277, 608, "b1.supervisor", BlankAs.Dash),
            D("designer", 1, 339, 474, 608, "pro.name"),
            D("days", 1, 201, 304, 648, "b1.days", BlankAs.Missing),
            D("plan.sets", 1, 350, 414, 689, "b1.plan_sets"),
            D("plan.sheets", 1, 450, 512, 689, "b1.plan_sheets"),
            D("calc.sheets", 1, 236, 296, 709, "b1.calc_sheets", BlankAs.Dash),
            D("consent.copies", 2, 408, 448, 128, "b1.consent_copies"),
            D("license.copies", 2, 401, 442, 148, "b1.license_copies"),
            D("deed.no", 2, 355, 408, 189, "land.deed_no"),
            D("deed.copies", 2, 435, 484, 189, "b1.deed_copies"),
            D("land_consent.copies", 2, 228, 299, 209, "b1.land_consent_copies", BlankAs.Dash),
            D("supervisor_consent.copies", 2, 344, 390, 229, "b1.supervisor_consent_copies", BlankAs.Dash),
            D("supervisor_license.copies", 2, 99, 163, 269, "b1.supervisor_license_copies", BlankAs.Dash),
            D("other", 2, 198, 528, 309, "b1.other", BlankAs.Empty),
            D("sign.applicant", 2, 363, 530, 385, "=applicant", BlankAs.Missing),
        }, FontSize: 13.5);

    /// <summary>Every form the permit cabinet knows.</summary>
    public static IReadOnlyList<FormTemplate> All { get; } = new[] { N2, B1 };
}
