/*
 * Builds change sets for a view layer's temporary preview lines and its reference image. Each set
 * first clears only its own source tag, so a new preview or image replaces the old one on that
 * layer.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Wiring;

namespace Obtalix.Core.Drafting;

public static class ViewLayer
{
    public const string ImageSource = "image";
    public const string PreviewSource = "preview";

    public static readonly LayerLineStyle Preview =
        new("LORRIVAN_ตัวอย่าง", 217, 84, 30, 5, LayerDash.Solid);

    /// <summary>
    /// Multiplies paper millimetres by the view scale. For example, 10 mm at scale 100 gives 1000.
    /// </summary>
    public static double ToModel(double paperMm, int viewScale) => paperMm * viewScale;

    public static ChangeSet PreviewLine(
        string layer,
        string viewId,
        IReadOnlyList<Pt> points,
        bool closed = false)
    {
        // A closed shape needs at least three points, and the first point is appended to close the
        // loop. Closing with fewer points would only retrace a segment.
        var line = closed && points.Count >= 3 ? [.. points, points[0]] : (IReadOnlyList<Pt>)points;
        return new ChangeSet("แนวตัวอย่าง", [
            new ClearLayerOperation(layer, viewId, [PreviewSource]),
            .. line.Count < 2 ? [] : new ChangeOperation[] {
                new DrawLayerLinesOperation(layer, viewId, PreviewSource, [line], Preview)
            }
        ]);
    }

    public static ChangeSet PlaceImage(
        string layer,
        string viewId,
        int scale,
        string path,
        Pt centre,
        double paperWidthMm) => new("วางภาพอ้างอิง", [
        new ClearLayerOperation(layer, viewId, [ImageSource]),
        new PlaceLayerImageOperation(layer, viewId, path, centre, ToModel(paperWidthMm, scale))
    ]);

    /// <summary>
    /// Unlike placement, nothing is cleared here: only the existing image is reloaded from the
    /// path.
    /// </summary>
    public static ChangeSet ReloadImage(string layer, string viewId, string path) =>
        new("ความโปร่งภาพอ้างอิง", [
        new ReloadLayerImageOperation(layer, viewId, path)
    ]);
}
