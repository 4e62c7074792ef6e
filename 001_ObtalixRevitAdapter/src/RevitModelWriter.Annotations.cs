/*
 * Finds or creates the annotation types the detail drawings use (a rebar tag family type, two red
 * text note types and a red detail dimension type), and supplies helpers that draw dimensions,
 * level lines, level markers, detail lines and filled regions in a view. Types are looked up by
 * name through FilteredElementCollector; missing ones are duplicated from the project standards
 * and recoloured. A stored record marks the dimension type so later runs find it even after it is
 * renamed. TagText calls RedText and RebarTagType, so the tag text style takes the tag type's
 * arrowhead. Problems that should not stop the run, such as a family that will not load, a missing
 * arrowhead, or a dimension or region Revit rejects, are appended to SheetNotes instead of thrown.
 * Every method edits _document, so callers need an open Revit transaction.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Drafting;
using Obtalix.Core.Naming;
using Obtalix.Core.Rebar;
using Obtalix.Core.Setup;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    private Autodesk.Revit.DB.ElementId RebarTagType()
    {
        // A local function, so the same query can run again after the family is loaded and pick up
        // the new symbols.
        List<FamilySymbol> Symbols() => new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol))
            .Cast<FamilySymbol>().Where(s => s.FamilyName == RebarTagFamily).ToList();
        var symbols = Symbols();

        // Loading is tried only when no symbol of the family carries the wanted type name; a load
        // failure becomes a sheet note and the method falls back to whatever symbols exist.
        if (symbols.All(s => s.Name != RebarTagTypeName))
        {
            try
            {
                LoadAddinFamily(RebarTagFamily);
            }
            catch (InvalidOperationException error)
            {
                SheetNotes.Add(error.Message);
            }

            symbols = Symbols();
        }
        // Prefers the named type and otherwise takes any symbol of the family; with no symbols at
        // all the result is null, and no arrowhead or note is set.
        var type = symbols.FirstOrDefault(s => s.Name == RebarTagTypeName) ?? symbols.FirstOrDefault();

        if (type != null)
        {
            // Of all Tag-kind arrowheads, Arrowhead returns the one with the smallest tick size.
            var tagArrow = Arrowhead(kind => kind.GetFirstPieceType() == FirstPieceType.Tag);

            if (tagArrow != null) Put(type, BuiltInParameter.LEADER_ARROWHEAD, tagArrow);
        }

        if (type != null)
        {
            // Repeated calls add the "tag type" note only once, because any note already starting
            // with that prefix blocks it.
            if (!SheetNotes.Any(n => n.StartsWith("tag type", StringComparison.Ordinal)))
                SheetNotes.Add($"tag type {type.FamilyName}:{type.Name} [{type.Category?.Name} {type.Category?.BuiltInCategory}]");
        }

        return type?.Id;
    }

    private Autodesk.Revit.DB.ElementId TagText()
    {
        // Reuses the tag text type by name, and otherwise copies the red text type from RedText,
        // so the copy starts red.
        var style = new FilteredElementCollector(_document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
            .ToList().FirstOrDefault(t => t.Name == "แบบขยาย_ป้าย Tag")
            ?? (TextNoteType)((TextNoteType)_document.GetElement(RedText())).Duplicate("แบบขยาย_ป้าย Tag");
        // Revit stores colour as R + G·256 + B·65536; channels 255, 0, 0 give 255. The settings
        // below are written on every call, so an existing type is brought back to them.
        style.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(Red.Red + Red.Green * 256 + Red.Blue * 65536);
        style.get_Parameter(BuiltInParameter.TEXT_FONT)?.Set("Arial Unicode MS");

        // Revit lengths are in feet, so the 1.8 text size is converted before it is stored.
        style.get_Parameter(BuiltInParameter.TEXT_SIZE)?.Set(Units.ToFeet(1.8));
        style.get_Parameter(BuiltInParameter.TEXT_WIDTH_SCALE)?.Set(1.0);
        style.get_Parameter(BuiltInParameter.LINE_WEIGHT)?.Set(1);

        // the text style takes the rebar tag type's arrowhead
        var tagType = RebarTagType();

        if (tagType != null)
        {
            var arrow = _document.GetElement(tagType).get_Parameter(BuiltInParameter.LEADER_ARROWHEAD)?.AsElementId();
            var mine = style.get_Parameter(BuiltInParameter.LEADER_ARROWHEAD);

            // Copies only a real arrowhead id, and only onto a writable parameter; with no tag
            // type the style keeps its own arrowhead.
            if (arrow != null && arrow != ElementId.InvalidElementId && mine != null && !mine.IsReadOnly)
                mine.Set(arrow);
        }

        return style.Id;
    }

    private Autodesk.Revit.DB.ElementId RedText()
    {
        // Returns the existing red text type if there is one, so the duplicate is made once per
        // document.
        var existing = new FilteredElementCollector(_document).OfClass(typeof(TextNoteType)).Cast<TextNoteType>()
            .ToList().FirstOrDefault(t => t.Name == "แบบขยาย_ป้ายแดง");
        if (existing != null) return existing.Id;

        // The copy starts from the standard non-bold Detail text type and changes only its colour.
        var body = (TextNoteType)((TextNoteType)_document.GetElement(RevitStandards.TextType(_document, TextRole.Detail, false))).Duplicate("แบบขยาย_ป้ายแดง");
        body.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(Red.Red + Red.Green * 256 + Red.Blue * 65536);
        return body.Id;
    }

    private DimensionType RedDimensions()
    {
        var types = new FilteredElementCollector(_document).OfClass(typeof(DimensionType)).Cast<DimensionType>()
            .ToList();
        var source = RevitStandards.DimensionType(_document, DimensionRole.General);
        // Takes the smallest arrowhead whose name contains "Diagonal" in any case; a missing one
        // leaves that parameter untouched and only adds a note.
        var diagonal = Arrowhead(a => a.Name.Contains("Diagonal", StringComparison.OrdinalIgnoreCase));
        var dot = Arrowhead(a => a.GetFirstPieceType() == FirstPieceType.DotUnfilled);
        if (diagonal == null) SheetNotes.Add("dimension: no Diagonal arrowhead in the file");
        if (dot == null) SheetNotes.Add("dimension: no open Dot arrowhead in the file");

        // the name states what differs: if any of these four differ, we must create a new type
        var wanted = DimensionTypeNames.Of(
            Math.Round(Units.ToMillimetres(source.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0), 2),
            source.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? "",
            ArrowName(diagonal) ?? "None", ArrowName(dot));

        // The marked type wins over a name match, and a name match wins over the older names in
        // FormerRedDimensions, so a renamed type is still reused rather than duplicated.
        var type = types.FirstOrDefault(t => ManagedElementStorage.Read(t)?.Purpose == "detail-dimension-type")
                   ?? types.FirstOrDefault(t => t.Name == wanted)
                   ?? FormerRedDimensions.Select(n => types.OfType<DimensionType?>()
                       .FirstOrDefault(t => t!.Name == n)).OfType<DimensionType>().FirstOrDefault();
        if (type == null)
        {
            // '(OBTALIX)' is what a second type with these settings is called, so it never
            // collides with any type that already exists
            type = (DimensionType)source.Duplicate(
                types.Any(t => t.Name == wanted) ? $"{wanted} (OBTALIX)" : wanted);
            // Line and text colour are set only on a freshly duplicated type.
            type.get_Parameter(BuiltInParameter.LINE_COLOR)?.Set(Red.Red + Red.Green * 256 + Red.Blue * 65536);
            type.get_Parameter(BuiltInParameter.TEXT_COLOR)?.Set(Red.Red + Red.Green * 256 + Red.Blue * 65536);
        }

        // Writes the mark when it is absent, so a type found by name alone is found by its mark
        // next time.
        var mark = ManagedElementStorage.Read(type);
        if (mark == null || mark.Purpose != "detail-dimension-type")
            ManagedElementStorage.Write(type, new ManagedElementRecord(KhElementIds.New(), type.UniqueId, "detail-dimension-type", null, null, null));
        // a run that kept this type will now state the settings it was asked for, not the
        // ones it was first made with - the head and the tail have to agree
        if (diagonal != null) Put(type, BuiltInParameter.LINEAR_DIM_TICK_ARROWHEAD, diagonal);
        // Both arrowheads go through Put, which writes only when the value differs.
        if (dot != null) Put(type, BuiltInParameter.LINEAR_DIM_OPEN_ARROWHEAD, dot);

        // The name is rebuilt from the type's current settings. For example, changing the tick
        // arrowhead yields a new name. The rename is skipped when any type in the list taken at
        // the start already has that name.
        var expected = DimensionNameOf(type);
        if (type.Name != expected && types.All(t => t.Name != expected))
            type.Name = expected;

        return type;
    }

    private ElementId ShapeDetailTag()
    {
        // Uses the same name preference as RebarTagType but never loads the family, so it returns
        // null when the family is absent.
        var family = new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
            .Where(s => s.FamilyName == ShapeDetailTagFamily).ToList();
        var type = family.FirstOrDefault(s => s.Name == RebarTagTypeName) ?? family.FirstOrDefault();

        return type?.Id;
    }

    /// <summary>The name a detail dimension type's own settings give it: its text size and font,
    /// its tick and its open-dot arrowheads.</summary>
    private string DimensionNameOf(DimensionType type) => DimensionTypeNames.Of(
        Math.Round(Units.ToMillimetres(type.get_Parameter(BuiltInParameter.TEXT_SIZE)?.AsDouble() ?? 0), 2),
        type.get_Parameter(BuiltInParameter.TEXT_FONT)?.AsString() ?? "",
        ArrowName(type.get_Parameter(BuiltInParameter.LINEAR_DIM_TICK_ARROWHEAD)?.AsElementId()) ?? "None",
        ArrowName(type.get_Parameter(BuiltInParameter.LINEAR_DIM_OPEN_ARROWHEAD)?.AsElementId()));

    /// <summary>An arrowhead type's short name as DimensionTypeNames writes it; null for no arrowhead at all.</summary>
    private string? ArrowName(Autodesk.Revit.DB.ElementId? id)
    {
        // A null, invalid or dangling id all mean no arrowhead; DimensionNameOf turns that into
        // "None" for the tick.
        if (id == null || id == ElementId.InvalidElementId
            || _document.GetElement(id) is not { } element) return null;

        return DimensionTypeNames.Short(element.Name);
    }

    /// <summary>
    /// Arrowhead types with no tick-size parameter count as size 0, so they sort first.
    /// </summary>
    private Autodesk.Revit.DB.ElementId? Arrowhead(Func<ElementType, bool> kind) =>
        new FilteredElementCollector(_document).OfClass(typeof(ElementType)).Cast<ElementType>()
            .Where(kind).OrderBy(a => a.get_Parameter(BuiltInParameter.ARROW_TICK_SIZE)?.AsDouble() ?? 0)
            .Select(t => (ElementId?)t.Id).FirstOrDefault();

    private static void Put(Element e, BuiltInParameter which, ElementId value)
    {
        var parameter = e.get_Parameter(which);
        // Skips read-only parameters, and skips the write when the value is already equal, so an
        // unchanged type is not modified.
        if (parameter is { IsReadOnly: false } && parameter.AsElementId() != value) parameter.Set(value);
    }

    // --- drawing helpers

    private void DimLine(View view, XYZ a, XYZ b, XYZ offset, DimensionType type)
    {
        // Points closer than four times the short-curve tolerance are skipped, since Revit cannot
        // make such short lines.
        if (a.DistanceTo(b) < _document.Application.ShortCurveTolerance * 4) return;

        // Each hook runs 30 (converted to feet) along the offset direction and ends on the
        // dimension line. Its curve reference is what the dimension measures between.
        var normal = offset.Normalize() * Units.ToFeet(30);
        var hookA = Invisible(view, a + offset - normal, a + offset);
        var hookB = Invisible(view, b + offset - normal, b + offset);
        var references = new ReferenceArray();
        references.Append(hookA.GeometryCurve.Reference);
        references.Append(hookB.GeometryCurve.Reference);
        _document.Create.NewDimension(view, Line.CreateBound(a + offset, b + offset), references, type);
    }

    /// <summary>One connected chain of dimensions across the given lines.</summary>
    private void DimChain(View view, IReadOnlyList<Reference> lines, XYZ a, XYZ b, DimensionType type)
    {
        // A chain needs at least two references to measure anything.
        if (lines.Count < 2 || a.DistanceTo(b) < _document.Application.ShortCurveTolerance * 4) return;
        var references = new ReferenceArray();
        foreach (var line in lines) references.Append(line);

        try
        {
            _document.Create.NewDimension(view, Line.CreateBound(a, b), references, type);
        }
        catch (Autodesk.Revit.Exceptions.ArgumentException error)
        {
            // A rejected chain is noted with the view name and the run goes on.
            SheetNotes.Add($"level dimension in {view.Name}: {error.Message}");
        }
    }

    /// <summary>
    /// Matches within 1 mm of project elevation: 3000 finds a level at 3000.4 but not one at
    /// 3001.2.
    /// </summary>
    private Level? LevelAt(double projectMm) => new FilteredElementCollector(_document).OfClass(typeof(Level))
        .Cast<Level>().FirstOrDefault(l => Math.Abs(Units.ToMillimetres(l.ProjectElevation) - projectMm) < 1.0);

    /// <summary>Only the levels worth drawing: the given levels are shown in the view and all
    ///   other levels are hidden in it; the levels themselves stay in the model.</summary>
    private void ShowLevels(View view, IReadOnlyList<Level> keep)
    {
        // An empty list returns early, rather than hiding every level in the view.
        if (keep.Count == 0) return;

        // levels are Level-category elements which some templates hide wholesale - no
        // level could ever show while that is true
        var category = Category.GetCategory(_document, BuiltInCategory.OST_Levels);
        if (category is { } c && view.CanCategoryBeHidden(c.Id) && view.GetCategoryHidden(c.Id))
            view.SetCategoryHidden(c.Id, false);

        var keepIds = keep.Select(l => l.Id).ToHashSet();
        // Only levels currently hidden in the view are unhidden.
        var toShow = keep.Where(l => l.IsHidden(view)).Select(l => l.Id).ToList();
        if (toShow.Count > 0) view.UnhideElements(toShow);
        // Regenerates so that the view-scoped collector below sees the category and unhide changes
        // made above.
        _document.Regenerate();

        var toHide = new FilteredElementCollector(_document, view.Id).OfClass(typeof(Level))
            .Where(l => !keepIds.Contains(l.Id) && l.CanBeHidden(view)).Select(l => l.Id).ToList();
        if (toHide.Count > 0) view.HideElements(toHide);
    }

    /// <summary>One level line in a view: the level's extent in this view is made view-specific,
    ///   drawn from head to tail at the level's elevation, with its bubble shown at one end only.</summary>
    private void LevelInView(View view, Level level, XYZ head, XYZ tail)
    {
        try
        {
            // Both ends are switched to view-specific extents so the curve set below changes this
            // view only, not the level's model extent.
            foreach (var end in (DatumEnds[])[DatumEnds.End0, DatumEnds.End1])
            {
                if (level.GetDatumExtentTypeInView(end, view) != DatumExtentType.ViewSpecific)
                    level.SetDatumExtentType(end, view, DatumExtentType.ViewSpecific);
            }

            var existing = level.GetCurvesInView(DatumExtentType.ViewSpecific, view).FirstOrDefault() as Line;
            // The existing curve's height is kept; head and tail supply only X and Y.
            var elevation = existing?.GetEndPoint(0).Z ?? head.Z;

            var start = new XYZ(head.X, head.Y, elevation);
            var finish = new XYZ(tail.X, tail.Y, elevation);

            // the new curve keeps the direction of the level's existing curve in this view
            var modelDirection = existing == null || existing.Direction.DotProduct(finish - start) > 0;
            level.SetCurveInView(DatumExtentType.ViewSpecific, view,
                modelDirection ? Line.CreateBound(start, finish) : Line.CreateBound(finish, start));

            // End0 is the curve's start. When it runs head to tail, End0 is the head; when
            // reversed, End1 is the head. Either way the bubble shows at the head.
            var (showEnd, quietEnd) = modelDirection ? (DatumEnds.End0, DatumEnds.End1) : (DatumEnds.End1, DatumEnds.End0);
            level.ShowBubbleInView(showEnd, view);
            level.HideBubbleInView(quietEnd, view);
        }
        catch (Exception error) when (error is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            SheetNotes.Add($"level {level.Name} in {view.Name}: {error.Message}");
        }
    }

    /// <summary>A level marker: a small filled triangle and the level's number beside it;
    ///   `wordsLeft` puts the number on the triangle's left instead of its right.</summary>
    private void LevelMark(View view, XYZ at, string words, Autodesk.Revit.DB.ElementId type, int scale, bool wordsLeft = false)
    {
        var right = view.RightDirection;
        var up = view.UpDirection;
        // Size is 1.6 per scale unit, so scale 50 gives 80 before conversion to feet.
        var size = Units.ToFeet(1.6 * scale);

        // The triangle points down, with its tip at `at` and a base 2·size wide and 1.6·size above
        // it.
        SheetRegion(view,
        [
            at,
            at + right * size + up * (size * 1.6),
            at - right * size + up * (size * 1.6),
        ], LayerFillOf(new LayerFill("แบบขยาย_สัญลักษณ์ทึบ", 0, 0, 0)));

        // The text sits 1.4·size up, top-aligned. It starts 2·size to the right when left-aligned,
        // or ends 1.6·size to the left when right-aligned.
        TextNote.Create(_document, view.Id, at + right * (size * (wordsLeft ? -1.6 : 2)) + up * (size * 1.4), words,
            new TextNoteOptions(type) { HorizontalAlignment = wordsLeft ? HorizontalTextAlignment.Right : HorizontalTextAlignment.Left, VerticalAlignment = VerticalTextAlignment.Top });
    }

    private DetailCurve SheetLine(View view, XYZ a, XYZ b, string style)
    {
        var curve = _document.Create.NewDetailCurve(view, Line.CreateBound(a, b));
        // The line style comes from LayerLineStyleOf, with the given name and a solid dash.
        curve.LineStyle = LayerLineStyleOf(new LayerLineStyle(style, 0, 0, 0, 1, LayerDash.Solid, 0, 0));
        return curve;
    }

    private void SheetRegion(View view, IReadOnlyList<XYZ> pts, ElementId type)
    {
        try
        {
            // The modulo closes the loop: three points give edges 0–1, 1–2 and 2–0.
            FilledRegion.Create(_document, type, view.Id, [CurveLoop.Create(Enumerable.Range(0, pts.Count)
                .Select(i => (Curve)Line.CreateBound(pts[i], pts[(i + 1) % pts.Count])).ToList())]);
        }
        catch (Exception error) when (error is Autodesk.Revit.Exceptions.ArgumentException or Autodesk.Revit.Exceptions.InvalidOperationException)
        {
            // An invalid loop or region type is noted with the view name instead of stopping the
            // drawing.
            SheetNotes.Add($"region in {view.Name}: {error.Message}");
        }
    }
}
