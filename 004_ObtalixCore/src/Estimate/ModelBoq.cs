/*
 * Builds a bill of quantities from scanned model types. Each type gets a code (chosen per type,
 * entered in the model, or suggested from its category) and a heading. Types that share heading,
 * code, level and level order become one assembly, and that assembly's recipe (after code picks
 * and line formulas) is expanded into product lines by Lines. Manual lines join the same headings,
 * which are sorted by WBS code with the empty heading last. An instance keeps only the finished
 * headings, and Totals derives money from them on every call.
 */
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate;

/// <summary>
/// BOQ จากโมเดล Revit — จัดเป็น หัวหมวด WBS ↔ รหัส ↔ Type ↔ บรรทัดผลิตภัณฑ์
///
/// • รหัสเดียวกันในหัวหมวดเดียวกัน (และชั้นเดียวกัน) รวมเป็นรายการเดียว ใช้สูตรเดียว
///   ตัวเลขคิดราย Type แล้วรวม
/// • ไม่มีสถานะ — ตารางนี้เป็น<b>ผล</b>ของข้อมูลที่ให้มา
///   ค่าเข้าเหมือนกัน ผลก็เหมือนกัน
/// </summary>
public sealed class ModelBoq
{
    /// <summary>
    /// Private, so instances come only from From or Build; the headings are stored exactly as
    /// passed.
    /// </summary>
    ModelBoq(IReadOnlyList<BoqHeading> headings) => Headings = headings;

    /// <summary>หมวด ↔ ใต้หมวด ↔ ชิ้น ↔ รายการรวม — เรียงลำดับแล้ว แสดงตรงๆ ไม่ต้องแปลง</summary>
    public IReadOnlyList<BoqHeading> Headings { get; }

    /// <summary>
    /// Wraps headings that are already built, with no re-sorting or checking.
    /// </summary>
    public static ModelBoq From(IReadOnlyList<BoqHeading> headings) => new(headings);

    /// <summary>
    /// Material and labour are each summed over every heading's Money, then EstStd.Calculate
    /// applies the finance settings; nothing is cached, so each call recomputes.
    /// </summary>
    public EstimateTotals Totals(EstimateFinance finance)
        => EstStd.Calculate(Headings.Sum(h => h.Money.Mat), Headings.Sum(h => h.Money.Lab), finance);

