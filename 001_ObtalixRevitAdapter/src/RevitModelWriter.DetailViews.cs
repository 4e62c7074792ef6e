using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// The views of the detail sheets (beam, column, slab, stair): find or make a part's view, set it
/// up, and keep datums and non-structural categories out of it.
/// </summary>
public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>Model categories a detail view keeps; every other model category is hidden.</summary>
    private static readonly HashSet<BuiltInCategory> StructureCategories =
    [
        BuiltInCategory.OST_Rebar, BuiltInCategory.OST_StructuralFraming, BuiltInCategory.OST_StructuralColumns,
        BuiltInCategory.OST_StructuralFoundation, BuiltInCategory.OST_Floors, BuiltInCategory.OST_Stairs,
    ];

    /// <summary>The view of one part of one partition of a sheet kind: found again by its managed
    /// record (the sheet's purpose, source partition|part), else made and tagged. A view found
    /// again has what the sheet drew in it deleted, so the pass can fill it anew.</summary>
    private T DetailPart<T>(string purpose, string partition, string part, Func<T> make) where T : View
    {
        var key = partition + "|" + part;
        var view = new FilteredElementCollector(_document).OfClass(typeof(T)).Cast<T>()
            .FirstOrDefault(v => !v.IsTemplate && ManagedElementStorage.Read(v) is { } r
                && r.Purpose == purpose && r.Source == key);
        if (view != null)
        {
            var leftovers = new FilteredElementCollector(_document).OwnedByView(view.Id).WhereElementIsNotElementType()
                .Where(e => e is TextNote or Dimension or FilledRegion or IndependentTag
                    || (e as CurveElement)?.CurveElementType == CurveElementType.DetailCurve
                    || RebarBendingDetail.IsBendingDetail(e))
                .Select(e => e.Id).ToList();
            if (leftovers.Count > 0) _document.Delete(leftovers);
            return view;
        }
        var made = make();
        ManagedElementStorage.Write(made, new ManagedElementRecord(KhElementIds.New(), made.UniqueId, purpose, null, key));
        return made;
    }

    /// <summary>Drops any view template, switches to the named view type when one is given, gives
    /// the view a name unique in the file, sets scale and fine detail, and writes the heading into
    /// the view description when one is given.</summary>
    private void DetailSetup(View view, string name, string? viewType, string? heading, int scale)
    {
        if (view.ViewTemplateId != ElementId.InvalidElementId)
            view.ViewTemplateId = ElementId.InvalidElementId;
        if (viewType != null && _document.GetElement(view.GetTypeId()) is ViewFamilyType current && current.Name != viewType)
        {
            try { view.ChangeTypeId(DetailViewType(viewType, current.ViewFamily)); }
            catch (Autodesk.Revit.Exceptions.ArgumentException e)
            { SheetNotes.Add($"view type of {view.Name}: {e.Message}"); }
        }
        if (view.Name != name)
        {
            var taken = new FilteredElementCollector(_document).OfClass(typeof(View)).Cast<View>()
                .Where(v => v.Id != view.Id).Select(v => v.Name).ToHashSet();
            var free = name;
            for (var n = 2; taken.Contains(free); n++) free = $"{name} ({n})";
            view.Name = free;
        }
        if (view is not View3D { IsPerspective: true }) view.Scale = scale;
        view.DetailLevel = ViewDetailLevel.Fine;
        if (heading != null) view.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(heading);
    }

    /// <summary>The family's view type of that name; else a duplicate of the family's most used
    /// type under the name, or that type itself when no name is given.</summary>
    private ElementId DetailViewType(string? name, ViewFamily family)
    {
        var types = new FilteredElementCollector(_document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .Where(t => t.ViewFamily == family).ToList();
        if (name != null && types.FirstOrDefault(t => t.Name == name) is { } named) return named.Id;
        var basis = types.OrderByDescending(t => new FilteredElementCollector(_document).OfClass(typeof(View)).Cast<View>()
                .Count(v => !v.IsTemplate && v.GetTypeId() == t.Id)).FirstOrDefault()
            ?? throw new InvalidOperationException($"ไฟล์นี้ไม่มีชนิดวิว {family}");
        return name == null ? basis.Id : basis.Duplicate(name).Id;
    }

    /// <summary>Grids and levels off in a drawing view, and the heads of other sections and
    /// elevations too unless <paramref name="keepHeads"/>: a view that keeps them has
    /// <see cref="ShowOnlyTheseHeads"/> choose its own afterwards.</summary>
    private void HideDatums(View view, bool keepHeads = false)
    {
        var hide = new List<BuiltInCategory> { BuiltInCategory.OST_Grids, BuiltInCategory.OST_Levels };
        if (!keepHeads) hide.Add(BuiltInCategory.OST_Viewers);
        foreach (var category in hide)
        {
            if (Category.GetCategory(_document, category) is { } c && view.CanCategoryBeHidden(c.Id))
                view.SetCategoryHidden(c.Id, true);
        }
    }

    /// <summary>Only the structure and its bars stay in the view: every other model category that
    /// can be hidden is hidden.</summary>
    private void OnlyStructure(View view)
    {
        foreach (Category c in _document.Settings.Categories)
        {
            if (c.CategoryType != CategoryType.Model || StructureCategories.Contains(c.BuiltInCategory)
                || !view.CanCategoryBeHidden(c.Id) || view.GetCategoryHidden(c.Id))
                continue;
            view.SetCategoryHidden(c.Id, true);
        }
    }

    /// <summary>The beam's cross section at x (mm along the beam), looking along the beam across
    /// <paramref name="deep"/> mm, with the beam's -Y as its right.</summary>
    private ViewSection CrossSection(Transform frame, double x, double deep, double B, double H)
    {
        XYZ origin = frame.OfPoint(new XYZ(Units.ToFeet(x), 0, Units.ToFeet(H / 2)));
        return Facing(right => ViewSection.CreateSection(_document, BeamViewType(BdPart.Sections, ViewFamily.Section),
            Box(origin, right, frame.BasisZ, B / 2 + 300, H / 2 + 300, deep, 0)), -frame.BasisY);
    }

    /// <summary>The beam's 3D view, in the beam 3D view type; the caller orients and crops it.</summary>
    private View3D IsoView(RevitBeamRebar.Read read) =>
        View3D.CreateIsometric(_document, BeamViewType(BdPart.Iso, ViewFamily.ThreeDimensional));

    /// <summary>An isometric 3D view looking along <paramref name="forward"/>, world Z kept up.</summary>
    private View3D IsometricView(XYZ forward)
    {
        var view = View3D.CreateIsometric(_document, DetailViewType(null, ViewFamily.ThreeDimensional));
        XYZ look = forward.Normalize();
        XYZ up = (XYZ.BasisZ - look * XYZ.BasisZ.DotProduct(look)).Normalize();
        view.SetOrientation(new ViewOrientation3D(XYZ.Zero - look * Units.ToFeet(20000), up, look));
        return view;
    }

    /// <summary>The extent of the structure in the model: the box around every structural column,
    /// beam, foundation and floor.</summary>
    private BoundingBoxXYZ ProjectArea()
    {
        var boxes = new FilteredElementCollector(_document).WhereElementIsNotElementType()
            .Where(e => e.Category?.BuiltInCategory is BuiltInCategory.OST_StructuralColumns or BuiltInCategory.OST_StructuralFraming
                or BuiltInCategory.OST_StructuralFoundation or BuiltInCategory.OST_Floors)
            .Select(e => e.get_BoundingBox(null)).OfType<BoundingBoxXYZ>().ToList();
        if (boxes.Count == 0) return new BoundingBoxXYZ { Min = XYZ.Zero, Max = XYZ.Zero };
        return new BoundingBoxXYZ
        {
            Min = new XYZ(boxes.Min(b => b.Min.X), boxes.Min(b => b.Min.Y), boxes.Min(b => b.Min.Z)),
            Max = new XYZ(boxes.Max(b => b.Max.X), boxes.Max(b => b.Max.Y), boxes.Max(b => b.Max.Z)),
        };
    }

    private static bool IsParameter(SchedulableField field, BuiltInParameter parameter) =>
        field.ParameterId == new ElementId(parameter);

    private static bool IsParameter(ScheduleField field, BuiltInParameter parameter) =>
        field.ParameterId == new ElementId(parameter);

    /// <summary>The weight field: the add-in's shared rebar weight parameter.</summary>
    private bool IsTotalWeight(SchedulableField field) =>
        _document.GetElement(field.ParameterId) is SharedParameterElement p && p.GuidValue == WeightGuid;

    /// <summary>What the beam sheet made: elements with its record, a schedule instance or a
    /// viewport through the schedule or view it shows.</summary>
    private bool BelongsToUs(Element element) => element switch
    {
        ScheduleSheetInstance s => BelongsToUs(s.ScheduleId),
        Viewport v => BelongsToUs(v.ViewId),
        _ => ManagedElementStorage.Read(element)?.Purpose == "beam-sheet-part",
    };

    private bool BelongsToUs(ElementId id) => _document.GetElement(id) is { } element && BelongsToUs(element);

    private bool WeOwnIt(Viewport viewport) => BelongsToUs(viewport);
}
