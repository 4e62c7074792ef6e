/*
 * Configures the global Serilog logger once per process. Logs go to a daily rolling file under the
 * roaming AppData path OBTALIX/Revit/logs, and each event carries the add-in's assembly version. A
 * flag checked before and inside a lock makes repeat calls return early.
 */
using System;
using System.IO;
using System.Reflection;
using Serilog;
using Serilog.Events;

namespace Obtalix.Revit.App.Logging;

public static class LogSetup {
    private static readonly object Gate = new();
    private static bool _initialized;

    public static string LogDirectory { get; private set; } = string.Empty;

    public static void Initialize() {
        if (_initialized)
            return;
        // The second check inside the lock stops two callers that both passed the first check from
        // building two loggers.
        lock (Gate) {
            if (_initialized)
                return;

            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "OBTALIX", "Revit", "logs");
            Directory.CreateDirectory(dir);
            LogDirectory = dir;

            // Falls back to "0.0.0" when the assembly carries no version.
            var version = Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0";

            // Daily files named like obtalix-20250101.log, at most 14 kept, each capped at 1 GiB
            // (1024*1024*1024 bytes).
            Log.Logger = new LoggerConfiguration()
                .MinimumLevel.Information()
                .Enrich.WithProperty("AddinVersion", version)
                .WriteTo.File(
                    path: Path.Combine(dir, "obtalix-.log"),
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 14,
                    fileSizeLimitBytes: 1024L * 1024 * 1024,
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
                .CreateLogger();

            // Set only after the logger is built, so an exception above, such as from
            // CreateDirectory, leaves setup undone and a later call tries again.
            _initialized = true;
            Log.Information("Logging started. Add-in version {Version}", version);
        }
    }
}
