// ============================================================================
// RevitRebarBom — extract a BOM from a Revit model, as pure BomBars.
//
//   Rebar and RebarInSystem are read position by position: each bar that
//   exists at a position becomes one BomBar, with its corners, its normal and
//   the total length of its centreline. Area and path reinforcement are
//   reached through their own system bars (GetRebarInSystemIds).
//
//   The bending detail is drawn into a drafting view the report owns, so a
//   re-run refills that view rather than adding another.
// ============================================================================
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;

namespace Obtalix.Revit.Adapter;

public static partial class RevitRebarBom
{
    // 1:10. The bending detail is dimensioned in centimetres while the model is
    // in millimetres, so the drawing is created at that scale and its
    // coordinates are scaled up to match.
    private const int Scale = 10;

    /// The host categories a bar can live in.
    public static readonly IReadOnlyList<(BuiltInCategory Category, string Label)> HostCategories =
    [
        (BuiltInCategory.OST_StructuralFoundation, "ฐานราก"),
        (BuiltInCategory.OST_StructuralColumns, "เสา"),
        (BuiltInCategory.OST_StructuralFraming, "คาน"),
        (BuiltInCategory.OST_Floors, "พื้น"),
        (BuiltInCategory.OST_Walls, "ผนัง"),
        (BuiltInCategory.OST_Stairs, "บันได"),
    ];

    /// One reading of the model. Notes hold the rebar that could not be read
    /// and the fabric sheets left out; Unsupported counts those fabric sheets,
    /// which are a separate material from bars and are not in the report.
    public sealed record Read(
        IReadOnlyList<BomBar> Bars,
        int Elements,
        int Unsupported,
        IReadOnlyList<string> Notes);

    public enum Scope { Model, Selection, Category }

    public static Read Collect(Document document, Scope scope,
        IReadOnlyCollection<ElementId> selected, IReadOnlyCollection<BuiltInCategory> categories)
    {
        var notes = new List<string>();
        var bars = new FilteredElementCollector(document)
            .WhereElementIsNotElementType()
            .WherePasses(new LogicalOrFilter(
                new ElementClassFilter(typeof(Rebar)),
                new ElementClassFilter(typeof(RebarInSystem))))
            .ToList();

        IEnumerable<Element> chosen;
        switch (scope)
        {
            case Scope.Selection:
                var picked = selected.Select(document.GetElement).OfType<Element>().ToList();
                var hosts = new HashSet<ElementId>(picked.Select(e => e.Id));
                foreach (var e in picked)
                {
                    if (e is AreaReinforcement ar)
                        foreach (var id in ar.GetRebarInSystemIds()) hosts.Add(id);
                    else if (e is PathReinforcement pr)
                        foreach (var id in pr.GetRebarInSystemIds()) hosts.Add(id);
                }
                // A bar is kept when it was picked itself or when its host was picked; the system
                // bars of picked area and path reinforcement were added to the set above so they
                // match by their own id.
                chosen = bars.Where(e => hosts.Contains(e.Id) || hosts.Contains(HostId(e)));
                break;
            case Scope.Category:
                var wanted = categories.Select(c => (long)c).ToHashSet();
                // Stairs bring their runs and landings along.
                if (wanted.Contains(-2000120L))
                {
                    // Stair runs and landings are separate host categories from the stair itself,
                    // so bars hosted in a run or landing would be missed without adding them here.
                    wanted.Add(-2000919L);
                    wanted.Add(-2000920L);
                }
                // Bars with no host, or a host without a category, never match a category and are
                // left out.
                chosen = bars.Where(e => document.GetElement(HostId(e))?.Category is { } c && wanted.Contains(c.Id.Value));
                break;
            default:
                chosen = bars;
                break;
        }

        var list = chosen.ToList();
        // Fabric sheets are only counted, never read into bars; the count becomes Unsupported and
        // a note.
        var fabric = new FilteredElementCollector(document).OfClass(typeof(FabricSheet)).GetElementCount();
        if (fabric > 0)
            notes.Add($"ตะแกรงสำเร็จ (Fabric Sheet) {fabric} ชิ้น ยังไม่นับในรายงาน");

        var read = new List<BomBar>();
        var hostInfo = new Dictionary<ElementId, (string Mark, string Type, string Work)>();
        foreach (var e in list)
        {
            // A bar that Revit fails to read is reported in the notes and skipped, so one bad
            // element does not stop the rest of the report.
            try { read.AddRange(Bars(document, e, hostInfo)); }
            catch (Autodesk.Revit.Exceptions.ApplicationException ex) { notes.Add($"อ่านเหล็ก {e.Id.Value} ไม่ได้: {ex.Message}"); }
        }
        // Elements counts the rebar elements chosen, including those that failed to read, not the
        // number of bars produced.
        return new Read(read, list.Count, fabric, notes);
    }

