/*
 * Compares a locally edited LORRIVAN library with the shipped one, part by part, and turns the
 * parts the user ticks into JSON text keyed by file name. `Read` turns such a file map back into a
 * library. `Compare` builds one report per part. Most parts go through the generic `Changes`
 * helper with a per-type diff function. Assembly codes and recipes have their own methods, because
 * primary units and recipe lists are stored in dictionaries rather than rows. Nothing here touches
 * the disk: the caller supplies and stores the strings, and the static serializer options are the
 * only shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obtalix.Core.Estimate.Quantity;

namespace Obtalix.Core.Estimate.Library;

// LORRIVAN defaults — เทียบ / ให้ ค่าเริ่มต้น แยกออกเป็นก้อน ๆ
//
//   - โชว์แค่สิ่งที่ "ต่าง" ต่อก้อน · ต้อง "ติ๊ก" ก่อนถึงจะเอาไปใช้
//   - ให้ไฟล์เฉพาะก้อนที่ถูกติ๊ก · ก้อนที่ไม่ติ๊ก ไม่มีไฟล์ออกมาเลย
//
// คำนวณ / อ่านเท่านั้น · ไม่เขียนไฟล์
public static class LorrivanDefaults
{
    /// <summary>
    /// Builds five reports in a fixed order: assembly code, recipes, WBS, cost and brand. The
    /// summary counts only active rows for assembly, WBS and cost, but every entry for recipes and
    /// brands.
    /// </summary>
    public static IReadOnlyList<LorrivanPartReport> Compare(LorrivanLibrary shipped, LorrivanLibrary local)
    {
        ArgumentNullException.ThrowIfNull(shipped);
        ArgumentNullException.ThrowIfNull(local);

        var assembly = local.UniFormats.Where(static c => c.Active).ToList();
        var wbs = local.Wbs.Where(static w => w.Active).ToList();
        var cost = local.Costs.Where(static c => c.Active).ToList();

        // The cost report puts MasterFormat changes before cost-item changes. MasterFormat and
        // brand rows have no active flag, so every local row counts as in use and only a name
        // difference makes an edit.
        return
        [
            new(LorrivanPart.AssemblyCode, "Assembly Code", $"{assembly.Count:N0} รหัส",
                AssemblyChanges(shipped, local)),
            new(LorrivanPart.Recipes, "รายการประกอบ", $"{local.Recipes.Count:N0} รหัสมีรายการ",
                RecipeChanges(shipped.Recipes, local.Recipes)),
            new(LorrivanPart.Wbs, "WBS", $"{wbs.Count:N0} รหัส", Changes(shipped.Wbs, local.Wbs, static w => w.Code, static w => w.Name, static w => w.Active, WbsDiff)),
            new(LorrivanPart.Cost, "MasterFormat / Cost (ราคา)", $"{cost.Count:N0} รายการ",
                Changes(shipped.MasterFormats, local.MasterFormats, static m => m.Code, static m => m.Name, static _ => true, static (a, b) => a.Name == b.Name ? [] : ["ชื่อ"])
                    .Concat(Changes(shipped.Costs, local.Costs, static c => c.Code, static c => c.Name, static c => c.Active, CostDiff)).ToArray()),
            new(LorrivanPart.Brand, "ยี่ห้อ", $"{local.Brands.Count:N0} ยี่ห้อ",
                Changes(shipped.Brands, local.Brands, static b => b.Code, static b => b.Name, static _ => true, static (a, b) => a.Name == b.Name ? [] : ["ชื่อ"])),
        ];
    }

    // — ก้อน Cost (ราคา) ต่างจาก shipped แต่ **ไม่ติ๊กโดย default** · ต้อง "ตั้งใจ" ติ๊ก
    public static bool TickedAtFirst(LorrivanPartReport report) =>
        report.Changes.Count > 0 && report.Part != LorrivanPart.Cost;

    // เตือนถ้ามีการแก้ราคาค้างไว้ — กันลืม "ไม่ติ๊ก" ก่อนส่ง
    public static string? Warning(IReadOnlyList<LorrivanPartReport> reports)
    {
        // Counts cost-part changes whose detail contains the price label. `CostDiff` adds that
        // label when the material rate, labour rate or price date differs. MasterFormat details
        // never contain it, so only cost items are counted.
        var prices = reports.Where(static r => r.Part == LorrivanPart.Cost)
            .SelectMany(static r => r.Changes).Count(static c => c.Detail.Contains("ราคา", StringComparison.Ordinal));
        return prices > 0
            ? $"ราคาที่แก้ {prices:N0} รายการ — ถ้าเป็นราคาที่ลองแก้ตอนทดสอบ อย่าติ๊ก"
            : null;
    }

    // ไฟล์ของก้อนที่ถูกติ๊ก · คีย์ = ชื่อไฟล์ · ค่า = JSON
    public static IReadOnlyDictionary<string, string> Files(LorrivanLibrary local, IReadOnlySet<LorrivanPart> parts)
    {
        ArgumentNullException.ThrowIfNull(local);
        ArgumentNullException.ThrowIfNull(parts);

        // Keys are ordinal file names. A part missing from the set adds no file, so an empty set
        // returns an empty dictionary.
        var files = new Dictionary<string, string>(StringComparer.Ordinal);

        if (parts.Contains(LorrivanPart.AssemblyCode))
        {
            // Only active codes are written; inactive rows are dropped rather than written with a
            // flag.
            files["uniformat.json"] = Indented(local.UniFormats.Where(static c => c.Active)
                .Select(static c => new LibrarySeed.UniFormatRow(c.Code, c.Parent, c.Level, c.NameTh, c.NameEn, c.Unit, c.Group, c.Spec, c.Kg))
                .ToList());
            // Primaries are filtered to active codes so the primary file never names a code absent
            // from uniformat.json. The sorted dictionary keeps the key order stable from one
            // export to the next.
            var active = local.UniFormats.Where(static c => c.Active).Select(static c => c.Code).ToHashSet(StringComparer.Ordinal);
            files["uniformat_primary.json"] = Indented(new SortedDictionary<string, QuantityKind>(
                local.Primaries.Where(p => active.Contains(p.Key)).ToDictionary(static p => p.Key, static p => p.Value),
                StringComparer.Ordinal));
        }
        if (parts.Contains(LorrivanPart.Recipes))
        {
            // Sorting recipes by key ordinally makes the output independent of the source
            // dictionary's order.
            files["recipe.json"] = Indented(new SortedDictionary<string, IReadOnlyList<RecipeItem>>(
                local.Recipes.ToDictionary(static p => p.Key, static p => p.Value), StringComparer.Ordinal));
        }
        if (parts.Contains(LorrivanPart.Wbs))
        {
            files["wbs.json"] = Compact(local.Wbs.Where(static w => w.Active)
                .Select(static w => new LibrarySeed.WbsRow(w.Code, w.Name, w.Unit, w.Color)).ToList());
        }
        if (parts.Contains(LorrivanPart.Cost))
        {
            // Uses `CostJson` so rates keep a decimal point. The price date is written as
            // yyyy-MM-dd in the invariant culture, or as an empty string when there is none.
            files["cost.json"] = JsonSerializer.Serialize(local.Costs.Where(static c => c.Active)
                .Select(static c => new LibrarySeed.CostRow(c.Code, c.Name, c.Unit, c.MatRate, c.LabRate, c.PriceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "",
                    c.Shop, c.Brand, c.Remark, c.Barcode, c.Description, c.Wbs.ToList())).ToList(), CostJson);
            // MasterFormat rows carry no active flag, so every local row is written.
            files["masterformat.json"] = Compact(local.MasterFormats.Select(static m => new LibrarySeed.CodeRow(m.Code, m.Name)).ToList());
        }
        if (parts.Contains(LorrivanPart.Brand))
            files["brand.json"] = Compact(local.Brands.Select(static b => new LibrarySeed.CodeRow(b.Code, b.Name)).ToList());

        return files;
    }

    private static readonly JsonSerializerOptions CompactJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter() },
    };
    // ราคา decimal → เขียนเป็น literal เรียบ ๆ (ทศนิยมอย่างน้อย 1 ตำแหน่ง)
    private static readonly JsonSerializerOptions CostJson = new(CompactJson)
    {
        Converters = { new SeedNumber() },
    };
    /// <summary>
    /// Writes decimals as raw JSON numbers with at least one fraction digit: 12 becomes 12.0, 12.50
    /// becomes 12.5 and 0.125 stays 0.125. Reading uses the reader's own decimal parse.
    /// </summary>
    private sealed class SeedNumber : JsonConverter<decimal>
    {
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.GetDecimal();
        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options) =>
            writer.WriteRawValue(value.ToString("0.0###########################", CultureInfo.InvariantCulture));
    }
    /// <summary>
    /// One-space indent and LF newlines; `Indented` also appends a final newline, so the text ends
    /// with a line break.
    /// </summary>
    private static readonly JsonSerializerOptions IndentedJson = new(CompactJson) { WriteIndented = true, IndentSize = 1, NewLine = "\n" };

    private static string Compact<T>(T value) => JsonSerializer.Serialize(value, CompactJson);
    private static string Indented<T>(T value) => JsonSerializer.Serialize(value, IndentedJson) + "\n";

    // ── ตัวอ่าน — ไฟล์ **ยังไม่มี** = ว่าง ไม่ใช่ error ────────────────────
    public static LorrivanLibrary Read(IReadOnlyDictionary<string, string> files)
    {
        // A missing file gives null, which each part below maps to an empty collection rather than
        // an error.
        string? Text(string name) => files.TryGetValue(name, out var v) ? v : null;

        ArgumentNullException.ThrowIfNull(files);

        var ufText = Text("uniformat.json");
        var uniformats = ufText is null ? Array.Empty<UniFormatCode>() : LibrarySeed.UniFormats(ufText);
        var primText = Text("uniformat_primary.json");
        var primaries = primText is null ? new Dictionary<string, QuantityKind>() : LibrarySeed.UniFormatPrimaries(primText);
        var recipeText = Text("recipe.json");
        var recipes = recipeText is null ? new Dictionary<string, IReadOnlyList<RecipeItem>>() : LibrarySeed.RecipesFrom(recipeText);
        var wbsText = Text("wbs.json");
        var costText = Text("cost.json");
        var mfText = Text("masterformat.json");
        var brandText = Text("brand.json");
        return new(uniformats, primaries, recipes, wbsText is not null ? LibrarySeed.Wbs(wbsText) : Array.Empty<WbsCode>(), costText is not null ? LibrarySeed.Costs(costText) : Array.Empty<CostItem>(), mfText is not null ? LibrarySeed.MasterFormats(mfText) : Array.Empty<MasterFormatCode>(), brandText is not null ? LibrarySeed.Brands(brandText) : Array.Empty<Brand>());
    }

    // ── เทียบทีละส่วน ────────────────────────────────────────────────────
    private static List<LorrivanChange> AssemblyChanges(LorrivanLibrary shipped, LorrivanLibrary local)
    {
        // Starts from the row-level UniFormat changes, then layers primary-unit differences on
        // top, because those live in `Primaries` rather than on the rows.
        var list = Changes(shipped.UniFormats, local.UniFormats, static c => c.Code, static c => c.NameTh, static c => c.Active, CodeDiff);

        // หน่วยหลักอยู่บน `Primaries` (key = รหัส UniFormat)
        var localByCode = local.UniFormats.Where(static c => c.Active).ToDictionary(static c => c.Code, StringComparer.Ordinal);
        var shippedCodes = shipped.UniFormats.Select(static c => c.Code).ToHashSet(StringComparer.Ordinal);
        // Walks every code found in either primaries map, in ordinal order. A code present in only
        // one map compares a kind with null and so counts as different.
        foreach (var code in shipped.Primaries.Keys.Union(local.Primaries.Keys).Order(StringComparer.Ordinal))
        {
            var a = shipped.Primaries.TryGetValue(code, out var fromShipped) ? (QuantityKind?)fromShipped : null;
            var b = local.Primaries.TryGetValue(code, out var fromLocal) ? (QuantityKind?)fromLocal : null;
            if (a == b) continue;
            // Skips codes that are not active locally or are unknown to shipped. Those are already
            // reported as added or retired by `Changes`, or are not in use at all.
            if (!localByCode.TryGetValue(code, out var c) || !shippedCodes.Contains(code)) continue; // เพิ่ม/เลิกใช้ นับแล้ว
            // If the code already has an edit, the primary-unit label is appended, e.g. the name
            // label becomes name · primary unit. Otherwise a new Edited entry holds only that
            // label.
            var i = list.FindIndex(ch => ch.Code == code);
            if (i >= 0) list[i] = list[i] with { Detail = list[i].Detail + " · หน่วยหลัก" };
            else list.Add(new(code, c.NameTh, LorrivanChangeKind.Edited, "หน่วยหลัก"));
        }
        return list;
    }

    /// <summary>
    /// Reports added and edited recipes in ordinal key order, then retired ones. An edit means the
    /// item sequences differ by element equality and order; the detail shows old → new counts, e.g.
    /// 3 → 5.
    /// </summary>
    private static List<LorrivanChange> RecipeChanges(IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> shipped, IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> local)
    {
        var list = new List<LorrivanChange>();
        foreach (var (code, items) in local.OrderBy(static p => p.Key, StringComparer.Ordinal))
        {
            if (!shipped.TryGetValue(code, out var old)) list.Add(new(code, $"{items.Count:N0} รายการ", LorrivanChangeKind.Added, "เพิ่มรายการประกอบ"));
            else if (!old.SequenceEqual(items)) list.Add(new(code, $"{items.Count:N0} รายการ", LorrivanChangeKind.Edited, $"รายการประกอบ {old.Count:N0} → {items.Count:N0} รายการ"));
        }
        foreach (var code in shipped.Keys.Where(k => !local.ContainsKey(k)).Order(StringComparer.Ordinal))
            list.Add(new(code, string.Empty, LorrivanChangeKind.Retired, "ไม่มีรายการประกอบแล้ว"));
        return list;
    }

    // shipped "ยังไม่มี" ทั้งชุด = ของ local ที่ใช้อยู่ทุกตัวนับเป็น `Added`
    private static List<LorrivanChange> Changes<T>(IReadOnlyList<T> shipped, IReadOnlyList<T> local, Func<T, string> code, Func<T, string> name, Func<T, bool> active, Func<T, T, IReadOnlyList<string>?> diff)
    {
        // `TryAdd` keeps the first shipped row for each code; later duplicates are ignored.
        var before = new Dictionary<string, T>(StringComparer.Ordinal);
        foreach (var s in shipped) before.TryAdd(code(s), s);
        var list = new List<LorrivanChange>();
        var here = new HashSet<string>(StringComparer.Ordinal);
        // Only active local rows count. A shipped code that is present locally but inactive is
        // therefore reported as Retired.
        foreach (var item in local.Where(active))
        {
            here.Add(code(item));
            if (!before.TryGetValue(code(item), out var old))
                list.Add(new(code(item), name(item), LorrivanChangeKind.Added, "เพิ่มใหม่"));
            else
            {
                var changes = diff(old, item);
                // A null or empty diff means the row is unchanged and is not listed.
                if (changes is { Count: > 0 })
                    list.Add(new(code(item), name(item), LorrivanChangeKind.Edited, string.Join(" · ", changes)));
            }
        }
        // Retired entries use the shipped row's name, since no active local row exists for them.
        foreach (var (k, old) in before.Where(p => !here.Contains(p.Key)))
            list.Add(new(k, name(old), LorrivanChangeKind.Retired, "เลิกใช้"));
        return list;
    }

    private static List<string> CodeDiff(UniFormatCode old, UniFormatCode now)
    {
        var list = new List<string>();
        // Each label is added at most once, however many of its fields differ, in the fixed order
        // name, unit, tree position, spec.
        if (old.NameTh != now.NameTh || old.NameEn != now.NameEn) list.Add("ชื่อ");
        if (old.Unit != now.Unit) list.Add("หน่วย");
        if (old.Parent != now.Parent || old.Level != now.Level) list.Add("ตำแหน่งในต้นไม้");
        if (old.Group != now.Group || old.Spec != now.Spec || old.Kg != now.Kg) list.Add("สเปก");
        return list;
    }
    /// <summary>
    /// Compares the name, unit and colour of a WBS row, adding one label for each that differs.
    /// </summary>
    private static List<string> WbsDiff(WbsCode old, WbsCode now)
    {
        var list = new List<string>();
        if (old.Name != now.Name) list.Add("ชื่อ");
        if (old.Unit != now.Unit) list.Add("หน่วย");
        if (old.Color != now.Color) list.Add("สี");
        return list;
    }
    private static List<string> CostDiff(CostItem old, CostItem now)
    {
        var list = new List<string>();
        // Material rate, labour rate and price date share the price label that `Warning` searches
        // for.
        if (old.MatRate != now.MatRate || old.LabRate != now.LabRate || old.PriceDate != now.PriceDate) list.Add("ราคา");
        if (old.Name != now.Name || old.Unit != now.Unit || old.Description != now.Description || old.Barcode != now.Barcode) list.Add("ชื่อ/หน่วย");
        if (old.Shop != now.Shop || old.Brand != now.Brand || old.Remark != now.Remark) list.Add("ร้าน/ยี่ห้อ");
        // WBS lists are sorted before comparing, so reordering alone is not an edit; a change in
        // duplicate entries still is.
        if (!old.Wbs.Order(StringComparer.Ordinal).SequenceEqual(now.Wbs.Order(StringComparer.Ordinal))) list.Add("WBS");
        return list;
    }
}
