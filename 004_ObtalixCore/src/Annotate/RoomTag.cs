using System.Collections.Generic;
using Obtalix.Core.Dimensions;

namespace Obtalix.Core.Annotate;

/// A room boundary edge lying on a wall, from Start to End in plan coordinates.
public sealed record RoomEdge(string WallId, Point2 Start, Point2 End);
/// An opening in a wall, bounded by its Left and Right points.
public sealed record EdgeOpening(string Id, string WallId, Point2 Left, Point2 Right);

/// A room dimension target: the element it refers to and the point it aims at.
public enum RoomTargetKind { Wall, Left, Right }
/// <summary>
/// At is the point the dimension line measures to, one per wall face, door or window it crosses.
/// </summary>
public sealed record RoomTarget(RoomTargetKind Kind, string Id, Point2 At);
/// A dimension line from Start to End across its targets, identified by Key.
public sealed record RoomDimension(string Key, IReadOnlyList<RoomTarget> Targets, Point2 Start, Point2 End);
