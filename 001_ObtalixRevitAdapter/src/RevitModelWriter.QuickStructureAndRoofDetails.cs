/*
 * Checks built quick-structure members and analytical nodes against a plan, loads the
 * quick-structure families, writes bend-table figures onto rebar bar types, and drafts roof
 * framing details. CheckQuickStructure pairs LastMade entries with plan members by key. ReadBack
 * reads each instance's shape and analytical axis, Nodes gathers node positions and connection
 * status, and QsCheck.Run receives all three. RoofDetailViews resets DetailFills and
 * DetailFillsRefused, then takes each drawing's view from DetailView, which empties and reuses the
 * view tagged for that drawing or creates a freshly named one. It then draws fills, lines,
 * dimensions and labels in that order. DetailFills is static, so it reports the most recent run
 * from any writer.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.QuickStructure;
using Obtalix.Core.RoofStructure;
using Obtalix.Core.Rebar;
using Obtalix.Core.Setup;
using RevitView = Autodesk.Revit.DB.View;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    // ---- Quick structure ------------------------------------------------------
    // A read, not a write: the members made last run and the analytical nodes of the document
    // are read back and checked against the plan.
    public static QsCheckResult CheckQuickStructure(Document document, QsPlan plan, out string nodesSeen)
    {
        // The method is static, so a writer is built over the document; ReadBack and Nodes read
        // through its _document.
        var writer = new RevitModelWriter(document);
        AnalyticalToPhysicalAssociationManager? associations
            = AnalyticalToPhysicalAssociationManager.GetAnalyticalToPhysicalAssociationManager(document);
        // ToDictionary throws when two planned members share a key.
        Dictionary<string, QsMember> keys = plan.ToMake.ToDictionary(m => m.Key);
        // Only LastMade entries whose Draft key is in this plan and whose Sheet id still resolves
        // to a FamilyInstance are kept; deleted or unrelated elements drop out silently.
        List<(QsMember, FamilyInstance)> made = LastMade
            .Where(x => keys.ContainsKey(x.Draft) && document.GetElement(x.Sheet) is FamilyInstance)
            .Select(x => (keys[x.Draft], (FamilyInstance)document.GetElement(x.Sheet))).ToList();
        // nodesSeen is filled by Nodes with a per-type element count and handed back to the caller
        // alongside the check result.
        IReadOnlyList<QsBuiltNode> nodes = writer.Nodes(out nodesSeen);
        return QsCheck.Run(plan, writer.ReadBack(made, associations), nodes);
    }

    /// <summary>
    /// Returns just the names whose LoadAddinFamily call gave a family, so an empty list means none
    /// of the three loaded.
    /// </summary>
    public IReadOnlyList<string> LoadQuickStructureFamilies()
        => new[] { "Footing(ฐานราก)", "Column(เสา)", "Beam(คาน)" }
            .Where(name => LoadAddinFamily(name) is not null).ToList();

    private IReadOnlyList<QsBuilt> ReadBack(
        IEnumerable<(QsMember member, FamilyInstance made)> made,
        AnalyticalToPhysicalAssociationManager associations)
    {
        var built = new List<QsBuilt>();
        foreach ((QsMember member, FamilyInstance instance) in made)
        {
            // An instance whose shape RevitQuickStructureReader cannot read is left out of the
            // result entirely.
            if (RevitQuickStructureReader.Built(instance) is not { } shape) { continue; }
            (QsKind kind, double bx, double by, double tx, double ty, double width, double depth) = shape;
            (double x1, double y1, double z1, double x2, double y2, double z2)? axis = null;
            // The axis stays null unless the associated analytical element is an AnalyticalMember
            // with a single curve; its two end points are converted from feet to millimetres.
            ElementId? associated = associations.GetAssociatedElementId(instance.Id);
            if (associated is not null && _document.GetElement(associated)
                    is AnalyticalMember member1d && member1d.IsSingleCurve())
            {
                XYZ a = member1d.GetCurve().GetEndPoint(0), z = member1d.GetCurve().GetEndPoint(1);
                axis = (Units.ToMillimetres(a.X), Units.ToMillimetres(a.Y), Units.ToMillimetres(a.Z),
                    Units.ToMillimetres(z.X), Units.ToMillimetres(z.Y), Units.ToMillimetres(z.Z));
            }
            built.Add(new QsBuilt(member.Key, kind, bx, by, tx, ty, width, depth, axis));
        }
        return built;
    }

    private IReadOnlyList<QsBuiltNode> Nodes(out string seen)
    {
        // Every analytical-node instance in the document, element types excluded.
        IList<Element>? elements = new FilteredElementCollector(_document)
            .OfCategory(BuiltInCategory.OST_AnalyticalNodes).WhereElementIsNotElementType().ToElements();
        // For three reference points this reads "3 element(s) in Analytical Nodes:
        // ReferencePoint×3".
        seen = $"{elements.Count} element(s) in Analytical Nodes: "
            + string.Join(", ", elements.GroupBy(e => e.GetType().Name).Select(g => $"{g.Key}×{g.Count()}"));
        var nodes = new List<QsBuiltNode>();
        foreach (Element element in elements)
        {
            // A ReferencePoint gives its Position, anything else its LocationPoint; an element
            // with neither is skipped.
            XYZ? where = ((element as ReferencePoint)?.Position) ?? ((element.Location as LocationPoint)?.Point);
            if (where is null) { continue; }
            // Connection status is read only for reference points, so every other node comes out
            // as not connected because null never equals Connected.
            AnalyticalNodeData? data = (element as ReferencePoint) is { } point
                ? AnalyticalNodeData.GetAnalyticalNodeData(point) : null;
            nodes.Add(new QsBuiltNode(Units.ToMillimetres(where.X), Units.ToMillimetres(where.Y),
                Units.ToMillimetres(where.Z), data?.GetConnectionStatus()
                    == AnalyticalNodeConnectionStatus.Connected));
        }
        return nodes;
    }

    // ---- Rebar bend standards -------------------------------------------------
    // The bend table's figures as each bar type's three built-in diameters and its end hooks'
    // tangent length.
    public IReadOnlyList<string> ApplyBends(RebarBendTable table, IEnumerable<string>? only = null)
    {
        // A null filter means every bar type; names are matched ignoring case.
        HashSet<string>? only2 = only is null ? null : only.ToHashSet(StringComparer.OrdinalIgnoreCase);
        var changed = new List<string>();
        List<RebarHookType> hooks = new FilteredElementCollector(_document).OfClass(typeof(RebarHookType))
            .Cast<RebarHookType>().ToList();
        foreach (RebarBarType type in new FilteredElementCollector(_document).OfClass(typeof(RebarBarType))
                     .Cast<RebarBarType>())
        {
            if (only2 is not null && !only2.Contains(type.Name)) { continue; }
            // Nominal diameter in millimetres rounded to two places; a zero or negative result
            // skips the type.
            double bar = Math.Round(Units.ToMillimetres(type.BarNominalDiameter), 2);
            if (bar <= 0) { continue; }
            BendRow? row = table.Row(type.Name);
            double main = row?.D ?? bar;                 // the table's diameter, else the bar type's own
            // The standard and hook bend diameters both take MainD of the chosen diameter, while
            // stirrup ties take TieD.
            type.StandardBendDiameter = Units.ToFeet(table.MainD(main));
            type.StandardHookBendDiameter = Units.ToFeet(table.MainD(main));
            type.StirrupTieBendDiameter = Units.ToFeet(table.TieD(main));
            foreach (RebarHookType hook in hooks)
            {
                // Only hooks this bar type permits get a tangent length.
                if (!type.GetHookPermission(hook.Id)) { continue; }
                // Hook angle converted from radians to whole degrees, so π/2 becomes 90; a zero
                // angle is skipped.
                double angle = Math.Round(hook.HookAngle * 180 / Math.PI);
                if (angle <= 0) { continue; }
                // Stirrup/tie hooks ask the table for its tie tangent length.
                bool tie = hook.Style == RebarStyle.StirrupTie;
                // A hook that throws ArgumentException is left as it was, and the bar type is
                // still reported as changed.
                try
                {
                    type.SetAutoCalcHookLengths(hook.Id, false);
                    type.SetHookTangentLength(hook.Id, Units.ToFeet(table.TangentLength(main, angle, tie)));
                }
                catch (Autodesk.Revit.Exceptions.ArgumentException) { }
            }
            // Each type that passed the name and diameter checks is listed, whether or not all its
            // hooks took.
            changed.Add(type.Name);
        }
        return changed;
    }

    // ---- Roof framing details -------------------------------------------------

    /// <summary>The filled regions made by the last drafting run.</summary>
    public static int DetailFills { get; private set; }

    // Drafting views, one per drawing; an existing view for the same drawing is emptied and reused.
    public IReadOnlyList<RevitView> RoofDetailViews(IReadOnlyList<RsDrawing> drawings)
    {
        // Both fill counters are cleared at the start of every call, so they describe this run
        // alone.
        DetailFills = 0;
        DetailFillsRefused.Clear();
        var views = new List<RevitView>();
        foreach (RsDrawing drawing in drawings)
        {
            RevitView view = DetailView(drawing);
            view.Scale = drawing.Scale;
            // Each ink maps to the line style of its detail layer; lines pick their style here by
            // their Ink.
            Dictionary<RsInk, GraphicsStyle> styles = new()
            {
                [RsInk.Edge] = LayerLineStyleOf(DetailEdge),
                [RsInk.Thin] = LayerLineStyleOf(DetailThin),
                [RsInk.Hidden] = LayerLineStyleOf(DetailHidden),
                [RsInk.Centre] = LayerLineStyleOf(DetailCentre),
            };
            // One filled region from the loops; a refusal is recorded only when a single loop was tried.
            bool Fill(IList<CurveLoop> loops)
            {
                try
                {
                    FilledRegion.Create(_document, LayerFillOf(DetailCut), view.Id, loops)
                        .SetLineStyleId(styles[RsInk.Thin].Id);
                    // Counted only after the region is created and styled.
                    DetailFills++;
                    return true;
                }
                catch (Exception refusal) when (refusal is Autodesk.Revit.Exceptions.ArgumentException
                    or Autodesk.Revit.Exceptions.InvalidOperationException)
                {
                    // A refused multi-loop set is not recorded because its loops are retried one
                    // by one below.
                    if (loops.Count == 1) { DetailFillsRefused.Add(refusal.Message); }
                    return false;
                }
            }
            // Spans shorter than the application's short-curve tolerance are not drawn.
            double tol = _document.Application.ShortCurveTolerance;
            foreach (RsDrawFill fill in drawing.Fills)
            {
                List<CurveLoop> loops = fill.Loops.Select(loop =>
                {
                    var pts = loop.Select(Z).ToList();
                    var boundary = new List<Curve>();
                    // The modulo closes each loop: four points give four sides, the last running
                    // from pts[3] back to pts[0].
                    boundary.AddRange(pts.Select((p, i) => (Curve)Line.CreateBound(p, pts[(i + 1) % pts.Count])));
                    return CurveLoop.Create(boundary);
                }).ToList();
                if (Fill(loops)) { continue; }
                // Refused as a whole: each loop as its own region; what still refuses is inked as
                // detail curves in the thin style.
                foreach (CurveLoop loop in loops)
                {
                    if (Fill([loop])) { continue; }
                    // Sides shorter than the tolerance are left out when inking a refused loop.
                    foreach (Curve side in loop.Where(s => s.Length >= tol))
                    {
                        ((DetailCurve)_document.Create.NewDetailCurve(view, side)).LineStyle
                            = styles[RsInk.Thin];
                    }
                }
            }
            foreach (RsDrawLine line in drawing.Lines)
            {
                var pts = line.Points.Select(Z).ToList();
                // Repeating the first point lets Zip yield the closing span, so three points give
                // three spans.
                if (line.Closed) { pts.Add(pts[0]); }
                foreach ((XYZ from, XYZ to) in pts.Zip(pts.Skip(1)))
                {
                    if (from.DistanceTo(to) < tol) { continue; }  // a degenerate span is dropped
                    ((DetailCurve)_document.Create.NewDetailCurve(view, Line.CreateBound(from, to)))
                        .LineStyle = styles[line.Ink];
                }
            }
            foreach (RsDrawDim dim in drawing.Dims)
            {
                XYZ from = Z(dim.A), to = Z(dim.B);
                // A dimension shorter than four tolerances is skipped.
                if (from.DistanceTo(to) < tol * 4) { continue; }
                XYZ along = (to - from).Normalize();
                // The direction of measurement turned a quarter turn counter-clockwise in the view
                // plane.
                XYZ sideway = new(-along.Y, along.X, 0);
                XYZ offset = sideway * Units.ToFeet(dim.Offset);
                // The witness stub is 2 mm times the scale, so 40 mm at scale 20; it lies on the
                // offset's side, with a zero offset treated as positive.
                XYZ snap = sideway * Units.ToFeet(2 * drawing.Scale) * Math.Sign(dim.Offset == 0 ? 1 : dim.Offset);
                // The two short curves from Invisible end on the dimension line and are passed to
                // Measure as its two ends.
                DetailCurve fa = Invisible(view, from + offset - snap, from + offset);
                DetailCurve fb = Invisible(view, to + offset - snap, to + offset);
                Measure(view, fa, fb, Line.CreateBound(from + offset, to + offset));
            }
            foreach (RsDrawLabel label in drawing.Labels)
            {
                // Titles use the heading text type and other labels the detail type.
                var options = new TextNoteOptions(RevitStandards.TextType(_document,
                        label.Title ? TextRole.Heading : TextRole.Detail, label.Title))
                {
                    HorizontalAlignment = label.At is not null && label.At.Value.X > label.Text.X
                        ? HorizontalTextAlignment.Center : HorizontalTextAlignment.Left,
                    VerticalAlignment = VerticalTextAlignment.Bottom,
                };
                TextNote note = TextNote.Create(_document, view.Id, Z(label.Text), label.Label, options);
                if (label.At is not null) // an off-line note leaders to the line it names
                {
                    // A target to the right gets the left arc leader, otherwise the right one,
                    // ending at the target point.
                    note.AddLeader(label.At.Value.X > label.Text.X ? TextNoteLeaderTypes.TNLT_ARC_L
                        : TextNoteLeaderTypes.TNLT_ARC_R).End = Z(label.At.Value);
                }
            }
            views.Add(view);
        }
        return views;

        // A drawing point, in millimetres across and up the drafting view, as a view point.
        static XYZ Z((double X, double Y) point) => new(Units.ToFeet(point.X), Units.ToFeet(point.Y), 0);
    }

    /// <summary>
    /// Gives the drafting view for a drawing, keyed by its name through the record stored on the
    /// view.
    /// </summary>
    private RevitView DetailView(RsDrawing drawing)
    {
        const string purpose = "roof-detail-view";
        string sheet = drawing.Name;
        // A view matches when its stored record has this purpose and its Source equals the drawing
        // name.
        if (new FilteredElementCollector(_document).OfClass(typeof(ViewDrafting)).Cast<ViewDrafting>()
                .FirstOrDefault(v => ManagedElementStorage.Read(v) is { Purpose: purpose } record && record.Source == sheet)
            is { } existing)
        {
            // Everything owned by a reused view is deleted, so redrawing does not pile a second
            // copy onto the old one.
            List<ElementId> owned = new FilteredElementCollector(_document).OwnedByView(existing.Id)
                .WhereElementIsNotElementType().Select(e => e.Id).ToList();
            if (owned.Count > 0) { _document.Delete(owned); }
            return existing;
        }
        // Throws InvalidOperationException when the document has no drafting view family type.
        ViewFamilyType type = new FilteredElementCollector(_document).OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>().FirstOrDefault(t => t.ViewFamily == ViewFamily.Drafting)
            ?? throw new InvalidOperationException("ไฟล์นี้ไม่มีชนิดวิว Drafting");
        var view = ViewDrafting.Create(_document, type.Id);
        HashSet<string> taken = new FilteredElementCollector(_document).OfClass(typeof(RevitView))
            .Cast<RevitView>().Select(v => v.Name).ToHashSet();
        string baseName = "LORRIVAN_" + drawing.Name, name = baseName;
        // Name clashes get a counter: "LORRIVAN_A", then "LORRIVAN_A (2)", "LORRIVAN_A (3)" and so on.
        for (int n = 2; taken.Contains(name); n++) { name = $"{baseName} ({n})"; }
        view.Name = name;
        // The record tags the new view with the purpose and drawing name, which is what the lookup
        // above finds on the next run.
        ManagedElementStorage.Write(view, new ManagedElementRecord(
            KhElementIds.New(), view.UniqueId, purpose, null, sheet, null));
        return view;
    }
}
