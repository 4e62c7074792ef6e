using System.Text.Json;

namespace Obtalix.Core.Online;

/// <summary>
/// สิ่งที่ระบบถือครอง — ตั๋วลิขสิทธิ์ และเวลาที่เห็น "ของจริง" ครั้งสุดท้าย.
/// 
/// **เวลาที่เห็นครั้งสุดท้าย** เก็บแยกต่างหาก ไม่ไปยุ่งกับวันหมดอายุ —
/// นี่คือตัวทำให้ใช้ออฟไลน์ต่อได้หลายวัน แต่โกงด้วยการตั้งเวลาเครื่องถอยหลังไม่ได้
/// เพราะเวลาที่เห็นไม่ถอยหลัง:
/// <code>
/// เหตุการณ์ (แท็บเล็ต บ้านพักคนงาน):
///   เปิด เชื่อมเน็ต ดึงตั๋วมา → seen_at = วันนี้
///   ปิดเน็ต ตั้งนาฬิกาถอยหลัง → seen_at ยังเป็น "วันนี้" (ถอยลงไม่ได้)
///   พอตั๋วหมดจะใช้ต่อ ต้องเชื่อมเน็ต
/// </code>
/// </summary>
public sealed record StoredLicense(
    SignedTicket Ticket,
    DateTimeOffset LastSeen)
{
    // ชื่อใน JSON ตัวเล็ก (camelCase).
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// The same camelCase options are used by FromJson, so a saved file reads back with the names
    /// it was written with.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// ไฟล์พัง/แก้เอง → <c>null</c> แปลว่า "ไม่มีใบอนุญาต".
    /// </summary>
    public static StoredLicense? FromJson(string json)
    {
        try
        {
            // Deserialize can return null for the literal null; the pattern below treats that the
            // same as a missing licence.
            var stored = JsonSerializer.Deserialize<StoredLicense>(json, Options);
            // A ticket or signature that is empty or absent counts as no licence, just like
            // unparseable JSON.
            return stored is { Ticket.Ticket.Length: > 0, Ticket.Signature.Length: > 0 }
                ? stored : null;
        }
        catch (JsonException)
        {
            // ไฟล์ถูกแก้เป็นขยะ — ถือว่าไม่มีใบ.
            return null;
        }
    }
}
