/*
 * Builds small WPF pictograms for slab reinforcement. Each public method creates a fresh
 * DrawingGroup, adds filled and stroked path shapes through the RebarPictures helpers, and passes
 * the group to RebarPictures.Picture with a target size. Category chooses its drawing by a string
 * key, Kind by an SbKind value, and TopShape by a flag. The only shared state is the read-only
 * color fields, so the same layer always gets the same color across all three methods: bottom bars
 * are blue and top bars red.
 */
using System;
using System.Windows;
using System.Windows.Media;

using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;

namespace Obtalix.Ui;

/// <summary>Flächenbewehrungs-Piktogramme im Stil des Moduls "Bewehrung".</summary>
public static class SlabRebarPictures
{
    public static readonly Color Bottom = Color.FromRgb(0x2C, 0x76, 0xCC);      // Unten: blau (untere Plattenbewehrung)
    public static readonly Color BottomMinor = Color.FromRgb(0x2E, 0x9E, 0x5B); // Unten: grün (untere Nebenbewehrung)
    public static readonly Color Top = Color.FromRgb(0xC8, 0x54, 0x5A);         // Oben: rot (obere Bewehrung)
    public static readonly Color TopMinor = Color.FromRgb(0xE8, 0x77, 0x2E);    // Oben: orange (obere Nebenbewehrung)
    /// <summary>
    /// Gray-blue used for supports and beams, and for the grid lines of the "types" icon.
    /// </summary>
    public static readonly Color Beam = Color.FromRgb(0xB9, 0xC4, 0xD1);

    /// <summary>Kategorien-Piktogramm.</summary>
    public static UIElement Category(string key, double size = 40d)
    {
        // Shapes are added in paint order, so each later call draws over the earlier ones.
        var g = new DrawingGroup();
        // Coordinates sit on a frame about 40 units square, which Picture scales to size by size.
        switch (key)
        {
            // The bookmark uses the same orange as TopMinor, written out as an inline literal.
            case "preset": // Dokument + Lesezeichen
                RebarPictures.Fill(g, Colors.White, RebarPictures.Edge, "M8 4 H32 V36 H8 Z");
                RebarPictures.Stroke(g, RebarPictures.Other, 1.6, "M12 11 H28 M12 17 H28 M12 23 H22");
                RebarPictures.Fill(g, Color.FromRgb(0xE8, 0x77, 0x2E), Color.FromRgb(0xE8, 0x77, 0x2E),
                    "M24 26 H31 V36 L27.5 33 L24 36 Z");
                break;

            case "types": // Felder in drei Farben
                RebarPictures.Fill(g, Color.FromRgb(0xDB, 0xE8, 0xFB), RebarPictures.Edge, "M3 6 H20 V20 H3 Z");
                RebarPictures.Fill(g, Color.FromRgb(0xDF, 0xF3, 0xE6), RebarPictures.Edge, "M20 6 H37 V20 H20 Z");
                RebarPictures.Fill(g, Color.FromRgb(0xFD, 0xF1, 0xD3), RebarPictures.Edge, "M3 20 H37 V34 H3 Z");
                // Drawn after the three fills so the outline and the dividers at x=20 and y=20 lie
                // on top of every field edge.
                RebarPictures.Stroke(g, Beam, 2.2, "M3 6 H37 V34 H3 Z M20 6 V20 M3 20 H37");
                break;

            case "bottom": // Platte mit blauen Querstäben unten
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M2 12 H38 V24 H2 Z");
                RebarPictures.Stroke(g, Bottom, 2.2, "M4 21 H36");
                // Five bar cross-sections 6 units apart, just above the blue bottom bar at y=21.
                RebarPictures.Dots(g, Bottom, 1.6, new (double, double)[]
                {
                    (8, 18.5), (14, 18.5), (20, 18.5), (26, 18.5), (32, 18.5)
                });
                // Two supports below the slab, one at each end.
                RebarPictures.Fill(g, Beam, RebarPictures.Edge, "M2 24 H9 V34 H2 Z M31 24 H38 V34 H31 Z");
                break;

            case "top": // Platte mit roten Stäben oben
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M2 12 H38 V24 H2 Z");
                RebarPictures.Fill(g, Beam, RebarPictures.Edge, "M2 24 H9 V34 H2 Z M31 24 H38 V34 H31 Z");
                RebarPictures.Stroke(g, Top, 2.2, "M4 15 H36");
                // The cross-sections use the minor top color and sit just under the main top bar
                // at y=15.
                RebarPictures.Dots(g, TopMinor, 1.4, new (double, double)[]
                {
                    (8, 17.5), (14, 17.5), (20, 17.5), (26, 17.5), (32, 17.5)
                });
                // A thinner bottom bar is included so the top layer is shown in context.
                RebarPictures.Stroke(g, Bottom, 1.4, "M4 21 H36");
                break;

            case "additional": // Zulage oben über Mittelauflager + leichtes Unten
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M2 12 H38 V24 H2 Z");
                // A single support at mid-span, under the shortened top bar from x=9 to x=31.
                RebarPictures.Fill(g, Beam, RebarPictures.Edge, "M16 24 H24 V34 H16 Z");
                RebarPictures.Stroke(g, Top, 2.2, "M9 15 H31");
                RebarPictures.Stroke(g, Bottom, 1.4, "M4 21 H36");
                break;

            // Both keys draw the same icon.
            case "corner":
            case "extra": // Platte mit Aussparung + Randeinfassung
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M4 4 H36 V36 H4 Z");
                RebarPictures.Fill(g, Colors.White, RebarPictures.Edge, "M18 16 H30 V28 H18 Z");
                RebarPictures.Stroke(g, Top, 1.8, "M15 13 H33 M15 31 H33 M15 13 V31 M33 13 V31");
                RebarPictures.Stroke(g, Top, 1.8, "M5 12 L12 5");
                break;

            // Any other key, including null, falls through to this list icon.
            default: // Liste
                RebarPictures.Fill(g, Colors.White, RebarPictures.Edge, "M8 4 H32 V36 H8 Z");
                RebarPictures.Stroke(g, Bottom, 1.4, "M12 10 H28 M12 15 H28 M12 20 H28");
                RebarPictures.Stroke(g, Color.FromRgb(0x2E, 0x9E, 0x5B), 2.2, "M13 28 L17 32 L27 24");
                break;
        }
        return RebarPictures.Picture(g, size, size);
    }

