using System.Globalization;

namespace Obtalix.Core.Online;

/// <summary>
/// One lesson as the course player presents it, the bearer's progress held
/// alongside what the lesson holds.
/// </summary>
/// <param name="Id">The lesson's identifier.</param>
/// <param name="Title">Its title.</param>
/// <param name="Duration">Its length, if known.</param>
/// <param name="Completed">Whether the bearer has kept up with it.</param>
/// <param name="CanWatch">Whether the bearer may open it.</param>
/// <param name="EmbedUrl">The player's address for it.</param>
public sealed record PlayerLesson(
    int Id,
    string? Title,
    string? Duration,
    bool Completed,
    bool CanWatch,
    string? EmbedUrl)
{
    /// <summary>The lesson's files.</summary>
    public IReadOnlyList<VideoFileInfo> Files { get; init; } = [];
}

/// <summary>A group of lessons, its title passed through as given.</summary>
/// <param name="Title">The group's title, if any.</param>
/// <param name="Lessons">The lessons in the group.</param>
public sealed record PlayerSection(string? Title, IReadOnlyList<PlayerLesson> Lessons);

/// <summary>The pieces of a course a console flattens into one list of lessons.</summary>
/// <param name="CourseId">The course's identifier.</param>
/// <param name="Title">Its title.</param>
/// <param name="CourseUrl">The course's page on the service.</param>
/// <param name="LessonsCount">How many lessons could be counted.</param>
/// <param name="LessonsCompleted">How many of them the bearer has kept up with.</param>
/// <param name="ResumeLessonId">The lesson a client should continue with, if any.</param>
/// <param name="Sections">The course's sections in order.</param>
public sealed record CourseOutline(
    int CourseId,
    string? Title,
    string? CourseUrl,
    int LessonsCount,
    int LessonsCompleted,
    int? ResumeLessonId,
    IReadOnlyList<PlayerSection> Sections)
{
    /// <summary>Reference material not tied to a lesson.</summary>
    public IReadOnlyList<CourseDoc> Docs { get; init; } = [];

    /// <summary>Where the course's reference material lives.</summary>
    public string? DocsUrl { get; init; }
}

/// <summary>A lesson paired with where it stands in the course.</summary>
/// <param name="Number">The lesson's 1-based position across the course.</param>
/// <param name="Lesson">The lesson.</param>
/// <param name="IsCurrent">Whether the course resumes here.</param>
public sealed record LessonFiles(int Number, PlayerLesson Lesson, bool IsCurrent);

/// <summary>Moving a player to a moment of a lesson.</summary>
public static class PlayerAddress
{
    /// <summary>The lesson's player address starting at the given second.</summary>
    /// <param name="embedUrl">The lesson's player address.</param>
    /// <param name="seconds">Where to start; none or zero starts from the beginning.</param>
    /// <returns>The address to open.</returns>
    public static string At(string embedUrl, int? seconds)
    {
        // Null, zero and negative seconds all return the address unchanged.
        if (seconds is not > 0)
        {
            return embedUrl;
        }

        return embedUrl + (embedUrl.Contains('?') ? "&" : "?") + "t=" + seconds.Value.ToString(CultureInfo.InvariantCulture);
    }
}
