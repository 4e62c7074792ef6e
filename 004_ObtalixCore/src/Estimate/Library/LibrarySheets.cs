/*
 * Converts the estimate library's WBS codes, cost items, assembly codes, assembly-to-WBS links and
 * material recipes to and from plain row tables for Excel sheets. Each writer emits a header row
 * from a shared header list and then one row per item. Each reader finds that header with
 * FindHeader, reads cells by column name through Get, and returns accepted items plus per-row
 * issue messages in a SheetImport. Because cells are looked up by name, readers tolerate
 * reordered, missing or extra columns. Readers also accept the writers' own formats (yes/retired
 * words, yyyy-MM-dd dates, joined WBS lists), so an exported sheet can be read back.
 */
using System.Globalization;

namespace Obtalix.Core.Estimate.Library;

/// <summary>แปลงคลัง (WBS · Cost · รหัสงาน · สูตรวัสดุ) เป็นตารางสำหรับชีต Excel และอ่านชีตกลับ — ไม่เปิด Excel เอง.
/// หัวชีต Cost: รหัสสินค้า | บาร์โค้ด | แบรนด์ | ชื่อสินค้า | หน่วย | ราคาวัสดุ | ค่าแรง | หมายเหตุ |
/// วันที่อัปเดตราคา | ร้านค้า | สต๊อก | รูปภาพ | คำอธิบาย | WBS | ใช้งาน</summary>
public static class LibrarySheets
{
    /// <summary>
    /// Readers recognise only these exact names after trimming, so renaming one here changes which
    /// sheet column is read; WbsWidths holds one width for each of these five names.
    /// </summary>
    public static IReadOnlyList<string> WbsHeader { get; } = ["รหัส", "ชื่อหมวด", "หน่วยหลัก", "สี", "ใช้งาน"];

    public static IReadOnlyList<string> CostHeader { get; } = ["รหัสสินค้า", "บาร์โค้ด", "แบรนด์", "ชื่อสินค้า", "หน่วย",
        "ราคาวัสดุ", "ค่าแรง", "หมายเหตุ", "วันที่อัปเดตราคา", "ร้านค้า", "สต๊อก", "รูปภาพ", "คำอธิบาย", "WBS", "ใช้งาน"];

    /// <summary>ชื่อหัวที่ CSV เดิม/โปรแกรมอื่นเคยใช้ → ชื่อในชีต Cost (รหัส / ชื่อสินค้า / ค่าวัสดุ / ยี่ห้อ / วันที่ราคา)</summary>
    private static readonly Dictionary<string, string> CostAliases = new(StringComparer.Ordinal)
    {
        ["รหัส"] = "รหัสสินค้า",
        ["รายการ"] = "ชื่อสินค้า",
        ["ค่าวัสดุ"] = "ราคาวัสดุ",
        ["วันที่ราคา"] = "วันที่อัปเดตราคา",
        ["ผู้ขาย"] = "ร้านค้า",
        ["ยี่ห้อ"] = "แบรนด์",
        ["สต็อก"] = "สต๊อก",
    };

    /// <summary>ความกว้างคอลัมน์ (อักขระ) ให้ Excel</summary>
    public static IReadOnlyList<double> WbsWidths { get; } = [12, 60, 12, 10, 8];
    /// <summary>
    /// Fifteen widths, one for each CostHeader name in the same order.
    /// </summary>
    public static IReadOnlyList<double> CostWidths { get; } = [20, 14, 20, 70, 12, 12, 12, 24, 14, 24, 8, 10, 40, 30, 8];

    // ----- Write -----

    public static IReadOnlyList<IReadOnlyList<object>> WbsTable(IEnumerable<WbsCode> items)
    {
        // The first row is the header itself, boxed to object so that header and data rows share
        // one row type.
        var rows = new List<IReadOnlyList<object>> { WbsHeader.Cast<object>().ToList() };
        // Active is written as "ใช่" or "เลิกใช้"; Active() reads the second back as false because
        // it contains "เลิก".
        rows.AddRange(items.Select(w => (IReadOnlyList<object>)
        [
            w.Code, w.Name, w.Unit, w.Color, w.Active ? "ใช่" : "เลิกใช้",
        ]));
        return rows;
    }

