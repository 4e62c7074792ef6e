namespace Obtalix.Core.SitePlan;

/// <summary>A stretch of a label's text written raised or lowered (m², H₂O).</summary>
public sealed record TextSpan(int Start, int Length, TextSpanStyle Style);

/// <summary>A label's text, with the spans of it that are raised or lowered; no spans is plain text.</summary>
public sealed record FormattedLabel(string Text, IReadOnlyList<TextSpan> Spans);
