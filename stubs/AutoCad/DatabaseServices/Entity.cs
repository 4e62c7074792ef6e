// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// the drawn entities, holding what is set on them; their geometry computes.
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class Entity : DBObject
{
    public string Layer { get; set; } = "0";
    public Color Color { get; set; } = Color.ByLayer;

    /// <summary>The layer by id, looked up by name in the drawing's layer table.</summary>
    public ObjectId LayerId
    {
        get => Database is { } db && ((LayerTable)db.Get(db.LayerTableId)).Has(Layer)
            ? ((LayerTable)db.Get(db.LayerTableId))[Layer] : ObjectId.Null;
        set => Layer = ((LayerTableRecord)value.Database.Get(value)).Name;
    }

    /// <summary>The box around the entity; null for one that has no extent of its own.</summary>
    public virtual Extents3d? Bounds => null;

    public virtual void TransformBy(Matrix3d transform) { }

    /// <summary>The simpler entities this one is made of, added to <paramref name="entitySet"/>.</summary>
    public virtual void Explode(DBObjectCollection entitySet) { }
}

public sealed class Line(Point3d pointer1, Point3d pointer2) : Entity
{
    public Line() : this(Point3d.Origin, Point3d.Origin) { }

    public Point3d StartPoint { get; set; } = pointer1;
    public Point3d EndPoint { get; set; } = pointer2;

    public override Extents3d? Bounds => Extents3d.Of(StartPoint, EndPoint);

    public override void TransformBy(Matrix3d transform)
    {
        StartPoint = StartPoint.TransformBy(transform);
        EndPoint = EndPoint.TransformBy(transform);
    }
}

public sealed class DBText : Entity
{
    public Point3d Position { get; set; }
    public string TextString { get; set; } = string.Empty;

    public override Extents3d? Bounds => Extents3d.Of(Position);

    public override void TransformBy(Matrix3d transform) => Position = Position.TransformBy(transform);
}

/// <summary>
/// A dimension. Its block holds the lines, arrowheads and text it is drawn with; working those out
/// from the measured points is AutoCAD's own, so the stand-in's dimension holds only the block it
/// is given.
/// </summary>
public abstract class Dimension : Entity
{
    public ObjectId DimBlockId { get; set; }

    /// <summary>Copies of what its block holds; without a block there is nothing drawn to explode into.</summary>
    public override void Explode(DBObjectCollection entitySet)
    {
        if (DimBlockId.IsNull) return;
        foreach (var id in (BlockTableRecord)DimBlockId.Database.Get(DimBlockId))
            entitySet.Add((DBObject)id.Database.Get(id).Clone());
    }
}

public sealed class RotatedDimension : Dimension
{
}

public sealed class Viewport : Entity
{
    public Point3d CenterPoint { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    public Point3d ViewTarget { get; set; }
    public Point2d ViewCenter { get; set; }
    public double CustomScale { get; set; } = 1;
    public bool On { get; set; }
    public bool Locked { get; set; }

    public override Extents3d? Bounds => Extents3d.Of(
        new Point3d(CenterPoint.X - Width / 2, CenterPoint.Y - Height / 2, CenterPoint.Z),
        new Point3d(CenterPoint.X + Width / 2, CenterPoint.Y + Height / 2, CenterPoint.Z));
}
