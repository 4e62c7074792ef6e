/*
 * Holds the estimating recipes, which map an assembly code to an ordered list of recipe items,
 * along with the helpers that find, edit, price and preview them. Defaults comes from LibrarySeed
 * when it supplies recipes and from BuildDefaults otherwise, and Resolve walks a code up its
 * parent chain to find the nearest recipe. For each item, QuantityOf turns the element's Measures,
 * or a custom formula over variable values, into a raw quantity. Buying then converts that to
 * purchase units with waste and rounding, and Calc assembles the displayed steps and the money.
 * SampleRaw, SampleValues and Sample build preview values from three typed dimensions for each
 * scan category.
 */
namespace Obtalix.Core.Estimate.Library;

using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using Quantity;
using Scan;

public static class Recipes
{
    /// <summary>
    /// Cost codes reused by several built-in recipe items; LineCode keeps only the last six
    /// characters of a cost code.
    /// </summary>
    private const string Concrete = "03050010001000009";
    private const string Rebar = "03200400001000052";
    private const string Formwork = "03100040000001326";
    private const string Assembly = "03990010000001600";
    private const string Rb9 = "03200240001000047";
    private const string Rb6 = "03200240001000046";
    private const string Wire = "03200990001000067";

    /// <summary>
    /// Variable name that WithPrimary adds and CheckFormula accepts; it holds the measure that
    /// matches an item's quantity kind.
    /// </summary>
    public const string PrimaryVariable = "PRIMARY";

    /// <summary>
    /// Expression-bodied, so the list is rebuilt through Moved on every read; BuildDefaults stores
    /// the same ground-beam recipe under each resulting code.
    /// </summary>
    public static IReadOnlyList<string> GroundBeams =>
        Moved("A40005", "A40006", "A40007", "A40008", "A40009", "A40010");

    public static IReadOnlyList<string> Aac =>
        Moved("C10011", "C10012", "C10013", "C10014", "C10015");

    /// <summary>
    /// Each code is replaced by its entry in LibrarySeed.OldUniFormats when one exists and kept
    /// unchanged otherwise, so the result always has the same count and order as the arguments.
    /// </summary>
    private static IReadOnlyList<string> Moved(params string[] threeLevel) =>
        threeLevel.Select(c => LibrarySeed.OldUniFormats().GetValueOrDefault(c) ?? c).ToList();

    /// <summary>
    /// Set once at type load. A seeded table replaces the built-in one entirely; the two are never
    /// merged.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> Defaults =
        LibrarySeed.RecipesOrNull() ?? BuildDefaults();

