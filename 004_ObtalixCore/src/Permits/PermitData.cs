/*
 * Holds one set of permit form fields as string keys and values that are treated as immutable.
 * With and WithProfessional each return a new PermitData over a copied dictionary instead of
 * changing this one. ToJson and FromJson round-trip the values inside an envelope with
 * schema_version. Reads go through Get, which trims values, or through Flag for booleans.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Permits;

/// <summary>
/// ข้อมูลฟอร์มขออนุญาตก่อสร้างหนึ่งชุด
///
/// เป็น dictionary (key→value) — ความหมายของแต่ละ key อยู่ที่ช่อง
/// ใน template (ชื่อ key ดู <see cref="PermitKeys"/>)
/// </summary>
public sealed record PermitData(IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// Shared single instance. Every method of this type copies the dictionary before changing it,
    /// so Empty stays empty.
    /// </summary>
    public static PermitData Empty { get; } =
        new(new Dictionary<string, string>());

    /// <summary>เวอร์ชันรูปแบบไฟล์ (schema_version)</summary>
    public const int CurrentSchema = 1;

    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // ภาษาไทยต้องอ่านในไฟล์ได้ตรงๆ ไม่ถูก escape
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>ค่าของ key ตัดช่องว่างหัวท้ายแล้ว (ไม่มี = ว่าง)</summary>
    public string Get(string key)
        => Values.TryGetValue(key, out var v) ? v.Trim() : string.Empty;

    /// <summary>
    /// ธง checkbox (true/false) — ไม่มีหรืออ่านไม่ได้ = <paramref name="whenUnset"/>
    /// </summary>
    public bool Flag(string key, bool whenUnset)
        => Values.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : whenUnset;

    /// <summary>
    /// Each call copies the whole dictionary. A null value is stored as an empty string, which
    /// ToJson later leaves out.
    /// </summary>
    public PermitData With(string key, string value)
    {
        var copy = new Dictionary<string, string>(Values) { [key] = value ?? string.Empty };
        return new PermitData(copy);
    }

    /// <summary>เสียบ ว.1 (คลัง) เข้าข้อมูล — ทุกช่อง pro.* และ person_id</summary>
    public PermitData WithProfessional(Professional person)
    {
        ArgumentNullException.ThrowIfNull(person);
        // Every pro.* key is overwritten, even with empty text when the person lacks it, so the
        // previous person's fields do not linger.
        var copy = new Dictionary<string, string>(Values);
        foreach (var k in PermitKeys.ProfessionalKeys) copy[k] = person.Get(k);
        // Writing the person's Id lets Professional.From recover the same Id later instead of
        // using a new one.
        copy[PermitKeys.ProPersonId] = person.Id.ToString("D");
        return new PermitData(copy);
    }

    /// <summary>
    /// เขียนเป็น JSON — ข้ามช่องว่าง เรียง key ตามลำดับ ordinal ให้ diff อ่านง่าย
    /// </summary>
    public string ToJson()
    {
        // Empty values are dropped, so after a round trip such keys are absent. Get returns an
        // empty string for them either way.
        var dto = new Dto
        {
            SchemaVersion = CurrentSchema,
            Values = Values
                .Where(kv => !string.IsNullOrEmpty(kv.Value))
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .ToDictionary(kv => kv.Key, kv => kv.Value),
        };
        return JsonSerializer.Serialize(dto, Options);
    }

    public static PermitData? FromJson(string json)
    {
        // Null, empty or whitespace-only input gives null without trying to parse.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(json, Options);
            // A missing schema_version deserializes as 0 and is rejected. So is one newer than
            // CurrentSchema: a file with schema_version 2 gives null.
            if (dto is null || dto.SchemaVersion < 1 || dto.SchemaVersion > CurrentSchema)
                return null;
            return new PermitData(dto.Values ?? new Dictionary<string, string>());
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private sealed class Dto
    {
        [JsonPropertyName("schema_version")]
        public int SchemaVersion { get; set; }

        [JsonPropertyName("values")]
        public Dictionary<string, string>? Values { get; set; }
    }
}
