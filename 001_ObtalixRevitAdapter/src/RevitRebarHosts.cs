/*
 * Stores a host element's rebar settings as a JSON string in one extensible-storage field, and
 * also reads and removes it. Read and Remove only look up the schema, returning null or doing
 * nothing when it is not registered, while Write creates the schema on first use through
 * GetOrCreateSchema. HostOf walks a reinforcement element back to its host, and ToolOf maps that
 * host to a tool key. Owned then dispatches on that key to the per-tool readers and collects the
 * IDs of the reinforcement elements that belong to the host.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.ExtensibleStorage;
using Autodesk.Revit.DB.Structure;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Nastavení výztuže uložené na hostitelském prvku (payload v rozšiřujícím úložišti prvku).
/// </summary>
public static class RevitRebarHosts
{
    private const string SchemaName = "ObtalixRebarSettings";
    private const string PayloadField = "Payload";
    private const string VendorId = "KNWH";

    /// <summary>
    /// Read, Write, Remove and GetOrCreateSchema all use this fixed GUID, so they all reach the
    /// same schema.
    /// </summary>
    private static readonly Guid SchemaId =
        new("5b0f2c7e-8d4a-4f6b-9a31-2e7c6d1f4a88");

    public static Obtalix.Core.Rebar.HostRebarSettings? Read(Element host)
    {
        var schema = Schema.Lookup(SchemaId);
        if (schema == null)
        {
            return null;
        }

        // A host that carries no entity for this schema, or an invalid one, reads as null, just as
        // it would with no schema registered.
        if (host.GetEntity(schema) is not { } entity || !entity.IsValid())
        {
            return null;
        }

        // The stored string is passed to HostRebarSettings.Parse unchanged.
        return Obtalix.Core.Rebar.HostRebarSettings.Parse(entity.Get<string>(PayloadField));
    }

    public static void Write(Element host, Obtalix.Core.Rebar.HostRebarSettings settings)
    {
        // The entity is built fresh each time, so the whole settings payload is written at once
        // rather than merged with what the host held. As SetEntity changes the document, this must
        // run inside an open transaction.
        var entity = new Entity(GetOrCreateSchema());
        entity.Set(PayloadField, settings.ToJson());
        host.SetEntity(entity);
    }

    public static void Remove(Element host)
    {
        // Nothing happens when the schema was never registered or the host holds no valid entity,
        // so calling Remove twice is harmless.
        var schema = Schema.Lookup(SchemaId);
        if (schema != null)
        {
            var existing = host.GetEntity(schema);
            if (existing != null && existing.IsValid())
            {
                host.DeleteEntity(schema);
            }
        }
    }

    private static Schema GetOrCreateSchema()
    {
        var existing = Schema.Lookup(SchemaId);
        if (existing != null)
        {
            return existing;
        }

        var builder = new SchemaBuilder(SchemaId);
        builder.SetSchemaName(SchemaName);
        builder.SetVendorId(VendorId);
        // Any add-in may read the payload, but only code running under this vendor ID may write
        // it.
        builder.SetReadAccessLevel(AccessLevel.Public);
        builder.SetWriteAccessLevel(AccessLevel.Vendor);
        builder.AddSimpleField(PayloadField, typeof(string));
        // Finish registers the schema in the session, so later Lookup calls find it instead of
        // building it again.
        return builder.Finish();
    }

    /// <summary>Hostující prvek pro ověření a kótu.</summary>
    public static Element? HostOf(Element e)
    {
        var doc = e.Document;
        // A RebarInSystem recurses through its area or path system to reach that system's host,
        // and returns null if the system element is missing. Stair runs and landings resolve to
        // their stairs, and any other element counts as its own host.
        return e switch
        {
            RebarInSystem r => doc.GetElement(r.SystemId) is { } r0 ? HostOf(r0) : null,
            Rebar rb => doc.GetElement(rb.GetHostId()),
            AreaReinforcement ar => doc.GetElement(ar.GetHostId()),
            PathReinforcement pr => doc.GetElement(pr.GetHostId()),
            FabricArea fa => doc.GetElement(fa.HostId),
            FabricSheet fs => doc.GetElement(fs.HostId),
            Autodesk.Revit.DB.Architecture.StairsRun or Autodesk.Revit.DB.Architecture.StairsLanding => RevitStairRebar.StairsOf(e),
            _ => e,
        };
    }

    /// <summary>
    /// The order of the arms matters: Floor and Wall are matched before the foundation category
    /// check, so a Floor in the structural foundation category maps to "slab", not "footing". A
    /// null result makes Owned return an empty list.
    /// </summary>
    public static string? ToolOf(Element host) => host switch
    {
        Floor => "slab",
        Wall => "wall",
        Autodesk.Revit.DB.Architecture.Stairs => "stair",
        FamilyInstance fi when fi.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFraming => "beam",
        FamilyInstance fi when fi.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralColumns => "column",
        _ when host.Category?.BuiltInCategory == BuiltInCategory.OST_StructuralFoundation => "footing",
        _ => null,
    };

    /// <summary>Výztuhy rozhraní patřící hostiteli (payload / shoda hostujícího prvku).</summary>
    public static IReadOnlyList<ElementId> Owned(Element host, IReadOnlyCollection<string> footingTemplates) =>
        ToolOf(host) switch
        {
            "slab" => RevitSlabRebar.Owned((Floor)host).Select(a => a.Id)
                .Concat(RevitSlabRebar.OwnedPaths((Floor)host).Select(a => a.Id))
                .Concat(RevitSlabRebar.OwnedMesh((Floor)host).Select(a => a.Id)).ToList(),
            "wall" => RevitWallRebar.Owned((Wall)host).Select(e => e.Id).ToList(),
            "stair" => RevitStairRebar.Owned((Autodesk.Revit.DB.Architecture.Stairs)host).Select(r => r.Id).ToList(),
            "beam" => RevitBeamRebar.Owned(host).Select(r => r.Id).ToList(),
            "column" when host is FamilyInstance c && RevitColumnRebar.Of(c) is { } cr => RevitColumnRebar.Owned(cr),
            "footing" => Obtalix.Revit.Adapter.RevitRebarHosts.FootingOwned(footingTemplates, host),
            _ => Array.Empty<ElementId>(),
        };

    /// <summary>
    /// Template matching needs the exact prefix plus the " · " separator. For example, template
    /// "F1" matches mark "F1 · 3" but not "F10 · 3". A rebar with no mark is skipped.
    /// </summary>
    private static IReadOnlyList<ElementId> FootingOwned(IReadOnlyCollection<string> footingTemplates, Element host)
    {
        // A host with no rebar host data yields an empty starting list.
        IList<Rebar> rebars = RebarHostData.GetRebarHostData(host)?.GetRebarsInHost() ?? [];
        var ids = rebars
            .Where(r =>
            {
                var m = r.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString();
                return m != null && footingTemplates.Any(id =>
                    m.StartsWith($"{id} · ", StringComparison.Ordinal));
            })
            .Select(r => r.Id)
            .ToList();
        if (host is FamilyInstance fi)
        {
            // IDs already collected are skipped, so a rebar found both by mark and by a reader
            // appears once.
            ids.AddRange(RevitFootingRebarReader.Owned(fi).Select(r => r.Id).Where(id => !ids.Contains(id)));
        }

        if (host is FamilyInstance fi2)
        {
            ids.AddRange(RevitFootingBars.Owned(fi2).Select(r => r.Id).Where(id => !ids.Contains(id)));
        }

        return ids;
    }
}
