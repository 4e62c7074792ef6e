/*
 * Turns a license verdict and the cached ticket into one ribbon card with a pill label, a status
 * line, a warning flag, a suggested next action and an optional blocked-command note. Locked
 * verdicts are handled first, mapping the lock reason to both an action and a pill. Allowed
 * verdicts fall into one of three cases: no ticket, ticket not enforced yet, or counted days.
 * Dates are shown in Thai format.
 */
using System.Globalization;

namespace Obtalix.Core.Online;

/// <summary>
/// บรรทัดเดียวที่บอกสถานะสิทธิ์บน ribbon — กี่วันเหลือ, สิทธิ์ถึงเมื่อไหร่ และควรทำอะไรต่อ
/// </summary>
public sealed record LicenseCard(string Pill, string Line, bool Warning, LicenseAction Action,
    /// <summary>ใช้เมื่อไม่ผ่านการตรวจสิทธิ์</summary>
    string? LockedLine)
{
    /// <summary>
    /// Supplies the Thai month names used by Date.
    /// </summary>
    static readonly CultureInfo Thai = new("th-TH");

    public static LicenseCard Build(LicenseVerdict verdict, LicenseTicket? ticket, DateTimeOffset now,
        string? lockedCommand)
    {
        // Built whenever a command name is given, but only locked cards carry it.
        var locked = lockedCommand is null ? null : $"กด \"{lockedCommand}\" ไม่ได้";

        if (!verdict.Allowed)
        {
            // Any reason not listed, including None, offers no action.
            var action = verdict.Reason switch
            {
                LockReason.NoLicense => LicenseAction.Buy,
                // ต่อเน็ตแล้วตรวจสิทธิ์ใหม่
                LockReason.NeedsOnline or LockReason.ClockBack => LicenseAction.Retry,
                // ย้ายสิทธิ์กลับมาใช้ที่เครื่องนี้
                LockReason.Stopped or LockReason.InUse => LicenseAction.Takeover,
                LockReason.NotSignedIn => LicenseAction.SignIn,
                _ => LicenseAction.None,
            };
            var pill = verdict.Reason switch
            {
                LockReason.NoLicense => "หมดแล้ว",
                LockReason.InUse     => "ใช้ที่เครื่องอื่น",
                LockReason.Stopped   => "หยุดอยู่",
                _                    => "ต้องตรวจสิทธิ์",
            };
            // Locked cards always set Warning; the ?? only matters if Message yields null.
            return new LicenseCard(pill, verdict.Message ?? string.Empty, true, action, locked);
        }

        // An allowed verdict without a ticket has nothing to count, so the card neither warns nor
        // offers an action.
        if (ticket is null)
            return new LicenseCard("ยังไม่ได้ตรวจ", "ทุกคำสั่งใช้ได้ — ตรวจสิทธิ์เมื่อต่อเน็ตได้", false, LicenseAction.None, null);

        if (!ticket.Enforced)
            return new LicenseCard("ยังไม่เปิดระบบ", "ทุกคำสั่งใช้ได้ระหว่างนี้ — ยังไม่เริ่มนับสิทธิ์", false, LicenseAction.None, null);

        // With no expiry, DaysLeft is null and warn stays false. For example, DaysLeft 5 warns and
        // offers Buy, while DaysLeft 8 shows the dates only.
        var when = verdict.ExpiresAt is { } exp ? $"ถึง {Date(exp)} · เหลือ {verdict.DaysLeft} วัน" : "ไม่มีวันหมด";
        var warn = verdict.DaysLeft is { } left && left <= 7;

        return new LicenseCard(KindLabel(verdict.Kind), when + " · ใช้ออฟไลน์ได้ถึง " + Date(ticket.ValidUntil),
            warn, warn ? LicenseAction.Buy : LicenseAction.None, null);
    }

    public static string KindLabel(string? kind) => kind switch
    {
        "trial" => "ทดลอง",
        "order" => "ซื้อ",
        "bundle" => "แถม",
        "admin" => "แอดมินให้",
        _ => "ไม่มีสิทธิ์",
    };

    /// <summary>
    /// Converts to local time first, so the shown day follows the machine's time zone.
    /// </summary>
    static string Date(DateTimeOffset t) => t.ToLocalTime().ToString("d MMM yyyy", Thai);
}
