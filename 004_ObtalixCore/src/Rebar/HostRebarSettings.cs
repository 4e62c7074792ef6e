using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// Settings ของเหล็กหนึ่ง tool — ฝาก <paramref name="Settings"/> เป็น JSON
/// </summary>
/// <param name="Tool">"slab"|"beam"|"column"|"footing"|"stair"|"wall" (ค่าคงที่ <c>Slab</c>.. ด้านล่าง)</param>
/// <param name="Kind">ค่า kind ของ settings ชุดนี้</param>
/// <param name="Settings">JSON ของ settings จริง (settings ของ tool นั้น)</param>
/// <param name="Selected">host ที่เลือกไว้ (ถ้ามี)</param>
/// <param name="With">host ที่ใช้ settings ชุดเดียวกัน (ถ้ามี)</param>
public sealed record HostRebarSettings(
    string Tool,
    string Kind,
    string Settings,
    string? Selected = null,
    IReadOnlyList<string>? With = null)
{
    public const string Slab = "slab";
    public const string Beam = "beam";
    public const string Column = "column";
    public const string Footing = "footing";
    public const string Stair = "stair";
    public const string Wall = "wall";

    // encoder ครอบ ไม่งั้น Thai ใน id/label จะถูก \uXXXX เข้ารหัส
    static readonly JsonSerializerOptions Options = new()
    {
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(System.Text.Unicode.UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>ฝาก settings ของ tool ใด tool หนึ่ง pack ให้เลย กัน serialize สับ options ต่างกัน</summary>
    public static HostRebarSettings Of<T>(
        string tool,
        string kind,
        T settings,
        string? selected = null,
        IReadOnlyList<string>? with = null) =>
        new(tool, kind, JsonSerializer.Serialize(settings, Options), selected, with);

    /// <summary>คืน settings ของ tool ตัวนี้ · null = ไม่มีหรืออ่านไม่ได้</summary>
    public T? Read<T>() where T : class
    {
        try
        {
            // Uses the same Options as Of, so camelCase names and string enums written there read
            // back here; a payload whose JSON is the literal null also yields null.
            return JsonSerializer.Deserialize<T>(Settings, Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// สรุป host ทั้งชุดเป็นข้อความ — ฝาก <paramref name="hosts"/> = (tool,count)
    /// นับจำนวน host ของแต่ละ tool แล้วต่อท้ายด้วยจำนวนชุดเหล็กรวม
    /// </summary>
    public static string Summary(IEnumerable<(string Tool, int Count)> hosts)
    {
        // The input is buffered once because it is walked seven times below.
        var list = hosts.ToList();
        var parts = new[]
        {
            (Slab, "พื้น", "แผ่น"), (Beam, "คาน", "ตัว"), (Column, "เสา", "ต้น"),
            (Footing, "ฐานราก", "ฐาน"), (Stair, "บันได", "ชุด"), (Wall, "ผนัง", "ผนัง"),
        }
        .Select(t => (tool: t.Item1, label: t.Item2, unit: t.Item3, count: list.Count(h => h.Tool == t.Item1)))
        .Where(t => t.count > 0)
        .Select(t => $"{t.label} {t.count} {t.unit}")
        .ToList();
        // The steel-set total sums Count over every pair, including tools outside the six known
        // ones, and is always appended even when the list is empty, giving "เหล็ก 0 ชุด".
        parts.Add($"เหล็ก {list.Sum(h => h.Count)} ชุด");
        return string.Join(" · ", parts);
    }

    /// <summary>แพค record นี้เป็น JSON</summary>
    public string ToJson() =>
        JsonSerializer.Serialize(this, Options);

    /// <summary>
    /// อ่าน JSON กลับเป็น record · null = ไม่มี payload หรือเสีย
    /// ห้าม throw ออกจาก Parse เด็ดขาด
    /// </summary>
    public static HostRebarSettings? Parse(string? json)
    {
        // Null, empty and whitespace-only input returns null before the deserializer is reached.
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            // Parse never throws for JSON errors, unsupported types or bad arguments; any of these
            // becomes null, the same answer as an empty or whitespace input.
            return JsonSerializer.Deserialize<HostRebarSettings>(json, Options);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            return null;
        }
    }
}
