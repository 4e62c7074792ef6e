using Autodesk.Revit.DB;
using Autodesk.Revit.DB.DirectContext3D;
using Autodesk.Revit.DB.ExternalService;
using Obtalix.Core.FloorSlab;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// A direct-context server that draws the floor slabs the wizard would create,
/// before any of them exist: existing floors in green, slabs to create in blue,
/// skipped ones in orange. Fills are drawn in the transparent pass; edges and
/// arrows are drawn in the opaque pass.
/// </summary>
public sealed class SlabPreview : IDirectContext3DServer
{
	/// <summary>
	/// Batch holds one pass's buffers together with the counts FlushBuffer needs.
	/// </summary>
	private sealed record Batch(VertexBuffer Vertices, int VertexCount, IndexBuffer Indices,
		int Triangles, VertexFormat Format, EffectInstance Effect);

	private readonly Document _document;
	private readonly Guid _id = Guid.NewGuid();
	private bool _toldFail;

	/// <summary>
	/// The kind of a shape to draw: a slab to create, one held back, or an arrow.
	/// An arrow has no edge colour and is drawn solid in its fill colour.
	/// </summary>
	public enum Shape { New, Held, Arrow }

	private IReadOnlyList<(IReadOnlyList<SlabPoint> Outline, double TopMm, ColorWithTransparency Fill, ColorWithTransparency? Edge)> _outlines = [];

	private static readonly ColorWithTransparency GreenFill = new(218, 241, 222, 110);
	private static readonly ColorWithTransparency GreenEdge = new(124, 192, 138, 0);
	private static readonly ColorWithTransparency BlueFill = new(211, 229, 248, 110);
	private static readonly ColorWithTransparency BlueEdge = new(120, 165, 215, 0);
	private static readonly ColorWithTransparency OrangeFill = new(250, 200, 150, 110);
	private static readonly ColorWithTransparency OrangeEdge = new(210, 120, 30, 0);

	// An arrow is one solid colour: it has no separate edge.
	private static readonly ColorWithTransparency ArrowFill = new(29, 66, 120, 0);

	/// <summary>
	/// The key is the view id, because plan views differ by cut height and view scale.
	/// </summary>
	private readonly Dictionary<ElementId, (Batch Tri, Batch Outline, Outline Bounds)?> _built = [];

	private SlabPreview(Document document) => _document = document;

	/// <summary>Register the preview with Revit and make it an active server.</summary>
	public static SlabPreview Start(Document document)
	{
		var server = new SlabPreview(document);
		var service = (MultiServerService)ExternalServiceRegistry.GetService(
			ExternalServices.BuiltInExternalServices.DirectContext3DService);

		// The server must be registered before its id can be made active.
		service.AddServer(server);
		// Active is the set, so keep the servers already on with our own.
		var active = service.GetActiveServerIds();
		active.Add(server._id);
		service.SetActiveServers(active);
		return server;
	}

	public void Stop()
	{
		var service = (MultiServerService)ExternalServiceRegistry.GetService(
			ExternalServices.BuiltInExternalServices.DirectContext3DService);

		// Stopping twice does nothing; only a registered id is removed.
		if (service.IsRegisteredServerId(_id))
			service.RemoveServer(_id);
	}

	/// <summary>
	/// Replace what is drawn: the existing <paramref name="floors"/> in green, and each
	/// row's bay in blue or orange as its <see cref="SlabRow.Ok"/> calls for; a row
	/// without a bay gets none.
	/// </summary>
	public void Show(IReadOnlyList<SlabRow> rows, Func<SlabRow, double> topMm,
		IReadOnlyList<(IReadOnlyList<SlabPoint> Outline, double ElevationMm)> floors)
	{
		_outlines = floors.Select(f => (f.Outline, f.ElevationMm, GreenFill, GreenEdge))
			.Concat(rows.Where(r => r.Bay is not null)
				.Select(r => (r.Bay!.Outline, topMm(r), r.Ok ? BlueFill : OrangeFill, r.Ok ? BlueEdge : OrangeEdge)))
			.ToList();
		// A new shape list empties the per-view cache, so every view rebuilds on its next draw.
		_built.Clear();
	}

	/// <summary>
	/// Replace what is drawn by shapes of the kinds <see cref="Shape"/> names;
	/// outlines of fewer than three points are dropped.
	/// </summary>
	public void Show(IEnumerable<(IReadOnlyList<SlabPoint> Outline, double TopMm, Shape Kind)> shapes)
	{
		_outlines = shapes.Where(s => s.Outline.Count >= 3).Select(s => s.Kind switch
		{
			Shape.New => (s.Outline, s.TopMm, BlueFill, BlueEdge),
			Shape.Held => (s.Outline, s.TopMm, OrangeFill, OrangeEdge),
			// An arrow: one colour and no edge.
			_ => (s.Outline, s.TopMm, ArrowFill, (ColorWithTransparency?)null),
		}).ToList();
		// The cache is emptied here for the same reason.
		_built.Clear();
	}

