// Stand-in for the OBTALIX website (the maker's sign-in, licence, library, learning and AI-credit
// server), which is not rebuilt: a small HTTP server on 127.0.0.1 answering the add-in's routes from
// the accounts and the family folder its caller gives it, and the purchases, courses, videos and
// release its caller sets. The licence routes always refuse; the AI credit is paid for, so it is
// none (a run refused) unless the caller sets some; the stand-in signs no release.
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

/// <summary>One lesson of a course; whether it is done is kept per account.</summary>
public sealed record StandInLesson(int Id, string Title);

/// <summary>One section of a course's outline.</summary>
public sealed record StandInSection(string Title, IReadOnlyList<StandInLesson> Lessons);

/// <summary>One course the caller sets; every account is enrolled in it.</summary>
public sealed record StandInCourse(int Id, string Title, IReadOnlyList<StandInSection> Sections);

/// <summary>One file of a video, with the bytes it serves.</summary>
public sealed record StandInFile(int Id, string FileName, byte[] Bytes);

/// <summary>One video the caller sets: the software it is filed under is its search term.</summary>
public sealed record StandInVideo(int Id, string Title, string Software, IReadOnlyList<StandInFile> Files);

/// <summary>The latest release the caller sets: its package, and the signature published with it as given.</summary>
public sealed record StandInRelease(string Version, IReadOnlyList<string> Notes, byte[] Package, string? Signature);

/// <summary>The stand-in website: <see cref="Start"/> gives the address to put in the add-in's own setting.</summary>
public sealed class StandInWebsite : IDisposable
{
    private const string Base = "/api/v2/addin/";
    private const string AiBase = "/api/v1/addin/ai/";

