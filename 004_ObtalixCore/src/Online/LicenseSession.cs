/*
 * Keeps the device's seat state and the verified license ticket in one object, so one Check call
 * decides whether loading is allowed. Check reads the stored ticket again on every call, verifies
 * it with the public key, asks LicenseRules for a verdict, and only ever moves the stored
 * last-seen time forward. RefreshAsync, TakeoverAsync and ReleaseAsync call the server with the
 * current token. Network-type failures are caught, and the stored ticket is left in place.
 * TakeoverAsync calls RefreshAsync after a successful takeover.
 */
namespace Obtalix.Core.Online;

/// <summary>
/// ตั๋ว + สถานะเครื่อง — ของเดียวที่คนถาม.
/// 
/// ถ้าสองส่วนนี้หลุดกัน หน้าเดียวกันจะ "โหลด" กับ "ห้ามโหลด" ได้พร้อมกัน.
/// </summary>
public sealed class LicenseSession(
    ILicenseApi api,
    Func<string?> token,
    Func<string?> email,
    ILicenseStore store,
    string? publicKeyPem,
    Func<DateTimeOffset>? clock = null,
    bool requireSignIn = false)
{
    private readonly ILicenseApi _api = api;
    private readonly Func<string?> _token = token;
    private readonly Func<string?> _email = email;
    private readonly ILicenseStore _store = store;
    private readonly string? _publicKeyPem = publicKeyPem;
    /// <summary>
    /// If no clock is supplied, the current UTC time is used. Every time read in this class goes
    /// through this delegate.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock = clock ?? (() => DateTimeOffset.UtcNow);
    private readonly bool _requireSignIn = requireSignIn;

    /// <summary>โหมดเข้าระบบอีเมล.</summary>
    public bool RequireSignIn => _requireSignIn;

    /// <summary>สถานะเครื่อง — คนละเรื่องกับสถานะลิขสิทธิ์.</summary>
    public SeatState Seat { get; private set; } = SeatState.Unknown;

    /// <summary>ตั๋วที่ถืออยู่ ตรวจแล้ว — ไม่ใช่ข้อความดิบ.</summary>
    public LicenseTicket? Ticket { get; private set; }

    /// <summary>เปลี่ยน — หน้าจอฟังเพื่อแสดง/ซ่อน.</summary>
    public event Action? Changed;

    /// <summary>
    /// จะโหลดหรือไม่ และเพราะอะไร
    /// 
    /// ต้องถามก่อน *ทุก* ครั้งที่จะโหลด ไม่ใช่ถามรอบแรกครั้งเดียว:
    /// - ตั๋วอาจหมดอายุกลางวัน
    /// - สถานะเครื่องเปลี่ยนระหว่างทำงาน
    /// มิเช่นนั้นระบบจะ "อนุญาต" ทั้งที่ตั๋วที่ถืออยู่หมดสิทธิ์ไปแล้ว
    /// </summary>
    public LicenseVerdict Check()
    {
        // The time is read once, so the verdict and the last-seen update both use the same
        // instant.
        var now = _clock();
        var stored = _store.Read();

        // Ticket is replaced on every call, so a ticket that no longer reads back through
        // LicenseTicket.Read cannot linger from an earlier call. It becomes null when nothing is
        // stored.
        Ticket = stored is null ? null : LicenseTicket.Read(stored.Ticket, _publicKeyPem);

        // The verdict sees the stored LastSeen from before this call's update, not the new value
        // of now.
        var verdict = LicenseRules.Decide(Ticket, _email(), Seat, now, stored?.LastSeen, _requireSignIn);

        // เวลาที่ "เห็น" ต้องขยับเมื่อเครื่องเห็นเวลาที่ใหม่กว่า — ขยับตอนตัดสินทุกครั้ง.
        if (stored is not null && now > stored.LastSeen)
        {
            // The save happens only when the clock has moved forward. For example, if LastSeen is
            // 10:00 and the clock reads 09:00, nothing is written and 10:00 stays.
            _store.Save(stored with { LastSeen = now });
        }

        return verdict;
    }

    /// <summary>
    /// ถามเซิร์ฟเวอร์เพื่ออัปเดตสถานะเครื่องและตั๋ว — ตั้งใจให้เรียกก่อนเปิดหน้าเครื่องมือ.
    /// ติดต่อไม่ได้ก็ไม่ลบตั๋วที่ถือไว้.
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var jwt = _token();
        if (jwt is null)
        {
            // With no token the call returns early: Seat and the store stay unchanged and Changed
            // is not raised.
            return;
        }

        // สถานะเครื่อง — ซื้อเครื่อง/เปิด/ปิดระหว่างใช้ได้
        try
        {
            Seat = await _api.HeartbeatAsync(jwt, cancellationToken);
        }
        catch (Exception ex) when (IsOffline(ex))
        {
            // Offline resets Seat to Unknown instead of keeping the last known state. Other
            // exceptions propagate, which skips the license fetch and Changed.
            Seat = SeatState.Unknown;
        }

        try
        {
            var fresh = await _api.LicenseAsync(jwt, cancellationToken);
            // The file is written only when the server succeeds and the returned ticket reads back
            // as non-null with the public key.
            if (fresh.Ok && LicenseTicket.Read(fresh.Value, _publicKeyPem) is not null)
            {
                var now = _clock();
                var prev = _store.Read()?.LastSeen;
                // กันนาฬิกาถอยหลัง: เวลาที่ "เห็น" ต้อง ≥ อันเก่าเสมอ.
                var seen = prev is { } p && p > now ? p : now;
                _store.Save(new StoredLicense(fresh.Value, seen));
            }
            // ถ้าไม่สำเร็จ → ไม่แตะไฟล์: ตั๋วเดิมยังอยู่.
        }
        catch (Exception ex) when (IsOffline(ex))
        {
            // ออฟไลน์ → ใช้ตั๋วที่ถือไว้.
        }

        // Changed is raised after both steps, even if one or both were offline.
        Changed?.Invoke();
    }

    /// <summary>สัญญาณเน็ตหาย.</summary>
    private static bool IsOffline(Exception ex) =>
        ex is HttpRequestException or TaskCanceledException or IOException;

    /// <summary>แย่งเครื่อง — แล้วอัปเดตลิขสิทธิ์กับสถานะเครื่องทันที (ทำในแอป ไม่ใช่เว็บ).</summary>
    public async Task<ApiResult<bool>> TakeoverAsync(
        int deviceId, TakeoverMode mode, string password,
        CancellationToken cancellationToken = default)
    {
        var jwt = _token();
        if (jwt is null)
        {
            // Without a token the server is never called.
            return ApiResult<bool>.Failure(ApiError.Unauthorized, "เข้าสู่ระบบก่อน");
        }

        ApiResult<bool> result;
        try
        {
            result = await _api.TakeoverAsync(jwt, deviceId, mode, password, cancellationToken);
        }
        catch (Exception ex) when (IsOffline(ex))
        {
            // Network-type exceptions become an Offline failure. Any other exception propagates.
            return ApiResult<bool>.Failure(ApiError.Offline, "ติดต่อเว็บไม่ได้ — ต่ออินเทอร์เน็ตแล้วลองใหม่");
        }

        if (!result.Ok)
        {
            // A server failure is returned unchanged, and Seat is not touched.
            return result;
        }

        // Active holds only until RefreshAsync's heartbeat replaces it, or resets it to Unknown
        // when offline.
        Seat = SeatState.Active;
        await RefreshAsync(cancellationToken);
        return result;
    }

    /// <summary>ถอนการติดตั้ง — แจ้งเว็บว่าเลิกใช้เครื่องนี้.</summary>
    public async Task ReleaseAsync(CancellationToken cancellationToken = default)
    {
        var jwt = _token();
        if (jwt is null)
        {
            return;
        }

        try
        {
            // Offline errors are swallowed. Other exceptions reach the caller.
            await _api.ReleaseAsync(jwt, cancellationToken);
        }
        catch (Exception ex) when (IsOffline(ex))
        {
            // เน็ตหาย — ตั๋วจะหมดอายุเอง.
        }
    }
}
