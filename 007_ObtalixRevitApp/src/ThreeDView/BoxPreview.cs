using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using ExternalServices = Autodesk.Revit.DB.ExternalService.ExternalServices;
using Logger = Serilog.Log;

namespace Obtalix.Revit.App.ThreeDView;

/// <summary>Direct3D server drawing a ground outline: the dashed edge lines with corner ticks, and
/// the translucent filled footprint when asked for.</summary>
public sealed class BoxPreview : IDirectContext3DServer
{
    /// <summary>
    /// Alpha 0 is fully opaque in Revit's colour, the line colour for the opaque pass.
    /// </summary>
    private static readonly ColorWithTransparency Line = new(27, 94, 166, 0);
    /// <summary>Translucent blue footprint.</summary>
    private static readonly ColorWithTransparency Fill = new(74, 144, 217, 215);
    /// <summary>
    /// The millimetre sizes below are paper sizes, turned into model feet by the view scale in
    /// Lines.
    /// </summary>
    private const double LineMm = 0.35;
    private const double DashMm = 6.0;
    private const double GapMm = 2.5;
    private const double CornerMm = 0.7;
    private const double CornerLegMm = 8.0;

    private readonly Document _document;
    private readonly ElementId _view;
    private readonly Guid _id = Guid.NewGuid();
    private XYZ[]? _corners;
    private bool _fill = true;
    private Mesh? _lines;
    private Mesh? _filled;
    private bool _toldFail;

    private BoxPreview(Document document, ElementId view)
    {
        _document = document;
        _view = view;
    }

    /// <summary>The height of the plan's top clip plane: its offset from the level the top is tied
    /// to, or from the plan's own level when it is tied to none.</summary>
    public static double TopClip(ViewPlan plan)
    {
        var range = plan.GetViewRange();
        var level = plan.Document.GetElement(range.GetLevelId(PlanViewPlane.TopClipPlane)) as Level ?? plan.GenLevel;
        return (level?.ProjectElevation ?? 0) + range.GetOffset(PlanViewPlane.TopClipPlane);
    }

    /// <summary>Register the server with Revit's multi-server service; Stop takes it away.</summary>
    public static BoxPreview Start(Document document, Autodesk.Revit.DB.View view)
    {
        BoxPreview preview = new(document, view.Id);
        // The service allows several servers at once; the new id is added to the current active
        // list so other servers stay active.
        MultiServerService service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
        service.AddServer(preview);
        IList<Guid> active = service.GetActiveServerIds();
        active.Add(preview._id);
        service.SetActiveServers(active);
        return preview;
    }

    /// <summary>Take the server back out of the service.</summary>
    public void Stop()
    {
        MultiServerService service = (MultiServerService)ExternalServiceRegistry.GetService(ExternalServices.BuiltInExternalServices.DirectContext3DService);
        // Removal is skipped when the id is no longer registered, so Stop can run twice.
        if (service.IsRegisteredServerId(_id))
            service.RemoveServer(_id);
    }

    /// <summary>Show a new position, `fill` off for the dashed lines alone; the cached meshes are
    /// discarded too. The caller decides when a repeat needs a redraw.</summary>
    public void Show(XYZ[] corners, bool fill = true)
    {
        // The cached meshes depend on the corners and, through Lines, on the view scale; clearing
        // them forces a rebuild on the next draw.
        _corners = corners;
        _fill = fill;
        _lines = null;
        _filled = null;
    }

    public Guid GetServerId() => _id;
    public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;
    public string GetName() => "OBTALIX 3D View กรอบ";
    public string GetVendorId() => "KNWH";
    public string GetDescription() => "กรอบพื้นที่ที่จะสร้างวิว 3D (ยังไม่ได้สร้าง)";
    public string GetApplicationId() => "";
    public string GetSourceId() => "";
    public bool UsesHandles() => false;
    public bool UseInTransparentPass(Autodesk.Revit.DB.View view) => true;

    public bool CanExecute(Autodesk.Revit.DB.View view)
        => _corners is not null && _document.IsValidObject
            && view.Id == _view && view.Document.Equals(_document);

    /// <summary>
    /// The bounds come from the line mesh, which includes the corner ticks reaching past the
    /// outline.
    /// </summary>
    public Outline? GetBoundingBox(Autodesk.Revit.DB.View view) => Lines(view)?.Box;

    public void RenderScene(Autodesk.Revit.DB.View view, DisplayStyle displayStyle)
    {
        try
        {
            // The fill draws in the transparency pass, the lines in the opaque pass.
            Mesh? mesh = DrawContext.IsTransparentPass() ? _fill ? Filled(view) : null
                : Lines(view);
            if (mesh is null) return;
            DrawContext.FlushBuffer(mesh.Vertices, mesh.Quads * 4, mesh.Indices, mesh.Quads * 6,
                mesh.Format, mesh.Effect, PrimitiveType.TriangleList, 0, mesh.Quads * 2);
        }
        catch (Exception ex)
        {
            // Once — a preview that throws must not flood the log.
            if (!_toldFail)
            {
                _toldFail = true;
                Logger.Error(ex, "3D View preview: render failed");
            }
        }
    }

