/*
 * Stores slab standards as one JSON file per Id, named slab-{Id}.json, in a given folder. Load
 * reads every matching file on each call, Save writes or replaces one file, Delete removes one,
 * and NewId picks the next SL number. Load and Save share one set of serializer options, so names
 * and enums read back as they were written.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Encodings.Web;
using System.Text.Unicode;

namespace Obtalix.Core.Rebar;

/// <summary>
/// มาตรฐานเหล็กพื้น — หนึ่งไฟล์ต่อมาตรฐาน เก็บใน Library/Slab/<br/>
/// Pure — ไม่แตะ Revit
///
/// <para>
/// ไฟล์ชื่อ <c>slab-{Id}.json</c> — ขยายไปได้โดยการวางไฟล์เพิ่ม<br/>
/// แยกไฟล์ต่อ Id แทนไฟล์เดียว เพื่อให้ mergetool รวมสองแก้ได้
/// </para>
/// </summary>
public static class SlabStandards
{
    public sealed record Standard(string Id, string Name, SbType Type);

    /// <summary>
    /// Allowing all Unicode ranges keeps Thai names unescaped in the file, and the enum converter
    /// stores SbType by name.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.Create(UnicodeRanges.All),
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>อ่านทุกไฟล์ในโฟลเดอร์ — อ่านใหม่ทุกครั้ง ไม่มี cache</summary>
    public static IReadOnlyList<Standard> Load(string folder)
    {
        if (!Directory.Exists(folder)) return [];
        var result = new List<Standard>();
        // Ordinal order makes the result repeatable, though slab-SL10 sorts before slab-SL2.
        foreach (var f in Directory
            .GetFiles(folder, "slab-*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                // A file holding the JSON literal null deserializes to null and is skipped.
                var s = JsonSerializer.Deserialize<Standard>(File.ReadAllText(f), Options);
                if (s is not null) result.Add(s);
            }
            catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException)
            {
                // ไฟล์เสียไฟล์เดียวไม่ควรให้รายการอื่นหาย
            }
        }
        return result;
    }

    public static void Save(string folder, Standard standard)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(
            Path.Combine(folder, "slab-" + standard.Id + ".json"),
            JsonSerializer.Serialize(standard, Options));
    }

    public static void Delete(string folder, string id)
    {
        var path = Path.Combine(folder, "slab-" + id + ".json");
        // Deleting an unknown Id does nothing.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Id ถัดไป — <c>SL</c> ตามด้วยเลขที่มากที่สุดบวกหนึ่ง
    /// </summary>
    public static string NewId(IEnumerable<Standard> taken)
    {
        // Ids that do not start with SL, or have no number after it, count as 0. For example, SL3,
        // SL7 and X1 give SL8, and an empty list gives SL1.
        var max = taken
            .Select(s => s.Id.StartsWith("SL", StringComparison.Ordinal)
                && int.TryParse(s.Id[2..], out var n) ? n : 0)
            .DefaultIfEmpty(0).Max();
        return "SL" + (max + 1);
    }
}
