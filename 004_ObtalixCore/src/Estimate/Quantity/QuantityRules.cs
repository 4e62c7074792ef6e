/*
 * Holds the default quantity sheet for every scan category and the pure functions that edit, check
 * and persist lists of QuantityRule records. Raw lists the measured variables each category
 * exposes. Default and user formulas reference those names, and Validate checks them against the
 * raw names plus earlier rules of the same category. Editing helpers such as WithMain and
 * WithActive return new lists built with `with` copies, so callers replace their list instead of
 * mutating it. Changes extracts what differs from Defaults for storage, and Merge rebuilds a full
 * sheet from that stored subset.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate.Quantity;

/// <summary>
/// กฎ default ของทุกหมวด ตรรกะล้วน ไม่ยุ่ง Revit กับ UI
/// </summary>
public static class QuantityRules
{
    /// <summary>ชื่อตัวแปรตั้งได้อิสระ ขึ้นต้นด้วยอังกฤษ ตามด้วยอังกฤษ ตัวเลข หรือ _</summary>
    private static readonly Regex VariableName = new("^[A-Z][A-Z0-9_]*$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Shared by ToJson and FromJson so a rule is read back with the same converters it was written
    /// with.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        // ค่า enum เก็บเป็นตัวหนังสือ อ่านเวอร์ชันอื่นได้โดยไม่ต้องพึ่งตัวเลขเรียงลำดับใน enum
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// One instance is shared by every category's list below. It must stay declared above Raw
    /// because static field initializers run in textual order, and moving it lower would put null
    /// into those arrays.
    /// </summary>
    private static readonly RawVariable Count = new(
        "COUNT", "จำนวน (1 ต่อชิ้น)", "ชิ้น", QuantitySource.Revit);

    /// <summary>
    /// Hand-written lists cover the categories laid out here, then WithShapes adds or replaces
    /// entries for shaped categories. Raw[category] throws KeyNotFoundException for a category in
    /// neither set, and RawVariables, Complete, SourceOf and Validate all index it this way.
    /// </summary>
    private static readonly Dictionary<ScanCategory, IReadOnlyList<RawVariable>> Raw = WithShapes(new()
    {
        [ScanCategory.Walls] = new[]
        {
            new RawVariable("LENGTH", "ความยาวแนวผนัง", "m", QuantitySource.Revit),
            new RawVariable("HEIGHT", "ความสูงของผิวผนัง", "m", QuantitySource.Geometry),
            new RawVariable("THICKNESS", "ความหนา", "m", QuantitySource.Revit),
            new RawVariable("AREA", "พื้นที่ผิวหลังหักช่องเปิด (Revit)", "m²", QuantitySource.Revit),
            new RawVariable("OPENING_AREA", "รูที่เจาะจริงในผิวผนัง", "m²", QuantitySource.Geometry),
            new RawVariable("VOLUME", "ปริมาตร (Revit)", "m³", QuantitySource.Revit),
            Count,
        },
        [ScanCategory.Floors] = new[]
        {
            new RawVariable("AREA", "พื้นที่", "m²", QuantitySource.Revit),
            new RawVariable("PERIMETER", "เส้นรอบรูป", "m", QuantitySource.Revit),
            new RawVariable("THICKNESS", "ความหนา", "m", QuantitySource.Revit),
            new RawVariable("VOLUME", "ปริมาตร", "m³", QuantitySource.Revit),
            Count,
        },
        [ScanCategory.StructuralColumns] = new[]
        {
            new RawVariable("LENGTH", "ความยาวเสา", "m", QuantitySource.Revit),
            new RawVariable("WIDTH", "กว้างหน้าตัด (b ของ Type)", "m", QuantitySource.Revit),
            new RawVariable("DEPTH", "ลึกหน้าตัด (h ของ Type)", "m", QuantitySource.Revit),
            new RawVariable("VOLUME", "ปริมาตร", "m³", QuantitySource.Revit),
            Count,
        },
        [ScanCategory.StructuralFraming] = new[]
        {
            new RawVariable("LENGTH", "ความยาวหลังตัดชนเสา (Cut Length)", "m", QuantitySource.Revit),
            new RawVariable("WIDTH", "กว้างหน้าตัด (b ของ Type)", "m", QuantitySource.Revit),
            new RawVariable("DEPTH", "ลึกหน้าตัด (h ของ Type)", "m", QuantitySource.Revit),
            new RawVariable("VOLUME", "ปริมาตร", "m³", QuantitySource.Revit),
            Count,
        },
        [ScanCategory.SlabEdges] = new[]
        {
            new RawVariable("LENGTH", "ความยาวขอบ", "m", QuantitySource.Revit),
            new RawVariable("VOLUME", "ปริมาตร", "m³", QuantitySource.Revit),
            Count,
        },
        [ScanCategory.StructuralFoundation] = new[]
        {
            new RawVariable("LENGTH", "ด้านยาวในแปลน", "m", QuantitySource.Geometry),
            new RawVariable("WIDTH", "ด้านกว้างในแปลน", "m", QuantitySource.Geometry),
            new RawVariable("THICKNESS", "ความหนา", "m", QuantitySource.Geometry),
            new RawVariable("VOLUME", "ปริมาตร", "m³", QuantitySource.Revit),
            Count,
        },
        [ScanCategory.Doors] = new[]
        {
            new RawVariable("WIDTH", "กว้าง", "m", QuantitySource.Revit),
            new RawVariable("HEIGHT", "สูง", "m", QuantitySource.Revit),
            Count,
        },
        [ScanCategory.Windows] = new[]
        {
            new RawVariable("WIDTH", "กว้าง", "m", QuantitySource.Revit),
            new RawVariable("HEIGHT", "สูง", "m", QuantitySource.Revit),
            Count,
        },
    });

    /// <summary>
    /// เติมตัวแปรดิบของหมวดที่มีรูปร่าง ตามรูปร่างของหมวด (แนววิ่ง / เส้น / ผิว / นับจำนวน)
    /// </summary>
    private static Dictionary<ScanCategory, IReadOnlyList<RawVariable>> WithShapes(
        Dictionary<ScanCategory, IReadOnlyList<RawVariable>> own)
    {
        // None and Own are skipped, so Own categories keep their hand-written list above and None
        // categories get nothing here.
        foreach (var category in ScanCategories.All.Where(c => c.Shape is not (ScanShape.None or ScanShape.Own)))
        {
            // The indexer assignment overwrites any hand entry for the same key. Run adds AREA
            // only when the category's Area flag is set, so a Run category with Area false gets
            // LENGTH, SIZE, COUNT. Any shape not matched, such as a count-only one, gets COUNT
            // alone.
            own[category.Key] = category.Shape switch
            {
                ScanShape.Run => category.Area
                    ? new[]
                    {
                        new RawVariable("LENGTH", "ความยาวตามแนว", "m", QuantitySource.Revit),
                        new RawVariable("SIZE", "ขนาด (ศก. หรือกว้าง)", "m", QuantitySource.Revit),
                        new RawVariable("AREA", "พื้นที่ผิวท่อลม", "m²", QuantitySource.Revit),
                        Count,
                    }
                    : new[]
                    {
                        new RawVariable("LENGTH", "ความยาวตามแนว", "m", QuantitySource.Revit),
                        new RawVariable("SIZE", "ขนาด (ศก. หรือกว้าง)", "m", QuantitySource.Revit),
                        Count,
                    },
                ScanShape.Line => new[]
                {
                    new RawVariable("LENGTH", "ความยาวตามแนว", "m", QuantitySource.Revit),
                    Count,
                },
                ScanShape.Surface => new[]
                {
                    new RawVariable("AREA", "พื้นที่", "m²", QuantitySource.Revit),
                    new RawVariable("PERIMETER", "เส้นรอบรูป", "m", QuantitySource.Revit),
                    Count,
                },
                _ => new[] { Count },
            };
        }

        // The same dictionary passed in is returned after being filled in place.
        return own;
    }

    /// <summary>
    /// Built once at type initialization, after Raw because it is declared later; every helper
    /// below compares against this one list.
    /// </summary>
    public static IReadOnlyList<QuantityRule> Defaults { get; } = MakeDefaults();

    /// <summary>ตัวแปรดิบของหมวด พร้อมหน่วยและที่มา</summary>
    public static IReadOnlyList<RawVariable> RawVariables(ScanCategory category) => Raw[category];

    /// <summary>
    /// scan มีค่าดิบครบตาม <see cref="Raw"/> ทุกตัวหรือไม่ (ยกเว้น LENGTH/AREA/VOLUME/COUNT) —
    /// scan เก่าที่ยังไม่มีค่าบางตัว ต้อง scan ใหม่ ไม่งั้นสูตรเริ่มต้นจะหาตัวแปรไม่เจอ
    /// </summary>
    public static bool Complete(ModelScan scan)
    {
        // These four names are not required in Measures, so only the remaining raw names are
        // checked. A wall element, for example, needs HEIGHT, THICKNESS and OPENING_AREA.
        string[] fields = ["LENGTH", "AREA", "VOLUME", "COUNT"];
        // An element with null Measures fails the check. A scan with no elements passes, since All
        // over an empty sequence is true.
        return scan.Elements.All(e => e.Measures is { } measures
            && Raw[e.Category].All(v => fields.Contains(v.Name) || measures.ContainsKey(v.Name)));
    }

    /// <summary>ชนิดของหมวด ในลำดับที่โชว์ (จำนวนก่อน แล้วเรียงตามปริมาณ)</summary>
    public static IReadOnlyList<QuantityKind> Kinds { get; } =
        [QuantityKind.Count, QuantityKind.Length, QuantityKind.Area, QuantityKind.Volume,
         QuantityKind.Formwork, QuantityKind.Opening, QuantityKind.Other];

    /// <summary>ชื่อไทยของชนิด — ใช้เป็น<b>หัวกลุ่ม</b>ในหน้าต่าง</summary>
    public static string KindLabel(QuantityKind kind) => kind switch
    {
        QuantityKind.Count => "จำนวน",
        QuantityKind.Length => "ความยาว",
        QuantityKind.Area => "พื้นที่",
        QuantityKind.Volume => "ปริมาตร",
        QuantityKind.Formwork => "ผิวไม้แบบ",
        QuantityKind.Opening => "ช่องเปิด",
        _ => "ค่าช่วย / อื่น ๆ",
    };

    /// <summary>กฎที่เป็นชนิด <paramref name="kind"/></summary>
    public static IReadOnlyList<QuantityRule> OfKind(IEnumerable<QuantityRule> categoryRules, QuantityKind kind) =>
        categoryRules.Where(r => r.Kind == kind).ToList();

    /// <summary>
    /// ตัวที่ “คือ” ปริมาณหมวด: อ่าน <see cref="QuantityRule.Main"/> ก่อน ถ้าไม่มี ถอยเอาตัวที่เปิดอยู่
    /// และไม่ใช่ค่าช่วย ตามลำดับของ <see cref="Kinds"/>
    /// </summary>
    public static QuantityRule? MainOf(IEnumerable<QuantityRule> all, ScanCategory category)
    {
        // Only active rules of the requested category are candidates, so an inactive rule flagged
        // Main is ignored.
        var rules = all.Where(r => r.Category == category && r.IsActive).ToList();
        // A rule flagged Main wins, and the first one in list order wins if several are flagged.
        // Otherwise the lowest position in Kinds among non-Other rules wins. For example, active
        // Length and Volume rules with no Main give the Length rule. OrderBy is stable, so equal
        // kinds keep input order, and if every active rule is Other the result is null.
        return rules.FirstOrDefault(r => r.Main)
            ?? rules
                .Where(r => r.Kind != QuantityKind.Other)
                .OrderBy(r => Kinds.ToList().IndexOf(r.Kind))
                .FirstOrDefault();
    }

    /// <summary>กฎของหมวดที่เปิดอยู่และ<b>ไม่ใช่</b><see cref="MainOf"/></summary>
    public static IReadOnlyList<QuantityRule> Extras(IEnumerable<QuantityRule> all, ScanCategory category)
    {
        // Materialized once because the sequence is read twice, by MainOf and by the filter below.
        var rules = all.ToList();
        QuantityRule? main = MainOf(rules, category);
        // Rules are compared by Code. When there is no main, main?.Code is null, so no rule with a
        // non-null code is excluded.
        return rules.Where(r => r.Category == category && r.IsActive && r.Code != main?.Code).ToList();
    }

    /// <summary>กฎที่อยู่ในแผ่นของหมวดแต่ปิดอยู่ — ตัวที่ “เพิ่ม” ได้ โดยไม่ต้องพิมพ์สูตร</summary>
    public static IReadOnlyList<QuantityRule> Addable(IEnumerable<QuantityRule> all, ScanCategory category) =>
        all.Where(r => r.Category == category && !r.IsActive).ToList();

    /// <summary>ตั้ง main ของหมวดเดียวกันเป็น<paramref name="code"/> แล้ว<b>เปิด</b>ตัวนั้น</summary>
    public static IReadOnlyList<QuantityRule> WithMain(IReadOnlyList<QuantityRule> all, string code)
    {
        // Single throws InvalidOperationException when the code is missing or appears more than
        // once.
        ScanCategory category = all.Single(r => r.Code == code).Category;
        // Rules in other categories pass through untouched. The target is flagged Main and
        // switched on, and any other Main in the category is cleared, so the category ends with
        // exactly one Main.
        return all.Select(r => r.Category != category ? r
            : r.Code == code ? r with { Main = true, IsActive = true }
            : r.Main ? r with { Main = false } : r).ToList();
    }

    /// <summary>เปิด/ปิดปริมาณ — <b>ปิดได้เฉพาะตัวที่ไม่ใช่ main</b></summary>
    public static IReadOnlyList<QuantityRule> WithActive(
        IReadOnlyList<QuantityRule> all, string code, bool on)
    {
        // Single throws when the code is not present exactly once.
        QuantityRule rule = all.Single(r => r.Code == code);
        // The guard uses MainOf rather than the Main flag, so a rule that is main only by fallback
        // cannot be switched off either. For example, with nothing flagged, the active Length rule
        // is protected.
        if (!on && MainOf(all, rule.Category)?.Code == code)
        {
            // The request is ignored without an error, and the input list itself is returned.
            return all;
        }
        // Switching a rule on never changes Main, though the rule may then become main through
        // MainOf's fallback if its category had none.
        return all.Select(r => r.Code == code ? r with { IsActive = on } : r).ToList();
    }

    /// <summary>ปริมาณนี้ "อ่านมาจากไหน" — ดูได้อย่างเดียว ไม่มีทางตั้งเอง</summary>
    public static QuantitySource SourceOf(QuantityRule rule)
    {
        // The formula is trimmed and upper-cased, so " length " matches raw LENGTH. Anything that
        // is not exactly one raw name, such as "AREA + OPENING_AREA", falls through to Formula,
        // while the wall HEIGHT rule reports Geometry.
        string name = rule.Formula.Trim().ToUpperInvariant();
        return Raw[rule.Category].FirstOrDefault(v => v.Name == name)?.Source
            ?? QuantitySource.Formula; // ไม่ใช่ตัวดิบ = สูตรที่ผู้ใช้เพิ่มเอง
    }

    // ─── ปริมาณที่ผู้ใช้เพิ่มเอง ───────

    /// <summary>
    /// สร้างปริมาณใหม่ของหมวด — code = `QTY-&lt;รหัสหมวด&gt;-&lt;variable&gt;` ต่อท้ายเลขถ้าชนกัน
    /// </summary>
    public static QuantityRule New(ScanCategory category, string name, string variable, string unit,
        string formula, IReadOnlyList<QuantityRule> existing)
    {
        // รหัสตั้งจากชื่อตัวแปร เพราะใช้ตัวพิมพ์ใหญ่อยู่แล้ว — กันชนด้วยเลขต่อท้ายเป็นตัวกันตาย
        string stem = variable.Trim().ToUpperInvariant();
        // Underscores become hyphens, so variable "plaster_2" produces "QTY-<category
        // code>-PLASTER-2".
        string baseCode = "QTY-" + ScanCategories.Of(category).Code + "-" + stem.Replace('_', '-');
        // Codes from every category are checked, with ordinal comparison, so codes differing only
        // by case count as distinct.
        var taken = existing.Select(r => r.Code).ToHashSet(StringComparer.Ordinal);
        // Candidates run base, base-2, base-3 and so on until one is free.
        string code = baseCode; int n = 2;
        while (taken.Contains(code)) { code = $"{baseCode}-{n}"; n++; }

        // Order is the category's highest order plus one, and an empty category gives 0 + 1 = 1.
        // Orders 1 to 7 give 8.
        int order = existing.Where(r => r.Category == category)
            .Select(r => r.Order).DefaultIfEmpty(0).Max() + 1;
        // Name, unit and formula are trimmed, and the variable is stored as the upper-cased stem.
        // New does no validation itself, while Calculated runs Validate on its result.
        var rule = new QuantityRule(code, category, name.Trim(), stem, unit.Trim(), formula.Trim(),
            QuantityAggregate.Sum, true, false, order);
        // Only the rule is returned, and the caller must add it to the list.
        return rule;
    }

    /// <summary>
    /// <b>สร้างค่าใหม่</b>จากสูตร โดยตั้งชื่อตัวแปร CALC_n ที่ยังว่างในหมวด แล้วตรวจก่อนคืน
    /// </summary>
    public static (QuantityRule? Rule, string? Error) Calculated(ScanCategory category, string name, string unit,
        string formula, IReadOnlyList<QuantityRule> all)
    {
        // The comparison is case-insensitive, so a stored "calc_1" also blocks CALC_1.
        var taken = all.Where(r => r.Category == category).Select(r => r.Variable).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Takes the smallest free number, so CALC_1 and CALC_2 taken gives CALC_3, and only CALC_2
        // taken gives CALC_1.
        int n = 1;
        while (taken.Contains($"CALC_{n}")) n++;
        // The whole list is passed so the code collision check spans all categories.
        QuantityRule rule = New(category, name, $"CALC_{n}", unit, formula, all);
        // The new rule is appended last, so its formula may use raw names and every existing rule
        // of the category.
        string? problem = Validate(rule, all.Append(rule).ToList());
        // Exactly one of the two is non-null.
        return problem == null ? (rule, null) : (null, problem);
    }

    /// <summary>ตรวจก่อนเก็บ — ชื่อ/ตัวแปร/สูตร และชื่อชนซ้ำ ถ้าได้ <c>null</c> = บันทึกได้</summary>
    public static string? Validate(QuantityRule rule, IReadOnlyList<QuantityRule> all)
    {
        // A name of only whitespace counts as empty.
        if (rule.Name.Trim().Length == 0) return "ใส่ชื่อปริมาณ";
        // The variable is upper-cased before matching, so "plaster_2" passes as PLASTER_2, while
        // "2ND" or non-Latin letters fail.
        string variable = rule.Variable.Trim().ToUpperInvariant();
        if (!VariableName.IsMatch(variable))
            return "ชื่อตัวแปรต้องเป็นตัวอังกฤษ ตัวเลข หรือ _ และขึ้นต้นด้วยตัวอักษร (เช่น PLASTER_2)";

        // List order of siblings matters, because it decides which rules a formula may reference.
        var siblings = all.Where(r => r.Category == rule.Category).ToList();
        // The rule itself is excluded by Code, and variables are compared case-insensitively.
        bool collides = siblings.Any(r => r.Code != rule.Code
            && r.Variable.Equals(variable, StringComparison.OrdinalIgnoreCase));
        if (collides) return $"ชื่อตัวแปร {variable} ซ้ำกับปริมาณอื่นในหมวดนี้";
        // Built-in rules may reuse raw names, for example QTY-WALL-LENGTH with variable LENGTH,
        // but user rules may not.
        var rawNames = Raw[rule.Category].Select(v => v.Name).ToList();
        if (!rule.BuiltIn && rawNames.Contains(variable))
            return $"ชื่อตัวแปร {variable} ซ้ำกับค่าจากโมเดล — ตั้งชื่ออื่น";

        // If the rule is not yet in the list, the index is -1 and every sibling is in scope.
        int index = siblings.FindIndex(r => r.Code == rule.Code);
        var earlier = index < 0 ? siblings : siblings.Take(index).ToList();
        // For walls, NET_AREA sees GROSS_AREA because it is defined earlier, and NET_VOLUME in
        // turn sees NET_AREA.
        var scope = rawNames.Concat(earlier.Select(r => r.Variable)).ToList();
        // Whatever Formula.Check returns is passed back unless the special case below applies.
        string? formulaProblem = Formula.Check(rule.Formula, scope);
        // This branch depends on the exact message prefix Formula.Check returns. A different
        // wording there would skip the retry, and the generic message would be returned instead.
        if (formulaProblem != null && formulaProblem.StartsWith("ไม่รู้จักตัวแปร", StringComparison.Ordinal))
        {
            // ตัวแปรมีอยู่ แต่เป็นปริมาณที่อยู่ถัดลงไปในรายการ
            if (Formula.Check(rule.Formula, rawNames.Concat(siblings.Select(r => r.Variable))) == null)
                return "ใช้ได้เฉพาะค่าจากโมเดลและปริมาณที่อยู่ก่อนหน้าในรายการ";
        }
        // A null result means the rule can be saved.
        return formulaProblem;
    }

    // ─── เปลี่ยนแปลงจาก default ─────────────────────────────────────

    /// <summary>
    /// กฎที่ต่างจากแผ่น default หรือไม่มีใน default
    /// </summary>
    public static IReadOnlyList<QuantityRule> Changes(IReadOnlyList<QuantityRule> all)
    {
        // ToDictionary throws if Defaults ever held two rules with the same code.
        var defaults = Defaults.ToDictionary(r => r.Code, StringComparer.Ordinal);
        // User rules, whose codes are not in defaults, are always kept. Built-in rules are kept
        // only when Differs finds a change.
        return Ordered(all.Where(r => !defaults.TryGetValue(r.Code, out var d) || Differs(r, d))).ToList();
    }

    /// <summary>รวมแผ่นจากไฟล์ที่เก็บ = ส่วนของที่เก็บไว้ + default ที่ยังไม่ได้แก้</summary>
    public static IReadOnlyList<QuantityRule> Merge(IReadOnlyList<QuantityRule> stored)
    {
        // Throws ArgumentException if the stored list repeats a code.
        var storedByCode = stored.ToDictionary(r => r.Code, StringComparer.Ordinal);
        // A stored copy replaces its default, but BuiltIn, Order, Category and Kind always come
        // from the default. Differences in those fields are therefore never restored from storage.
        var defaults = Defaults.Select(d => storedByCode.TryGetValue(d.Code, out var r)
            ? r with { BuiltIn = true, Order = d.Order, Category = d.Category, Kind = d.Kind } : d);
        // Any stored code that is not a default becomes a user rule.
        var userRules = stored.Where(r => Defaults.All(d => d.Code != r.Code))
            .Select(r => r with { BuiltIn = false });
        // Built-in rules precede user rules within each category once ordered.
        var rules = Ordered(defaults.Concat(userRules)).ToList();
        // หมวดที่ยังไม่มี main เลย ได้ main ตาม default คืน — หมวดที่เลือกเองไว้แล้วไม่ถูกแตะ
        var priced = rules.Where(r => r.Main).Select(r => r.Category).ToHashSet();
        // The default main is restored only in categories with no Main at all. For example, if a
        // stored copy of QTY-WALL-NET-AREA has Main false and no other wall rule is flagged, it
        // gets Main back, while its IsActive stays as stored.
        return rules.Select(r => priced.Contains(r.Category) || !Defaults.Any(d => d.Code == r.Code && d.Main)
            ? r : r with { Main = true }).ToList();
    }

    // ─── JSON ทีละตัว ─────────────────

    public static string ToJson(QuantityRule rule) => JsonSerializer.Serialize(rule, Json);

    /// <summary>
    /// Returns null for malformed JSON, and also for the JSON literal null. Other exception types,
    /// such as ArgumentNullException for null input, propagate.
    /// </summary>
    public static QuantityRule? FromJson(string json)
    {
        // The shared options let enum fields be read by name.
        try { return JsonSerializer.Deserialize<QuantityRule>(json, Json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// จัด<b>หมวดก่อน</b> แล้วกฎในตัวก่อนกฎที่ผู้ใช้เพิ่มเอง แล้วตามลำดับ
    /// </summary>
    private static IEnumerable<QuantityRule> Ordered(IEnumerable<QuantityRule> rules) =>
        rules.OrderBy(r => ScanCategories.IndexOf(r.Category)).ThenBy(r => r.BuiltIn ? 0 : 1).ThenBy(r => r.Order);

    /// <summary>
    /// Variable is compared ignoring case and Formula ignoring outer whitespace. Kind, Order,
    /// Category and BuiltIn are not compared, since Merge takes them from the default anyway.
    /// </summary>
    private static bool Differs(QuantityRule a, QuantityRule b) =>
        a.Name != b.Name || !a.Variable.Equals(b.Variable, StringComparison.OrdinalIgnoreCase)
        || a.Unit != b.Unit || a.Formula.Trim() != b.Formula.Trim()
        || a.Aggregate != b.Aggregate || a.IsActive != b.IsActive || a.Main != b.Main;

    /// <summary>
    /// แผ่น default ทุกหมวด + main ของแต่ละหมวด — ค่าช่วย (Kind=Other) ปิดไว้เป็นค่าเริ่มต้น
    /// </summary>
    private static List<QuantityRule> MakeDefaults()
    {
        // Def appends to this list, and Main is set for the whole list in the final step rather
        // than per call.
        var rules = new List<QuantityRule>();
        // Order is the number of rules already added for the category plus one, so each category
        // numbers 1, 2, 3 in call order. The argument after aggregate is true only when kind is
        // not Other, and every default passes true in the next slot.
        void Def(ScanCategory category, string code, string name, string variable, string unit, string formula,
                 QuantityKind kind = QuantityKind.Other, QuantityAggregate aggregate = QuantityAggregate.Sum) =>
            rules.Add(new QuantityRule(code, category, name, variable, unit, formula, aggregate, kind != QuantityKind.Other,
                true, rules.Count(r => r.Category == category) + 1, kind));

        // ─ ผนัง
        Def(ScanCategory.Walls, "QTY-WALL-LENGTH", "ความยาว", "LENGTH", "m", "LENGTH", QuantityKind.Length, QuantityAggregate.Sum);
        // Height is averaged across elements rather than summed, and as an Other kind it starts
        // inactive.
        Def(ScanCategory.Walls, "QTY-WALL-HEIGHT", "ความสูง", "HEIGHT", "m", "HEIGHT", aggregate: QuantityAggregate.Average);
        // Thickness is averaged for the same reason; this and NET_VOLUME below are the wall's
        // Other-kind helpers.
        Def(ScanCategory.Walls, "QTY-WALL-THICKNESS", "ความหนา", "THICKNESS", "m", "THICKNESS", aggregate: QuantityAggregate.Average);
        // Adds openings back to the raw area, so 10 m² of AREA plus 2 m² of OPENING_AREA gives a
        // GROSS_AREA of 12 m².
        Def(ScanCategory.Walls, "QTY-WALL-GROSS-AREA", "Gross", "GROSS_AREA", "m²", "AREA + OPENING_AREA", aggregate: QuantityAggregate.Sum);
        // Reuses the raw name OPENING_AREA, which Validate allows only because the rule is
        // built-in.
        Def(ScanCategory.Walls, "QTY-WALL-OPENING", "ช่องเปิด", "OPENING_AREA", "m²", "OPENING_AREA", QuantityKind.Opening, QuantityAggregate.Sum);
        // References GROSS_AREA, which is defined earlier, as Validate's scope requires.
        // Continuing the example, 12 − 2 gives a NET_AREA of 10 m².
        Def(ScanCategory.Walls, "QTY-WALL-NET-AREA", "Net", "NET_AREA", "m²", "GROSS_AREA - OPENING_AREA", QuantityKind.Area, QuantityAggregate.Sum);
        // Net area times thickness, so 10 m² × 0.2 m gives 2 m³.
        Def(ScanCategory.Walls, "QTY-WALL-VOLUME", "ปริมาตร", "NET_VOLUME", "m³", "NET_AREA * THICKNESS", QuantityKind.Volume);

        // ─ พื้น
        Def(ScanCategory.Floors, "QTY-FLOOR-AREA", "พื้นที่", "AREA", "m²", "AREA", QuantityKind.Area, QuantityAggregate.Sum);
        // Perimeter is summed, as an inactive Other helper for the formwork rule below.
        Def(ScanCategory.Floors, "QTY-FLOOR-PERIMETER", "เส้นรอบรูป", "PERIMETER", "m", "PERIMETER", aggregate: QuantityAggregate.Sum);
        // Floor thickness is averaged across elements.
        Def(ScanCategory.Floors, "QTY-FLOOR-THICKNESS", "ความหนา", "THICKNESS", "m", "THICKNESS", aggregate: QuantityAggregate.Average);
        // Takes raw volume directly.
        Def(ScanCategory.Floors, "QTY-FLOOR-VOLUME", "ปริมาตร", "VOLUME", "m³", "VOLUME", QuantityKind.Volume);
        // Edge formwork is perimeter times thickness, so 40 m × 0.15 m gives 6 m².
        Def(ScanCategory.Floors, "QTY-FLOOR-FORMWORK", "ไม้แบบขอบ", "FORMWORK", "m²", "PERIMETER * THICKNESS",
            QuantityKind.Formwork);

        // ─ เสา
        Def(ScanCategory.StructuralColumns, "QTY-COLUMN-LENGTH", "ความยาว", "LENGTH", "m", "LENGTH",
            QuantityKind.Length, QuantityAggregate.Sum);
        // Average section from volume, so 0.3 m³ / 3 m gives 0.1 m².
        Def(ScanCategory.StructuralColumns, "QTY-COLUMN-SECTION", "หน้าตัด", "SECTION_AREA", "m²", "VOLUME / LENGTH",
            aggregate: QuantityAggregate.Average);
        // Takes raw volume directly.
        Def(ScanCategory.StructuralColumns, "QTY-COLUMN-VOLUME", "ปริมาตร", "VOLUME", "m³", "VOLUME", QuantityKind.Volume);
        // Covers all four faces, so 2 × (0.3 + 0.4) × 3 gives 4.2 m².
        Def(ScanCategory.StructuralColumns, "QTY-COLUMN-FORMWORK", "ผิวไม้แบบ", "FORMWORK", "m²", "2 * (WIDTH + DEPTH) * LENGTH",
            QuantityKind.Formwork);

        // ─ คาน
        Def(ScanCategory.StructuralFraming, "QTY-BEAM-LENGTH", "ความยาว", "LENGTH", "m", "LENGTH",
            QuantityKind.Length, QuantityAggregate.Sum);
        // Computed the same way as the column section.
        Def(ScanCategory.StructuralFraming, "QTY-BEAM-SECTION", "หน้าตัด", "SECTION_AREA", "m²", "VOLUME / LENGTH",
            aggregate: QuantityAggregate.Average);
        // Takes raw volume directly.
        Def(ScanCategory.StructuralFraming, "QTY-BEAM-VOLUME", "ปริมาตร", "VOLUME", "m³", "VOLUME", QuantityKind.Volume);
        // Covers two sides plus the soffit, so (2 × 0.5 + 0.3) × 4 gives 5.2 m².
        Def(ScanCategory.StructuralFraming, "QTY-BEAM-FORMWORK", "ผิวไม้แบบ", "FORMWORK", "m²", "(2 * DEPTH + WIDTH) * LENGTH",
            QuantityKind.Formwork);

        // ─ ขอบพื้น
        Def(ScanCategory.SlabEdges, "QTY-EDGE-LENGTH", "ความยาว", "LENGTH", "m", "LENGTH", QuantityKind.Length, QuantityAggregate.Sum);
        // The slab edge has only LENGTH and VOLUME rules.
        Def(ScanCategory.SlabEdges, "QTY-EDGE-VOLUME", "ปริมาตร", "VOLUME", "m³", "VOLUME", QuantityKind.Volume);

        // ─ ฐานราก
        Def(ScanCategory.StructuralFoundation, "QTY-FOUNDATION-COUNT", "จำนวน", "QTY", "ฐาน", "COUNT", QuantityKind.Count);
        // Plan width is averaged, as an Other helper that starts inactive.
        Def(ScanCategory.StructuralFoundation, "QTY-FOUNDATION-WIDTH", "กว้าง", "WIDTH", "m", "WIDTH",
            aggregate: QuantityAggregate.Average);
        // Plan length is averaged the same way.
        Def(ScanCategory.StructuralFoundation, "QTY-FOUNDATION-LENGTH", "ยาว", "LENGTH", "m", "LENGTH",
            aggregate: QuantityAggregate.Average);
        // Thickness is averaged across elements.
        Def(ScanCategory.StructuralFoundation, "QTY-FOUNDATION-THICKNESS", "หนา", "THICKNESS", "m", "THICKNESS",
            aggregate: QuantityAggregate.Average);
        // A 1.5 m × 1.5 m footing gives a BASE_AREA of 2.25 m².
        Def(ScanCategory.StructuralFoundation, "QTY-FOUNDATION-BASE", "พื้นที่ฐาน", "BASE_AREA", "m²",
            "WIDTH * LENGTH", aggregate: QuantityAggregate.Sum);
        // Takes raw volume directly.
        Def(ScanCategory.StructuralFoundation, "QTY-FOUNDATION-VOLUME", "ปริมาตร", "VOLUME", "m³", "VOLUME",
            QuantityKind.Volume);
        // Covers the perimeter sides only, so 2 × (1.5 + 1.5) × 0.3 gives 1.8 m².
        Def(ScanCategory.StructuralFoundation, "QTY-FOUNDATION-FORMWORK", "ผิวไม้แบบ", "FORMWORK", "m²",
            "2 * (WIDTH + LENGTH) * THICKNESS", QuantityKind.Formwork);

        // ─ ประตู/หน้าต่าง
        Def(ScanCategory.Doors, "QTY-DOOR-COUNT", "จำนวน", "QTY", "ชุด", "COUNT", QuantityKind.Count);
        // Has the default Other kind, so it starts inactive and can never be main.
        Def(ScanCategory.Doors, "QTY-DOOR-AREA", "พื้นที่ช่อง", "OPENING_AREA", "m²", "WIDTH * HEIGHT");

        // Count is the only non-Other window rule, so it is the window category's only candidate
        // for main.
        Def(ScanCategory.Windows, "QTY-WINDOW-COUNT", "จำนวน", "QTY", "ชุด", "COUNT", QuantityKind.Count);
        // Has the default Other kind, so it starts inactive like the door area.
        Def(ScanCategory.Windows, "QTY-WINDOW-AREA", "พื้นที่ช่อง", "OPENING_AREA", "m²", "WIDTH * HEIGHT");

        // ─ หมวดที่มีรูปร่าง: กฎตามรูปร่างของหมวด
        foreach (var category in ScanCategories.All.Where(c => c.Shape is not (ScanShape.None or ScanShape.Own)))
        {
            // Codes follow the category's Code, such as the prefix plus "-LENGTH".
            string prefix = "QTY-" + category.Code;
            switch (category.Shape)
            {
                // Run and Line share the LENGTH rule.
                case ScanShape.Run:
                // Falls through to the Run case.
                case ScanShape.Line:
                    // This is the first non-Other rule for Run and Line categories, which the
                    // final step makes main.
                    Def(category.Key, prefix + "-LENGTH", "ความยาว", "LENGTH", "m", "LENGTH",
                        QuantityKind.Length, QuantityAggregate.Sum);
                    // Only Run categories get SIZE, matching WithShapes.
                    if (category.Shape is ScanShape.Run)
                        Def(category.Key, prefix + "-SIZE", "ขนาด", "SIZE", "m", "SIZE",
                            aggregate: QuantityAggregate.Average);
                    // The Area flag is checked for both Run and Line here.
                    if (category.Area)
                        Def(category.Key, prefix + "-AREA", "พื้นที่ผิวท่อลม", "AREA", "m²", "AREA",
                            QuantityKind.Area);
                    // Leaves the Run and Line case.
                    break;
                // Surface categories get AREA then PERIMETER.
                case ScanShape.Surface:
                    // This AREA rule, being the first non-Other rule, becomes main.
                    Def(category.Key, prefix + "-AREA", "พื้นที่", "AREA", "m²", "AREA", QuantityKind.Area);
                    // Perimeter is an Other helper that starts inactive.
                    Def(category.Key, prefix + "-PERIMETER", "เส้นรอบรูป", "PERIMETER", "m", "PERIMETER",
                        aggregate: QuantityAggregate.Sum);
                    // Leaves the Surface case.
                    break;
                // Every other shape falls here, matching WithShapes' default arm.
                default: // Count
                    // Count-only categories get just this rule, which becomes their main.
                    Def(category.Key, prefix + "-COUNT", "จำนวน", "QTY", "ชุด", "COUNT", QuantityKind.Count);
                    // Leaves the default case.
                    break;
            }
        }

        // These are the fixed mains for the hand-written categories.
        string[] mains =
        [
            "QTY-WALL-NET-AREA", "QTY-FLOOR-AREA", "QTY-COLUMN-LENGTH", "QTY-BEAM-LENGTH",
            "QTY-FOUNDATION-COUNT", "QTY-DOOR-COUNT", "QTY-WINDOW-COUNT", "QTY-EDGE-LENGTH",
        ];
        // These suffixes limit which generated rules may become main.
        string[] shapeMains = ["-LENGTH", "-AREA", "-COUNT"];
        // For shaped categories, main is the first non-Other rule added for the category, provided
        // its code ends with a listed suffix. For a Run category that is LENGTH rather than SIZE.
        // The result then passes through Ordered, the same ordering Merge and Changes use.
        return Ordered(rules.Select(r => mains.Contains(r.Code)
                || ScanCategories.Of(r.Category).Shape is not (ScanShape.None or ScanShape.Own)
                    && shapeMains.Any(r.Code.EndsWith) && r == rules.First(x => x.Category == r.Category && x.Kind != QuantityKind.Other)
                ? r with { Main = true } : r)).ToList();
    }
}
