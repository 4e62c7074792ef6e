using System;
using System.Net.Http;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace Obtalix.Core.Online;

/// <summary>
/// Whether this machine is linked to the online account — and what is true while the site
/// cannot be asked.
///
/// <para>Asked once when the add-in loads, then only when the person acts. There is no
/// background heartbeat.</para>
///
/// <para>Offline is <see cref="AccountState.Offline"/>, which keeps the last known account
/// shown rather than signing the person out.</para>
/// </summary>
public sealed class AccountSession
{
    private readonly IOnlineApi _api;
    private readonly ITokenStore _store;
    private readonly DeviceInfo _device;
    private readonly Func<DateTimeOffset> _clock;

    public AccountSession(IOnlineApi api, ITokenStore store, DeviceInfo device, Uri website, Func<DateTimeOffset>? clock = null)
    {
        _api = api;
        _store = store;
        _device = device;
        Website = website;
        // The clock can be replaced so time-dependent behavior can be tested.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    public Uri Website { get; }
    public AccountState State { get; private set; }
    public OnlineAccount? Account { get; private set; }

    /// <summary>What to show beside the account state — why the last action did not work, when it did not.</summary>
    public string? Message { get; private set; }

    public event Action? Changed;

    /// <summary>
    /// What is on disk, without asking anybody — the add-in's load path, so loading costs no
    /// request. A stored sign-in counts as connected until the first <see cref="RefreshAsync"/>.
    /// </summary>
    public void Load()
    {
        var stored = _store.Read();
        // No request here, so a sign-in that was revoked on the site still shows as connected
        // until the next refresh.
        Set(stored is null ? AccountState.NotConnected : AccountState.Connected, stored?.Account, null);
    }

    /// <summary>
    /// Ask the site whether the remembered link still stands.
    ///
    /// <para>Every failure except a refusal of the token lands in
    /// <see cref="AccountState.Offline"/>, keeping the last account shown.</para>
    /// </summary>
    public async Task RefreshAsync(CancellationToken cancellationToken = default)
    {
        var stored = _store.Read();
        if (stored is null)
        {
            // Nothing to ask about. A message still up — why the last sign-in did not stand —
            // stays up.
            Set(AccountState.NotConnected, null, Message);
            return;
        }

        var result = await Ask(() => _api.MeAsync(stored.Token, cancellationToken));
        if (result.Ok)
        {
            // The fresh account replaces the stored copy so the next offline start shows current
            // details.
            _store.Save(stored with { Account = result.Value! });
            Set(AccountState.Connected, result.Value, null);
            return;
        }

        switch (result.Error)
        {
            // Asked and refused — the remembered sign-in is no longer valid.
            case ApiError.Unauthorized:
                // Only an explicit refusal forgets the token; every other failure keeps it for the
                // next attempt.
                _store.Clear();
                Set(AccountState.NotConnected, null, "ออกจากระบบแล้ว — เครื่องนี้ถูกยกเลิกบนเว็บ หรือไม่ได้ใช้นานเกินไป เข้าสู่ระบบใหม่ได้เลย");
                break;

            // The site has switched the add-in link off for a moment.
            case ApiError.Disabled:
                Set(AccountState.Offline, stored.Account, result.Message ?? "เว็บปิดการเชื่อม add-in ชั่วคราว — คำสั่งทั้งหมดใช้ได้ตามปกติ");
                break;

            // Offline, and anything else — none of which is a statement about the licence.
            default:
                Set(AccountState.Offline, stored.Account, $"ติดต่อ {Website.Host} ไม่ได้ — คำสั่งทั้งหมดใช้ได้ตามปกติ คลังออนไลน์และคอร์สจะกลับมาเมื่อต่อเน็ตได้");
                break;
        }
    }

    /// <summary>
    /// Sign in and keep the grant, replacing any session remembered before.
    /// </summary>
    /// <returns>The reason it did not work, for the connect panel to show verbatim.</returns>
    public async Task<string?> SignInWithPasswordAsync(string email, string password)
    {
        email = email.Trim();
        if (email.Length == 0 || password.Length == 0) return "ใส่อีเมลและรหัสผ่าน";

        // Not cancellable, so a sign-in already sent runs to its answer.
        var result = await Ask(() => _api.LoginAsync(email, password, _device, CancellationToken.None));
        if (!result.Ok)
            return result.Error == ApiError.Offline
                ? $"ติดต่อ {Website.Host} ไม่ได้ — ลองใหม่เมื่อต่อเน็ตได้"
                : result.Message ?? "เข้าสู่ระบบไม่สำเร็จ — ลองอีกครั้ง";

        // Saving overwrites any earlier token, so only one sign-in is remembered.
        _store.Save(new StoredAccount(result.Value!.Token, result.Value.Account));
        Set(AccountState.Connected, result.Value.Account, null);
        return null;
    }

    /// <summary>
    /// The seats on this account, fetched on request. Null while signed out or not yet fetched.
    /// </summary>
    public LinkedDevices? Devices { get; private set; }

    /// <summary>
    /// Fetch the device roster for the stored sign-in; a failed request keeps the last roster.
    /// </summary>
    public async Task RefreshDevicesAsync(CancellationToken cancellationToken = default)
    {
        var stored = _store.Read();
        // A missing sign-in clears the roster without raising Changed.
        if (stored is null) { Devices = null; return; }

        var result = await Ask(() => _api.DevicesAsync(stored.Token, cancellationToken));
        if (result.Ok)
        {
            Devices = result.Value;
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Free one seat from the list, then fetch the roster again.
    /// </summary>
    /// <returns>Null when the seat is free, otherwise the reason to show beside its row.</returns>
    public async Task<string?> RevokeDeviceAsync(int deviceId, CancellationToken cancellationToken = default)
    {
        var stored = _store.Read();
        if (stored is null) return "เข้าสู่ระบบก่อน";

        var result = await Ask(() => _api.RevokeDeviceAsync(stored.Token, deviceId, cancellationToken));
        if (!result.Ok)
            return result.Error == ApiError.Offline
                ? $"ติดต่อ {Website.Host} ไม่ได้"
                : result.Message ?? "เพิกถอนไม่สำเร็จ";

        // A revoke that worked but whose refetch fails still returns success, with the old roster
        // kept.
        await RefreshDevicesAsync(cancellationToken);
        return null;
    }

    public async Task SignOutAsync(CancellationToken cancellationToken = default)
    {
        var stored = _store.Read();
        if (stored is not null)
        {
            try
            {
                // Best-effort: tell the site this sign-in is done, but never keep the person
                // signed in because the site was unreachable.
                await _api.LogoutAsync(stored.Token, cancellationToken);
            }
            catch (Exception)
            {
            }
        }

        // Local state is cleared whether or not the site heard the logout.
        _store.Clear();
        Set(AccountState.NotConnected, null, null);
    }

    /// <summary>Network failures come back as an <see cref="ApiError.Offline"/> result instead of an exception.</summary>
    private static async Task<ApiResult<T>> Ask<T>(Func<Task<ApiResult<T>>> call)
    {
        try { return await call(); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or System.IO.IOException)
        {
            return ApiResult<T>.Failure(ApiError.Offline, null);
        }
    }

    /// <summary>
    /// Every state change goes through here so listeners hear about state, account and message
    /// together.
    /// </summary>
    private void Set(AccountState state, OnlineAccount? account, string? message)
    {
        State = state;
        Account = account;
        Message = message;
        Changed?.Invoke();
    }
}