    /// <param name="types">Type + ค่าเรขาคณิตที่สแกนมา</param>
    /// <param name="rules">กฎปริมาณของหมวด — "จะคิดปริมาณเท่าไหร่"</param>
    /// <param name="recipes">สูตรค่างาน ตามรหัสหลัก</param>
    /// <param name="catalog">รหัสมาตรฐาน + ชื่ออังกฤษ/ไทย — ใช้ระบุรายการ</param>
    /// <param name="wbs">คลัง WBS — แปลงรหัสเป็น "หัวหมวด"</param>
    /// <param name="costs">คลัง Cost (ราคาวัสดุ/ค่าแรง ของแต่ละรายการ)</param>
    public static ModelBoq Build(IEnumerable<BoqType> types,
                                 IReadOnlyList<Quantity.QuantityRule> rules,
                                 IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> recipes,
                                 IReadOnlyList<UniFormatCode> catalog,
                                 IReadOnlyDictionary<string, IReadOnlyList<string>> links,
                                 IReadOnlyList<WbsCode> wbs,
                                 IReadOnlyList<CostItem> costs,
                                 IReadOnlyDictionary<string, string>? typeCodes = null,
                                 IReadOnlyList<TypeOverride>? overrides = null,
                                 IReadOnlyList<ManualLine>? manual = null,
                                 IReadOnlyDictionary<string, string>? typeWbs = null,
                                 IReadOnlyDictionary<string, Obtalix.Core.Estimate.Quantity.QuantityKind>? codePrimaries = null,
                                 IReadOnlyList<CodePick>? codePicks = null,
                                 IReadOnlyList<CostEdit>? costEdits = null,
                                 IReadOnlyList<LineFormula>? lineFormulas = null)
    {
        // ─── A. ส่วนประกอบ (assembly) — Type = ชิ้นเดียวกัน ต่างกันแค่ขนาด ───
        // รวมเป็น "รหัส" เดียว แล้วแชร์สูตรเดียว
        var picks = (codePicks ?? []).ToLookup(p => p.Code, StringComparer.Ordinal);
        // A lookup returns an empty sequence for a missing key, so picks[code] and formulas[code]
        // below give nothing for codes without entries instead of throwing.
        var formulas = (lineFormulas ?? []).ToLookup(f => f.Code, StringComparer.Ordinal);
        // Collected before CostEdit.Apply replaces costs; only cost codes with a non-empty edit
        // count, and lines carrying them are flagged ProjectEdited later.
        var editedCosts = (costEdits ?? [])
            .Where(e => !e.IsEmpty).Select(e => e.CostCode)
            .ToHashSet(StringComparer.Ordinal);
        // ราคาที่แก้ในโครงการทับคลัง Cost ก่อนใช้
        costs = CostEdit.Apply(costs, costEdits);
        // Keyed by (TypeKey, ItemId), the same tuple Lines looks up; two non-empty overrides for
        // the same pair make ToDictionary throw.
        var edits = (overrides ?? [])
            .Where(o => !o.IsEmpty)
            .ToDictionary(o => (o.TypeKey, o.ItemId));              // ราย Type → รายละเอียด

        // Catalog and WBS codes must be unique here, or ToDictionary throws; keys compare
        // ordinally, so case matters.
        var codes = catalog.ToDictionary(c => c.Code, StringComparer.Ordinal);
        var names = wbs.ToDictionary(w => w.Code, w => w.Name, StringComparer.Ordinal);

        // รายการ Cost ตามรหัส (รหัสซ้ำ → ตัวแรก) — สูตรแถวผลิตภัณฑ์ใช้ตัวนี้
        var byCost = costs.GroupBy(c => c.Code, StringComparer.Ordinal)
                          .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

        // Each type becomes (type, code, source, heading), and that heading is what groups it in
        // step B.
        var raw = types
            .Select(t =>
            {
                // รหัส — 1) เลือกเป็นราย Type หรือ 2) รหัสที่กรอกใน Revit
                // (ตรงคลัง หรือคงค่าดิบไว้)  →  3) ว่าง → เดาตามหมวด
                (string Code, CodeSource Source) code;
                // A non-empty code chosen for this type wins over everything; if InCatalog gives
                // no catalog match, the trimmed entry is kept as is and still marked Model.
                if (typeCodes?.GetValueOrDefault(t.TypeKey) is { Length: > 0 } fixedCode)
                    // รหัสที่เลือกเอง — ตรงคลังก่อน ไม่งั้นใช้ตามที่กรอก
                    code = (Library.UniFormat.InCatalog(fixedCode, codes.ContainsKey) ?? fixedCode.Trim(),
                        CodeSource.Model);
                else
                    code = CodeOf(t.Category, t.FamilyName, t.TypeName, t.ModelCode, codes, catalog, keepModel: true);

                // หัวหมวด — เลือกเองก่อน; ถ้าไม่ได้เลือก ลอง auto-resolve จาก Uniformat link
                string heading;
                {
                    // A non-empty heading chosen for this type wins; otherwise Heading takes the
                    // first WBS linked to the code, or empty when the code is empty or has no
                    // link.
                    string? fixedWbs = typeWbs?.GetValueOrDefault(t.TypeKey);
                    heading = fixedWbs is { Length: > 0 }
                        ? fixedWbs
                        : Heading(code.Code, links);
                }

                // ลึกสุดคือระดับ 3 — ระดับ 4 → ขึ้นไปที่แม่
                if (Wbs.Level(heading) == 4) heading = Wbs.Parent(heading) ?? heading;

                // An empty WbsCode is kept, and it later becomes the "ยังไม่ผูก WBS" heading
                // placed last.
                return (Type: t, Code: code.Code, CodeSource: code.Source, WbsCode: heading);
            })
            .ToList();

        // ─── B. สูตรค่าแรง/วัสดุ/ของที่ใช้ — ผูก Uniformat Code ───
        var assemblies = raw
            .GroupBy(x => new { x.WbsCode, x.Code, x.Type.Level, x.Type.LevelOrder })
            .Select(g =>
            {
                // Level and LevelOrder are in the group key, so one code on two floors gives two
                // assemblies.
                var members = g.Select(x => x.Type).ToList();
                // Code can be empty when nothing was entered and no suggestion matched; those
                // types still form an assembly.
                var code = g.Key.Code;

                // catalogKey is the key Recipes.Resolve actually used, and it is kept on the
                // assembly next to the code.
                var (catalogKey, recipe) = Recipes.Resolve(code, recipes);
                // Picks are applied first and line formulas then act on the picked recipe;
                // swapping the order would run formulas on unpicked items.
                var resolved = LineFormula.Apply(CodePick.Apply(recipe, picks[code]), formulas[code]);
                // Cost codes of recipe items that have their own line formula, matched by item Id;
                // lines with these codes are flagged ProjectEdited just like edited prices.
                var ownFormula = resolved.Where(i => formulas[code].Any(f => f.ItemId == i.Id))
                                         .Select(i => i.CostCode).ToHashSet(StringComparer.Ordinal);
                // Name falls back from the catalog's Thai name to the code itself, and to
                // "ไม่มีรหัส" when the code is empty.
                var name = codes.GetValueOrDefault(code)?.NameTh
                           ?? (code.Length == 0 ? "ไม่มีรหัส" : code);
                // The assembly is Guessed only when every member's code was guessed; one
                // model-sourced type makes it Model.
                var source = g.All(x => x.CodeSource == CodeSource.Guessed)
                    ? CodeSource.Guessed : CodeSource.Model;
                // primary is the (quantity, unit) shown for the assembly, while primaryKind only
                // decides what the PRIMARY variable means inside Lines.
                var primary = PrimaryOf(members, code, rules, catalog, codePrimaries);
                var primaryKind = Library.UniFormat.PrimaryOf(code, catalog,
                    codePrimaries ?? new Dictionary<string, Obtalix.Core.Estimate.Quantity.QuantityKind>())?.Item1;
                // Only lines with a non-empty cost code can be flagged, so manual and percent
                // lines, whose cost code is empty, never get ProjectEdited here.
                var lines = Lines(members, resolved, rules, byCost, edits, primaryKind)
                    .Select(l => l.CostCode.Length > 0 && (editedCosts.Contains(l.CostCode) || ownFormula.Contains(l.CostCode))
                        ? l with { ProjectEdited = true } : l)
                    .ToList();
                // LevelOrder stays outside the assembly so step C can sort by it after the code.
                return (Wbs: g.Key.WbsCode, g.Key.LevelOrder, Assembly: new BoqAssembly(code, name, source, catalogKey, members, lines, primary, g.Key.Level));
            })
            .ToList();

        // ─── C. หัวหมวด (ย่อย) ───
        var byHeading = assemblies
            .GroupBy(a => a.Wbs)
            .ToDictionary(g => g.Key,
                          g => g.OrderBy(a => a.Assembly.Code, StringComparer.Ordinal)
                                .ThenBy(a => a.LevelOrder)
                                .Select(a => a.Assembly)
                                .ToList());

        // ─── C'. รายการที่ไม่มีในรูป ───
        var byHand = (manual ?? [])
            .GroupBy(m => Wbs.Level(m.Wbs) == 4 ? Wbs.Parent(m.Wbs) ?? m.Wbs : m.Wbs)
            .ToDictionary(g => g.Key, g => g.Select(m => ManualOf(m, byCost)).ToList());

        // ─── D. หมวด — เรียงตามรหัส WBS (ไม่ใช่ลำดับใน Revit) ───
        var headings = byHeading.Keys.Union(byHand.Keys)
            .OrderBy(k => k.Length == 0 ? 1 : 0)            // "ยังไม่ผูก WBS" ต่อท้าย
            .ThenBy(k => k, StringComparer.Ordinal)
            .Select(k => new BoqHeading(k,
                k.Length == 0 ? "ยังไม่ผูก WBS" : names.GetValueOrDefault(k) ?? k,
                byHeading.GetValueOrDefault(k) ?? [],
                byHand.GetValueOrDefault(k) ?? []))
            .ToList();

        // Each heading carries its assemblies ordered by code then level order, plus its manual
        // lines; a heading with only manual lines gets an empty assembly list.
        return new(headings);
    }

