namespace Obtalix.Core.WallTies;

/// <summary>
/// Reconcile the tie runs planned for a picture with the runs already in the drawing,
/// so a re-planned wall changes exactly the runs whose geometry changed — keeping the
/// runs the user has edited intact. Runs join back by their key.
/// </summary>
public static class WallTieSync
{
    /// Float round-trips through drawing units; a millimetre is far below anything
    /// anyone could see in the picture.
    private const double Tolerance = 1.0;

    /// <summary>Diff the planned runs, all of one width and depth, against what is already drawn.</summary>
    public static TieSync Compare(
        IEnumerable<TieMember> planned, double widthMm, double depthMm,
        IEnumerable<TieExisting> existing) =>
        Compare(planned.Select(m => (m, widthMm, depthMm)), existing);

    /// <summary>Diff the planned runs, each with its own width and depth, against what is already drawn.</summary>
    public static TieSync Compare(
        IEnumerable<(TieMember, double, double)> planned,
        IEnumerable<TieExisting> existing)
    {
        // Runs sharing a key collapse to the first one met; any later duplicate is neither matched
        // nor removed.
        var remaining = existing.GroupBy(e => e.Key)
            .ToDictionary(g => g.Key, g => g.First());
        var actions = new List<TieAction>();

        foreach (var (member, width, depth) in planned)
        {
            // Removing the match here is what leaves only unplanned runs behind for the orphan
            // pass.
            if (!remaining.Remove(member.Key, out var have))
            {
                actions.Add(new TieAction(TieActionKind.Create, member, null));
                continue;
            }

            // A user edit outranks any geometry change, so an edited run is never replaced, even
            // when the plan moved it.
            if (have.EditedByUser)
                actions.Add(new TieAction(TieActionKind.KeepUsers, member, have));
            else if (Same(have.Recorded, member) && Near(have.WidthMm, width) && Near(have.DepthMm, depth))
                actions.Add(new TieAction(TieActionKind.Skip, member, have));
            else
                actions.Add(new TieAction(TieActionKind.Replace, member, have));
        }

        // What is left is no longer planned. A run the user edited is the user's to keep
        // or delete; any other is removed.
        foreach (var orphan in remaining.Values)
            actions.Add(new TieAction(
                orphan.EditedByUser ? TieActionKind.KeepUsers : TieActionKind.Remove, null, orphan));

        return new TieSync(actions);
    }

    private static bool Same(TieMember a, TieMember b) =>
        a.Kind == b.Kind && Near(a.StartMm, b.StartMm) && Near(a.EndMm, b.EndMm)
        && Near(a.BottomMm, b.BottomMm) && Near(a.TopMm, b.TopMm);

    /// <summary>
    /// Strictly less than the tolerance: runs exactly 1.0 mm apart count as changed and are
    /// replaced.
    /// </summary>
    private static bool Near(double a, double b) => Math.Abs(a - b) < Tolerance;
}