    public static IReadOnlyList<IReadOnlyList<object>> CostTable(IEnumerable<CostItem> items)
    {
        var rows = new List<IReadOnlyList<object>> { CostHeader.Cast<object>().ToList() };
        // PriceDate is written as yyyy-MM-dd in the invariant culture, the first format Date()
        // tries, and WBS codes are joined with ", ", which ReadCosts splits on comma and space, so
        // an exported sheet reads back; the two blank cells keep the row aligned with CostHeader.
        rows.AddRange(items.Select(c => (IReadOnlyList<object>)
        [
            c.Code, c.Barcode, c.Brand, c.Name, c.Unit, c.MatRate, c.LabRate, c.Remark,
            c.PriceDate?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? string.Empty, c.Shop,
            string.Empty, string.Empty, // สต๊อก · รูปภาพ (ยังไม่มีในแอป)
            c.Description, string.Join(", ", c.Wbs), c.Active ? "ใช่" : "เลิกใช้",
        ]));
        return rows;
    }

    // ----- Read -----

    public static SheetImport<WbsCode> ReadWbs(IReadOnlyList<IReadOnlyList<string>> table)
    {
        // The code and name columns are required; any other missing column makes Get return empty
        // text, so a sheet without ใช้งาน imports every row as active.
        var (header, headerRow) = FindHeader(table, WbsHeader, ["รหัส", "ชื่อหมวด"]);
        if (header is null || headerRow < 0)
            return new SheetImport<WbsCode>([], ["ไม่พบหัวตาราง — ต้องมีคอลัมน์ \"รหัส\" และ \"ชื่อหมวด\""]);

        var items = new List<WbsCode>();
        var issues = new List<string>();
        for (int r = headerRow + 1; r < table.Count; r++)
        {
            var code = Get(table[r], header, "รหัส");
            // Rows blank in both key columns are skipped without an issue, so trailing empty rows
            // are harmless.
            if (code.Length == 0 && Get(table[r], header, "ชื่อหมวด").Length == 0) continue;
            // One to seven ASCII digits are left-padded, e.g. a cell read as 1020 becomes
            // "00001020" before validation; codes containing other characters reach Wbs.IsValid
            // unchanged.
            if (code.Length is > 0 and < 8 && code.All(char.IsAsciiDigit)) code = code.PadLeft(8, '0');
            // A rejected code is reported with the 1-based sheet row (r + 1) and dropped, while
            // later rows are still read, so one bad row never aborts the import.
            if (!Wbs.IsValid(code))
                issues.Add($"แถว {r + 1}: รหัส \"{code}\" ไม่ใช่ตัวเลข 8 หลัก");
            else
                items.Add(new WbsCode(code, Get(table[r], header, "ชื่อหมวด"),
                    Get(table[r], header, "หน่วยหลัก"), Get(table[r], header, "สี"),
                    Active(Get(table[r], header, "ใช้งาน"))));
        }
        return new SheetImport<WbsCode>(items, issues);
    }

