using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.SitePlan;

/// <summary>The plot was scanned as an image (no coordinates), so it is drawn over one,
/// scaled from the deed's area. The geometry is then exactly what a drawn plot is, and
/// every edit works unchanged.</summary>
public sealed record SiteImportPlan(
    SitePlanData Data,
    double MetresPerPixel,
    PixelRect? Crop,
    Pt PictureCentre,
    double PictureWidthMm,
    double? TrueNorthDeg = default);

public static class SiteImport
{
    /// <summary>Metres per image pixel, from the deed's area over the area the pins enclose
    /// in pixels. AreaM2 reads its points as millimetres, so its result is turned back into
    /// square pixels first. None with fewer than three pins, no deed area, or an outline
    /// that encloses nothing.</summary>
    public static double? MetresPerPixel(IReadOnlyList<Pt> pinsPx, double deedAreaM2) => pinsPx.Count < 3 || deedAreaM2 <= 0
        ? null
        : SiteGeometry.AreaM2(Pins(pinsPx)) * 1e6 <= 1e-9 ? null : Math.Sqrt(deedAreaM2 / (SiteGeometry.AreaM2(Pins(pinsPx)) * 1e6));

    /// <summary>The way the house should face, as a compass bearing clockwise from north:
    /// the frontage's direction turned a quarter turn. None when the frontage is not two
    /// points at least a unit apart.</summary>
    public static double? FacingBearing(IReadOnlyList<Pt> front)
    {
        if (Direction(front) is not { } direction) return null;
        var toRight = direction + 90;
        // Atan2 angles run counter-clockwise from east, compass bearings clockwise from north, so
        // the bearing is 90 minus the angle. A frontage heading east (0°) turns to 90°, giving
        // bearing 0, north.
        return Normal360(90 - toRight); // mathematical to compass bearing, which is clockwise from north
    }

    /// <summary>TrueNorthDeg in degrees counter-clockwise from east, between -180 and 180.
    /// None when the frontage is not two points at least a unit apart.</summary>
    public static double? TrueNorthAngle(IReadOnlyList<Pt> front)
    {
        if (Direction(front) is not { } direction) return null;
        // North is taken as the reverse of the frontage's direction, so a frontage drawn towards
        // 90° puts north at 270°, reported as -90.
        var toNorth = Normal360(direction + 180); // counter-clockwise from east
        return toNorth > 180 ? toNorth - 360 : toNorth;
    }

    /// <summary>Faces the arrow away from the plot, so a frontage drawn the wrong way round
    /// does not point the house the opposite way.</summary>
    public static IReadOnlyList<Pt> FacingAway(IReadOnlyList<Pt> front, Pt plotCentre)
    {
        // Anything but two points is passed through unchanged, leaving FacingBearing to report
        // none.
        if (front.Count != 2) return front;
        var a = front[0];
        var b = front[1];

        // A normal of the side, against the direction from the plot's centre to the side's middle.
        var awayX = -(b.Y - a.Y);
        var awayY = b.X - a.X;
        var towardsPlotX = (a.X + b.X) / 2 - plotCentre.X;
        var towardsPlotY = (a.Y + b.Y) / 2 - plotCentre.Y;
        // A negative dot product means the side's normal points back into the plot, so the side is
        // reversed to turn the arrow outward.
        return awayX * towardsPlotX + awayY * towardsPlotY < 0 ? Flip(front) : front;
    }

    public static IReadOnlyList<Pt> Flip(IReadOnlyList<Pt> front) =>
        front.Count == 2 ? [front[1], front[0]] : front;

    /// <summary>Eight-wind name of a compass bearing, for the sentence that describes the
    /// arrow.</summary>
    public static string CompassName(double bearing) =>
        new[] { "ทิศเหนือ", "ทิศตะวันออกเฉียงเหนือ", "ทิศตะวันออก", "ทิศตะวันออกเฉียงใต้", "ทิศใต้", "ทิศตะวันตกเฉียงใต้", "ทิศตะวันตก", "ทิศตะวันตกเฉียงเหนือ" }[(int)Math.Round(Normal360(bearing) / 45) % 8];

