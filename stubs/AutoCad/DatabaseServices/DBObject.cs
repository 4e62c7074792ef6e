// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// the database objects: the base object, blocks, layers, dictionaries and raster image definitions.
using System.Collections;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class DBObject : IDisposable
{
    public ObjectId ObjectId { get; internal set; }
    public ObjectId OwnerId { get; internal set; }
    public bool IsErased { get; internal set; }
    public Database? Database => ObjectId.Database;

    /// <summary>Marks the object erased; an open transaction of its drawing brings it back if it ends uncommitted.</summary>
    public void Erase()
    {
        IsErased = true;
        Database?.TransactionManager.TopTransaction?.Erased(this);
    }

    /// <summary>The stand-in does not keep objects' open modes, so every opened object can be written.</summary>
    public void UpgradeOpen() { }

    /// <summary>A new object with the same values, in no drawing and owned by nothing.</summary>
    public virtual object Clone()
    {
        var copy = (DBObject)MemberwiseClone();
        copy.ObjectId = ObjectId.Null;
        copy.OwnerId = ObjectId.Null;
        copy.IsErased = false;
        return copy;
    }

    public void Dispose() { }

    /// <summary>Lets go of a child that an ended transaction takes out again.</summary>
    internal virtual void Forget(ObjectId child) { }

    /// <summary>Adds <paramref name="child"/> to this object's drawing, owned by this object.</summary>
    internal ObjectId Own(DBObject child)
    {
        var id = Database!.Add(child);
        child.OwnerId = ObjectId;
        return id;
    }
}

/// <summary>A block: model space, a paper space, or the block a dimension is drawn with. Lists its entities that are not erased.</summary>
public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
{
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";

    private readonly List<ObjectId> _entities = [];

    public string Name { get; set; } = string.Empty;

    public ObjectId AppendEntity(Entity entity)
    {
        var id = Own(entity);
        _entities.Add(id);
        return id;
    }

    internal override void Forget(ObjectId child) => _entities.Remove(child);

    public IEnumerator<ObjectId> GetEnumerator() =>
        _entities.Where(id => !id.Database.Get(id).IsErased).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>The drawing's blocks.</summary>
public sealed class BlockTable : DBObject
{
    private readonly List<ObjectId> _blocks = [];

    public ObjectId Add(BlockTableRecord value)
    {
        var id = Own(value);
        _blocks.Add(id);
        return id;
    }

    internal override void Forget(ObjectId child) => _blocks.Remove(child);
}

public sealed class LayerTableRecord : DBObject
{
    public string Name { get; set; } = string.Empty;
    public bool IsPlottable { get; set; } = true;
}

public sealed class LayerTable : DBObject
{
    private readonly Dictionary<string, ObjectId> _layers = new(StringComparer.OrdinalIgnoreCase);

    public bool Has(string key) => _layers.ContainsKey(key);
    public ObjectId this[string key] => _layers[key];

    public ObjectId Add(LayerTableRecord value)
    {
        var id = Own(value);
        _layers[value.Name] = id;
        return id;
    }

    internal override void Forget(ObjectId child)
    {
        foreach (var name in _layers.Where(l => l.Value == child).Select(l => l.Key).ToList()) _layers.Remove(name);
    }
}

public readonly struct DBDictionaryEntry(string key, ObjectId value)
{
    public string Key { get; } = key;
    public ObjectId Value { get; } = value;
}

/// <summary>Named objects, in the order they were set.</summary>
public sealed class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
{
    private readonly List<DBDictionaryEntry> _entries = [];

    public bool Contains(string entryName) => _entries.Any(e => Same(e.Key, entryName));

    public ObjectId GetAt(string entryName) =>
        _entries.FirstOrDefault(e => Same(e.Key, entryName)).Value is { IsNull: false } id
            ? id : throw new Runtime.Exception(Runtime.ErrorStatus.KeyNotFound);

    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        Remove(searchKey);
        var id = Own(newValue);
        _entries.Add(new DBDictionaryEntry(searchKey, id));
        return id;
    }

    internal void Remove(string key) => _entries.RemoveAll(e => Same(e.Key, key));

    internal override void Forget(ObjectId child) => _entries.RemoveAll(e => e.Value == child);

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public IEnumerator<DBDictionaryEntry> GetEnumerator() => _entries.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class RasterImageDef : DBObject
{
    public string SourceFileName { get; set; } = string.Empty;
}
