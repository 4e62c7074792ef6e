using Core=Obtalix.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Line = Autodesk.Revit.DB.Line;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    private double _elevationTopMm;
    private Core.Rebar.DlLayout? _dl;
    private const string WeightParameter = "LORRIVAN_Rebar Weight (kg)";
    private const string FootingBendingDetailTypeName = "Footing Bending Detail(รายละเอียดตัดเหล็กฐานราก)";
    private IReadOnlyDictionary<Core.Rebar.FrSheetPart, int>? _scales;
    private const string RebarTagFamily = "Tag_Structural Rebar";
    private const string RebarTagTypeName = "Quantity&Type Name&Comment";
    private const string ShapeDetailTagFamily = "Tag_Structural Rebar_Shape Detail";
    private const string ViewTitleFamily = "View Title_View Name";
    private IReadOnlyList<Core.Rebar.DlLayout>? _footingSet;
    private readonly Document _document;
    private Dictionary<string, Element>? _byGlobalId;
    const int FloorPlan = -8;
    const int FrontElevation = -7;
    public const string SheetLineStyle = "LORRIVAN_กรอบกระดาษ";
    private const int PairSide = 1;
    public const string ToppingTypePrefix = "Topping(คอนกรีตทับหน้า)";
    public const string SlabEdgeFamilyPrefix = "SlabEdge(ขอบพื้น)";
    private const string DashName = "KH_Wiring Dash";
    private const double DashMm = 1.5;
    private const double GapMm = 1.5;

    /// <summary>
    /// The partition's beam sheet — the first sheet whose "beam-sheet-part" record names
    /// the partition's "|sheet" source; null until that partition has been written once.
    /// </summary>
    public ViewSheet? BeamSheetOf(string partition)
        => new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .FirstOrDefault(v =>
            {
                // Sheets without a stored record are skipped; the match is exact on both purpose
                // and source.
                var r = ManagedElementStorage.Read(v);
                return r is not null && r.Purpose == "beam-sheet-part" && r.Source == partition + "|sheet";
            });

    /// <summary>
    /// Every beam sheet the tool owns — one per partition — with the graphic state its caption
    /// carries: "beam-sheet-part" records whose source ends with "|sheet", ordered by sheet number.
    /// </summary>
    public IReadOnlyList<(ViewSheet Sheet, string Partition, Core.Rebar.BdSheetState State)> BeamSheets()
        => (from v in new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            let r = ManagedElementStorage.Read(v)
            where r is not null && r.Purpose == "beam-sheet-part" && r.Source is not null && r.Source.EndsWith("|sheet", StringComparison.Ordinal)
            let source = r.Source
            select (Sheet: v, Partition: source[..^"|sheet".Length], State: Core.Rebar.BdSheetState.Parse(r.Detail))).OrderBy(x => x.Sheet.SheetNumber, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Record a new graphic state into the sheet's caption, keeping everything else the caption says.
    /// </summary>
    public void KeepBeamSheetState(ViewSheet sheet, Core.Rebar.BdSheetState state)
    {
        var stored = ManagedElementStorage.Read(sheet);
        // A sheet with no stored record is left untouched, so state is only written onto sheets
        // this tool already manages.
        if (stored is not null)
            ManagedElementStorage.Write(sheet, stored with { Detail = state.ToJson() });
    }

    /// <summary>
    /// One partition's beam cut lists as one sheet. Each view starts at the first scale of its
    /// ladder; a view that overflows steps to the next coarser one and the sheet is drawn again,
    /// at most four more times. The scales of every round are kept in the sheet notes.
    /// </summary>
    public ViewSheet BeamSheet(RevitBeamRebar.Read read, IReadOnlyList<Rebar> bars, string partition, IReadOnlyList<string> grids, string numberPrefix, int numberStart, Core.Rebar.FrPaper paper, Func<Core.Rebar.BmSet, (byte, byte, byte)>? colour = null, Core.Rebar.DlLayout? layout = null)
    {
        // Each view's ladder of scales, keyed by the names the drawing step reports in _over; a
        // view whose ladder is empty gets no starting scale.
        var steps = new Dictionary<string, IReadOnlyList<int>>
        {
            ["elevation"] = Core.Rebar.BeamSheet.StepsOf(layout, "elevation"),
            ["section:0"] = Core.Rebar.BeamSheet.StepsOf(layout, "section-end"),
            ["section:1"] = Core.Rebar.BeamSheet.StepsOf(layout, "section-mid"),
            ["section:2"] = Core.Rebar.BeamSheet.StepsOf(layout, "section-con"),
            ["iso"] = Core.Rebar.BeamSheet.StepsOf(layout, "iso"),
        };
        SheetNotes.Clear();
        // Every view begins at the first rung of its ladder, so a redraw always starts from the
        // finest scale rather than from a previous sheet's result.
        _fit = steps.Where(p => p.Value.Count > 0).ToDictionary(p => p.Key, p => p.Value[0]);
        var tried = new List<string>();
        ViewSheet sheet;
        int rounds = 0;
        while (true)
        {
            // Overflow is collected afresh each round, so only views that overflow in this drawing
            // are stepped.
            _over.Clear();
            sheet = DrawBeamSheet(read, bars, partition, grids, numberPrefix, numberStart, paper, colour, layout);
            // One entry per round, with "!" after each view that overflowed, e.g. "elevation 1:50!
            // iso 1:25" followed later by "elevation 1:75 iso 1:25".
            tried.Add(string.Join(" ", _fit.Select(f => $"{f.Key} 1:{f.Value}{(_over.Contains(f.Key) ? "!" : "")}")));
            bool moved = false;
            foreach (var view in _over.ToList())
            {
                // A view with no coarser rung left keeps its scale; when no view can move, the
                // loop ends even though overflow remains.
                if (steps.TryGetValue(view, out var ladder) && _fit.TryGetValue(view, out var scale)
                    && Core.Rebar.DetailLayout.Next(ladder, scale) is int next)
                {
                    _fit[view] = next;
                    moved = true;
                }
            }
            // The first drawing plus at most four redraws, so five rounds at most; the sheet
            // returned is the last one drawn, overflowing or not.
            if (!moved || rounds >= 4)
                break;
            rounds++;
        }
        // Rounds are joined with arrows in the order they were drawn; the notes were cleared at
        // the start, so only this sheet's rounds appear.
        SheetNotes.Add("scales " + string.Join(" → ", tried));
        return sheet;
    }

    public static Action<string>? Stepped { get; set; }
}
