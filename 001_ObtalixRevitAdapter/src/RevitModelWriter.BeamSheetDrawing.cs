/*
 * Builds one beam's drawing sheet in a Revit document. It reads each bar once into BarInfo and
 * tags it, then draws a long elevation with grid bubbles, dimensions and bending details, one
 * cross-section view per section from the core library, a shaded and transparent 3D view, and a
 * cut-list schedule, and places them all on one sheet. Distances are millimetres in the beam's own
 * frame. The local helper P turns them into model points, and At pins Y to the beam's centre
 * plane. Range, Words, IsTie and SetOf sort bars using stored element data and instance comments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Drafting;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>Draws one beam's elevation, its sections, a shaded 3D view and its schedule, and places them together on one sheet.</summary>
    /// <param name="bars">This beam’s bars only.</param>
    private ViewSheet DrawBeamSheet(RevitBeamRebar.Read read, IReadOnlyList<Rebar> bars, string partition, IReadOnlyList<string> grids, string numberPrefix, int numberStart, FrPaper paper, Func<BmSet, (byte R, byte G, byte B)>? colour, DlLayout? layout)
    {
        // The layout is stored on the instance before any drawing, so the _dl?.Of("schedule")
        // lookup near the end sees this sheet's layout. Each call overwrites the value left by the
        // previous sheet.
        _dl = layout;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        BmLine line = read.Line;
        double H = line.H, B = line.B;
        IReadOnlyList<BmSupport> supports = line.Supports;
        // The beam's length is taken as the To end of the last support, so an empty support list
        // fails here.
        double length = supports[^1].To;
        DimensionType dims = RedDimensions();
        ElementId text = RedText();
        EnsureRebarWeight();
        // The model is regenerated before the bars' info is read, so the reads below see it after
        // the weight step.
        _document.Regenerate();
        // Info is computed once per bar and reused by the elevation, every section and the 3D
        // view.
        var info = bars.Select(bar => Info(bar, read)).ToList();
        foreach (BarInfo b in info) Tag(b.Bar, partition, Kg(b.Bar));
        Stage("bars read");
        BeamSlots(partition, paper);
        var placements = new List<(BdPart Part, string? Section, View View)>();

        // _fit holds per-view scale values by key; a missing key falls back to 40 here, to 20 for
        // sections and to 40 for the 3D view.
        int elevationHead = _fit.GetValueOrDefault("elevation", 40);
        // The box reaches 700 mm past each beam end, 150 mm beyond each side face, and from 600 mm
        // below to 400 mm above the beam.
        var elevation = BeamPart(partition, "Elevation",
            () => SectionBox(Units.ToFeet(-700), Units.ToFeet(length + 700), Units.ToFeet(-B / 2 - 150), Units.ToFeet(B / 2 + 150),
                Units.ToFeet(-600), Units.ToFeet(H + 400), $"{partition}-elevation"));
        BeamSetup(elevation, Obtalix.Core.Rebar.BeamSheet.ViewName(partition, BdPart.Elevation), BdPart.Elevation, elevationHead);
        // The crop grows with the scale so annotation fits on paper. At scale 40 with H = 600,
        // below = -1000 and above = 600 + 840 = 1440 mm. Axis lines start at -24×es and bubble
        // tops reach H + 19×es, both inside this range.
        double below = -25 * elevationHead, above = H + 21 * elevationHead;
        CropTo(elevation, [P(-400, 0, below), P(length + 400, 0, above), P(-400, -B / 2 - 150, below), P(length + 400, B / 2 + 150, above)]);
        HideDatums(elevation, true); OnlyStructure(elevation);
        foreach (Rebar bar in bars) bar.SetUnobscuredInView(elevation, true);
        int es = elevation.Scale;
        var axisLine = new LayerLineStyle("แบบขยาย_เส้นกริด", 90, 90, 90, 1, LayerDash.Dashed, 6, 2);
        // There is one grid axis per support, placed at the support's midpoint.
        var grid = supports.Select(s => (s.From + s.To) / 2).ToList();
        for (int g = 0; g < grid.Count; g++)
        {
            double x = grid[g], top = H + 12 * es;
            _document.Create.NewDetailCurve(elevation, Line.CreateBound(At(x, -24 * es), At(x, top))).LineStyle = LayerLineStyleOf(axisLine);
            double radius = 3.5 * es;
            Arc bubble = Arc.Create(At(x, top + radius), Units.ToFeet(radius), 0, 2 * Math.PI, elevation.RightDirection, elevation.UpDirection);
            _document.Create.NewDetailCurve(elevation, bubble).LineStyle = LayerLineStyleOf(new("แบบขยาย_เส้นบาง", 0, 0, 0, 1, LayerDash.Solid, 0, 0));
            // Names are matched to axes by index, and an axis with no name keeps an empty bubble.
            string? name = grids.ElementAtOrDefault(g);
            if (name != null)
                TextNote.Create(_document, elevation.Id, At(x, top + radius), name,
                    new TextNoteOptions(text) { HorizontalAlignment = HorizontalTextAlignment.Center, VerticalAlignment = VerticalTextAlignment.Middle });
        }
        // These short ticks exist only to give the dimension chain references. The chain line at
        // -19×es falls between their ends at -21×es and -17×es.
        var ticks = grid.Select(x => _document.Create.NewDetailCurve(elevation, Line.CreateBound(At(x, -21 * es), At(x, -17 * es)))).ToList();
        DimChain(elevation, [.. ticks.Select(l => l.GeometryCurve.Reference)], At(grid[0], -19 * es), At(grid[^1], -19 * es), dims);
        TieZones(elevation, info, At, -11 * es, dims);
        // Each core cut is snapped against the read bars before sections are built from it.
        var cuts = Obtalix.Core.Rebar.BeamSheet.Cuts(line).Select(cut => Snapped(cut, info)).ToList();
        Stage("elevation");
        TagMains(elevation, info, line, At, es);
        Stage("elevation tags");
        var (elevationTop, _) = Bends(elevation, info, read, line, es);
        // This stores the top of the bending details as paper millimetres from the crop's
        // mid-height. For example, with below -1000, above 1440 and es 40, a top of 1500 gives
        // (1500 - 220) / 40 = 32.
        _elevationTopMm = (elevationTop - (below + above) / 2) / es;
        Stage("bending details");
        UseTemplate(elevation, "elevation");
        placements.Add((BdPart.Elevation, null, elevation));

        IReadOnlyList<BdSection> sections = Obtalix.Core.Rebar.BeamSheet.Sections(cuts);
        string[] templates = ["section-end", "section-mid", "section-con"];
        foreach (BdSection section in sections)
        {
            // The index is capped at 2, so the third and later sections share the "section-con"
            // template and the "section:2" scale key. IndexOf finds the first section equal to
            // this one.
            int index = Math.Min(sections.ToList().IndexOf(section), 2);
            int head = _fit.GetValueOrDefault($"section:{index}", 20);
            BdCut cut = section.Cuts[0];
            // The view depth is at least 150 mm, widened to the largest spacing among the ties
            // crossing the cut. For example, spacings of 100 and 200 give 200.
            double deep = Math.Max(150, info.Where(b => b.Tie && Crosses(b, cut.X)).Select(b => b.Spacing).DefaultIfEmpty(150).Max());
            ViewSection view = BeamPart(partition, "Section|" + section.Name, () => CrossSection(read.Frame, cut.X, deep, B, H));
            BeamSetup(view, Obtalix.Core.Rebar.BeamSheet.ViewName(partition, BdPart.Sections, section.Name), BdPart.Sections, head);
            int scale = view.Scale;
            CropTo(view, [P(cut.X, B / 2 + 4 * scale, -6 * scale), P(cut.X, -B / 2 - 4 * scale, H + 4 * scale),
                P(cut.X + deep, B / 2 + 4 * scale, -6 * scale), P(cut.X + deep, -B / 2 - 4 * scale, H + 4 * scale)]);
            HideDatums(view, false); OnlyStructure(view);
            foreach (Rebar bar in bars) bar.SetUnobscuredInView(view, true);
            // The sign makes Across put +y on the view's right, whichever way the section faces.
            double right = view.RightDirection.DotProduct(-read.Frame.BasisY) >= 0 ? 1 : -1;
            XYZ Across(double y, double z) => P(cut.X, right * y, z);
            DimLine(view, Across(-B / 2, 0), Across(B / 2, 0), -view.UpDirection * Units.ToFeet(scale * 5), dims);
            DimLine(view, Across(-B / 2, 0), Across(-B / 2, H), -view.RightDirection * Units.ToFeet(scale * 5), dims);
            var mains = info.Where(b => !b.Tie && Crosses(b, cut.X)).ToList();
            var order = new List<BarInfo>();
            // Tags run from top to bottom: top extras, then other top bars, then the tie, then
            // bottom extras, then other bottom bars.
            order.AddRange(mains.Where(b => b.Top).OrderBy(b => Extra(b) ? 0 : 1));
            BarInfo? tie = info.FirstOrDefault(b => b.Tie && Crosses(b, cut.X));
            if (tie != null) order.Add(tie);
            order.AddRange(mains.Where(b => !b.Top).OrderBy(b => Extra(b) ? 0 : 1));
            ElementId? barTag = RebarTagType();
            if (barTag != null)
            {
                for (int i = 0; i < order.Count; i++)
                {
                    // Tags sit 6 scale units right of the face and are stacked at a 5-unit pitch
                    // centred on mid-height. For three tags at scale 20, the offsets are +100, 0
                    // and -100 mm from H/2.
                    XYZ at = Across(B / 2 + 6 * scale, H / 2 + ((order.Count - 1) / 2.0 - i) * 5 * scale);
                    try
                    {
                        ElementId type = barTag;
                        if (order[i].Tie && TieTagType() is { } tieTag) type = tieTag;
                        IndependentTag tag = TagBar(type, view, order[i].Bar, at);
                        tag.HasLeader = false;
                        tag.TagHeadPosition = at;
                    }
                    catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException)
                    {
                        // Only Revit argument and invalid-operation failures are caught. Each is
                        // noted in SheetNotes and the remaining tags still get placed.
                        SheetNotes.Add($"section tag {order[i].Bar.Id.Value}: {ex.Message}");
                    }
                }
            }
            view.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(section.Label);
            _codes[view.Id] = section.Code;
            UseTemplate(view, templates[index]);
            placements.Add((BdPart.Sections, section.Name, view));
        }
        // The elevation shows section heads only for the views made in this loop.
        ShowOnlyTheseHeads(elevation, placements.Where(m => m.Part == BdPart.Sections).Select(m => m.View).ToList());
        Stage("sections");

        View3D iso = BeamPart(partition, "Iso", () => IsoView(read));
        int isoHead = _fit.GetValueOrDefault("iso", 40);
        BeamSetup(iso, Obtalix.Core.Rebar.BeamSheet.ViewName(partition, BdPart.Iso), BdPart.Iso, isoHead);
        // These are the eight corners of a box 300 mm beyond the beam on every side, in model
        // coordinates. Their axis-aligned min and max give a section box that encloses the rotated
        // beam box.
        var corners = new[] { -300d, length + 300 }
            .SelectMany(x => new[] { -B / 2 - 300, B / 2 + 300 }, (x, y) => new { x, y })
            .SelectMany(xy => new[] { -300d, H + 300 }, (xy, z) => P(xy.x, xy.y, z))
            .ToList();
        iso.SetSectionBox(new BoundingBoxXYZ
        {
            Min = new XYZ(corners.Min(p => p.X), corners.Min(p => p.Y), corners.Min(p => p.Z)),
            Max = new XYZ(corners.Max(p => p.X), corners.Max(p => p.Y), corners.Max(p => p.Z))
        });
        HideDatums(iso, false);
        iso.IsSectionBoxActive = true;
        Category? sectionBox = Category.GetCategory(_document, BuiltInCategory.OST_SectionBox);
        if (sectionBox != null && iso.CanCategoryBeHidden(sectionBox.Id)) iso.SetCategoryHidden(sectionBox.Id, true);
        iso.DisplayStyle = DisplayStyle.ShadingWithEdges;
        XYZ forward = (read.Frame.BasisY + read.Frame.BasisX * 0.45 - XYZ.BasisZ * 0.55).Normalize();
        // Up is Z with its component along forward removed, so it is perpendicular to forward. The
        // forward direction mixes +Y, some +X and a downward part, so the beam is seen from above.
        XYZ up = (XYZ.BasisZ - forward * XYZ.BasisZ.DotProduct(forward)).Normalize();
        // The eye is placed 20 m back from the beam's centre along forward.
        iso.SetOrientation(new ViewOrientation3D(P(length / 2, 0, H / 2) - forward * Units.ToFeet(20000), up, forward));
        var seeThrough = new OverrideGraphicSettings().SetSurfaceTransparency(75);
        // Beams are drawn at 75% surface transparency, so the bars stay visible inside them.
        foreach (FamilyInstance beam in read.Beams) iso.SetElementOverrides(beam.Id, seeThrough);
        foreach (Rebar bar in bars) bar.SetUnobscuredInView(iso, true);
        if (colour != null) RevitBeamRebar.Paint(iso, info.Select(b => (b.Bar.Id, SetOf(b))), colour);
        CropTo(iso, corners, true);
        iso.Scale = isoHead;
        UseTemplate(iso, "iso");
        placements.Add((BdPart.Iso, null, iso));
        Stage("3D");

        ViewSchedule schedule = CutList(partition, "beam-sheet-part", Obtalix.Core.Rebar.BeamSheet.ViewName(partition, BdPart.Schedule));
        // The template is cleared so BeamSchedule can format the schedule; UseTemplate then
        // applies the named one.
        schedule.ViewTemplateId = ElementId.InvalidElementId;
        DlBlock? block = _dl?.Of("schedule");
        // The column budget is the layout block's width less 8. With no block the width is
        // unbounded.
        BeamSchedule(schedule, block != null ? block.W - 8 : double.MaxValue);
        UseTemplate(schedule, "schedule");
        ViewSheet sheet = PlaceBeamSheet(partition, placements, schedule, numberPrefix, numberStart, paper);
        Stage("schedule and sheet");
        return sheet;

        // Takes beam-frame millimetres, converts them to feet, then maps them through the beam
        // frame to model coordinates.
        XYZ P(double x, double y, double z) => read.Frame.OfPoint(new XYZ(Units.ToFeet(x), Units.ToFeet(y), Units.ToFeet(z)));

        XYZ At(double x, double z) => P(x, 0, z);

        void Stage(string step) => System.Diagnostics.Debug.WriteLine($"{step}: {clock.ElapsedMilliseconds} ms");

        // The elevation: a section along the beam, right along the beam's X and up its Z, so it
        // looks across the beam towards +Y; the box is given in feet of the beam frame.
        ViewSection SectionBox(double x0, double x1, double y0, double y1, double z0, double z1, string name)
        {
            // The box's depth axis is the negated beam Y, so the range y0..y1 becomes -y1..-y0,
            // which keeps Min below Max.
            ViewSection made = ViewSection.CreateSection(_document, BeamViewType(BdPart.Elevation, ViewFamily.Section), new BoundingBoxXYZ
            {
                Transform = SectionTransform(read.Frame.Origin, read.Frame.BasisX, read.Frame.BasisZ),
                Min = new XYZ(x0, z0, -y1),
                Max = new XYZ(x1, z1, -y0),
            });
            // The name is set only when no existing view has it, because Revit view names must be
            // unique. Otherwise the default name is kept.
            if (!new FilteredElementCollector(_document).OfClass(typeof(View)).Cast<View>().Any(v => v.Name == name))
                made.Name = name;
            return made;
        }
    }

    private static bool IsTie(Rebar bar)
    {
        // The stored side is '|'-separated, and its first field names the bar set.
        string? side = ManagedElementStorage.Read(bar)?.Side?.Split('|')[0];
        // A bar counts as a tie if its stored set is Ties or SpecialTies, or if its cleaned
        // comment starts with the prefix Words produces.
        return side is "Ties" or "SpecialTies" || Words(bar).StartsWith("ปลอก", StringComparison.Ordinal);
    }

    private static BmSet SetOf(BarInfo b)
    {
        string? side = ManagedElementStorage.Read(b.Bar)?.Side?.Split('|')[0];
        // A stored set name that parses as BmSet wins. Otherwise the set is inferred from the tie
        // flag, the comment words and Top.
        if (side != null && Enum.TryParse(side, out BmSet set)) return set;
        if (b.Tie) return BmSet.Ties;
        if (b.Words.Contains("เสริม", StringComparison.Ordinal)) return b.Top ? BmSet.TopExtra : BmSet.BottomExtra;
        return b.Top ? BmSet.Top : BmSet.Bottom;
    }

    /// <summary>
    /// Returns the bar's minimum and maximum X along the beam, its mid-height Z (all in
    /// millimetres), and row keys. Each key is a position's average Y over 5, rounded, so an
    /// average of 62 mm gives 12.
    /// </summary>
    private static (double, double, double, IReadOnlySet<long>) Range(Rebar bar, Transform frame)
    {
        Transform toBeam = frame.Inverse;
        var xs = new List<double>();
        var zs = new List<double>();
        var rows = new HashSet<long>();
        IList<Curve> first = bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 0);
        IList<Curve> second = bar.NumberOfBarPositions > 1 ? bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, 1) : first;
        // A shape-driven set whose positions 0 and 1 start at the same point returned curves
        // without each position's placement. In that case each position's transform is applied
        // here.
        bool untransformed = bar.NumberOfBarPositions > 1 && bar.IsRebarShapeDriven() && first.Count > 0 && second.Count > 0
            && first[0].GetEndPoint(0).IsAlmostEqualTo(second[0].GetEndPoint(0));
        for (int position = 0; position < bar.NumberOfBarPositions; position++)
        {
            if (!bar.DoesBarExistAtPosition(position)) continue;
            Transform move = untransformed ? bar.GetShapeDrivenAccessor().GetBarPositionTransform(position) : Transform.Identity;
            var ys = new List<double>();
            foreach (Curve curve in bar.GetCenterlineCurves(false, true, true, MultiplanarOption.IncludeOnlyPlanarCurves, position))
            {
                foreach (XYZ point in curve.Tessellate())
                {
                    XYZ local = toBeam.OfPoint(move.OfPoint(point));
                    xs.Add(Units.ToMillimetres(local.X));
                    zs.Add(Units.ToMillimetres(local.Z));
                    ys.Add(Units.ToMillimetres(local.Y));
                }
            }
            // A position with no tessellated points adds no row.
            if (ys.Count > 0) rows.Add((long)Math.Round(ys.Average() / 5));
        }
        // A bar with no points reports zeros for X and Z.
        return xs.Count == 0 ? (0d, 0d, 0d, rows) : (xs.Min(), xs.Max(), (zs.Min() + zs.Max()) / 2, rows);
    }

    private static string Words(Rebar bar)
    {
        string words = bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
        // The five-character "BM · " prefix is stripped before the comment is matched.
        if (words.StartsWith("BM · ", StringComparison.Ordinal)) words = words.Substring("BM".Length + 3);
        // The longer prefix is shortened to the short form, so IsTie's single prefix test matches
        // both spellings.
        return words.StartsWith("เหล็กปลอก", StringComparison.Ordinal) ? "ปลอก" + words.Substring("เหล็กปลอก".Length) : words;
    }
}
