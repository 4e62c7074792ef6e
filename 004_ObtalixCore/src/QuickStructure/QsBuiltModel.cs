namespace Obtalix.Core.QuickStructure;

/// <summary>
/// One structural member of a built model: its key, its kind, the coordinates of both ends and,
/// optionally, the values for the analytical check.
/// </summary>
/// <param name="Analytical">The analytical line, start (sx, sy, sz) to end (ex, ey, ez), or null when there is none.</param>
public sealed record QsBuilt(
    string Key,
    QsKind Kind,
    double X1, double Y1, double Z1,
    double X2, double Y2, double Z2,
    (double sx, double sy, double sz, double ex, double ey, double ez)? Analytical);

/// <summary>One checked node: the model node (X, Y, Z) and whether it is connected.</summary>
public sealed record QsBuiltNode(double X, double Y, double Z, bool Connected);

/// <summary>
/// The result of a check over a built model: the physical and the analytical findings and the number
/// of nodes checked. <see cref="Ok"/> is true when there are no findings.
/// </summary>
public sealed record QsCheckResult(
    IReadOnlyList<string> Physical,
    IReadOnlyList<string> Analytical,
    int NodesChecked)
{
    /// <summary>
    /// A check with findings in either list is not Ok, even when no nodes were checked.
    /// </summary>
    public bool Ok => Physical.Count == 0 && Analytical.Count == 0;
}
