namespace Obtalix.Core.Pond;

/// <summary>Works out where the drawn line has to go.
///
/// The line is where the crest of the pond sits in the feasibility study, and
/// "ปากบ่อ" — the rim — is a row of the shape like any other, with its own level
/// and its own slope. When the pond is cut, the drawn line is the working toe
/// itself; otherwise the outline is drawn inward by the run of the rows down
/// to the rim.</summary>

public static class PondDrawn
{
    /// <summary>The row the drawn line belongs on: by Thai name first, otherwise
    /// the last row of the shape.</summary>
    public static int RimRow(IReadOnlyList<PondTier> tiers)
    {
        for (var row = 0; row < tiers.Count; row++)
        {
            // Ordinal match on the Thai rim name; the first matching row wins.
            if (tiers[row].Name.Contains("ปากบ่อ", StringComparison.Ordinal)) return row;
        }

        // No rim name: the last row; an empty list gives row 0.
        return Math.Max(0, tiers.Count - 1);
    }

    /// <summary>How far the drawn line recedes inward: nothing for a cut pond;
    /// otherwise the run of every slope up to and including the rim row, and
    /// the tread of each row between.</summary>
    public static double Inset(IReadOnlyList<PondTier> tiers, PondEdge edge)
    {
        // A cut pond's drawn line is the toe itself, so nothing is drawn in.
        if (edge == PondEdge.Bottom) return 0;

        var rim = RimRow(tiers);
        var inset = 0.0;

        // Rows up to the rim: each crossing's run, and the tread between.
        for (var row = 1; row <= rim; row++)
        {
            // The slope below row's level is the previous row's, so each crossing uses the slope
            // of the row it leaves. Example: 1.5 m of rise on slope 2 adds 3 m.
            inset += Math.Abs(tiers[row].Level - tiers[row - 1].Level) * tiers[row - 1].Slope;
            // The rim row's own tread is not counted; the line sits at its inner side.
            if (row < rim) inset += tiers[row].Flat;
        }

        return inset;
    }

    /// <summary>The pond the drawing will carry: the drawn outline, or that
    /// outline drawn inward by the inset. An outline that will not hold the
    /// inset — an edge that turns back or shrinks under half a metre — is
    /// turned away.</summary>
    public static PondDesign Design(IReadOnlyList<PondPoint> drawn, IReadOnlyList<PondTier> tiers, PondEdge edge)
    {
        var inset = Inset(tiers, edge);
        // Built first to get the hull, whose winding and vertex order the ring keeps.
        var drawn_ = new PondDesign(drawn, tiers);

        if (inset <= 0) return drawn_;

        // A negative offset draws the outline inward.
        var crest = drawn_.Ring(-inset);

        // Every inset edge must keep its direction and some length.
        var shown = drawn_.Outline;

        for (var i = 0; i < shown.Count; i++)
        {
            var (ea, eb) = (shown[i], shown[(i + 1) % shown.Count]);
            var (ca, cb) = (crest[i], crest[(i + 1) % crest.Count]);

            var across = (eb.X - ea.X) * (cb.X - ca.X) + (eb.Y - ea.Y) * (cb.Y - ca.Y);
            var wide = Math.Sqrt((cb.X - ca.X) * (cb.X - ca.X) + (cb.Y - ca.Y) * (cb.Y - ca.Y));

            // A negative dot product means the inset edge reversed, so the outline folded over
            // itself; an edge under half a metre is treated the same.
            if (across <= 0 || wide < 0.5) throw new PondTooSmallException(inset);
        }

        return new PondDesign(crest, tiers);
    }
}
