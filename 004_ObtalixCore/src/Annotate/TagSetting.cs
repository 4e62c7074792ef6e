namespace Obtalix.Core.Annotate;

/// <summary>
/// How one kind of tag is drawn: whether to draw it at all, which dimension type it is stamped with, whether it
/// has a leader, which way that turns, and how far it stands off.
/// </summary>
/// <param name="Kind">Which kind of tag this configures.</param>
/// <param name="Enabled">Whether to draw it at all.</param>
/// <param name="Type">The tag's dimension type, kept as a name.</param>
/// <param name="Leader">Whether to draw the leader line off the dimension.</param>
/// <param name="Turn">Which way the leader's break is drawn.</param>
/// <param name="OffsetMm">How far the tag stands off, in millimetres.</param>
public sealed record TagSetting(AnnotateKind Kind, bool Enabled, string Type, bool Leader, TagTurn Turn, double OffsetMm);
