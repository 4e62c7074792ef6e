namespace Obtalix.Core.Framing;

/// <summary>
/// One set of members' size and spacing — vertical, horizontal, frame or opening.
/// Every length here is in millimetres.
/// </summary>
public sealed record FramingPart(
    bool On,
    double SpacingMm,
    FramingStart Start,
    FramingSection Section,
    bool Flip,
    bool Centre,
    // Only read when Centre is off: how far the first member sits from Start.
    double OffsetMm)
{
    /// <summary>
    /// Width is the flange B and depth is H, e.g. a C 75×45 gives width 45 and depth 75.
    /// </summary>
    public double WidthMm => Section.BMm;
    public double DepthMm => Section.HMm;

    /// <summary>
    /// With Centre on, any stored offset is ignored and the shift is zero.
    /// </summary>
    public double Shift => Centre ? 0 : OffsetMm;

    /// <summary>
    /// The section is passed through FramingProfiles.Match before it is stored, and parts start at
    /// the edge, unflipped and centred.
    /// </summary>
    public static FramingPart Of(double spacing, FramingSection section, bool on = true) =>
        new(on, spacing, FramingStart.Edge, FramingProfiles.Match(section), false, true, 0);
}

/// <summary>How the members are joined where they meet, and how openings are framed.</summary>
public sealed record FramingJoints(
    bool FlatThrough = true,
    FramingRails Rails = FramingRails.Auto,
    bool KingStuds = true);

/// <summary>The four parts of one selected framing, as the panel holds them.</summary>
public sealed record FramingSettings(
    FramingPart Vertical,
    FramingPart Horizontal,
    FramingPart Frame,
    FramingPart Opening,
    FramingJoints? Joints = null)
{
    // A project that never set them uses the default joints.
    public FramingJoints Join => Joints ?? new FramingJoints();

    /// <summary>
    /// The starting values for each member class of a host — a point the contractor
    /// changes, not a value they are being told is right.
    /// </summary>
    public static FramingSettings Default(FramingHost host)
    {
        // Arguments go depth, flange, lip, thickness, but the record takes thickness before lip,
        // so C(75, 45, 15, 1.6) stores t 1.6 and lip 15.
        static FramingSection C(double h, double b, double lip, double t) =>
            new(FramingShape.LipChannel, h, b, t, lip);

        static FramingSection U(double h, double b, double t) =>
            new(FramingShape.Channel, h, b, t);

        // Frame and opening parts have spacing 0, as they are not laid on a repeating spacing.
        // Floors start with the horizontal part off.
        return host switch
        {
            FramingHost.Wall => new FramingSettings(
                FramingPart.Of(600, C(75, 45, 15, 1.6)),
                FramingPart.Of(1200, C(75, 45, 15, 1.6)),
                FramingPart.Of(0, U(75, 40, 1.2)),
                FramingPart.Of(0, U(75, 40, 1.2))),

            FramingHost.Ceiling => new FramingSettings(
                FramingPart.Of(600, U(38, 12, 0.6)),
                FramingPart.Of(1200, U(38, 12, 0.6)),
                FramingPart.Of(0, U(25, 20, 0.6)),
                FramingPart.Of(0, U(25, 20, 0.6))),

            FramingHost.Floor => new FramingSettings(
                FramingPart.Of(400, C(150, 50, 20, 2.3)),
                FramingPart.Of(1200, C(150, 50, 20, 2.3), false),
                FramingPart.Of(0, U(150, 50, 2.3)),
                FramingPart.Of(0, U(150, 50, 2.3))),

            _ => new FramingSettings(
                FramingPart.Of(600, C(100, 50, 20, 2.3)),
                FramingPart.Of(1000, C(100, 50, 20, 2.3)),
                FramingPart.Of(0, U(100, 50, 2.3)),
                FramingPart.Of(0, U(100, 50, 2.3))),
        };
    }

    /// <summary>
    /// Any role other than the first three reads the opening part.
    /// </summary>
    public FramingPart Part(FramingRole role) => role switch
    {
        FramingRole.Vertical => Vertical,
        FramingRole.Horizontal => Horizontal,
        FramingRole.Frame => Frame,
        _ => Opening,
    };

    /// <summary>
    /// Returns a copy with one part replaced; the current settings are left unchanged.
    /// </summary>
    public FramingSettings With(FramingRole role, FramingPart part) => role switch
    {
        FramingRole.Vertical => this with { Vertical = part },
        FramingRole.Horizontal => this with { Horizontal = part },
        FramingRole.Frame => this with { Frame = part },
        _ => this with { Opening = part },
    };
}
