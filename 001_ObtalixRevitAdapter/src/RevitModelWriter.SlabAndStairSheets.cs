/*
 * Places a slab partition's plan, section and bar schedule on its own Revit sheet, and builds
 * stair sheets by redrawing until each view fits. PlaceSlabSheet reuses or creates the sheet and
 * tags it in managed storage. It lays out millimetre slots from the sheet outline's lower-left
 * corner, deletes its own stale notes, viewports and schedules, then centres each view in its slot
 * and adds any view that overflows its slot to _over. StairSheet resets _over before each
 * DrawStairSheet call and steps the _fit scale of each key left in it. Stair sheet state lives in
 * the managed record's Detail.
 */
namespace Obtalix.Revit.Adapter;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Rebar;
using Obtalix.Core.Setup;

public sealed partial class RevitModelWriter : IModelWriter
{
	/// <summary>
	/// Reuses the partition's own sheet and creates the sheet only when that partition has none.
	/// </summary>
	ViewSheet PlaceSlabSheet(string partition, IReadOnlyList<(SdPart Part, View View)> views, ViewSchedule list, string numberPrefix, int numberStart, FrPaper paper)
	{
		var sheet = SlabSheetOf(partition);
		if (sheet is null)
		{
			// The title block follows the descriptor's choice, so a custom frame template is used without editing the paper formats.
			sheet = ViewSheet.Create(_document, _dl is not null ? TitleBlockOf(_dl.TitleBlock) ?? PaperOf(paper) : PaperOf(paper));
			// The Purpose "slab-sheet-part" is also given to the heading note below, which is why
			// the stale-text filter matches on Purpose alone.
			ManagedElementStorage.Write(sheet, new ManagedElementRecord(KhElementIds.New(), sheet.UniqueId, "slab-sheet-part", null, partition + "|sheet"));
			// Skip every number already taken by another sheet, or Revit rejects the new sheet as a duplicate.
			var taken = new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => s.Id != sheet.Id).Select(s => s.SheetNumber).ToList();
			sheet.SheetNumber = FdQuick.NextNumber(numberPrefix, numberStart, taken);
		}
		// The name is set on every run, so a reused sheet is renamed as well.
		sheet.Name = Obtalix.Core.Rebar.SlabSheet.SheetName(partition);
		_document.Regenerate();	// A fresh sheet's crop box is not settled - reading it early centres nothing and fits every view against zero.
		var outline = sheet.Outline;
		var (left, bottom) = (outline.Min.U, outline.Min.V);
		var y0 = bottom;
		var x0 = left;
		// Turns millimetre offsets from the sheet's lower-left corner into sheet coordinates, e.g.
		// (10, 20) becomes Min.U plus 10 mm and Min.V plus 20 mm in internal units.
		XYZ BuildPicture(double x, double y) => new XYZ(x0 + UnitUtils.ConvertToInternalUnits(x, UnitTypeId.Millimeters), y0 + UnitUtils.ConvertToInternalUnits(y, UnitTypeId.Millimeters), 0);
		// Without a descriptor the layout is derived from the sheet's size in millimetres, with a
		// third argument of 0 on blank paper and otherwise 15% of the width, e.g. 126.15 for an
		// 841 mm sheet.
		var slots = _dl is not null
			? Obtalix.Core.Rebar.SlabSheet.FromLayout(_dl)
			: Obtalix.Core.Rebar.SlabSheet.Layout(Units.ToMillimetres(outline.Max.U - outline.Min.U), Units.ToMillimetres(outline.Max.V - outline.Min.V), IsBlankPaper(sheet) ? 0 : Units.ToMillimetres(outline.Max.U - outline.Min.U) * 0.15);
		// Reruns replace the text this writer owns, traced through its own marker, so legend-block content survives untouched.
		var stale = new FilteredElementCollector(_document).OwnedByView(sheet.Id).OfClass(typeof(TextNote)).Where(e => ManagedElementStorage.Read(e)?.Purpose == "slab-sheet-part").Select(e => e.Id).ToList();
		if (stale.Count > 0)
		{
			_document.Delete(stale);
		}
		if (slots.TryGetValue(SdPart.Schedule, out var headingSlot))
		{
			// The heading sits 4 mm in from the slot's left edge and 4 mm below its top.
			var note = TextNote.Create(_document, sheet.Id, BuildPicture(headingSlot.X + 4, headingSlot.Y + headingSlot.H - 4), Obtalix.Core.Rebar.SlabSheet.Heading(SdPart.Schedule), RevitStandards.TextType(_document, TextRole.Heading, true));
			ManagedElementStorage.Write(note, new ManagedElementRecord(KhElementIds.New(), note.UniqueId, "slab-sheet-part", null, partition + "|heading"));
		}
		var placed = new FilteredElementCollector(_document).OfClass(typeof(Viewport)).Cast<Viewport>().Where(v => v.SheetId == sheet.Id).ToList();
		// Viewports whose view is not in the requested views are removed, and so are instances of
		// any schedule other than list.
		var gone = placed.Where(v => !views.Any(p => p.View.Id == v.ViewId)).Select(v => v.Id).Concat(new FilteredElementCollector(_document, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().Where(x => x.ScheduleId != list.Id).Select(x => x.Id)).ToList();
		// Deleted viewports are dropped from placed so the loop below never reuses them.
		placed = [.. placed.Where(v => !gone.Contains(v.Id))];
		if (gone.Count > 0)
		{
			_document.Delete(gone);
		}
		_document.Regenerate();
		foreach (var (part, view) in views)
		{
			// A view with no slot in this layout is taken off the sheet if it was placed before.
			if (!slots.TryGetValue(part, out var slot))
			{
				var stale1 = placed.FirstOrDefault(v => v.ViewId == view.Id);
				if (stale1 is not null)
				{
					_document.Delete(stale1.Id);
				}

				continue;
			}
			var fit = FdFit.Usable(slot);
			var center = BuildPicture(fit.X + fit.W / 2, fit.Y + fit.H / 2);
			var viewport = placed.FirstOrDefault(v => v.ViewId == view.Id);
			// When the view cannot be added, for example because another sheet already holds it, a
			// note naming the view is recorded and the view is skipped.
			if (viewport is null && Viewport.CanAddViewToSheet(_document, sheet.Id, view.Id))
			{
				viewport = Viewport.Create(_document, sheet.Id, view.Id, center);
			}
			if (viewport is null)
			{
				SheetNotes.Add(view.Name + " อยู่บน Sheet อื่นแล้ว");
				continue;
			}
			var type = TitledViewport(viewport);
			if (type is not null && viewport.GetTypeId() != type)
			{
				viewport.ChangeTypeId(type);
			}
			// The centre is set on every run so a reused viewport follows its current slot.
			viewport.SetBoxCenter(center);
			// The type change and the move alter the box, so the document is regenerated before
			// measuring it.
			_document.Regenerate();
			var box = viewport.GetBoxOutline();
			var used = Units.ToMillimetres(box.MaximumPoint.X - box.MinimumPoint.X);
			var width = Units.ToMillimetres(box.MaximumPoint.Y - box.MinimumPoint.Y);
			// Overflow is the box's X or Y extent exceeding the usable slot by more than 0.5 mm.
			// Plan reports as "plan" and every other part as "section".
			if (used > fit.W + 0.5 || width > fit.H + 0.5)
			{
				_over.Add(part == SdPart.Plan ? "plan" : "section");
			}
			var placed1 = viewport.GetBoxOutline();
			// The label offset is measured from the box's lower-left corner, which puts the title
			// 4 mm in and 10 mm below the slot's top.
			viewport.LabelOffset = BuildPicture(slot.X + 4, slot.Y + slot.H - 10) - new XYZ(placed1.MinimumPoint.X, placed1.MinimumPoint.Y, 0);
		}
		var instance = new FilteredElementCollector(_document, sheet.Id).OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>().FirstOrDefault(x => x.ScheduleId == list.Id);
		// Without a schedule slot the schedule is removed from this sheet.
		if (!slots.TryGetValue(SdPart.Schedule, out var scheduleSlot))
		{
			if (instance is not null)
			{
				_document.Delete(instance.Id);
			}

			return sheet;
		}
		var scheduleAt = BuildPicture(scheduleSlot.X + 4, scheduleSlot.Y + scheduleSlot.H - 9);
		if (instance is null)
		{
			instance = ScheduleSheetInstance.Create(_document, sheet.Id, list.Id, scheduleAt);
		}

		// The point is also set on an existing instance so it follows the slot.
		instance.Point = scheduleAt;
		ScheduleRows(instance);
		return sheet;
	}
	// stair-sheet-part sheet lookup, mirroring SlabSheetOf.
	public ViewSheet? StairSheetOf(string partition) => new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().FirstOrDefault(v => ManagedElementStorage.Read(v) is { } record && record.Purpose == "stair-sheet-part" && record.Source == partition + "|sheet");
	/// <summary>All stair partition sheets with their managed state, for the sheet editor.</summary>
	public IReadOnlyList<(ViewSheet Sheet, string Partition, BdSheetState State)> StairSheets() => [.. new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Select(v => (v, ManagedElementStorage.Read(v))).Where(x => x.Item2?.Purpose == "stair-sheet-part" && x.Item2.Source?.EndsWith("|sheet", System.StringComparison.Ordinal) == true).Select(x => (x.v, x.Item2!.Source![..^"|sheet".Length], BdSheetState.Parse(x.Item2.Detail))).OrderBy(x => x.v.SheetNumber, System.StringComparer.OrdinalIgnoreCase)];