    /// <summary>รายการที่ไม่มีในรูป — มีรหัส Cost ในคลัง ใช้ชื่อ/หน่วย/ราคาจากคลัง ไม่งั้นใช้ที่กรอกไว้</summary>
    static BoqProductLine ManualOf(ManualLine m, IReadOnlyDictionary<string, CostItem> costs)
    {
        // Lookup is by the manual line's cost code; when it is missing, the typed name, unit and
        // rates are used. A code that was filled in but no longer found gets a Problem message,
        // and the line counts as priced only if MatRate + LabRate > 0, so 120 + 0 is priced while
        // 0 + 0 is not. When found, the name, unit and rates come from the cost record, while
        // quantity, waste and remark stay as typed.
        var cost = costs.GetValueOrDefault(m.CostCode);
        return cost is null
            ? new BoqProductLine(
                CostCode: string.Empty,
                Name: m.Name, Unit: m.Unit, Qty: m.Qty,
                MatRate: m.MatRate, LabRate: m.LabRate, WastePct: m.WastePct,
                Remark: m.Remark,
                Priced: m.MatRate + m.LabRate > 0,
                Percent: false,
                Problem: m.CostCode.Length > 0
                    ? "ไม่พบรหัสนี้ในคลัง Cost แล้ว — ใช้ชื่อและราคาที่กรอกไว้" : null,
                TypeEdited: false,
                ManualId: m.Id)
            : new BoqProductLine(
                CostCode: cost.Code,
                Name: cost.Name, Unit: cost.Unit, Qty: m.Qty,
                MatRate: cost.MatRate, LabRate: cost.LabRate, WastePct: m.WastePct,
                Remark: m.Remark,
                Priced: true, Percent: false,
                ManualId: m.Id);
    }

