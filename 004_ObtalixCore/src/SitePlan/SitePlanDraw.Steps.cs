using System.Globalization;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Drafting;
using Obtalix.Core.Setup;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.SitePlan;

/// <summary>
/// The steps that draw a site plan into its plan view, on the "site-plan" view layer: the
/// boundary, the pins, their names, each side's length, the area, the north arrow, the pin
/// table and the paper frame, grouped as one, with the plan saved on the view after them. Sizes
/// on paper (mm) are turned into model mm at the frame's scale, or the view's without a frame.
/// </summary>
public static partial class SitePlanDraw
{
    public const string Layer = "site-plan";
    public const string GroupName = "ผังบริเวณ";
    public const string Boundary = "boundary";
    public const string Pins = "pins";
    public const string Names = "names";
    public const string Sides = "sides";
    public const string Area = "area";
    public const string North = "north";
    public const string Table = "table";
    public const string Frame = "frame";

    /// <summary>Every source the plan draws, the picture and the preview line aside.</summary>
    public static IReadOnlyList<string> Drawn { get; } =
        [ViewLayer.PreviewSource, Boundary, Pins, Names, Sides, Area, North, Table, Frame];

    public static readonly LayerLineStyle BoundaryLine = new("KH_ผังบริเวณ เขตที่ดิน", 200, 30, 30, 5, LayerDash.Centre);
    public static readonly LayerLineStyle PinLine = new("KH_ผังบริเวณ หมุด", 200, 30, 30, 3);
    public static readonly LayerLineStyle NorthLine = new("KH_ผังบริเวณ ทิศเหนือ", 30, 41, 59, 3);
    public static readonly LayerLineStyle FrameLine = new("KH_ผังบริเวณ กรอบ", 0, 0, 0, 4);

    /// <summary>Clears what was drawn and draws the plan as it now is, then saves it on the view.</summary>
    public static ChangeSet Update(string viewId, int viewScale, SitePlanData data)
    {
        // A plan written by a newer version is shown, never saved over with a smaller schema.
        if (data.FromNewerVersion) return new ChangeSet(GroupName, Array.Empty<ChangeOperation>());
        return new ChangeSet(GroupName, [.. Redraw(viewId, viewScale, data)]);
    }

    /// <summary>
    /// The first drawing after an import: the cropped deed picture under the plan (when there is
    /// one), the plan itself, and the view set to the frame's scale and cropped to it.
    /// </summary>
    public static ChangeSet Generate(string viewId, SitePlanData data, string? picturePath, Pt pictureCentre, double pictureWidthMm)
    {
        var scale = data.Frame?.Scale ?? 100;
        var ops = new List<ChangeOperation> { new ClearLayerOperation(Layer, viewId, [ViewLayer.ImageSource]) };
        if (picturePath is not null && pictureWidthMm > 0)
            ops.Add(new PlaceLayerImageOperation(Layer, viewId, picturePath, pictureCentre, pictureWidthMm));
        ops.AddRange(Redraw(viewId, scale, data));
        if (data.Frame is { } frame) ops.Add(new FrameViewOperation(viewId, frame.Scale, frame.Min, frame.Max));
        return new ChangeSet("ผังบริเวณ นำเข้ารูปโฉนด", ops);
    }

    /// <summary>The plan scaled about <paramref name="centre"/> (the deed fit), the picture with it.</summary>
    public static ChangeSet Rescale(string viewId, int viewScale, SitePlanData data, double factor, Pt centre) =>
        new("ผังบริเวณ ปรับตามโฉนด",
            [new ScaleLayerImageOperation(Layer, viewId, centre, factor), .. Redraw(viewId, viewScale, data)]);

    /// <summary>The plan with its paper frame, the view set to the frame's scale and cropped to it.</summary>
    public static ChangeSet SetFrame(string viewId, SitePlanData data)
    {
        var frame = data.Frame ?? throw new ArgumentException("ยังไม่มีกรอบ", nameof(data));
        return new ChangeSet("ผังบริเวณ ตั้งกรอบ",
            [.. Redraw(viewId, frame.Scale, data), new FrameViewOperation(viewId, frame.Scale, frame.Min, frame.Max)]);
    }

