/*
 * Builds the catalogue of permit-form fields and finds the field behind a form slot. Each
 * PermitField has a key, a section, a label and an input kind, plus choice options or a "same as"
 * checkbox key and caption. PermitFields builds the whole list once, with sections in a fixed
 * order. For maps a slot's source string to one entry: a few derived "=" sources are redirected to
 * the field they come from, any other source is looked up as a key, and an unknown source throws.
 */
namespace Obtalix.Core.Permits;

/// <summary>
/// ช่องของฟอร์มขออนุญาต
/// </summary>
public sealed record PermitField(
    string Key,
    string Section,
    string Label,
    FieldInput Input = FieldInput.Text,
    IReadOnlyList<(string Value, string Label)>? Options = null,
    string? SameAsKey = null,
    string? SameAsText = null);

/// <summary>
/// แหล่งความจริงเพียงที่เดียวของช่องฟอร์มขออนุญาต
/// </summary>
public static class PermitFields
{
    /// <summary>
    /// Each constant is the Section value shared by the fields of one group. Nothing compares
    /// against these strings, so editing the text only changes what Section carries.
    /// </summary>
    public const string Submission = "การยื่นคำขอ";
    public const string People = "เจ้าของอาคาร · ผู้ขออนุญาต · เจ้าของที่ดิน";
    public const string Juristic = "นิติบุคคลผู้ขออนุญาต";
    public const string Site = "ที่ดินและสถานที่ก่อสร้าง";
    public const string Buildings = "อาคาร";
    public const string Professional = "ผู้ประกอบวิชาชีพ";
    public const string Signing = "เอกสารแนบและผู้ลงนาม";

    /// <summary>
    /// Shorthand for a plain field: Input stays Text, with no options and no same-as link. Use the
    /// full constructor for Date, Choice or SameAs fields.
    /// </summary>
    static PermitField F(string key, string section, string label) =>
        new(key, section, label);

    /// <summary>
    /// Filled once by Build during type initialisation, then exposed read-only. Its order is the
    /// order Build adds entries, so the sections appear in the order they are added there.
    /// </summary>
    public static IReadOnlyList<PermitField> All { get; } = Build();