    private readonly HttpListener _listener = new();
    private readonly IReadOnlyList<StandInAccount> _accounts;
    private readonly string _families;
    private readonly Dictionary<string, (StandInAccount Account, int Device)> _tokens = [];
    private readonly Dictionary<int, JsonObject> _devices = [];
    private readonly List<StandInPurchase> _purchases = [];
    private readonly List<StandInCourse> _courses = [];
    private readonly HashSet<(StandInAccount, int)> _done = [];
    private readonly List<StandInVideo> _videos = [];
    private StandInRelease? _release;
    private int _aiCredit;
    private IReadOnlyDictionary<string, int> _aiPrices = new Dictionary<string, int>();
    private Uri? _address;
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
        _address = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(_address.AbsoluteUri);
        _listener.Start();
        _ = Serve();
        return _address;
    }

    /// <summary>Gives the purchases route something to answer.</summary>
    public void SetPurchase(StandInPurchase purchase)
    {
        lock (_gate) _purchases.Add(purchase);
    }

    /// <summary>Gives the courses route one more course.</summary>
    public void SetCourse(StandInCourse course)
    {
        lock (_gate) _courses.Add(course);
    }

    /// <summary>Gives the video routes one more video, the latest.</summary>
    public void SetVideo(StandInVideo video)
    {
        lock (_gate) _videos.Add(video);
    }

    /// <summary>Makes <paramref name="release"/> the latest release.</summary>
    public void SetRelease(StandInRelease release)
    {
        lock (_gate) _release = release;
    }

    /// <summary>The AI credit is paid for: without this call every account has none.</summary>
    /// <param name="prices">What a run of each task costs.</param>
    public void SetAiCredit(int credit, IReadOnlyDictionary<string, int> prices)
    {
        lock (_gate) (_aiCredit, _aiPrices) = (credit, prices);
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
                : path.StartsWith(AiBase, StringComparison.Ordinal)
                    ? Ai(context.Request, path[AiBase.Length..])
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
            case ("GET", "courses") when parts.Length == 1:
                lock (_gate)
                    return (200, new JsonObject
                    {
                        ["courses"] = new JsonArray(_courses.Select(c => (JsonNode)CourseRow(account, c)).ToArray()),
                        ["all_url"] = Page("courses"),
                    }, null);
            case ("GET", "courses") when parts.Length == 3 && parts[2] == "outline" && int.TryParse(parts[1], out var id):
                lock (_gate)
                    return _courses.FirstOrDefault(c => c.Id == id) is { } course
                        ? (200, Outline(account, course), null)
                        : (404, Error("not_found", "ไม่พบคอร์สนี้"), null);
            case ("POST", "lessons") when parts.Length == 3 && parts[2] == "complete" && int.TryParse(parts[1], out var id):
                lock (_gate)
                {
                    if (!_courses.SelectMany(c => c.Sections).SelectMany(s => s.Lessons).Any(l => l.Id == id))
                        return (404, Error("not_found", "ไม่พบบทเรียนนี้"), null);
                    _done.Add((account, id));
                    return (200, new JsonObject(), null);
                }
            case ("POST", "web-login"):
            {
                // A browser's sign-in on the stand-in, leading on to the page asked for; a password
                // given with it must be this account's.
                var body = Read(request);
                if (body?["email"]?.GetValue<string>() is { } email
                    && (!string.Equals(email, account.Email, StringComparison.OrdinalIgnoreCase) || body["password"]?.GetValue<string>() != account.Password))
                    return (401, Error("invalid_grant", "อีเมลหรือรหัสผ่านไม่ถูกต้อง"), null);
                return (200, new JsonObject { ["url"] = Page("sso?next=" + Uri.EscapeDataString(body?["page"]?.GetValue<string>() ?? string.Empty)) }, null);
            }
            case ("GET", "releases") when parts.Length == 2 && parts[1] == "latest":
                lock (_gate) return (200, new JsonObject { ["release"] = _release is { } latest ? Release(latest) : null }, null);
            case ("GET", "releases") when parts.Length == 3 && parts[2] == "package":
                lock (_gate)
                    return _release is { } release && release.Version == parts[1]
                        ? (200, null, release.Package)
                        : (404, Error("not_found", "ไม่พบไฟล์ของรุ่นนี้"), null);
            case ("GET", "videos") when parts.Length == 2 && parts[1] == "terms":
                lock (_gate)
                    return (200, new JsonObject { ["terms"] = new JsonArray(_videos.Select(v => v.Software).Distinct().Select(t => (JsonNode)t).ToArray()) }, null);
            case ("GET", "videos") when parts.Length == 2 && parts[1] is "latest" or "search":
            {
                // Latest first; a search keeps the videos whose title or software holds the query.
                var query = parts[1] == "search" ? request.QueryString["q"] ?? string.Empty : string.Empty;
                lock (_gate)
                    return (200, new JsonObject
                    {
                        ["videos"] = new JsonArray(Enumerable.Reverse(_videos)
                            .Where(v => v.Title.Contains(query, StringComparison.OrdinalIgnoreCase) || v.Software.Contains(query, StringComparison.OrdinalIgnoreCase))
                            .Select(v => (JsonNode)VideoRow(v)).ToArray()),
                        ["all_url"] = Page("videos"),
                    }, null);
            }
            case ("GET", "videos") when parts.Length == 2 && int.TryParse(parts[1], out var id):
                lock (_gate)
                {
                    if (_videos.FirstOrDefault(v => v.Id == id) is not { } video) return (404, Error("not_found", "ไม่พบวิดีโอนี้"), null);
                    var detail = VideoRow(video);
                    detail["can_watch"] = true;
                    detail["embed_url"] = Page($"videos/{video.Id}/embed");
                    detail["files"] = new JsonArray(video.Files.Select(f => (JsonNode)new JsonObject
                    {
                        ["id"] = f.Id,
                        ["title"] = f.FileName,
                        ["file_name"] = f.FileName,
                        ["size_label"] = $"{f.Bytes.LongLength} B",
                        ["can_download"] = true,
                    }).ToArray());
                    return (200, detail, null);
                }
            case ("GET", "videos") when parts.Length == 3 && parts[1] == "files" && int.TryParse(parts[2], out var id):
                lock (_gate)
                    return _videos.SelectMany(v => v.Files).FirstOrDefault(f => f.Id == id) is { } videoFile
                        ? (200, null, videoFile.Bytes)
                        : (404, Error("not_found", "ไม่พบไฟล์นี้"), null);
            default:
                return (404, Error("not_found", "เว็บจำลองไม่มีเส้นทางนี้"), null);
        }
    }

    /// <summary>The AI credit: a balance, and runs that draw on it. The stand-in holds no AI, so a run it does not refuse for want of credit is refused as off, nothing charged.</summary>
    private (int, JsonObject?, byte[]?) Ai(HttpListenerRequest request, string route)
    {
        if (Signed(request) is null) return (401, Error("unauthorized", "เข้าสู่ระบบก่อน"), null);
        lock (_gate)
        {
            var balance = new JsonObject
            {
                ["enabled"] = true,
                ["total"] = _aiCredit,
                ["topup_left"] = _aiCredit,
                ["topup_total"] = _aiCredit,
                ["prices"] = new JsonObject(_aiPrices.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
            };
            switch (request.HttpMethod, route)
            {
                case ("GET", "balance"):
                    return (200, balance, null);
                case ("POST", "run"):
                    var task = Read(request)?["task"]?.GetValue<string>() ?? string.Empty;
                    var (status, refusal) = _aiCredit <= 0 || _aiCredit < _aiPrices.GetValueOrDefault(task)
                        ? (402, Error("no_credit", "credit ไม่พอ"))
                        : (503, Error("ai_off", "เว็บจำลองไม่มี AI — ไม่หัก credit"));
                    refusal["balance"] = balance;
                    return (status, refusal, null);
                default:
                    return (404, Error("not_found", "เว็บจำลองไม่มีเส้นทางนี้"), null);
            }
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
            ["owns"] = new JsonObject { ["courses"] = _courses.Count, ["products"] = products },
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

    /// <summary>An address on the stand-in.</summary>
    private string Page(string path) => new Uri(_address!, path).AbsoluteUri;

    /// <summary>A course's lessons in order, how many of them the account has done, and the first it has not.</summary>
    private (int Count, int Done, StandInLesson? Next) Progress(StandInAccount account, StandInCourse course)
    {
        var lessons = course.Sections.SelectMany(s => s.Lessons).ToList();
        return (lessons.Count, lessons.Count(l => _done.Contains((account, l.Id))), lessons.FirstOrDefault(l => !_done.Contains((account, l.Id))));
    }

    private JsonObject CourseRow(StandInAccount account, StandInCourse course)
    {
        var (count, done, next) = Progress(account, course);
        return new JsonObject
        {
            ["id"] = course.Id,
            ["title"] = course.Title,
            ["progress"] = count == 0 ? 0 : 100 * done / count,
            ["lessons_completed"] = done,
            ["lessons_count"] = count,
            ["next_lesson"] = next?.Title,
            ["completed"] = count > 0 && next is null,
            ["course_url"] = Page($"courses/{course.Id}"),
            ["resume_url"] = Page(next is null ? $"courses/{course.Id}" : $"lessons/{next.Id}"),
        };
    }

    private JsonObject Outline(StandInAccount account, StandInCourse course)
    {
        var (count, done, next) = Progress(account, course);
        return new JsonObject
        {
            ["course"] = new JsonObject { ["id"] = course.Id, ["title"] = course.Title, ["url"] = Page($"courses/{course.Id}") },
            ["lessons_count"] = count,
            ["lessons_completed"] = done,
            ["resume_lesson_id"] = next?.Id,
            ["sections"] = new JsonArray(course.Sections.Select(s => (JsonNode)new JsonObject
            {
                ["title"] = s.Title,
                ["lessons"] = new JsonArray(s.Lessons.Select(l => (JsonNode)new JsonObject
                {
                    ["id"] = l.Id,
                    ["title"] = l.Title,
                    ["completed"] = _done.Contains((account, l.Id)),
                    ["can_watch"] = true,
                    ["embed_url"] = Page($"lessons/{l.Id}/embed"),
                }).ToArray()),
            }).ToArray()),
        };
    }

    private JsonObject VideoRow(StandInVideo video) => new()
    {
        ["id"] = video.Id,
        ["title"] = video.Title,
        ["software"] = video.Software,
        ["files_count"] = video.Files.Count,
        ["url"] = Page($"videos/{video.Id}"),
    };

    private JsonObject Release(StandInRelease release) => new()
    {
        ["version"] = release.Version,
        ["notes"] = new JsonArray(release.Notes.Select(n => (JsonNode)n).ToArray()),
        ["page_url"] = Page($"releases/{release.Version}"),
        ["package_url"] = Page($"{Base[1..]}releases/{release.Version}/package"),
        ["size"] = release.Package.LongLength,
        ["sha256"] = Convert.ToHexStringLower(SHA256.HashData(release.Package)),
        ["signature"] = release.Signature,
    };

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