    /// <summary>
    /// Keys compare ordinally. Each item's Base picks which measure its Factor multiplies. Example
    /// for A30 with 2 m³ and 3 pieces: concrete is 2 × 1 = 2 m³, rb9 is 2 × 20.8 = 41.6 kg, and
    /// sand is 3 × 0.05 = 0.15 m³.
    /// </summary>
    private static Dictionary<string, IReadOnlyList<RecipeItem>> BuildDefaults()
    {
        var defaults = new Dictionary<string, IReadOnlyList<RecipeItem>>(StringComparer.Ordinal)
        {
            ["A30"] =
            [
                new RecipeItem("concrete", "คอนกรีตฐานราก", "",
                    RecipeBase.Volume, 1, "m³", Concrete, 5m, Main: true),
                new RecipeItem("rb9", "เหล็กเสริม RB9", "", RecipeBase.Volume, 20.8m, "kg", Rb9, 7m,
                    Remark: "20.8 กก./ลบ.ม."),
                new RecipeItem("db12", "เหล็กเสริม DB12", "", RecipeBase.Volume, 37m, "kg", Rebar, 7m,
                    Remark: "37 กก./ลบ.ม."),
                new RecipeItem("wire", "ลวดผูกเหล็ก", "", RecipeBase.Volume, 0.0578m, "ขด", Wire,
                    Remark: "10 ขด/ตันน้ำหนักเหล็ก"),
                new RecipeItem("sand", "ทรายหยาบรองพื้น", "", RecipeBase.Count, 0.05m, "m³",
                    "03050040000001325", Remark: "0.05 ลบ.ม./ฐาน"),
                new RecipeItem("lean", "คอนกรีตหยาบรองพื้น", "", RecipeBase.Count, 0.05m, "m³",
                    "03050010000001324", Remark: "0.05 ลบ.ม./ฐาน"),
                new RecipeItem("form", "แบบหล่อฐานราก", "", RecipeBase.Count, 1, "ชุด",
                    "03990020000002077"),
                new RecipeItem("steel", "ค่าแรงดัดประกอบเหล็กฐานราก", "", RecipeBase.Count, 1, "ชุด",
                    "03990010000001736"),
                new RecipeItem("pour", "ค่าแรงหล่อคอนกรีตฐานราก", "", RecipeBase.Count, 1, "ชุด",
                    "03990040000001737")
            ],

            ["A40"] =
            [
                new RecipeItem("concrete", "คอนกรีตตอม่อ", "",
                    RecipeBase.Volume, 1, "m³", Concrete, 5m, Main: true),
                new RecipeItem("db12", "เหล็กเสริม DB12", "", RecipeBase.Volume, 106.6m, "kg",
                    Rebar, 7m, Remark: "106.6 กก./ลบ.ม."),
                new RecipeItem("ties", "ปลอก RB6 6x6 นิ้ว", "", RecipeBase.Count, 1, "ตัว",
                    "03200930001000062", Remark: "@0.15 ม.", Formula: "LENGTH / 0.15"),
                new RecipeItem("wire", "ลวดผูกเหล็ก", "", RecipeBase.Volume, 0.1066m, "ขด", Wire,
                    Remark: "10 ขด/ตันน้ำหนักเหล็ก"),
                new RecipeItem("brace", "ไม้คร่าว ยาว 1.50 ม.", "", RecipeBase.Count, 4, "ท่อน",
                    "03100010001001330", Remark: "4 ท่อน/ต้น"),
                new RecipeItem("form", "แบบหล่อเสาตอม่อ", "", RecipeBase.Count, 1, "ชุด",
                    "03990020000001749"),
                new RecipeItem("steel", "ค่าแรงดัดประกอบเหล็ก", "", RecipeBase.Length, 1, "m", Assembly),
                new RecipeItem("pour", "ค่าแรงเทคอนกรีตตอม่อ", "", RecipeBase.Count, 1, "ต้น",
                    "03990040000001601")
            ],

            ["B10"] =
            [
                new RecipeItem("concrete", "คอนกรีตเสา", "",
                    RecipeBase.Volume, 1, "m³", Concrete, 5m, Main: true),
                new RecipeItem("db12", "เหล็กเสริม DB12", "", RecipeBase.Volume, 133.2m, "kg",
                    Rebar, 7m, Remark: "133.2 กก./ลบ.ม."),
                new RecipeItem("ties", "ปลอก RB6 6x6 นิ้ว", "", RecipeBase.Count, 1, "ตัว",
                    "03200930001000062", Remark: "@0.15 ม.", Formula: "LENGTH / 0.15"),
                new RecipeItem("wire", "ลวดผูกเหล็ก", "", RecipeBase.Volume, 0.1332m, "ขด", Wire,
                    Remark: "10 ขด/ตันน้ำหนักเหล็ก"),
                new RecipeItem("brace", "ไม้คร่าว ยาว 3.00 ม.", "", RecipeBase.Count, 4, "ท่อน",
                    "03100010001001070", Remark: "4 ท่อน/ต้น"),
                new RecipeItem("form", "แบบหล่อเสา", "", RecipeBase.Count, 1, "ชุด",
                    "03990020000001750"),
                new RecipeItem("steel", "ค่าแรงดัดประกอบเหล็กเสา", "", RecipeBase.Length, 1, "m", Assembly),
                new RecipeItem("pour", "ค่าแรงเทคอนกรีตเสา", "", RecipeBase.Count, 1, "ต้น",
                    "03990040000001604"),
                new RecipeItem("cure", "พลาสติกหุ้มบ่มเสา", "", RecipeBase.Count, 1, "ต้น",
                    "03990990000001762")
            ],

            ["B20"] =
            [
                new RecipeItem("concrete", "คอนกรีตคาน", "",
                    RecipeBase.Volume, 1, "m³", Concrete, 5m, Main: true),
                new RecipeItem("db12", "เหล็กเสริม DB12", "", RecipeBase.Volume, 88.8m, "kg",
                    Rebar, 7m, Remark: "88.8 กก./ลบ.ม."),
                new RecipeItem("ties", "ปลอก RB6 6x14 นิ้ว", "", RecipeBase.Count, 1, "ตัว",
                    "03200930001000065", Remark: "@0.15 ม.", Formula: "LENGTH / 0.15"),
                new RecipeItem("wire", "ลวดผูกเหล็ก", "", RecipeBase.Volume, 0.0888m, "ขด", Wire,
                    Remark: "10 ขด/ตันน้ำหนักเหล็ก"),
                new RecipeItem("form", "แบบหล่อคาน 3 ด้าน พร้อมค้ำยัน", "", RecipeBase.Length, 1, "m",
                    "03990020000001747", Remark: "สูงไม่เกิน 3.00 ม."),
                new RecipeItem("steel", "ค่าแรงดัดประกอบเหล็กคาน", "", RecipeBase.Length, 1, "m",
                    "03990010000001746"),
                new RecipeItem("pour", "ค่าแรงหล่อคอนกรีตคาน", "", RecipeBase.Length, 1, "m",
                    "03990040000001748")
            ],

            ["B30"] =
            [
                new RecipeItem("concrete", "คอนกรีตพื้น", "",
                    RecipeBase.Volume, 1, "m³", Concrete, 5m, Main: true),
                new RecipeItem("rb9", "เหล็กเสริม RB9", "", RecipeBase.Area, 4.99m, "kg", Rb9, 7m,
                    Remark: "1 เส้น/ตร.ม."),
                new RecipeItem("db12", "เหล็กเสริม DB12", "", RecipeBase.Area, 4.44m, "kg", Rebar, 7m,
                    Remark: "0.5 เส้น/ตร.ม."),
                new RecipeItem("wire", "ลวดผูกเหล็ก", "", RecipeBase.Area, 0.1m, "ขด", Wire,
                    Remark: "10 ขด/ตันน้ำหนักเหล็ก"),
                new RecipeItem("form", "แบบหล่อพื้น พร้อมค้ำยันท้องพื้น", "", RecipeBase.Area, 1,
                    "m²", "03990020000001753", Remark: "สูงไม่เกิน 3.00 ม."),
                new RecipeItem("steel", "ค่าแรงดัดประกอบเหล็กพื้น", "", RecipeBase.Area, 1, "m²",
                    "03990010000001751"),
                new RecipeItem("pour", "ค่าแรงเทคอนกรีตพื้น ขัดแต่งผิว", "", RecipeBase.Area, 1, "m²",
                    "03990040000001613")
            ],

            ["C10"] =
            [
                new RecipeItem("brick", "อิฐแดง 4 รู", "",
                    RecipeBase.Area, 110, "ก้อน", "04200010001000079", 3m, Main: true,
                    Remark: "110 ก้อน/ตร.ม."),
                new RecipeItem("mortar", "ปูนก่อ", "", RecipeBase.Area, 0.333m, "ถุง",
                    "09050010046000182", Remark: "3 ตร.ม./ถุง"),
                new RecipeItem("sand", "ทรายหยาบ", "", RecipeBase.Area, 0.1m, "m³",
                    "03050040001000018"),
                new RecipeItem("tie", "เหล็กหนวดกุ้ง RB6", "", RecipeBase.Area, 0.222m, "kg", Rb6,
                    Remark: "1 เส้น/10 ตร.ม."),
                new RecipeItem("lay", "ค่าแรงก่อผนังอิฐแดง", "", RecipeBase.Area, 1, "m²",
                    "09990010000001621"),
                new RecipeItem("plaster", "ค่าแรงฉาบปูนเรียบ 2 ด้าน", "", RecipeBase.Area, 2, "m²",
                    "09990040000001623", Remark: "ฉาบ 2 ด้าน"),
                new RecipeItem("lintel", "เสาเอ็น คานทับหลัง", "", RecipeBase.Area, 0.83m, "m",
                    "09990030000001796", On: false, Remark: "ประมาณ 0.83 ม./ตร.ม. · เปิดใช้ถ้าไม่ได้วาดในโมเดล")
            ],

            ["C50"] =
            [
                new RecipeItem("leaf", "บานประตู", "",
                    RecipeBase.Count, 1, "บาน", "08700010001000170", Main: true,
                    Remark: "เปลี่ยนรุ่นต่อ Type ได้ (แก้เฉพาะ Type)"),
                new RecipeItem("frame", "วงกบ", "", RecipeBase.Count, 1, "วง",
                    "08200100001000168"),
                new RecipeItem("hinge", "ชุดบานพับ", "", RecipeBase.Count, 1, "ชุด",
                    "08700010001001806", Remark: "4 ตัว/บาน"),
                new RecipeItem("lock", "ชุดลูกบิด", "", RecipeBase.Count, 1, "ชุด",
                    "08700020001001807"),
                new RecipeItem("fit", "ค่าแรงติดตั้งประตู", "", RecipeBase.Count, 1, "ชุด",
                    "08990200000001805")
            ],

            ["C60"] =
            [
                new RecipeItem("window", "หน้าต่างอลูมิเนียม", "",
                    RecipeBase.Count, 1, "ชุด", "08500150001001962", Main: true,
                    Remark: "เปลี่ยนรุ่นต่อ Type ได้ (แก้เฉพาะ Type)")
            ]
        };

        // One list instance is stored under every ground-beam code, so all of those codes share a
        // single recipe object.
        IReadOnlyList<RecipeItem> beam =
        [
            new RecipeItem("concrete", "คอนกรีตคานคอดิน", "",
                RecipeBase.Volume, 1, "m³", Concrete, 5m, Main: true),
            new RecipeItem("db12", "เหล็กเสริม DB12", "", RecipeBase.Volume, 88.8m, "kg", Rebar, 7m,
                Remark: "88.8 กก./ลบ.ม."),
            new RecipeItem("ties", "ปลอก RB6 6x14 นิ้ว", "", RecipeBase.Count, 1, "ตัว",
                "03200930001000065", Remark: "@0.15 ม.", Formula: "LENGTH / 0.15"),
            new RecipeItem("wire", "ลวดผูกเหล็ก", "", RecipeBase.Volume, 0.0888m, "ขด", Wire,
                Remark: "10 ขด/ตันน้ำหนักเหล็ก"),
            new RecipeItem("form", "แบบหล่อคาน 2 ด้าน พร้อมค้ำยัน (ติดดิน)", "", RecipeBase.Length, 1,
                "m", "03990020000001744"),
            new RecipeItem("steel", "ค่าแรงดัดประกอบเหล็กคาน (ติดดิน)", "", RecipeBase.Length, 1, "m",
                "03990010000001605"),
            new RecipeItem("pour", "ค่าแรงหล่อคอนกรีตคาน (ติดดิน)", "", RecipeBase.Length, 1, "m",
                "03990040000001606")
        ];
        // Indexer assignment overwrites any entry already present for the same code, including one
        // built above.
        foreach (string code in GroundBeams)
        {
            defaults[code] = beam;
        }

        // Shared AAC recipe; as in C10, the lintel item starts switched off with On: false.
        IReadOnlyList<RecipeItem> aac =
        [
            new RecipeItem("block", "อิฐมวลเบา 200x600x75", "", RecipeBase.Area, 9, "ก้อน",
                "04200020178001521", 3.7m, Main: true, Remark: "9 ก้อน/ตร.ม."),
            new RecipeItem("mortar", "ปูนก่ออิฐมวลเบา", "", RecipeBase.Area, 0.6667m, "ถุง",
                "09050010001001972", Remark: "15 ตร.ม./ถุง"),
            new RecipeItem("lay", "ค่าแรงก่อผนังอิฐมวลเบา", "", RecipeBase.Area, 1, "m²",
                "09990010000001971"),
            new RecipeItem("plaster", "ค่าแรงฉาบปูนเรียบ 2 ด้าน", "", RecipeBase.Area, 2, "m²",
                "09990040000001623", Remark: "ฉาบ 2 ด้าน"),
            new RecipeItem("lintel", "เสาเอ็น คานทับหลัง", "", RecipeBase.Area, 0.83m, "m",
                "09990030000001796", On: false,
                Remark: "ประมาณ 0.83 ม./ตร.ม. · เปิดใช้ถ้าไม่ได้วาดในโมเดล")
        ];
        foreach (string code in Aac)
        {
            defaults[code] = aac;
        }

        return defaults;
    }

