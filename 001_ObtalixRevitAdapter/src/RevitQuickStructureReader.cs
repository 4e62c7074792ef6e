using Autodesk.Revit.DB;
using Obtalix.Core.QuickStructure;

namespace Obtalix.Revit.Adapter;

// Reads the structural model out of a project document for Quick Structure:
// the grids and levels, the structural family types with their sizes, and the
// members already placed, all in millimetres.
public static class RevitQuickStructureReader
{
	public const string FootingFamily = "Footing(ฐานราก)";
	public const string ColumnFamily = "Column(เสา)";
	public const string BeamFamily = "Beam(คาน)";

	public static QsInput Read(Document document)
	{
		// LastUnread is static and is cleared on every read, so it only describes the most recent
		// document.
		LastUnread.Clear();
		var warnings = new List<string>();
		var grids = new List<QsGrid>();
		foreach (var grid in new FilteredElementCollector(document).OfClass(typeof(Grid)).Cast<Grid>())
		{
			// Only straight grids are kept; a curved grid is reported in warnings instead.
			if (!grid.IsCurved && grid.Curve is Line line)
			{
				var ends = line.GetEndPoint(0);
				var far = line.GetEndPoint(1);
				var start = ends;
				grids.Add(new QsGrid(GlobalIds.Of(document, grid), grid.Name,
					Mm(start.X), Mm(start.Y), Mm(far.X), Mm(far.Y)));
			}
			else
			{
				warnings.Add($"กริด {grid.Name} เป็นเส้นโค้ง — ไม่ใช้");
			}
		}

		// Grids and levels are only read from this document, so any link just raises a warning.
		if (new FilteredElementCollector(document).OfClass(typeof(RevitLinkInstance)).GetElementCount() > 0)
		{
			warnings.Add("ไม่ใช้กริดและ Level ในไฟล์ลิงก์");
		}

		var levels = new FilteredElementCollector(document).OfClass(typeof(Level)).Cast<Level>()
			.Select(level => new QsLevel(GlobalIds.Of(document, level), level.Name, Mm(level.ProjectElevation)))
			.OrderBy(level => level.ElevationMm).ToList();

		return new QsInput(grids, levels,
			Types(document, BuiltInCategory.OST_StructuralFoundation, QsKind.Footing),
			Types(document, BuiltInCategory.OST_StructuralColumns, QsKind.Column),
			Types(document, BuiltInCategory.OST_StructuralFraming, QsKind.Beam),
			Existing(document), warnings);
	}

	private static double Mm(double feet) => Units.ToMillimetres(feet);

	// The family type a chosen QsType stands for, found again by its export id.
	public static FamilySymbol FindSymbol(Document document, QsType type) =>
		new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
			.FirstOrDefault(symbol => GlobalIds.Of(document, symbol) == type.Id)
		?? throw new InvalidOperationException($"ไม่พบ Type \"{type.Label}\" ในแบบ");

	// A type must be active before an instance of it is placed.
	public static FamilySymbol ActivateStructural(Document document, FamilySymbol symbol, QsType type)
	{
		if (!symbol.IsActive)
		{
			symbol.Activate();
			document.Regenerate();
		}

		return symbol;
	}

	// The structural family types of a category, the add-in's own families
	// first, then by family and type name.
	private static IReadOnlyList<QsType> Types(Document document, BuiltInCategory category, QsKind kind)
	{
		// Beams must be curve-driven and footings one-level-based; other families of those
		// categories are dropped.
		return new FilteredElementCollector(document).OfClass(typeof(FamilySymbol)).OfCategory(category)
			.Cast<FamilySymbol>()
			.Where(symbol => kind != QsKind.Beam || symbol.Family.FamilyPlacementType == FamilyPlacementType.CurveDrivenStructural)
			.Where(symbol => kind != QsKind.Footing || symbol.Family.FamilyPlacementType == FamilyPlacementType.OneLevelBased)
			.Select(symbol => Type(document, symbol, kind))
			.OrderBy(type => Obtalix.Core.Naming.LorrivanNames.IsAddins(type.Family) ? 0 : 1)
			.ThenBy(type => type.Family, StringComparer.CurrentCulture)
			.ThenBy(type => type.Name, StringComparer.CurrentCulture).ToList();
	}