    /// <summary>
    /// Keys are meant to be unique. For returns the first match, so if a key were repeated the
    /// later entry could never be found.
    /// </summary>
    static List<PermitField> Build()
    {
        // The collection initializer covers the first four sections. The remaining sections are
        // appended afterwards so the numbered building loop can sit between them.
        var r = new List<PermitField>
        {
            // ── การยื่นคำขอ ──
            F("submit.written_at", Submission, "เขียนที่ (น.๒)"),
            F("b1.written_at", Submission, "เขียนที่ (ข.๑ · หน่วยงานที่ยื่น)"),
            new("submit.date", Submission, "วันที่ยื่น / วันที่รับรอง", FieldInput.Date),

            // ── เจ้าของอาคาร · ผู้ขออนุญาต · เจ้าของที่ดิน ──
            new("owner.name", People, "เจ้าของอาคาร", FieldInput.SameAs,
                SameAsKey: "owner.same_as_client", SameAsText: "คนเดียวกับชื่อลูกค้า"),
            new("applicant.name", People, "ผู้ขออนุญาต", FieldInput.SameAs,
                SameAsKey: "applicant.same_as_owner", SameAsText: "คนเดียวกับเจ้าของอาคาร"),
            new("land.owner_name", People, "เจ้าของที่ดิน", FieldInput.SameAs,
                SameAsKey: "land.same_as_owner", SameAsText: "คนเดียวกับเจ้าของอาคาร"),
            new("applicant.kind", People, "ผู้ขออนุญาตเป็น", FieldInput.Choice,
                Options: [("person", "บุคคลธรรมดา"), ("juristic", "นิติบุคคล")]),
            F("applicant.house_no", People, "ผู้ขอ · บ้านเลขที่"),
            F("applicant.soi", People, "ผู้ขอ · ตรอก/ซอย"),
            F("applicant.road", People, "ผู้ขอ · ถนน"),
            F("applicant.moo", People, "ผู้ขอ · หมู่ที่"),
            F("applicant.tambon", People, "ผู้ขอ · ตำบล/แขวง"),
            F("applicant.amphoe", People, "ผู้ขอ · อำเภอ/เขต"),
            F("applicant.province", People, "ผู้ขอ · จังหวัด"),

            // ── นิติบุคคล ──
            F("juristic.type", Juristic, "ประเภทนิติบุคคล"),
            F("juristic.registered_at", Juristic, "จดทะเบียนเมื่อ"),
            F("juristic.reg_no", Juristic, "เลขทะเบียน"),
            F("juristic.house_no", Juristic, "สำนักงาน · เลขที่"),
            F("juristic.soi", Juristic, "สำนักงาน · ตรอก/ซอย"),
            F("juristic.road", Juristic, "สำนักงาน · ถนน"),
            F("juristic.moo", Juristic, "สำนักงาน · หมู่ที่"),
            F("juristic.tambon", Juristic, "สำนักงาน · ตำบล/แขวง"),
            F("juristic.amphoe", Juristic, "สำนักงาน · อำเภอ/เขต"),
            F("juristic.province", Juristic, "สำนักงาน · จังหวัด"),
            F("juristic.signer", Juristic, "ผู้มีอำนาจลงชื่อแทน"),
            F("juristic.signer_house_no", Juristic, "ผู้มีอำนาจ · บ้านเลขที่"),
            F("juristic.signer_soi", Juristic, "ผู้มีอำนาจ · ตรอก/ซอย"),
            F("juristic.signer_road", Juristic, "ผู้มีอำนาจ · ถนน"),
            F("juristic.signer_moo", Juristic, "ผู้มีอำนาจ · หมู่ที่"),
            F("juristic.signer_tambon", Juristic, "ผู้มีอำนาจ · ตำบล/แขวง"),
            F("juristic.signer_amphoe", Juristic, "ผู้มีอำนาจ · อำเภอ/เขต"),
            F("juristic.signer_province", Juristic, "ผู้มีอำนาจ · จังหวัด"),

            // ── ที่ดินและสถานที่ก่อสร้าง ──
            F("site.house_no", Site, "บ้านเลขที่"),
            F("site.soi", Site, "ตรอก/ซอย"),
            F("site.road", Site, "ถนน"),
            F("site.moo", Site, "หมู่ที่"),
            F("site.tambon", Site, "ตำบล/แขวง"),
            F("site.amphoe", Site, "อำเภอ/เขต"),
            F("site.province", Site, "จังหวัด"),
            F("site.postcode", Site, "รหัสไปรษณีย์"),
            new("land.deed_type", Site, "เอกสารสิทธิ์", FieldInput.Choice,
                Options: [("chanote", "โฉนดที่ดิน"), ("ns3", "น.ส.๓"), ("ns3k", "น.ส.๓ ก."), ("sk1", "ส.ค.๑"), ("other", "อื่น ๆ")]),
            F("land.deed_no", Site, "เลขที่เอกสารสิทธิ์"),
        };

        // ── อาคาร ──
        r.Add(new("submit.work_type", Buildings, "ประเภทงาน", FieldInput.Choice,
            Options: [("construct", "ก่อสร้างอาคาร"), ("modify", "ดัดแปลงอาคาร"), ("demolish", "รื้อถอนอาคาร"), ("move", "เคลื่อนย้ายอาคาร")]));
        // Adds four fields for each of buildings 1 to 3, which makes twelve entries. The keys come
        // from PermitKeys.Building(n, name). The labels carry the number: for n = 2 the first
        // label is "อาคาร (2) ชนิด". Changing the upper bound changes how many building rows
        // exist, and so which keys For can resolve.
        for (var n = 1; n <= 3; n++)
        {
            r.Add(F(PermitKeys.Building(n, "kind"), Buildings, $"อาคาร ({n}) ชนิด"));
            r.Add(F(PermitKeys.Building(n, "count"), Buildings, $"อาคาร ({n}) จำนวน"));
            r.Add(F(PermitKeys.Building(n, "use"), Buildings, $"อาคาร ({n}) เพื่อใช้เป็น"));
            r.Add(F(PermitKeys.Building(n, "parking"), Buildings, $"อาคาร ({n}) ที่จอดรถ (คัน)"));
        }

        // Added after the building rows, so it comes last in the Buildings section and is not
        // repeated per building.
        r.Add(F("b1.days", Buildings, "กำหนดแล้วเสร็จใน (วัน)"));

        // ── ผู้ประกอบวิชาชีพ ──
        r.AddRange(
        [
            F("pro.name", Professional, "ชื่อ-สกุล"),
            F("pro.age", Professional, "อายุ (ปี)"),
            F("pro.nationality", Professional, "สัญชาติ"),
            F("pro.citizen_id", Professional, "เลขประจำตัวประชาชน"),
            F("pro.house_no", Professional, "บ้านเลขที่"),
            F("pro.soi", Professional, "ตรอก/ซอย"),
            F("pro.road", Professional, "ถนน"),
            F("pro.moo", Professional, "หมู่ที่"),
            F("pro.tambon", Professional, "ตำบล/แขวง"),
            F("pro.amphoe", Professional, "อำเภอ/เขต"),
            F("pro.province", Professional, "จังหวัด"),
            F("pro.postcode", Professional, "รหัสไปรษณีย์"),
            F("pro.phone", Professional, "โทรศัพท์"),
            F("pro.workplace", Professional, "สถานที่ทำงาน"),
            F("pro.fax", Professional, "โทรสาร"),
            new("pro.profession", Professional, "วิชาชีพ", FieldInput.Choice,
                Options: [("engineer", "วิศวกรรมควบคุม"), ("architect", "สถาปัตยกรรมควบคุม")]),
            F("pro.category", Professional, "ประเภท"),
            F("pro.branch", Professional, "สาขา"),
            F("pro.sub_branch", Professional, "แขนง"),
            F("pro.level", Professional, "ระดับ"),
            F("pro.license_no", Professional, "เลขทะเบียนใบอนุญาต"),
            new("pro.role", Professional, "ความรับผิดชอบ", FieldInput.Choice,
                Options: [("design_calc", "ออกแบบและคำนวณอาคาร"), ("design", "ออกแบบอาคาร")]),
        ]);

        // ── เอกสารแนบและผู้ลงนาม ──
        r.AddRange(
        [
            F("n2.license_copies", Signing, "น.๒ สำเนาใบอนุญาต (ฉบับ)"),
            F("n2.cert_sheets", Signing, "น.๒ หนังสือรับรองจากสภา (แผ่น)"),
            F("b1.supervisor", Signing, "ข.๑ ผู้ควบคุมงาน (ข้อ ๓)"),
            F("b1.plan_sets", Signing, "ข.๑ แผนผัง/แบบแปลน (ชุด)"),
            F("b1.plan_sheets", Signing, "ข.๑ ชุดละ (แผ่น)"),
            F("b1.calc_sheets", Signing, "ข.๑ รายการคำนวณ (แผ่น)"),
            F("b1.consent_copies", Signing, "ข.๑ หนังสือยินยอมผู้ออกแบบ (ฉบับ)"),
            F("b1.license_copies", Signing, "ข.๑ สำเนาใบอนุญาตผู้ออกแบบ (ฉบับ)"),
            F("b1.deed_copies", Signing, "ข.๑ สำเนาเอกสารสิทธิ์ (ฉบับ)"),
            F("b1.land_consent_copies", Signing, "ข.๑ หนังสือยินยอมเจ้าของที่ดิน (ฉบับ)"),
            F("b1.supervisor_consent_copies", Signing, "ข.๑ หนังสือยินยอมผู้ควบคุมงาน (ฉบับ)"),
            F("b1.supervisor_license_copies", Signing, "ข.๑ สำเนาใบอนุญาตผู้ควบคุมงาน (ฉบับ)"),
            F("b1.other", Signing, "ข.๑ เอกสารอื่น ๆ"),
            F("sign.witness1", Signing, "พยานคนที่ 1"),
            F("sign.witness2", Signing, "พยานคนที่ 2"),
        ]);

        // The List is returned as the backing value of All. No later code in this class adds to it
        // or removes from it.
        return r;
    }