	private static bool SameColour(ColorWithTransparency a, ColorWithTransparency b) =>
		a.GetRed() == b.GetRed() && a.GetGreen() == b.GetGreen() &&
		a.GetBlue() == b.GetBlue() && a.GetTransparency() == b.GetTransparency();

	public Guid GetServerId() => _id;
	public ExternalServiceId GetServiceId() => ExternalServices.BuiltInExternalServices.DirectContext3DService;
	public string GetName() => "OBTALIX Floor Slab พรีวิว";
	public string GetVendorId() => "KNWH";
	public string GetDescription() => "พื้นที่ที่จะสร้าง สีฟ้าพาสเทล · พื้นเดิม สีเขียว · ที่ถูกข้าม สีส้ม (ยังไม่ได้สร้าง)";
	public string GetApplicationId() => "";
	public string GetSourceId() => "";
	public bool UsesHandles() => false;

	// The fills are drawn in the transparent pass, so the server takes part in it.
	public bool UseInTransparentPass(View view) => true;

	/// <summary>
	/// Draw only when there is something to show, in this document, and only in a
	/// plan that has a level or in a 3D view.
	/// </summary>
	public bool CanExecute(View view) =>
		_outlines.Count > 0
		&& _document.IsValidObject
		&& view.Document.Equals(_document)
		&& (view is ViewPlan { GenLevel: not null } or View3D);

	/// <summary>
	/// Revit receives null when the view has nothing to draw.
	/// </summary>
	public Outline GetBoundingBox(View view) =>
		Built(view) is { } b ? b.Bounds : null!;

	// One pass per call: the fills in the transparent pass, the edges and arrows
	// in the opaque one.
	public void RenderScene(View view, DisplayStyle displayStyle)
	{
		try
		{
			if (Built(view) is not { } b)
				return;

			// The same server is called once per pass, and each call flushes only the batch that
			// belongs to that pass.
			var pass = DrawContext.IsTransparentPass() ? b.Tri : b.Outline;
			// A batch with nothing in it still holds one-slot buffers, so it is skipped here
			// rather than flushed.
			if (pass.Triangles == 0)
				return;

			DrawContext.FlushBuffer(pass.Vertices, pass.VertexCount, pass.Indices,
				pass.Triangles * 3, pass.Format, pass.Effect, PrimitiveType.TriangleList, 0, pass.Triangles);
		}
		catch (Exception ex)
		{
			// Only the first failure is logged, since a broken render would otherwise log on every
			// frame.
			if (_toldFail)
				return;

			_toldFail = true;
			Log.Error(ex, "Floor Slab preview: render failed");
		}
	}

