// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// layouts (model and paper) and the layout manager of the drawing in front.
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class Layout : DBObject
{
    public string LayoutName { get; set; } = string.Empty;
    public bool ModelType { get; internal set; }
    public ObjectId BlockTableRecordId { get; internal set; }

    /// <summary>Takes the other layout's plot settings; the stand-in holds none, so nothing changes.</summary>
    public void CopyFrom(Layout layout) { }

    /// <summary>The viewports on this layout's paper, in the order they were added.</summary>
    public ObjectIdCollection GetViewports()
    {
        var ids = new ObjectIdCollection();
        foreach (var id in (BlockTableRecord)Database!.Get(BlockTableRecordId))
            if (Database.Get(id) is Viewport) ids.Add(id);
        return ids;
    }
}

/// <summary>Works on the layouts of the drawing in front.</summary>
public sealed class LayoutManager
{
    public static LayoutManager Current { get; } = new();

    private static Database Db => Database.Working ?? throw new Exception(ErrorStatus.KeyNotFound);

    public string CurrentLayout
    {
        get => Db.CurrentLayout;
        set
        {
            if (!((DBDictionary)Db.Get(Db.LayoutDictionaryId)).Contains(value)) throw new Exception(ErrorStatus.KeyNotFound);
            Db.CurrentLayout = value;
        }
    }

    public ObjectId CreateLayout(string newName) => Db.NewLayout(newName);

    /// <summary>Erases the layout and its paper space; the drawing goes back to Model if it was the current one.</summary>
    public void DeleteLayout(string name)
    {
        var layouts = (DBDictionary)Db.Get(Db.LayoutDictionaryId);
        var layout = (Layout)Db.Get(layouts.GetAt(name));
        layouts.Remove(name);
        Db.Get(layout.BlockTableRecordId).Erase();
        layout.Erase();
        if (string.Equals(Db.CurrentLayout, name, StringComparison.OrdinalIgnoreCase)) Db.CurrentLayout = "Model";
    }
}
