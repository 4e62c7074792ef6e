using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Revit implementation, free to use RevitAPI; nothing of it leaks beyond this adapter.
///
/// The beam-sheet methods: BeamPart (find or make a part's view), BeamSetup
/// (view type, name, scale, detail level and the heading in the view
/// description), UseTemplate, BeamViewType (which view type serves a part)
/// and BeamSlots (where the parts go on the sheet).
/// </summary>
public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>The view of one part of one partition: found again by its managed
    /// record (purpose "beam-sheet-part", source partition|part), else made and
    /// tagged. A view found again has its annotations, detail curves and bending
    /// details deleted so the pass can fill it anew.</summary>
    private T BeamPart<T>(
        string partition,
        string part,
        Func<T> make
    ) where T : View
    {
        // The key must match the Source written below, so a part's view is found again on later
        // passes; a different partition or part never reuses it.
        var key = partition + "|" + part;
        var view = new FilteredElementCollector(_document)
            .OfClass(typeof(T))
            .Cast<T>()
            .FirstOrDefault(v =>
                !v.IsTemplate
                && ManagedElementStorage.Read(v) is { Purpose: "beam-sheet-part" } r
                && r.Source == key);
        if (view != null)
        {
            // Only annotation kinds are cleared: text, dimensions, filled regions, tags, detail
            // curves and bending details. Anything else the view owns stays.
            var leftovers = new FilteredElementCollector(_document)
                .OwnedByView(view.Id)
                .WhereElementIsNotElementType()
                .Where(e =>
                    e is TextNote or Dimension or FilledRegion or IndependentTag
                    || (e as CurveElement)?.CurveElementType == CurveElementType.DetailCurve
                    || RebarBendingDetail.IsBendingDetail(e))
                .Select(e => e.Id)
                .ToList();
            // Delete is called only when something was found.
            if (leftovers.Count > 0) _document.Delete(leftovers);
            return view;
        }
        var made = make();
        ManagedElementStorage.Write(
            made,
            new ManagedElementRecord(
                KhElementIds.New(),
                made.UniqueId,
                "beam-sheet-part",
                null,
                key));
        return made;
    }

    /// <summary>Drops any view template, switches to the part's view type, gives
    /// the view a name unique in the file, sets scale and fine detail, and writes
    /// the part's heading into the view description.</summary>
    private void BeamSetup(View view, string name, BdPart part, int scale)
    {
        // The template is dropped first, because parameters it controls cannot be set on the view,
        // and the type, scale and detail level below are set here.
        if (view.ViewTemplateId != ElementId.InvalidElementId)
            view.ViewTemplateId = ElementId.InvalidElementId;
        // Switch to the part's named view type when the current type differs.
        var typeName = Obtalix.Core.Rebar.BeamSheet.ViewType(part);
        if (typeName != null
            && _document.GetElement(view.GetTypeId()) is ViewFamilyType current
            && current.Name != typeName)
        {
            // A type change Revit refuses is recorded in SheetNotes, and the rest of the setup
            // still runs.
            try { view.ChangeTypeId(BeamViewType(part, current.ViewFamily)); }
            catch (Autodesk.Revit.Exceptions.ArgumentException e)
            { SheetNotes.Add($"view type of {view.Name}: {e.Message}"); }
        }
        // View names must be unique in the file: a taken name gets (2), (3), … after it.
        if (view.Name != name)
        {
            // The view's own name is left out, so renaming never collides with itself.
            var taken = new HashSet<string>(
                new FilteredElementCollector(_document)
                    .OfClass(typeof(View))
                    .Cast<View>()
                    .Where(v => v.Id != view.Id)
                    .Select(v => v.Name));
            var name2 = name;
            // For example, if "B1" and "B1 (2)" are both taken, the view becomes "B1 (3)".
            for (var n = 2; taken.Contains(name2); n++) name2 = $"{name} ({n})";
            view.Name = name2;
        }
        // A perspective 3D view has no scale to set, so it is skipped.
        if (view is not View3D { IsPerspective: true }) view.Scale = scale;
        view.DetailLevel = ViewDetailLevel.Fine;
        // Other gets no heading, and its description is left as it is.
        if (part != BdPart.Other)
            view
                .get_Parameter(BuiltInParameter.VIEW_DESCRIPTION)
                ?.Set(Obtalix.Core.Rebar.BeamSheet.Heading(part));
    }

    private void UseTemplate(View view, string kind)
    {
        var name = _dl?.Of(kind)?.ViewTemplate;
        // With no layout, or no template named for this kind, the view keeps whatever template it
        // has.
        if (string.IsNullOrEmpty(name)) return;
        if (new FilteredElementCollector(_document)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(v => v.IsTemplate && v.Name == name)
            is not { } template)
        {
            SheetNotes.Add($"view template {name} not in the file");
            return;
        }
        // Checking fit first turns a mismatch into a note instead of an exception.
        if (!view.IsValidViewTemplate(template.Id))
        {
            SheetNotes.Add(
                $"view template {name} does not fit {view.Name}");
            return;
        }
        try { view.ViewTemplateId = template.Id; }
        catch (Autodesk.Revit.Exceptions.ArgumentException e)
        { SheetNotes.Add($"view template {name}: {e.Message}"); }
    }

    /// <summary>Which view type of the family serves a part: the family's type
    /// named for the part when there is one, else a duplicate of the family's most
    /// used type under that name, or that type itself when the part names none.</summary>
    private ElementId BeamViewType(BdPart part, ViewFamily family)
    {
        var name = Obtalix.Core.Rebar.BeamSheet.ViewType(part);
        var types = new FilteredElementCollector(_document)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .Where(t => t.ViewFamily == family)
            .ToList();
        // When the part names no type, name is null and no type matches, so the code falls through
        // to the most used type.
        if (types.FirstOrDefault(t => t.Name == name) is { } named)
            return named.Id;
        // Otherwise the type most views of the file use.
        var basis = types
            .OrderByDescending(t =>
                new FilteredElementCollector(_document)
                    .OfClass(typeof(Autodesk.Revit.DB.View))
                    .Cast<Autodesk.Revit.DB.View>()
                    .Count(v => !v.IsTemplate && v.GetTypeId() == t.Id))
            .FirstOrDefault();
        // A family with no view type at all cannot serve the part, so this throws.
        if (basis == null)
            throw new InvalidOperationException($"ไฟล์นี้ไม่มีชนิดวิว {family}");
        // The duplicate carries the part's name, so the next call finds it by name and does not
        // duplicate again.
        return (name == null
            ? basis
            : (ViewFamilyType)basis.Duplicate(name))
            .Id;
    }

    /// <summary>The slots of the parts on the sheet: the file's own layout when one
    /// is set, the default layout filling the parts it does not draw; else the
    /// default layout on the partition's existing sheet paper, with a margin unless
    /// the paper is blank; else the default layout on the given paper.</summary>
    private IReadOnlyDictionary<BdPart, FrSlot> BeamSlots(
        string partition,
        FrPaper paper)
    {
        // The file's own layout sets the slots of the parts it draws.
        if (_dl != null)
        {
            // Slots the layout draws take priority; TryAdd below only fills in parts it leaves
            // out.
            var slots = Obtalix.Core.Rebar.BeamSheet.FromLayout(_dl).Parts
                .ToDictionary(p => p.Key, p => p.Value);
            foreach (var (part, slot) in Obtalix.Core.Rebar.BeamSheet.Layout(
                _dl.SheetW,
                _dl.SheetH, 0))
                slots.TryAdd(part, slot); // parts the layout does not draw
            return slots;
        }
        var sheet = BeamSheetOf(partition);
        // A sheet with zero or negative width is treated as no sheet, and the given paper is used.
        if (sheet is { Outline.Max.U: var maxU, Outline.Min.U: var minU } && maxU - minU > 0)
        {
            var paperW = Units.ToMillimetres(maxU - minU);
            // The margin is 15% of the width: an 841 mm wide paper gets 126.15 mm, and a blank
            // paper gets none.
            var blank = IsBlankPaper(sheet)
                ? 0.0
                : paperW * 0.15;
            return Obtalix.Core.Rebar.BeamSheet.Layout(
                paperW,
                Units.ToMillimetres(sheet.Outline.Max.V - sheet.Outline.Min.V),
                blank);
        }
        return Obtalix.Core.Rebar.BeamSheet.Layout(paper.WidthMm, paper.HeightMm, 0);
    }
}