    /// <summary>
    /// Generic five-item layout used only by FirstDefaults. The consumables item uses
    /// PercentOfMaterial with an empty cost code, so Quantity returns its factor of 3 unchanged
    /// rather than multiplying a measure.
    /// </summary>
    private static IReadOnlyList<RecipeItem> Column(string heading, string concrete, string rebar,
        string formwork) =>
        [
            new RecipeItem("concrete", "คอนกรีต", concrete, RecipeBase.Volume, 1, "m³",
                Concrete, 5m, Main: true),
            new RecipeItem("rebar", "เหล็กเสริม", rebar, RecipeBase.Volume, 120, "kg", Rebar, 7m),
            new RecipeItem("formwork", "ไม้แบบ", formwork, RecipeBase.SideArea, 1, "m²", Formwork),
            new RecipeItem("assembly", "ค่าแรงประกอบ ติดตั้ง", rebar, RecipeBase.Length, 1, "m",
                Assembly),
            new RecipeItem("consumables", "วัสดุสิ้นเปลืองอื่น ๆ", heading, RecipeBase.PercentOfMaterial,
                3m, "%", "")
        ];

    /// <summary>
    /// Example: assembly "B10" with cost code "ABCDEFGH" gives "B10-CDEFGH". A cost code shorter
    /// than six characters gives just "B10-".
    /// </summary>
    public static string LineCode(string assemblyCode, string costCode) =>
        assemblyCode + "-" + (costCode.Length >= 6 ? costCode[^6..] : string.Empty);

