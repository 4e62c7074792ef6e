using Obtalix.Core.Dimensions;

namespace Obtalix.Core.Annotate;

/// <summary>One taggable object as the reader reported it, with its placement point.</summary>
public sealed record AnnotateTarget(
    AnnotateKind Kind,
    string Id,
    Point2 Anchor,
    Point2 Inward,
    bool AlreadyTagged,
    int Part = 0);

/// <summary>One tag the planner decided to place, at its final point.</summary>
public sealed record PlannedTag(
    AnnotateKind Kind,
    string Id,
    Point2 At,
    bool Leader,
    TagTurn Turn,
    string Type,
    Point2? Anchor = null,
    Point2? Inward = null);
