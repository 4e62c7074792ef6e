namespace Obtalix.Core.Online;

/// <summary>
/// The AI wording table — Core because it is pure: same input -> same strings,
/// no clock, no window, and pinning it means a website-side message that needs naming is
/// added here once instead of being re-decided inside the window code every time.
/// The window keeps only layout: where the text is put, colour, and the caller's own badge prefix.
/// </summary>
public static class AiWording
{
    // The balance chip is the one always-visible AI instrument on the home screen,
    // so a "huge number" must read verbatim: grouping keeps 12,345 on one glance.
    // "ยังไม่เปิดใช้" not "ปิด" — ambient state must not read as something the owner
    // did to turn the service off.
    public static string Chip(AiBalance balance) => balance.Enabled ? $"AI เหลือ {balance.Total:N0} credit" : "AI ยังไม่เปิดใช้";

    // The badge reads as chip + bar; "ใช้ไป/จากทั้งหมด" spells out what "x/Quota" left
    // ambiguous — both the remaining value and the denominator the bar divides by.
    public static string BadgeLine(AiBalance b) => $"{Math.Max(0, b.Quota + b.TopupTotal - b.Total):N0} / {b.Quota + b.TopupTotal:N0}";

    /// <summary>
    /// The pack part is shown only when packs exist, so a plain quota reads without a "0 / 0" pack
    /// figure.
    /// </summary>
    public static string BadgeDetail(AiBalance b) =>
        $"คงเหลือ {b.Total:N0} · ใช้ไป {Math.Max(0, b.Quota + b.TopupTotal - b.Total):N0} จากทั้งหมด {b.Quota + b.TopupTotal:N0} " +
        $"(เดือนนี้ {b.QuotaLeft:N0} / {b.Quota:N0}" + (b.TopupTotal > 0 ? $" · แพ็ก {b.TopupLeft:N0} / {b.TopupTotal:N0})" : ")");

    // "คืน credit" — said only where credit was actually charged before failing;
    // no_credit / daily_limit / too_large / ai_off say no credit was taken.
    public static string Failure(AiFailure failure, AiBalance? balance, int need) => failure switch
    {
        AiFailure.NoCredit => $"credit ไม่พอ — เหลือ {balance?.Total ?? 0:N0} · งานนี้ใช้ {need:N0} · ซื้อเพิ่มที่ credits.example",
        AiFailure.DailyLimit => $"วันนี้ใช้ AI ครบ {balance?.Daily ?? 0:N0} credit แล้ว — ใช้ต่อได้พรุ่งนี้",
        AiFailure.TooLarge => "ข้อมูลชุดนี้ใหญ่เกินเพดาน — ไม่หัก credit · ลองตรวจทีละหมวด",
        AiFailure.AiOff => "ระบบ AI ยังไม่เปิดใช้ — ไม่หัก credit",
        AiFailure.Failed => "AI ตอบไม่สำเร็จ — คืน credit แล้ว ลองใหม่อีกครั้ง",
        AiFailure.SignedOut => "เข้าสู่ระบบ OBTALIX ออนไลน์ก่อนใช้ AI",
        AiFailure.Offline => "ต่อเว็บไม่ได้ — ตรวจอินเทอร์เน็ตแล้วลองใหม่",
        _ => "เว็บตอบผิดปกติ — ลองใหม่ภายหลัง",
    };
}
