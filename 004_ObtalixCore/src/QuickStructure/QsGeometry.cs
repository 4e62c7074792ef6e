namespace Obtalix.Core.QuickStructure;

/// <summary>An element already present on the level when the user joins its
/// end point – drawn as reference (never re-created).</summary>
public sealed record QsExisting(QsKind Kind, string Id, double X1, double Y1, double Z1, double X2, double Y2, double Z2)
{
    /// <summary>Footprint (minX, minY, maxX, maxY) in plan for a beam/slab; null for a point.</summary>
    public (double MinX, double MinY, double MaxX, double MaxY)? Plan { get; init; }

    /// <summary>True when a planned joint endpoint (x,y) lands on this existing element.</summary>
    public bool Under(double x, double y, double near)
        => (Math.Abs(X1 - x) <= near && Math.Abs(Y1 - y) <= near)
        || Plan is { } p && x >= p.MinX && x <= p.MaxX && y >= p.MinY && y <= p.MaxY;
}

/// <summary>A named grid intersection. GridIds are the coordinate grids it sits
/// on (X↔ id, Y↔ id) – used by joint rules (e.g. "at grid A"), skew-aware.</summary>
public sealed record QsPoint(string Name, double X, double Y, IReadOnlyList<string> GridIds, double AngleRad);

/// <summary>A wall joint element (v1.1a): walls are drawn B↔B at B3, so every
/// XL095 column / XL060 skew-closer / XL180 column piece is keyed to a concrete
/// drawn node so fitting rules can check the real neighbour wall and pick the
/// correct half-length (@see WallJointSolver). X/Y/Z are the node position.</summary>
public sealed record QsNode(string Key, string Point, string Level, double X, double Y, double Z);

/// <summary>A member to place: one analytical line + its section + placement angle.
/// StartNode/EndNode (wall B-node keys) are set for wall joint columns/closers and
/// ignored for everything else. OffsetMm / Existing carry the wall-join pass.</summary>
public sealed record QsMember(QsKind Kind, string Key, string LevelId,
    double X1, double Y1, double Z1, double X2, double Y2, double Z2,
    QsType Type, double AngleRad,
    string? StartNode = null, string? EndNode = null,
    double OffsetMm = 0, string? Existing = null)
{
    /// <summary>Joined onto an existing element – drawn as reference, not created.</summary>
    public bool Skipped => Existing != null;

    /// <summary>True mid-section centreline the SAP model uses.</summary>
    public (double sx, double sy, double sz, double ex, double ey, double ez) Analytical
        => Kind is QsKind.Beam ? (X1, Y1, Z1 - Type.HeightMm, X2, Y2, Z2 - Type.HeightMm)
                               : (X1, Y1, Z1, X2, Y2, Z2);
}
