using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;

namespace Obtalix.AutoCad;

/// <summary>
/// Replaces dimensions with the plain entities they are drawn with.
/// </summary>
public sealed class FlattenDimensionsCommand {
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
