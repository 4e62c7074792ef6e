// Stand-in for the OBTALIX website (the maker's sign-in, licence and library server), which is not
// rebuilt: a small HTTP server on 127.0.0.1 answering the add-in's routes from the accounts and the
// family folder its caller gives it. The licence routes always refuse; purchases are none unless
// the caller sets some.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obtalix.Website.StandIn;

/// <summary>One account the stand-in knows.</summary>
public sealed record StandInAccount(string Email, string Password, string Name);

/// <summary>One purchased file the caller sets, with the bytes it serves.</summary>
public sealed record StandInPurchase(int ProductId, string Title, int FileId, string FileName, byte[] Bytes);

/// <summary>The stand-in website: <see cref="Start"/> gives the address to put in the add-in's own setting.</summary>
public sealed class StandInWebsite : IDisposable
{
    private const string Base = "/api/v2/addin/";

    private readonly HttpListener _listener = new();
    private readonly IReadOnlyList<StandInAccount> _accounts;
    private readonly string _families;
    private readonly Dictionary<string, (StandInAccount Account, int Device)> _tokens = [];
    private readonly Dictionary<int, JsonObject> _devices = [];
    private readonly List<StandInPurchase> _purchases = [];
    private readonly object _gate = new();
    private int _nextDevice;

    /// <param name="accounts">Who can sign in.</param>
    /// <param name="familyFolder">The family library: each .rfa in it, a sub-folder naming its category.</param>
    public StandInWebsite(IReadOnlyList<StandInAccount> accounts, string familyFolder)
    {
        _accounts = accounts;
        _families = familyFolder;
    }

    /// <summary>The reports sent to the feedback route, as sent.</summary>
    public List<string> Feedback { get; } = [];

