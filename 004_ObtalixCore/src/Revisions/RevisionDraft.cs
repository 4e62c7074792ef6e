namespace Obtalix.Core.Revisions;

/// <summary>The three values a Revision form starts from.</summary>
public sealed record RevisionDraft(string Date, string Description, string IssuedBy);
