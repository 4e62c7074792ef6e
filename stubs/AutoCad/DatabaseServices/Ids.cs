// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// object ids, the collections that carry them, and the enums the drawing database takes.
using System.Collections;

namespace Autodesk.AutoCAD.DatabaseServices;

public enum OpenMode
{
    ForRead,
    ForWrite,
}

public enum FileOpenMode
{
    OpenForReadAndWriteNoShare,
    OpenForReadAndAllShare,
}

public enum DwgVersion
{
    Current,
}

public enum DuplicateRecordCloning
{
    Ignore,
    Replace,
    MangleName,
}

/// <summary>
/// Only some of AutoCAD's units are here, numbered in order, so their integer values differ from
/// AutoCAD's codes (Millimeters is 3 here and 4 there).
/// </summary>
public enum UnitsValue
{
    Undefined,
    Inches,
    Feet,
    Millimeters,
    Centimeters,
    Meters,
}

public enum MeasurementValue
{
    English,
    Metric,
}

/// <summary>An object's id: its database and its number there; the null id has no database.</summary>
public readonly struct ObjectId : IEquatable<ObjectId>
{
    internal ObjectId(Database database, long handle)
    {
        Database = database;
        Handle = handle;
    }

    public static ObjectId Null => default;
    public Database Database { get; }
    internal long Handle { get; }
    public bool IsNull => Database is null;

    public bool Equals(ObjectId other) => ReferenceEquals(Database, other.Database) && Handle == other.Handle;
    public override bool Equals(object? obj) => obj is ObjectId other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Database, Handle);
    public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
    public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
}

public sealed class ObjectIdCollection : IEnumerable<ObjectId>
{
    private readonly List<ObjectId> _ids = [];

    public int Count => _ids.Count;
    public ObjectId this[int index] => _ids[index];
    public int Add(ObjectId id)
    {
        _ids.Add(id);
        return _ids.Count - 1;
    }

    public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class DBObjectCollection : IEnumerable<DBObject>
{
    private readonly List<DBObject> _objects = [];

    public int Count => _objects.Count;
    public int Add(DBObject value)
    {
        _objects.Add(value);
        return _objects.Count - 1;
    }

    public IEnumerator<DBObject> GetEnumerator() => _objects.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A source object's id and the id of its copy.</summary>
public readonly struct IdPair(ObjectId key, ObjectId value, bool isCloned, bool isPrimary)
{
    public ObjectId Key { get; } = key;
    public ObjectId Value { get; } = value;
    public bool IsCloned { get; } = isCloned;
    public bool IsPrimary { get; } = isPrimary;
}

public sealed class IdMapping : IEnumerable<IdPair>, IDisposable
{
    private readonly List<IdPair> _pairs = [];

    internal void Add(IdPair pair) => _pairs.Add(pair);

    public IEnumerator<IdPair> GetEnumerator() => _pairs.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    /// <summary>
    /// Disposing does nothing here, whereas AutoCAD's IdMapping frees the native object it wraps.
    /// </summary>
    public void Dispose() { }
}
