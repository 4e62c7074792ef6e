using System.Windows.Media;
using Obtalix.Core.QuickStructure;
using Obtalix.Core.Rebar;
using Obtalix.Core.RoofStructure;

namespace Obtalix.Ui;

/// <summary>
/// Fixed display colours for structure, roof and rebar parts, keyed by kind, role or face set, so
/// the same part type always draws in the same colour.
/// </summary>
public static class StructureColors
{
    /// <summary>
    /// Any kind other than Footing or Beam falls to the green default.
    /// </summary>
    public static Color ColorOf(QsKind kind) => kind switch
    {
        QsKind.Footing => Color.FromRgb(194,164,230),
        QsKind.Beam  => Color.FromRgb(127,178,238),
        _            => Color.FromRgb(169,218,159),
    };

    /// <summary>
    /// Roles without their own case share the same green default as unlisted kinds.
    /// </summary>
    public static Color ColorOf(RsRole role) => role switch
    {
        RsRole.Plate           => Color.FromRgb(154,163,174), // slate
        RsRole.HipRafter       => Color.FromRgb(127,156,214), // blue
        RsRole.Purlin          => Color.FromRgb(194,164,230), // lavender
        RsRole.RingBeam        => Color.FromRgb(238,165,197), // pink
        RsRole.RidgeBeam       => Color.FromRgb(245,178,132), // peach
        RsRole.KingPost        => Color.FromRgb(219,196,124), // sand
        RsRole.ValleyRafter    => Color.FromRgb(142,215,210), // teal
        RsRole.ValleyGutter     => Color.FromRgb(176,222,247), // sky
        RsRole.RafterSupport    => Color.FromRgb(242,201,142), // primary
        _                      => Color.FromRgb(169,218,159),
    };

    /// Position-mode colours by face set.
    /// B-face = orange, T-face = blue, Footing link = violet, Top-bot = teal.
    public static Color ColorOf(FrSet set, FrDir? dir) => set switch
    {
        FrSet.Bottom    => dir == FrDir.Short ? Color.FromRgb(240,154,94)   // B
                                                : Color.FromRgb(111,158,226), // T
        FrSet.Top       => dir == FrDir.Short ? Color.FromRgb(184,146,224)  // footing link
                                                : Color.FromRgb(95,192,180),  // top-bot by span
        _ => Color.FromRgb(125,190,120),
    };

    /// <summary>
    /// Same colour as the roof Support role.
    /// </summary>
    public static readonly Color Kept = Color.FromRgb(242,201,142);
}