    /// <summary>Starts on a free port of 127.0.0.1.</summary>
    /// <returns>The address the add-in is pointed at.</returns>
    public Uri Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(address.AbsoluteUri);
        _listener.Start();
        _ = Serve();
        return address;
    }

    /// <summary>Gives the purchases route something to answer.</summary>
    public void SetPurchase(StandInPurchase purchase)
    {
        lock (_gate) _purchases.Add(purchase);
    }

    public void Dispose() => _listener.Close();

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        try
        {
            var path = context.Request.Url!.AbsolutePath;
            var (status, body, bytes) = path.StartsWith(Base, StringComparison.Ordinal)
                ? Route(context.Request, path[Base.Length..])
                : (404, Error("not_found", "ไม่มีหน้านี้"), null);
            response.StatusCode = status;
            var data = bytes ?? Encoding.UTF8.GetBytes(body!.ToJsonString());
            response.ContentType = bytes is null ? "application/json" : "application/octet-stream";
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data);
        }
        finally { response.Close(); }
    }

    private (int Status, JsonObject? Body, byte[]? Bytes) Route(HttpListenerRequest request, string route)
    {
        var method = request.HttpMethod;
        if (method == "POST" && route == "login") return Login(Read(request));
        if (method == "POST" && route == "feedback")
        {
            lock (_gate)
            {
                Feedback.Add(new StreamReader(request.InputStream).ReadToEnd());
                return (201, new JsonObject { ["number"] = $"FB-{Feedback.Count}" }, null);
            }
        }

        // Every other route is for a signed-in account.
        if (Signed(request) is not { } signed) return (401, Error("unauthorized", "เข้าสู่ระบบก่อน"), null);
        var (account, device) = signed;
        var parts = route.Split('/');
        switch (method, parts[0])
        {
            case ("GET", "me"):
                return (200, Account(account), null);
            case ("POST", "logout"):
                lock (_gate) _tokens.Remove(Token(request)!);
                return (200, new JsonObject(), null);
            case ("GET", "devices"):
                lock (_gate)
                {
                    var mine = _tokens.Values.Where(t => t.Account == account).Select(t => t.Device).ToHashSet();
                    var rows = new JsonArray(_devices.Where(d => mine.Contains(d.Key))
                        .Select(d => (JsonNode)new JsonObject
                        {
                            ["id"] = d.Key,
                            ["name"] = d.Value["name"]?.GetValue<string>(),
                            ["revit_version"] = d.Value["revit"]?.GetValue<string>(),
                            ["addin_version"] = d.Value["addin"]?.GetValue<string>(),
                            ["this"] = d.Key == device,
                        }).ToArray());
                    return (200, new JsonObject { ["installed"] = rows.Count, ["max_devices"] = 2, ["concurrent"] = 1, ["devices"] = rows }, null);
                }
            case ("DELETE", "devices") when parts.Length == 2 && int.TryParse(parts[1], out var id):
                lock (_gate)
                {
                    var gone = _tokens.Where(t => t.Value.Account == account && t.Value.Device == id).Select(t => t.Key).ToList();
                    if (gone.Count == 0) return (404, Error("not_found", "ไม่พบเครื่องนี้"), null);
                    gone.ForEach(t => _tokens.Remove(t));
                    _devices.Remove(id);
                    return (200, new JsonObject(), null);
                }
            // The licence is the maker's: the stand-in holds no ticket and grants no seat.
            case ("POST", "license" or "heartbeat" or "release-seat" or "takeover"):
                return (403, Error("no_license", "เว็บจำลองไม่ออกสิทธิ์ใช้งาน"), null);
            case ("GET", "family-library") when parts.Length == 1:
                return (200, Catalog(), null);
            case ("GET", "family-library") when parts.Length == 3 && int.TryParse(parts[1], out var id):
                return Families().ElementAtOrDefault(id - 1) is { } file
                    ? (200, null, File.ReadAllBytes(file))
                    : (404, Error("not_found", "ไม่พบแฟมิลี่นี้"), null);
            case ("GET", "purchases") when parts.Length == 1:
                lock (_gate) return (200, Purchases(), null);
            case ("GET", "purchases") when parts.Length == 3 && int.TryParse(parts[2], out var id):
                lock (_gate)
                    return _purchases.FirstOrDefault(p => p.FileId == id) is { } bought
                        ? (200, null, bought.Bytes)
                        : (404, Error("not_found", "ไม่พบไฟล์นี้"), null);
            case ("GET", "courses"):
                return (200, new JsonObject { ["courses"] = new JsonArray() }, null);
            case ("GET", "releases"):
                return (200, new JsonObject { ["release"] = null }, null);
            case ("GET", "videos") when parts.Length == 2 && parts[1] == "terms":
                return (200, new JsonObject { ["terms"] = new JsonArray() }, null);
            case ("GET", "videos") when parts.Length == 2 && parts[1] is "latest" or "search":
                return (200, new JsonObject { ["videos"] = new JsonArray() }, null);
            default:
                return (404, Error("not_found", "เว็บจำลองไม่มีเส้นทางนี้"), null);
        }
    }

    private (int, JsonObject?, byte[]?) Login(JsonObject? body)
    {
        var email = body?["email"]?.GetValue<string>();
        var account = _accounts.FirstOrDefault(a => string.Equals(a.Email, email, StringComparison.OrdinalIgnoreCase)
                                                    && a.Password == body?["password"]?.GetValue<string>());
        if (account is null) return (401, Error("invalid_grant", "อีเมลหรือรหัสผ่านไม่ถูกต้อง"), null);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        lock (_gate)
        {
            var device = ++_nextDevice;
            _devices[device] = body?["device"]?.DeepClone() as JsonObject ?? new JsonObject();
            _tokens[token] = (account, device);
        }
        var answer = Account(account);
        answer["token"] = token;
        return (200, answer, null);
    }

    private JsonObject Account(StandInAccount account)
    {
        int products;
        lock (_gate) products = _purchases.Select(p => p.ProductId).Distinct().Count();
        return new JsonObject
        {
            ["user"] = new JsonObject { ["name"] = account.Name, ["email"] = account.Email },
            ["owns"] = new JsonObject { ["courses"] = 0, ["products"] = products },
        };
    }

    /// <summary>The folder's families, in a fixed order: a family's id is its place in it, from 1.</summary>
    private List<string> Families() => Directory.Exists(_families)
        ? Directory.EnumerateFiles(_families, "*.rfa", SearchOption.AllDirectories).Order(StringComparer.Ordinal).ToList()
        : [];

    private JsonObject Catalog()
    {
        var files = Families();
        var categories = files.Select(CategoryOf).OfType<string>().Distinct().ToList();
        return new JsonObject
        {
            ["categories"] = new JsonArray(categories.Select((name, i) => (JsonNode)new JsonObject
            {
                ["id"] = i + 1,
                ["name"] = name,
                ["count"] = files.Count(f => CategoryOf(f) == name),
            }).ToArray()),
            ["families"] = new JsonArray(files.Select((file, i) =>
            {
                var bytes = File.ReadAllBytes(file);
                var category = CategoryOf(file) is { } name ? categories.IndexOf(name) + 1 : (int?)null;
                return (JsonNode)new JsonObject
                {
                    ["id"] = i + 1,
                    ["name"] = Path.GetFileNameWithoutExtension(file),
                    ["category_id"] = category,
                    ["version"] = 1,
                    ["file_name"] = Path.GetFileName(file),
                    ["file_size"] = bytes.LongLength,
                    ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(bytes)),
                    ["updated_at"] = File.GetLastWriteTimeUtc(file).ToString("O"),
                };
            }).ToArray()),
        };
    }

    /// <summary>The sub-folder a family sits in, or null at the top of the folder.</summary>
    private string? CategoryOf(string file)
    {
        var folder = Path.GetRelativePath(_families, Path.GetDirectoryName(file)!);
        return folder == "." ? null : folder;
    }

    private JsonObject Purchases() => new()
    {
        ["products"] = new JsonArray(_purchases.GroupBy(p => p.ProductId).Select(g => (JsonNode)new JsonObject
        {
            ["id"] = g.Key,
            ["title"] = g.First().Title,
            ["kind"] = "revit_family",
            ["files"] = new JsonArray(g.Select(p => (JsonNode)new JsonObject
            {
                ["id"] = p.FileId,
                ["title"] = p.FileName,
                ["file_name"] = p.FileName,
                ["file_size"] = p.Bytes.LongLength,
                ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(p.Bytes)),
            }).ToArray()),
        }).ToArray()),
    };

    private (StandInAccount, int)? Signed(HttpListenerRequest request)
    {
        lock (_gate) return Token(request) is { } token && _tokens.TryGetValue(token, out var held) ? held : null;
    }

    private static string? Token(HttpListenerRequest request) =>
        request.Headers["Authorization"] is { } header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

    private static JsonObject? Read(HttpListenerRequest request)
    {
        try { return JsonNode.Parse(request.InputStream) as JsonObject; }
        catch (JsonException) { return null; }
    }

    private static JsonObject Error(string code, string message) => new() { ["error"] = code, ["message"] = message };
}
