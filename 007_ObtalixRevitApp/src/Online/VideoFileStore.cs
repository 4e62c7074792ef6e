using System.Diagnostics;
using System.IO;
using System.Linq;
using Obtalix.Core.Online;

namespace Obtalix.Revit.App.Online;

/// <summary>
/// Library's video files, downloaded from the website and kept on the user's machine.
/// </summary>
public sealed class VideoFileStore : IVideoFiles
{
    /// <param name="api">carries the sign-in's bearer to the website.</param>
    /// <param name="website">Website origin; keeps files of another site out of the way.</param>
    public VideoFileStore(HttpOnlineApi api, Uri website)
    {
        _api = api;
        // A non-default port is added to the folder name. For example, localhost:5001 stores files
        // under "localhost-5001".
        _root = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "OBTALIX", "Revit", "video-files",
            website.Host + (website.IsDefaultPort ? string.Empty : "-" + website.Port));
    }
    private readonly HttpOnlineApi _api;
    private readonly string _root;

    public Task<string> DownloadAsync(string token, VideoFileInfo file,
        IProgress<double>? progress, CancellationToken cancellationToken) =>
        Save(file.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
            SafeName(file.FileName, file.Id),
            stream => _api.DownloadVideoFileAsync(token, file.Id, stream, progress, cancellationToken));

    /// <summary>
    /// Fetch into a .part file beside the target, then move it over the target; the .part
    /// never stays behind.
    /// </summary>
    private async Task<string> Save(string folder, string name, Func<Stream, Task> fetch)
    {
        string path = Path.Combine(_root, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string part = path + ".part";
        try
        {
            // The stream is closed before the move, because a file that is still open cannot be
            // moved.
            await using (FileStream stream = File.Create(part))
            {
                await fetch(stream);
            }

            // An earlier download of the same id and name is replaced.
            File.Move(part, path, overwrite: true);
            Serilog.Log.Information("Videos: downloaded {Folder} {Name} ({Bytes} bytes)", folder, name, new FileInfo(path).Length);
            return path;
        }
        finally
        {
            // After a successful move the .part file is already gone. After a failed or cancelled
            // fetch it is deleted here.
            if (File.Exists(part))
            {
                File.Delete(part);
            }
        }
    }

    /// <summary>Explorer with the file selected.</summary>
    public void Show(string path) => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });

    /// <summary>
    /// The last segment of the name after either separator, illegal characters dropped —
    /// a file named by its own name, never by where it sat inside its Set.
    /// </summary>
    private static string SafeName(string fileName, int id)
    {
        string last = fileName.Replace('\\', '/').Split('/').LastOrDefault() ?? string.Empty;
        string clean = new([.. last.Where(c => !Path.GetInvalidFileNameChars().Contains(c))]);
        // A name that is empty, or only dots and spaces, becomes "file-<id>", for example
        // "file-42".
        return clean.Trim().Trim('.').Length == 0 ? $"file-{id}" : clean.Trim();
    }
}
