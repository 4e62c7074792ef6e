/*
 * Finds the beam detail sheets for one line of beams and draws them. It picks the beams from a
 * kept sheet state, from the bars in a partition, or from a given beam list. RevitBeamRebar.Lines
 * groups those beams into lines. Read and Named then label each line's supports with the plan
 * grids found near them and gather the line's bars. Draw builds the sheet and stores the beam
 * UniqueIds alongside it, which Of later resolves back to beams.
 */
namespace Obtalix.Revit.App.Commands;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;

/// <summary>The beam detail sheets of one beam, drawn off its own bars — the
/// grids it spans, the bars of its rebar sets.</summary>
internal static class BeamDetailSheets
{
    public sealed record Held(RevitBeamRebar.Read Read, IReadOnlyList<string> Grids,
        IReadOnlyList<Rebar> Bars);

    /// <summary>The kept sheet state's beam detail sheets, off its first line.</summary>
    public static Held? Of(Document document, BdSheetState state)
    {
        // Ids that no longer resolve to a family instance are dropped; if none remain there is no
        // sheet.
        List<FamilyInstance> beams = state.Beams
            .Select(document.GetElement).OfType<FamilyInstance>().ToList();
        if (beams.Count == 0) return null;
        RevitBeamRebar.Read? read = RevitBeamRebar.Lines(beams).FirstOrDefault();
        return read == null ? null : Read(document, read);
    }

    /// <summary>The beam detail sheets of the beams that carry bars in this
    /// partition, off their first line.</summary>
    public static Held? ByPartition(Document document, string partition)
    {
        // Starts from every rebar whose partition parameter equals the given text, then keeps each
        // distinct host once, and only hosts that are structural beams.
        List<FamilyInstance> beams = new FilteredElementCollector(document)
            .OfClass(typeof(Rebar)).Cast<Rebar>()
            .Where(b => b.get_Parameter(BuiltInParameter.NUMBER_PARTITION_PARAM)?
                .AsString() == partition)
            .Select(b => b.GetHostId()).Distinct()
            .Select(document.GetElement).OfType<FamilyInstance>()
            .Where(f => f.StructuralType == StructuralType.Beam)
            .ToList();
        if (beams.Count == 0) return null;
        RevitBeamRebar.Read? read = RevitBeamRebar.Lines(beams).FirstOrDefault();
        return read == null ? null : Read(document, read);
    }

    /// <summary>
    /// Labels each support by its midpoint, so Grids holds one entry per support in support order.
    /// </summary>
    public static Held Read(Document document, RevitBeamRebar.Read read)
    {
        IReadOnlyList<Grid> grids = Grids(document);
        // Halfway between each support's From and To is the station tested against the crossing
        // grids.
        List<string?> under = read.Line.Supports.Select(s =>
            GridAt(read, (s.From + s.To) / 2, grids)).ToList();
        return new Held(read,
            Grids: under!,
            Bars: read.Beams.SelectMany(RevitBeamRebar.Owned).GroupBy(e => e.UniqueId).Select(g => g.First()).ToList());
    }

    /// <summary>Each line of beam as its own named sheet set, named by the
    /// grids it runs along and between. (held-read, name) pairs, each name
    /// made unique.</summary>
    public static IReadOnlyList<(Held Line, string Name)> Named(
        Document document, IEnumerable<FamilyInstance> beams)
    {
        // The grids are collected once and shared by every line in the loop.
        IReadOnlyList<Grid> grids = Grids(document);
        List<(Held, string)> lines = [];
        HashSet<string> used = new(StringComparer.Ordinal);
        foreach (RevitBeamRebar.Read read in RevitBeamRebar.Lines(beams.ToList()))
        {
            string? head = GridAlong(read, grids);
            List<string?> under = read.Line.Supports.Select(s =>
                GridAt(read, (s.From + s.To) / 2, grids)).ToList();
            string? from = under.FirstOrDefault(g => g != null);
            // The first and last supports that sit on a grid give the span's end names; when both
            // are the same grid, the end name is passed as null.
            string? to = under.LastOrDefault(g => g != null);
            string name = BeamSheet.LineName(
                read.Beams[0].Symbol.get_Parameter(BuiltInParameter.UNIFORMAT_CODE)?.AsString(),
                head, from, to == from ? null : to);
            string unique = name;
            // Duplicate names get a counter: a second "B1" becomes "B1 (2)", a third "B1 (3)".
            for (int n = 2; used.Contains(unique); n++) unique = $"{name} ({n})";
            used.Add(unique);
            lines.Add((new Held(read,
                Grids: under.OfType<string>().Distinct().ToList(),
                Bars: read.Beams.SelectMany(RevitBeamRebar.Owned).GroupBy(e => e.UniqueId).Select(g => g.First()).ToList()), unique));
        }
        return lines;
    }