    /// The element a bar is hosted by, or none.
    private static ElementId HostId(Element e) => e switch
    {
        Rebar r => r.GetHostId(),
        RebarInSystem s => s.GetHostId(),
        _ => ElementId.InvalidElementId,
    };

    /// What the report says of a bar's host, in the order a BomBar takes it: its category, its
    /// type name, and its level; empty where there is no host.
    private static (string Mark, string Type, string Work) Host(Document document, ElementId id)
    {
        if (document.GetElement(id) is not { } host) return ("", "", "");
        return (host.Category?.Name ?? "", document.GetElement(host.GetTypeId())?.Name ?? host.Name,
            document.GetElement(host.LevelId)?.Name ?? "");
    }

    /// <summary>
    /// Rebar and RebarInSystem expose the same data through different members, so both are gathered
    /// into one tuple and the loop below reads only from it.
    /// </summary>
    static IEnumerable<BomBar> Bars(
        Document document, Element e, Dictionary<ElementId, (string Mark, string Type, string Work)> hosts)
    {
        (int Count, ElementId TypeId, ElementId ShapeId,
         Func<int, bool> Exists, Func<int, IList<Curve>> Path, Func<int, IList<Curve>> CenterPath,
         XYZ? Normal) system = e switch
        {
            Rebar r => (r.NumberOfBarPositions, r.GetTypeId(), r.GetShapeId(),
                r.DoesBarExistAtPosition, i => r.GetTransformedCenterlineCurves(false, false, true, MultiplanarOption.IncludeOnlyPlanarCurves, i),
                i => r.GetTransformedCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, i),
                r.IsRebarShapeDriven() ? r.GetShapeDrivenAccessor().Normal : null),
            RebarInSystem s => (s.NumberOfBarPositions, s.GetTypeId(), s.RebarShapeId,
                s.DoesBarExistAtPosition, i => s.GetTransformedCenterlineCurves(false, false, true, i),
                i => s.GetTransformedCenterlineCurves(false, false, false, i),
                s.Normal),
            _ => throw new InvalidOperationException(),
        };

        var type = document.GetElement(system.TypeId) as RebarBarType;
        // The type's name is kept alongside its material, so the report can
        // say both.
        string grade = type?.Name ?? "";
        // Without a bar type the diameter is 0 and the grade and material are empty rather than
        // failing the element.
        double diameter = type is null ? 0 : Units.ToMillimetres(type.BarNominalDiameter);
        string material = type?.get_Parameter(BuiltInParameter.MATERIAL_ID_PARAM)?.AsElementId() is { } mid
            && document.GetElement(mid) is Material m ? m.Name : "";

        string work = document.GetElement(system.ShapeId)?.Name ?? "";
        var markParameter = e.get_Parameter(BuiltInParameter.REBAR_NUMBER);
        string at = markParameter is null || !markParameter.HasValue
            ? ""
            : markParameter.AsString() ?? markParameter.AsValueString() ?? "";

        var parent = HostId(e);
        // Host details are looked up once per host and shared by every bar in it through the
        // dictionary passed in from Collect.
        if (!hosts.TryGetValue(parent, out var h)) hosts[parent] = h = Host(document, parent);
        // Bars in area or path systems are always measured at every position, as their lengths can
        // vary with the boundary.
        bool variable = e is Rebar { HasVariableLengthBars: true } or RebarInSystem;