    /// <summary>
    /// slot.source → ช่องในตาราง
    /// </summary>
    public static PermitField For(string slotSource)
    {
        // Sources starting with "=" stand for derived values, and each is redirected to the field
        // that holds its data. For example, "=submit.day", "=submit.month" and "=submit.year" all
        // resolve to "submit.date", so three slots share one date field and its label.
        // "=deed_text" resolves to "land.deed_no". Any other string, including an unlisted "="
        // form, is used as a key unchanged.
        var key = slotSource switch
        {
            "=submit.day" or "=submit.month" or "=submit.year" => "submit.date",
            "=owner" => "owner.name",
            "=land_owner" => "land.owner_name",
            "=applicant" => "applicant.name",
            "=work_type_text" => "submit.work_type",
            "=deed_text" => "land.deed_no",
            _ => slotSource,
        };
        // Does a linear scan of All using exact, case-sensitive string equality on Key. If nothing
        // matches, it throws ArgumentOutOfRangeException. The message quotes the caller's original
        // source, not the mapped key: an unmatched "=owner" is reported as "=owner", not as
        // "owner.name". Every slot source must therefore resolve to a key listed in Build.
        return All.FirstOrDefault(f => f.Key == key)
            ?? throw new ArgumentOutOfRangeException(nameof(slotSource),
                $"ช่อง {slotSource} ยังไม่มีป้ายในตาราง PermitFields");
    }
}