	/// <summary>
	/// The batches for a view, or <see langword="null"/> where there is nothing to draw.
	/// Built on first use per view and kept until the shapes change.
	/// </summary>
	private (Batch Tri, Batch Outline, Outline Bounds)? Built(View view)
	{
		// A null result is also cached, so views that draw nothing are not rebuilt on every call.
		if (_built.TryGetValue(view.Id, out var cached))
			return cached;

		// A plan with a level draws everything at its view range's top clip offset less
		// a tenth of a foot; a 3D view draws each shape at its own top. Other views
		// draw nothing.
		var cutMm = view is ViewPlan plan && view.GenLevel is not null
			? BoxPreview.TopClip(plan) - 0.1
			: (double?)null;
		if (cutMm is null && view is not View3D)
			return _built[view.Id] = null;

		// Paper sizes grow with the view scale, and the floor of 1 protects against a scale of
		// zero. At 1:100 a rule is 25 mm (≈0.082 ft), a dash 160 mm and a gap 100 mm, so one dash
		// and gap repeat every 260 mm.
		var scale = Math.Max(1, view.Scale);
		var widthFt = Mm(PaperWidthMm * scale);
		var rimFt = Mm(PaperDashMm * scale);
		var gapFt = Mm(PaperGapMm * scale);

		var tris = new List<(XYZ[] Triangle, ColorWithTransparency Colour)>();
		var lines = new List<(XYZ[] Segment, ColorWithTransparency Colour)>();

		foreach (var (outline, topMm, fill, edge) in _outlines)
		{
			// A plan puts every shape at one height, the cut plane computed above and used
			// directly as feet. A 3D view lifts each shape 25 mm over its own top: 3000 mm gives
			// 3025 / 304.8 ≈ 9.925 ft.
			var elevation = cutMm ?? Mm(topMm + 25);
			// An arrow is known only by a null edge together with the arrow colour. The row-based
			// Show always gives an edge, so only the shape-based Show produces arrows.
			if (edge is null && SameColour(fill, ArrowFill))
			{
				// An arrow is drawn solid, in the opaque pass, a little above its level.
				lines.Add(([.. outline.Select(p => new XYZ(Mm(p.X), Mm(p.Y), elevation + 0.005))], fill));
				continue;
			}

			// Fills sit 0.01 ft below the edges at the same elevation, so the edges stay on top in
			// depth.
			var floor = outline.Select(p => new XYZ(Mm(p.X), Mm(p.Y), elevation - 0.01))
				.ToList();

			// The triangle indices refer to outline positions, which map one to one onto the floor
			// list.
			foreach (var (a, b, c) in SlabFinder.Triangles(outline))
				tris.Add(([floor[a], floor[b], floor[c]], fill));

			// Edges are drawn as dashed strips, one rule wide, along each side.
			if (edge is { } stroke)
			{
				for (var i = 0; i < outline.Count; i++)
				{
					var p = outline[i];
					var q = outline[(i + 1) % outline.Count];
					var pt = new XYZ(Mm(p.X), Mm(p.Y), elevation);
					var qt = new XYZ(Mm(q.X), Mm(q.Y), elevation);
					var edgeDir = qt - pt;
					if (edgeDir.IsZeroLength()) continue;

					// This is the perpendicular in plan, sized to one rule width, so each strip
					// lies on the left of the p→q direction.
					var normal = new XYZ(-edgeDir.Y, edgeDir.X, 0).Normalize() * widthFt;
					var side = edgeDir.GetLength();
					var along = edgeDir / side;
					// The count covers arrows and strips from every earlier shape. It caps the
					// size of the opaque buffer on large models, after which whole sides become
					// single strips.
					if (lines.Count > 15000)
					{
						// Past this many strips a side is drawn as one solid strip.
						lines.Add(([pt, qt, qt + normal, pt + normal], stroke));
						continue;
					}

					// Dashes of PaperDashMm with gaps of PaperGapMm, both scaled to the view.
					var run = 0.0;
					while (run < side)
					{
						var dash = pt + along * run;
						// The last dash is clipped at the corner, so it never runs past q.
						var dashEnd = pt + along * Math.Min(side, run + rimFt);
						lines.Add(([dash, dashEnd, dashEnd + normal, dash + normal], stroke));
						run += rimFt + gapFt;
					}
				}

			}
		}

		if (tris.Count == 0 && lines.Count == 0)
			return _built[view.Id] = null;

		// The bounds enclose both fills and edges, so Revit never culls strips that stick out past
		// a fill.
		var points = tris.Concat(lines).SelectMany(q => q.Item1).ToList();
		var bounds = new Outline(
			new XYZ(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z)),
			new XYZ(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z)));

		return _built[view.Id] = (Make(tris), Make(lines), bounds);
	}

	/// <summary>
	/// One buffer of coloured vertices and a triangle fan per polygon.
	/// </summary>
	private static Batch Make(List<(XYZ[] Polygon, ColorWithTransparency Colour)> shapes)
	{
		// Buffers need a size of at least one. The real vertex count is passed separately, so the
		// padding slot is never drawn.
		var size = Math.Max(1, shapes.Sum(s => s.Polygon.Length));
		var triangles = shapes.Sum(s => s.Polygon.Length - 2);

		var vertices = new VertexBuffer(size * VertexPositionColored.GetSizeInFloats());
		vertices.Map(size * VertexPositionColored.GetSizeInFloats());
		var vertexStream = vertices.GetVertexStreamPositionColored();

		foreach (var (polygon, colour) in shapes)
			foreach (var point in polygon)
				vertexStream.AddVertex(new VertexPositionColored(point, colour));
		vertices.Unmap();

		// The same one-slot floor applies when there are no triangles.
		var indices = new IndexBuffer(Math.Max(1, triangles) * IndexTriangle.GetSizeInShortInts());
		indices.Map(Math.Max(1, triangles) * IndexTriangle.GetSizeInShortInts());
		var indexStream = indices.GetIndexStreamTriangle();
		var offset = 0;

		// A fan from each polygon's first corner, exact for convex polygons.
		foreach (var (polygon, _) in shapes)
		{
			// Polygons with fewer than three corners add no triangles. The offset still advances
			// past their vertices.
			for (var i = 1; i + 1 < polygon.Length; i++)
				indexStream.AddTriangle(new IndexTriangle(offset, offset + i, offset + i + 1));

			offset += polygon.Length;
		}

		indices.Unmap();

		return new Batch(vertices, shapes.Sum(s => s.Polygon.Length),
			indices, triangles,
			new VertexFormat(VertexFormatBits.PositionColored),
			new EffectInstance(VertexFormatBits.PositionColored));
	}

	/// <summary>Millimetres to feet.</summary>
	internal static double Mm(double millimetres) => millimetres / 304.8;

	/// <summary>How thick each rule is drawn, before the view's scale.</summary>
	private const double PaperWidthMm = 0.25;

	/// <summary>The length of each dash, before the view's scale.</summary>
	private const double PaperDashMm = 1.6;

	/// <summary>The gap between dashes, before the view's scale.</summary>
	private const double PaperGapMm = 1.0;
}