    /// <summary>อ่านชีต Cost — จับคู่รายการเดิมตามรหัสสินค้า; คอลัมน์ที่ไม่มีในชีตคงค่าเดิมไว้.
    /// แถวที่ไม่มีรหัสสินค้า → เตือน (รหัส 17 หลักออกให้ตอนบันทึกในหน้าต่าง Cost).</summary>
    public static SheetImport<CostItem> ReadCosts(IReadOnlyList<IReadOnlyList<string>> table,
        IReadOnlyList<CostItem> existing, string source)
    {
        // CostAliases lets older header names such as ยี่ห้อ stand in for CostHeader names, and
        // the required columns are checked after that mapping.
        var (header, headerRow) = FindHeader(table, CostHeader, ["รหัสสินค้า", "ชื่อสินค้า"], CostAliases);
        if (header is null)
            return new SheetImport<CostItem>([],
                ["ไม่พบหัวตาราง — ต้องมีคอลัมน์ \"รหัสสินค้า\" และ \"ชื่อสินค้า\" (หัวเดียวกับ CSV สินค้าของเว็บ)"]);

        // ToDictionary throws if existing holds two items with the same Code, so the existing list
        // must be unique by code.
        var existingMap = existing.ToDictionary(c => c.Code, StringComparer.Ordinal);
        var items = new List<CostItem>();
        var issues = new List<string>();
        for (int r = headerRow + 1; r < table.Count; r++)
        {
            // Keep takes the sheet cell whenever the column exists, even if it is empty, and
            // otherwise the existing value or empty text for a new item.
            string Cell(string name) => Get(table[r], header, name);
            string Keep(string column, string? kept) => InSheet(column) ? Cell(column) : kept ?? string.Empty;
            var code = Cell("รหัสสินค้า");
            var name = Cell("ชื่อสินค้า");
            if (code.Length == 0 && name.Length == 0) continue;
            // A row with a name but no code is reported and skipped, because this reader only
            // updates or adds items by code.
            if (code.Length == 0)
            {
                issues.Add($"แถว {r + 1}: ไม่มีรหัสสินค้า — รายการใหม่ให้เพิ่มในหน้าต่าง Cost (รหัส 17 หลักออกให้ตอนบันทึก)");
                continue;
            }
            existingMap.TryGetValue(code, out var kept);
            // A code not found in existing creates a new item, which needs a name; a known code
            // may leave the name blank and keep its old one.
            if (kept is null && name.Length == 0)
            {
                issues.Add($"แถว {r + 1} ({code}): รายการใหม่ต้องมีชื่อสินค้า");
                continue;
            }
            // ไม่มีคอลัมน์ = คงของเดิม (คอลัมน์ที่ไม่ได้ส่งออกจะไม่โดนล้าง)
            var mat = InSheet("ราคาวัสดุ") ? Money(Cell("ราคาวัสดุ")) : kept?.MatRate ?? 0;
            var lab = InSheet("ค่าแรง") ? Money(Cell("ค่าแรง")) : kept?.LabRate ?? 0;
            // Money returns null for text that is not a non-negative number, so a bad price in
            // either column rejects the row: "1,250.5" gives 1250.5, "-" gives 0, "abc" gives
            // null; an absent column keeps the old rate, or 0 for a new item.
            if (mat is null || lab is null)
            {
                issues.Add($"แถว {r + 1} ({code}): ราคาไม่ใช่ตัวเลข");
                continue;
            }
            // Without a WBS column the existing list is kept; with one, the cell replaces the list
            // entirely, so an empty cell clears it.
            var wbs = kept?.Wbs ?? [];
            if (InSheet("WBS"))
            {
                // Entries are split on comma, semicolon or space, trimmed and padded as in
                // ReadWbs, and the first entry Wbs.IsValid rejects discards the whole row.
                var list = Cell("WBS").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(w => w.Length < 8 && w.All(char.IsAsciiDigit) ? w.PadLeft(8, '0') : w).ToList();
                var bad = list.FirstOrDefault(w => !Wbs.IsValid(w));
                if (bad != null)
                {
                    issues.Add($"แถว {r + 1} ({code}): WBS \"{bad}\" ไม่ใช่ตัวเลข 8 หลัก");
                    continue;
                }
                wbs = list;
            }
            // Source is set to the import source only when the item is new or a rate differs;
            // kept! cannot be null there, because a null kept makes changed true.
            var changed = kept is null || kept.MatRate != mat || kept.LabRate != lab;
            // A non-empty sheet name wins and a blank one keeps the old name; a code repeated
            // within the sheet yields one item per row.
            items.Add(new CostItem(code,
                InSheet("ชื่อสินค้า") && name.Length > 0 ? name : kept?.Name ?? name,
                Keep("หน่วย", kept?.Unit), mat.Value, lab.Value,
                InSheet("วันที่อัปเดตราคา") ? Date(Cell("วันที่อัปเดตราคา")) : kept?.PriceDate,
                Keep("ร้านค้า", kept?.Shop), Keep("แบรนด์", kept?.Brand), Keep("หมายเหตุ", kept?.Remark), wbs,
                changed ? source : kept!.Source,
                InSheet("ใช้งาน") ? Active(Cell("ใช้งาน")) : kept?.Active ?? true,
                Keep("บาร์โค้ด", kept?.Barcode), Keep("คำอธิบาย", kept?.Description)));
        }
        return new SheetImport<CostItem>(items, issues);

        // A local function declared after the return; it captures header, which is non-null once
        // the early return has been passed.
        bool InSheet(string name) => header.ContainsKey(name);
    }

