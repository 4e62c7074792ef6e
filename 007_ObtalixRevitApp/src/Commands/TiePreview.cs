/*
 * Draws wall tie placements as filled, outlined boxes in Revit views through DirectContext3D.
 * Start registers and activates the server. Show turns placements into eight-corner boxes in feet,
 * computes their overall bounds and drops any cached buffers. Revit then calls GetBoundingBox,
 * CanExecute and RenderScene. RenderScene builds the vertex and index buffers on first use after
 * each Show and flushes the filled triangles, then the edge lines. Stop unregisters the server;
 * the `_told` flags keep each diagnostic log to one message.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Obtalix.Core.WallTies;

namespace Obtalix.Revit.App.Commands;

/// <summary>Paints the not-yet-built tie anchors as their layout boxes, lying on the live wall faces.</summary>
public sealed class TiePreview : IDirectContext3DServer
{
    private readonly Document _document;
    private readonly Guid _id = Guid.NewGuid();
    private List<XYZ[]> _boxes = new();
    private Outline? _bounds;
    /// <summary>
    /// Cached GPU data: face vertex buffer, face index buffer and triangle count, then edge vertex
    /// buffer, edge index buffer and line count, then face and edge vertex formats, then face and
    /// edge effects. Null means RenderScene must call Build again.
    /// </summary>
    private (VertexBuffer, IndexBuffer, int, VertexBuffer, IndexBuffer, int, VertexFormat, VertexFormat, EffectInstance, EffectInstance)? _buffers;
    /// <summary>
    /// Show resets these flags so each new preview logs once. `_toldFail` is never reset, so a
    /// render failure is logged only once for the life of the instance.
    /// </summary>
    private bool _toldBox;
    private bool _toldCan;
    private bool _toldRender;
    private bool _toldFail;

    private TiePreview(Document document) => _document = document;

    public static TiePreview Start(Document document)
    {
        var server = new TiePreview(document);

        var service = (MultiServerService)ExternalServiceRegistry.GetService(
            ExternalServices.BuiltInExternalServices.DirectContext3DService);
        service.AddServer(server);

        // Turning a service on takes the full active list back, not just the new entry.
        var ids = service.GetActiveServerIds();
        ids.Add(server._id);
        service.SetActiveServers(ids);
        return server;
    }

    public void Stop()
    {
        var service = (MultiServerService)ExternalServiceRegistry.GetService(
            ExternalServices.BuiltInExternalServices.DirectContext3DService);

        // The check lets Stop run after the server is already gone without calling RemoveServer.
        if (service.IsRegisteredServerId(_id))
        {
            service.RemoveServer(_id);
        }
    }

    public void Show(IEnumerable<TiePlacement> ties)
    {
        _toldCan = _toldRender = _toldBox = false;
        // Each placement becomes an eight-point array in feet, indexed by Build's face and edge
        // tables.
        _boxes = ties.Select(Corners).ToList();
        _buffers = null;   // rebuild, the count may have changed

        // With no boxes the bounds stay null, and GetBoundingBox returns null.
        _bounds = null;
        if (_boxes.Count == 0)
        {
            return;
        }

        // The bounds are the per-axis minimum and maximum over every corner of every box.
        var all = _boxes.SelectMany(b => b).ToList();
        _bounds = new Outline(
            new XYZ(all.Min(p => p.X), all.Min(p => p.Y), all.Min(p => p.Z)),
            new XYZ(all.Max(p => p.X), all.Max(p => p.Y), all.Max(p => p.Z)));
    }

    /// <summary>The eight corners of one tie's box, following the wall face it sits on.</summary>
    private static XYZ[] Corners(TiePlacement t)
    {
        // 304.8 mm make one foot, so 1524 mm becomes 5 ft.
        double F(double mm) => mm / 304.8;   // the layout is in mm, Revit wants feet

        // `along` is the unit direction of the wall in plan. `across` is that direction turned 90°
        // counterclockwise, so an angle of 0 gives along (1,0,0) and across (0,1,0).
        var along = new XYZ(Math.Cos(t.AngleRad), Math.Sin(t.AngleRad), 0);
        var across = new XYZ(-along.Y, along.X, 0);

        XYZ start, end;
        double baseZ, topZ;
        // A column tie is centred on its start point, spans its depth along the wall, and rises
        // from StartZ to EndZ.
        if (t.Member.Kind == TieKind.Column)
        {
            var corner = new XYZ(F(t.StartX), F(t.StartY), 0);
            // The start point is the centre: a depth of 200 mm puts the ends 100 mm either side of
            // it along the wall.
            start = corner - along * F(t.DepthMm / 2);
            end = corner + along * F(t.DepthMm / 2);
            baseZ = F(t.StartZ);
            topZ = F(t.EndZ);
        }
        else
        {
            start = new XYZ(F(t.StartX), F(t.StartY), 0);
            end = new XYZ(F(t.EndX), F(t.EndY), 0);
            // Any other tie runs from its start point to its end point and hangs DepthMm below
            // StartZ.
            baseZ = F(t.StartZ - t.DepthMm);
            topZ = F(t.StartZ);
        }

        // The box is widened to the larger of 1.5 times the tie width or the width plus 80 mm,
        // split evenly to both sides. A 100 mm tie gives max(150, 180) = 180, so 90 mm each side;
        // a 200 mm tie gives max(300, 280) = 300, so 150 mm each side.
        var width = across * F(Math.Max(t.WidthMm * 1.5, t.WidthMm + 80) / 2);

        static XYZ At(XYZ p, double z) => new(p.X, p.Y, z);

        // Corners 0–3 are the bottom ring and 4–7 the top ring, in the same order. The face and
        // edge tables in Build depend on this layout.
        return new[]
        {
            At(start - width, baseZ), At(end - width, baseZ), At(end + width, baseZ), At(start + width, baseZ),
            At(start - width, topZ), At(end - width, topZ), At(end + width, topZ), At(start + width, topZ),
        };
    }

    public Guid GetServerId() => _id;

    public ExternalServiceId GetServiceId() =>
        ExternalServices.BuiltInExternalServices.DirectContext3DService;

    public string GetName() => "OBTALIX เอ็นผนัง ตัวอย่าง";
    public string GetVendorId() => "KNWH";
    public string GetDescription() => "ตัวอย่างเอ็นผนังสีเขียว (ยังไม่ได้สร้าง)";
    public string GetApplicationId() => "";
    public string GetSourceId() => "";

    public bool UsesHandles() => false;
    public bool UseInTransparentPass(View view) => false;

    public Outline GetBoundingBox(View view)
    {
        if (!_toldBox && _bounds is not null)
        {
            _toldBox = true;
            Serilog.Log.Information("Wall tie preview: box {Min} – {Max}", _bounds.MinimumPoint, _bounds.MaximumPoint);
        }
        return _bounds!;
    }

    public bool CanExecute(View view)
    {
        // Drawing needs boxes, a live document, a view of that same document, and a 3D, plan or
        // section view.
        var can = _boxes.Count > 0 && _document.IsValidObject
                  && view.Document.Equals(_document)
                  && view is View3D or ViewPlan or ViewSection;

        if (!_toldCan && _boxes.Count > 0)
        {
            _toldCan = true;
            Serilog.Log.Information("Wall tie preview: CanExecute {View} = {Can} · style {Style} · section box {Box}",
                view.Name, can, view.DisplayStyle, view is View3D v3 && v3.IsSectionBoxActive);
        }
        return can;
    }

    public void RenderScene(View view, DisplayStyle displayStyle)
    {
        try
        {
            if (_boxes.Count == 0)
            {
                return;
            }

            var buffers = _buffers ??= Build();

            if (!_toldRender)
            {
                _toldRender = true;
                Serilog.Log.Information("Wall tie preview: rendering {Boxes} box(es) in {View}", _boxes.Count, view.Name);
            }

            // Faces draw as triangles: 24 vertices per box, three indices per triangle, with the
            // face format and face effect.
            DrawContext.FlushBuffer(buffers.Item1, _boxes.Count * 24, buffers.Item2, buffers.Item3 * 3,
                buffers.Item7, buffers.Rest.Item2, PrimitiveType.TriangleList, 0, buffers.Item3);

            // Edges draw as lines from the separate 8-vertex-per-box buffer, two indices per line,
            // with the edge format and edge effect.
            DrawContext.FlushBuffer(buffers.Item4, _boxes.Count * 8, buffers.Item5, buffers.Item6 * 2,
                buffers.Rest.Item1, buffers.Rest.Item3, PrimitiveType.LineList, 0, buffers.Item6);
        }
        catch (Exception ex)
        {
            // Exceptions are swallowed so a broken preview does not disturb the view. Only the
            // first one is logged.
            if (!_toldFail)
            {
                _toldFail = true;
                Serilog.Log.Error(ex, "Wall tie preview: render failed");
            }
        }
    }

    private (VertexBuffer, IndexBuffer, int, VertexBuffer, IndexBuffer, int, VertexFormat, VertexFormat, EffectInstance, EffectInstance) Build()
    {
        // A box, faces wound outwards so the fill does not backface-cull away.
        int[][] faces =
        {
            new[] { 0, 1, 2, 3 }, new[] { 4, 7, 6, 5 },
            new[] { 0, 4, 5, 1 }, new[] { 1, 5, 6, 2 },
            new[] { 2, 6, 7, 3 }, new[] { 3, 7, 4, 0 },
        };

        // Each face gets its own four vertices, so a box uses 6 × 4 = 24 vertices rather than
        // sharing its 8 corners.
        var n = _boxes.Count;

        // Vertex buffers are sized in floats, so the count of vertices is multiplied by the float
        // size of one coloured vertex.
        var faceVb = new VertexBuffer(n * 24 * VertexPositionColored.GetSizeInFloats());
        faceVb.Map(n * 24 * VertexPositionColored.GetSizeInFloats());
        var fv = faceVb.GetVertexStreamPositionColored();
        foreach (var box in _boxes)
        {
            foreach (var f in faces)
            {
                foreach (var i in f)
                {
                    fv.AddVertex(new VertexPositionColored(box[i], Fill));
                }
            }
        }
        faceVb.Unmap();

        var faceTriangles = n * 12;
        var faceIb = new IndexBuffer(faceTriangles * IndexTriangle.GetSizeInShortInts());
        faceIb.Map(faceTriangles * IndexTriangle.GetSizeInShortInts());
        var fi = faceIb.GetIndexStreamTriangle();
        // Face number f occupies vertices 4f to 4f+3 and is split into two triangles along one
        // diagonal. Face 7, for example, uses vertices 28–31 as (28,29,30) and (28,30,31).
        for (var face = 0; face < n * 6; face++)
        {
            var v = face * 4;
            fi.AddTriangle(new IndexTriangle(v, v + 1, v + 2));
            fi.AddTriangle(new IndexTriangle(v, v + 2, v + 3));
        }
        faceIb.Unmap();

        // Edge lines reuse only the eight corners per box, in the order Corners returns them.
        var edgeVb = new VertexBuffer(n * 8 * VertexPositionColored.GetSizeInFloats());
        edgeVb.Map(n * 8 * VertexPositionColored.GetSizeInFloats());
        var ev = edgeVb.GetVertexStreamPositionColored();
        foreach (var box in _boxes)
        {
            foreach (var p in box)
            {
                ev.AddVertex(new VertexPositionColored(p, Line));
            }
        }
        edgeVb.Unmap();

        int[][] edges = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 0 }, new[] { 4, 5 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 4 }, new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } };
        var edgeLines = n * 12;
        var edgeIb = new IndexBuffer(edgeLines * IndexLine.GetSizeInShortInts());
        edgeIb.Map(edgeLines * IndexLine.GetSizeInShortInts());
        var el = edgeIb.GetIndexStreamLine();
        for (var k = 0; k < n; k++)
        {
            foreach (var e in edges)
            {
                el.AddLine(new IndexLine(k * 8 + e[0], k * 8 + e[1]));
            }
        }
        edgeIb.Unmap();

        return (faceVb, faceIb, faceTriangles, edgeVb, edgeIb, edgeLines,
            new VertexFormat(VertexFormatBits.PositionColored),
            new VertexFormat(VertexFormatBits.PositionColored),
            new EffectInstance(VertexFormatBits.PositionColored),
            new EffectInstance(VertexFormatBits.PositionColored));
    }

    /// <summary>
    /// A transparency of 0 makes both colours fully opaque, which fits the preview never using the
    /// transparent pass.
    /// </summary>
    private static readonly ColorWithTransparency Fill = new(0x98, 0xDE, 0xAC, 0);
    private static readonly ColorWithTransparency Line = new(0x4C, 0xA0, 0x68, 0);
}