    // ─── 1. จำนวนจริงของ Revit → รหัส → หัวหมวด ───

    /// <summary>หัวหมวดของ Type — เลือกเองก่อน ไม่งั้น 'เสนอ' อัตโนมัติจากรหัส</summary>
    public static (string? Code, bool Chosen) WbsOf(string typeKey, ScanCategory category,
                       string family, string type, string modelCode,
                       IReadOnlyList<UniFormatCode> catalog,
                       IReadOnlyDictionary<string, IReadOnlyList<string>> links,
                       IReadOnlyDictionary<string, string>? typeWbs)
    {
        // Returns Chosen = true only for a non-empty per-type heading; the suggested heading comes
        // back with false.
        if (typeWbs?.GetValueOrDefault(typeKey) is { Length: > 0 } chosen) return (chosen, true);
        // Builds a fresh catalog dictionary on every call, and uses keepModel: true as Build does,
        // so an off-catalog model code still looks up its links.
        var code = CodeOf(category, family, type, modelCode,
                          catalog.ToDictionary(c => c.Code, StringComparer.Ordinal), catalog, keepModel: true).Code;
        return (Heading(code, links), false);
    }

    /// <summary>รหัสของ Type — ตามที่กรอกใน Revit (ตรงคลัง) / คำแนะนำตามหมวด</summary>
    public static (string Code, CodeSource Source) ObtalixCodeOf(ScanCategory category, string family, string type, string modelCode,
                                          IReadOnlyList<UniFormatCode> catalog)
        => CodeOf(category, family, type, modelCode,
                  catalog.ToDictionary(c => c.Code, StringComparer.Ordinal), catalog);

    /// <summary>โหมดเสนอรหัส (Dashboard) ไม่เก็บ ModelCode ที่ไม่ตรงคลัง · โหมดประมาณการ (BOQ) ต้องคงไว้</summary>
    static (string Code, CodeSource Source) CodeOf(ScanCategory category, string family, string type,
                                       string modelCode,
                                       IReadOnlyDictionary<string, UniFormatCode> codes,
                                       IReadOnlyList<UniFormatCode> catalog,
                                       bool keepModel = false)
    {
        // Order of choice: a catalog match of the trimmed model code, then the raw code when
        // keepModel is set, then Readiness.Suggest from the category's built-in value. No
        // suggestion gives an empty code marked Guessed; ObtalixCodeOf passes keepModel false, so
        // an off-catalog model code is replaced by a suggestion there.
        var model = modelCode.Trim();
        if (Library.UniFormat.InCatalog(model, codes.ContainsKey) is { } exact)
            return (exact, CodeSource.Model);
        if (keepModel && model.Length > 0)
            return (model, CodeSource.Model);

        // suggestion ผ่าน Readiness.Suggest — ใช้เหมือนกันทั้งระบบ
        return (Readiness.Suggest.For(
                    ScanCategories.Of(category).BuiltIn, family, type, catalog)?.Code ?? string.Empty,
                CodeSource.Guessed);
    }

