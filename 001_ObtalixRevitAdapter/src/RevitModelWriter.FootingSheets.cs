/*
 * Places a footing's views and its cut-list schedule onto Revit sheets, and writes colour
 * overrides and colorize records to views. Sheet decides whether the footing spans a set of
 * layouts. It deletes surplus sheets and clears old viewports, then calls OneSheet once per sheet
 * index. OneSheet finds or creates the sheet by its record key and reads the page origin into
 * _x0/_y0, which every later Origin call depends on. It then lays each view into its slot and
 * collects overflowing parts in FootingOver. SetSurfaceOverride and SaveColorizeRecord are
 * independent of the sheet work and only need the view id to resolve to a View.
 */
namespace Obtalix.Revit.Adapter;

using System;
using System.Collections.Generic;
using System.Linq;

using Obtalix.Core.Abstractions;
using Obtalix.Core.Colorizer;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;
using Obtalix.Core.Setup;
using Obtalix.Core.Views;

using RevitColor = global::Autodesk.Revit.DB.Color;

/// <summary>
/// Revit model writer — keeps Revit types inside this namespace.
/// </summary>
public sealed partial class RevitModelWriter : IModelWriter
{
	/// <summary>
	/// Tells which sheet parts overflowed their slot on a laid-out footing sheet.
	/// </summary>
	public HashSet<FrSheetPart> FootingOver { get; } = [];

	private Dictionary<string, int> _fit = [];
	private readonly HashSet<string> _over = [];

	/// <summary>
	/// The page origin of the footing sheet being drawn, in feet; <see cref="Origin"/> measures from it.
	/// </summary>
	private double _x0, _y0;

