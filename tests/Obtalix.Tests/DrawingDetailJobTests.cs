using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Commands;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

/// <summary>Drawing Detail's column, slab and stair sheets, drawn from the command's own rows on a stand-in
/// document; then the sheets and the states kept on them are read back.</summary>
public class DrawingDetailJobTests
{
    [Fact]
    public void DrawingDetailDrawsAColumnASlabAndAStairSheetFromItsRowsAndKeepsEachRowsTitle()
    {
        var doc = new Document();
        var level = Level1(doc);
        FamilySymbol type;
        FamilyInstance column;
        Floor floor;
        Stairs stairs;
        using (var t = new Transaction(doc, "model"))
        {
            t.Start();
            BarTypes(doc, ("DB10", 10.0), ("DB12", 12.0), ("DB16", 16.0), ("RB6", 6.0), ("RB9", 9.0));
            // A column of type mark C1 with the Column Rebar job's bars.
            type = Load(doc, Rfa("C 300", BuiltInCategory.OST_StructuralColumns, Box(-150, -150, 150, 150), 0, 3000, folder: Folder("rfa")));
            type.get_Parameter(BuiltInParameter.ALL_MODEL_TYPE_MARK)!.Set("C1");
            column = doc.Create.NewFamilyInstance(Mm(0, 0), type, level, StructuralType.Column);
            var cs = ColumnRebarSettings.Default;
            RevitColumnRebar.SetCovers(column, cs.Covers);
            var cr = RevitColumnRebar.Of(column)!;
            RevitColumnRebar.Make(cr, ColumnRebarPlanner.Plan(cr.Shape, cs, CrPlace.Alone(cr.Shape)), cs);
            // A structural floor marked S1 with the Slab Rebar job's area reinforcement.
            var loop = new CurveLoop();
            XYZ[] c = [Mm(1000, 0), Mm(6000, 0), Mm(6000, 4000), Mm(1000, 4000)];
            for (int i = 0; i < 4; i++) loop.Append(Line.CreateBound(c[i], c[(i + 1) % 4]));
            floor = Floor.Create(doc, [loop], new FilteredElementCollector(doc).OfClass(typeof(FloorType)).FirstElementId(), level.Id, true, null, 0);
            floor.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.Set("S1");
            var ss = new SlabRebarSettings([SbType.Default("S1", SbKind.OnBeams)]);
            var sr = RevitSlabRebar.ReadFloor(floor)!;
            RevitSlabRebar.Make(sr, SlabRebarPlanner.Plan(sr.Bays, sr.Bays.ToDictionary(b => b.No, _ => "S1"), ss, sr.Outline, sr.Holes, sr.CoverSide), ss);
            // A straight stair marked ST1, 9 risers of 175 on 250 goings, with the Stair Rebar job's bars.
            var top = Level.Create(doc, 1575 / Ft);
            using (var scope = new StairsEditScope(doc, "stairs"))
            {
                var id = scope.Start(level.Id, top.Id);
                stairs = (Stairs)doc.GetElement(id)!;
                stairs.DesiredRisersNumber = 9;
                stairs.ActualTreadDepth = 250 / Ft;
                StairsRun.CreateStraightRun(doc, id, Line.CreateBound(Mm(0, 6000), Mm(2000, 6000)), StairsRunJustification.Center).ActualRunWidth = 1200 / Ft;
                scope.Commit(null!);
            }
            stairs.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)!.Set("ST1");
            var st = RevitStairRebar.ReadStairs(stairs)!;
            var stType = StType.Default("ST1", StKind.Straight);
            RevitStairRebar.Make(st, StairRebarPlanner.Plan(st.FlightList, st.LandingList, stType, st.Cover), new StairRebarSettings([stType]));
            t.Commit();
        }

        // Session.Rows' reads of the picks, then Session.Create's Column, Slab and Stair branches in its one
        // transaction, on the bar's defaults (its own layout, prefixes C-, S- and ST- from 1); the bar notes
        // kept with each state are the session's own and stay out.
        var columnRow = Assert.Single(DetailRows.Columns(doc, [column]));
        var slabRow = Assert.Single(DetailRows.Slabs([floor]));
        var stairRow = Assert.Single(DetailRows.Stairs([stairs]));
        var writer = new RevitModelWriter(doc);
        using (var t = new Transaction(doc, "Drawing Detail: แบบขยาย"))
        {
            t.Start();
            writer.KeepColumnSheetState(writer.ColumnSheet(columnRow.Stack, columnRow.Bars, columnRow.Partition, "C-", 1, FdQuick.DefaultPaper),
                new([.. columnRow.Stack.Select(r => r.Column.UniqueId)], columnRow.Title, [], null!, DateTime.Now));
            writer.KeepSlabSheetState(writer.SlabSheet(slabRow.Floors, slabRow.Reinforcement, slabRow.Mark, "S-", 1, FdQuick.DefaultPaper)!,
                new([.. slabRow.Floors.Select(f => f.Floor.UniqueId)], slabRow.Title, [], null!, DateTime.Now));
            writer.KeepStairSheetState(writer.StairSheet(stairRow.Read, stairRow.Bars, stairRow.Name, "ST-", 1, FdQuick.DefaultPaper),
                new([stairs.UniqueId], stairRow.Name, [], null!, DateTime.Now));
            t.Commit();
        }

        Assert.NotEmpty(columnRow.Bars);
        Assert.NotEmpty(slabRow.Reinforcement);
        Assert.NotEmpty(stairRow.Bars);
        Assert.Equal([("C-01", $"N{-type.Id.Value}", "เสา C1"), ("S-01", "S1", "Generic 150mm · หนา 150 มม."), ("ST-01", "ST1", "ST1")],
            [.. writer.ColumnSheets().Concat(writer.SlabSheets()).Concat(writer.StairSheets()).Select(s => (s.Sheet.SheetNumber, s.Partition, s.State.Title))]);
        Assert.All([writer.ColumnSheetOf(columnRow.Partition), writer.SlabSheetOf("S1")!, writer.StairSheetOf("ST1")!],
            sheet => Assert.NotEmpty(sheet.GetAllPlacedViews()));
    }
}