    /// <summary>Direction of the side from its first point to its second, in degrees
    /// counter-clockwise from east.</summary>
    private static double? Direction(IReadOnlyList<Pt> front) =>
        front is not { Count: 2 } || SiteGeometry.Distance(front[0], front[1]) < 1
            ? null
            : Math.Atan2(front[1].Y - front[0].Y, front[1].X - front[0].X) * 180 / Math.PI;

    /// <summary>
    /// C# % keeps the dividend's sign, so -30 % 360 is -30; adding 360 and taking % again gives
    /// 330.
    /// </summary>
    private static double Normal360(double degrees) => ((degrees % 360) + 360) % 360;

    /// <summary>The frame in pixels: the paper translated back through the scale, so it can
    /// be clipped to the image.</summary>
    public static (double Width, double Height) FramePixels(double metresPerPixel, MapPaper paper, int scale) =>
        (paper.WidthMm * scale / 1000d / metresPerPixel, paper.HeightMm * scale / 1000d / metresPerPixel);

    /// <summary>The scanned plot as a data model in millimetres east and north, scaled from
    /// the deed's area. The frame copies the paper and scale from the print, so
    /// printing again reproduces the same rectangle on top of the image.</summary>
    public static SiteImportPlan? Plan(SiteImportInput input, Pt modelCentre, Func<string> newId)
    {
        // Without a usable scale nothing can be placed, so the whole import gives none.
        if (MetresPerPixel(input.PinsPx, input.DeedAreaM2) is not { } mpp) return null;

        var centrePx = SiteGeometry.Centre(Pins(input.PinsPx));
        // Pixel offsets from the pins' centre become millimetres about the model centre: at 0.02 m
        // per pixel, a pin 50 px right of centre lands 1000 mm east of it.
        Pt Model(Pt px) => new(modelCentre.X + ((px.X - centrePx.X) * mpp * 1000), modelCentre.Y - ((px.Y - centrePx.Y) * mpp * 1000));

        var data = new SitePlanData([]);
        foreach (var px in input.PinsPx) data = SiteEdits.AddPin(data, Model(px), newId());
        if (input.PinNames is { } names)
        {
            // Only as many names as there are pins are used; extra names are dropped and unnamed
            // pins keep their empty names.
            for (var i = 0; i < Math.Min(names.Count, data.Pins.Count); i++)
                data = SiteEdits.Rename(data, data.Pins[i].Id, names[i]);
        }
        data = SiteEdits.Close(data) with
        {
            DeedAreaM2 = input.DeedAreaM2,
            Frame = new MapFrame(Model(input.FrameCentrePx), input.Paper, input.Scale),
            Labels = input.Labels
        };
        var trueNorth = TrueNorthAngle(input.FrontPx);

        if (!input.Picture) return new SiteImportPlan(data, mpp, null, default, 0, trueNorth);

        var (width, height) = FramePixels(mpp, input.Paper, input.Scale);
        var centre = input.FrameCentrePx;
        var imageHeight = input.ImageHeightPx;
        // The frame is clipped to the image on each side, so the crop and the picture's centre and
        // width describe only the overlap, not the whole frame.
        var left = Math.Max(0, centre.X - (width / 2));
        var top = Math.Max(0, centre.Y - (height / 2));
        var right = Math.Min(input.ImageWidthPx, centre.X + (width / 2));
        var bottom = Math.Min(imageHeight, centre.Y + (height / 2));
        // A frame lying wholly outside the image, or touching it in less than a pixel, gives no
        // crop and no picture, just as when no picture is asked for.
        if (right - left < 1 || bottom - top < 1) return new SiteImportPlan(data, mpp, null, default, 0, trueNorth);

        // The crop is counted from the image's bottom edge; the part of the frame outside the image is left out.
        return new SiteImportPlan(
            data,
            mpp,
            new PixelRect(left, imageHeight - bottom, right, imageHeight - top),
            Model(new Pt((left + right) / 2, (top + bottom) / 2)),
            (right - left) * mpp * 1000,
            trueNorth);
    }

    private static List<SitePin> Pins(IReadOnlyList<Pt> points) =>
        points.Select((p, i) => new SitePin(i.ToString(), string.Empty, p)).ToList();
}