    /// <summary>Schmales 2D-Schnitt-Piktogramm: graue Platte auf einem Auflager;
    /// roter oberer Stab, abgebogen oder gerade.</summary>
    public static UIElement TopShape(bool bent, double width = 150d)
    {
        var g = new DrawingGroup();
        // Invisible rectangle covering the full 40 by 26 frame, so the group's bounds match the
        // aspect ratio given to Picture.
        RebarPictures.Fill(g, Colors.Transparent, Colors.Transparent, "M0 0 H40 V26 H0 Z");
        RebarPictures.Fill(g, Beam, RebarPictures.Edge, "M3.5 13.5 H13.5 V24 H3.5 Z");  // Auflager
        RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M2 8.5 H38 V13.5 H2 Z");  // Platte
        // The slab's outline at y=13.5 would otherwise split the slab from the support. A thin
        // concrete-colored stroke covers it between the support's side edges.
        RebarPictures.Stroke(g, RebarPictures.Concrete, 0.6, "M3.8 13.5 H13.2");  // Fuge überdeckt
        if (bent)
        {
            // Starts inside the support at y=21, rises to the bar level and then runs along the
            // slab.
            RebarPictures.Stroke(g, Top, 1.1, "M5.5 21 V10 H35");   // Stab ins Auflager abgebogen
        }
        else
        {
            RebarPictures.Stroke(g, Top, 1.1, "M3 10 H35");         // gerader Stab
        }
        // Height keeps the 40:26 ratio. For example, the default width 150 gives 150 × 26 / 40 =
        // 97.5.
        return RebarPictures.Picture(g, width, width * 26d / 40d);
    }

    /// <summary>Kleines Piktogramm je Plattenart (SbKind).</summary>
    public static UIElement Kind(SbKind kind, double size = 46d)
    {
        var g = new DrawingGroup();
        switch (kind)
        {
            case SbKind.OnGround:
                // The ground layer is drawn before the slab, whose bottom edge meets it at y=26.
                RebarPictures.Fill(g, Color.FromRgb(0xD9, 0xC8, 0xA6), Color.FromRgb(0xA8, 0x8F, 0x66), "M1 26 H39 V38 H1 Z"); // Erdreich
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M2 16 H38 V26 H2 Z");
                RebarPictures.Stroke(g, Bottom, 1.6, "M4 22 H36");
                break;
            case SbKind.Topping:
                // i takes the values 2, 11, 20 and 29, giving four 8-unit blocks with 1-unit gaps.
                // 38 is excluded, so the last block ends at 37.
                for (int i = 2; i < 38; i += 9)
                    RebarPictures.Fill(g, Beam, RebarPictures.Edge, FormattableString.Invariant($"M{i} 22 H{i + 8} V30 H{i} Z"));
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M2 16 H38 V22 H2 Z");
                RebarPictures.Stroke(g, Bottom, 1.4, "M4 19 H36");
                break;
            case SbKind.Cantilever:
                RebarPictures.Fill(g, Beam, RebarPictures.Edge, "M2 18 H11 V36 H2 Z");
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M2 12 H38 V20 H2 Z");
                // The bar runs along the top and turns down at the free end (x=36) to y=18.
                RebarPictures.Stroke(g, Top, 2.0, "M4 14.5 H36 V18");
                break;
            // Covers every kind not handled above: a slab on two supports.
            default:
                RebarPictures.Fill(g, Beam, RebarPictures.Edge, "M2 20 H9 V34 H2 Z M31 20 H38 V34 H31 Z");
                RebarPictures.Fill(g, RebarPictures.Concrete, RebarPictures.Edge, "M2 12 H38 V20 H2 Z");
                RebarPictures.Stroke(g, Bottom, 1.6, "M4 17.5 H36");
                // Top bars are drawn only over the two supports. The span between them has only
                // the bottom bar.
                RebarPictures.Stroke(g, Top, 1.6, "M3 14 H13 M27 14 H37");
                break;
        }
        return RebarPictures.Picture(g, size, size);
    }
}