    /// <summary>
    /// Tries the trimmed code first, then each parent from UniFormat.ParentOf, until the candidate
    /// is empty. An entry whose list is empty counts as absent. The matched key is returned so
    /// callers know which level supplied the recipe.
    /// </summary>
    public static (string Code, IReadOnlyList<RecipeItem> Items) Resolve(
        string code, IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> recipes)
    {
        for (string candidate = code.Trim(); candidate.Length > 0; candidate = UniFormat.ParentOf(candidate))
        {
            if (recipes.TryGetValue(candidate, out IReadOnlyList<RecipeItem>? found) && found.Count > 0)
            {
                return (candidate, found);
            }
        }

        // No level matched, so the code is null and the items are empty.
        return (null, Array.Empty<RecipeItem>());
    }

    /// <summary>
    /// Example: Volume base, factor 20.8, volume 2 gives 41.6. Any base without a case, such as
    /// PercentOfMaterial, returns the factor itself, so percent items carry the percentage rather
    /// than a quantity.
    /// </summary>
    public static decimal Quantity(RecipeBase b, decimal factor, Measures m) => b switch
    {
        RecipeBase.Volume => m.Volume * factor,
        RecipeBase.SideArea => m.SideArea * factor,
        RecipeBase.Area => m.Area * factor,
        RecipeBase.Length => m.Length * factor,
        RecipeBase.Count => m.Count * factor,
        RecipeBase.Opening => m.Opening * factor,
        _ => factor
    };

    /// <summary>
    /// Parse compares against these labels, so they must stay distinct. The fallback covers
    /// PercentOfMaterial and any other value.
    /// </summary>
    public static string Label(RecipeBase b) => b switch
    {
        RecipeBase.Volume => "ปริมาตร",
        RecipeBase.SideArea => "ผิวไม้แบบ",
        RecipeBase.Opening => "ช่องเปิด",
        RecipeBase.Area => "พื้นที่",
        RecipeBase.Length => "ความยาว",
        RecipeBase.Count => "จำนวนชิ้น",
        _ => "% ของค่าวัสดุ"
    };

    /// <summary>
    /// SideArea, Area and Opening all measure in m², which ForUnit relies on when it keeps a
    /// current m² base.
    /// </summary>
    public static string BaseUnit(RecipeBase b) => b switch
    {
        RecipeBase.Volume => "m³",
        RecipeBase.SideArea or RecipeBase.Area or RecipeBase.Opening => "m²",
        RecipeBase.Length => "m",
        RecipeBase.Count => "ชิ้น",
        _ => "%"
    };

    /// <summary>
    /// Checks the extra SideArea alias first, then matches either the label or the enum name, both
    /// trimmed and case-sensitive. Casting to nullable makes FirstOrDefault return null on no match
    /// instead of the first enum value.
    /// </summary>
    public static RecipeBase? Parse(string label) =>
        label.Trim() == "ผิวด้านข้าง"
            ? RecipeBase.SideArea
            : Enum.GetValues<RecipeBase>().Cast<RecipeBase?>().FirstOrDefault(b =>
                Label(b!.Value) == label.Trim() || b.ToString() == label.Trim());

