/*
 * Draws a temporary structure preview in Revit views through the DirectContext3D service, without
 * changing the model. Start registers and activates an instance as a server. Callers then pass
 * geometry through ShowBoxes, ShowSolid, ShowFlat and ShowVeil, and each of these replaces its
 * list and drops its cached GPU buffers. Revit then calls CanExecute, GetBoundingBox and
 * RenderScene. RenderScene rebuilds any missing buffers from the current lists in chunks and
 * flushes them on every frame, drawing the veil only in the transparent pass of the VeilView view
 * and everything else in the opaque pass.
 */
using System.Runtime.CompilerServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// DirectContext3D live preview — the same Autodesk mechanism the
/// Structure tools use. Boxes are written into dynamic graphics
/// buffers (the recipe in the Autodesk MultipleBoxesServer sample);
/// Revit draws them in temporary graphics, so they never dirty the
/// model and leave no geometry behind.
/// </summary>
public sealed class StructurePreview : IDirectContext3DServer, IExternalServer
{
    /// <summary>
    /// Server id returned by GetServerId and used by Start and Stop to activate and remove this
    /// instance; each instance generates its own id.
    /// </summary>
    private readonly System.Guid _id = System.Guid.NewGuid();
    private readonly Document _document;
    /// <summary>
    /// Each box has eight corners, 0–3 on one face and 4–7 on the opposite face, with corner 0
    /// joined to 4, 1 to 5 and so on, as the face and edge tables in Build assume. The fill and
    /// edge colours apply to the whole box.
    /// </summary>
    private List<(XYZ[] Corners, ColorWithTransparency Fill, ColorWithTransparency Edge)> _boxes = new();
    private List<XYZ[]> _veil = new();
    private ColorWithTransparency _veilColour = new(214, 222, 232, 150);
    /// <summary>
    /// Triangles for BuildSolid: P1–P3 are the positions and P4–P6 are the normals paired with them
    /// in the same order.
    /// </summary>
    private List<(XYZ P1, XYZ P2, XYZ P3, XYZ P4, XYZ P5, XYZ P6, ColorWithTransparency Colour)> _solid = new();
    private List<(XYZ P1, XYZ P2, XYZ P3, ColorWithTransparency Colour)> _flat = new();
    /// <summary>
    /// Triangles drawn instead of _flat in plan views; ShowFlat may set this to the very same list
    /// as _flat.
    /// </summary>
    private List<(XYZ P1, XYZ P2, XYZ P3, ColorWithTransparency Colour)> _flatPlan = new();
    /// <summary>
    /// Axis-aligned union of the box, solid and flat points, handed to Revit by GetBoundingBox;
    /// null when none are set.
    /// </summary>
    private Outline? _bounds;
    /// <summary>
    /// Cached box buffers, one entry per chunk of up to ChunkBoxes boxes; null means RenderScene
    /// rebuilds them on its next call.
    /// </summary>
    private List<(int N, VertexBuffer FillVbo, IndexBuffer FillIb, int Tris,
        VertexBuffer LineVbo, IndexBuffer LineIb, int Lines,
        (VertexFormat F, EffectInstance E) Fx)>? _buffers;
    /// <summary>
    /// At 24 fill vertices per box, a full chunk uses 48,000 fill vertices and 16,000 line
    /// vertices.
    /// </summary>
    private const int ChunkBoxes = 2000; // stays under Revit's dynamic-buffer 65535 index cap
    /// <summary>
    /// Set after the first render failure, so RenderScene logs only once per instance.
    /// </summary>
    private bool _toldFail;

    private (
        VertexBuffer V, IndexBuffer I, int N,
        VertexFormat F, EffectInstance Eff)? _veilBuffer;

    private List<(VertexBuffer V, IndexBuffer I, int N,
        VertexFormat F, EffectInstance Eff)>? _solidBuffers;
    /// <summary>
    /// Each triangle owns three vertices, so a full chunk holds 60,000 vertices, which keeps the
    /// indices below 65535.
    /// </summary>
    private const int ChunkTriangles = 20_000;
    private List<(VertexBuffer V, IndexBuffer I, int N,
        VertexFormat F, EffectInstance Eff)>? _flatBuffers;
    private List<(VertexBuffer V, IndexBuffer I, int N,
        VertexFormat F, EffectInstance Eff)>? _flatPlanBuffers;

    private StructurePreview(Document document) => _document = document;

