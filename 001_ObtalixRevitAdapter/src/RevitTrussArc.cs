using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Framing;
using Obtalix.Core.Truss;
namespace Obtalix.Revit.Adapter;
/// <summary>
/// A bowstring bent chord as Revit geometry: one family per section and shape, its profile swept
/// along the bow. When Revit cannot build the family the problem is listed and nothing is placed.
/// </summary>
public static class RevitTrussArc
{
	/// <summary>
	/// This is millimetres per foot. Revit's internal lengths are in feet, so every millimetre
	/// value is divided by it.
	/// </summary>
	private const double Mm = 304.8;

	/// <summary>
	/// The bent shape of one chord in millimetres, measured from its start: Dx/Dy its far end,
	/// Mx/My the point the bow passes through, Lead/Tail optional straight runs before the start and
	/// after the end, PlumbStart/PlumbEnd how far the bow runs on past each end.
	/// </summary>
	public readonly record struct ArcShape(
		double Dx, double Dy, double Mx, double My,
		(double X, double Y)? Lead = null, (double X, double Y)? Tail = null,
		double PlumbStart = 0, double PlumbEnd = 0)
	{
		/// <summary>A symmetric bow with no lead, tail or run past its ends.</summary>
		public bool Even => Math.Abs(Dy) < .5 && Math.Abs(Mx - Dx / 2) < .5
			&& Lead is null && Tail is null && PlumbStart <= 0 && PlumbEnd <= 0;

		public string Mark()
		{
			// Values are rounded to whole millimetres and written with the invariant culture, so a
			// shape gives the same text on any machine.
			var text = string.Join('|', new[]
				{Dx, Dy, Mx, My, Lead?.X ?? 0, Lead?.Y ?? 0, Tail?.X ?? 0, Tail?.Y ?? 0, PlumbStart, PlumbEnd}
					.Select(v => Math.Round(v).ToString(System.Globalization.CultureInfo.InvariantCulture)));
			// Only the first three hash bytes are kept, giving six hex characters. Shapes that
			// round to the same millimetres share a mark.
			return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(text)), 0, 3);
		}
	}

	public const string Family = "Bowstring Chord(คอร์ดโค้ง)";
	public const string Outline = "Bowstring Chord Outline(ขอบเขตคอร์ดโค้ง)";

	/// <summary>
	/// Shape of chord <paramref name="p"/> relative to its start. A lead or tail is carried on
	/// <paramref name="past"/> further along its run from the nearer end of the chord.
	/// </summary>
	public static ArcShape ShapeOf(TrussPiece p, double past)
	{
		double Dx = p.Bx - p.Ax, Dy = p.By - p.Ay;
		// Mx and My must be set, since reading Value of an empty one throws
		// InvalidOperationException.
		double Mx = p.Mx!.Value - p.Ax, My = p.My!.Value - p.Ay;
		// ShapeOf never sets a run past the ends; both stay zero.
		return new(Dx, Dy, Mx, My, End(p.Lead, p.Ax, p.Ay), End(p.Tail, p.Bx, p.By), 0, 0);

		(double X, double Y)? End((double X, double Y)? at, double fromX, double fromY)
		{
			if (at is null) return null;
			double ux = at.Value.X - fromX, uy = at.Value.Y - fromY;
			double len = Math.Sqrt(ux * ux + uy * uy);
			// A lead or tail point lying on the chord end has no direction, so it is kept where it
			// is, with no division by zero.
			double step = len < 1e-9 ? 0 : past / len;
			// The result is made relative to the chord start. For example, a lead 300 mm from the
			// start with past 50 ends up 350 mm from it.
			return (at.Value.X + ux * step - p.Ax, at.Value.Y + uy * step - p.Ay);
		}
	}

	/// <summary>The bent member and its outline, one instance each; both are null when the member's
	/// symbol could not be made, the outline alone when only its symbol could not.</summary>
	public static (FamilyInstance Arc, FamilyInstance? Outline) Place(
		Document document, FramingSection section, TrussWorldPiece w, ArcShape arc,
		Level level, ElementId? material = null)
	{
		var arcSymbol = Symbol(document, section, arc, false);
		// With no member symbol, the outline is not attempted.
		if (arcSymbol is null) return (null!, null);
		var placed = Put(document, arcSymbol, w, level);
		// The member takes the material chosen at write time, on the instance, else on its type.
		if (material is not null && material != ElementId.InvalidElementId
			&& (placed.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)
				?? arcSymbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)) is { IsReadOnly: false } materialSet)
			materialSet.Set(material);
		var outlineSymbol = Symbol(document, section, arc, true);
		var frame = outlineSymbol is null ? null : Put(document, outlineSymbol, w, level);
		return (placed, frame);
	}

	private static FamilyInstance Put(Document document, FamilySymbol symbol, TrussWorldPiece w, Level level)
	{
		// A symbol must be active before an instance of it can be placed.
		if (!symbol.IsActive) symbol.Activate();
		var origin = new XYZ(w.A.X / Mm, w.A.Y / Mm, w.A.Z / Mm);
		var placed = document.Create.NewFamilyInstance(origin, symbol, level, StructuralType.NonStructural);
		// The family draws the bow along its own X; yaw it about the placement point onto the chord in plan.
		var angle = Math.Atan2(w.B.Y - w.A.Y, w.B.X - w.A.X);
		// A chord already running along +X needs no turn.
		if (Math.Abs(angle) > 1e-9)
			ElementTransformUtils.RotateElement(
				document, placed.Id, Line.CreateBound(origin, origin + XYZ.BasisZ), angle);
		// Hold the instance at the chord's start height above the level.
		if (placed.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM) is { IsReadOnly: false } offsetSet)
			offsetSet.Set(origin.Z - level.Elevation);
		else if (placed.get_Parameter(BuiltInParameter.INSTANCE_FREE_HOST_OFFSET_PARAM) is { IsReadOnly: false } frameOffset)
			frameOffset.Set(origin.Z - level.Elevation);
		return placed;
	}

	public static string Name(FramingSection section, ArcShape arc, bool outline = false)
	{
		// The name is the cache key for both the loaded family and the .rfa file. An even bow is
		// named by span and rise alone, for example "6000x750".
		var name = $"{(outline ? Outline : Family)} {section.Name} {arc.Dx:0}x{arc.My:0}" + (arc.Even ? "" : " " + arc.Mark());
		// The name becomes a file name, so characters not allowed there are turned into hyphens.
		foreach (var c in System.IO.Path.GetInvalidFileNameChars().Concat("\\:{}[]|;<>?`~'\"")) name = name.Replace(c, '-');
		return name;
	}

	private static FamilySymbol? Symbol(Document document, FramingSection section, ArcShape arc, bool outline)
	{
		var name = Name(section, arc, outline);
		var family = new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Family)).Cast<Autodesk.Revit.DB.Family>()
			.FirstOrDefault(f => f.Name == name);
		if (family is null)
		{
			var directory = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"OBTALIX", "Revit", "families", "v2");
			Directory.CreateDirectory(directory);
			var file = System.IO.Path.Combine(directory, name + ".rfa");
			// A family is built only when no file exists for it. A build that fails before saving
			// is listed in Problems and leaves no file.
			if (!File.Exists(file))
			{
				try { Build(document.Application, section, arc, outline, file); }
				catch (Autodesk.Revit.Exceptions.ApplicationException e) { RevitTruss.Problems.Add((outline ? "Outline" : "Bent chord") + " family: " + e.Message); }
				catch (System.InvalidOperationException e) { RevitTruss.Problems.Add((outline ? "Outline" : "Bent chord") + " family: " + e.Message); }
			}
			// This returns null when the file was never written or Revit did not load it.
			if (!File.Exists(file) || !document.LoadFamily(file, out family) || family is null) return null;
		}
		return family.GetFamilySymbolIds().Select(document.GetElement).OfType<FamilySymbol>().FirstOrDefault();
	}

	private static void Build(Autodesk.Revit.ApplicationServices.Application application, FramingSection section,
		ArcShape arc, bool outline, string path)
	{
		// Metric Generic Model template from the install's template folder, else any Generic Model
		// template found beneath it.
		var template = System.IO.Path.Combine(application.FamilyTemplatePath, "Metric Generic Model.rft");
		// If no Generic Model template is found, the first path is kept.
		if (!File.Exists(template)) template = Directory.GetFiles(application.FamilyTemplatePath, "*Generic Model.rft",
			SearchOption.AllDirectories).FirstOrDefault() ?? template;
		var doc = application.NewFamilyDocument(template);
		try
		{
			using var tx = new Transaction(doc, "Bowstring chord");
			tx.Start();
			doc.OwnerFamily.FamilyCategory = Category.GetCategory(doc, BuiltInCategory.OST_StructuralFraming);
			doc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_SHARED)?.Set(1);
			if (outline) doc.OwnerFamily.get_Parameter(BuiltInParameter.FAMILY_ALLOW_CUT_WITH_VOIDS)?.Set(1);
			var plane = SketchPlane.Create(doc, Plane.CreateByNormalAndOrigin(XYZ.BasisY, XYZ.Zero));
			var profile = new CurveArrArray();
			foreach (var loop in outline ? new[] { Box(section) } : Profile(section)) profile.Append(loop);
			// The outline is swept as a void and the member as a solid.
			var sweep = doc.FamilyCreate.NewSweep(!outline, Path(arc, section.HMm), plane,
				application.Create.NewCurveLoopsProfile(profile), 0, ProfilePlaneLocation.Start);
			// A bow run on past its ends is joined with a block beyond each such end.
			if (!outline && (arc.PlumbStart > 0 || arc.PlumbEnd > 0))
			{
				var pair = new CombinableElementArray();
				pair.Append(sweep);
				if (arc.PlumbStart > 0) pair.Append(Plumb(doc, plane, -arc.PlumbStart, -1));
				if (arc.PlumbEnd > 0) pair.Append(Plumb(doc, plane, arc.Dx + arc.PlumbEnd, 1));
				doc.CombineElements(pair);
			}
			tx.Commit();
			// The family is saved only after the commit. The finally block closes the family
			// document unsaved whether or not this succeeds.
			doc.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
		}
		finally { doc.Close(false); }
	}

	/// <summary>
	/// A solid block on the work plane, running 20 m from <paramref name="x"/> (millimetres) on the
	/// given side, 20 m above and below, and 1 m either side of the plane.
	/// </summary>
	private static Extrusion Plumb(Document family, SketchPlane plane, double x, int side)
	{
		// 20000 mm is 20 m, reaching away from the chord on the given side.
		var span = side < 0 ? (x - 20000, x) : (x, x + 20000);
		var loop = new CurveArray();
		var corner = new[] {new XYZ(span.Item1, 0, -20000), new XYZ(span.Item2, 0, -20000), new XYZ(span.Item2, 0, 20000), new XYZ(span.Item1, 0, 20000)}
			.Select(p => p / Mm).ToArray();
		for (var i = 0; i < 4; i++) loop.Append(Line.CreateBound(corner[i], corner[(i + 1) % 4]));
		var prism = new CurveArrArray();
		prism.Append(loop);
		// The first argument is false, so this is a void. 3.28 ft is 1 m deep, and the start
		// offset of −1 m centres it on the plane.
		var e = family.FamilyCreate.NewExtrusion(false, prism, plane, 3.2808398950131235);
		e.StartOffset = -3.2808398950131235;
		return e;
	}

	private static CurveArray Box(FramingSection section)
	{
		double deep = section.HMm / 2 / Mm, thin = (section.Shape == FramingShape.Round ? section.HMm : section.BMm) / 2 / Mm;
		var corners = new[] {new XYZ(-deep, -thin, 0), new XYZ(deep, -thin, 0), new XYZ(deep, thin, 0), new XYZ(-deep, thin, 0)};
		var loop = new CurveArray();
		for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
		return loop;
	}

	/// <summary>
	/// The section's loops: a round tube as two circles, each of two semicircles, the inner one
	/// a wall thickness in; any other section from its framing profile loops.
	/// </summary>
	private static IEnumerable<CurveArray> Profile(FramingSection section)
	{
		if (section.Shape == FramingShape.Round)
		{
			var outer = section.HMm / 2;
			// Wall thickness is held between 0.5 mm and half the radius, so the bore stays inside
			// the tube. A ring under 0.1 mm radius is dropped.
			foreach (var bore in new[] {outer, outer - Math.Max(.5, Math.Min(section.TMm, outer / 2))}.Where(r => r > .1))
			{
				var ring = new CurveArray();
				ring.Append(Arc.Create(XYZ.Zero, bore / Mm, 0, Math.PI, XYZ.BasisX, XYZ.BasisY));
				ring.Append(Arc.Create(XYZ.Zero, bore / Mm, Math.PI, 2 * Math.PI, XYZ.BasisX, XYZ.BasisY));
				yield return ring;
			}
			yield break;
		}
		foreach (var loop in FramingProfiles.Loops(section))
		{
			var curves = new CurveArray();
			for (int i = 0; i < loop.Count; i++)
			{
				var (u0, w0) = loop[i];
				var (u1, w1) = loop[(i + 1) % loop.Count];
				// Loop points are (u, w): w goes to X and u to Y, matching Box, which lays the
				// depth along X.
				curves.Append(Line.CreateBound(new XYZ(w0 / Mm, u0 / Mm, 0), new XYZ(w1 / Mm, u1 / Mm, 0)));
			}
			yield return curves;
		}
	}

	/// <summary>
	/// The sweep path on the plane y = 0, chord X along world X and chord Y along world Z: the arc of
	/// the circle through the chord's start, its mid point and its end, each end carried further
	/// round the circle when the shape runs on past it, with a straight lead before and tail after.
	/// </summary>
	private static CurveArray Path(ArcShape arc, double depthMm)
	{
		double d2 = arc.Dx * arc.Dx + arc.Dy * arc.Dy, m2 = arc.Mx * arc.Mx + arc.My * arc.My;
		// This is zero when the start, mid point and end lie on one line, so the three points must
		// not be collinear.
		double den = 2 * (arc.Mx * arc.Dy - arc.Dx * arc.My);
		double cx = (m2 * arc.Dy - d2 * arc.My) / den, cy = (d2 * arc.Mx - m2 * arc.Dx) / den;
		// The start sits at the origin and lies on the circle, so the radius is the centre's
		// distance from the origin.
		double r = Math.Sqrt(cx * cx + cy * cy);
		// Direction from the centre to the bow's mid point; the ends are carried away from it.
		double crown = Math.Atan2(arc.My - cy, arc.Mx - cx);

		(double X, double Y) start = arc.PlumbStart > 0 ? Past((0, 0), arc.PlumbStart) : (0d, 0d);
		(double X, double Y) end = arc.PlumbEnd > 0 ? Past((arc.Dx, arc.Dy), arc.PlumbEnd) : (arc.Dx, arc.Dy);

		var path = new CurveArray();
		if (arc.Lead is { } lead) path.Append(Line.CreateBound(P(lead.X, lead.Y), XYZ.Zero));
		// The carried ends lie on the same circle, so the arc through them still passes through
		// the mid point.
		path.Append(Arc.Create(P(start.X, start.Y), P(end.X, end.Y), P(arc.Mx, arc.My)));
		if (arc.Tail is { } tail) path.Append(Line.CreateBound(P(arc.Dx, arc.Dy), P(tail.X, tail.Y)));
		return path;

		(double X, double Y) Past((double X, double Y) at, double past)
		{
			double angle = Math.Atan2(at.Y - cy, at.X - cx);
			// This is the sign of the end's angle from the crown, wrapped into −π..π, so the end
			// moves further from the mid point and never back over it.
			int away = Math.Sign(Math.Atan2(Math.Sin(angle - crown), Math.Cos(angle - crown)));
			// The angle to carry an end on is about twice (half depth + run + 20 mm) over the
			// inner radius, capped at 0.6 rad. Max keeps the divisor at least 1. For example,
			// depth 200, run 100 and r 5000 give 2 × 220 / 4900 ≈ 0.09 rad.
			double turn = Math.Min(0.6, 2 * (depthMm / 2 + past + 20) / Math.Max(1, r - depthMm / 2));
			double to = angle + away * turn;
			return (cx + r * Math.Cos(to), cy + r * Math.Sin(to));
		}

		XYZ P(double x, double y) => new(x / Mm, 0, y / Mm);
	}
}
