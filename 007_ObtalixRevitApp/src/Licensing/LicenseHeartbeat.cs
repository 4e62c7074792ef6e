/*
 * Keeps the license seat alive with a refresh every five minutes from a timer that fires at once,
 * plus one extra refresh when the account moves to Connected from a signed-out state. Stop
 * disposes the timer and tries to give the seat back, waiting at most three seconds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Obtalix.Core.Online;
using Obtalix.Revit.App.Online;
using Serilog;

namespace Obtalix.Revit.App.Licensing;

public static class LicenseHeartbeat {
    private static readonly TimeSpan Every = TimeSpan.FromMinutes(5);
    private static Timer? _timer;

    public static void Start(string revitVersion) {
        var session = OnlineServices.Session(revitVersion);
        var license = OnlineServices.License();
        // Offline keeps the sign-in, so coming back online does not trigger an extra beat.
        var wasSignedIn = session.State is AccountState.Connected or AccountState.Offline;
        session.Changed += () => {
            if (session.State == AccountState.Connected && !wasSignedIn)
                Beat(license);
            wasSignedIn = session.State is AccountState.Connected or AccountState.Offline;
        };
        // A zero due time makes the first beat immediate; the timer discards Beat's task, so its
        // own catch keeps failures from going unobserved.
        _timer = new Timer(_ => Beat(license), null, TimeSpan.Zero, Every);
    }

    public static void Stop() {
        _timer?.Dispose();
        _timer = null;
        try {
            // Wait gives up silently after three seconds; a failed release surfaces here as an
            // exception and is only logged.
            OnlineServices.License().ReleaseAsync().Wait(TimeSpan.FromSeconds(3));
        }
        catch (Exception ex) {
            Log.Warning(ex, "License: the seat was not given back; the website frees it after a few minutes");
        }
    }

    private static async Task Beat(LicenseSession license) {
        try {
            await license.RefreshAsync();
        }
        catch (Exception ex) {
            Log.Warning(ex, "License: heartbeat failed");
        }
    }
}