    /// <summary>Register the server. Returned instance can ShowBoxes.</summary>
    public static StructurePreview Start(Document document)
    {
        var preview = new StructurePreview(document);
        // On this multi-server service, adding a server is not enough to make it draw; its id must
        // also be in the active set.
        var service = (MultiServerService)ExternalServiceRegistry.GetService(
            ExternalServices.BuiltInExternalServices.DirectContext3DService);
        service.AddServer(preview);
        // Appends to the current active ids rather than replacing them, so servers that are
        // already active stay active.
        var active = service.GetActiveServerIds();
        active.Add(preview._id);
        service.SetActiveServers(active);
        return preview;
    }

    /// <summary>Deregister. After this, zero DirectContext3D activity.</summary>
    public void Stop()
    {
        var service = (MultiServerService)ExternalServiceRegistry.GetService(
            ExternalServices.BuiltInExternalServices.DirectContext3DService);
        // The guard makes a second call to Stop do nothing.
        if (service.IsRegisteredServerId(_id))
            service.RemoveServer(_id);
    }

    public void ShowBoxes(
        IEnumerable<(XYZ[] Corners, ColorWithTransparency Fill, ColorWithTransparency Edge)> boxes)
    {
        _buffers = null; // force rebuild on next draw
        _bounds = null;
        // Materialises the input once, so Bounds and later RenderScene calls all read the same
        // snapshot.
        _boxes = boxes.ToList();
        Bounds();
    }

    public void ShowSolid(
        IEnumerable<(
            XYZ P1, XYZ P2, XYZ P3,
            XYZ P4, XYZ P5, XYZ P6,
            ColorWithTransparency Colour)> triangles)
    {
        _solidBuffers = null;
        _solid = triangles.ToList();
        Bounds();
    }

    public void ShowFlat(
        IEnumerable<(XYZ P1, XYZ P2, XYZ P3,
            ColorWithTransparency Colour)> model,
        IEnumerable<(XYZ P1, XYZ P2, XYZ P3,
            ColorWithTransparency Colour)>? plan = null)
    {
        _flatBuffers = null;
        _flatPlanBuffers = null;
        // When plan is null, both fields share one list, but each keeps its own buffer cache, so
        // plan views build a second copy of the same triangles.
        _flat = model.ToList();
        _flatPlan = plan?.ToList() ?? _flat; // no plan-side footing in
        // quick preview: use the canonical level band
        Bounds();
    }

    public void ShowVeil(
        IEnumerable<XYZ[]> triangles,
        ColorWithTransparency colour)
    {
        // Each entry must hold three points; BuildVeil writes them as one triangle in _veilColour.
        _veil = triangles.ToList();
        _veilColour = colour;
        // Dropping the cached buffer makes the next transparent pass rebuild it with the new
        // triangles and colour.
        _veilBuffer = null;
    }

    /// <summary>
    /// Id of the view that gates the veil in UseInTransparentPass and RenderScene; when
    /// OnlyInVeilView is true, it also gates all drawing in CanExecute.
    /// </summary>
    public ElementId? VeilView { get; set; }
    public bool OnlyInVeilView { get; set; }

    private (VertexBuffer V, IndexBuffer I, int N,
        VertexFormat F, EffectInstance Eff) BuildVeil()
    {
        int floats = VertexPositionColored.GetSizeInFloats();
        // Vertices are not shared: triangle i owns vertices 3i to 3i+2, so 10 veil triangles give
        // 30 vertices and index triangles (0,1,2) through (27,28,29).
        int nv = _veil.Count * 3;
        var vertices = new VertexBuffer(nv * floats);
        vertices.Map(nv * floats);
        var vStream = vertices.GetVertexStreamPositionColored();
        foreach (var tri in _veil)
            foreach (var p in tri)
                vStream.AddVertex(new VertexPositionColored(p, _veilColour));
        vertices.Unmap();
        var indices = new IndexBuffer(
            _veil.Count * IndexTriangle.GetSizeInShortInts());
        indices.Map(_veil.Count * IndexTriangle.GetSizeInShortInts());
        var iStream = indices.GetIndexStreamTriangle();
        for (int i = 0; i < _veil.Count; i++)
            iStream.AddTriangle(new IndexTriangle(
                i * 3, i * 3 + 1, i * 3 + 2));
        indices.Unmap();
        // N is the triangle count; RenderScene multiplies it by three for both the vertex count
        // and the index count.
        return (vertices, indices, _veil.Count,
            new VertexFormat(
                VertexFormatBits.PositionColored),
            new EffectInstance(
                VertexFormatBits.PositionColored));
    }