	// A column or beam type whose sizes cannot be read is noted in LastUnread,
	// up to six of them.
	private static QsType Type(Document document, FamilySymbol symbol, QsKind kind)
	{
		var type = TypeOf(document, symbol, kind);
		// A column needs width and length and a beam needs width and height; footings are never
		// reported here.
		if (kind != QsKind.Footing && (type.WidthMm <= 0 || (kind == QsKind.Column ? type.LengthMm : type.HeightMm) <= 0)
			&& LastUnread.Count < 6)
		{
			LastUnread.Add($"{type.Label}: {Describe(symbol)}");
		}

		return type;
	}

	private static QsType TypeOf(Document document, FamilySymbol symbol, QsKind kind)
	{
		// Tries each name list in turn and takes the first positive length; 0 when none of them
		// gives one.
		double Dimension(params string[][] names) =>
			names.Select(list => Length(symbol, list)).FirstOrDefault(value => value > 0);

		var codeId = symbol.get_Parameter(BuiltInParameter.STRUCTURAL_MATERIAL_PARAM)?.AsElementId();
		string? code = codeId is not null && codeId != ElementId.InvalidElementId ? document.GetElement(codeId)?.Name : null;
		switch (kind)
		{
			case QsKind.Footing:
				string footing_key = GlobalIds.Of(document, symbol);
				string footing_family = symbol.FamilyName;
				string footing_name = symbol.Name;
				// Footings prefer the built-in foundation parameters and fall back to the name
				// lists only when a value is 0.
				var footing_width = Builtin(symbol, BuiltInParameter.STRUCTURAL_FOUNDATION_WIDTH);
				var footing_length = Builtin(symbol, BuiltInParameter.STRUCTURAL_FOUNDATION_LENGTH);
				var footing_height = Builtin(symbol, BuiltInParameter.STRUCTURAL_FOUNDATION_THICKNESS);

				return new QsType(footing_key, footing_family, footing_name, footing_width > 0 ? footing_width : Dimension(WidthNames), footing_length > 0 ? footing_length : Dimension(LengthNames), footing_height > 0 ? footing_height : Dimension(ThicknessNames), code);
			case QsKind.Column:
				// A column's depth is stored as its length and its height as 0; a beam stores its
				// depth as height and its length as 0.
				return new QsType(GlobalIds.Of(document, symbol), symbol.FamilyName, symbol.Name, Dimension(WidthNames), Dimension(DepthNames), 0, code);
			default:
				return new QsType(GlobalIds.Of(document, symbol), symbol.FamilyName, symbol.Name, Dimension(WidthNames), 0, Dimension(DepthNames), code);
		}
	}

	// QsType dimensions read off the symbol's built-in parameters, when set.
	private static double Builtin(FamilySymbol symbol, BuiltInParameter parameter)
	{
		var p = symbol.get_Parameter(parameter);
		return p is null || p.StorageType != StorageType.Double || !p.HasValue ? 0 : Mm(p.AsDouble());
	}

	private static double Length(FamilySymbol symbol, IEnumerable<string> names)
	{
		foreach (var name in names)
		{
			foreach (var p in symbol.GetParameters(name))
			{
				// Only length or section-dimension parameters count, so a number parameter that
				// happens to share a name is ignored.
				if (p is not null && p.StorageType == StorageType.Double && p.HasValue
					&& Lengthy(p.Definition.GetDataType()) && p.AsDouble() > 0)
				{
					return Mm(p.AsDouble());
				}
			}
		}

		return 0;
	}

	private static bool Lengthy(ForgeTypeId spec) => spec == SpecTypeId.Length || spec == SpecTypeId.SectionDimension;

