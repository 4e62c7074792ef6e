/*
 * Gives WebView2 a fixed user-data folder under local AppData and handles sign-out with a marker
 * file. Forget writes the marker and closes both player windows. Prepare, when handed a core while
 * the marker exists, deletes all cookies and removes the marker.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Serilog;

namespace Obtalix.Revit.App.Online;

public static class WebSession {
    public static string DataFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OBTALIX", "Revit", "webview2");

    private static string ForgetMarker => Path.Combine(DataFolder, "forget-on-start");

    public static Task<CoreWebView2Environment> EnvironmentAsync() {
        Directory.CreateDirectory(DataFolder);
        // A null browser folder makes WebView2 use the installed runtime, while profile data lives
        // in DataFolder.
        return CoreWebView2Environment.CreateAsync(null, DataFolder);
    }

    public static void Prepare(CoreWebView2 core) {
        if (!File.Exists(ForgetMarker))
            return;
        // Cookies are cleared before the marker is deleted; if deletion fails with an IOException
        // the marker stays and the next Prepare clears them again.
        core.CookieManager.DeleteAllCookies();
        try {
            File.Delete(ForgetMarker);
        }
        catch (IOException) {
        }
        Log.Information("Web session: cleared after signing out");
    }

    public static void Forget() {
        try {
            Directory.CreateDirectory(DataFolder);
            // Only the file's existence matters to Prepare; the timestamp written inside is never
            // read here.
            File.WriteAllText(ForgetMarker, DateTimeOffset.Now.ToString("O"));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
            Log.Warning(ex, "Web session: could not mark it to be forgotten");
        }
        LessonPlayerWindow.Close();
        VideoPlayerWindow.Close();
    }
}