    private static (VertexBuffer V, IndexBuffer I, int N,
        VertexFormat F, EffectInstance Eff) BuildSolid(
        (XYZ P1, XYZ P2, XYZ P3, XYZ P4, XYZ P5, XYZ P6,
            ColorWithTransparency Colour)[] chunk)
    {
        int floats = VertexPositionNormalColored.GetSizeInFloats();
        int nv = chunk.Length * 3;
        var vertices = new VertexBuffer(nv * floats);
        vertices.Map(nv * floats);
        var vStream = vertices.GetVertexStreamPositionNormalColored();
        foreach (var t in chunk)
        {
            // Each position is paired with the normal from the second half of the tuple: P1 with
            // P4, P2 with P5 and P3 with P6.
            vStream.AddVertex(new VertexPositionNormalColored(
                t.P1, t.P4, t.Colour));
            vStream.AddVertex(new VertexPositionNormalColored(
                t.P2, t.P5, t.Colour));
            vStream.AddVertex(new VertexPositionNormalColored(
                t.P3, t.P6, t.Colour));
        }
        vertices.Unmap();
        var indices = new IndexBuffer(
            chunk.Length * IndexTriangle.GetSizeInShortInts());
        indices.Map(chunk.Length * IndexTriangle.GetSizeInShortInts());
        var iStream = indices.GetIndexStreamTriangle();
        for (int i = 0; i < chunk.Length; i++)
            iStream.AddTriangle(new IndexTriangle(
                i * 3, i * 3 + 1, i * 3 + 2));
        indices.Unmap();
        return (vertices, indices, chunk.Length,
            new VertexFormat(
                VertexFormatBits.PositionNormalColored),
            new EffectInstance(
                VertexFormatBits.PositionNormalColored));
    }

    private static (VertexBuffer V, IndexBuffer I, int N,
        VertexFormat F, EffectInstance Eff) BuildFlat(
        (XYZ P1, XYZ P2, XYZ P3,
            ColorWithTransparency Colour)[] chunk)
    {
        // Same unshared layout as BuildSolid, but the vertices carry only a position and a colour.
        int floats = VertexPositionColored.GetSizeInFloats();
        int nv = chunk.Length * 3;
        var vertices = new VertexBuffer(nv * floats);
        vertices.Map(nv * floats);
        var vStream = vertices.GetVertexStreamPositionColored();
        foreach (var t in chunk)
        {
            vStream.AddVertex(
                new VertexPositionColored(t.P1, t.Colour));
            vStream.AddVertex(
                new VertexPositionColored(t.P2, t.Colour));
            vStream.AddVertex(
                new VertexPositionColored(t.P3, t.Colour));
        }
        vertices.Unmap();
        var indices = new IndexBuffer(
            chunk.Length * IndexTriangle.GetSizeInShortInts());
        indices.Map(chunk.Length * IndexTriangle.GetSizeInShortInts());
        var iStream = indices.GetIndexStreamTriangle();
        for (int i = 0; i < chunk.Length; i++)

            iStream.AddTriangle(
                new IndexTriangle(i * 3, i * 3 + 1, i * 3 + 2));
        indices.Unmap();

        return (vertices, indices, chunk.Length,
            new VertexFormat(
                VertexFormatBits.PositionColored),
            new EffectInstance(
                VertexFormatBits.PositionColored));
    }

    private void Bounds()
    {
        // _flatPlan may be the same list as _flat; repeating its points does not change the
        // minimum or maximum.
        var pts = _boxes.SelectMany(b => b.Corners)
            .Concat(_solid.SelectMany(t => new[] { t.P1, t.P2, t.P3 }))
            .Concat(_flat.SelectMany(t => new[] { t.P1, t.P2, t.P3 }))
            .Concat(_flatPlan.SelectMany(t => new[] { t.P1, t.P2, t.P3 }))
            .ToList();
        // For example, boxes spanning (0,0,0)–(1,1,1) plus a triangle inside that x and y range at
        // z 5 give the outline (0,0,0)–(1,1,5).
        _bounds = pts.Count == 0 ? null
            : new Outline(
                new XYZ(pts.Min(p => p.X), pts.Min(p => p.Y), pts.Min(p => p.Z)),
                new XYZ(pts.Max(p => p.X), pts.Max(p => p.Y), pts.Max(p => p.Z)));
    }

    // ---- IDirectContext3DServer ----