    /// <summary>หัวหมวดตัวแรกที่ผูกกับรหัส — ระดับ 4 → ขึ้นไปที่แม่</summary>
    static string Heading(string code, IReadOnlyDictionary<string, IReadOnlyList<string>> links)
    {
        // An empty code or a code with no linked WBS gives an empty heading; otherwise only the
        // first linked WBS counts, folded from level 4 to its parent, or kept as is if Parent
        // returns null.
        if (code.Length == 0) return string.Empty;
        var wbsCodes = Library.UniFormat.WbsOf(code, links);
        if (wbsCodes.Count == 0) return string.Empty;
        var first = wbsCodes[0];
        return Wbs.Level(first) == 4 ? Wbs.Parent(first) ?? first : first;
    }

    // ─── 2. บรรทัดผลิตภัณฑ์ ───

    /// <summary>บรรทัดผลิตภัณฑ์ของรายการสูตรเดียว (เปิดใช้เสมอ) กับ Type ที่ให้มา
    ///   ใช้วาดตาราง BOQ ของชิ้นนั้นได้เลย</summary>
    public static IReadOnlyList<BoqProductLine> LinesOf(IReadOnlyList<BoqType> types,
                       RecipeItem item,
                       IReadOnlyList<QuantityRule> rules,
                       IReadOnlyList<CostItem> costs,
                       IReadOnlyList<TypeOverride> overrides,
                       Quantity.QuantityKind? primary)
        => Lines(types, [item with { On = true }], rules,
                 costs.GroupBy(c => c.Code, StringComparer.Ordinal)
                      .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal),
                 overrides.Where(o => !o.IsEmpty).ToDictionary(o => (o.TypeKey, o.ItemId)),
                 primary);

    /// <summary>
    /// Type × สูตร → บรรทัดผลิตภัณฑ์
    ///
    /// คิดปริมาณราย Type แล้วรวมรายการเดียวกัน (รหัส Cost หรือชื่อ + หน่วย)
    /// ท้ายสุดเพิ่มรายการเปอร์เซ็นต์ที่คิดจากมูลค่าวัสดุ
    /// </summary>
    static IReadOnlyList<BoqProductLine> Lines(IReadOnlyList<BoqType> types,
                       IReadOnlyList<RecipeItem> recipe,
                       IReadOnlyList<QuantityRule> rules,
                       IReadOnlyDictionary<string, CostItem> costs,
                       IReadOnlyDictionary<(string TypeKey, string ItemId), TypeOverride> edits,
                       Quantity.QuantityKind? primary)
    {
        // Accumulator keyed by "cost code or name:item name | normalized unit"; Lengths exists
        // only for ByLength items and counts pieces per rounded length.
        var acc = new List<(string Key, RecipeItem Item, CostItem? Cost, decimal Qty, string? Problem,
                            bool Edited, List<(string Remark, string? Type)> Remarks,
                            Dictionary<decimal, int>? Lengths)>();

        // Only non-percent items run here, each against every type; percent items are added at the
        // end because they need the material subtotal of these lines.
        foreach (var item in recipe.Where(i => i.Base != RecipeBase.PercentOfMaterial))
            foreach (var t in types)
            {
                // The override for this type and item gives the effective item; when it is
                // switched off, only this type is skipped.
                var o = edits.GetValueOrDefault((t.TypeKey, item.Id));
                var on = TypeOverride.Apply(item, o);
                if (!on.On) continue;                          // ปิดเฉพาะ Type นี้
                // เปลี่ยนรหัส Cost ราย Type → ใช้ข้อมูลของรายการ Cost นั้น
                var costEdit = costs.GetValueOrDefault(on.CostCode);
                // Cost data replaces the item's values via WithCost only when the override itself
                // set a cost code that exists in the cost list; the lookup result is still used
                // for the key and pricing otherwise.
                if (costEdit is not null && o?.CostCode is not null)
                    on = Recipes.WithCost(on, costEdit);

                // PRIMARY is added to a case-insensitive copy of the type's values. With a primary
                // kind it is that kind's column for this single type, otherwise the category-based
                // primary, or 0 when there is none. For example, kind Area with no matching rule
                // and raw AREA 12.5 gives PRIMARY 12.5.
                var m = MeasuresOf(t, rules);
                // ค่าหลักของ Type นี้ — สูตรอ้างถึงด้วยชื่อ PRIMARY
                var ov = new Dictionary<string, double>(t.Values, StringComparer.OrdinalIgnoreCase)
                {
                    ["PRIMARY"] = (double)(primary is { } kind
                        ? ColumnOf([t], rules, kind, string.Empty).Qty
                        : PrimaryOf([t], rules)?.Qty ?? 0)
                };

                // A null quantity means the formula cannot apply to this type; it adds 0 and
                // leaves a message naming the type.
                decimal? q = Recipes.QuantityOf(on, m, ov);
                var problem = q is null ? $"สูตรใช้กับ {t.TypeName} ไม่ได้" : null;

                // รายการงาน = รหัส Cost · ไม่มี → ใช้ชื่อในสูตร
                var key = $"{costEdit?.Code ?? $"name:{on.Name}"}|{Units.Normalize(on.Unit)}";

                // The type name is attached only when this type has an override, so RemarkOf can
                // say which types a changed remark came from.
                var remark = TypeOverride.RemarkOf(item, on);
                var rem = (remark, o is null ? null : t.TypeName);
                // Linear search; a new key starts at quantity 0 with no problem and not edited.
                int i = acc.FindIndex(x => x.Key == key);
                if (i < 0) { acc.Add((key, on, costEdit, 0, null, false, [], on.ByLength ? new Dictionary<decimal, int>() : null)); i = acc.Count - 1; }
                acc[i].Remarks.Add(rem);

                // The first problem message is kept, and one overridden type marks the whole entry
                // edited.
                acc[i] = acc[i] with
                {
                    Qty = acc[i].Qty + (q ?? 0),
                    Problem = acc[i].Problem ?? problem,
                    Edited = acc[i].Edited || o is not null
                };
                // Piece lengths are rounded to 3 decimals away from zero and non-positive ones are
                // dropped; pieces 6.0, 6.0 and 3.0004 give {6.000: 2, 3.000: 1}.
                if (acc[i].Lengths is { } rest)
                    foreach (var len in t.PieceLengths ?? [])
                        if (Math.Round((decimal)len, 3, MidpointRounding.AwayFromZero) is var k && k > 0)
                            rest[k] = rest.GetValueOrDefault(k) + 1;
            }

        // Second pass: each accumulated entry becomes a buying line, merged again where needed.
        var lines = new List<BoqProductLine>();
        foreach (var (_, item, cost, qty, problem, edited, remarks, rest)
            in acc)
        {
            // ปริมาณที่ต้องซื้อ — หน่วยและเผื่อตามรายการ Cost
            var (material, unit, _, waste, _) = Recipes.Buying(qty, item, cost);

            // ท่อนตามความยาวจริง (ยาว × จำนวน) — มีแล้วใช้ผลรวมความยาวแทน
            LengthPart[]? parts = rest is { Count: > 0 }
                ? rest.OrderByDescending(p => p.Key)
                      .Select(p => new LengthPart(p.Key, p.Value)).ToArray()
                : null;
            // When piece lengths were recorded, the summed Metres of the parts replaces the
            // quantity from Recipes.Buying.
            if (parts is not null) material = parts.Sum(p => p.Metres);

            // ปัดขึ้น → บอกในหมายเหตุ (รวมเผื่อด้วยถ้ามี)
            var why = RemarkOf(remarks);
            // Rounding is explained in the remark, with waste when WastePct > 0; empty parts are
            // dropped before joining, and "0.##" shows 5.50 as "5.5".
            if (item.RoundUp > 0)
                why = string.Join(" · ", new[] { why,
                    item.WastePct > 0
                      ? $"รวมเผื่อ {item.WastePct:0.##}% {Recipes.RoundLabel(item.RoundUp)}"
                      : Recipes.RoundLabel(item.RoundUp) }.Where(s => s.Length > 0));

            // รวมรายการเดียวกัน (รหัส Cost หรือชื่อ + หน่วย)
            var same = lines.FindIndex(l =>
                (l.CostCode.Length > 0 ? l.CostCode : $"name:{l.Name}") == (cost?.Code ?? $"name:{item.Name}")
                && l.Unit == unit);
            // Entries that were separate because their recipe units differed can end up with the
            // same cost and buying unit after Buying, so they are merged here: quantities add, the
            // first problem stays, and parts are combined.
            if (same >= 0)
            {
                lines[same] = lines[same] with
                {
                    Qty = lines[same].Qty + material,
                    Problem = lines[same].Problem ?? problem,
                    TypeEdited = lines[same].TypeEdited || edited,
                    Parts = Merge(lines[same].Parts, parts)
                };
                continue;
            }

            // Without a cost record the line is unpriced, with zero rates and the recipe item's
            // name.
            lines.Add(new BoqProductLine(
                CostCode: cost?.Code ?? string.Empty,
                Name: cost?.Name ?? item.Name,
                Unit: unit,
                Qty: material,
                MatRate: cost?.MatRate ?? 0,
                LabRate: cost?.LabRate ?? 0,
                WastePct: waste,
                Remark: why,
                Priced: cost is not null,
                Percent: false,
                Problem: problem,
                TypeEdited: edited,
                Parts: parts));
        }

        // ─── เปอร์เซ็นต์ — คิดจากวัสดุ ไม่ใช่ค่าแรง ───
        var subtotal = lines.Sum(l => l.Money.Mat);
        // Each enabled percent item prices the material money of the lines above (labour is left
        // out). Qty is that subtotal and the rate is Factor / 100, so Factor 3 on 20,000 gives
        // rate 0.03 with Qty 20,000. Per-type overrides do not reach these items, and percent
        // lines do not enter each other's subtotal.
        foreach (var item in recipe.Where(i => i.Base == RecipeBase.PercentOfMaterial && i.On))
            lines.Add(new BoqProductLine(
                CostCode: string.Empty,
                Name: item.Name,
                Unit: "บาท",
                Qty: subtotal,
                MatRate: item.Factor / 100m,
                LabRate: 0,
                WastePct: 0,
                Remark: item.Remark,
                Priced: true,
                Percent: true));

        // Non-percent lines keep the order in which their keys first appeared, and percent lines
        // come last.
        return lines;
    }

    /// <summary>
    /// If one side is null the other is returned as is; otherwise counts of equal lengths are added
    /// and the longest come first.
    /// </summary>
    static IReadOnlyList<LengthPart>? Merge(IReadOnlyList<LengthPart>? a, IReadOnlyList<LengthPart>? b)
        => a is null ? b : b is null ? a
        : a.Concat(b).GroupBy(p => p.LengthM).OrderByDescending(g => g.Key)
           .Select(g => new LengthPart(g.Key, g.Sum(p => p.Count))).ToList();

    /// <summary>เหตุผลของรายการรวม — หมายเหตุเดียวกันรวมเป็นอันเดียว
    ///   มีหลายอันก็บอกด้วยว่า "ของ Type ไหน" (เมื่อมาจากการแก้ราย Type)</summary>
    static string RemarkOf(IReadOnlyList<(string Remark, string? Type)> remarks)
    {
        // Empty remarks are dropped. With at most one distinct remark, that text or an empty
        // string is returned. Otherwise a remark gets type names only when every occurrence came
        // from an overridden type: "A" from overridden X and Y plus recipe "B" gives "A (X, Y) ·
        // B".
        var groups = remarks.Where(r => r.Remark.Length > 0).GroupBy(r => r.Remark).ToList();
        if (groups.Count <= 1) return groups.FirstOrDefault()?.Key ?? string.Empty;
        return string.Join(" · ", groups.Select(g => g.Any(r => r.Type is null)
            ? g.Key
            : g.Key + " (" + string.Join(", ", g.Select(r => r.Type).Distinct()) + ")"));
    }
    // ─── ปริมาณหลักของรหัส ───

    /// <summary>ปริมาณหลักของรหัส — ชนิดที่กำหนดให้รหัส (หรือในคลัง) ก่อน ไม่งั้นตามหมวด</summary>
    public static (decimal Qty, string Unit)? PrimaryOf(IReadOnlyList<BoqType> types,
                       string code,
                       IReadOnlyList<QuantityRule> rules,
                       IReadOnlyList<UniFormatCode> catalog,
                       IReadOnlyDictionary<string, QuantityKind>? codePrimaries)
    {
        // A kind set for the code, or held in the catalog, is summed by ColumnOf with its unit;
        // otherwise the category-based overload decides.
        if (Library.UniFormat.PrimaryOf(code, catalog, codePrimaries ?? new Dictionary<string, QuantityKind>()) is { } direct)
            return ColumnOf(types, rules, direct.Item1, direct.Item2);
        return PrimaryOf(types, rules);
    }

    /// <summary>ผลรวมปริมาณชนิดหนึ่งของทุก Type — ปัด <b>3 ทศนิยม</b></summary>
    static (decimal Qty, string Unit) ColumnOf(IReadOnlyList<BoqType> types,
                       IReadOnlyList<QuantityRule> rules, QuantityKind kind, string unit)
        => (Math.Round(types.Sum(t =>
            {
                // กฎของหมวดที่ตรงชนิด (ที่เปิดใช้ก่อน) · ไม่มี → ค่าดิบจาก Revit
                var v = rules.Where(r => r.Category == t.Category && r.Kind == kind)
                    .OrderByDescending(r => r.IsActive).FirstOrDefault();
                // Per type, a rule for this category and kind, active ones first, reads its
                // variable, and a missing value counts 0. With no rule, Count uses the type's
                // count and Length, Area and Volume read the raw LENGTH, AREA or VOLUME value; any
                // other kind gives 0.
                if (v is not null) return t.Values.TryGetValue(v.Variable, out var x) ? (decimal)x : 0;
                var rawKey = kind switch { QuantityKind.Length => "LENGTH", QuantityKind.Area => "AREA",
                                           QuantityKind.Volume => "VOLUME", _ => null };
                return kind == QuantityKind.Count ? t.Count
                    : rawKey is not null && t.Values.TryGetValue(rawKey, out var rv) ? (decimal)rv : 0;
            }), 3, MidpointRounding.AwayFromZero), unit);

    /// <summary>ตามหมวด — กฎหลักของหมวดก่อน · ไม่งั้นตามรูปทรงของหมวด</summary>
    static (decimal Qty, string Unit)? PrimaryOf(IReadOnlyList<BoqType> types, IReadOnlyList<QuantityRule> rules)
    {
        // With no types there is no primary quantity, and callers fall back to 0 or null.
        if (types.Count == 0) return null;

        // Only the first type's category is consulted, both for the main rule and for the shape
        // below.
        if (Quantity.QuantityRules.MainOf(rules, types[0].Category) is { } main)
            return (Math.Round(types.Sum(t => t.Values.TryGetValue(main.Variable, out var v) ? (decimal)v : 0),
                               3, MidpointRounding.AwayFromZero), main.Unit);

        // Fallback by shape: Run or Line gives metres, Surface gives m², and Piece gives a count
        // in ชุด, which is not rounded. Other shapes choose by category, and volume in m³ is the
        // last resort.
        var m = types.Select(t => MeasuresOf(t, rules)).ToList();
        decimal Total(Func<Measures, decimal> f) => Math.Round(m.Sum(f), 3, MidpointRounding.AwayFromZero);
        return Scan.ScanCategories.Of(types[0].Category).Shape switch
        {
            Scan.ScanShape.Run or Scan.ScanShape.Line
                => (Total(x => x.Length), "m"),
            Scan.ScanShape.Surface
                => (Total(x => x.Area), "m²"),
            Scan.ScanShape.Piece
                => ((decimal)types.Sum(t => t.Count), "ชุด"),
            _ => types[0].Category switch
            {
                ScanCategory.StructuralColumns or ScanCategory.StructuralFraming
                    => (Total(x => x.Length), "m"),
                ScanCategory.Walls or ScanCategory.Floors
                    => (Total(x => x.Area), "m²"),
                ScanCategory.StructuralFoundation or ScanCategory.Doors or ScanCategory.Windows
                    => ((decimal)types.Sum(t => t.Count), "ชุด"),
                _ => (Total(x => x.Volume), "m³")
            }
        };
    }

    /// <summary>
    /// ขนาดของ Type ตามกฎของหมวด — ค่าแต่ละชนิดมาจากตัวแปรที่กฎชี้
    /// ไม่มีกฎหรือไม่มีค่า = 0
    /// </summary>
    public static Measures MeasuresOf(BoqType t, IReadOnlyList<QuantityRule> rules)
    {
        // For each base, the first rule use matching the type's category names the variable to
        // read; with no rule or no value the measure is 0.
        decimal Of(RecipeBase b) =>
            Recipes.Uses(b, rules).FirstOrDefault(u => u.Item1 == t.Category).Item2 is { } rule
            && t.Values.TryGetValue(rule.Variable, out var x) ? (decimal)x : 0;
        // Argument order is Volume, SideArea, Area, Length, Count, Opening, and the count comes
        // straight from the type rather than from a rule.
        return new Measures(Of(RecipeBase.Volume), Of(RecipeBase.SideArea), Of(RecipeBase.Area),
                            Of(RecipeBase.Length), t.Count, Of(RecipeBase.Opening));
    }
}
