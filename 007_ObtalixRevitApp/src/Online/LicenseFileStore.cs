using System;
using System.IO;
using Obtalix.Core.Online;
using Serilog;

namespace Obtalix.Revit.App.Online;

/// <summary>
/// Keeps the licence in a file under the learner's roaming profile, so signing
/// in once covers every Revit session.
///
/// Failing to read or write the file falls through to Core, which treats that
/// as asking rather than as a fault.
/// </summary>
public sealed class LicenseFileStore : ILicenseStore
{
    public static string FilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX",
        "Revit",
        "license.json");

    public StoredLicense? Read()
    {
        try
        {
            // A missing file means no licence yet, and null is returned.
            return File.Exists(FilePath)
                ? StoredLicense.FromJson(File.ReadAllText(FilePath))
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A file that cannot be read counts as no licence, and the learner is asked to sign
            // in.
            return null;
        }
    }

    public void Save(StoredLicense license)
    {
        try
        {
            // The OBTALIX\Revit folder may not exist on first use. CreateDirectory does nothing
            // if it already does.
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, license.ToJson());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Signing in again on the next Revit start is the failure mode.
            Log.Warning(ex, "License: could not keep {Path}", FilePath);
        }
    }
}
