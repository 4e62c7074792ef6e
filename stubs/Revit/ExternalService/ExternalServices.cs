// Stand-in for Revit (the host), which can't be had here: external services hold the servers
// registered with them and which of those are active.
namespace Autodesk.Revit.DB.ExternalService;

public partial class ExternalServiceId(Guid guid)
{
    public Guid Guid { get; } = guid;
    public override bool Equals(object? obj) => obj is ExternalServiceId other && other.Guid == Guid;
    public override int GetHashCode() => Guid.GetHashCode();
}

public static partial class ExternalServices
{
    public static partial class BuiltInExternalServices
    {
        public static ExternalServiceId DirectContext3DService { get; } = new(new Guid("edd1bc5c-a7c2-4a6b-92cb-29e6e8e4cbf2"));
    }
}

public partial interface IExternalServer
{
    Guid GetServerId();
    ExternalServiceId GetServiceId();
    string GetName();
    string GetVendorId();
    string GetDescription();
}

public abstract partial class ExternalService(ExternalServiceId serviceId)
{
    protected readonly Dictionary<Guid, IExternalServer> Servers = new();
    private ExternalServiceId ServiceId { get; } = serviceId;

    public void AddServer(IExternalServer server)
    {
        if (!server.GetServiceId().Equals(ServiceId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The server does not serve this service.");
        if (!Servers.TryAdd(server.GetServerId(), server))
            throw new Autodesk.Revit.Exceptions.ArgumentException("A server with this id is already registered.");
    }

    public virtual void RemoveServer(Guid serverId)
    {
        if (!Servers.Remove(serverId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("No server with this id is registered.");
    }

    public bool IsRegisteredServerId(Guid serverId) => Servers.ContainsKey(serverId);
}

public partial class MultiServerService(ExternalServiceId serviceId) : ExternalService(serviceId)
{
    private List<Guid> _active = new();

    public IList<Guid> GetActiveServerIds() => _active.ToList();

    public void SetActiveServers(IList<Guid> serverIds)
    {
        if (serverIds.Any(id => !Servers.ContainsKey(id)))
            throw new Autodesk.Revit.Exceptions.ArgumentException("Only registered servers can be active.");
        _active = serverIds.Distinct().ToList();
    }

    public override void RemoveServer(Guid serverId)
    {
        base.RemoveServer(serverId);
        _active.Remove(serverId);
    }
}

public static partial class ExternalServiceRegistry
{
    private static readonly Dictionary<ExternalServiceId, ExternalService> Services = new()
    {
        [ExternalServices.BuiltInExternalServices.DirectContext3DService] =
            new MultiServerService(ExternalServices.BuiltInExternalServices.DirectContext3DService),
    };

    /// <summary>
    /// Only the DirectContext3D service is held, so any other service id gives null here, whereas
    /// Revit gives each of its built-in services.
    /// </summary>
    public static ExternalService? GetService(ExternalServiceId serviceId) => Services.GetValueOrDefault(serviceId);
}
