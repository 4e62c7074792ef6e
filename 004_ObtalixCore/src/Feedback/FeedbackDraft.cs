namespace Obtalix.Core.Feedback;

/// <summary>One report as the person writes it: kind, description, contact, attached images and whether the log goes along.</summary>
public sealed record FeedbackDraft(
    FeedbackKind Kind,
    string Body,
    string Contact,
    IReadOnlyList<string> Images,
    bool AttachLog)
{
    /// <summary>A new report with nothing written.</summary>
    public static FeedbackDraft Empty { get; } = new(FeedbackKind.Problem, string.Empty, string.Empty, [], false);

    /// <summary>Nothing written and nothing attached.</summary>
    public bool IsBlank => string.IsNullOrWhiteSpace(Body) && string.IsNullOrWhiteSpace(Contact) && Images.Count == 0;
}
