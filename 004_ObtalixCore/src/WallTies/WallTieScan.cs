namespace Obtalix.Core.WallTies;

/// <summary>
/// What a scan of the model's walls found: the walls to tie, the ones passed
/// over, and the ties already there.
/// </summary>
public sealed record WallTieScan(
    IReadOnlyList<TieWall> Walls,
    IReadOnlyList<TieSkipped> Skipped,
    IReadOnlyList<TieExisting> Existing
);

/// <summary>Something the scan passed over, and why.</summary>
public sealed record TieSkipped(string Name, string Why);

/// <summary>
/// One placed tie as recorded on its element. It holds just enough to find
/// the run again and tell whether the tie has moved or changed size.
/// </summary>
public sealed record TieRecord(
    string Key,
    string WallId,
    TieMember Member,
    double WidthMm, double DepthMm,
    double StartX, double StartY, double StartZ,
    double EndX, double EndY, double EndZ
){
    /// <summary>
    /// The key that marks a record as a wall tie, apart from other data on the same element.
    /// </summary>
    public const string Purpose = "wall-tie";

    /// <summary>
    /// The record of a placement. It carries no offset.
    /// </summary>
    public static TieRecord Of(TiePlacement p)
        => new(p.Member.Key, p.WallId, p.Member, p.WidthMm, p.DepthMm,
               p.StartX, p.StartY, p.StartZ, p.EndX, p.EndY, p.EndZ);
    /// <summary>
    /// Both ToJson and Parse use the same options, so the enum is written and read as its name.
    /// </summary>
    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, Json);

    /// <summary>
    /// Blank or malformed text gives null, never an exception from JSON. Callers must treat null as
    /// "no record".
    /// </summary>
    public static TieRecord? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        // Deserialize can itself return null, for example for the literal text null.
        try { return System.Text.Json.JsonSerializer.Deserialize<TieRecord>(json, Json); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// Positions and sizes are compared within a tolerance of 2 mm. A tie that
    /// is read back lands within rounding of where it was written, not exactly
    /// on it.
    /// </summary>
    public bool ChangedTo(double sx, double sy, double sz, double ex, double ey, double ez,
                          double widthMm, double depthMm)
    {
        // The comparison is strict, so a move of exactly 2 mm is not a change. All eight values
        // share this tolerance, whether they are coordinates or sizes, and they must be in the
        // units the record was written in.
        bool Far(double a, double b) => System.Math.Abs(a - b) > 2.0;
        return Far(sx, StartX) || Far(sy, StartY) || Far(sz, StartZ)
            || Far(ex, EndX)   || Far(ey, EndY)   || Far(ez, EndZ)
            || Far(widthMm, WidthMm) || Far(depthMm, DepthMm);
    }

    /// <summary>
    /// This record as a tie found already there, under the element's id. Its
    /// placement has no offset, since the record carries none.
    /// </summary>
    public TieExisting AsExisting(string elementGlobalId, bool editedByUser)
        => new(Key, elementGlobalId, Member, WidthMm, DepthMm, editedByUser)
        {
            Placed = new TiePlacement(Member, WallId, StartX, StartY, StartZ, EndX, EndY, EndZ,
                                      WidthMm, DepthMm, 0),
        };

    /// <summary>
    /// Member is a TieMember, and it is written in the record as the same value as Key.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        // The enum is written as its name, so a renumbered enum still reads an old record.
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };
}
