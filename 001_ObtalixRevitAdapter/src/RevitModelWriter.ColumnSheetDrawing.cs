using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using ColumnSheet = Obtalix.Core.Rebar.ColumnSheet;
using CdPart = Obtalix.Core.Rebar.CdPart;
using CdCut = Obtalix.Core.Rebar.CdCut;
using FrPaper = Obtalix.Core.Rebar.FrPaper;
using FrSlot = Obtalix.Core.Rebar.FrSlot;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : Obtalix.Core.Abstractions.IModelWriter
{
    /// Column rebar sheet: tags the bars, then draws the elevation, one section
    /// per tie-zone cut, the isometric and the cut list, and places them on one
    /// sheet through PlaceColumnSheet.
    Autodesk.Revit.DB.ViewSheet? DrawColumnSheet(
        System.Collections.Generic.IReadOnlyList<RevitColumnRebar.Read> stack,
        System.Collections.Generic.IReadOnlyList<Autodesk.Revit.DB.Structure.Rebar> bars,
        string partition, string numberPrefix, int numberStart, FrPaper paper,
        Obtalix.Core.Rebar.DlLayout? layout = null)
    {
        _dl = layout;
        var src = stack[0];
        var frame = _column = src.Frame;                // axis on every stack floor
        var B = src.Shape.B; var H = src.Shape.H;// design dims for the strips
        var red = RedDimensions();
        EnsureRebarWeight();
        _document.Regenerate();
        var placed = bars.Select(b => (bar: b, bot: RebarHoopLocation.BottomOf(b), top: RebarHoopLocation.TopOf(b), words: ColumnWords(b), tie: RebarHoopLocation.IsIndividualTie(b))).ToList();
        foreach (var p in placed) Tag(p.bar, partition, Kg(p.bar));

        double overallBot, overallTop, high, low;
        // With no bars the range falls back to zero up to the summed floor heights.
        if (placed.Count > 0)
        { overallBot = placed.Min(b => b.bot); overallTop = placed.Max(b => b.top); high = overallTop; low = overallBot; }
        else { overallBot = 0; overallTop = stack.Sum(c => c.Shape.Height); high = overallTop; low = 0; }
        // Each floor's top is its origin height plus its shape height; the stack's highest top
        // wins.
        var frameTop = stack.Max(c => ZOf(c.Frame.Origin) + c.Shape.Height);
        // The range always takes in the level-0 base and the top of the highest stack floor, so
        // bars that stop short of the frame still leave the full column in view.
        overallBot = Math.Min(low, 0); overallTop = Math.Max(high, frameTop);
        high = overallTop; low = overallBot;

        // --- elevation (section view: scoped dims/tags live only here) ---
        var sheetParts = new List<(CdPart part, string? name, View view)>();
        var scale = _fit.GetValueOrDefault("elevation", 50);
        var elev = DetailPart("column-sheet-part", partition, "Elevation", () =>
            DetailFace.NewSection(_document, frame.Origin, frame.BasisZ, frame.BasisY, ProjectArea(),
                $"{partition} ELEVATION", Obtalix.Core.Rebar.ColumnSheet.ViewType(CdPart.Elevation)));
        DetailSetup(elev, Obtalix.Core.Rebar.ColumnSheet.ViewName(partition, CdPart.Elevation, null), Obtalix.Core.Rebar.ColumnSheet.ViewType(CdPart.Elevation),
            Obtalix.Core.Rebar.ColumnSheet.Heading(CdPart.Elevation, null, null), scale);
        var es = elev.Scale; // view scale: paper mm -> model mm below
        // Paper margins are multiplied by the view scale into model mm: at 1:50 the 14 mm left
        // margin is 700 mm of model, leaving room for the story dimensions and the labels on the
        // right.
        CropTo(elev, new[] { Pt(-B / 2 - 14 * es, -H / 2 - 150, overallBot - 6 * es), Pt(B / 2 + 22 * es, H / 2 + 150, overallTop + 6 * es) });
        HideDatums(elev, true); OnlyStructure(elev);
        foreach (var b in bars) b.SetUnobscuredInView(elev, true);

        var right = elev.RightDirection.DotProduct(frame.BasisX) >= 0 ? 1.0 : -1.0;
        // story heights dimensioned along the left face
        foreach (var c in stack)
        {
            var z = ZOf(c.Frame.Origin);
            // Dimension offset is 8 paper mm times the scale, to the left of the left face, clear
            // of the bars.
            DimLine(elev, Pt(-B / 2, z), Pt(-B / 2, z + c.Shape.Height), -elev.RightDirection * Units.ToFeet(8 * es), red);
        }
        var redText = RedText();
        var gi = 0;                                                   // main-bar labels stacked downward
        foreach (var g in MainGroups(placed.Where(p => !p.tie).Select(p => p.bar)))
            Label(elev, Pt(B / 2 + 10 * es, overallTop - (4 + gi++ * 4.5) * es), g.bars, redText, Pt(0, overallTop - 2 * es));
        // Ties in the footing zone get no elevation label.
        foreach (var p in placed.Where(p => p.tie && ZoneOf(p.words) != "ฐาน")) // ties outside the footing zone
            Label(elev, Pt(B / 2 + 10 * es, (p.bot + p.top) / 2), TieWords(p.bar, p.words), redText, Pt((B / 2), (p.bot + p.top) / 2));
        UseTemplate(elev, "elevation");
        sheetParts.Add((CdPart.Elevation, null, elev));

        // --- one section per tie-zone cut ---
        var cuts = Obtalix.Core.Rebar.ColumnSheet.Cuts(placed.Where(p => p.tie).Select(p => (ZoneOf(p.words), p.bot, p.top)).ToList());
        // With no tie cuts, one section named "A" is still drawn at mid-height so the sheet always
        // has a cut.
        if (cuts.Count == 0)
            cuts = new[] { new CdCut("A", "กลาง", (overallBot + overallTop) / 2) };
        var sec = _fit.GetValueOrDefault("section", 20);
        foreach (var cut in cuts)
        {
            var deet = DetailPart("column-sheet-part", partition, $"Section|{cut.Name}", () =>
                DetailFace.NewSection(_document, frame.Origin, new XYZ(1, 0, 0), XYZ.BasisZ, ProjectArea(),
                    $"{partition} SECTION {cut.Name}", Obtalix.Core.Rebar.ColumnSheet.ViewType(CdPart.Sections)));
            DetailSetup(deet, Obtalix.Core.Rebar.ColumnSheet.ViewName(partition, CdPart.Sections, cut.Name), Obtalix.Core.Rebar.ColumnSheet.ViewType(CdPart.Sections), null, sec);
            var dsc = deet.Scale;
            // The crop box runs 150 mm below the cut height up to the cut, so the section shows a
            // thin slice ending at the cut.
            CropTo(deet, new[] { Pt(-B / 2 - 6 * dsc, -H / 2 - 6 * dsc, cut.Z - 150), Pt(B / 2 + 6 * dsc, H / 2 + 6 * dsc, cut.Z) });
            HideDatums(deet, false); OnlyStructure(deet);
            foreach (var b in bars) b.SetUnobscuredInView(deet, true);

            var r = deet.RightDirection.DotProduct(frame.BasisX) >= 0 ? 1.0 : -1.0;
            var u = deet.UpDirection.DotProduct(frame.BasisY) >= 0 ? 1.0 : -1.0;
            var dP = (double dx, double dy) => Pt(dx, dy, cut.Z);
            var d = deet.Scale;
            DimLine(deet, dP(-B / 2, -H / 2), dP(B / 2, -H / 2), -deet.UpDirection * Units.ToFeet(d * 5), red);   // outside the cluster
            DimLine(deet, dP(-B / 2, -H / 2), dP(-B / 2, H / 2), -deet.RightDirection * Units.ToFeet(d * 5), red);
            // Only main bars whose span passes the cut height are listed under that section.
            var names = MainGroups(placed.Where(p => !p.tie && ZoneCutContains(cut, p.bot, p.top)).Select(p => p.bar)).Select(g => g.bars).ToList();
            // FirstOrDefault of a value tuple gives a default tuple with a null bar when nothing
            // matches, hence the null check.
            var zc = placed.FirstOrDefault(p => p.tie && ZoneCutContains(cut, p.bot, p.top));
            if (zc.bar != null) names.Add(TieWords(zc.bar, zc.words)); // the tie of the matching zone
            // Each label sits 4.5 paper mm below the one before, starting 11 mm below the section
            // face.
            for (var i = 0; i < names.Count; i++)                       // labels stacked below the section
                Label(deet, dP(0, -H / 2 - (11 + i * 4.5) * d), names[i], RedText(), null);
            deet.get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)?.Set(Obtalix.Core.Rebar.ColumnSheet.Heading(CdPart.Sections, cut.Name, cut.Zone));
            _codes[deet.Id] = cut.Name;
            UseTemplate(deet, "section");
            sheetParts.Add((CdPart.Sections, cut.Name, deet));
        }
        // The elevation shows section heads only for the cut views made here.
        ShowOnlyTheseHeads(elev, sheetParts.Where(m => m.part == CdPart.Sections).Select(m => m.view).ToList());

        // --- isometric ---
        var iso = DetailPart("column-sheet-part", partition, "Iso",
            () => IsometricView(frame.BasisY * 1.0 + frame.BasisX * 0.60 - XYZ.BasisZ * 0.50));
        var ts = _fit.GetValueOrDefault("iso", 50);
        DetailSetup(iso, Obtalix.Core.Rebar.ColumnSheet.ViewName(partition, CdPart.Iso, null), Obtalix.Core.Rebar.ColumnSheet.ViewType(CdPart.Iso),
            Obtalix.Core.Rebar.ColumnSheet.Heading(CdPart.Iso, null, null), ts);
        // section box around the whole stack
        var isoPts = (from x in new[] { -B / 2 - 300, B / 2 + 300 }
                      from y in new[] { -H / 2 - 300, H / 2 + 300 }
                      from z in new[] { low, high }
                      select Pt(x, y, z)).ToList();
        iso.SetSectionBox(new BoundingBoxXYZ { Min = new XYZ(isoPts.Min(p => p.X), isoPts.Min(p => p.Y), isoPts.Min(p => p.Z)), Max = new XYZ(isoPts.Max(p => p.X), isoPts.Max(p => p.Y), isoPts.Max(p => p.Z)) });
        HideDatums(iso, false);
        iso.IsSectionBoxActive = true;
        // hide the section box outline
        var boxCat = Autodesk.Revit.DB.Category.GetCategory(_document, BuiltInCategory.OST_SectionBox);
        if (boxCat != null && iso.CanCategoryBeHidden(boxCat.Id)) iso.SetCategoryHidden(boxCat.Id, true);
        iso.DisplayStyle = DisplayStyle.ShadingWithEdges;
        // view from the front and above
        var isoFront = (frame.BasisY * 1.0 + frame.BasisX * 0.60 - XYZ.BasisZ * 0.50).Normalize();
        // Removes the view-direction part of world Z, leaving an up vector square to the eye
        // direction as the 3D orientation needs.
        var isoUp = (XYZ.BasisZ - isoFront * XYZ.BasisZ.DotProduct(isoFront)).Normalize();
        // The eye sits 20 m back along the view direction from the stack's mid-height.
        iso.SetOrientation(new ViewOrientation3D(Pt(0, 0, (low + high) / 2) - isoFront * Units.ToFeet(20_000), isoUp, isoFront));
        var isoTransparency = new OverrideGraphicSettings().SetSurfaceTransparency(75); // bars stay legible
        foreach (var c in stack) iso.SetElementOverrides(c.Column.Id, isoTransparency);
        foreach (var b in bars) b.SetUnobscuredInView(iso, true);
        // The crop has to come before the scale is set, as the inline note says.
        CropTo(iso, isoPts, true); // crop before the scale
        iso.Scale = ts;
        UseTemplate(iso, "iso");
        sheetParts.Add((CdPart.Iso, null, iso));

        // Elev / Cut / Iso and the schedule share one sheet.
        var sched = CutList(partition, "column-sheet-part",
            Obtalix.Core.Rebar.ColumnSheet.ViewName(partition, CdPart.Schedule, null));
        // The schedule's template is cleared so the layout set next is kept; UseTemplate then
        // applies the schedule template.
        sched.ViewTemplateId = ElementId.InvalidElementId; // own layout
        // Width is the schedule slot less 8; with no layout there is no width limit.
        BeamSchedule(sched, _dl?.Of("schedule") is { } zce ? zce.W - 8 : double.MaxValue);
        UseTemplate(sched, "schedule");
        return PlaceColumnSheet(partition, sheetParts, sched, numberPrefix, numberStart, paper);
    }

    public static string ColumnWords(Autodesk.Revit.DB.Structure.Rebar bar)
    {
        var comments = bar.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? "";
        // column bars carry "COL · <words>"; the words follow the prefix
        return comments.StartsWith("COL · ", StringComparison.Ordinal) ? comments[("COL".Length + 3)..] : comments;
    }

    /// Zone word at the end of a bar's words; unknown => "ตลอด" (full height).
    static string ZoneOf(string words) =>
        new[] { "ฐาน", "ล่าง", "กลาง", "บน", "ตลอด" }.FirstOrDefault(z => words.EndsWith(" " + z, StringComparison.Ordinal)) ?? "ตลอด";

    /// One label per group of main bars with the same type and words:
    /// "<number of bars>-<bar type> <words>", with the group's first bar.
    IEnumerable<(string bars, Autodesk.Revit.DB.Structure.Rebar bar)> MainGroups(IEnumerable<Autodesk.Revit.DB.Structure.Rebar> bars) =>
        bars.GroupBy(b => (type: _document.GetElement(b.GetTypeId())?.Name ?? "", words: ColumnWords(b)))
            .Select(g => ($"{g.Sum(b => b.NumberOfBarPositions)}-{g.Key.type} {g.Key.words}", g.First()));

    /// Tie label: its bar type, the spacing in mm when it has more than one
    /// position, then its words.
    string TieWords(Autodesk.Revit.DB.Structure.Rebar tie, string words)
    {
        // Spacing is the distance between the first two bar positions, so it needs at least two
        // positions and a shape-driven bar.
        var spacing = tie.NumberOfBarPositions > 1 && tie.IsRebarShapeDriven()
            ? Units.ToMillimetres(tie.GetShapeDrivenAccessor().GetBarPositionTransform(1).Origin.DistanceTo(
                tie.GetShapeDrivenAccessor().GetBarPositionTransform(0).Origin))
            : 0;
        // Under 1 mm of spacing, single-position ties included, the "@" part is dropped.
        return _document.GetElement(tie.GetTypeId())?.Name + (spacing > 1 ? $" @{Math.Round(spacing):0}" : "") + " " + words;
    }

    /// Text note of the given type; with `to` it is left aligned and gets a
    /// straight leader ending there, without it is centred.
    void Label(View view, XYZ at, string words, ElementId type, XYZ? to = null)
    {
        // Only Revit argument and invalid-operation errors are caught; they go to SheetNotes and
        // the drawing carries on.
        try
        {
            var note = TextNote.Create(_document, view.Id, at, words,
                new TextNoteOptions(type) { HorizontalAlignment = to == null ? HorizontalTextAlignment.Center : HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Middle });
            if (to != null) note.AddLeader(TextNoteLeaderTypes.TNLT_STRAIGHT_L).End = to;
        }
        catch (Exception ex) when (ex is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException) // labels are cosmetic
        { SheetNotes.Add($"label {words}: {ex.Message}"); }
    }

    /// Sheet slots for the column sheet: the knowledge layout when given, else
    /// from the sheet outline (label strip 15% of the width unless the paper is
    /// blank), else from the paper size.
    System.Collections.Generic.IReadOnlyDictionary<CdPart, FrSlot> ColumnSlots(ViewSheet sheet, Obtalix.Core.Rebar.FrPaper paper)
    {
        // knowledge layout wins
        if (_dl is not null) return Obtalix.Core.Rebar.ColumnSheet.FromLayout(_dl);
        var title = sheet.Outline;
        // A zero or missing outline width falls through to the paper size with no label strip.
        if (title != null && title.Max.U - title.Min.U > 0)
        {
            var w = Units.ToMillimetres(title.Max.U - title.Min.U);
            // At 841 mm of outline width the label strip takes 126.15 mm; a blank paper gets none.
            return Obtalix.Core.Rebar.ColumnSheet.Layout(w, Units.ToMillimetres(title.Max.V - title.Min.V), IsBlankPaper(sheet) ? 0.0 : w * 0.15);
        }
        return Obtalix.Core.Rebar.ColumnSheet.Layout(paper.WidthMm, paper.HeightMm, 0);
    }
}