	public void KeepStairSheetState(ViewSheet sheet, BdSheetState state)
	{
		// Only a sheet that already has a managed record gets its state saved; any other sheet is
		// left unchanged.
		var record = ManagedElementStorage.Read(sheet);
		if (record is not null)
		{
			ManagedElementStorage.Write(sheet, record with { Detail = state.ToJson() });
		}
	}
	/// <summary>
	/// Fits every view at its own first scale on the paper, dropping one step only where one misses - a stair sheet has no priced scale, and the matching rule would shrink a still-readable view to the one that bust the paper.
	/// </summary>
	public ViewSheet StairSheet(RevitStairRebar.Read stairs, IReadOnlyList<Autodesk.Revit.DB.Structure.Rebar> bars, string partition, string numberPrefix, int numberStart, FrPaper paper, DlLayout? layout = null)
	{
		var steps = new Dictionary<string, IReadOnlyList<int>>
		{
			["section"] = Obtalix.Core.Rebar.StairSheet.StepsOf(layout, "section"),
			["plan"] = Obtalix.Core.Rebar.StairSheet.StepsOf(layout, "plan"),
		};
		SheetNotes.Clear();
		// Each key starts at the first entry of its step list. A key whose list is empty gets no
		// entry and is never stepped.
		_fit = steps.Where(p => p.Value.Count > 0).ToDictionary(p => p.Key, p => p.Value[0]);
		var tried = new List<string>();
		ViewSheet sheet;
		var round = 0;
		while (true)
		{
			_over.Clear();
			sheet = DrawStairSheet(stairs, bars, partition, numberPrefix, numberStart, paper, layout);
			// Each round is logged as, e.g., "section 1:20! plan 1:50", where ! marks a view that
			// overflowed at that scale.
			tried.Add(string.Join(" ", _fit.Select(f => $"{f.Key} 1:{f.Value}{(_over.Contains(f.Key) ? "!" : "")}")));
			var stepped = false;
			foreach (var key in _over.ToList())
			{
				// A key is stepped only when Next yields a further scale; otherwise it keeps its
				// current one.
				if (steps.TryGetValue(key, out var scales) && _fit.TryGetValue(key, out var current) && DetailLayout.Next(scales, current) is int next)
				{
					_fit[key] = next;
					stepped = true;
				}
			}
			// The loop ends once no key could step or after the fifth draw, so the returned sheet
			// may still overflow.
			if (!stepped || round >= 4)
			{
				break;
			}
			round++;
		}
		// The rounds are joined with arrows, e.g. "section 1:20! → section 1:25".
		SheetNotes.Add("scales " + string.Join(" → ", tried));
		return sheet;
	}
}
