using System.Diagnostics;
using System.IO;
using System.Text;
using Obtalix.Core.Online;

namespace Obtalix.Revit.App.Online;

/// <summary>
/// Machine-wide installs need an administrator; a user-wide one signs out, parks its
/// manifest and leaves the rest to a script. The running DLLs stay locked, so the script
/// runs after Revit closes.
/// </summary>
public sealed class Uninstaller : IUninstaller
{
    public Uninstaller(AccountSession session) => _session = session;
    private readonly AccountSession _session;

    public bool ForThisUser => Plan(false).ForThisUser;

    /// <summary>Set once the uninstall has started, cleared again by <see cref="Cancel"/>.</summary>
    public bool Pending => _pending;
    /// <summary>
    /// This field is static, so every Uninstaller instance sees the same pending state.
    /// </summary>
    private static bool _pending;

    /// <summary>The Library's folder, as the running copy has it configured.</summary>
    public string KeptLibrary => PurchaseFileStore.ConfiguredRoot();

    /// <summary>
    /// The loader folder is two levels above this assembly's folder.
    /// </summary>
    private static string LoaderDir =>
        Path.GetDirectoryName(Path.GetDirectoryName(typeof(Uninstaller).Assembly.Location)) ?? string.Empty;

    /// <summary>
    /// Park the manifest so Revit never picks OBTALIX up again, then hand the rest to a
    /// background PowerShell script — the running DLLs stay locked.
    /// </summary>
    /// <returns>Null, or the sentence shown when nothing could start.</returns>
    public async Task<string?> StartAsync(bool deleteData)
    {
        UninstallPlan plan = Plan(deleteData);
        // A machine-wide install is refused before anything is signed out or moved.
        if (!plan.ForThisUser)
        {
            return "OBTALIX ติดตั้งไว้สำหรับทุกคนในเครื่องนี้ — ต้องให้ผู้ดูแลระบบถอน";
        }

        try
        {
            if (_session.State is AccountState.Connected or AccountState.Offline)
            {
                // The user is signed out before the manifest moves. A later failure therefore
                // still leaves the user signed out, even though the manifest is put back.
                await _session.SignOutAsync();
            }

            // An old parked copy is removed first because File.Move without overwrite throws when
            // the target already exists.
            if (File.Exists(plan.ParkedManifest))
            {
                File.Delete(plan.ParkedManifest);
            }

            // Parking the manifest is the step that stops Revit from loading the add-in next time.
            // Cancel reverses exactly this.
            File.Move(plan.Manifest, plan.ParkedManifest);

            string script = Path.Combine(Path.GetTempPath(), $"obtalix-uninstall-{Guid.NewGuid():N}.ps1");
            // The script is written as UTF-8 with a byte order mark.
            File.WriteAllText(script, UninstallScript.Build(plan), new UTF8Encoding(true));
            Process.Start(new ProcessStartInfo("powershell.exe",
                $"-NoProfile -ExecutionPolicy Bypass -WindowStyle Hidden -File \"{script}\"")
            {
                UseShellExecute = false, CreateNoWindow = true,
            });
            // Pending is set only after the script process has started.
            _pending = true;
            Serilog.Log.Information("Uninstall: confirmed (data {Data}) — {Count} folders go when Revit closes: {Paths}",
                deleteData ? "too" : "kept", plan.DeleteAfterRevit.Count, string.Join(" · ", plan.DeleteAfterRevit));
            return null;
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Uninstall: could not start");
            // The manifest is restored only when it has moved and the parked copy still exists, so
            // a failure before the move changes nothing.
            if (!File.Exists(plan.Manifest) && File.Exists(plan.ParkedManifest))
            {
                File.Move(plan.ParkedManifest, plan.Manifest);
            }

            return "ถอนการติดตั้งไม่สำเร็จ: " + e.Message;
        }
    }

    /// <summary>Put the parked manifest back so Revit loads OBTALIX again.</summary>
    /// <returns>Null, or the sentence shown when the file is out of reach.</returns>
    public string? Cancel()
    {
        UninstallPlan plan = Plan(false);
        try
        {
            // The parked copy is never moved over a manifest that already exists. Pending is
            // cleared either way.
            if (File.Exists(plan.ParkedManifest) && !File.Exists(plan.Manifest))
            {
                File.Move(plan.ParkedManifest, plan.Manifest);
            }

            _pending = false;
            Serilog.Log.Information("Uninstall: cancelled — Obtalix.addin is back");
            return null;
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Uninstall: could not cancel");
            return "ยกเลิกการถอนไม่สำเร็จ: " + e.Message;
        }
    }

    /// <summary>Both roaming and local application-data folders.</summary>
    private UninstallPlan Plan(bool deleteData) => UninstallPlan.For(
        LoaderDir,
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        deleteData,
        KeptLibrary,
        dir => Directory.Exists(dir) ? Directory.EnumerateFileSystemEntries(dir) : []);
}
