namespace Obtalix.Core.Online;

/// <summary>One outline lesson: title, duration, the link to open, done, current (the user's last
/// lesson) and locked.</summary>
public sealed record OutlineLesson(
    string Title,
    string Duration,
    Uri Link,
    bool Done,
    bool Current,
    bool Locked);
