/*
 * Names every field key used in PermitData and Professional as a string constant, grouped by
 * dotted prefix. It adds a Building helper for numbered table rows and the ProfessionalKeys list
 * that moves fields between a form and a library record. These strings are written as JSON
 * property names by PermitData.ToJson and FilePeopleLibrary.Save. Changing a value therefore
 * leaves saved data under the old name, which then reads back as empty.
 */
namespace Obtalix.Core.Permits;

/// <summary>
/// ชื่อ key ใน <see cref="PermitData"/> ที่ใช้เติมช่องของ template ฟอร์ม
/// key ที่ขึ้นต้นด้วย "=" เป็นค่าที่คำนวณจากช่องอื่น
/// </summary>
public static class PermitKeys
{
    // ── หัวคำขอ
    public const string WrittenAt         = "submit.written_at";
    public const string SubmitDate        = "submit.date";
    public const string WorkType          = "submit.work_type";
    /// <summary>
    /// When a key like this is read through PermitData.Flag, only text that bool.TryParse accepts
    /// ("true", "False") counts. "1" or "yes" falls back to whenUnset.
    /// </summary>
    public const string OwnerSameAsClient = "owner.same_as_client";
    public const string OwnerName         = "owner.name";

    // ── ที่ดิน
    public const string LandSameAsOwner   = "land.same_as_owner";
    public const string LandOwnerName     = "land.owner_name";

    // ── ผู้ขออนุญาต + ที่ตั้ง
    public const string ApplicantSameAsOwner = "applicant.same_as_owner";
    public const string ApplicantName    = "applicant.name";
    /// <summary>
    /// The site address suffixes house_no, soi, road, moo, tambon, amphoe and province recur under
    /// the applicant., juristic. and pro. prefixes. site. and pro. also have a postcode.
    /// </summary>
    public const string SiteHouseNo      = "site.house_no";
    public const string SiteSoi          = "site.soi";
    public const string SiteRoad         = "site.road";
    public const string SiteMoo          = "site.moo";
    public const string SiteTambon       = "site.tambon";
    public const string SiteAmphoe       = "site.amphoe";
    public const string SiteProvince     = "site.province";
    public const string SitePostcode     = "site.postcode";

    // ── เอกสารสิทธิ์ที่ดิน
    public const string DeedType         = "land.deed_type";
    public const string DeedNo           = "land.deed_no";

    // ── ตารางลักษณะอาคาร
    public const string BuildingKind    = "kind";
    public const string BuildingCount   = "count";
    public const string BuildingUse     = "use";
    public const string BuildingParking = "parking";

    /// <summary>
    /// The row is inserted unchecked: Building(0, "kind") gives "building0.kind" and Building(-1,
    /// "kind") gives "building-1.kind". Rows stay distinct only by number.
    /// </summary>
    public static string Building(int row, string part) => $"building{row}.{part}";

    // ── ผู้ประกอบวิชาชีพ (ว.1)
    public const string ProPersonId     = "pro.person_id";      // guid ของคนในคลัง
    public const string ProName         = "pro.name";
    public const string ProAge          = "pro.age";
    public const string ProNationality  = "pro.nationality";
    public const string ProCitizenId    = "pro.citizen_id";
    public const string ProHouseNo      = "pro.house_no";
    public const string ProSoi          = "pro.soi";
    public const string ProRoad         = "pro.road";
    public const string ProMoo          = "pro.moo";
    public const string ProTambon       = "pro.tambon";
    public const string ProAmphoe       = "pro.amphoe";
    public const string ProProvince     = "pro.province";
    public const string ProPostcode     = "pro.postcode";
    public const string ProPhone        = "pro.phone";
    public const string ProWorkplace    = "pro.workplace";
    public const string ProFax          = "pro.fax";
    public const string ProProfession   = "pro.profession";
    public const string ProCategory     = "pro.category";
    public const string ProBranch       = "pro.branch";
    public const string ProSubBranch    = "pro.sub_branch";
    public const string ProLevel        = "pro.level";
    public const string ProLicenseNo    = "pro.license_no";
    public const string ProRole         = "pro.role";