    public System.Guid GetServerId() => _id;
    public ExternalServiceId GetServiceId() =>
        ExternalServices.BuiltInExternalServices.DirectContext3DService;
    public string GetName() => "OBTALIX โครงสร้าง ตัวอย่าง";
    public string GetVendorId() => "BRILAZO";
    public string GetDescription() => "ตัวอย่างโครงสร้างก่อนสร้าง (ยังไม่ได้สร้าง)";
    public string GetApplicationId() => "";
    public string GetSourceId() => "";
    public bool UsesHandles() => false;

    /// <summary>
    /// Returns true only while a veil exists and this is its view, so Revit adds a transparent pass
    /// and calls RenderScene a second time for it.
    /// </summary>
    public bool UseInTransparentPass(View view) =>
        _veil.Count > 0 && VeilView != null &&
        view.Id.Equals(VeilView);

    public Outline? GetBoundingBox(View view) => _bounds;

    /// <summary>
    /// Revit skips the view when this is false. There must be something to draw, the document must
    /// still be valid, and the view must belong to it and be a 3D, plan or section view. When
    /// OnlyInVeilView is true, the view must also be VeilView.
    /// </summary>
    public bool CanExecute(View view) =>
        (_boxes.Count > 0 || _veil.Count > 0 ||
            _solid.Count > 0 || _flat.Count > 0 ||
            _flatPlan.Count > 0)
        && _document.IsValidObject
        && (!OnlyInVeilView
            || (VeilView != null && view.Id.Equals(VeilView)))
        && view.Document.Equals(_document)
        && (view is View3D || view is ViewPlan || view is ViewSection);

    public void RenderScene(View view, DisplayStyle displayStyle)
    {
        try
        {
        // The transparent pass draws only the veil and then returns, so the opaque sets are not
        // drawn a second time.
        if (DrawContext.IsTransparentPass())
        {
            if (_veil.Count == 0 || VeilView == null ||
                !view.Id.Equals(VeilView)) return;
            // Built on first use and kept until ShowVeil clears it.
            var v = _veilBuffer ??= BuildVeil();
            DrawContext.FlushBuffer(
                v.V, v.N * 3, v.I, v.N * 3, v.F, v.Eff,
                PrimitiveType.TriangleList, 0, v.N);
            return;
        }

        // 1) solid result: straight triangles, built once, reused
        //    every frame until the next ShowSolid.
        if (_solid.Count > 0)
        {
            _solidBuffers ??= _solid.Chunk(ChunkTriangles)
                .Select(c => { var b = BuildSolid(c);
                    return (b.V, b.I, b.N, b.F, b.Eff); }).ToList();
            foreach (var buf in _solidBuffers)
                DrawContext.FlushBuffer(
                    buf.V, buf.N * 3, buf.I, buf.N * 3,
                    buf.F, buf.Eff,
                    PrimitiveType.TriangleList, 0, buf.N);
        }

        // Plan views use the plan list and all other allowed views use the model list, each with
        // its own cache below.
        var flat = view is ViewPlan ? _flatPlan : _flat;
        if (flat.Count > 0)
        {
            List<(VertexBuffer V, IndexBuffer I, int N,
                VertexFormat F, EffectInstance Eff)> src;
            if (view is not ViewPlan)
                src = _flatBuffers ??= _flat.Chunk(ChunkTriangles)
                    .Select(c => { var b = BuildFlat(c);
                        return (b.V, b.I, b.N, b.F, b.Eff); })
                    .ToList();
            else
                src = _flatPlanBuffers ??=
                    _flatPlan.Chunk(ChunkTriangles)
                        .Select(c => { var b = BuildFlat(c);
                            return (b.V, b.I, b.N, b.F, b.Eff); })
                        .ToList();
            foreach (var buf in src)
                DrawContext.FlushBuffer(
                    buf.V, buf.N * 3, buf.I, buf.N * 3,
                    buf.F, buf.Eff,
                    PrimitiveType.TriangleList, 0, buf.N);
        }

        // 2) fallback box wireframe, only if there is a box set.
        if (_boxes.Count == 0) return;
        // One Build per chunk of ChunkBoxes boxes; for example, 4500 boxes give chunks of 2000,
        // 2000 and 500.
        _buffers ??= _boxes.Chunk(ChunkBoxes).Select(chunk => Build(chunk)).ToList();
        foreach (var (cnt, vbo, ib, trisCount, vbo2, ib2, lns, fx) in _buffers)
        {
            // Fill pass: each box has 24 vertices and 12 triangles, with three indices per
            // triangle.
            DrawContext.FlushBuffer(vbo, cnt * 8 * 3, ib, trisCount * 3,
                fx.F, fx.E, PrimitiveType.TriangleList, 0, trisCount);
            // The edge pass reuses the same format and effect over the line buffers, with 8
            // vertices per box and two indices per line.
            DrawContext.FlushBuffer(vbo2, cnt * 8, ib2, lns * 2,
                fx.F, fx.E, PrimitiveType.LineList, 0, lns);
        }
        }
        catch (Exception ex)
        {
            // Never let a preview fault propagate into Revit's render
            // loop (a hard fault on a sick FileModel render thread is
            // unrecoverable). Log once and let the run continue.
            if (!_toldFail)
            {
                // The flag is set before logging, so the error is logged only once even if logging
                // itself throws.
                _toldFail = true;
                Log.Error(ex, "Quick Structure preview: render failed");
            }
        }
    }

