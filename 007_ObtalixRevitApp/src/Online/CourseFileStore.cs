using System.Diagnostics;
using Obtalix.Core.Online;

namespace Obtalix.Revit.App.Online;

/// <summary>
/// Course files in the learner's library folder — the one the purchases use — fetched from the
/// website: a lesson's exercise file by its id, a document by its address.
/// </summary>
public sealed class CourseFileStore : ICourseFileStore
{
    private readonly HttpOnlineApi _api;
    private readonly Func<string?> _token;

    public CourseFileStore(HttpOnlineApi api, Func<string?> token)
    {
        _api = api;
        _token = token;
    }

    /// <summary>Read on every call, so a folder chosen meanwhile counts at once.</summary>
    public string? LibraryRoot => PurchaseFileStore.ConfiguredRoot();

    public bool Exists(string path) => File.Exists(path);

    public async Task DownloadAsync(CourseFileRequest request, string path, IProgress<double>? progress, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The bytes land in a ".part" file beside the target, which never stays behind.
        string part = path + ".part";
        try
        {
            await using (var stream = File.Create(part))
            {
                if (request.LessonFileId is { } id)
                    await _api.DownloadVideoFileAsync(_token() ?? string.Empty, id, stream, progress, cancellationToken);
                else if (request.Doc is { } doc)
                    await _api.DownloadAsync(new Uri(doc.Address), doc.WithToken ? _token() : null, stream, progress, cancellationToken);
                else
                    throw new InvalidOperationException("ไฟล์นี้ไม่มีที่มาให้ดาวน์โหลด");
            }
            File.Move(part, path, overwrite: true);
            Serilog.Log.Information("Course files: downloaded {Key} to {Path}", request.Key, path);
        }
        finally
        {
            if (File.Exists(part)) File.Delete(part);
        }
    }

    public void Copy(string from, string to) => File.Copy(from, to, overwrite: true);

    /// <summary>Explorer with the file selected.</summary>
    public void Show(string path) => Process.Start(new ProcessStartInfo("explorer.exe", $"/select,\"{path}\"") { UseShellExecute = true });
}
