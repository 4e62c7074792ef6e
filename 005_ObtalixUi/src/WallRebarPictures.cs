using System.Windows;
using System.Windows.Media;
using Obtalix.Ui.Rebar;

namespace Obtalix.Ui;

/// <summary>Schematic parts drawings for the Wall-rebar (wall / foundation) — the concrete square
/// viewed flat with each role's bar family on it: vertical / horizontal (wall mesh), edge bars,
/// diagonal bars at the edges, opening U-bars, wall-end / T-junction U-bars. Positions indicate,
/// not reinforcement plan.</summary>
public static class WallRebarPictures
{
    /// <summary>Role color anchors.</summary>
    public static readonly Color Vertical   = Color.FromRgb(0x2C, 0x76, 0xCC);  // measure bar A: steel blue (pystytanko)
    /// <summary>
    /// Each anchor is also what Of returns for its role key, so legends and icons share one colour
    /// per role.
    /// </summary>
    public static readonly Color Horizontal = Color.FromRgb(0x2E, 0x9E, 0x5B);  // measure bar B: sage green (vaakatanko)
    public static readonly Color EdgeBar    = Color.FromRgb(0xC8, 0x42, 0x3F);  // edge bars: clay red (reunatanko)
    public static readonly Color Diagonal   = Color.FromRgb(0xE8, 0x77, 0x2E);  // diagonal bars: warm orange (vinotanko)
    public static readonly Color OpeningU   = Color.FromRgb(0x7B, 0x4F, 0xB0);  // system shape: lohkotanko
    public static readonly Color WallU      = Color.FromRgb(0xA0, 0x5C, 0xC8);  // system shape: nurkkatanko

    /// <summary>Color by role key → the matching anchor; unknown keys get the neutral color.</summary>
    public static Color Of(string role) => role switch
    {
        "vertical"   => Vertical,
        "horizontal" => Horizontal,
        "edge"       => EdgeBar,
        "diagonal"   => Diagonal,
        "opening-u"  => OpeningU,
        "wall-u"     => WallU,
        _ => RebarPictures.Other,
    };

    /// <param name="key">preset | types | vertical | horizontal | opening | edge</param>
    public static UIElement Category(string key, double size = 40)
    {
        // A fresh group per call, so each returned element owns its own drawing.
        var g = new DrawingGroup();

        // Unknown or empty keys fall to the default overview icon rather than failing, so a
        // misspelt key still draws something.
        switch (key)
        {
            case "preset": // concrete wall: bar lines + diagonal-colored marker
                // Drawing order matters: the wall face is filled first so the bar strokes added
                // after it paint on top.
                RebarPictures.Fill(g, Colors.White, RebarPictures.Edge, "M8 4 H32 V36 H8 Z");
                RebarPictures.Stroke(g, RebarPictures.Other, 1.6, "M12 11 H28 M12 17 H28 M12 23 H22");
                RebarPictures.Fill(g, Diagonal, Diagonal, "M24 26 H31 V36 L27.5 33 L24 36 Z");
                break;
            case "types": // two side-by-side wall types
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M6 4 H18 V36 H6 Z");
                RebarPictures.Fill(g, Color.FromRgb(0xDB, 0xE8, 0xFB), RebarPictures.Edge, "M22 4 H34 V36 H22 Z");
                RebarPictures.Stroke(g, Vertical, 1.4, "M9 6 V34 M15 6 V34 M25 6 V34 M31 6 V34");
                break;
            case "vertical": // vertical family: pillars + thin layers
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M4 4 H36 V36 H4 Z");
                RebarPictures.Stroke(g, Vertical, 2, "M10 6 V34 M17 6 V34 M24 6 V34 M31 6 V34");
                // The thin horizontal strokes at 0.8 against the 2.0 verticals are what tells this
                // icon apart from the "horizontal" one, which swaps the weights.
                RebarPictures.Stroke(g, Horizontal, 0.8, "M6 12 H34 M6 20 H34 M6 28 H34");
                break;
            case "horizontal": // horizontal family: the reverse relationship
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M4 4 H36 V36 H4 Z");
                RebarPictures.Stroke(g, Vertical, 0.8, "M10 6 V34 M17 6 V34 M24 6 V34 M31 6 V34");
                RebarPictures.Stroke(g, Horizontal, 2, "M6 10 H34 M6 17 H34 M6 24 H34 M6 31 H34");
                break;
            case "opening": // opening frame bars + diagonals + opening cutout
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M4 4 H36 V36 H4 Z");
                // The white cutout is filled after the concrete square so it punches a visible
                // opening; the frame and diagonal bars follow so they cross its corners.
                RebarPictures.Fill(g, Colors.White, RebarPictures.Edge, "M14 14 H26 V26 H14 Z");
                RebarPictures.Stroke(g, EdgeBar, 1.8, "M11 7 V33 M29 7 V33 M7 11 H33 M7 29 H33");
                RebarPictures.Stroke(g, Diagonal, 1.8, "M6 12 L12 6 M28 6 L34 12 M6 28 L12 34 M28 34 L34 28");
                break;
            case "edge": // wall-end / T-junction U-bars turning the square inward
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M8 4 H32 V36 H8 Z");
                RebarPictures.Stroke(g, WallU, 1.8, "M16 10 H10 V16 M16 20 H10 V26 M24 10 H30 V16 M24 20 H30 V26");
                RebarPictures.Stroke(g, WallU, 1.8, "M14 9 V6 H26 V9");
                break;
            default: // overview: surface + bars + check mark
                RebarPictures.Fill(g, Colors.White, RebarPictures.Edge, "M8 4 H32 V36 H8 Z");
                RebarPictures.Stroke(g, Vertical, 1.4, "M12 10 H28 M12 15 H28 M12 20 H28");
                RebarPictures.Stroke(g, Horizontal, 2.2, "M13 28 L17 32 L27 24");
                break;
        }

        // The drawing is square, and all path coordinates assume a 40-unit box; a size of 40 maps
        // one path unit to one pixel, so 20 would halve every shape.
        return RebarPictures.Picture(g, size, size);
    }
}
