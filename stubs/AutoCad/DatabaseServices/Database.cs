// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// the drawing database, held in memory. Reading and writing the DWG format is AutoCAD's own: the
// stand-in saves and reads its drawing in its own plain format (DrawingFile.cs).
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed partial class Database : IDisposable
{
    private readonly Dictionary<long, DBObject> _objects = [];
    private long _next = 1;

    /// <param name="buildDefaultDrawing">Starts with what a new drawing holds: layer 0, model space and one paper layout.</param>
    public Database(bool buildDefaultDrawing, bool noDocument)
    {
        TransactionManager = new TransactionManager();
        if (buildDefaultDrawing) BuildDefault();
    }

    /// <summary>The drawing that layouts are worked on in: the front document's.</summary>
    internal static Database? Working { get; set; }

    public TransactionManager TransactionManager { get; }
    public ObjectId NamedObjectsDictionaryId { get; private set; }
    public ObjectId LayoutDictionaryId { get; private set; }
    public ObjectId LayerTableId { get; private set; }
    public ObjectId BlockTableId { get; private set; }
    internal ObjectId ModelSpaceId { get; private set; }
    internal string CurrentLayout { get; set; } = "Model";

    public UnitsValue Insunits { get; set; }
    public MeasurementValue Measurement { get; set; }
    public double Ltscale { get; set; } = 1;
    public bool Psltscale { get; set; } = true;

    /// <summary>
    /// Reads a drawing that the stand-in saved. Decoding a DWG is AutoCAD's own: any other file gives
    /// the drawing the contents a new one starts with, so the caller goes on with an empty drawing.
    /// </summary>
    public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
    {
        if (!File.Exists(fileName)) throw new Exception(ErrorStatus.FileNotFound);
        if (!Load(File.ReadAllLines(fileName)) && ModelSpaceId.IsNull) BuildDefault();
    }

    public void CloseInput(bool closeFile) { }

    /// <summary>Writes the drawing as it stands, in the stand-in's own plain format (not DWG).</summary>
    public void SaveAs(string fileName, DwgVersion version) => File.WriteAllLines(fileName, Save());

    /// <summary>Copies the objects into the space <paramref name="ownerId"/> of another drawing, noting each copy in <paramref name="idMap"/>.</summary>
    public void WblockCloneObjects(ObjectIdCollection identifiers, ObjectId ownerId, IdMapping idMap,
                                   DuplicateRecordCloning cloning, bool deferTranslation)
    {
        var owner = (BlockTableRecord)ownerId.Database.Get(ownerId);
        foreach (var id in identifiers)
        {
            var copy = (Entity)Get(id).Clone();
            idMap.Add(new IdPair(id, owner.AppendEntity(copy), true, true));
        }
    }

    public void Dispose() { }

    internal ObjectId Add(DBObject value)
    {
        var id = new ObjectId(this, _next++);
        value.ObjectId = id;
        _objects[id.Handle] = value;
        return id;
    }

    internal void Remove(DBObject value) => _objects.Remove(value.ObjectId.Handle);

    internal DBObject Get(ObjectId id) =>
        _objects.TryGetValue(id.Handle, out var value) ? value : throw new Exception(ErrorStatus.KeyNotFound);

    private void BuildDefault()
    {
        var layers = new LayerTable();
        LayerTableId = Add(layers);
        layers.Add(new LayerTableRecord { Name = "0" });

        var named = new DBDictionary();
        NamedObjectsDictionaryId = Add(named);
        var layouts = new DBDictionary();
        LayoutDictionaryId = named.SetAt("ACAD_LAYOUT", layouts);

        var blocks = new BlockTable();
        BlockTableId = Add(blocks);
        ModelSpaceId = blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        layouts.SetAt("Model", new Layout { LayoutName = "Model", ModelType = true, BlockTableRecordId = ModelSpaceId });
        NewLayout("Layout1");
    }

    /// <summary>A paper layout with its own, empty paper space.</summary>
    internal ObjectId NewLayout(string name)
    {
        var layouts = (DBDictionary)Get(LayoutDictionaryId);
        if (layouts.Contains(name)) throw new Exception(ErrorStatus.DuplicateKey);
        var space = new BlockTableRecord { Name = BlockTableRecord.PaperSpace + name };
        return layouts.SetAt(name, new Layout { LayoutName = name, BlockTableRecordId = ((BlockTable)Get(BlockTableId)).Add(space) });
    }
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
}

public sealed class TransactionManager
{
    private readonly Stack<Transaction> _open = [];

    internal Transaction? TopTransaction => _open.Count > 0 ? _open.Peek() : null;

    public Transaction StartTransaction()
    {
        var transaction = new Transaction(this);
        _open.Push(transaction);
        return transaction;
    }

    internal void End(Transaction transaction)
    {
        if (_open.Count > 0 && _open.Peek() == transaction) _open.Pop();
    }
}

/// <summary>
/// Objects are read and changed through a transaction. Committed, what was added and erased
/// stays; ended without a commit, the objects it added are taken out again and the ones erased
/// come back.
/// </summary>
public sealed class Transaction : IDisposable
{
    private readonly TransactionManager _manager;
    private readonly List<DBObject> _added = [];
    private readonly List<DBObject> _erased = [];
    private bool _ended;

    internal Transaction(TransactionManager manager) => _manager = manager;

    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        if (id.IsNull) throw new Exception(ErrorStatus.KeyNotFound);
        var value = id.Database.Get(id);
        return value.IsErased ? throw new Exception(ErrorStatus.WasErased) : value;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (add) _added.Add(obj);
    }

    internal void Erased(DBObject obj) => _erased.Add(obj);

    public void Commit()
    {
        _ended = true;
        _manager.End(this);
    }

    public void Abort()
    {
        _ended = true;
        foreach (var obj in _added)
        {
            if (!obj.OwnerId.IsNull) obj.OwnerId.Database.Get(obj.OwnerId).Forget(obj.ObjectId);
            obj.ObjectId.Database?.Remove(obj);
        }
        foreach (var obj in _erased) obj.IsErased = false;
        _manager.End(this);
    }

    public void Dispose()
    {
        if (!_ended) Abort();
    }
}
