/*
 * Immutable record describing one enrolled course; LastActivity is nullable, so a missing activity
 * time stays null rather than a default date.
 */
using System;

namespace Obtalix.Core.Online;

public sealed record EnrolledCourse(
    int Id,
    string Title,
    string ThumbnailUrl,
    int Progress,
    int LessonsCompleted,
    int LessonsCount,
    string NextLesson,
    bool Completed,
    DateTimeOffset? LastActivity,
    string CourseUrl,
    string ResumeUrl
);
