using System;
using System.Threading.Tasks;
using Obtalix.Revit.App.Online;
using Serilog;

namespace Obtalix.Revit.App.Setup;

/// <summary>
/// Asks the website once a start whether a newer add-in is out; the releases session keeps the
/// answer, and the OBTALIX ออนไลน์ window tells it.
/// </summary>
internal static class ReleaseNotice
{
    /// <summary>Starts the check without holding Revit's start up.</summary>
    public static void Start() => _ = Check();

    private static async Task Check()
    {
        try
        {
            await OnlineServices.Releases().CheckAsync();
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Releases: the check failed");
        }
    }
}