    // ----- Assembly coding sheet -----

    public static IReadOnlyList<string> AssemblyCodeHeader { get; } =
        ["รหัส", "ชื่องาน", "ชื่ออังกฤษ", "หน่วย", "กลุ่มย่อย", "สเปก/มาตรฐาน", "กก./ม.", "ใช้งาน"];
    public static IReadOnlyList<double> AssemblyCodeWidths { get; } = [10, 56, 36, 10, 28, 28, 9, 8];

    public static IReadOnlyList<IReadOnlyList<object>> AssemblyCodeTable(IEnumerable<UniFormatCode> codes)
    {
        var rows = new List<IReadOnlyList<object>> { AssemblyCodeHeader.Cast<object>().ToList() };
        rows.AddRange(codes.Select(c => (IReadOnlyList<object>)
            [c.Code, c.NameTh, c.NameEn, c.Unit, c.Group, c.Spec, (object?)c.Kg, c.Active ? "ใช้" : "เลิกใช้"]));
        return rows;
    }

    public static SheetImport<UniFormatCode> ReadAssemblyCodes(IReadOnlyList<IReadOnlyList<string>> table)
    {
        var (header, headerRow) = FindHeader(table, AssemblyCodeHeader, ["รหัส", "ชื่องาน"]);
        if (header is null)
            return new SheetImport<UniFormatCode>([], ["ไม่พบหัวตาราง — ต้องมีคอลัมน์ \"รหัส\" และ \"ชื่องาน\""]);

        var items = new List<UniFormatCode>();
        var issues = new List<string>();
        for (int r = headerRow + 1; r < table.Count; r++)
        {
            var code = Get(table[r], header, "รหัส");
            if (code.Length == 0 && Get(table[r], header, "ชื่องาน").Length == 0) continue;
            // A level of 0 from UniFormat.LevelOf rejects the row; the stored parent and level are
            // both derived from the code itself.
            var lvl = UniFormat.LevelOf(code);
            if (lvl == 0) { issues.Add($"แถว {r + 1}: รหัส \"{code}\" ไม่ใช่รูป C · C10 · C1001 · C1001001"); continue; }
            // For the kg column a blank cell gives null, while "-" gives 0 and non-numeric text
            // gives null through Money.
            items.Add(new UniFormatCode(code, UniFormat.ParentOf(code), lvl,
                Get(table[r], header, "ชื่องาน"), Get(table[r], header, "ชื่ออังกฤษ"),
                Get(table[r], header, "หน่วย"), Active(Get(table[r], header, "ใช้งาน")),
                Get(table[r], header, "กลุ่มย่อย"), Get(table[r], header, "สเปก/มาตรฐาน"),
                Get(table[r], header, "กก./ม.") is { Length: > 0 } kg ? Money(kg) : null));
        }
        return new SheetImport<UniFormatCode>(items, issues);
    }

