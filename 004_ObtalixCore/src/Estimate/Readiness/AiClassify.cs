/*
 * Groups a report's uncoded model types into AI request batches, reads the replies, and turns
 * proposed codes into suggestions on the readiness report. Batches sends each category's candidate
 * catalog codes once per batch and starts a new batch when the type count or the character
 * estimate would overflow. Keys maps each request id back to the type's key. Read turns a reply
 * into a key-to-AiCode map, Apply sets Suggestion only where the proposed code is found in the
 * catalog, and IsAi later tells those suggestions apart by comparing codes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Obtalix.Core.Estimate.Library;

namespace Obtalix.Core.Estimate.Readiness;

/// <summary>AI ช่วยหมวดให้ type ที่ไม่มี Assembly Code — เดาเป็น แจ้ง confidence ไม่เคย apply เอง</summary>
public static class AiClassify
{
    public const string Task = "boq.classify";

    /// <summary>เพดาน type ต่อ request</summary>
    public const int MaxTypes = 100;

    /// <summary>ตัวอักษรต่อ request — ต่ำกว่าเพื่อเผื่อ token ที่ใช้ 1 ตัวอักษรหลายก้อน ข้อความไทย</summary>
    public const int Budget = 18600;

    public static string KeyOf(ModelType type) => KeyOf(type.Category, type.FamilyName, type.TypeName);

    public static string KeyOf(string category, string family, string type) => $"{category}|{family}|{type}";

    /// <summary>
    /// input ชุดหนึ่ง — รหัสเป็น object รายหมวด ไม่รายรายการ
    /// batch แยกหมวด = token ของรหัสไม่เป็น O(type × catalog) แต่เป็น O(หมวด × catalog)
    /// </summary>
    public static IReadOnlyList<AiBatch> Batches(ReadinessReport report, IReadOnlyList<UniFormatCode> catalog,
        int maxTypes = MaxTypes, int budget = Budget, IReadOnlySet<string>? skip = null)
    {
        List<AiBatch> batches = [];
        JsonArray types = [];
        JsonObject codes = [];
        Dictionary<string, string> keys = new(StringComparer.Ordinal);
        // Starting allowance for the request wrapper; Flush resets it to the same value so every
        // batch starts equal.
        int size = 40;

        // Ids keep counting across batches, so "t5" is unique in the whole run and never restarts
        // at t1 in a later batch.
        int seq = 0;
        foreach (var check in report.Categories)
        {
            var candidates = Candidates(check.Category, catalog);
            // Cost of carrying this category's code list: its serialized candidates plus the
            // category name and 4 characters for the key's quotes, colon and separator.
            var member = Size(candidates) + check.Category.Category.Length + 4;
            foreach (var t in check.Types.Where(t => !t.Coded && skip?.Contains(KeyOf(t.Type)) != true))
            {
                JsonObject item = new() { ["id"] = $"t{++seq}", ["category"] = t.Type.Category, ["family"] = t.Type.FamilyName, ["type"] = t.Type.TypeName };
                var cost = Size(item) + 1;
                // The code list is charged only for the first type of a category within the
                // current batch.
                var firstOfCategory = !codes.ContainsKey(t.Type.Category);
                var weight = cost + (firstOfCategory ? member : 0);
                // The Count > 0 test lets a single oversized type go into an empty batch alone.
                // Example: with size 18000, weight 700 and budget 18600, 18700 exceeds the budget,
                // so the batch is flushed first.
                if (types.Count >= maxTypes || (types.Count > 0 && size + weight > budget))
                {
                    Flush();
                    firstOfCategory = true;
                    weight = cost + member; // ขึ้นชุดใหม่ — รหัสทั้งหมวดมาด้วย
                }
                // The copy is needed because a JsonNode can have only one parent, and the same
                // array added to a second batch would throw.
                if (firstOfCategory) codes[t.Type.Category] = candidates.DeepClone();
                types.Add(item);
                keys[$"t{seq}"] = KeyOf(t.Type);
                size += weight;
            }
        }
        // Sends the last partial batch; Flush adds nothing when types is empty, so no empty
        // batches are produced.
        Flush();
        return batches;

        void Flush()
        {
            if (types.Count == 0) return;
            batches.Add(new(new()
            {
                ["types"] = types,
                ["codes"] = codes
            }, keys));
            // Fresh instances rather than Clear, because the finished batch still holds the old
            // ones.
            types = [];
            codes = new();
            keys = new(StringComparer.Ordinal);
            size = 40;
        }
    }

    // ตัวอักษรไม่ใช่ token: ไทย 1 ตัวอักษรเสียหลาย token, รหัส UniFormat extended เกือบทั้งเป็น ASCII
    public static int Size(JsonNode node) => node.ToJsonString(Plain).Length;

    private static readonly JsonSerializerOptions Plain = new()
    {
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// Price is charged per request, whatever its size.
    /// </summary>
    public static int Cost(IReadOnlyList<AiBatch> batches, int price) => batches.Count * price;

    public static Dictionary<string, AiCode> Read(AiBatch batch, JsonNode? result)
    {
        // Every key in the batch starts as an empty, low-confidence entry, so types the reply
        // leaves out still appear in the map.
        Dictionary<string, AiCode> map = batch.Keys.Values.ToDictionary(
            k => k, _ => new AiCode(string.Empty, string.Empty, "low"), StringComparer.Ordinal);
        // A null result or a missing "items" array returns only the defaults.
        if (result?["items"] is not JsonArray items) return map;
        foreach (var item in items.OfType<JsonObject>())
        {
            var code = Text(item["code"]).Trim();
            // Items with an unknown id or a blank code are ignored, and a repeated id overwrites
            // the earlier entry. Only the code is trimmed.
            if (batch.Keys.TryGetValue(Text(item["id"]), out var key) && code.Length > 0)
                map[key] = new(code, Text(item["name"]), Text(item["confidence"]));
        }
        return map;
    }

    /// <summary>เติม suggestion ให้ type ที่ยังไม่มีรหัส — คืน report เดิมเมื่อไม่มีอะไรให้ต่อ</summary>
    public static ReadinessReport Apply(ReadinessReport report, IReadOnlyDictionary<string, AiCode> ai,
        IReadOnlyList<UniFormatCode> catalog)
    {
        // Returns the same instance when there are no AI answers.
        if (ai.Count == 0) return report;
        var codes = CodeWrites.ByCode(catalog);
        List<CategoryCheck> categories = [.. report.Categories.Select(c => c with
        {
            Types = [.. c.Types.Select(t =>
            {
                // Coded types, types with no answer, and answers whose code CodeWrites.ByCode does
                // not find keep their TypeCheck. Otherwise the suggestion is the catalog entry,
                // not the AI's name.
                if (t.Coded || !ai.TryGetValue(KeyOf(t.Type), out var hit) || !codes.TryGetValue(hit.Code, out var code)) return t;
                return t with { Suggestion = code };
            })]
        })];
        return report with { Categories = categories };
    }

    /// <summary>suggestion นี้มาจาก AI หรือไม่ — UI แสดงต่างจาก suggestion ของ rule ได้</summary>
    public static bool IsAi(TypeCheck check, IReadOnlyDictionary<string, AiCode> ai)
        => !check.Coded && check.Suggestion is { } code && ai.TryGetValue(KeyOf(check.Type), out var hit) && hit.Code == code.Code;

    /// <summary>รหัสระดับ 2 และ 4 ของกลุ่มหมวดนี้ — ส่งชื่อไทย ไม่ส่งชื่ออังกฤษ</summary>
    private static JsonArray Candidates(Estimable category, IReadOnlyList<UniFormatCode> catalog)
    {
        var groups = category.Groups.ToHashSet(StringComparer.Ordinal);
        JsonArray list = [];
        // Keeps level 2 and level 4 codes whose first three characters are one of the category's
        // groups.
        foreach (var c in catalog.Where(c => c.Level is 2 or 4 && groups.Contains(c.Code[..3])))
            list.Add(new JsonObject
            {
                ["code"] = c.Code, ["name"] = c.NameTh
            });
        return list;
    }

    /// <summary>
    /// Missing or non-string values, such as a numeric id, become empty strings.
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var text) ? text : string.Empty;
}
