using System;

namespace Obtalix.Core.RoofStructure;

/// <summary>
/// One computed structural section. It carries the key from the input, the
/// geometry of its centre line, the section, a pairing flag, the roll, and the
/// single cut required at each end.
/// </summary>
public sealed record RsMember(
    RsRole Role, string Key, RsPt A, RsPt B, RsSection Type,
    bool Paired = false, double RollRad = 0, bool Tie = false,
    string? NodeA = null, string? NodeB = null, string? Existing = null)
{
    public RsCut CutA { get; init; }
    public RsCut CutB { get; init; }

    /// <summary>
    /// Roll-aware lateral axis. Start from the web normal for the length, spin
    /// about the axis by the member's own roll. For a member without roll this
    /// is the web normal exactly.
    /// </summary>
    public RsPt Up
    {
        get
        {
            RsPt axis = B - A;
            double length = axis.Length;

            // A zero-length or near-vertical axis has no defined horizontal seed, so a fixed
            // transverse direction is returned.
            if (length < 1e-9 || Math.Abs(axis.Z) / length > 0.999)
                return new RsPt(1, 0, 0);  // vertical member: any transverse direction

            RsPt axial = axis * (1.0 / length);
            // The seed is horizontal and perpendicular to the axis. It is non-zero because
            // near-vertical axes were already returned above.
            RsPt seed = new RsPt(axial.Y, -axial.X, 0.0);
            seed = seed * (1.0 / seed.Length);
            // The normal is seed cross axial, a unit vector perpendicular to both.
            RsPt normal = new RsPt(
                seed.Y * axial.Z - seed.Z * axial.Y,
                seed.Z * axial.X - seed.X * axial.Z,
                seed.X * axial.Y - seed.Y * axial.X);

            // Rotating by RollRad moves the axis from the web normal toward the seed, so at a roll
            // of pi/2 the result is the seed itself.
            return normal * Math.Cos(RollRad) + seed * Math.Sin(RollRad);
        }
    }

    /// <summary>
    /// The mounted centre line: the stored line shifted by half the section depth
    /// against <see cref="Up"/>. A vertical member is returned unshifted.
    /// </summary>
    public (RsPt A, RsPt B) Centre
    {
        get
        {
            RsPt axis = B - A;
            // This uses the same vertical test as Up, so such members are never shifted.
            if (axis.Length < 1e-9 || Math.Abs(axis.Z) / axis.Length > 0.999)
                return (A, B);

            // With a depth of 200 mm, both ends move 100 mm against Up.
            RsPt shift = Up * (-Type.DepthMm / 2.0);
            return (A + shift, B + shift);
        }
    }

    /// <summary>
    /// Which way the part was turned to face the cladding. Kept apart from
    /// <c>Up</c>, which stays the roll-aware axis.
    /// </summary>
    public RsPt? Facing { get; init; }

    /// <summary>A skipped member was not computed: the opening already has it.</summary>
    public bool Skipped => Existing is not null;

    /// <summary>
    /// Transverse width: the section width, or for a pair both widths plus the gap.
    /// </summary>
    public double WidthMm => Paired ? Type.WidthMm * 2 + PairGapMm : Type.WidthMm;

    /// <summary>
    /// This is only used in WidthMm when Paired is true. For example, with a width of 50 mm and a
    /// gap of 10 mm, the result is 110 mm.
    /// </summary>
    public double PairGapMm { get; init; }

    public double? WingLeftRad { get; init; }
    public double? WingRightRad { get; init; }

    public double Length => (B - A).Length;
}