    // ----- Assembly links (UniFormat → chain WBS) -----

    public static IReadOnlyList<string> UniFormatHeader { get; } = ["รหัส", "ชื่องาน", "ชั้น", "WBS"];
    public static IReadOnlyList<double> UniFormatWidths { get; } = [12, 60, 8, 40];

    public static IReadOnlyList<IReadOnlyList<object>> UniFormatTable(
        IReadOnlyList<UniFormatCode> catalog, IReadOnlyDictionary<string, IReadOnlyList<string>> links)
    {
        var rows = new List<IReadOnlyList<object>> { UniFormatHeader.Cast<object>().ToList() };
        // Only catalog entries at level 2 or deeper are exported, the same set ReadUniFormatWbs
        // accepts; linked WBS codes are joined with "; ".
        rows.AddRange(catalog.Where(c => c.Level >= 2).Select(c => (IReadOnlyList<object>)
            [c.Code, c.NameTh, c.Level, links.TryGetValue(c.Code, out var w) ? string.Join("; ", w) : string.Empty]));
        return rows;
    }

    public static SheetImport<(string Code, IReadOnlyList<string> Wbs)> ReadUniFormatWbs(
        IReadOnlyList<IReadOnlyList<string>> table, IReadOnlyList<UniFormatCode> catalog, IReadOnlyList<WbsCode> wbs)
    {
        var (header, headerRow) = FindHeader(table, UniFormatHeader, ["รหัส", "WBS"]);
        if (header is null)
            return new SheetImport<(string, IReadOnlyList<string>)>([], ["ไม่พบหัวตาราง — ต้องมีคอลัมน์ \"รหัส\" และ \"WBS\""]);

        // codes holds the accepted assembly codes at level 2 or deeper, and known holds every WBS
        // code in the library, active or retired.
        var codes = catalog.Where(c => c.Level >= 2).Select(c => c.Code).ToHashSet(StringComparer.Ordinal);
        var known = wbs.Select(w => w.Code).ToHashSet(StringComparer.Ordinal);
        var items = new List<(string, IReadOnlyList<string>)>();
        var issues = new List<string>();
        for (int r = headerRow + 1; r < table.Count; r++)
        {
            var code = Get(table[r], header, "รหัส");
            // A row with a blank code is skipped silently, even if its WBS cell is filled.
            if (code.Length == 0) continue;
            if (!codes.Contains(code)) { issues.Add($"แถว {r + 1}: ไม่มีรหัส \"{code}\" ใน Thai UniFormat (ชั้น 2–3)"); continue; }
            // Get has already trimmed the cell and space is a separator, so entries need no
            // TrimEntries; short digit codes are padded before lookup, and an empty cell gives an
            // empty list that is still added.
            var list = Get(table[r], header, "WBS").Split([';', ',', ' '], StringSplitOptions.RemoveEmptyEntries)
                .Select(w => w.Length < 8 && w.All(char.IsAsciiDigit) ? w.PadLeft(8, '0') : w).ToList();
            var missing = list.Where(w => !known.Contains(w)).ToList();
            // Any WBS code not in the library rejects the whole row, and every missing code is
            // listed.
            if (missing.Count > 0) { issues.Add($"แถว {r + 1}: {code} — ไม่มี WBS {string.Join(", ", missing)} ในคลัง"); continue; }
            items.Add((code, list));
        }
        return new SheetImport<(string, IReadOnlyList<string>)>(items, issues);
    }

    // ----- Recipes (สูตรวัสดุ) -----

    public static IReadOnlyList<string> RecipeHeader { get; } =
        ["รหัส", "รหัสรายการ", "ลำดับ", "รายการ", "ใช้", "ฐาน", "ตัวคูณ", "สูตรเอง", "หน่วย", "รหัสสินค้า Cost", "ต่อหน่วยซื้อ", "เผื่อ %", "ปัดขึ้น", "หมายเหตุ", "WBS", "หลัก"];

