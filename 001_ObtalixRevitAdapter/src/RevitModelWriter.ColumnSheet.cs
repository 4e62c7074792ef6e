using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Rebar;
using Obtalix.Core.Setup;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter
{
    /// <summary>One beam-detail sheet for one partition.</summary>
    /// <exclude/>
    ViewSheet PlaceBeamSheet(string partition,
        IReadOnlyList<(BdPart Role, string Label, View View)> views,
        ViewSchedule list, string numberPrefix, int numberStart, FrPaper paper)
    {
        var sheet = BeamSheetOf(partition);
        string key = partition + "|sheet";
        // Only a new sheet gets a number. The number is the next free one among this writer's own
        // sheets, starting at numberStart.
        if (sheet == null)
        {
            sheet = ViewSheet.Create(_document,
                (_dl != null ? TitleBlockOf(_dl.TitleBlock) : null) ?? PaperOf(paper));
            ManagedElementStorage.Write(sheet, new ManagedElementRecord(
                KhElementIds.New(), sheet.UniqueId, "beam-sheet-part", null, key));
            var taken = new FilteredElementCollector(_document).OfClass(typeof(ViewSheet))
                .Cast<ViewSheet>().Where(BelongsToUs)
                .Select(s => s.SheetNumber).ToList();
            sheet.SheetNumber = FdQuick.NextNumber(numberPrefix, numberStart, taken);
        }
        sheet.Name = Obtalix.Core.Rebar.BeamSheet.SheetName(partition);

        // Blank paper reserves no legend band — the grid is the whole sheet.  The project's own
        // sheets (a Pass 13 layout) are already fitted to their own title block.
        var rect = sheet.Outline;
        double width = rect.Max.U - rect.Min.U, height = rect.Max.V - rect.Min.V;
        var (zones, slots) = _dl != null ? Obtalix.Core.Rebar.BeamSheet.FromLayout(_dl) : default;
        var grid = _dl != null
            ? zones
            : Obtalix.Core.Rebar.BeamSheet.Layout(
                Units.ToMillimetres(width),
                Units.ToMillimetres(height),
                IsBlankPaper(sheet) ? 0
                    : Units.ToMillimetres(width) * 0.15);
        double x0 = rect.Min.U, y0 = rect.Min.V;

        XYZ Pt(double x, double y) => new XYZ(
            x0 + UnitUtils.ConvertToInternalUnits(x, UnitTypeId.Millimeters),
            y0 + UnitUtils.ConvertToInternalUnits(y, UnitTypeId.Millimeters), 0);

        // A heading is a labelled box.
        var stale = new FilteredElementCollector(_document).OwnedByView(sheet.Id)
            .OfClass(typeof(TextNote)).Where(e => ManagedElementStorage.Read(e)?.Purpose == "beam-sheet-part")
            .Select(e => e.Id).ToList();
        if (stale.Count > 0) _document.Delete(stale);
        var headStyle = RevitStandards.TextType(_document, TextRole.Heading, true);
        foreach (var line in new[]
            {
                (BdPart.Sections, "BEAM SECTIONS (รูปตัด)"),
                (BdPart.Schedule, Obtalix.Core.Rebar.BeamSheet.Heading(BdPart.Schedule)),
            })
        {
            if (!grid.TryGetValue(line.Item1, out var box)) continue;
            var head = TextNote.Create(_document, sheet.Id,
                Pt(box.X + 4, box.Y + box.H - 4), line.Item2, headStyle);
            ManagedElementStorage.Write(head, new ManagedElementRecord(
                KhElementIds.New(), head.UniqueId, "beam-sheet-part", null, partition + "|heading"));
        }

        var vps = new FilteredElementCollector(_document).OfClass(typeof(Viewport))
            .Cast<Viewport>().Where(WeOwnIt).ToList();
        // An old Pass 9 sheet's schedule is full of its own detail views — take it out too.
        var goneViews = vps.Where(v => v.SheetId == sheet.Id)
            .Select(vp => vp.Id)
            .Concat(new FilteredElementCollector(_document, sheet.Id)
                .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
                .Where(s => BelongsToUs(s.ScheduleId))
                .Select(s => s.Id)).ToList();
        // Viewports on this sheet are deleted and recreated, so only viewports on other sheets
        // stay in the list.
        vps = vps.Where(v => v.SheetId != sheet.Id).ToList();
        if (goneViews.Count > 0) _document.Delete(goneViews);

        // Regenerate so the drawings' real sizes are known: views must not overlap, and a
        // viewport never overlaps the schedule either — the sheet is fixed, the drawings aren't.
        _document.Regenerate();

        var beams = views.Where(v => v.Role == BdPart.Sections).ToList();
        foreach (var (role, _, view) in views)
        {
            int index = beams.FindIndex(v => v.View.Id == view.Id);
            // A foundation beam has more views than one sheet has room for; the overflow's
            // viewport of a previous sheet is removed rather than overwritten.
            if (!grid.TryGetValue(role, out var box) ||
                (_dl != null && role == BdPart.Sections && index >= slots.Count))
            {
                var stale2 = vps.FirstOrDefault(v => v.ViewId == view.Id);
                if (stale2 != null) _document.Delete(stale2.Id);
                continue;
            }
            if (role == BdPart.Sections)
            {
                // Without a layout, the section zone is split into equal columns, one per beam,
                // with 8 mm taken off the height for the heading. Math.Max keeps an empty beam
                // list from dividing by zero.
                box = _dl != null ? slots[index]
                    : new FrSlot(box.X + index * (box.W / Math.Max(1, beams.Count)), box.Y,
                        box.W / Math.Max(1, beams.Count), box.H - 8);
            }
            var usable = FdFit.Usable(box);
            var at = role == BdPart.Elevation
                ? Pt(usable.X + usable.W / 2, usable.Y + usable.H - _elevationTopMm)
                : Pt(usable.X + usable.W / 2, usable.Y + usable.H / 2);

            // This sheet's viewports were deleted above, so each view is placed anew.
            var vp = Viewport.CanAddViewToSheet(_document, sheet.Id, view.Id)
                ? Viewport.Create(_document, sheet.Id, view.Id, at) : null;
            // A view placed on another sheet cannot be added here. It is reported in the notes and
            // skipped.
            if (vp == null)
            {
                // Already on another sheet: Revit can't move it silently (Pass 10)
                SheetNotes.Add(view.Name + " อยู่บน Sheet อื่นแล้ว");
                continue;
            }
            var tType = TitledViewport(vp);
            if (tType != null && vp.GetTypeId() != tType) vp.ChangeTypeId(tType);
            vp.SetBoxCenter(at);
            _document.Regenerate();
            var box3 = vp.GetBoxOutline();
            double hh = Units.ToMillimetres(box3.MaximumPoint.X - box3.MinimumPoint.X);
            double vv = Units.ToMillimetres(box3.MaximumPoint.Y - box3.MinimumPoint.Y);
            // Half a millimetre of slack keeps rounding in the outline from flagging a drawing
            // that fits exactly.
            if (hh > usable.W + 0.5 || vv > usable.H + 0.5)
                _over.Add(role == BdPart.Elevation ? "elevation"
                    : role == BdPart.Sections ? $"section:{Math.Min(index, 2)}" : "iso");
            if (role == BdPart.Elevation)
            {
                // the box is centred on the outline's origin, so move by the offset
                double top = vp.GetBoxOutline().MaximumPoint.Y;
                // After the view is centred, it is moved up so the top of its outline lands on the
                // zone's top edge.
                vp.SetBoxCenter(vp.GetBoxCenter() +
                    new XYZ(0, Pt(0, usable.Y + usable.H).Y - top, 0));
                // The outline read for the label below is only valid after this regenerate.
                _document.Regenerate();   // the label's own Y is only real after this
            }

            if (role == BdPart.Sections)
            {
                if (_codes.TryGetValue(view.Id, out var code))
                {
                    var param = vp.get_Parameter(BuiltInParameter.VIEWPORT_DETAIL_NUMBER);
                    if (param != null && !param.IsReadOnly && param.AsString() != code)
                    {
                        // A rejected detail number is retried with a digit appended (code2 up to
                        // code9). The first value Revit accepts wins, and if all nine are refused
                        // the number is left as it was.
                        for (int k = 1; k < 10; k++)
                        {
                            try { param.Set(k == 1 ? code : code + k); break; }
                            catch (Autodesk.Revit.Exceptions.ArgumentException) { }
                        }
                    }
                }

                // A section's outline is lifted so its bottom sits 12 mm above the zone floor. Its
                // label then goes 6 mm above the floor, under the drawing.
                double space = Pt(0, usable.Y + 12).Y;
                var o = vp.GetBoxOutline();
                vp.SetBoxCenter(vp.GetBoxCenter() + new XYZ(0, space - o.MinimumPoint.Y, 0));
                _document.Regenerate();
                o = vp.GetBoxOutline();
                // LabelOffset is measured from the outline's minimum point, so it is computed
                // against the outline after the move.
                vp.LabelOffset = new XYZ(0, Pt(0, usable.Y + 6).Y - o.MinimumPoint.Y, 0);
            }
            else
            {
                var o = vp.GetBoxOutline();
                vp.LabelOffset = Pt(box.X + 4, box.Y + box.H - 10) -
                    new XYZ(o.MinimumPoint.X, o.MinimumPoint.Y, 0);
            }
        }

        var sched = new FilteredElementCollector(_document, sheet.Id)
            .OfClass(typeof(ScheduleSheetInstance)).Cast<ScheduleSheetInstance>()
            .FirstOrDefault(BelongsToUs);
        if (!grid.TryGetValue(BdPart.Schedule, out var sbox))
        {
            // With no schedule zone, a schedule left from an earlier layout is removed.
            if (sched != null) _document.Delete(sched.Id);
            return sheet;
        }
        var pt = Pt(sbox.X + 4, sbox.Y + sbox.H - 9);
        if (sched == null) sched = ScheduleSheetInstance.Create(_document, sheet.Id, list.Id, pt);
        // A reused schedule instance is moved to the zone's current top-left corner.
        sched.Point = pt;
        ScheduleRows(sched);
        return sheet;
    }

    public ViewSheet ColumnSheetOf(string partition) =>
        new FilteredElementCollector(_document).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>().FirstOrDefault(v =>
            {
                var r = ManagedElementStorage.Read(v);
                return r?.Purpose == "column-sheet-part" && r.Source == partition + "|sheet";
            });

    /// <summary>Pass 15 FD: every column sheet with its partition and its state.  The state
    /// is the sheet's own RECORD.</summary>
    public IReadOnlyList<(ViewSheet Sheet, string Partition, BdSheetState State)> ColumnSheets() =>
        new FilteredElementCollector(_document).OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Select(v => (Sheet: v, Record: ManagedElementStorage.Read(v)))
            .Where(x => x.Record?.Purpose == "column-sheet-part"
                && x.Record.Source is { } s && s.EndsWith("|sheet", StringComparison.Ordinal))
            .Select(x => (x.Sheet,
                Partition: x.Record.Source[..^"|sheet".Length],
                State: BdSheetState.Parse(x.Record.Detail)))
            .OrderBy(x => x.Sheet.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();

    public ViewSheet ColumnSheet(IReadOnlyList<RevitColumnRebar.Read> stack,
        IReadOnlyList<Rebar> bars, string partition, string numberPrefix, int numberStart,
        FrPaper paper, DlLayout layout = null)
    {
        // Each zone has its own ladder of scales. A zone whose ladder is empty gets no starting
        // entry in _fit and is never re-scaled.
        var layoutSteps = new Dictionary<string, IReadOnlyList<int>>
        {
            ["elevation"] = Obtalix.Core.Rebar.ColumnSheet.StepsOf(layout, "elevation"),
            ["section"] = Obtalix.Core.Rebar.ColumnSheet.StepsOf(layout, "section"),
            ["iso"] = Obtalix.Core.Rebar.ColumnSheet.StepsOf(layout, "iso"),
        };
        SheetNotes.Clear();
        // Each drawing starts at the first scale on its ladder.
        _fit = layoutSteps.Where(p => p.Value.Count > 0).ToDictionary(p => p.Key,
            p => p.Value[0]);
        // The sheet re-fits zone by zone: a zone that overruns its scale is RE-PLACED on the
        // next down-ladder scale, not squeezed into the zone it has.
        var trail = new List<string>();
        ViewSheet sheet;
        int guard = 0;
        while (true)
        {
            _over.Clear();
            // The whole sheet is redrawn on each pass at the current scales, and _over collects
            // the zones that still overran.
            sheet = DrawColumnSheet(stack, bars, partition, numberPrefix, numberStart, paper,
                layout);
            // Each pass logs one line such as "elevation 1:50! section 1:20", where "!" marks a
            // zone that overran at that scale.
            trail.Add(string.Join(" ", _fit.Select(f =>
                f.Key + " 1:" + f.Value + (_over.Contains(f.Key) ? "!" : ""))));
            bool more = false;
            foreach (var over in _over.ToList())
            {
                if (!layoutSteps.TryGetValue(over, out var steps) ||
                    !_fit.TryGetValue(over, out int current)) continue;
                if (DetailLayout.Next(steps, current) is { } next)
                {
                    _fit[over] = next;
                    more = true;
                }
            }
            // A pass ends when no overrun zone has a smaller scale left. The guard caps the loop
            // at five draws, so a ladder that keeps stepping cannot loop forever.
            if (!more || ++guard > 4) break;
        }
        SheetNotes.Add("scales " + string.Join(" → ", trail));
        return sheet;
    }

    /// <summary>Pass 15 FD: keep the sheet's own state on the sheet's own record.</summary>
    public void KeepColumnSheetState(ViewSheet sheet, BdSheetState state)
    {
        var r = ManagedElementStorage.Read(sheet);
        // A sheet without a record is left untouched. Otherwise the state replaces only the Detail
        // field and the rest of the record is kept.
        if (r != null) ManagedElementStorage.Write(sheet, r with { Detail = state.ToJson() });
    }
}
