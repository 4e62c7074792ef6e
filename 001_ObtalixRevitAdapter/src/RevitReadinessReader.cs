using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;

using Obtalix.Core.Estimate.Readiness;

namespace Obtalix.Revit.Adapter;

// Reads what the estimate-readiness check needs from a project document: the
// elements of each estimable category grouped by type, with their quantity,
// level, demolition and design-option state, the loaded classification table
// and the linked models. No Revit type escapes; Obtalix.Core owns the rule.
public static class RevitReadinessReader
{
	private static readonly BuiltInParameter[] LevelParameters =
	{
		BuiltInParameter.FAMILY_HOST_LEVEL_PARAM, BuiltInParameter.WALL_BASE_CONSTRAINT,
		BuiltInParameter.ROOF_BASE_LEVEL_PARAM, BuiltInParameter.STAIRS_BASE_LEVEL_PARAM,
		BuiltInParameter.LEVEL_PARAM, BuiltInParameter.SCHEDULE_LEVEL_PARAM, BuiltInParameter.INSTANCE_REFERENCE_LEVEL_PARAM
	};

	public static ModelSnapshot Read(Document document)
	{
		ArgumentNullException.ThrowIfNull(document);

		var types = new List<ModelType>();
		// Categories whose key does not parse as a BuiltInCategory are skipped, so they add no
		// types to the snapshot.
		foreach (var estimable in Estimables.All)
		{
			if (!Enum.TryParse(estimable.Category, out BuiltInCategory category))
			{
				continue;
			}

			// Instances are grouped by type id so each type appears once with all of its instances
			// as members.
			var groups = new Dictionary<ElementId, List<ModelElement>>();
			foreach (var element in new FilteredElementCollector(document)
				.OfCategory(category)
				.WhereElementIsNotElementType())
			{
				var type = element.GetTypeId();
				// Instances with no type cannot be grouped, so they are left out of every count.
				if (type == ElementId.InvalidElementId)
				{
					continue;
				}

				if (!groups.TryGetValue(type, out var members))
				{
					groups[type] = members = [];
				}

				members.Add(new ModelElement(
					element.UniqueId,
					Quantity(element, estimable.Measure),
					HasLevel(document, element),
					element.DemolishedPhaseId != ElementId.InvalidElementId,
					element.DesignOption is not null and { IsPrimary: false }));
			}

			foreach (var (type, members) in groups)
			{
				if (document.GetElement(type) is not ElementType element)
				{
					continue; // The host referenced a type this document does not hold.
				}

				types.Add(new ModelType(
					estimable.Category,
					element.Category?.Name ?? estimable.NameTh,
					element.FamilyName,
					element.Name,
					element.get_Parameter(BuiltInParameter.UNIFORMAT_CODE)?.AsString() ?? string.Empty,
					members));
			}
		}

		// Table is null when no standard is loaded or its path is blank; entries is then empty.
		var (table, entries) = LoadedTable(document);

		// The names of the linked models.
		var links = new FilteredElementCollector(document)
			.OfClass(typeof(RevitLinkType))
			.Cast<RevitLinkType>()
			.Select(link => link.Name)
			.Distinct()
			.OrderBy(name => name, StringComparer.CurrentCulture)
			.ToList();

		return new ModelSnapshot(types, table, entries, links);
	}

	// The built-in category id a category key resolves to — null when the
	// key is not a Revit category.
	public static long? CategoryId(string name)
	{
		return Enum.TryParse(name, out BuiltInCategory category) ? (long)category : null;
	}

	// Every key the document's loaded classification standard recognises, read
	// off the model itself. Null when no standard is loaded.
	private static (string? Table, IReadOnlySet<string> Entries) LoadedTable(Document document)
	{
		var standard = AssemblyCodeTable.GetAssemblyCodeTable(document);
		if (standard is null)
		{
			return (null, new HashSet<string>());
		}

		// Keys are matched ordinally, so two codes that differ only in case are both kept.
		var entries = new HashSet<string>(StringComparer.Ordinal);
		foreach (var entry in standard.GetKeyBasedTreeEntries())
		{
			entries.Add(entry.Key);
		}

		string? table = null;
		try
		{
			table = standard.GetExternalResourceReferences().Values
				.FirstOrDefault()?.InSessionPath;
		}
		catch (Autodesk.Revit.Exceptions.ApplicationException) { }

		return (string.IsNullOrWhiteSpace(table) ? null : table, entries);
	}

	// The element's quantity in its category's unit.
	private static double Quantity(Element element, Measure measure) =>
		measure switch
		{
			Measure.Count => 1,
			Measure.Volume => UnitUtils.ConvertFromInternalUnits(
				Double(element, BuiltInParameter.HOST_VOLUME_COMPUTED),
				UnitTypeId.CubicMeters),
			Measure.Area => UnitUtils.ConvertFromInternalUnits(
				Double(element, BuiltInParameter.HOST_AREA_COMPUTED),
				UnitTypeId.SquareMeters),
			_ => UnitUtils.ConvertFromInternalUnits(
				element is Railing railing
					? railing.GetPath().Sum(curve => curve.Length)
					: Double(element, BuiltInParameter.CURVE_ELEM_LENGTH),
				UnitTypeId.Meters),
		};

	private static double Double(Element element, BuiltInParameter parameter)
	{
		Parameter? value = element.get_Parameter(parameter);
		// A missing or non-double parameter yields 0, so such an element contributes nothing to
		// the quantity.
		return value is null || value.StorageType != StorageType.Double
			? 0
			: value.AsDouble();
	}

	// Whether an element has a level: its own level, one of the level
	// parameters, a hosted element's host's level, or the level a slab edge
	// falls nearest.
	private static bool HasLevel(Document document, Element element)
	{
		if (element.LevelId != ElementId.InvalidElementId
			&& document.GetElement(element.LevelId) is Level)
		{
			return true;
		}

		foreach (var parameter in LevelParameters)
		{
			if (element.get_Parameter(parameter) is { StorageType: StorageType.ElementId } link
				&& document.GetElement(link.AsElementId()) is Level)
			{
				return true;
			}
		}

		// The host check skips an element hosted on itself, so the recursion cannot loop on that
		// case.
		if (element is FamilyInstance hosted && hosted.Host is { Id: var host } && host != element.Id
			&& HasLevel(document, hosted.Host))
		{
			return true;
		}

		// Only slab edges fall back to the nearest level; any other element with no level found
		// reports false.
		return element is SlabEdge && RevitScanReader.NearestLevel(document, element) is not null;
	}
}
