/*
 * Decides whether commands may run on this machine and explains why not. SeatState is the seat
 * status passed in by the caller. LicenseRules.Decide combines it with the ticket, the signed-in
 * email, the current time and the last-seen time. Checks run in a fixed order and the first
 * failing one sets the LockReason. Explain turns that reason into user text, which
 * LicenseVerdict.Message exposes for locked verdicts.
 */
namespace Obtalix.Core.Online;

/// <summary>เครื่องนี้กำลังอยู่ในสถานะไหน</summary>
public abstract record SeatState
{
    /// <summary>
    /// Shared instances for the two states that carry no data.
    /// </summary>
    public static SeatState Active { get; } = new ActiveSeat();
    public static SeatState Unknown { get; } = new UnknownSeat();
    public static SeatState InUse(IReadOnlyList<SeatHolder> holders, int limit) => new InUseSeat(holders, limit);
    public static SeatState Stopped(string by, int? byId = null) => new StoppedSeat(by, byId);

    public sealed record ActiveSeat : SeatState;
    public sealed record InUseSeat(IReadOnlyList<SeatHolder> Holders, int Limit) : SeatState;
    public sealed record StoppedSeat(string By, int? ById = null) : SeatState;
    public sealed record UnknownSeat : SeatState;
}

/// <summary>ผลการตรวจ พร้อมบอกว่าทำไม และจะแก้อย่างไร</summary>
public sealed record LicenseVerdict(bool Allowed, LockReason Reason)
{
    /// <summary>
    /// Allowed, with no Kind, ExpiresAt or DaysLeft, so the card shows no expiry and no warning.
    /// </summary>
    public static LicenseVerdict Works { get; } = new(true, LockReason.None);

    /// <summary>ชนิดสิทธิ์ — trial | order | bundle | admin | none</summary>
    public string? Kind { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    /// <summary>เหลือกี่วันนับจากนาทีนี้</summary>
    public int? DaysLeft { get; init; }
    /// <summary>เครื่องที่ย้ายสิทธิ์ไปใช้ จนเครื่องนี้หยุดอยู่</summary>
    public string? StoppedBy { get; init; }
    public int? StoppedById { get; init; }
    /// <summary>เครื่องที่ใช้อยู่ — แบบใช้พร้อมกัน ล็อกเพราะครบ</summary>
    public IReadOnlyList<SeatHolder> InUse { get; init; } = Array.Empty<SeatHolder>();
    /// <summary>
    /// Stays 1 unless the verdict is an InUse lock, where it takes the seat's limit.
    /// </summary>
    public int Limit { get; init; } = 1;

    /// <summary>
    /// Recomputed through Explain on each read; null whenever Allowed is true.
    /// </summary>
    public string? Message => Allowed ? null : LicenseRules.Explain(Reason, StoppedBy);
}

/// <summary>
/// แกนที่ตัดสิน — แยกออกมาให้ทดสอบได้โดยไม่ต้องยิง server จริง และให้ทุก host ใช้ชุดเดียวกัน
/// </summary>
public static class LicenseRules
{
    /// <summary>ยอมให้นาฬิกาเครื่องคลาดได้ 10 นาที</summary>
    public static readonly TimeSpan ClockSlack = TimeSpan.FromMinutes(10);

