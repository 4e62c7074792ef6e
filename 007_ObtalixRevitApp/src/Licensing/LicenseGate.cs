/*
 * Decides whether a command may run by checking the online license. When the seat is stopped or in
 * use elsewhere, it offers a takeover dialog and checks again; for any other reason it opens the
 * online window and refuses. Takeover can also be called on its own with an owner window handle.
 */
using Autodesk.Revit.UI;
using Obtalix.Core.Online;
using Obtalix.Revit.App.Commands;
using Obtalix.Revit.App.Online;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Licensing;

public static class LicenseGate {
    public static bool Allow(string commandName, ExternalCommandData commandData) {
        var license = OnlineServices.License();
        var verdict = license.Check();
        if (verdict.Allowed)
            return true;
        Log.Warning("Command {Command} locked: {Reason}", commandName, verdict.Reason);
        var owner = commandData.Application.MainWindowHandle;

        // Only these two reasons can be cleared by moving the seat, and the license is checked
        // again because a finished takeover need not make it allowed.
        if (verdict.Reason is LockReason.Stopped or LockReason.InUse) {
            if (!Takeover(owner))
                return false;
            verdict = license.Check();
            Log.Information("License: seat moved here; {Command} {Result}", commandName,
                verdict.Allowed ? "goes on" : $"still locked: {verdict.Reason}");
            return verdict.Allowed;
        }
        // Every other lock reason sends the user to the online window and blocks the command.
        OnlineCommand.ShowOnline(commandData, commandName);
        return false;
    }

    public static bool Takeover(nint owner) {
        var license = OnlineServices.License();
        var done = TakeoverDialog.Show(owner, license.Check(),
            (deviceId, mode, password) => license.TakeoverAsync(deviceId, mode, password));
        Log.Information("License: takeover {Result}", done ? "done" : "not done");
        return done;
    }
}
