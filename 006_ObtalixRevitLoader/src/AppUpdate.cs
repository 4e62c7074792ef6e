using System;
using System.Diagnostics;
using System.IO;

namespace Obtalix.Revit.Loader;

/// <summary>
/// Applies the new app version that was staged in App.next, and rolls back to the one in App.prev
/// when a new version did not start. Every step only writes small files and moves folders.
///
/// Trial and rollback:
///   - <see cref="MarkRollbackIfJustUpdated"/>: if App still holds the UPDATED-FROM note of the last
///     update and App.prev is there, write ROLLBACK.
///   - <see cref="ApplyPending"/>: first check for ROLLBACK. If it is there, delete it, set App aside
///     as App.failed, and move App.prev back to App. Do no more work.
///     Otherwise, if App.next is READY: move App → App.prev, App.next → App, and leave the
///     UPDATED-FROM note in App.
///
/// App\VERSION.txt holds the current version, and LOADER-CONTRACT.txt holds this loader's contract.
///
/// Fail-safe in every direction: anything that goes wrong here is logged and swallowed.
/// </summary>
internal static class AppUpdate
{
    /// <summary>
    /// How the loader expects App.dll to behave. Written to LOADER-CONTRACT.txt on every start.
    /// </summary>
    public const int Contract = 8;

    /// <summary>
    /// Its own log file under the user's application data, apart from the folders this class moves.
    /// </summary>
    private static string Log => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "logs", "loader-update.log");

    /// <summary>
    /// Puts App.next in place of App, if one was staged, and puts App.prev back in place of App
    /// if a rollback was asked for.
    /// </summary>
    public static void ApplyPending(string loaderDir)
    {
        var app = Path.Combine(loaderDir, "App");
        var next = Path.Combine(loaderDir, "App.next");
        var prev = Path.Combine(loaderDir, "App.prev");
        var rollback = Path.Combine(loaderDir, "ROLLBACK");
        var version = Path.Combine(loaderDir, "VERSION.txt");

        try
        {
            // Written on every start, so the file exists even when the folders are still the shipped ones.
            File.WriteAllText(Path.Combine(loaderDir, "LOADER-CONTRACT.txt"), Contract.ToString());

            if (File.Exists(rollback))
            {
                File.Delete(rollback);
                if (!Directory.Exists(prev)) return; // the trial had no earlier version to go back to

                // Read before any folder moves, because once App is renamed to App.failed this
                // note and the version it names are no longer under App.
                var from = ReadOrNull(Path.Combine(app, "UPDATED-FROM.txt"));
                // VERSION.txt still names the failed version at this point; it is saved so
                // ROLLED-BACK.txt can record which one was dropped.
                var failed = ReadOrNull(version);

                var failedDir = Path.Combine(loaderDir, "App.failed");
                // Directory.Move fails if the target exists, so an App.failed left by an earlier
                // rollback is removed first; only the latest failure is kept.
                if (Directory.Exists(failedDir)) Directory.Delete(failedDir, recursive: true);

                Directory.Move(app, failedDir); // keep the failed version close at hand for a bug report
                Directory.Move(prev, app);
                // When the UPDATED-FROM note is missing, VERSION.txt keeps the failed version's
                // number even though App now holds the previous one.
                if (from != null) File.WriteAllText(version, from);
                File.WriteAllText(Path.Combine(app, "ROLLED-BACK.txt"), failed ?? "?");
                Write($"rolled back to {from ?? "the previous version"}");
                return;
            }

            var ready = Path.Combine(next, "READY");
            // Both READY and the main DLL must be present, so a half-copied App.next is left alone
            // until a later start.
            if (!File.Exists(ready) || !File.Exists(Path.Combine(next, "Obtalix.Revit.App.dll"))) return;

            var to = File.ReadAllText(ready).Trim();
            var fromVersion = AppVersion(Path.Combine(app, "Obtalix.Revit.App.dll")) ?? ReadOrNull(version) ?? "?";

            // Move needs a free target, so the older App.prev is deleted here; from this point
            // only one earlier version can be rolled back to.
            if (Directory.Exists(prev)) Directory.Delete(prev, recursive: true);
            Directory.Move(app, prev);
            try
            {
                Directory.Move(next, app);
            }
            catch
            {
                // If this move also fails, the exception goes to the outer catch and App stays
                // missing until someone repairs the folders.
                Directory.Move(prev, app); // the move failed: put the current version back in place
                throw;
            }

            // READY is removed so the live folder does not look staged; UPDATED-FROM.txt marks
            // this start as a trial that MarkRollbackIfJustUpdated can later act on.
            File.Delete(Path.Combine(app, "READY"));
            File.WriteAllText(Path.Combine(app, "UPDATED-FROM.txt"), fromVersion);
            File.WriteAllText(version, to);
            Write($"updated {fromVersion} → {to}");
        }
        catch (Exception e)
        {
            Write("swap skipped: " + e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// If App still holds the UPDATED-FROM note of the last update and the old version is still in
    /// App.prev, writes ROLLBACK so that the next start puts the previous version back.
    /// Returns whether it did; if App.prev is already gone, no-op.
    /// </summary>
    public static bool MarkRollbackIfJustUpdated(string loaderDir)
    {
        try
        {
            var note = Path.Combine(loaderDir, "App", "UPDATED-FROM.txt");
            var prev = Path.Combine(loaderDir, "App.prev");
            if (!File.Exists(note) || !Directory.Exists(prev)) return false;
            // Only the file's existence is checked by ApplyPending; the timestamp written here is
            // just for people reading the folder.
            File.WriteAllText(Path.Combine(loaderDir, "ROLLBACK"), DateTimeOffset.Now.ToString("O"));
            Write("the new version did not start — rollback at the next start");
            return true;
        }
        catch (Exception) { return false; }
    }

    private static string? AppVersion(string dll)
    {
        try
        {
            // A missing or unparsable file version gives null, so the caller falls back to
            // VERSION.txt.
            return Version.TryParse(FileVersionInfo.GetVersionInfo(dll).FileVersion, out var v)
                ? v.ToString(3) : null;
        }
        catch (Exception) { return null; }
    }

    private static string? ReadOrNull(string path) => File.Exists(path) ? File.ReadAllText(path).Trim() : null;

    private static void Write(string line)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Log)!);
            // A failed log write is swallowed so that logging cannot break an update or a
            // rollback.
            File.AppendAllText(Log, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss} {line}{Environment.NewLine}");
        }
        catch (Exception) { }
    }
}