    /// <summary>
    /// The view group was moved by hand: the drawing is already where it belongs, so the picture
    /// follows it and the plan is saved at its new place.
    /// </summary>
    public static ChangeSet Moved(string viewId, int viewScale, SitePlanData moved, double dx, double dy) =>
        new("ผังบริเวณ ย้ายตามกลุ่ม",
        [
            new MoveLayerImageOperation(Layer, viewId, dx, dy),
            new SaveLayerOperation(Layer, viewId, SitePlanJson.Write(moved)),
        ]);

    /// <summary>
    /// The group was ungrouped or deleted: what is left stays as plain lines and text, and the
    /// plan kept on the view is cleared down to its label choices.
    /// </summary>
    public static ChangeSet Detached(string viewId, SitePlanData data) =>
        new("ผังบริเวณ แยกกลุ่ม",
        [
            new ForgetLayerOperation(Layer, viewId, []),
            new SaveLayerOperation(Layer, viewId, SitePlanJson.Write(new SitePlanData([], Labels: data.Labels))),
        ]);

    /// <summary>
    /// The frame that takes the whole plot on the paper: centred on the pins, at the smallest
    /// scale of the ladder at which the pins with a fifth's margin fit. With no pins, the origin
    /// at the first scale.
    /// </summary>
    public static MapFrame SuggestFrame(IReadOnlyList<SitePin> pins, string paper, bool landscape)
    {
        var sheet = MapPaper.Names.Contains(paper) ? MapPaper.Of(paper, landscape) : MapPaper.Of("A3", landscape);
        if (pins.Count == 0) return new MapFrame(new Pt(0, 0), sheet, Scales[0]);
        double x0 = pins.Min(p => p.At.X), x1 = pins.Max(p => p.At.X);
        double y0 = pins.Min(p => p.At.Y), y1 = pins.Max(p => p.At.Y);
        var centre = new Pt((x0 + x1) / 2, (y0 + y1) / 2);
        var (w, h) = ((x1 - x0) * 1.2, (y1 - y0) * 1.2);
        var scale = Scales.FirstOrDefault(s => sheet.WidthMm * s >= w && sheet.HeightMm * s >= h, Scales[^1]);
        return new MapFrame(centre, sheet, scale);
    }