	// Names the parameter names a structural family type tends to use for a
	// dimension. Widths first, then depth/height.
	private static readonly string[] WidthNames = ["b", "Width", "Beam Width", "Column Width", "B", "กว้าง", "ความกว้าง"];
	private static readonly string[] DepthNames = ["h", "Depth", "Height", "Beam Depth", "Column Depth", "H", "ลึก", "ความลึก", "สูง"];
	private static readonly string[] LengthNames = ["Length", "L", "ยาว", "ความยาว"];
	private static readonly string[] ThicknessNames = ["Foundation Thickness", "Thickness", "Depth", "h", "H", "หนา", "ความหนา"];

	// The first types that did not read a full width and depth, named with all
	// of their numeric parameters — what to extend a type's name list with.
	public static List<string> LastUnread { get; } = [];

	public static string Describe(FamilySymbol symbol) => string.Join(", ",
		from Parameter p in symbol.Parameters where p.StorageType == StorageType.Double
		select $"{p.Definition.Name}={Mm(p.AsDouble()):0}[{p.Definition.GetDataType().TypeId}]");

	// The members already in the model — footings, columns and beams — with
	// their footprint.
	private static IReadOnlyList<QsExisting> Existing(Document document)
	{
		var list = new List<QsExisting>();
		foreach (var instance in new FilteredElementCollector(document)
			.OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>())
		{
			var category = instance.Category?.BuiltInCategory;
			if (category != BuiltInCategory.OST_StructuralColumns
				&& category != BuiltInCategory.OST_StructuralFraming
				&& category != BuiltInCategory.OST_StructuralFoundation)
			{
				continue;
			}

			var built = Built(instance);
			// Instances whose shape cannot be read (no bounding box, wrong location or not a beam)
			// are skipped.
			if (built is not { } shape)
			{
				continue;
			}

			var (kind, fx, fy, fz, x, y, z) = shape;
			var existing_plan = instance.get_BoundingBox(null);
			var existing = new QsExisting(kind, GlobalIds.Of(document, instance), fx, fy, fz, x, y, z)
			{
				// Only footings get a plan footprint, taken from the bounding box in millimetres.
				Plan = kind != QsKind.Footing || existing_plan is null ? null
					: (Mm(existing_plan.Min.X), Mm(existing_plan.Min.Y), Mm(existing_plan.Max.X), Mm(existing_plan.Max.Y))
			};
			list.Add(existing);
		}

		return list;
	}

	// What a member on the model is — its kind, both of its ends and their
	// elevations, in millimetres.
	public static (QsKind Kind, double FootX, double FootY, double FootZ, double X, double Y, double Z)? Built(FamilyInstance instance)
	{
		var box = instance.get_BoundingBox(null);
		if (box is null)
		{
			return null;
		}

		var top = Mm(box.Max.Z);
		var floor = Mm(box.Min.Z);
		switch (instance.Category?.BuiltInCategory)
		{
			case BuiltInCategory.OST_StructuralFoundation when instance.Location is LocationPoint foot:
				// A footing's both ends are the same point at the top of its box.
				return (QsKind.Footing, Mm(foot.Point.X), Mm(foot.Point.Y), top, Mm(foot.Point.X), Mm(foot.Point.Y), top);

			case BuiltInCategory.OST_StructuralColumns when instance.Location is LocationPoint column:
				// A column runs from the bottom of its box up to the top, both at its location
				// point.
				return (QsKind.Column, Mm(column.Point.X), Mm(column.Point.Y), floor, Mm(column.Point.X), Mm(column.Point.Y), top);

			case BuiltInCategory.OST_StructuralFraming
				when instance.Location is LocationCurve { Curve: Line line } && instance.StructuralType == Autodesk.Revit.DB.Structure.StructuralType.Beam:
				var beam = line.GetEndPoint(0);
				var other = line.GetEndPoint(1);
				// Both beam ends take the box top as elevation, not the curve's own Z values.
				return (QsKind.Beam, Mm(beam.X), Mm(beam.Y), top, Mm(other.X), Mm(other.Y), top);

			default:
				return null;
		}
	}
}
