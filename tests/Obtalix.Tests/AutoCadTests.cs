/*
 * Runs the KHFLATDIMS command on a drawing that holds one rotated dimension whose block carries a
 * line and a text. Afterwards, model space must hold just those two pieces, each on the
 * dimension's DIM layer. The command is found the way AutoCAD finds it when loading the plug-in:
 * by reflecting over the assembly for CommandMethod attributes. The same check also fixes the
 * plug-in's command set at KHCADSET and KHFLATDIMS.
 */
extern alias AutoCad;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AutoCad::Obtalix.AutoCad;
using Xunit;

namespace Obtalix.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, so this class and CadSetRunTests never
/// switch AutoCAD's active document under each other.
/// </summary>
[Collection("AutoCAD")] // the stand-in's drawing in front is AutoCAD's one, shared
public class AutoCadTests
{
    [Fact]
    public void FlatDimsLeavesTheDimensionsPiecesOnItsLayerInItsPlace()
    {
        var document = Application.DocumentManager.Add("acadiso.dwt");
        // The command is invoked without arguments, and the result is read from this document's
        // database, so the document is made active first.
        Application.DocumentManager.MdiActiveDocument = document;
        var db = document.Database;
        using (var tr = db.TransactionManager.StartTransaction())
        {
            // A name starting with * makes the block anonymous, like a dimension's own block. Its
            // line and text are the pieces the command is expected to leave behind.
            var block = new BlockTableRecord { Name = "*D1" };
            ((BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForWrite)).Add(block);
            tr.AddNewlyCreatedDBObject(block, true);
            foreach (Entity piece in new Entity[] { new Line(Point3d.Origin, new Point3d(100, 0, 0)), new DBText { TextString = "100" } })
            {
                block.AppendEntity(piece);
                tr.AddNewlyCreatedDBObject(piece, true);
            }
            // Only the dimension is put on DIM, so the layer check at the end shows that the
            // pieces were moved onto its layer.
            var dimension = new RotatedDimension { Layer = "DIM", DimBlockId = block.ObjectId };
            ((BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite)).AppendEntity(dimension);
            tr.AddNewlyCreatedDBObject(dimension, true);
            tr.Commit();
        }

        // AutoCAD finds the plug-in's commands by their attribute when it NETLOADs the DLL.
        var commands = typeof(FlattenDimensionsCommand).Assembly.GetTypes().SelectMany(t => t.GetMethods())
            .Where(m => m.GetCustomAttribute<CommandMethodAttribute>() is not null)
            .ToDictionary(m => m.GetCustomAttribute<CommandMethodAttribute>()!.GlobalName);
        // Order() sorts the global names, so the check does not depend on the order in which
        // reflection returns methods.
        Assert.Equal(["KHCADSET", "KHFLATDIMS"], commands.Keys.Order());
        // The command method is static, hence the null target and null argument list.
        commands["KHFLATDIMS"].Invoke(null, null);

        using var read = db.TransactionManager.StartTransaction();
        var left = ((BlockTableRecord)read.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForRead))
            .Cast<ObjectId>().Select(id => (Entity)read.GetObject(id, OpenMode.ForRead)).ToList();
        // Assert.Collection demands exactly two entities, the line and then the text, so the
        // dimension itself must be gone from model space.
        Assert.Collection(left, line => Assert.IsType<Line>(line), text => Assert.Equal("100", Assert.IsType<DBText>(text).TextString));
        Assert.All(left, e => Assert.Equal("DIM", e.Layer));
    }
}
