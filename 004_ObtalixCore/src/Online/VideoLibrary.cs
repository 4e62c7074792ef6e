namespace Obtalix.Core.Online;

/// <summary>
/// A moment in a video — a match, or a chapter heading.
/// </summary>
public sealed record VideoHit(string Kind, int Seconds, string Time, string Text, string Url);

/// <summary>
/// FilesCount is kept as a number apart from any file list, so a result can show a count without
/// listing the files.
/// </summary>
public sealed record VideoResult(int Id, string Title, string Software, string Duration,
    string ThumbnailUrl, int FilesCount, string Url, IReadOnlyList<VideoHit> Hits);

/// <summary>
/// AllUrl goes with the whole result set rather than with any single video.
/// </summary>
public sealed record VideoSearchResult(IReadOnlyList<VideoResult> Videos, string AllUrl);

/// <summary>A chapter as the player wants it: a line in the chapter sheet and a mark on the bar.</summary>
public sealed record VideoChapterInfo(string Title, int Seconds, string Time, string Url);

/// <summary>
/// One of the numbered project files <em>inside</em> a video, with its title, file name and size.
/// </summary>
public sealed record VideoFileInfo(int Id, string Title, string FileName, string SizeLabel, bool CanDownload);
