/*
 * Builds one drawing out of a job's sheets. For each sheet it reads two drawings: the page
 * drawing, which supplies the model-space content and its extents, and the sheet drawing, which
 * supplies the units, linetype scales and layout settings. Each page is copied into the new model
 * space, scaled by the sheet's scale and placed on a grid. It then gets a layout whose single
 * viewport frames the page at 1:scale. Layouts not named by a sheet are then deleted and the
 * drawing is saved. Raster image paths are cut to bare file names, and if any were cut the drawing
 * is saved again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcadApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using Obtalix.Core.CadSet;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Obtalix.AutoCad;

/// <summary>Merges the exported drawings into one DWG — model space side by side, every exported layout behind a viewport.</summary>
internal sealed class CadSetMerge(CadSetJob job)
{
    /// <summary>
    /// Viewport frames go on this layer. NonPlottingLayer returns it if it already exists, and
    /// otherwise creates it as non-plotting.
    /// </summary>
    private const string ViewportLayer = "Defpoints";

    public void Run()
    {
        var manager = AcadApp.DocumentManager;
        var document = manager.Add("acadiso.dwt");
        // The new document is made active before the work, because AddLayout and KeepOnlyLayouts
        // act through LayoutManager.Current rather than through db.
        manager.MdiActiveDocument = document;

        using (document.LockDocument())
        {
            var db = document.Database;

            // Holds every opened source database so that the finally block can dispose of them,
            // including after a failure partway through the loop.
            var read = new List<(CadSetJobSheet Sheet, Database Model, Database Page, Extents3d Extents)>();
            try
            {
                foreach (var sheet in job.Sheets)
                {
                    Trail.Write($"read {sheet.LayoutName}");
                    var page = Read(sheet.PageDwgPath);
                    read.Add((sheet, Read(sheet.DwgPath), page, ModelExtents(page)));
                }

                if (read.Count > 0)
                    TakeDrawingSettings(read[0].Model, db);   // the drawing's own scale / insert units

                // Each size is the page's extents times its scale, so a 420 by 297 page at scale
                // 50 needs a 21000 by 14850 cell.
                var sizes = read.Select(s => Scaled(s.Extents, s.Sheet.Scale)).ToList();
                var cells = ModelSpaceGrid.Place(sizes, job.PerRow);

                for (int i = 0; i < read.Count; i++)
                {
                    var (sheet, model, page, extents) = read[i];
                    // A scale of zero or below counts as 1, as it does in Scaled and AddLayout.
                    var scale = Math.Max(1, sheet.Scale);

                    // The page's top-left corner is the point it is placed by: the scaling about
                    // that corner is applied first, and the displacement then moves the corner
                    // onto the cell point. For example, (0,297) at scale 50 stays at (0,297) and
                    // then lands on a cell at (1000,5000).
                    var top = new Point3d(extents.MinPoint.X, extents.MaxPoint.Y, 0);
                    var move = Matrix3d.Displacement(new Point3d(cells[i].X, cells[i].Y, 0) - top)
                             * Matrix3d.Scaling(scale, top);

                    Trail.Write($"page {sheet.LayoutName} ×{scale}");
                    CloneModel(page, db, move);

                    // The cell point is the scaled page's top-left corner, so its centre lies half
                    // a width to the right and half a height down; the layout's viewport looks at
                    // this point.
                    var pageCentreX = cells[i].X + sizes[i].Width / 2;
                    var pageCentreY = cells[i].Y - sizes[i].Height / 2;
                    Trail.Write($"layout {sheet.LayoutName}");
                    AddLayout(model, db, sheet.LayoutName, extents, new Point2d(pageCentreX, pageCentreY), scale);
                }

                Trail.Write("tidy layouts");
                // Layout names are matched without regard to case, the same as for Model in
                // KeepOnlyLayouts.
                KeepOnlyLayouts(db, job.Sheets.Select(sheet => sheet.LayoutName)
                                             .ToHashSet(StringComparer.OrdinalIgnoreCase));
            }
            finally
            {
                foreach (var (_, model, page, _) in read) { model.Dispose(); page.Dispose(); }
            }

            // The drawing is saved with the Model tab current.
            LayoutManager.Current.CurrentLayout = "Model";
            Trail.Write("save");
            db.SaveAs(job.OutputPath, DwgVersion.Current);
            Trail.Write("images");
            // The second save happens only if at least one image path was changed.
            if (ImagesBesideTheDrawing(db) > 0)
                db.SaveAs(job.OutputPath, DwgVersion.Current);   // the names changed: resave for the file to be found
        }

        // The document only served to build the file, which is already saved, so it is closed
        // without saving.
        document.CloseAndDiscard();
    }

    // Keep only the images' file names, so the folder beside the DWG is where they are looked for.
    private static int ImagesBesideTheDrawing(Database db)
    {
        int changed = 0;
        using var tr = db.TransactionManager.StartTransaction();
        var named = (DBDictionary)tr.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);
        // A drawing without images has no image dictionary, so the method returns 0 and nothing is
        // resaved.
        if (named.Contains("ACAD_IMAGE_DICT"))
        {
            var images = (DBDictionary)tr.GetObject(named.GetAt("ACAD_IMAGE_DICT"), OpenMode.ForRead);
            foreach (DBDictionaryEntry entry in images)
            {
                // Entries that are not image definitions, or that have an empty path, are left
                // alone and not counted.
                if (tr.GetObject(entry.Value, OpenMode.ForWrite) is not RasterImageDef def
                 || def.SourceFileName.Length == 0)
                    continue;
                // If setting the name fails, the image keeps its full path, the failure is logged,
                // and it is not counted.
                try
                {
                    def.SourceFileName = Path.GetFileName(def.SourceFileName);
                    changed++;
                }
                catch (Exception ex)
                {
                    Trail.Write($"  image {def.SourceFileName} kept: {ex.ErrorStatus}");
                }
            }
        }
        tr.Commit();
        return changed;
    }

    private static Database Read(string path)
    {
        // Creates an empty database with no document, into which the file is read.
        var db = new Database(false, true);
        db.ReadDwgFile(path, FileOpenMode.OpenForReadAndAllShare, true, string.Empty);
        // Reads the rest of the file into memory and closes it, so the database stays usable after
        // the file is released.
        db.CloseInput(true);
        return db;
    }

    /// <summary>A page's size at its own scale.</summary>
    private static SheetSize Scaled(Extents3d paper, int scale) =>
        new((paper.MaxPoint.X - paper.MinPoint.X) * Math.Max(1, scale),
            (paper.MaxPoint.Y - paper.MinPoint.Y) * Math.Max(1, scale));

    /// <summary>Keep the drawing's scale and units so everything on the sheet comes out to its own size.</summary>
    private static void TakeDrawingSettings(Database src, Database db)
    {
        db.Insunits     = src.Insunits;
        db.Measurement  = src.Measurement;
        db.Ltscale      = src.Ltscale;
        db.Psltscale    = src.Psltscale;
    }

    private static Extents3d ModelExtents(Database src)
    {
        using var tr = src.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(src), OpenMode.ForRead);
        // Grows a box over the bounds of each entity that has bounds.
        Extents3d? union = null;
        foreach (ObjectId id in ms)
        {
            if (tr.GetObject(id, OpenMode.ForRead) is not Entity entity)
                continue;
            Extents3d extents;
            // Entities whose Bounds is null or throws are left out of the box.
            try { if (entity.Bounds is not { } b) continue; extents = b; }      // some entities have none
            catch (Autodesk.AutoCAD.Runtime.Exception) { continue; }
            if (union is { } current) { current.AddExtents(extents); union = current; }
            else union = extents;
        }
        tr.Commit();
        // A model space with no measurable entity gives a zero-size box at the origin.
        return union ?? new Extents3d(Point3d.Origin, Point3d.Origin);
    }

    /// <summary>Copy the source's model space into the drawing's and move the copies by <paramref name="move"/>.</summary>
    private static void CloneModel(Database src, Database db, Matrix3d move)
    {
        var ids = new ObjectIdCollection();
        using (var srcTr = src.TransactionManager.StartTransaction())
        {
            // Collects every object in the source's model space.
            foreach (ObjectId id in (BlockTableRecord)srcTr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(src), OpenMode.ForRead))
                ids.Add(id);
            srcTr.Commit();
        }
        if (ids.Count == 0) return;
        Trail.Write($"  clone {ids.Count} object(s)");

        var map = new IdMapping();
        // Block, layer and other records whose names already exist in the drawing arrive under
        // changed names instead of replacing the existing ones.
        src.WblockCloneObjects(ids, SymbolUtilityServices.GetBlockModelSpaceId(db), map,
                               DuplicateRecordCloning.MangleName, false);
        Trail.Write("  cloned");

        using var tr = db.TransactionManager.StartTransaction();
        foreach (IdPair pair in map)
        {
            // Only the objects that were asked for are moved. Records and block contents cloned
            // along with them are skipped, so block contents move only through their inserts.
            if (!pair.IsPrimary || !pair.IsCloned) continue;
            if (tr.GetObject(pair.Value, OpenMode.ForWrite) is Entity entity)
                entity.TransformBy(move);
        }
        tr.Commit();
    }

    /// <summary>A paper-space layout whose viewport is the size of <paramref name="paper"/> and shows the model
    /// centred on <paramref name="pageCentre"/> at 1:<paramref name="scale"/>, with the drawing's layout settings.</summary>
    private static void AddLayout(Database revit, Database db, string name, Extents3d paper,
                                  Point2d pageCentre, int scale)
    {
        // The sheet drawing's first non-empty paper layout, or Null if it has none. In that case
        // the new layout keeps its own settings.
        var template = RevitLayout(revit);

        var manager = LayoutManager.Current;
        Trail.Write("  create");
        var layoutId = manager.CreateLayout(name);
        Trail.Write("  current");
        manager.CurrentLayout = name;

        Trail.Write("  copy settings");
        using var tr = db.TransactionManager.StartTransaction();
        var layout = (Layout)tr.GetObject(layoutId, OpenMode.ForWrite);
        if (!template.IsNull)
            using (var src = revit.TransactionManager.StartTransaction())
            {
                // Copies the template's layout and plot settings onto the new layout.
                layout.CopyFrom((Layout)src.GetObject(template, OpenMode.ForRead));
                src.Commit();
            }

        Trail.Write("  clear");
        var vps = layout.GetViewports();
        // The first viewport that GetViewports returns is the layout's own paper viewport, and it
        // is never erased.
        var keep = vps.Count > 0 ? vps[0] : ObjectId.Null;
        var ps  = (BlockTableRecord)tr.GetObject(layout.BlockTableRecordId, OpenMode.ForWrite);
        Viewport? inherited = null;
        foreach (ObjectId id in ps)
        {
            if (id == keep) continue;
            var obj = tr.GetObject(id, OpenMode.ForWrite);
            // the first viewport besides the paper one is reused, everything else goes
            if (inherited is null && obj is Viewport vp) { inherited = vp; continue; }
            obj.Erase();
        }

        // Remembers whether the viewport was created here, because only a new viewport is switched
        // on. A reused one keeps its own on/off state.
        var created = inherited is null;
        if (inherited is null)
        {
            Trail.Write("  new viewport");
            inherited = new Viewport();
            ps.AppendEntity(inherited);
            tr.AddNewlyCreatedDBObject(inherited, true);
        }

        Trail.Write("  fit viewport");
        // The viewport sits over the page's paper extents and has the same size.
        inherited.CenterPoint = new Point3d((paper.MinPoint.X + paper.MaxPoint.X) / 2,
                                            (paper.MinPoint.Y + paper.MaxPoint.Y) / 2, 0);
        inherited.Width  = paper.MaxPoint.X - paper.MinPoint.X;
        inherited.Height = paper.MaxPoint.Y - paper.MinPoint.Y;
        inherited.LayerId = NonPlottingLayer(db, tr);
        inherited.ViewDirection = Vector3d.ZAxis;
        inherited.ViewTarget = Point3d.Origin;
        inherited.ViewCenter = pageCentre;
        // At 1/scale, scale model units show as one paper unit. At scale 50 the 21000-wide placed
        // page appears 420 wide, which fills the 420-wide viewport.
        inherited.CustomScale = 1.0 / Math.Max(1, scale);
        if (created)
        {
            Trail.Write("  on");
            inherited.On = true;
        }
        // Locking keeps zooming inside the viewport from changing its scale.
        inherited.Locked = true;

        Trail.Write("  commit");
        tr.Commit();
    }

    /// <summary>A layer that does not plot, for the viewports' frames.</summary>
    private static ObjectId NonPlottingLayer(Database db, Transaction tr)
    {
        var layers = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        // An existing layer is returned as it is, whatever its plot setting.
        if (layers.Has(ViewportLayer)) return layers[ViewportLayer];
        layers.UpgradeOpen();
        var record = new LayerTableRecord { Name = ViewportLayer, IsPlottable = false };
        var id = layers.Add(record);
        tr.AddNewlyCreatedDBObject(record, true);
        return id;
    }

    /// <summary>The first paper-space layout of the source drawing that holds anything.</summary>
    private static ObjectId RevitLayout(Database revit)
    {
        using var tr = revit.TransactionManager.StartTransaction();
        foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(revit.LayoutDictionaryId, OpenMode.ForRead))
        {
            var layout = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
            // The Model layout is never used as the template.
            if (layout.ModelType) continue;
            if (tr.GetObject(layout.BlockTableRecordId, OpenMode.ForRead) is BlockTableRecord block
             && block.Cast<ObjectId>().Any())
                return entry.Value;
        }
        return ObjectId.Null;
    }

    /// <summary>A new DWG has layouts of its own; keep the page layouts and the model.</summary>
    private static void KeepOnlyLayouts(Database db, HashSet<string> keep)
    {
        // Names are gathered first and deleted after the transaction ends, so the dictionary does
        // not change while it is being walked.
        var doomed = new List<string>();
        using (var tr = db.TransactionManager.StartTransaction())
        {
            foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead))
                if (!entry.Key.Equals("Model", StringComparison.OrdinalIgnoreCase) && !keep.Contains(entry.Key)) doomed.Add(entry.Key);
            tr.Commit();
        }
        foreach (var name in doomed) LayoutManager.Current.DeleteLayout(name);
    }
}
