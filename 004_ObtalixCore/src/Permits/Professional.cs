namespace Obtalix.Core.Permits;

/// <summary>
/// ข้อมูลผู้ประกอบวิชาชีพ (ว.1) 1 คน เก็บเป็นคลัง —
/// เลือกแล้วเสียบค่าลง <see cref="PermitData"/>
/// เก็บทุกช่องตาม <see cref="PermitKeys.ProfessionalKeys"/>
/// </summary>
public sealed record Professional(
    Guid Id,
    IReadOnlyDictionary<string, string> Values,
    DateTimeOffset? UpdatedAt = null)
{
    /// <summary>ค่าของ key ตัดช่องว่างหัวท้ายแล้ว (ไม่มี = ว่าง)</summary>
    public string Get(string key)
        => Values.TryGetValue(key, out var v) ? v.Trim() : string.Empty;

    /// <summary>ชื่อสำหรับแสดงในรายการ</summary>
    public string Name => Get(PermitKeys.ProName);

    /// <summary>ดึง ว.1 (ช่อง pro.* ของ <paramref name="data"/>) เป็น 1 คน</summary>
    public static Professional From(PermitData data, Guid idIfNew, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(data);
        // A blank or unparsable pro.person_id, or an all-zero Guid, means the data has no library
        // entry yet, so idIfNew is used.
        var idText = data.Get(PermitKeys.ProPersonId);
        var id = Guid.TryParse(idText, out var parsed) && parsed != Guid.Empty
            ? parsed : idIfNew;
        // Every key in ProfessionalKeys is stored, even when blank, so a missing field reads back
        // as an empty string.
        return new Professional(id,
            PermitKeys.ProfessionalKeys.ToDictionary(k => k, data.Get),
            now);
    }
}

/// <summary>
/// คลัง ว.1 — ชั้นข้อมูลที่ไม่ผูกกับที่เก็บ ค่อยเสียบไฟล์/ฐานข้อมูลทีหลัง
/// </summary>
public interface IPeopleLibrary
{
    /// <summary>คนทั้งหมด เรียงใหม่→เก่า</summary>
    IReadOnlyList<Professional> List();
    /// <summary>เขียนทับตาม <see cref="Professional.Id"/></summary>
    void Save(Professional person);
    void Delete(Guid id);
}