	/// <summary>
	/// Sheets already in the project, keyed by number.
	/// </summary>
	private readonly Dictionary<string, global::Autodesk.Revit.DB.ViewSheet> _sheetsByNumber =
		new(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Revisions already in the project, by key.
	/// </summary>
	private readonly Dictionary<string, global::Autodesk.Revit.DB.Revision> _revisionsByKey = new(StringComparer.Ordinal);

	private readonly Dictionary<global::Autodesk.Revit.DB.ElementId, string> _codes = [];

	private readonly List<global::Autodesk.Revit.DB.Element> _shapeDetails = [];

	private readonly HashSet<global::Autodesk.Revit.DB.ElementId> _fresh = [];

	private readonly Dictionary<global::Autodesk.Revit.DB.ElementId, global::Autodesk.Revit.DB.DimensionType> _gridDimensionTypes = [];

	private readonly Dictionary<string, (global::Autodesk.Revit.DB.View View, int Page, double Width, double Height)>
		_legendPages = new(StringComparer.Ordinal);

	private readonly HashSet<global::Autodesk.Revit.DB.ElementId> _endedSquare = [];

	public RevitModelWriter(global::Autodesk.Revit.DB.Document document)
	{
		// A null document is rejected here, so every other member can use _document without a
		// check.
		_document = document ?? throw new ArgumentNullException(nameof(document));
	}

	/// <summary>
	/// Tells whether the sheet carries one of the known paper title blocks.
	/// </summary>
	private bool IsBlankPaper(global::Autodesk.Revit.DB.ViewSheet sheet) =>
		new global::Autodesk.Revit.DB.FilteredElementCollector(_document, sheet.Id).OfCategory(global::Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
			.OfClass(typeof(global::Autodesk.Revit.DB.FamilyInstance)).Cast<global::Autodesk.Revit.DB.FamilyInstance>()
			.Any(t => FrSheet.Papers.Any(p => p.Family == t.Symbol.FamilyName));

	/// <summary>The title block a paper's family stands for — the family is loaded
	/// when the model holds none of it; failing that, the first title block.</summary>
	private global::Autodesk.Revit.DB.ElementId PaperOf(FrPaper paper)
	{
		// The query runs again on each call, so the second call in the return sees a family that
		// LoadAddinFamily has just brought in. It matches on family name only and takes the first
		// type of that family.
		global::Autodesk.Revit.DB.FamilySymbol? Symbol() =>
			new global::Autodesk.Revit.DB.FilteredElementCollector(_document)
				.OfCategory(global::Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks)
				.OfClass(typeof(global::Autodesk.Revit.DB.FamilySymbol))
				.Cast<global::Autodesk.Revit.DB.FamilySymbol>()
				.FirstOrDefault(s => s.FamilyName == paper.Family);

		// Loading is tried only when the model has no type of the paper's family.
		if (Symbol() == null)
		{
			try
			{
				LoadAddinFamily(paper.Family);
			}
			catch (InvalidOperationException e)
			{
				// A failed load does not stop the sheet: the message goes to SheetNotes and
				// control falls through to the fallback in the return.
				SheetNotes.Add(e.Message);
			}

		}

		// Order of choice: a type of the paper's own family first, then the first title block type
		// of any family in the model.
		return Symbol()?.Id ?? new global::Autodesk.Revit.DB.FilteredElementCollector(_document).OfCategory(global::Autodesk.Revit.DB.BuiltInCategory.OST_TitleBlocks).OfClass(typeof(global::Autodesk.Revit.DB.FamilySymbol)).FirstElementId();
	}

	/// <summary>When the footing is split over several layouts the views are
	/// laid across that whole set — the schedule is then allocated to one sheet;
	/// without a set the part falls to one sheet as it stands.</summary>
	private global::Autodesk.Revit.DB.ViewSheet? Sheet(
		string partition,
		IReadOnlyList<(FrSheetPart Part, global::Autodesk.Revit.DB.View View)> views,
		global::Autodesk.Revit.DB.ViewSchedule? list,
		string numberPrefix, int numberStart, FdSheetState? state, FrPaper paper)
	{
		// With no footing set the whole footing goes to sheet index 0 with no layout, so OneSheet
		// sizes its slots from the page itself.
		if (_footingSet == null)
		{
			return OneSheet(partition, 0, null, views, list, numberPrefix, numberStart, state, paper);
		}

		var set = _footingSet;
		// at maps a sheet part to the index of the sheet that carries it; only the CutList entry
		// is read here.
		var at = FrSheet.Assign(set);
		var existing = FootingSheetSet(partition);
		// Sheets at or past the set's count are deleted; e.g. existing indices 0 to 3 with a set
		// of 2 removes sheets 2 and 3. ToList fixes the selection before anything is deleted.
		foreach (var (_, old, _) in existing.Where(t => t.Index >= set.Count).ToList())
		{
			_document.Delete(old.Id);
		}

		var pruned = new List<global::Autodesk.Revit.DB.ElementId>();
		foreach (var (index, made, _) in existing.Where(t => t.Index < set.Count))
		{
			// Viewports of this partition's sheet views that sit on a kept sheet are collected for
			// deletion. This lets each view be placed again on whichever sheet its layout now
			// gives it.
			pruned.AddRange(new global::Autodesk.Revit.DB.FilteredElementCollector(_document).OfClass(typeof(global::Autodesk.Revit.DB.Viewport))
				.Cast<global::Autodesk.Revit.DB.Viewport>().Where(vp =>
				{
					var view = _document.GetElement(vp.ViewId);
					return PartOf(view) == partition && ManagedElementStorage.Read(view)?.Purpose == ManagedElementRecord.FootingSheetPart && IndexOf(view) == index;
				}).Select(v => v.Id));
			// A kept sheet that is no longer assigned the cut list loses its schedule instances;
			// title block revision schedules stay.
			if (list != null && (!at.TryGetValue(FrSheetPart.CutList, out var on) || on != index))
			{
				pruned.AddRange(new global::Autodesk.Revit.DB.FilteredElementCollector(_document, made.Id)
					.OfClass(typeof(global::Autodesk.Revit.DB.ScheduleSheetInstance)).Cast<global::Autodesk.Revit.DB.ScheduleSheetInstance>()
					.Where(s => !s.IsTitleblockRevisionSchedule).Select(s => s.Id));
			}
		}

		if (pruned.Count > 0)
		{
			// All collected viewports and schedules are deleted in one call after the loop.
			_document.Delete(pruned);
		}

		global::Autodesk.Revit.DB.ViewSheet? first = null;
		for (var i = 0; i < set.Count; i++)
		{
			// Every sheet is offered all non-schedule views; OneSheet drops those its layout has
			// no slot for, so each layout decides which parts land on its sheet.
			var own = views.Where(t => t.Part != FrSheetPart.CutList).ToList();
			// The schedule goes only to the sheet index assigned to CutList; e.g. with at[CutList]
			// equal to 1, sheets 0 and 2 get null.
			var mine = list != null && at.TryGetValue(FrSheetPart.CutList, out var on) && on == i ? list : null;
			var made = OneSheet(partition, i, set[i], own, mine, numberPrefix, numberStart,
				state == null ? null : state with { Layout = set[i].Name }, paper);
			first ??= made;
		}

		// Returns the sheet at index 0, or null when the set is empty.
		return first;
	}

	/// <summary>
	/// Draws one sheet of a footing's set — laid out by that build's own layout,
	/// so one overflowing build cannot move another's views.
	/// </summary>
	private global::Autodesk.Revit.DB.ViewSheet OneSheet(string partition, int index, DlLayout? layout,
		IReadOnlyList<(FrSheetPart Part, global::Autodesk.Revit.DB.View View)> views,
		global::Autodesk.Revit.DB.ViewSchedule? list,
		string numberPrefix, int numberStart, FdSheetState? state, FrPaper paper)
	{
		// The key built from partition and index is how this sheet is found again on later runs; a
		// sheet is created only when no sheet record holds this key.
		var key = FrSheet.SheetKey(partition, index);
		var sheet = new global::Autodesk.Revit.DB.FilteredElementCollector(_document).OfClass(typeof(global::Autodesk.Revit.DB.ViewSheet))
			.Cast<global::Autodesk.Revit.DB.ViewSheet>().FirstOrDefault(s =>
				ManagedElementStorage.Read(s)?.Purpose == ManagedElementRecord.FootingSheetPart && ManagedElementStorage.Read(s)?.Source == key);
		if (sheet == null)
		{
			sheet = global::Autodesk.Revit.DB.ViewSheet.Create(_document, layout == null ? PaperOf(paper)
				: TitleBlockOf(layout.TitleBlock) ?? PaperOf(paper));
			ManagedElementStorage.Write(sheet, new ManagedElementRecord(KhElementIds.New(), sheet.UniqueId, "footing-sheet-part", null, key));
			var taken = new global::Autodesk.Revit.DB.FilteredElementCollector(_document).OfClass(typeof(global::Autodesk.Revit.DB.ViewSheet))
				.Cast<global::Autodesk.Revit.DB.ViewSheet>().Where(s => s.Id != sheet.Id)
				.Select(s => s.SheetNumber).ToList();
			// The new number skips every number already used by another sheet.
			sheet.SheetNumber = FdQuick.NextNumber(numberPrefix, numberStart, taken);
		}

		if (state != null)
		{
			var own = ManagedElementStorage.Read(sheet);
			if (own != null)
			{
				// The state is serialised into the record's Detail, keeping the rest of the
				// existing record.
				ManagedElementStorage.Write(sheet, own with { Detail = state.ToJson() });
			}
		}

		sheet.Name = FrSheet.SheetName(partition, index, layout?.Name);
		// Paper gives the page origin and size in feet. The origin must be stored before any
		// Origin call below, and each OneSheet call overwrites it for its own sheet.
		var (x0, y0, pageWidth, pageHeight) = Paper(sheet);
		_x0 = x0;
		_y0 = y0;
		// Without a layout, slots come from the page size in millimetres. A margin of 15 percent
		// of the page width is kept for a title block unless the sheet carries a known paper; e.g.
		// a 420 mm page reserves 63 mm.
		var slots = layout != null ? FrSheet.FromLayout(layout) : FrSheet.Layout(Units.ToMillimetres(pageWidth), Units.ToMillimetres(pageHeight),
			IsBlankPaper(sheet) ? 0.0 : Units.ToMillimetres(pageWidth) * 0.15);
		if (layout != null)
		{
			// With a layout, parts that have no slot are dropped, which keeps the slots[part]
			// lookups below from missing.
			views = [.. views.Where(t => slots.ContainsKey(t.Part))];
		}

		// Likewise, a schedule is not placed when there is no CutList slot.
		if (list != null && !slots.ContainsKey(FrSheetPart.CutList))
		{
			list = null;
		}

		// Earlier managed text notes on this sheet are deleted, so the cut-list heading is written
		// fresh instead of stacking up on each run.
		var stale = new global::Autodesk.Revit.DB.FilteredElementCollector(_document).OwnedByView(sheet.Id).OfClass(typeof(global::Autodesk.Revit.DB.TextNote))
			.Where(e => ManagedElementStorage.Read(e)?.Purpose == "footing-sheet-part").Select(e => e.Id).ToList();
		if (stale.Count > 0)
		{
			_document.Delete(stale);
		}

		var text = RevitStandards.TextType(_document, TextRole.Detail, true);
		foreach (var (part, view) in views)
		{
			view.get_Parameter(global::Autodesk.Revit.DB.BuiltInParameter.VIEW_DESCRIPTION)?.Set(FrSheet.Heading(part));
		}

		if (list != null)
		{
			var slot = slots[FrSheetPart.CutList];
			// The heading sits 4 mm in from the left and 4 mm down from the top of the CutList
			// slot; slot Y grows upward, so Y + H is the top edge.
			var head = global::Autodesk.Revit.DB.TextNote.Create(_document, sheet.Id, Origin(slot.X + 4, slot.Y + slot.H - 4), FrSheet.Heading(FrSheetPart.CutList), text);
			ManagedElementStorage.Write(head, new ManagedElementRecord(KhElementIds.New(), head.UniqueId, "footing-sheet-part", null, $"{partition}|heading"));
		}

		var viewports = new global::Autodesk.Revit.DB.FilteredElementCollector(_document).OfClass(typeof(global::Autodesk.Revit.DB.Viewport)).Cast<global::Autodesk.Revit.DB.Viewport>()
				.Where(v => _document.GetElement(v.SheetId) == sheet).ToList();
		var already = views.Where(t => viewports.Any(v => v.ViewId == t.View.Id)).Select(t => t.View.Id).ToHashSet();
		// Viewports whose views are not in this sheet's list are removed, along with managed
		// schedule instances other than title block revision schedules.
		var gone = viewports.Where(v => !already.Contains(v.ViewId)).Select(v => v.Id)
			.Concat(new global::Autodesk.Revit.DB.FilteredElementCollector(_document, sheet.Id).OfClass(typeof(global::Autodesk.Revit.DB.ScheduleSheetInstance)).Cast<global::Autodesk.Revit.DB.ScheduleSheetInstance>()
				.Where(s => ManagedElementStorage.Read(s)?.Purpose == ManagedElementRecord.FootingSheetPart).Where(s => !s.IsTitleblockRevisionSchedule).Select(s => s.Id)).ToList();
		if (gone.Count > 0)
		{
			_document.Delete(gone);
		}

		viewports = viewports.Where(v => !gone.Contains(v.Id)).ToList();
		// Regenerating lets the deletions take effect before viewports are added and measured.
		_document.Regenerate();

		foreach (var (part, view) in views)
		{
			var slot = slots[part];
			// The viewport is centred in the usable area of the slot rather than in the whole
			// slot.
			var fit = FdFit.Usable(slot);
			var center = Origin(fit.X + fit.W / 2.0, fit.Y + fit.H / 2.0);
			var chosen = viewports.FirstOrDefault(v => v.ViewId == view.Id);
			// An existing viewport of the view on this sheet is reused; a new one is made only
			// when Revit allows the view on this sheet.
			if (chosen == null && global::Autodesk.Revit.DB.Viewport.CanAddViewToSheet(_document, sheet.Id, view.Id))
			{
				chosen = global::Autodesk.Revit.DB.Viewport.Create(_document, sheet.Id, view.Id, center);
			}

			if (chosen == null)
			{
				// A view that cannot be placed here is noted in SheetNotes and skipped, leaving
				// its slot empty.
				SheetNotes.Add($"{view.Name} อยู่บน Sheet อื่นแล้ว");
				continue;
			}

			var type = TitledViewport(chosen);
			if (type != null && chosen.GetTypeId() != type)
			{
				chosen.ChangeTypeId(type);
			}

			// The template is applied before the box is centred and measured, since it can change
			// the view's scale and so the box size.
			UseTemplate(view, FrSheet.KindOf(part));
			chosen.SetBoxCenter(center);
			// Regenerating makes GetBoxOutline report the size after the template change and the
			// move.
			_document.Regenerate();
			var outline = chosen.GetBoxOutline();
			var holds = FdFit.Holds(slot);
			// Only laid-out sheets are checked. A box wider or taller than the slot holds by more
			// than 0.5 mm marks the part as over; e.g. with 180 mm held, a 180.4 mm box passes and
			// 180.6 mm is over.
			if (layout != null && (Units.ToMillimetres(outline.MaximumPoint.X - outline.MinimumPoint.X) > holds.W + 0.5
				|| Units.ToMillimetres(outline.MaximumPoint.Y - outline.MinimumPoint.Y) > holds.H + 0.5))
			{
				FootingOver.Add(part);
			}

			var box = chosen.GetBoxOutline();
			// LabelOffset is relative to the box's lower-left corner, so the label lands 4 mm in
			// and 10 mm below the slot's top wherever the box ended up.
			chosen.LabelOffset = Origin(slot.X + 4, slot.Y + slot.H - 10) - new global::Autodesk.Revit.DB.XYZ(box.MinimumPoint.X, box.MinimumPoint.Y, 0);

			// the plan and the section carry fixed detail numbers.
			if (part is FrSheetPart.Plan or FrSheetPart.LongSection)
			{
				var detailNumber = chosen.get_Parameter(global::Autodesk.Revit.DB.BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
				if (detailNumber != null && !detailNumber.IsReadOnly)
				{
					// The long section gets detail number A and the plan gets B.
					var wanted = part == FrSheetPart.LongSection ? "A" : "B";
					if (detailNumber.AsString() != wanted)
					{
						try
						{
							// The number is set only when it differs. If Revit rejects it, the
							// message goes to SheetNotes and the layout carries on.
							detailNumber.Set(wanted);
						}
						catch (global::Autodesk.Revit.Exceptions.ArgumentException e)
						{
							SheetNotes.Add($"detail number {wanted}: {e.Message}");
						}
					}
				}
			}
		}

		if (list == null)
		{
			return sheet;
		}

		UseTemplate(list, "schedule");
		var scheduleSlot = slots[FrSheetPart.CutList];
		// Any existing instance of this schedule on the sheet is looked up so it can be moved
		// instead of duplicated.
		var on = new global::Autodesk.Revit.DB.FilteredElementCollector(_document, sheet.Id).OfClass(typeof(global::Autodesk.Revit.DB.ScheduleSheetInstance)).Cast<global::Autodesk.Revit.DB.ScheduleSheetInstance>()
			.FirstOrDefault(s => s.ScheduleId == list.Id);
		// The schedule goes 16 mm below the slot's top, under the heading placed 4 mm below it.
		var at = Origin(scheduleSlot.X + 4, scheduleSlot.Y + scheduleSlot.H - 16);
		if (on == null)
		{
			_ = global::Autodesk.Revit.DB.ScheduleSheetInstance.Create(_document, sheet.Id, list.Id, at);
		}
		else
		{
			on.Point = at;
		}

		return sheet;
	}

	/// <summary>A point of the footing sheet, given in millimetres from its page origin.</summary>
	private global::Autodesk.Revit.DB.XYZ Origin(double x, double y) =>
		new(_x0 + Units.ToFeet(x), _y0 + Units.ToFeet(y), 0);

	/// <summary>The partition a sheet view was made for: its record's source before the part.</summary>
	private static string? PartOf(global::Autodesk.Revit.DB.Element? view)
	{
		// Only the record's Source is used, cut at the last bar; e.g. "F1|plan" gives "F1" and
		// "a|b|c" gives "a|b". No record or no bar gives null.
		var source = view == null ? null : ManagedElementStorage.Read(view)?.Source;
		var at = source?.LastIndexOf('|') ?? -1;
		return at < 0 ? null : source![..at];
	}

	/// <summary>The index, within its footing set, of the sheet the view is placed on; -1 when it is on none.</summary>
	private int IndexOf(global::Autodesk.Revit.DB.Element? view) =>
		view == null ? -1 : new global::Autodesk.Revit.DB.FilteredElementCollector(_document).OfClass(typeof(global::Autodesk.Revit.DB.Viewport))
			.Cast<global::Autodesk.Revit.DB.Viewport>().Where(vp => vp.ViewId == view.Id)
			.Select(vp => ManagedElementStorage.Read(_document.GetElement(vp.SheetId))?.Source is { } key ? FrSheet.SheetOfKey(key) : null)
			.FirstOrDefault(k => k != null)?.Index ?? -1;

	/// <summary>Stamps an element's surface and cut overrides for a view.</summary>
	public void SetSurfaceOverride(string viewGlobalId, string elementGlobalId, SurfaceOverride value)
	{
		// The view id must resolve to a View or the call throws; the element id is resolved
		// without such a check.
		if (Resolve(viewGlobalId) is not global::Autodesk.Revit.DB.View view)
		{
			throw new InvalidOperationException("ไม่พบวิวที่จะลงสี");
		}

		var element = Resolve(elementGlobalId);
		// Starts from the view's current overrides for the element, so settings other than the six
		// set below are kept.
		var settings = view.GetElementOverrides(element.Id);
		settings.SetSurfaceForegroundPatternColor(ColourOf(value.SurfaceColor));
		settings.SetSurfaceForegroundPatternId(new global::Autodesk.Revit.DB.ElementId(value.SurfacePattern));
		settings.SetSurfaceForegroundPatternVisible(value.SurfaceVisible);
		settings.SetCutForegroundPatternColor(ColourOf(value.CutColor));
		settings.SetCutForegroundPatternId(new global::Autodesk.Revit.DB.ElementId(value.CutPattern));
		settings.SetCutForegroundPatternVisible(value.CutVisible);
		// Nothing on the view changes until the settings are written back here.
		view.SetElementOverrides(element.Id, settings);
	}

	/// <summary>Stamps the colorize record onto the view.</summary>
	public void SaveColorizeRecord(string viewGlobalId, ColorizeRecord record)
	{
		// The record is written only after the id is confirmed to resolve to a View.
		if (Resolve(viewGlobalId) is not global::Autodesk.Revit.DB.View view)
		{
			throw new InvalidOperationException("ไม่พบวิวที่จะบันทึกข้อมูลคืนสี");
		}

		ColorizeStorage.Write(view, record);
	}

	/// <summary>
	/// A null colour maps to RevitColor.InvalidColorValue; a non-null one becomes a Revit colour
	/// with the same R, G and B.
	/// </summary>
	private static RevitColor ColourOf(Rgb? colour) => colour == null ? RevitColor.InvalidColorValue : new RevitColor(colour.Value.R, colour.Value.G, colour.Value.B);
}