    // Everything drawn is cleared in one operation placed before any drawing, the group is made
    // again over what was drawn, and the saved plan goes last.
    private static IEnumerable<ChangeOperation> Redraw(string viewId, int viewScale, SitePlanData data)
    {
        var scale = data.Frame?.Scale ?? (viewScale > 0 ? viewScale : 100);
        double M(double paperMm) => ViewLayer.ToModel(paperMm, scale);
        yield return new ClearLayerOperation(Layer, viewId, Drawn);

        var pins = data.Pins;
        var shown = data.Shown;
        if (pins.Count >= 2)
        {
            IReadOnlyList<Pt> line = data.Closed && pins.Count >= 3
                ? [.. pins.Select(p => p.At), pins[0].At]
                : [.. pins.Select(p => p.At)];
            yield return new DrawLayerLinesOperation(Layer, viewId, Boundary, [line], BoundaryLine);
        }

        // Each pin: a small circle with a cross, 3 mm across on paper.
        if (pins.Count > 0)
        {
            var marks = new List<IReadOnlyList<Pt>>();
            foreach (var pin in pins)
            {
                var r = M(1.5);
                marks.Add([.. Enumerable.Range(0, 17).Select(i => new Pt(
                    pin.At.X + r * Math.Cos(i * Math.PI / 8), pin.At.Y + r * Math.Sin(i * Math.PI / 8)))]);
                marks.Add([new Pt(pin.At.X - r, pin.At.Y), new Pt(pin.At.X + r, pin.At.Y)]);
                marks.Add([new Pt(pin.At.X, pin.At.Y - r), new Pt(pin.At.X, pin.At.Y + r)]);
            }
            yield return new DrawLayerLinesOperation(Layer, viewId, Pins, marks, PinLine);
        }

        if (shown.PinNames)
            foreach (var pin in pins.Where(p => p.Name.Length > 0))
                yield return Text(viewId, Names, pin.Name, new Pt(pin.At.X + M(2.5), pin.At.Y + M(2)), 0, LayerTextAlign.Left, TextRole.Detail);

        if (shown.AreaAndSides && data.Closed && pins.Count >= 3)
        {
            var lengths = SiteGeometry.SideLengthsM(pins);
            for (var i = 0; i < pins.Count; i++)
            {
                var a = pins[i].At;
                var b = pins[(i + 1) % pins.Count].At;
                var angle = Math.Atan2(b.Y - a.Y, b.X - a.X) * 180 / Math.PI;
                // Text reads left to right, never upside down.
                if (angle > 90) angle -= 180;
                if (angle <= -90) angle += 180;
                yield return Text(viewId, Sides, SitePlanText.SideLabel(lengths[i]),
                    new Pt((a.X + b.X) / 2, (a.Y + b.Y) / 2), angle, LayerTextAlign.Centre, TextRole.Detail);
            }
            var areaM2 = data.DeedAreaM2 ?? SiteGeometry.AreaM2(pins);
            var centre = SiteGeometry.Centre(pins);
            yield return Text(viewId, Area, "เนื้อที่ " + SitePlanText.AreaOnScreen(areaM2), centre, 0, LayerTextAlign.Centre, TextRole.Subheading);
            yield return Text(viewId, Area, $"({SitePlanText.SquareMetres(areaM2)} ตร.ม.)",
                new Pt(centre.X, centre.Y - M(5)), 0, LayerTextAlign.Centre, TextRole.Detail);
        }

        if (shown.North && pins.Count > 0)
        {
            // An arrow pointing up the view, beside the plot's top right corner (or the frame's).
            var at = data.Frame is { } f
                ? new Pt(f.Max.X - M(20), f.Max.Y - M(30))
                : new Pt(pins.Max(p => p.At.X) + M(15), pins.Max(p => p.At.Y));
            var h = M(12);
            yield return new DrawLayerLinesOperation(Layer, viewId, North,
            [
                [new Pt(at.X, at.Y - h / 2), new Pt(at.X, at.Y + h / 2)],
                [new Pt(at.X - M(3), at.Y + h / 2 - M(5)), new Pt(at.X, at.Y + h / 2), new Pt(at.X + M(3), at.Y + h / 2 - M(5))],
            ], NorthLine);
            yield return Text(viewId, North, "N", new Pt(at.X, at.Y + h / 2 + M(2)), 0, LayerTextAlign.Centre, TextRole.Subheading);
        }

        if (shown.Table && data.Closed && pins.Count >= 3)
        {
            // One row per side: from pin, to pin, length — under the plot (or in the frame's corner).
            var lengths = SiteGeometry.SideLengthsM(pins);
            var start = data.Frame is { } f
                ? new Pt(f.Min.X + M(10), f.Min.Y + M(10) + M(5) * (pins.Count + 1))
                : new Pt(pins.Min(p => p.At.X), pins.Min(p => p.At.Y) - M(10));
            yield return Text(viewId, Table, "หมุด – หมุด · ระยะ", start, 0, LayerTextAlign.Left, TextRole.Detail);
            for (var i = 0; i < pins.Count; i++)
            {
                var row = $"{pins[i].Name} – {pins[(i + 1) % pins.Count].Name} · {lengths[i].ToString("#,##0.00", CultureInfo.InvariantCulture)} ม.";
                yield return Text(viewId, Table, row, new Pt(start.X, start.Y - M(5) * (i + 1)), 0, LayerTextAlign.Left, TextRole.Detail);
            }
        }

        if (data.Frame is { } frame)
        {
            var (a, b) = (frame.Min, frame.Max);
            yield return new DrawLayerLinesOperation(Layer, viewId, Frame,
                [[a, new Pt(b.X, a.Y), b, new Pt(a.X, b.Y), a]], FrameLine);
        }

        if (pins.Count > 0) yield return new GroupLayerOperation(Layer, viewId, GroupName);
        yield return new SaveLayerOperation(Layer, viewId, SitePlanJson.Write(data));
    }

    private static PlaceLayerTextOperation Text(string viewId, string source, string text, Pt at, double angleDeg,
        LayerTextAlign align, TextRole role) =>
        new(Layer, viewId, source, new FormattedLabel(text, []), at, angleDeg, align, role);
}
