using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Obtalix.AutoCad;

/// <summary>
/// Replaces dimensions with the plain entities they are drawn with.
/// </summary>
public sealed class FlattenDimensionsCommand {
  /// <summary>
  /// The <c>KHFLATDIMS</c> command: Export CAD types it in each drawing before it exports the
  /// drawing's first paper layout as the page.
  /// </summary>
  /// <remarks>
  /// That layout's own dimensions and those of model space, which its viewports show, are all
  /// replaced in one transaction.
  /// </remarks>
  [CommandMethod("KHFLATDIMS")]
  public static void Run() {
    Database? db = Application.DocumentManager.MdiActiveDocument?.Database;
    if (db is null)
      return;

    using Transaction tr = db.TransactionManager.StartTransaction();
    List<ObjectId> spaces = [SymbolUtilityServices.GetBlockModelSpaceId(db)];
    // The first paper layout is the one the exporter makes current, as (car (layoutlist)) names it.
    foreach (DBDictionaryEntry entry in (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead)) {
      if (tr.GetObject(entry.Value, OpenMode.ForRead) is Layout { ModelType: false } layout) {
        spaces.Add(layout.BlockTableRecordId);
        break;
      }
    }

    foreach (ObjectId spaceId in spaces) {
      BlockTableRecord space = (BlockTableRecord)tr.GetObject(spaceId, OpenMode.ForWrite);
      // The ids are taken first because Replace adds the pieces to the same space.
      foreach (ObjectId id in space.Cast<ObjectId>().ToList()) {
        if (tr.GetObject(id, OpenMode.ForWrite) is Dimension dimension)
          Replace(dimension, space, tr);
      }
    }
    tr.Commit();
  }

  /// <summary>Keeps a dimension's committed geometry but removes its display logic.</summary>
  /// <remarks>
  /// The pieces are added to <paramref name="space"/> and the dimension itself is erased.
  /// </remarks>
  static void Replace(Dimension dimension, BlockTableRecord space, Transaction tr) {
    List<Entity> parts = [];

    // A null or missing dimension block falls through to Explode, so every dimension yields some
    // geometry.
    if (!dimension.DimBlockId.IsNull && tr.GetObject(dimension.DimBlockId, OpenMode.ForRead) is BlockTableRecord dimBlock) {
      // The dimension's own block holds its lines, arrowheads and text, so copies of
      // those are collected.
      foreach (ObjectId id in dimBlock) {
        // Clones are new, unowned objects; the block's originals stay untouched inside the
        // dimension block.
        if (tr.GetObject(id, OpenMode.ForRead) is Entity entity && entity.Clone() is Entity clone)
          parts.Add(clone);
      }
    } else {
      // Without a usable block the dimension is exploded instead.
      DBObjectCollection pieces = new();
      dimension.Explode(pieces);
      parts.AddRange(pieces.OfType<Entity>());
    }

    foreach (Entity entity in parts) {
      // Pieces on layer 0 and ByBlock colour would otherwise inherit from the dimension, which is
      // about to disappear, so they take its layer and colour directly.
      if (entity.Layer == "0")
        entity.Layer = dimension.Layer;
      if (entity.Color.IsByBlock)
        entity.Color = dimension.Color;
      space.AppendEntity(entity);
      tr.AddNewlyCreatedDBObject(entity, true);
    }

    // Erasing comes last so the dimension's block and properties are still readable while the
    // pieces are built.
    dimension.Erase();
  }
}
