// Stand-in for Revit (the host), which can't be had here: the entities an element carries, one per schema.
using Autodesk.Revit.DB.ExtensibleStorage;

namespace Autodesk.Revit.DB;

public partial class Element
{
    // Replaced, never changed in place, so a copy of the element keeps the entities it was copied with.
    private System.Collections.Immutable.ImmutableDictionary<Guid, Entity> _entities = System.Collections.Immutable.ImmutableDictionary<Guid, Entity>.Empty;

    // No entity of the schema gives an invalid entity, as Revit's does.
    public Entity GetEntity(Schema schema) =>
        _entities.TryGetValue(schema.GUID, out var entity) ? new Entity(entity) : new Entity();

    public void SetEntity(Entity entity)
    {
        var old = _entities;
        _entities = _entities.SetItem((entity.Schema ?? throw new Autodesk.Revit.Exceptions.ArgumentException("The entity is not valid.")).GUID, new Entity(entity));
        Document?.Changed(() => _entities = old);
    }

    public bool DeleteEntity(Schema schema)
    {
        var old = _entities;
        _entities = _entities.Remove(schema.GUID);
        Document?.Changed(() => _entities = old);
        return old.Count != _entities.Count;
    }
}
