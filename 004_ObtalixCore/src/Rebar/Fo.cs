namespace Obtalix.Core.Rebar;

/// <summary>One placed bar family. <paramref name="Bars"/> is every individual bar as its
/// own polyline (a web is a zigzag there, a washer a tiny ring). <paramref name="Closed"/>
/// makes every polyline of more than two points a loop, so a square tie is four points
/// around, not five.</summary>
/// <param name="Step">Uniform spacing when there is more than one bar; the zero vector
/// otherwise, where a direction would mean nothing.</param>
public sealed record FoSet(string Role, FtBar Bar, IReadOnlyList<IReadOnlyList<FrPt>> Bars,
    bool Closed, FrPt Step)
{
    /// <summary>
    /// Extra length added at the first end of each bar. The length calculation never counts it.
    /// </summary>
    public double HookStart { get; init; }

    public double HookEnd { get; init; }

    /// <summary>
    /// Direction of the hook at the start. It stays at its default when nothing sets it.
    /// </summary>
    public FrPt WayStart { get; init; }

    public FrPt WayEnd { get; init; }

    /// <summary>True when the bars really are one parallel family: a single bar, or
    /// evenly spaced ones.</summary>
    public bool Uniform => Bars.Count == 1 || Step != default;

    /// <summary>Length of the longest bar: the sum of its segments, plus the closing
    /// segment when the family is closed and the bar has more than two points.</summary>
    public double Length =>
        Bars.Count == 0 ? 0
        : Bars.Max(b => b.Zip(b.Skip(1), Dist).Sum()
            + (Closed && b.Count > 2 ? Dist(b[^1], b[0]) : 0));

    /// <summary>
    /// Straight-line 3D distance between consecutive points, so a sloped or bent bar counts its
    /// true length, not its plan projection. For example, (0,0,0) to (3,0,4) gives 5.
    /// </summary>
    private static double Dist(FrPt p, FrPt q) =>
        Math.Sqrt((q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y)
                  + (q.Z - p.Z) * (q.Z - p.Z));
}

/// <summary>What a foundation sheet reinforces: its bar families and its notes.</summary>
public sealed record FoPlan(IReadOnlyList<FoSet> Sets, IReadOnlyList<string> Notes);