    /// <summary>Dash segments plus a shortened leg and a tick at each corner.</summary>
    private Mesh? Lines(Autodesk.Revit.DB.View view)
    {
        if (_lines is not null) return _lines;
        if (_corners is not { } outline) return null;
        // Feet of model per paper millimetre at this scale. Example: at 1:100, 100 / 304.8 ≈ 0.328
        // ft, so a 6 mm dash is about 1.97 ft long.
        double feet = Math.Max(1, view.Scale) / (12.0 * 25.4);
        List<XYZ[]> quads = [];
        for (int i = 0; i < outline.Length; i++)
        {
            XYZ from = outline[i];
            XYZ to = outline[(i + 1) % outline.Length];
            double length = from.DistanceTo(to);
            XYZ along = (to - from).Normalize();
            // The leg is capped at half the side so the legs from both ends never overlap on a
            // short side.
            double leg = Math.Min(CornerLegMm * feet, length / 2);
            // Dashes fill only the span between the legs, keeping a gap at each end; a side too
            // short for that gets no dashes.
            for (double start = leg + GapMm * feet;
                 start < length - leg - GapMm * feet;
                 start += (DashMm + GapMm) * feet)
            {
                // The last dash is clipped so it stops one gap short of the far leg.
                double end = Math.Min(start + DashMm * feet, length - leg - GapMm * feet);
                quads.Add(Strip(from + along * start, from + along * end, LineMm * feet));
            }
            // The tick straddles the corner, the leg runs back down the side from it.
            quads.Add(Strip(from - along * (CornerMm * feet / 2), from + along * leg, CornerMm * feet));
            quads.Add(Strip(to - along * leg, to + along * (CornerMm * feet / 2), CornerMm * feet));
        }
        return _lines = Build(quads, Line);
    }

    private Mesh? Filled(Autodesk.Revit.DB.View view)
    {
        if (_filled is not null) return _filled;
        // Only a four-corner outline is filled; it is drawn as a single quad, so other counts give
        // no fill.
        if (_corners is not { Length: 4 } outline) return null;
        // A sliver below the outline, so the footprint does not z-fight with surfaces at its level.
        const double D3dSlip = -0.01;
        return _filled = Build([outline.Select(corner => corner + new XYZ(0, 0, D3dSlip)).ToArray()], Fill);
    }

    /// <summary>A flat rectangle strip centred on the segment, `width` model feet across.</summary>
    private static XYZ[] Strip(XYZ a, XYZ b, double width)
    {
        // The side direction crossed with up gives a horizontal perpendicular; half the width each
        // way centres the strip. A vertical segment would leave it undefined.
        XYZ leg = XYZ.BasisZ.CrossProduct((b - a).Normalize()).Normalize() * (width / 2);
        // Vertices go around the rectangle in order, which the two-triangle indexing in Build
        // relies on.
        return [a - leg, b - leg, b + leg, a + leg];
    }

    /// <summary>One colored quad mesh; null for no quads.</summary>
    private static Mesh? Build(List<XYZ[]> quads, ColorWithTransparency colour)
    {
        // Null here, not an empty buffer; RenderScene and the bounds treat null as nothing to
        // draw.
        if (quads.Count == 0) return null;
        VertexFormat format = new(VertexFormatBits.PositionColored);
        VertexBuffer vertices = new(quads.Count * 4 * VertexPositionColored.GetSizeInFloats());
        vertices.Map(quads.Count * 4 * VertexPositionColored.GetSizeInFloats());
        VertexStreamPositionColored vertexStream = vertices.GetVertexStreamPositionColored();
        foreach (XYZ[] quad in quads)
            foreach (XYZ point in quad)
                vertexStream.AddVertex(new VertexPositionColored(point, colour));
        vertices.Unmap();

        IndexBuffer indices = new(quads.Count * 2 * IndexTriangle.GetSizeInShortInts());
        indices.Map(quads.Count * 2 * IndexTriangle.GetSizeInShortInts());
        IndexStreamTriangle indexStream = indices.GetIndexStreamTriangle();
        for (int q = 0; q < quads.Count; q++)
        {
            int i = q * 4;
            // Each quad uses vertices i..i+3 split along the i to i+2 diagonal, two triangles per
            // quad, matching the Quads * 2 primitive count in the flush.
            indexStream.AddTriangle(new IndexTriangle(i, i + 1, i + 2));
            indexStream.AddTriangle(new IndexTriangle(i, i + 2, i + 3));
        }
        indices.Unmap();

        List<XYZ> points = quads.SelectMany(quad => quad).ToList();
        Outline box = new(new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
            new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));
        return new Mesh(vertices, indices, quads.Count, format, new EffectInstance(VertexFormatBits.PositionColored), box);
    }

    /// <summary>One built mesh: the scene buffers, the quad count they index, and their bounds.</summary>
    /// <param name="Vertices">Scene vertices, four per quad.</param>
    /// <param name="Indices">Two triangles per quad.</param>
    /// <param name="Quads">Quad count — the flush counts are derived from it.</param>
    /// <param name="Format">Position + color.</param>
    /// <param name="Effect">Effect for the same format.</param>
    /// <param name="Box">Axis-aligned bounds of all vertices.</param>
    private sealed record Mesh(VertexBuffer Vertices, IndexBuffer Indices, int Quads,
        VertexFormat Format, EffectInstance Effect, Autodesk.Revit.DB.Outline Box);
}