    /// <summary>The sheet's bar schedule, off its set numbers.</summary>
    public static IReadOnlyList<FdBarNote> Notes(Document document, IEnumerable<Rebar> bars)
        => DetailList.BySide(FootingDetailSheets.Notes(document, bars));

    public static Autodesk.Revit.DB.ViewSheet Draw(Document document,
        Held line, string partition, DlLayout? layout, string prefix, int start, FrPaper? paper)
    {
        Obtalix.Revit.Adapter.RevitModelWriter writer = new(document);
        Autodesk.Revit.DB.ViewSheet sheet = writer.BeamSheet(line.Read, line.Bars, partition, line.Grids, prefix, start, paper, Colour, layout);
        // The kept state records the beams' UniqueIds, title, bar notes, layout name and drawing
        // time.
        writer.KeepBeamSheetState(sheet, new(line.Read.Beams.Select(b => b.UniqueId).ToList(),
            line.Read.Title, Notes(document, line.Bars), layout?.Name, DateTime.Now));
        return sheet;
    }

    /// <summary>A bar set's pencil colour — the same ink as the job's pictures.</summary>
    public static (byte R, byte G, byte B) Colour(BmSet set)
    {
        // Top and Bottom share the main ink, the two extra sets share the extra ink, and every
        // other set falls to the tie ink.
        System.Windows.Media.Color ink = set switch
        {
            BmSet.Top or BmSet.Bottom => Obtalix.Ui.BeamRebarPictures.Main,
            BmSet.TopExtra or BmSet.BottomExtra => Obtalix.Ui.BeamRebarPictures.Extra,
            BmSet.SpecialTies => Obtalix.Ui.BeamRebarPictures.Special,
            _ => Obtalix.Ui.BeamRebarPictures.Tie,
        };
        return (ink.R, ink.G, ink.B);
    }

    /// <summary>
    /// Only straight grids are kept, because GridAlong and GridAt cast each grid's curve to Line.
    /// </summary>
    public static IReadOnlyList<Grid> Grids(Document document) => new FilteredElementCollector(document)
        .OfClass(typeof(Grid)).Cast<Grid>().Where(g => g.Curve is Line).ToList();

    public static string? GridAlong(RevitBeamRebar.Read read, IReadOnlyList<Grid> grids)
    {
        XYZ u = read.Frame.BasisX, at = read.Frame.Origin;
        foreach (Grid grid in grids)
        {
            Line line = (Line)grid.Curve;
            XYZ d = line.Direction;
            // A grid counts as running with the beam only if the plan dot product of their
            // directions is within 0.001 of ±1.
            if (Math.Abs(Math.Abs(d.X * u.X + d.Y * u.Y) - 1) > 1e-3) continue; // the beam's own run
            XYZ off = line.Origin;
            XYZ rel = new(at.X - off.X, at.Y - off.Y, 0);
            // Plan offset of the beam frame's origin from the grid line, converted from feet to
            // mm, must be under 300 mm; 0.5 ft is 152.4 mm, which matches. The first match wins.
            if ((rel - new XYZ(d.X, d.Y, 0) * rel.DotProduct(new(d.X, d.Y, 0))).GetLength()
                * 304.8 < 300) // on the grid's line
                return grid.Name;
        }
        return null;
    }

    /// <summary>The grid a beam-length station sits on, off the grids that
    /// cross the beam's own run.</summary>
    public static string? GridAt(RevitBeamRebar.Read read, double xMm,
        IReadOnlyList<Grid> grids)
    {
        XYZ u = read.Frame.BasisX;
        // The station is converted from mm to feet and placed along the frame's X axis; 4500 mm
        // becomes about 14.76 ft.
        XYZ point = read.Frame.OfPoint(new XYZ(xMm / 304.8, 0, 0));
        foreach (Grid grid in grids)
        {
            Line line = (Line)grid.Curve;
            XYZ d = line.Direction;
            // Grids within 60° of the beam's run (|cos| above 0.5) are skipped as not crossing it.
            if (Math.Abs(d.X * u.X + d.Y * u.Y) > 0.5) continue;
            // The unbound line is built at the point's height, so the distance is measured in
            // plan; under 300 mm matches.
            Curve c = Line.CreateUnbound(new XYZ(line.Origin.X, line.Origin.Y,
                point.Z), new XYZ(d.X, d.Y, 0));
            if (c.Distance(point) * 304.8 < 300) return grid.Name;
        }
        return null;
    }
}
