/*
 * Draws small stair icons for the UI by adding concrete outlines, rebar strokes and bar-end dots
 * to a DrawingGroup through RebarPictures helpers. The result is then wrapped as a UIElement at
 * the requested size. Paths are drawn in a 40-unit-wide frame. Colours come from the slab
 * pictures, and three category keys hand off to the slab icons.
 */
using System.Windows;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;

namespace Obtalix.Ui;

public static class StairRebarPictures
{
    /// <summary>
    /// This outline of a straight flight is shared by the flight icon, the steps icon and the
    /// default stair kind, so all three show the same concrete shape.
    /// </summary>
    private const string Steps = "M3 31 V27 H10 V22 H17 V17 H24 V12 H31 V8 H37 V15 L6 36 H3 Z";

    /// <summary>
    /// Chooses the picture by its string key. Any other key, including null, falls through to the
    /// default picture: a flight sitting on a beam.
    /// </summary>
    public static UIElement Category(string key, double size = 40)
    {
        var group = new DrawingGroup();
        switch (key)
        {
            case "preset":
            case "types":
            case "check":
                // These keys return the slab icon directly, and the group built above is not used
                // for them.
                return SlabRebarPictures.Category(key, size);
            case "flight":
                RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge, Steps);
                RebarPictures.Stroke(group, Bottom, 2, "M5 33 L36 12");
                // Four bar ends are placed along the sloped bottom bar, about one per step.
                RebarPictures.Dots(group, SlabRebarPictures.BottomMinor, 1.3,
                    (12, 26.5), (19, 21.7), (26, 17), (33, 12.2));
                break;
            case "landing":
                RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge,
                    "M2 20 L18 9 H38 V16 H22 L8 26 H2 Z");
                RebarPictures.Stroke(group, Bottom, 1.8, "M4 24 L20 13 H36");
                RebarPictures.Stroke(group, Top, 1.8, "M24 11.5 H36");
                break;
            case "steps":
                RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge, Steps);
                RebarPictures.Dots(group, Nosing, 1.7,
                    (5.5, 29.5), (12.5, 24.5), (19.5, 19.5), (26.5, 14.5), (33.5, 10.5));
                break;
            default:
                // The beam section sits under the foot of the flight, with concrete above it. The
                // bottom bar bends from the beam up the slope, and two short red ticks mark the
                // beam.
                RebarPictures.Fill(group, Beam, RebarPictures.Edge, "M2 28 H12 V38 H2 Z");
                RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge,
                    "M2 22 H12 V28 H2 Z M12 28 V24 H18 V19 H24 V14 H30 V9 H38 V15 L12 33 Z");
                RebarPictures.Stroke(group, Bottom, 1.8, "M6 36 V31 L36 12");
                RebarPictures.Stroke(group, RebarPictures.Red, 1.2, "M3 31 H5 M3 36 H5");
                break;
        }
        return RebarPictures.Picture(group, size, size);
    }

    public static UIElement StepShape(StStepShape shape, double width = 150)
    {
        var group = new DrawingGroup();
        // This invisible rectangle covers the whole 40 by 26 frame. It keeps the drawing's bounds
        // the same for both shape variants, so they scale alike.
        RebarPictures.Fill(group, Colors.Transparent, Colors.Transparent, "M0 0 H40 V26 H0 Z");
        RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge,
            "M3 22 V17 H13 V12 H23 V7 H37 V10 L6 25 H3 Z");
        // Crossed draws a separate bar for each step, running past the next riser. Otherwise one
        // continuous bar follows every step.
        if (shape == StStepShape.Crossed)
            RebarPictures.Stroke(group, RebarPictures.Main, 0.9,
                "M4.5 23 V18.5 H18 M14.5 18.2 V13.5 H28 M24.5 13.4 V8.5 H35.5");
        else
            RebarPictures.Stroke(group, RebarPictures.Main, 0.9,
                "M4.5 23 V18.5 H14.5 V13.5 H24.5 V8.5 H35.5");
        // The height keeps the 40:26 frame ratio. For example, the default width of 150 gives a
        // height of 97.5.
        return RebarPictures.Picture(group, width, width * 26.0 / 40.0);
    }

    public static UIElement FoldShape(StFoldShape shape, double width = 150)
    {
        var group = new DrawingGroup();
        RebarPictures.Fill(group, Colors.Transparent, Colors.Transparent, "M0 0 H40 V26 H0 Z");
        RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge,
            "M3 24 V17 H12 V10 H21 V3 H37 V9 H27 V16 H18 V23 H9 V24 Z");
        // Zigzag runs one bar diagonally across each fold, with dots at its five bends. The other
        // shape draws closed rectangular loops with dots at their twelve corners.
        if (shape == StFoldShape.Zigzag)
        {
            RebarPictures.Stroke(group, RebarPictures.Main, 0.9,
                "M4.5 22.5 L4.5 18.5 L16.5 21.5 L13.5 11.5 L25.5 14.5 L22.5 4.5 L35.5 7.5");
            RebarPictures.Dots(group, Bottom, 1.1,
                (4.5, 18.5), (16.5, 21.5), (13.5, 11.5), (25.5, 14.5), (22.5, 4.5));
        }
        else
        {
            RebarPictures.Stroke(group, RebarPictures.Main, 0.8,
                "M4.5 18.5 H16.5 V22.5 H4.5 Z M13.5 11.5 H25.5 V15.5 H13.5 Z M22.5 4.5 H35.5 V7.5 H22.5 Z" +
                " M13.5 11.5 H16.5 V22.5 H13.5 Z M22.5 4.5 H25.5 V15.5 H22.5 Z");
            RebarPictures.Dots(group, Bottom, 0.9,
                (4.5, 18.5), (16.5, 18.5), (4.5, 22.5), (16.5, 22.5),
                (13.5, 11.5), (25.5, 11.5), (13.5, 15.5), (25.5, 15.5),
                (22.5, 4.5), (35.5, 4.5), (22.5, 7.5), (35.5, 7.5));
        }
        return RebarPictures.Picture(group, width, width * 26.0 / 40.0);
    }

    public static UIElement Kind(StKind kind, double size = 46)
    {
        var group = new DrawingGroup();
        // Any kind other than Landing or Stepped gets the plain flight outline with a straight
        // sloped bottom bar.
        switch (kind)
        {
            case StKind.Landing:
                RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge,
                    "M2 34 V30 H7 V26 H12 V22 H17 V18 H22 V14 H38 V19 H24 L6 38 H2 Z");
                RebarPictures.Stroke(group, Bottom, 1.6, "M4 36 L24 16.5 H36");
                break;
            case StKind.Stepped:
                RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge,
                    "M3 33 V28 H10 V22 H17 V16 H24 V10 H37 V15 H29 V21 H22 V27 H15 V33 H8 V36 H3 Z");
                RebarPictures.Stroke(group, Bottom, 1.4, "M5 34 V30.5 H12.5 V24.5 H19.5 V18.5 H26.5 V12.5 H35");
                break;
            default:
                RebarPictures.Fill(group, RebarPictures.Concrete, RebarPictures.Edge, Steps);
                RebarPictures.Stroke(group, Bottom, 1.6, "M5 33 L36 12");
                break;
        }
        return RebarPictures.Picture(group, size, size);
    }

    /// <summary>
    /// Static initializers run before any method of the class is used, so these colours are set
    /// even though they are declared below the methods.
    /// </summary>
    private static readonly Color Bottom = SlabRebarPictures.Bottom;
    private static readonly Color Top = SlabRebarPictures.Top;
    private static readonly Color Nosing = SlabRebarPreview.Extra;
    private static readonly Color Beam = SlabRebarPictures.Beam;
}
