/*
 * Builds small vector pictures for the footing rebar screens. These are sidebar category avatars,
 * pile-cap kind cards, main-bar layout diagrams and bar-end diagrams. Each method adds filled and
 * stroked paths, drawn in a 40-unit-wide coordinate space, to a DrawingGroup in painting order. It
 * then hands the group to RebarPictures.Picture at the requested size. The colours for bottom and
 * top bars are taken from SlabRebarPictures, so the slab and footing screens read the same.
 */
using System.Windows;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using WColor = System.Windows.Media.Color;

namespace Obtalix.Ui;

/// <summary>基础钢筋构件的语义头像。</summary>
public static class FootingRebarPictures
{
    /// <summary>
    /// Bottom and top bar colours are borrowed rather than redefined, so a bar layer keeps one
    /// colour across the slab and footing pictures.
    /// </summary>
    private static readonly WColor Bottom = SlabRebarPictures.Bottom, Top = SlabRebarPictures.Top;
    private static readonly WColor Ring = WColor.FromRgb(0x2E, 0x9E, 0x5B);
    private static readonly WColor Vert = WColor.FromRgb(0xC8, 0x30, 0x2F);
    private static readonly WColor Mid = WColor.FromRgb(0xE8, 0x77, 0x2E);
    private static readonly WColor Head = WColor.FromRgb(0x8E, 0x5B, 0xD0);
    private static readonly WColor PileFill = WColor.FromRgb(0xDF, 0xE6, 0xEE);

    /// <summary>
    /// The cap is a 32×14 block from y 14 to 28, and the two piles hang directly below it from y 28
    /// to 38. Many pictures draw both.
    /// </summary>
    private const string Cap = "M4 14 H36 V28 H4 Z";
    private const string Piles = "M8 28 H13 V38 H8 Z M27 28 H32 V38 H27 Z";

    /// <summary>分类侧栏用：通用三类复用板式图，其余给专属头像。</summary>
    public static UIElement Category(string key, double size = 40)
    {
        var g = new DrawingGroup();
        switch (key)
        {
            // These shared keys return the slab version directly, so the DrawingGroup created
            // above goes unused in these cases.
            case "preset":
            case "types":
            case "check":
                return SlabRebarPictures.Category(key, size);

            case "bottom":
                // The piles are painted first so the cap, drawn next, sits over their top edge
                // where the two meet at y 28.
                RebarPictures.Fill(g, PileFill, RebarPictures.Edge, Piles);
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, Cap);
                RebarPictures.Stroke(g, Bottom, 1.8, "M7 17 V25 H33 V17");
                // These dots along the bottom bar at y 23.6 stand for bars seen end-on in the
                // other direction.
                RebarPictures.Dots(g, Bottom, 1.2, (11, 23.6), (16, 23.6), (21, 23.6),
                                   (26, 23.6), (31, 23.6));
                break;

            case "top":
                RebarPictures.Fill(g, PileFill, RebarPictures.Edge, Piles);
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, Cap);
                RebarPictures.Stroke(g, Top, 1.8, "M7 22 V17 H33 V22");
                RebarPictures.Stroke(g, Bottom, 1.0, "M7 25 H33");
                break;

