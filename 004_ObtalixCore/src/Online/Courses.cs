/*
 * Declares the outcomes and states of a course file, and the two storage interfaces behind them.
 * ICourseFileStore works on paths under its LibraryRoot and reports download progress as a double.
 * IVideoFiles instead returns the path it downloaded to.
 */
namespace Obtalix.Core.Online;

public enum CourseFileOutcome
{
    Done,
    NeedsFolder,
    Cancelled,
    Failed
}

public enum CourseFileState
{
    Idle,
    Here,
    Downloading,
    Failed
}

public interface ICourseFileStore
{
    string LibraryRoot { get; }

    bool Exists(string path);

    Task DownloadAsync(CourseFileRequest request, string path, IProgress<double> progress, CancellationToken cancellationToken);

    void Copy(string from, string to);

    void Show(string path);
}

public interface IVideoFiles
{
    Task<string> DownloadAsync(string token, VideoFileInfo file, IProgress<double> progress, CancellationToken cancellationToken);

    void Show(string path);
}