        var bars = new List<BomBar>();
        List<BendingDraft.Pt>? corners = null;
        double? length = null;
        for (int i = 0; i < system.Count; i++)
        {
            // Positions where no bar exists are skipped, so Position values can have gaps.
            if (!system.Exists(i)) continue;
            // A bar of fixed length is one shape at distinct points, so its
            // length does not depend on the position — measure once and reuse.
            if (variable || corners is null)
            {
                corners = Corners(system.Path(i));
                var centre = system.CenterPath(i);
                // An empty centreline gives a null length rather than zero.
                length = centre.Count == 0 ? null : Units.ToMillimetres(centre.Sum(c => c.Length));
            }
            bars.Add(new BomBar(e.UniqueId, e.Id.Value, i, at, grade, material, diameter,
                work, corners, system.Normal is { } n ? new BendingDraft.Pt(n.X, n.Y, n.Z) : null,
                length, h.Mark, h.Type, parent.Value, h.Work, false));
        }
        // Lengths within 1 mm of each other count as one length, so the set is marked fixed and
        // every bar takes the first bar's legs; a null length counts as 0 here. For example 1200.4
        // and 1201.2 mm stay fixed, 1200 and 1202 mm become variable.
        if (bars.Count <= 1 || bars.Max(b => b.LengthMm.GetValueOrDefault())
                             - bars.Min(b => b.LengthMm.GetValueOrDefault()) <= 1)
            return bars.Select(b => b with { Variable = false, Legs = bars[0].Legs });
        return bars.Select(b => b with { Variable = true });
    }

    /// The corners of a bar: where its first straight leg starts, each bend
    /// between two straight legs, and where its last one ends. Arcs are skipped.
    static List<BendingDraft.Pt> Corners(IList<Curve> curves)
    {
        // Only straight legs count, so a bar made of arcs alone yields no corners.
        var lines = curves.OfType<Line>().ToList();
        var pts = new List<BendingDraft.Pt>();
        if (lines.Count == 0) return pts;
        pts.Add(Pt(lines[0].GetEndPoint(0)));
        for (int i = 1; i < lines.Count; i++)
            pts.Add(Pt(RevitBendingDraft.Corner(lines[i - 1], lines[i])));
        pts.Add(Pt(lines[^1].GetEndPoint(1)));
        return pts;
    }

    static BendingDraft.Pt Pt(XYZ p) => new(Units.ToMillimetres(p.X), Units.ToMillimetres(p.Y), Units.ToMillimetres(p.Z));

    /// A view the report owns, recognised again by the key its elements carry.
    public static ViewDrafting? ViewOf(Document document, string part)
        => new FilteredElementCollector(document)
            .OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
            .FirstOrDefault(v => ManagedElementStorage.Read(v) is { Purpose: "rebar-bom", Source: var s } && s == part);

    /// Draw the bending detail into a drafting view this report owns, keyed by
    /// `part`, so re-running replaces that view's content and adds nothing.
    public static ViewDrafting Draw(Document document, string part, string name, BendingDraft.Drawing drawing, string key)
    {
        // Drawing units are scaled by Scale before conversion to feet, so 1 drawing unit becomes
        // 10 mm in the model; y is negated nowhere, so drawing Y runs up.
        static XYZ P(double @or, double ox) => new(Units.ToFeet(@or * Scale), Units.ToFeet(ox * Scale), 0);

        var view = ViewOf(document, part);

        // Ours end to end: emptied and refilled every run, so a drawing that
        // changed can never leave its earlier self behind.
        if (view is not null)
        {
            var inside = new FilteredElementCollector(document, view.Id)
                .WhereElementIsNotElementType()
                .Where(e => e.OwnerViewId == view.Id)
                .Select(e => e.Id).ToList();
            if (inside.Count > 0) document.Delete(inside);
        }
        else
        {
            var drafting = new FilteredElementCollector(document)
                .OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
                .First(t => t.ViewFamily == ViewFamily.Drafting);
            view = ViewDrafting.Create(document, drafting.Id);
            // The record marks the view with purpose "rebar-bom" and the part, which is how ViewOf
            // finds it again on the next run.
            ManagedElementStorage.Write(view, new ManagedElementRecord(
                KhElementIds.New(), view.UniqueId, "rebar-bom", null, part, null));
        }
        view.Scale = Scale;
        if (view.Name != name)
        {
            // View names must be unique, so a taken name gets a counter: "BOM", then "BOM (2)",
            // "BOM (3)" and so on.
            var taken = new FilteredElementCollector(document)
                .OfClass(typeof(View)).Cast<View>().Where(v => v.Id != view.Id)
                .Select(v => v.Name).ToHashSet();
            var free = name; var n = 2;
            while (taken.Contains(free)) { free = $"{name} ({n})"; n++; }
            view.Name = free;
        }

        // The bars and the bold lines share one style.
        var rebar = RevitBendingDraft.Style(document, "Bending Bar(เหล็กตัด)", new Color(0, 0, 0), 5);
        var styles = new Dictionary<BendingDraft.Pen, GraphicsStyle>
        {
            [BendingDraft.Pen.Shape] = rebar,
            [BendingDraft.Pen.Mini] = rebar,
            [BendingDraft.Pen.Assembly] = RevitBendingDraft.Style(document, "Bending Assembly(เหล็กประกอบ)", new Color(0, 0, 0), 12),
            [BendingDraft.Pen.Faint] = RevitBendingDraft.Style(document, "Bending Faint(เหล็กจาง)", new Color(0xC8, 0xCE, 0xD4), 1),
            [BendingDraft.Pen.Concrete] = RevitBendingDraft.Style(document, "Bending Concrete(ขอบคอนกรีต)", new Color(0xA0, 0xA8, 0xB0), 1),
            [BendingDraft.Pen.Thin] = RevitBendingDraft.Style(document, "Bending Line(เส้นกรอบ)", new Color(40, 40, 40), 1),
        };
        // Each fill is a rectangular filled region.
        if (drawing.Fills.Count > 0)
        {
            var type = RevitBendingDraft.BandType(document);
            foreach (var filled in drawing.Fills)
            {
                var loop = new Autodesk.Revit.DB.CurveLoop();
                // Corners run clockwise from the top-left; Y is the top edge and the region
                // extends down by H.
                var corners = new[] { P(filled.X, filled.Y), P(filled.X + filled.W, filled.Y), P(filled.X + filled.W, filled.Y - filled.H), P(filled.X, filled.Y - filled.H) };
                for (int i = 0; i < 4; i++)
                    loop.Append(Line.CreateBound(corners[i], corners[(i + 1) % 4]));
                Autodesk.Revit.DB.FilledRegion.Create(document, type, view.Id, [loop]);
            }
        }
        // Lines too short for Revit are skipped; a line that belongs to a set
        // gets that set's own solid colour.
        var solid = Autodesk.Revit.DB.LinePatternElement.GetSolidPatternId();
        var setOverrides = new Dictionary<int, Autodesk.Revit.DB.OverrideGraphicSettings>();
        double shortest = document.Application.ShortCurveTolerance;
        foreach (var strike in drawing.Lines)
        {
            Autodesk.Revit.DB.XYZ a = P(strike.X1, strike.Y1), b = P(strike.X2, strike.Y2);
            // Revit rejects lines at or below the short curve tolerance, so they are dropped
            // instead of throwing.
            if (a.DistanceTo(b) <= shortest) continue;
            var detail = document.Create.NewDetailCurve(view, Line.CreateBound(a, b));
            detail.LineStyle = styles[strike.Pen];
            // A negative Set means the line belongs to no set and keeps its style's own colour.
            if (strike.Set >= 0)
            {
                // One override per set is built and reused so every line and bubble of a set
                // shares the same colour.
                if (!setOverrides.TryGetValue(strike.Set, out var painted))
                {
                    var (r, g, bl) = BendingDraft.Colour(strike.Set);
                    setOverrides[strike.Set] = painted = new Autodesk.Revit.DB.OverrideGraphicSettings()
                        .SetProjectionLineColor(new Autodesk.Revit.DB.Color(r, g, bl)).SetProjectionLineWeight(5).SetProjectionLinePatternId(solid);
                }
                view.SetElementOverrides(detail.Id, painted);
            }
        }
        foreach (var bubble in drawing.Bubbles)
        {
            // The radius is 23 mm in model units and is not multiplied by Scale like the
            // positions.
            double radius = Units.ToFeet(23);
            // Both halves of the circle: a single arc cannot close on itself.
            foreach (var (from, to) in new[] { (0.0, Math.PI), (Math.PI, 2 * Math.PI) })
            {
                var circle = document.Create.NewDetailCurve(view,
                    Arc.Create(P(bubble.X, bubble.Y), radius, from, to, XYZ.BasisX, XYZ.BasisY));
                circle.LineStyle = styles[BendingDraft.Pen.Thin];
                if (!setOverrides.TryGetValue(bubble.Set, out var painted))
                {
                    var (r, g, b) = BendingDraft.Colour(bubble.Set);
                    setOverrides[bubble.Set] = painted = new Autodesk.Revit.DB.OverrideGraphicSettings()
                        .SetProjectionLineColor(new Autodesk.Revit.DB.Color(r, g, b)).SetProjectionLineWeight(5).SetProjectionLinePatternId(solid);
                }
                view.SetElementOverrides(circle.Id, painted);
            }
        }

        var cut = RevitBendingDraft.TextType(document, false);
        var bold = RevitBendingDraft.TextType(document, true);
        foreach (var text in drawing.Texts)
        {
            ElementId kind = text.Bold ? bold : cut;
            var options = new TextNoteOptions(kind)
            {
                HorizontalAlignment = text.Align switch
                {
                    BendingDraft.Align.Left => HorizontalTextAlignment.Left,
                    BendingDraft.Align.Right => HorizontalTextAlignment.Right,
                    _ => HorizontalTextAlignment.Center,
                },
                VerticalAlignment = VerticalTextAlignment.Middle,
            };
            TextNote.Create(document, view.Id, P(text.X, text.Y), text.Words, options);
        }

        // The key is written last, after the view is fully drawn.
        if (ManagedElementStorage.Read(view) is { } story)
            ManagedElementStorage.Write(view, story with { Detail = "bom:" + key });
        return view;
    }
}
