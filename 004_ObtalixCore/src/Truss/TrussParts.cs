using Obtalix.Core.Framing;
using Obtalix.Core.Rebar;

namespace Obtalix.Core.Truss;

/// <summary>A truss in the plate group's own frame: the vertical plane, swept out through the board.</summary>
public sealed record TrussFrame(FrPt Origin, FrPt Along, FrPt Out, double SpanMm, TrussGeometry? Geometry = null)
{
    /// <summary>Span position (mm) and height above the heel (mm).</summary>
    public FrPt At(double x, double y) => new(
        Origin.X + Along.X * x,
        Origin.Y + Along.Y * x,
        Origin.Z + y);

    /// <summary>As <see cref="At(double,double)"/>, z mm out of the truss plane.</summary>
    public FrPt At(double x, double y, double z) => new(
        Origin.X + Along.X * x + Out.X * z,
        Origin.Y + Along.Y * x + Out.Y * z,
        Origin.Z + y + Out.Z * z);
}

/// <summary>
/// One bill line (rensavik 1.4): a member role's total, the trimmed two-end sum and its weight from the
/// member data (1.5) — the axis length is just the piece lengths added (1.43, 1.433).
/// </summary>
public sealed record TrussQuantity(
    TrussRole Role,
    string Section,
    int Pieces,
    double AxisM,
    double CutM,
    double KgPerM,
    double Kg);

/// <summary>Builds the bill lines, one per member role.</summary>
public static class TrussQuantities
{
    /// <summary>Totals the laid-out world pieces. The density comes off the section resolved into the
    /// framing profile family — it never rode in as a number.</summary>
    public static IReadOnlyList<TrussQuantity> Of(TrussSpec spec, IReadOnlyList<TrussFrame> frames)
    {
        // World pieces carry their own end cuts, so this overload never asks the spec for cuts
        // again.
        IReadOnlyList<TrussWorldPiece> pieces = TrussLayout.World(spec, frames);
        var result = new List<TrussQuantity>();
        foreach (TrussRole role in Enum.GetValues<TrussRole>())
        {
            // The section comes from the spec, not the piece, so every member of a role is billed
            // under one name and density.
            FramingSection section = spec.Part(role).Section;
            int n = 0;
            double axisM = 0, cutM = 0;
            // A role with no pieces still yields a line, with zero pieces, lengths and weight.
            foreach (TrussWorldPiece w in pieces.Where(w => w.Piece.Role == role))
            {
                // An arc's axis is its stored length, since the straight distance between its ends
                // would be the chord of the curve and come out short.
                double len = w.Piece.Arc ? w.Piece.Length : Distance(w.A, w.B);
                n++;
                axisM += len / 1000;
                // Cuts longer than the member are clamped to zero, so a very short web adds no
                // negative length. A 1200 mm web cut 10 mm at each end adds 1.18 m.
                cutM += Math.Max(0, len - w.CutAtA - w.CutAtB) / 1000;
            }
            double kgPerM = FramingProfiles.KgPerMetre(section);
            // Weight is taken on the cut length, not the axis length: 1.18 m at 3.4 kg/m gives
            // about 4.01 kg.
            result.Add(new TrussQuantity(role, section.Name, n, axisM, cutM, kgPerM, cutM * kgPerM));
        }
        return result;
    }

    /// <summary>
    /// Plain three-dimensional Euclidean distance in millimetres; the result is converted to metres
    /// by the caller.
    /// </summary>
    private static double Distance(FrPt a, FrPt b) => Math.Sqrt(
        (b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y) + (b.Z - a.Z) * (b.Z - a.Z));

    /// <summary>
    /// The same sums without a frame to lay out — nothing here needs an origin or an out direction;
    /// only the cuts do.
    /// </summary>
    public static IReadOnlyList<TrussQuantity> Of(TrussSpec spec, IReadOnlyList<TrussModel> trusses)
    {
        var result = new List<TrussQuantity>();
        foreach (TrussRole role in Enum.GetValues<TrussRole>())
        {
            FramingSection section = spec.Part(role).Section;
            int n = 0;
            double axisM = 0, cutM = 0;
            foreach (TrussModel t in trusses)
                foreach (TrussPiece p in TrussTopology.Pieces(t).Where(p => p.Role == role))
                {
                    // Cuts are worked out per truss because cut-to-chord trims each web against
                    // the chords of the model it belongs to.
                    var (cutA, cutB) = spec.Cuts(t, p);
                    n++;
                    // Axis length here is the piece's stored length for every member, arcs
                    // included, with no frame needed.
                    axisM += p.Length / 1000;
                    cutM += Math.Max(0, p.Length - cutA - cutB) / 1000;
                }
            double kgPerM = FramingProfiles.KgPerMetre(section);
            result.Add(new TrussQuantity(role, section.Name, n, axisM, cutM, kgPerM, cutM * kgPerM));
        }
        return result;
    }
}

/// <summary>A named member given by its two end points.</summary>
public sealed record TrussSource(string Name, FrPt A, FrPt B);