    private static (int n, VertexBuffer, IndexBuffer, int tris,
        VertexBuffer, IndexBuffer, int lines,
        (VertexFormat F, EffectInstance E)) Build(
        (XYZ[] Corners, ColorWithTransparency Fill, ColorWithTransparency Edge)[] chunk)
    {
        // Each row lists one box face as four corner indexes taken around the face. The fill
        // buffer gets four fresh vertices per face, so face f of box b starts at vertex (b*6+f)*4.
        int[][] faces = { new[] { 0, 1, 2, 3 }, new[] { 4, 7, 6, 5 },
            new[] { 0, 4, 5, 1 }, new[] { 1, 5, 6, 2 },
            new[] { 2, 6, 7, 3 }, new[] { 3, 7, 4, 0 } };
        int n = chunk.Length;
        int floats = VertexPositionColored.GetSizeInFloats();

        var fillVbo = new VertexBuffer(n * 24 * floats);
        fillVbo.Map(n * 24 * floats);
        var fillVs = fillVbo.GetVertexStreamPositionColored();
        foreach (var (corners, fill, _) in chunk)
            foreach (var face in faces)
                foreach (var i in face)
                    fillVs.AddVertex(new VertexPositionColored(corners[i], fill));
        fillVbo.Unmap();

        int tris = n * 12;
        var fillIb = new IndexBuffer(tris * IndexTriangle.GetSizeInShortInts());
        fillIb.Map(tris * IndexTriangle.GetSizeInShortInts());
        var fillIs = fillIb.GetIndexStreamTriangle();
        // Splits each quad into two triangles that share its first vertex; for box 1, face 0, o is
        // 24 and the triangles are (24,25,26) and (24,26,27).
        for (int b = 0; b < n * 6; b++)
        {
            int o = b * 4;
            fillIs.AddTriangle(new IndexTriangle(o, o + 1, o + 2));
            fillIs.AddTriangle(new IndexTriangle(o, o + 2, o + 3));
        }
        fillIb.Unmap();

        var lineVbo = new VertexBuffer(n * 8 * floats);
        lineVbo.Map(n * 8 * floats);
        var lineVs = lineVbo.GetVertexStreamPositionColored();
        // The line vertices are the corners themselves, so each Corners array must hold exactly
        // eight points to match the n*8 buffer size and the b*8 offsets.
        foreach (var (corners, _, edge) in chunk)
            foreach (var c in corners)
                lineVs.AddVertex(new VertexPositionColored(c, edge));
        lineVbo.Unmap();

        int[][] edges = { new[] { 0, 1 }, new[] { 1, 2 }, new[] { 2, 3 }, new[] { 3, 0 },
            new[] { 4, 5 }, new[] { 5, 6 }, new[] { 6, 7 }, new[] { 7, 4 },
            new[] { 0, 4 }, new[] { 1, 5 }, new[] { 2, 6 }, new[] { 3, 7 } };
        int lines = n * 12;
        var lineIb = new IndexBuffer(lines * IndexLine.GetSizeInShortInts());
        lineIb.Map(lines * IndexLine.GetSizeInShortInts());
        var lineIs = lineIb.GetIndexStreamLine();
        for (int b = 0; b < n; b++)
            foreach (var e in edges)
                lineIs.AddLine(new IndexLine(b * 8 + e[0], b * 8 + e[1]));
        lineIb.Unmap();

        return (n,
            fillVbo, fillIb, tris,
            lineVbo, lineIb, lines,
            (new VertexFormat(VertexFormatBits.PositionColored),
                new EffectInstance(VertexFormatBits.PositionColored)));
    }
}
