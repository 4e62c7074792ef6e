namespace Obtalix.Core.Feedback;

/// <summary>The versions a report names, so the team knows what it ran on.</summary>
public sealed record FeedbackVersions(string Addin, string Revit, string Windows)
{
    /// <summary>One line for the composer and the report, e.g. "OBTALIX 1.4.0 · Revit 2025 · Windows 10.0.22631".</summary>
    public string Text => $"OBTALIX {Addin} · Revit {Revit} · {Windows}";
}