    public static IReadOnlyList<double> RecipeWidths { get; } = [12, 16, 8, 34, 6, 14, 10, 22, 8, 20, 10, 8, 8, 24, 12, 6];

    public static IReadOnlyList<IReadOnlyList<object>> RecipeTable(IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> recipes)
    {
        // Products are written in ordinal key order, and each recipe's lines are numbered from 1
        // in list order; a RoundUp of 0 and a false Main are written as blanks.
        var rows = new List<IReadOnlyList<object>> { RecipeHeader.Cast<object>().ToList() };
        // เรียงตามรหัสผลิตภัณฑ์
        rows.AddRange(recipes.OrderBy(p => p.Key, StringComparer.Ordinal).SelectMany(p => p.Value.Select((i, n) => (IReadOnlyList<object>)
            [p.Key, Recipes.LineCode(p.Key, i.CostCode), n + 1, i.Name, i.On ? "ใช่" : "ไม่", Recipes.Label(i.Base), i.Factor, i.Formula,
             i.Unit, i.CostCode, i.Per, i.WastePct, i.RoundUp > 0 ? i.RoundUp : string.Empty, i.Remark, i.Wbs, i.Main ? "ใช่" : string.Empty])));
        return rows;
    }

    public static SheetImport<(string ProductCode, IReadOnlyList<RecipeItem> Items)> ReadRecipes(
        IReadOnlyList<IReadOnlyList<string>> table)
    {
        var (header, headerRow) = FindHeader(table, RecipeHeader, ["รหัส", "รายการ", "ฐาน"]);
        if (header is null)
            return new SheetImport<(string, IReadOnlyList<RecipeItem>)>([],
                ["ไม่พบหัวตาราง — ต้องมีคอลัมน์ \"รหัส\" \"รายการ\" และ \"ฐาน\""]);

        var rows = new List<(string Product, int Order, RecipeItem Item)>();
        var issues = new List<string>();
        for (int r = headerRow + 1; r < table.Count; r++)
        {
            string Cell(string name) => Get(table[r], header, name);
            // Unlike Money, Num does not strip commas, and blank or unparseable text gives 0
            // without an issue, so "1,5" reads as 0.
            decimal Num(string name) => decimal.TryParse(Cell(name), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0;

            var product = Cell("รหัส");
            if (product.Length == 0) continue;
            // A base that Recipes.Parse does not recognise rejects the row and quotes the cell
            // text.
            if (Recipes.Parse(Cell("ฐาน")) is not { } kind)
            { issues.Add($"แถว {r + 1}: {product} — ไม่รู้จักฐาน \"{Cell("ฐาน")}\""); continue; }
            var wbs = Cell("WBS");
            if (wbs.Length is > 0 and < 8 && wbs.All(char.IsAsciiDigit)) wbs = wbs.PadLeft(8, '0');
            // A missing or non-integer ลำดับ falls back to the 0-based table row r, so such lines
            // sort by sheet position; the item id is "i" followed by this order.
            var order = int.TryParse(Cell("ลำดับ"), out var n) ? n : r;
            // หลัก is true only for ใช่, 1 or yes; ใช้ is true unless it reads ไม่, no or 0, so
            // blank means in use; ปัดขึ้น maps ใช่ or yes to 1 and otherwise takes a number, with
            // blank giving 0.
            rows.Add((product, order, new RecipeItem($"i{order}", Cell("รายการ"), wbs, kind,
                Num("ตัวคูณ"), Cell("หน่วย"), Cell("รหัสสินค้า Cost"), Num("เผื่อ %"),
                Cell("หลัก") is "ใช่" or "1" or "yes", Cell("ใช้") is not ("ไม่" or "no" or "0"), Cell("สูตรเอง"), Cell("หมายเหตุ"),
                Num("ต่อหน่วยซื้อ"), Cell("ปัดขึ้น") is "ใช่" or "yes" ? 1 : Num("ปัดขึ้น"), false)));
        }
        // Lines are grouped by product code and sorted by order; OrderBy is stable, so equal
        // orders keep sheet order, and orders 2 then 1 for one product come out as 1, 2.
        var items = rows.GroupBy(x => x.Product, StringComparer.Ordinal)
            .Select(g => (g.Key, (IReadOnlyList<RecipeItem>)g.OrderBy(x => x.Order).Select(x => x.Item).ToList())).ToList();
        return new SheetImport<(string, IReadOnlyList<RecipeItem>)>(items, issues);
    }

    // ----- ตัวช่วย -----

    /// <summary>หาแถวหัวตารางใน 20 แถวแรก — แถวแรกที่มีคอลัมน์ required ครบ; เก็บเฉพาะหัวที่อยู่ใน names
    /// (alias ถูกแปลงเป็นชื่อมาตรฐานแล้ว) คืน map ชื่อหัว → ลำดับคอลัมน์ + แถวหัว (0-based).
    /// ไม่พบ → (null, -1)</summary>
    private static (Dictionary<string, int>? Map, int Row) FindHeader(
        IReadOnlyList<IReadOnlyList<string>> table, IReadOnlyList<string> names, IReadOnlyList<string> required,
        IReadOnlyDictionary<string, string>? aliases = null)
    {
        // Only the first 20 rows are searched, so a header placed lower is not found and the
        // reader reports a missing header.
        for (int r = 0; r < Math.Min(table.Count, 20); r++)
        {
            var map = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int c = 0; c < table[r].Count; c++)
            {
                // Surrounding whitespace and a leading byte-order mark are removed, since a CSV
                // file can carry that mark before its first header cell.
                var h = table[r][c].Trim().TrimStart('\uFEFF');
                if (aliases != null && aliases.TryGetValue(h, out var mapped)) h = mapped;
                // Names outside the list are ignored, and when a header repeats, the first column
                // with that name wins.
                if (names.Contains(h) && !map.ContainsKey(h)) map[h] = c;
            }
            // The first row that contains every required name is taken as the header, even if some
            // optional columns are absent.
            if (required.All(map.ContainsKey)) return (map, r);
        }
        return (null, -1);
    }

