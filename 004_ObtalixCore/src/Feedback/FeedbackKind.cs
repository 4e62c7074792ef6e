namespace Obtalix.Core.Feedback;

/// <summary>What a report is: a problem met, or an idea.</summary>
public enum FeedbackKind
{
    Problem,
    Idea,
}