            case "vert":
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, Cap);
                RebarPictures.Stroke(g, Ring, 1.0, "M6 18 H34 M6 23 H34");
                RebarPictures.Stroke(g, Vert, 1.8, "M9 16 H7 V27 H9 M31 16 H33 V27 H31");
                break;

            case "ring":
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M6 8 H34 V32 H6 Z");
                RebarPictures.Stroke(g, Ring, 2.0, "M9 11 H31 V29 H9 Z");
                RebarPictures.Stroke(g, Bottom, 0.9, "M12 14 H28 M12 18 H28 M12 22 H28 M12 26 H28");
                break;

            case "mesh":
                RebarPictures.Fill(g, PileFill, RebarPictures.Edge, Piles);
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, Cap);
                RebarPictures.Stroke(g, Bottom, 1.0, "M7 25.5 H33");
                RebarPictures.Stroke(g, Mid, 1.6, "M7 21 H33");
                RebarPictures.Stroke(g, Head, 1.8, "M7.5 27 H13.5 M26.5 27 H32.5");
                break;

            // An unrecognised key still yields a picture, showing just the bare cap.
            default:
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, Cap);
                break;
        }
        return RebarPictures.Picture(g, size, size);
    }

    /// <summary>承台屏的种类卡。</summary>
    public static UIElement Kind(FoKind kind, double size = 46)
    {
        var g = new DrawingGroup();
        // Only the triangular kind gets its own drawing; every other FoKind value gets the square
        // four-pile cap.
        if (kind == FoKind.Triangular)
        {
            RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M20 4 L37 34 H3 Z");
            RebarPictures.Fill(g, PileFill, RebarPictures.Edge,
                "M17 12 a3 3 0 1 0 6 0 a3 3 0 1 0 -6 0 " +
                "M7 29 a3 3 0 1 0 6 0 a3 3 0 1 0 -6 0 M27 29 a3 3 0 1 0 6 0 a3 3 0 1 0 -6 0");
            // The bottom bars run pile to pile: one along the base between the two lower piles,
            // and one from the top pile to each lower pile.
            RebarPictures.Stroke(g, Bottom, 1.4, "M10 29 H30 M20 12 L10 29 M20 12 L30 29");
            RebarPictures.Stroke(g, Ring, 1.2, "M20 7 L34.5 32 H5.5 Z");
        }
        else
        {
            RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M4 4 H36 V36 H4 Z");
            RebarPictures.Fill(g, PileFill, RebarPictures.Edge,
                "M9 12 a3 3 0 1 0 6 0 a3 3 0 1 0 -6 0 M25 12 a3 3 0 1 0 6 0 a3 3 0 1 0 -6 0 " +
                "M9 28 a3 3 0 1 0 6 0 a3 3 0 1 0 -6 0 M25 28 a3 3 0 1 0 6 0 a3 3 0 1 0 -6 0");
            RebarPictures.Stroke(g, Bottom, 1.0,
                "M8 10 H32 M8 16 H32 M8 22 H32 M8 28 H32 M10 8 V32 M16 8 V32 M22 8 V32 M28 8 V32");
            RebarPictures.Stroke(g, Ring, 1.2, "M6.5 6.5 H33.5 V33.5 H6.5 Z");
        }
        return RebarPictures.Picture(g, size, size);
    }

    /// <summary>受力筋布置图。</summary>
    public static UIElement Pattern(FoPattern pattern, double width = 96)
    {
        var g = new DrawingGroup();
        // This invisible 40×34 rectangle makes the drawing's extent the full frame rather than the
        // triangle's bounds, so both patterns scale and align the same way.
        RebarPictures.Fill(g, WColor.FromArgb(0, 255, 255, 255), WColor.FromArgb(0, 255, 255, 255),
                           "M0 0 H40 V34 H0 Z");
        RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M20 2 L38 32 H2 Z");
        // Parallel draws paired bars along each triangle edge. Any other FoPattern value draws
        // bars fanning out from the apex at (20,8) to six points on the base.
        if (pattern == FoPattern.Parallel)
        {
            RebarPictures.Stroke(g, Bottom, 1.0, "M9 27 H31 M9 29 H31 M20 9 L9 27 M18.5 8 L7.5 26 " +
                                                 "M20 9 L31 27 M21.5 8 L32.5 26");
        }
        else
        {
            RebarPictures.Stroke(g, Bottom, 0.9,
                "M7 29 L20 8 M12 29 L20 8 M17 29 L20 8 M23 29 L20 8 M28 29 L20 8 M33 29 L20 8");
        }
        // The height keeps the 40×34 frame ratio; the default width 96 gives 81.6.
        return RebarPictures.Picture(g, width, width * 34.0 / 40.0);
    }

    /// <summary>钢筋端头图。</summary>
    public static UIElement End(FoEnd end, bool up, double width = 96)
    {
        var g = new DrawingGroup();
        // As in Pattern, a transparent fill pins the drawing extent to the 40×24 frame.
        RebarPictures.Fill(g, WColor.FromArgb(0, 255, 255, 255), WColor.FromArgb(0, 255, 255, 255),
                           "M0 0 H40 V24 H0 Z");
        RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M3 3 H37 V21 H3 Z");
        // own is the face the bar lies against: y 18 (lower face) when up is true, y 6 (upper
        // face) otherwise.
        double own = up ? 18 : 6;
        // far is where the bent end stops. For ToFace it is the opposite face; for any other bend
        // it is mid-depth at 12. For example, with up set and ToFace, own is 18 and far is 6,
        // giving "M6 6 V18 H34 V6".
        double far = end == FoEnd.ToFace ? (up ? 6 : 18) : 12;
        // Straight draws only the run along its face. The other ends add a vertical leg from far
        // down or up to the run at each end.
        var path = end == FoEnd.Straight
            ? $"M6 {own} H34"
            : $"M6 {far} V{own} H34 V{far}";
        // A bar lying on the lower face turned up is shown in the bottom-bar colour; one on the
        // upper face is shown in the top-bar colour.
        RebarPictures.Stroke(g, up ? Bottom : Top, 1.6, path);
        return RebarPictures.Picture(g, width, width * 24.0 / 40.0);
    }
}