    /// <summary>
    /// <para><paramref name="requireSignIn"/> — บังคับให้ต้องเข้าสู่ระบบและมีสิทธิ์
    /// แม้ยังไม่มี ticket ของอีเมลที่เข้าสู่ระบบอยู่</para>
    /// </summary>
    public static LicenseVerdict Decide(LicenseTicket? ticket, string? signedInEmail, SeatState seat,
        DateTimeOffset now, DateTimeOffset? lastSeen, bool requireSignIn = false)
    {
        // The email match ignores case. When nobody is signed in, a ticket with an email set never
        // matches and is dropped.
        if (ticket is not null && !string.Equals(ticket.Email, signedInEmail, StringComparison.OrdinalIgnoreCase))
            ticket = null; // ของอีเมลอื่น — ต้องไม่เชื่อ

        // Without requireSignIn, a missing or dropped ticket lets every command run. With it, the
        // reason tells a sign-in problem apart from a missing license.
        if (ticket is null)
            return requireSignIn
                ? new LicenseVerdict(false, signedInEmail is null ? LockReason.NotSignedIn : LockReason.NoLicense)
                : LicenseVerdict.Works;

        // server ยังไม่บังคับสิทธิ์ — ใช้ได้ทุกคำสั่ง
        if (!ticket.Enforced) return LicenseVerdict.Works;

        // นาฬิกาย้อน — เวลาตอนนี้ก่อนเวลาที่เห็นล่าสุดเกินที่ยอมให้
        if (lastSeen is { } last && now < last - ClockSlack)
            return new LicenseVerdict(false, LockReason.ClockBack);

        // Reached only after the clock-back test, so moving the clock back cannot stretch the
        // offline window. With lastSeen 12:00, a now of 11:55 passes and 11:45 locks.
        if (now > ticket.ValidUntil)
            return new LicenseVerdict(false, LockReason.NeedsOnline);

        // A server-reported stop comes before the ticket's own flag because it also carries who
        // took the seat, which Explain uses.
        if (seat is SeatState.StoppedSeat stopped)
            return new LicenseVerdict(false, LockReason.Stopped) { StoppedBy = stopped.By, StoppedById = stopped.ById };

        if (ticket.Stopped) // ticket บอกว่าเครื่องนี้หยุดอยู่
            return new LicenseVerdict(false, LockReason.Stopped);

        // Only reached when no stop applies, so a stopped machine is never shown as InUse.
        if (seat is SeatState.InUseSeat inUse)
            return new LicenseVerdict(false, LockReason.InUse) { InUse = inUse.Holders, Limit = inUse.Limit };

        // && binds tighter than ||. Kind "none" always locks, and an expiry locks from the exact
        // instant it is reached.
        if (ticket.Kind is "none" || ticket.ExpiresAt is { } expires && now >= expires)
            return new LicenseVerdict(false, LockReason.NoLicense) { Kind = ticket.Kind, ExpiresAt = ticket.ExpiresAt };

        // DaysLeft rounds up. Expiry in 2.1 days gives 3, and 0.2 days gives 1. Since now is
        // before expiry here, the value is at least 1.
        return new LicenseVerdict(true, LockReason.None)
        {
            Kind = ticket.Kind,
            ExpiresAt = ticket.ExpiresAt,
            DaysLeft = ticket.ExpiresAt is { } e ? (int)Math.Ceiling((e - now).TotalDays) : null,
        };
    }

    /// <summary>ข้อความถึงผู้ใช้ — ระบุสาเหตุเสมอ ห้ามพูดว่าล็อกเฉย ๆ</summary>
    public static string Explain(LockReason reason, string? stoppedBy = null) => reason switch
    {
        LockReason.NotSignedIn => "เข้าสู่ระบบบัญชี learnhub.example ก่อนใช้คำสั่ง OBTALIX",
        LockReason.NeedsOnline => "ต่ออินเทอร์เน็ตเพื่อตรวจสิทธิ์ — ใช้แบบออฟไลน์ครบกำหนดแล้ว",
        LockReason.ClockBack => "นาฬิกาเครื่องถูกย้อนเวลา — ต่ออินเทอร์เน็ตเพื่อตรวจสิทธิ์ใหม่",
        LockReason.NoLicense => "บัญชีนี้ยังไม่มีสิทธิ์ใช้ OBTALIX Revit หรือสิทธิ์หมดแล้ว",
        LockReason.Stopped => stoppedBy is null
            ? "เครื่องนี้ถูกหยุดการใช้งาน — ย้ายกลับมาใช้ที่เครื่องนี้ได้"
            : $"ย้ายไปใช้ที่ {stoppedBy} แล้ว — ย้ายกลับมาใช้ที่เครื่องนี้ได้",
        LockReason.InUse => "มีเครื่องอื่นใช้งาน OBTALIX อยู่ ครบจำนวนที่ใช้พร้อมกันได้",
        _ => string.Empty,
    };
}