    // ── เอกสารแนบ
    public const string N2LicenseCopies = "n2.license_copies";
    public const string N2CertSheets    = "n2.cert_sheets";

    // ── ลงนาม
    public const string Witness1        = "sign.witness1";
    public const string Witness2        = "sign.witness2";
    public const string N2Signer        = "n2.signer";

    // ── บ.1 header + ที่อยู่ผู้ขอ
    public const string B1WrittenAt     = "b1.written_at";
    public const string ApplicantKind   = "applicant.kind";
    public const string ApplicantHouseNo = "applicant.house_no";
    public const string ApplicantSoi    = "applicant.soi";
    public const string ApplicantRoad   = "applicant.road";
    public const string ApplicantMoo    = "applicant.moo";
    public const string ApplicantTambon = "applicant.tambon";
    public const string ApplicantAmphoe = "applicant.amphoe";
    public const string ApplicantProvince = "applicant.province";

    // ── นิติบุคคล
    public const string JuristicType          = "juristic.type";
    public const string JuristicRegisteredAt  = "juristic.registered_at";
    public const string JuristicRegNo         = "juristic.reg_no";
    public const string JuristicHouseNo       = "juristic.house_no";
    public const string JuristicSoi           = "juristic.soi";
    public const string JuristicRoad          = "juristic.road";
    public const string JuristicMoo           = "juristic.moo";
    public const string JuristicTambon        = "juristic.tambon";
    public const string JuristicAmphoe        = "juristic.amphoe";
    public const string JuristicProvince      = "juristic.province";
    public const string JuristicSigner        = "juristic.signer";
    public const string JuristicSignerHouseNo = "juristic.signer_house_no";
    public const string JuristicSignerSoi     = "juristic.signer_soi";
    public const string JuristicSignerRoad    = "juristic.signer_road";
    public const string JuristicSignerMoo     = "juristic.signer_moo";
    public const string JuristicSignerTambon  = "juristic.signer_tambon";
    public const string JuristicSignerAmphoe  = "juristic.signer_amphoe";
    public const string JuristicSignerProvince= "juristic.signer_province";

    // ── ผู้ควบคุมงาน
    public const string Supervisor      = "b1.supervisor";

    // ── บ.1 เอกสารประกอบ
    public const string B1Days                = "b1.days";
    public const string B1PlanSets            = "b1.plan_sets";
    public const string B1PlanSheets          = "b1.plan_sheets";
    public const string B1CalcSheets          = "b1.calc_sheets";
    public const string B1ConsentCopies       = "b1.consent_copies";
    public const string B1LicenseCopies       = "b1.license_copies";
    public const string B1DeedCopies          = "b1.deed_copies";
    public const string B1LandConsentCopies   = "b1.land_consent_copies";
    public const string B1SupervisorConsentCopies = "b1.supervisor_consent_copies";
    public const string B1SupervisorLicenseCopies = "b1.supervisor_license_copies";
    public const string B1Other               = "b1.other";

    // ── ค่าที่คำนวณ
    public const string SubmitDay       = "=submit.day";
    public const string SubmitMonth     = "=submit.month";
    public const string SubmitYear      = "=submit.year";
    public const string Owner           = "=owner";
    public const string LandOwner       = "=land_owner";
    public const string Applicant       = "=applicant";
    public const string WorkTypeText    = "=work_type_text";
    public const string DeedText        = "=deed_text";

    /// <summary>
    /// Holds all 22 pro.* keys except pro.person_id. Professional.From feeds this list to
    /// ToDictionary, which throws on a duplicate, so entries must stay unique. A new pro.* constant
    /// missing from this list is neither copied into forms nor saved in the library.
    /// </summary>
    public static IReadOnlyList<string> ProfessionalKeys { get; } =
    [
        ProName, ProAge, ProNationality, ProCitizenId,
        ProHouseNo, ProSoi, ProRoad, ProMoo,
        ProTambon, ProAmphoe, ProProvince, ProPostcode,
        ProPhone, ProWorkplace, ProFax,
        ProProfession, ProCategory, ProBranch, ProSubBranch, ProLevel, ProLicenseNo, ProRole,
    ];
}