    /// <summary>
    /// An unknown column or a row shorter than the column index both give empty text instead of
    /// throwing.
    /// </summary>
    private static string Get(IReadOnlyList<string> row, Dictionary<string, int> header, string name) =>
        header.TryGetValue(name, out var c) && c < row.Count ? row[c].Trim() : string.Empty;

    /// <summary>
    /// Text containing เลิก, or exactly "no" in any case, means inactive; everything else, blank
    /// included, means active.
    /// </summary>
    private static bool Active(string text) =>
        !text.Contains("เลิก", StringComparison.Ordinal) && !string.Equals(text, "no", StringComparison.OrdinalIgnoreCase);

    /// <summary>ว่างหรือ "-" = 0; ไม่ใช่ตัวเลขหรือติดลบ = null. "500" / "500.00" / "1,250.5".</summary>
    private static decimal? Money(string text)
    {
        // Thousands separators are removed before parsing, because NumberStyles.Float does not
        // allow them.
        var s = text.Replace(",", string.Empty, StringComparison.Ordinal).Trim();
        if (s.Length == 0 || s == "-") return 0;
        return decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && v >= 0 ? v : null;
    }

    /// <summary>yyyy-MM-dd หรือวันที่ใน Excel (serial 20000–80000); อ่านไม่ได้ = null.</summary>
    private static DateOnly? Date(string text)
    {
        if (DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
        // A number strictly between 20000 and 80000 is taken as an Excel serial day and converted
        // with DateTime.FromOADate; smaller or larger numbers give null.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var serial) && serial is > 20000 and < 80000)
            return DateOnly.FromDateTime(DateTime.FromOADate(serial));
        return null;
    }
}