    /// <summary>
    /// Places the item at from just before or after the item originally at to. The target is looked
    /// up again after removal, so the index shift is handled. Example: [A,B,C,D], from 0, to 2,
    /// after gives [B,C,A,D]. IndexOf uses record equality and finds the first equal item.
    /// </summary>
    public static IReadOnlyList<RecipeItem> Move(IReadOnlyList<RecipeItem> items, int from, int to,
        bool after)
    {
        // Equal or out-of-range indices return the same instance, which lets callers detect "no
        // change" by reference.
        if (from == to || from < 0 || to < 0 || from >= items.Count || to >= items.Count)
        {
            return items;
        }

        var list = items.ToList();
        RecipeItem moved = list[from];
        list.RemoveAt(from);
        int position = list.IndexOf(items[to]) + (after ? 1 : 0);
        list.Insert(position, moved);
        // Example: [A,B,C], from 1, to 0, after rebuilds [A,B,C], so the original instance is
        // returned.
        return list.SequenceEqual(items) ? items : list;
    }

    /// <summary>
    /// Inserts a copy directly after index with a fresh Id "i{n}". n starts at count + 1 and rises
    /// past any taken Id; for example, with 3 items and "i4" already used, the copy gets "i5". The
    /// copy is never Main. An invalid index throws from the list indexer.
    /// </summary>
    public static IReadOnlyList<RecipeItem> Duplicate(IReadOnlyList<RecipeItem> items, int index)
    {
        int n = items.Count + 1;
        while (items.Any(i => i.Id == $"i{n}")) n++;
        var list = items.ToList();
        list.Insert(index + 1, items[index] with { Id = $"i{n}", Main = false });
        return list;
    }

    /// <summary>
    /// Zero or negative means no rounding, 1 means round up to whole units, and any other step is
    /// shown with separators, for example 1000 as "1,000" and 0.25 as "0.25".
    /// </summary>
    public static string RoundLabel(decimal step) => step <= 0 ? "ไม่ปัด" : step == 1 ? "ปัดขึ้น"
        : "ปัดขึ้นทีละ " + step.ToString("#,##0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Steps offered for RecipeItem.RoundUp; 0 turns rounding off.
    /// </summary>
    public static IReadOnlyList<decimal> RoundSteps { get; } =
    [
        0, 0.25m, 0.5m, 1, 10, 100, 1000
    ];

    /// <summary>
    /// Takes the cost's code, trimmed unit and name, and clears Wbs. Base changes only when ForUnit
    /// recognises the unit; Factor and the other fields are kept.
    /// </summary>
    public static RecipeItem WithCost(RecipeItem item, CostItem cost)
    {
        RecipeBase unit = ForUnit(cost.Unit, item.Base)?.Item1 ?? item.Base;
        return item with
        {
            CostCode = cost.Code, Base = unit, Unit = cost.Unit.Trim(), Name = cost.Name,
            Wbs = string.Empty
        };
    }

    /// <summary>
    /// Normalises the unit first. m³ always means Volume. m² keeps SideArea or Opening and
    /// otherwise becomes Area. kg keeps the current base, because weight follows whatever measure
    /// the factor multiplies. A trailing parenthesised note is stripped only for the length and
    /// count checks, so "ชิ้น (x)" maps to Count with "ชิ้น". An unknown unit gives null and the
    /// caller keeps its base.
    /// </summary>
    public static (RecipeBase Base, string Unit)? ForUnit(string costUnit, RecipeBase current)
    {
        string raw = Units.Normalize(costUnit);
        string u = Regex.Replace(raw, @"\(.*\)$", string.Empty).Trim();
        return raw switch
        {
            "m³" => (RecipeBase.Volume, "m³"),
            "m²" => (current is RecipeBase.SideArea or RecipeBase.Opening ? current : RecipeBase.Area, "m²"),
            "kg" => (current, "kg"),
            _ when u is "m" or "m." or "ม." or "เมตร" => (RecipeBase.Length, "m"),
            _ when CountUnits.Contains(u) => (RecipeBase.Count, u),
            _ => null
        };
    }
    /// <summary>
    /// Unit words that ForUnit treats as counted pieces; a unit matches only if it equals one
    /// exactly after the note is stripped and trimmed.
    /// </summary>
    private static readonly string[] CountUnits =
    [
        "ชิ้น", "ชุด", "ต้น", "ฐาน", "แผ่น", "ก้อน", "ตัว", "อัน", "บาน", "จุด", "ท่อน", "หลัง"
    ];

    /// <summary>
    /// The first seven characters are treated as a MasterFormat section. Codes that are too short
    /// or invalid give an empty string, and a level-3 section is replaced by its parent.
    /// </summary>
    public static string SectionOf(string costCode)
    {
        if (costCode.Length < 7 || !MasterFormat.IsValid(costCode[..7]))
        {
            return string.Empty;
        }

        string section = costCode[..7];
        return MasterFormat.Level(section) == 3 ? MasterFormat.Parent(section) : section;
    }

    /// <summary>
    /// Custom items evaluate their formula with variable names matched case-insensitively. NaN or
    /// an infinite result becomes 0, and a finite result is rounded to six places away from zero. A
    /// FormulaException yields null, which Calc reports as a line with no quantity.
    /// </summary>
    public static decimal? QuantityOf(RecipeItem item, Measures m, IReadOnlyDictionary<string, double> values)
    {
        if (!item.Custom)
        {
            return Quantity(item.Base, item.Factor, m);
        }

        try
        {
            double result = Obtalix.Core.Estimate.Quantity.Formula.Parse(item.Formula)
                .Evaluate(new Dictionary<string, double>(values, StringComparer.OrdinalIgnoreCase));
            return double.IsFinite(result) ? decimal.Round((decimal)result, 6, MidpointRounding.AwayFromZero) : 0;
        }
        catch (FormulaException)
        {
            return null;
        }
    }

    /// <summary>
    /// Converts a raw quantity into purchase units. Without a cost item, the quantity stays in the
    /// item's unit with per 1. Example: raw 41.6 kg, per 10 and waste 7% with RoundUp 1 gives 4.16,
    /// then 4.4512, returning quantity 5, waste 0 and raw 4.16.
    /// </summary>
    public static (decimal Qty, string Purchase, decimal Per, decimal Waste, decimal Raw) Buying(
        decimal raw, RecipeItem item, CostItem? cost)
    {
        if (cost is null)
        {
            return Rounded(raw, item.Unit, 1);
        }

        // A positive Per set on the item wins; otherwise UnitFactor.Guess estimates one, and no
        // guess falls back to 1.
        decimal per = item.Per > 0
            ? item.Per
            : UnitFactor.Guess(Units.Normalize(item.Unit), cost.Unit, cost.Name) ?? 1;
        // A per that is zero or negative leaves raw undivided but is still returned as the per
        // value.
        return Rounded(per > 0 ? raw / per : raw, cost.Unit, per);

        (decimal Qty, string Purchase, decimal Per, decimal Waste, decimal Raw) Rounded(
            decimal q, string unit, decimal p)
        {
            // Without rounding, waste is returned separately so the money calculation can apply
            // it. With rounding, waste is folded into the rounded quantity and 0 is returned so it
            // is not applied twice.
            q = decimal.Round(q, 6, MidpointRounding.AwayFromZero);
            if (item.RoundUp <= 0)
            {
                return (q, unit, p, item.WastePct, q);
            }

            return (Up(q * (1 + item.WastePct / 100m), item.RoundUp), unit, p, 0, q);
        }
    }

    /// <summary>
    /// Rounds to six places before and after dividing, so a value such as 2.0000000001 rounds up to
    /// 2 rather than 3. Examples: Up(4.4512, 1) gives 5 and Up(12, 10) gives 20. A step of zero or
    /// less returns the rounded quantity.
    /// </summary>
    public static decimal Up(decimal q, decimal step)
    {
        q = decimal.Round(q, 6, MidpointRounding.AwayFromZero);
        return step <= 0 ? q : Math.Ceiling(decimal.Round(q / step, 6, MidpointRounding.AwayFromZero)) * step;
    }

    /// <summary>
    /// Produces the raw quantity, the purchase quantity, the displayed calculation steps and the
    /// money for one item. The optional written text replaces the first step's left-hand side.
    /// </summary>
    public static LineCalc Calc(RecipeItem item, CostItem? cost, Measures m, IReadOnlyDictionary<string, double> values,
        string? written = null)
    {
        // Invariant formatting with thousands separators and up to four decimals, so the shown
        // steps do not depend on the machine's culture.
        string N(decimal v) => v.ToString("#,##0.####", CultureInfo.InvariantCulture);
        decimal? qty = QuantityOf(item, m, values);
        string unit = Units.Thai(item.Unit);
        // A formula that failed to parse or evaluate gives a zero line with a null quantity and no
        // steps.
        if (qty is not decimal v)
        {
            return new LineCalc(null, item.Unit, 0, cost?.Unit ?? item.Unit, 1, item.WastePct,
                Array.Empty<string>(), new(0, 0));
        }

        var shown = new List<string> { $"{written ?? (item.Custom ? item.Formula.Trim() : Label(item.Base) + " × " + N(item.Factor))} = {N(v)} {unit}" };

        // Raw here is the quantity after the per division but before waste, which the division and
        // waste steps display.
        var (q, purchase, per, waste, raw) = Buying(qty ?? 0m, item, cost);
        if (per != 1)
        {
            shown.Add($"÷ {N(per)} {unit}/{purchase} = {N(raw)}");
        }

        // Waste and rounding steps appear only when rounding is on; otherwise waste stays in the
        // money and is not part of the quantity shown.
        if (item.RoundUp > 0)
        {
            if (item.WastePct > 0)
            {
                // Rounded to four places for display only; the purchase quantity comes from
                // Buying's own arithmetic.
                shown.Add("เผื่อ " + N(item.WastePct) + "% = " + N(decimal.Round(raw * (1 + item.WastePct / 100), 4, MidpointRounding.AwayFromZero)));
            }

            shown.Add($"{RoundLabel(item.RoundUp)} = {N(q)} {purchase}");
        }

        // Without a cost item the line has zero money. Otherwise, waste here is already 0 when
        // rounding folded it into q.
        LineMoney money = cost is null ? new LineMoney(0, 0) : LineMoney.Of(q, cost.MatRate, cost.LabRate, waste);
        return new LineCalc(qty, item.Unit, q, purchase, per, waste, shown, money);
    }

    /// <summary>
    /// Copies the values case-insensitively and sets PRIMARY to the measure matching kind. A null
    /// or unmatched kind falls back to Volume, and any existing PRIMARY entry is overwritten.
    /// </summary>
    public static IReadOnlyDictionary<string, double> WithPrimary(IReadOnlyDictionary<string, double> values,
        Measures m, QuantityKind? kind)
    {
        var map = new Dictionary<string, double>(values, StringComparer.OrdinalIgnoreCase);
        map[PrimaryVariable] = (double)(kind switch
        {
            QuantityKind.Length => m.Length,
            QuantityKind.Area => m.Area,
            QuantityKind.Formwork => m.SideArea,
            QuantityKind.Opening => m.Opening,
            QuantityKind.Count => m.Count,
            _ => m.Volume
        });
        return map;
    }

    /// <summary>
    /// Only custom items have a formula to check; for any other item the result is null.
    /// </summary>
    public static string? CheckFormula(RecipeItem item, ScanCategory category, IReadOnlyList<QuantityRule> rules) =>
        item.Custom ? CheckFormula(item.Formula, category, rules) : null;

    /// <summary>
    /// Allowed names are the category's raw variables, the variables of every rule in that category
    /// whether active or not, and PRIMARY. The result is whatever Formula.Check returns.
    /// </summary>
    public static string? CheckFormula(string formula, ScanCategory category, IReadOnlyList<QuantityRule> rules) =>
        Obtalix.Core.Estimate.Quantity.Formula.Check(formula,
        QuantityRules.RawVariables(category).Select(v => v.Name).Concat(rules.Where(r => r.Category == category)
            .Select(r => r.Variable)).Append(PrimaryVariable));
    /// <summary>
    /// For a non-custom item, builds "VARIABLE * factor" from the first active rule for this
    /// category whose kind matches the item's base. Without such a rule it uses COUNT for Count
    /// bases and PRIMARY otherwise; for example, Volume with factor 20.8 gives "PRIMARY * 20.8".
    /// </summary>
    public static string FormulaOf(RecipeItem item, ScanCategory category, IReadOnlyList<QuantityRule> rules)
    {
        if (item.Custom)
        {
            return item.Formula.Trim();
        }

        // When no entry matches, FirstOrDefault returns a default tuple whose Rule is null, which
        // triggers the fallback variable.
        string variable = Uses(item.Base, rules).FirstOrDefault(u => u.Category == category).Rule?.Variable
                          ?? (item.Base == RecipeBase.Count ? "COUNT" : PrimaryVariable);

        return variable + " * " + item.Factor.ToString("0.####", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// PercentOfMaterial has no measure behind it, so it, like any base without a case, maps to
    /// null.
    /// </summary>
    public static QuantityKind? KindOf(RecipeBase b) => b switch
    {
        RecipeBase.Volume => QuantityKind.Volume,
        RecipeBase.SideArea => QuantityKind.Formwork,
        RecipeBase.Area => QuantityKind.Area,
        RecipeBase.Length => QuantityKind.Length,
        RecipeBase.Count => QuantityKind.Count,
        RecipeBase.Opening => QuantityKind.Opening,
        _ => null
    };

    /// <summary>
    /// Returns one entry for each category in ScanCategories.All, paired with the first active rule
    /// of the matching kind or null. A base with no kind gives an empty list.
    /// </summary>
    public static IReadOnlyList<(ScanCategory Category, QuantityRule? Rule)> Uses(RecipeBase b, IReadOnlyList<QuantityRule> rules)
    {
        if (KindOf(b) is not QuantityKind kind)
        {
            return new List<(ScanCategory, QuantityRule?)>();
        }

        return ScanCategories.All.Select(c => (c.Key,
                rules.FirstOrDefault(r => r.Category == c.Key && r.IsActive && r.Kind == kind)))
            .ToList();
    }

    /// <summary>
    /// Labels for the three sample dimensions a, b and c, in the order SampleRaw uses them as x, y
    /// and z. A null third label means only two dimensions matter. A Run with an area gets a
    /// perimeter label because SampleRaw computes AREA as x × z.
    /// </summary>
    public static (string, string, string?) SampleLabels(ScanCategory category) =>
        ScanCategories.Of(category) is ScanCategoryInfo info
            ? info.Shape switch
            {
                ScanShape.Run when info.Area => ("ยาว", "ขนาด", "เส้นรอบรูป"),
                ScanShape.Run or ScanShape.Line => ("ยาว", "ขนาด", null),
                ScanShape.Surface => ("กว้าง", "ยาว", null),
                ScanShape.Piece => ("กว้าง", "สูง", null),
                _ => OwnLabels(category)
            }
            : OwnLabels(category);

    /// <summary>
    /// The order must match OwnRaw; for example, for Walls x is length, y is height and z is
    /// thickness.
    /// </summary>
    private static (string, string, string?) OwnLabels(ScanCategory category) => category switch
    {
        ScanCategory.Walls => ("ยาว", "สูง", "หนา"),
        ScanCategory.Floors or ScanCategory.StructuralFoundation => ("กว้าง", "ยาว", "หนา"),
        ScanCategory.StructuralColumns => ("กว้าง", "ลึก", "สูง"),
        ScanCategory.StructuralFraming => ("กว้าง", "ลึก", "ยาว"),
        _ => ("กว้าง", "สูง", null)
    };

    /// <summary>
    /// Starts from the raw sample values, evaluates the rules with QuantityTakeoff.Evaluate, whose
    /// results are keyed by rule code, and stores each result under its rule's variable name. A
    /// rule variable overwrites a raw value of the same name.
    /// </summary>
    public static IReadOnlyDictionary<string, double> SampleValues(ScanCategory category,
        decimal a, decimal b, decimal c, IReadOnlyList<QuantityRule> rules)
    {
        Dictionary<string, double> raw = SampleRaw(category, a, b, c);
        var evaluated = new Dictionary<string, double>(raw, StringComparer.OrdinalIgnoreCase);
        IReadOnlyDictionary<string, double> byCode = QuantityTakeoff.Evaluate(category, raw, rules);
        foreach (QuantityRule rule in rules.Where(r => r.Category == category && byCode.ContainsKey(r.Code)))
        {
            evaluated[rule.Variable] = byCode[rule.Code];
        }
        return evaluated;
    }

    /// <summary>
    /// Each measure comes from the category's first active rule of that kind, rounded to six
    /// places, or 0 when there is no rule or no result. Count is fixed at 1 to match COUNT in
    /// SampleRaw.
    /// </summary>
    public static Measures Sample(ScanCategory category, decimal a, decimal b, decimal c,
        IReadOnlyList<QuantityRule> rules)
    {
        Dictionary<string, double> raw = SampleRaw(category, a, b, c);
        IReadOnlyDictionary<string, double> evaluated = QuantityTakeoff.Evaluate(category, raw, rules);
        decimal Val(RecipeBase kind)
        {
            QuantityRule? rule = Uses(kind, rules).FirstOrDefault(u => u.Category == category).Rule;
            return rule is not null && evaluated.TryGetValue(rule.Code, out double item)
                ? decimal.Round((decimal)item, 6, MidpointRounding.AwayFromZero)
                : 0;
        }
        return new Measures(Val(RecipeBase.Volume), Val(RecipeBase.SideArea), Val(RecipeBase.Area),
            Val(RecipeBase.Length), 1, Val(RecipeBase.Opening));
    }

    /// <summary>
    /// Maps the dimensions by scan shape. Example: a Surface of 4 by 5 gives AREA 20 and PERIMETER
    /// 18, and a Run gives LENGTH x, SIZE y and AREA x × z.
    /// </summary>
    private static Dictionary<string, double> SampleRaw(ScanCategory category, decimal a, decimal b, decimal c)
    {
        double x = (double)a, y = (double)b, z = (double)c;
        Dictionary<string, double> map = ScanCategories.Of(category).Shape switch
        {
            ScanShape.Run or ScanShape.Line => new Dictionary<string, double>
            {
                ["LENGTH"] = x, ["SIZE"] = y, ["AREA"] = x * z
            },
            ScanShape.Surface => new Dictionary<string, double>
            {
                ["AREA"] = x * y, ["PERIMETER"] = 2 * (x + y)
            },
            ScanShape.Piece => new Dictionary<string, double>
            {
                ["WIDTH"] = x, ["HEIGHT"] = y
            },
            _ => OwnRaw(category, x, y, z)
        };
        // Set after the shape mapping so every sample counts as exactly one element.
        map["COUNT"] = 1;
        return map;
    }

    /// <summary>
    /// Example: Walls 5, 3 and 0.1 give AREA 15 and VOLUME 1.5. Columns 0.2, 0.3 and 3 give VOLUME
    /// 0.18.
    /// </summary>
    private static Dictionary<string, double> OwnRaw(ScanCategory category, double x, double y, double z) => category switch
    {
        ScanCategory.Walls => new Dictionary<string, double>
        {
            ["LENGTH"] = x, ["HEIGHT"] = y, ["THICKNESS"] = z, ["AREA"] = x * y, ["VOLUME"] = x * y * z
        },
        ScanCategory.Floors => new Dictionary<string, double>
        {
            ["AREA"] = x * y, ["PERIMETER"] = 2 * (x + y), ["THICKNESS"] = z, ["VOLUME"] = x * y * z
        },
        ScanCategory.StructuralFoundation => new Dictionary<string, double>
        {
            ["WIDTH"] = x, ["LENGTH"] = y, ["THICKNESS"] = z, ["VOLUME"] = x * y * z
        },
        ScanCategory.StructuralColumns or ScanCategory.StructuralFraming => new Dictionary<string, double>
        {
            ["WIDTH"] = x, ["DEPTH"] = y, ["LENGTH"] = z, ["VOLUME"] = x * y * z
        },
        _ => new Dictionary<string, double> { ["WIDTH"] = x, ["HEIGHT"] = y }
    };

    /// <summary>
    /// Default options write the property names as declared, and FromJson reads them back
    /// case-sensitively with the same options.
    /// </summary>
    public static string ToJson(IReadOnlyList<RecipeItem> items) => JsonSerializer.Serialize(items, Json);

    /// <summary>
    /// JSON "null" gives an empty list; malformed JSON throws JsonException.
    /// </summary>
    public static IReadOnlyList<RecipeItem> FromJson(string json)
        => JsonSerializer.Deserialize<List<RecipeItem>>(json, Json) ?? new List<RecipeItem>();

    private static readonly JsonSerializerOptions Json = new();

    /// <summary>
    /// A second table that uses the generic Column layout for B10 and A40, kept apart from
    /// Defaults. Each Column call receives a heading code and three codes for concrete, rebar and
    /// formwork.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> FirstDefaults = new Dictionary<string, IReadOnlyList<RecipeItem>>(StringComparer.Ordinal)
    {
        ["B10"] = Column("01020100", "01020103", "01020101", "01020102"),
        ["A40"] = Column("01010600", "01010604", "01010601", "01010603")
    };
}
