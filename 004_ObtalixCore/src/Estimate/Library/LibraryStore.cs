/*
 * Keeps an estimating library in one SQLite file through a single shared connection: WBS codes,
 * cost items with their price log, master-format and brand lists, UniFormat codes with their
 * primary units, WBS links and recipes, quantity rules and client code matches. Open creates the
 * folder and opens the file, then runs Migrate to bring user_version up to SchemaVersion, and only
 * after that passes the moved-code map to UniFormat.Remember. Reads run as bare commands. Writes
 * that need more than one statement run inside one transaction, which Command hands to every
 * command. Numbers, dates and timestamps are stored as invariant-culture text and parsed back when
 * read.
 */
using System.Globalization;
using Obtalix.Core.Estimate.Quantity;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace Obtalix.Core.Estimate.Library;

/// <summary>Catalogues WBS and Cost in one SQLite library file at prisavan/estimate/library.db.</summary>
public sealed class LibraryStore : IDisposable
{
    /// <summary>
    /// Highest user_version this code knows; Migrate raises older files to it and refuses any file
    /// that reports a larger number.
    /// </summary>
    public const int SchemaVersion = 19;
    /// <summary>
    /// The single open connection shared by every method; each transaction is begun on it and
    /// handed to each command run while it is pending, through Command's optional argument.
    /// </summary>
    private readonly SqliteConnection _db;

    /// <summary>
    /// Private so that instances come only from Open, which releases one only after Migrate has
    /// succeeded.
    /// </summary>
    private LibraryStore(SqliteConnection db) { _db = db; }

    /// <summary>
    /// Only joins the path parts; the folder itself is created later by Open, not here.
    /// </summary>
    public static string PathIn(string obtalixDataFolder) =>
        Path.Combine(obtalixDataFolder, "estimate", "library.db");

    /// <summary>
    /// Opens or creates the library at path and migrates it; now stamps the seeded rows and
    /// price-log entries written during migration.
    /// </summary>
    public static LibraryStore Open(string path, DateTimeOffset now)
    {
        // GetDirectoryName gives null for a root path, so '.' is used then; CreateDirectory does
        // nothing if the folder already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
        // Pooling is off, so disposing the connection releases the file rather than keeping it in
        // a pool.
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
        db.Open();
        var store = new LibraryStore(db);
        try
        {
            // Must finish before MovedUniFormats runs, because the uniformat_moved table it reads
            // is created by the version 16 step.
            store.Migrate(now);
            // รหัส UniFormat ที่ย้ายแล้ว ต้องตามไปถึงรหัสใหม่ได้
            UniFormat.Remember(store.MovedUniFormats());
            return store;
        }
        catch
        {
            // Closes the connection when migration or the moved-code lookup throws, then rethrows
            // the same exception.
            store.Dispose();
            throw;
        }
    }

    public void Dispose() => _db.Dispose();

    /// <summary>
    /// Returns every WBS row, active or not, ordered by code with SQLite's default binary text
    /// comparison; active is stored as the integer 1 or 0.
    /// </summary>
    public IReadOnlyList<WbsCode> Wbs()
    {
        var rows = new List<WbsCode>();
        using var cmd = Command("SELECT code, name, unit, color, active FROM wbs ORDER BY code");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add(new WbsCode(reader.GetString(0), reader.GetString(1), reader.GetString(2), reader.GetString(3), reader.GetInt32(4) == 1));
        return rows;
    }

    /// <summary>
    /// Inserts the row, or overwrites every column of the row with the same code, stamping
    /// updated_at with now.
    /// </summary>
    public void SaveWbs(WbsCode item, DateTimeOffset now)
    {
        using var tx = _db.BeginTransaction();
        UpsertWbs(item, now, tx);
        tx.Commit();
    }

    public int SetWbsActive(string code, bool active, DateTimeOffset now)
    {
        // Changes every row whose code starts with Wbs.Prefix(code) and sorts at or after code,
        // and returns the count. For example, if the prefix of 'A1.2' were 'A1', rows 'A1.2' and
        // 'A1.3' would change while 'A1.1' would not. This is one UPDATE with no transaction.
        using var cmd = Command("UPDATE wbs SET active = $a, updated_at = $t WHERE substr(code, 1, $n) = $p AND code >= $c");
        cmd.Parameters.AddWithValue("$a", active ? 1 : 0);
        cmd.Parameters.AddWithValue("$t", Iso(now));
        // $n and $p describe the same prefix, so substr takes exactly as many leading characters
        // as the prefix has.
        cmd.Parameters.AddWithValue("$n", Obtalix.Core.Estimate.Library.Wbs.Prefix(code).Length);
        cmd.Parameters.AddWithValue("$p", Obtalix.Core.Estimate.Library.Wbs.Prefix(code));
        cmd.Parameters.AddWithValue("$c", code);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Merges items in one transaction and counts each one as added, updated or unchanged against
    /// the rows read before the loop. Items equal by == are not written, so their updated_at stays.
    /// The lookup is not refreshed inside the loop, so a new code listed twice counts as added
    /// twice and the later copy wins.
    /// </summary>
    public ImportResult ImportWbs(IReadOnlyList<WbsCode> items, DateTimeOffset now)
    {
        var existing = Wbs().ToDictionary(w => w.Code, StringComparer.Ordinal);
        int added = 0, updated = 0, unchanged = 0;
        using var tx = _db.BeginTransaction();
        foreach (var item in items)
        {
            if (!existing.TryGetValue(item.Code, out var current)) added++;
            else if (current == item) { unchanged++; continue; }
            else updated++;
            UpsertWbs(item, now, tx);
        }
        // If any upsert throws, Commit is never reached and disposing tx rolls back the whole
        // import.
        tx.Commit();
        return new ImportResult(added, updated, unchanged);
    }

    /// <summary>
    /// Reads outside any transaction; CostsIn takes one only for callers that already hold it open.
    /// </summary>
    public IReadOnlyList<CostItem> Costs() => CostsIn(null);

    /// <summary>
    /// Builds cost items in two queries. The first groups the cost-to-WBS links into a dictionary.
    /// The second reads the cost rows ordered by code, and each row gets its links in wbs_code
    /// order or an empty list. The optional tx lets migration read inside its own transaction,
    /// because Microsoft.Data.Sqlite rejects a command without the transaction while one is
    /// pending.
    /// </summary>
    private List<CostItem> CostsIn(SqliteTransaction? tx)
    {
        var links = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        using (var cmd = Command("SELECT cost_code, wbs_code FROM cost_wbs ORDER BY wbs_code", tx))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
            {
                // The list created the first time a cost code appears is stored in the dictionary
                // at once and then filled by the Add below.
                if (!links.TryGetValue(reader.GetString(0), out var list)) links[reader.GetString(0)] = list = [];
                list.Add(reader.GetString(1));
            }

        var rows = new List<CostItem>();
        // mat and lab are text columns parsed by Dec. A NULL price_date becomes null, and any
        // other value must be in yyyy-MM-dd form or ParseExact throws.
        using (var cmd = Command("SELECT code, name, unit, mat, lab, price_date, shop, brand, remark, source, active, barcode, description FROM cost ORDER BY code", tx))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
                rows.Add(new CostItem(reader.GetString(0), reader.GetString(1), reader.GetString(2), Dec(reader.GetString(3)), Dec(reader.GetString(4)),
                    reader.IsDBNull(5) ? null : DateOnly.ParseExact(reader.GetString(5), "yyyy-MM-dd", CultureInfo.InvariantCulture),
                    reader.GetString(6), reader.GetString(7), reader.GetString(8),
                    links.GetValueOrDefault(reader.GetString(0)) ?? [], reader.GetString(9), reader.GetInt32(10) == 1,
                    reader.GetString(11), reader.GetString(12)));
        return rows;
    }

    /// <summary>
    /// Creates a cost item whose code comes from ProductCode.Next, given masterFormat, brandCode
    /// and every code already stored. Reading the codes and inserting share one transaction, so the
    /// code is chosen against the codes as they stand at insert time. Passing null as the previous
    /// item makes UpsertCost log the first price. Returns the item with its assigned code.
    /// </summary>
    public CostItem AddCost(CostItem item, string masterFormat, string brandCode, DateTimeOffset now)
    {
        using var tx = _db.BeginTransaction();
        var codes = new List<string>();
        using (var cmd = Command("SELECT code FROM cost", tx))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) codes.Add(reader.GetString(0));
        // Whatever Code the caller put on item is replaced by the generated one.
        var created = item with { Code = ProductCode.Next(masterFormat, brandCode, codes) };
        UpsertCost(created, null, now, tx);
        tx.Commit();
        return created;
    }

    /// <summary>
    /// Loads the stored version first, so that UpsertCost logs a price only when the item is new or
    /// a rate changed; an unknown code is inserted as new.
    /// </summary>
    public void SaveCost(CostItem item, DateTimeOffset now)
    {
        // Reads every cost to find one row, outside the write transaction.
        var before = Costs().FirstOrDefault(c => c.Code == item.Code);
        using var tx = _db.BeginTransaction();
        UpsertCost(item, before, now, tx);
        tx.Commit();
    }

    /// <summary>
    /// Matches the code exactly; nothing happens and no error is raised when the code does not
    /// exist.
    /// </summary>
    public void SetCostActive(string code, bool active, DateTimeOffset now)
    {
        using var cmd = Command("UPDATE cost SET active = $a, updated_at = $t WHERE code = $c");
        cmd.Parameters.AddWithValue("$a", active ? 1 : 0);
        cmd.Parameters.AddWithValue("$t", Iso(now));
        cmd.Parameters.AddWithValue("$c", code);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Works like ImportWbs, but equality is decided by CostItem.SameAs. Each added or updated item
    /// passes its previous state to UpsertCost, so price_log gets a row only for new codes and
    /// changed rates.
    /// </summary>
    public ImportResult ImportCosts(IReadOnlyList<CostItem> items, DateTimeOffset now)
    {
        var existing = Costs().ToDictionary(c => c.Code, StringComparer.Ordinal);
        int added = 0, updated = 0, unchanged = 0;
        using var tx = _db.BeginTransaction();
        foreach (var item in items)
        {
            // TryGetValue leaves current null when the code is missing, which the next branch
            // counts as added.
            existing.TryGetValue(item.Code, out var current);
            if (current is null) added++;
            else if (current.SameAs(item)) { unchanged++; continue; }
            else updated++;
            UpsertCost(item, current, now, tx);
        }
        tx.Commit();
        return new ImportResult(added, updated, unchanged);
    }

    /// <summary>Price-change history for one cost code, newest first.</summary>
    public IReadOnlyList<(DateTimeOffset At, decimal Mat, decimal Lab, string Source)> PriceHistory(string code)
    {
        // id is an INTEGER PRIMARY KEY that grows with each insert, so descending id lists the
        // most recently written entries first, whatever the at text says.
        var rows = new List<(DateTimeOffset, decimal, decimal, string)>();
        using var cmd = Command("SELECT at, mat, lab, source FROM price_log WHERE code = $c ORDER BY id DESC");
        cmd.Parameters.AddWithValue("$c", code);
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            rows.Add((DateTimeOffset.Parse(reader.GetString(0), CultureInfo.InvariantCulture),
                Dec(reader.GetString(1)), Dec(reader.GetString(2)), reader.GetString(3)));
        return rows;
    }

    /// <summary>The editable multilevel master-format list.</summary>
    public IReadOnlyList<MasterFormatCode> MasterFormats()
    {
        // Reads codes and names ordered by code; this table has no active flag.
        var rows = new List<MasterFormatCode>();
        using var cmd = Command("SELECT code, name FROM masterformat ORDER BY code");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(new MasterFormatCode(reader.GetString(0), reader.GetString(1)));
        return rows;
    }

    /// <summary>Editing a master format that codes already use renames there too, by design.</summary>
    public void SaveMasterFormat(MasterFormatCode item)
    {
        // Upserts by code; only the name is trimmed, and the code is stored as given.
        using var cmd = Command("INSERT INTO masterformat (code, name) VALUES ($c, $n) ON CONFLICT(code) DO UPDATE SET name = $n");
        cmd.Parameters.AddWithValue("$c", item.Code);
        cmd.Parameters.AddWithValue("$n", item.Name.Trim());
        cmd.ExecuteNonQuery();
    }

    /// <summary>The editable brand list.</summary>
    public IReadOnlyList<Brand> Brands()
    {
        // Brands come back ordered by code.
        var rows = new List<Brand>();
        using var cmd = Command("SELECT code, name FROM brand ORDER BY code");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(new Brand(reader.GetString(0), reader.GetString(1)));
        return rows;
    }

    /// <summary>Renaming a brand re-brands the cost rows that name it, in the same transaction.</summary>
    public void SaveBrand(Brand brand)
    {
        // Reading the old name, upserting the brand and rewriting costs share one transaction, so
        // a failure leaves both tables as they were.
        using var tx = _db.BeginTransaction();
        string? before;
        using (var cmd = Command("SELECT name FROM brand WHERE code = $c", tx))
        {
            cmd.Parameters.AddWithValue("$c", brand.Code);
            // ExecuteScalar gives null when no row matches, so before is null for a new brand.
            before = cmd.ExecuteScalar() as string;
        }
        using (var cmd = Command("INSERT INTO brand (code, name) VALUES ($c, $n) ON CONFLICT(code) DO UPDATE SET name = $n", tx))
        {
            cmd.Parameters.AddWithValue("$c", brand.Code);
            cmd.Parameters.AddWithValue("$n", brand.Name.Trim());
            cmd.ExecuteNonQuery();
        }
        // Cost rows store the brand name, not its code, so renaming 'X' to 'Y' rewrites every cost
        // whose brand is exactly 'X'. A new brand, or an unchanged name, skips this step.
        if (before is not null && before != brand.Name.Trim()) using (var cmd = Command("UPDATE cost SET brand = $n WHERE brand = $o", tx))
        {
            cmd.Parameters.AddWithValue("$n", brand.Name.Trim());
            cmd.Parameters.AddWithValue("$o", before);
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>เฉพาะรหัสที่ใช้งานอยู่</summary>
    public IReadOnlyList<UniFormatCode> UniFormats() =>
        AllUniFormats().Where(c => c.Active).ToList();

    /// <summary>ทุกรหัส รวมที่งดใช้ เรียงตาม sort</summary>
    public IReadOnlyList<UniFormatCode> AllUniFormats()
    {
        // Returns every UniFormat row in sort order, inactive ones included; a NULL kg becomes
        // null and any other value is parsed by Dec.
        var rows = new List<UniFormatCode>();
        using var cmd = Command("SELECT code, parent, level, name_th, name_en, unit, active, group_name, spec, kg FROM uniformat ORDER BY sort");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(new UniFormatCode(
            reader.GetString(0), reader.GetString(1), reader.GetInt32(2),
            reader.GetString(3), reader.GetString(4), reader.GetString(5), reader.GetInt32(6) == 1,
            reader.GetString(7), reader.GetString(8),
            reader.IsDBNull(9) ? null : Dec(reader.GetString(9))));
        return rows;
    }

    /// <summary>
    /// Upserts one code. On conflict, parent, level and sort are kept, so this cannot move a code
    /// within the tree.
    /// </summary>
    public void SaveUniFormat(UniFormatCode code)
    {
        using var tx = _db.BeginTransaction();
        UpsertUniFormat(code, tx);
        tx.Commit();
    }

    /// <summary>หน่วยที่ผู้ใช้ 'ลบ' ออกจาก picker เฉพาะหน่วยโชว์ของบริบทนั้น (รหัสยังใช้ได้ · ไม่แตะข้อกำหนดงาน)</summary>
    public IReadOnlySet<string> HiddenUnits(QuantityKind kind)
    {
        // Hidden units live in the meta table as one '|'-joined string, under a key built from the
        // kind's enum name.
        using var cmd = Command("SELECT value FROM meta WHERE key = $k");
        cmd.Parameters.AddWithValue("$k", $"hidden_units:{kind}");
        // A missing key gives an empty set; empty segments are dropped, so stray separators add
        // nothing.
        return (cmd.ExecuteScalar() as string ?? string.Empty).Split('|', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>'ลบหน่วยออก' ในจอ Estimate: ทุกรหัสที่ใช้คำนี้ในบริบทนี้ เปลี่ยนไปใช้หน่วยหลักของบริบท
    /// แล้วซ่อนคำเดิมถ้าเป็นหน่วยโชว์ของบริบท · หน่วยหลักเองลบไม่ได้
    /// คืนจำนวน code ที่เปลี่ยนหน่วย</summary>
    public int RemoveUnitWord(QuantityKind kind, string word)
    {
        // Trimmed first so that padded input still matches the trimmed units that UpsertUniFormat
        // stores.
        word = word.Trim();
        var primary = UniFormat.PrimaryUnit(kind);
        // Returns 0 without writing for an empty word or for the kind's primary unit.
        if (word.Length == 0 || word == primary) return 0;
        var primaries = UniFormatPrimaries();
        // A code qualifies when its unit is the word and its kind matches. The kind is the one set
        // in uniformat_primary, or, when no such row exists, the one UniFormat.KindFromUnit gives
        // for the word. So a code whose primary row names another kind keeps the word.
        var codes = AllUniFormats().Where(c =>
            c.Unit.Trim() == word && (primaries.TryGetValue(c.Code, out var k) ? k : UniFormat.KindFromUnit(word)) == kind)
            .Select(c => c.Code).ToList();
        // UnitToSave decides the unit text written to each code and whether a primary-kind row is
        // stored or removed.
        var (newUnit, newPrimary) = UniFormat.UnitToSave(kind, primary);
        // The new hidden list is built before the transaction: the existing entries plus word,
        // deduplicated and sorted ordinally so the stored string is stable.
        var hidden = HiddenUnits(kind).Append(word).Distinct(StringComparer.Ordinal).Order(StringComparer.Ordinal).ToList();
        using var tx = _db.BeginTransaction();
        foreach (var code in codes)
        {
            using (var cmd = Command("UPDATE uniformat SET unit = $u WHERE code = $c", tx))
            {
                cmd.Parameters.AddWithValue("$u", newUnit);
                cmd.Parameters.AddWithValue("$c", code);
                cmd.ExecuteNonQuery();
            }
            // Keeps uniformat_primary in step with the new unit: a null newPrimary deletes the
            // code's row, otherwise the row is inserted or overwritten with the kind's name.
            using (var cmd = Command(newPrimary is null
                ? "DELETE FROM uniformat_primary WHERE code = $c"
                : "INSERT INTO uniformat_primary (code, kind) VALUES ($c, $k) ON CONFLICT(code) DO UPDATE SET kind = $k", tx))
            {
                cmd.Parameters.AddWithValue("$c", code);
                if (newPrimary is { } k) cmd.Parameters.AddWithValue("$k", k.ToString());
                cmd.ExecuteNonQuery();
            }
        }
        // ซ่อนเฉพาะเมื่อ word เป็นหน่วยโชว์ของบริบท
        if (UniFormat.DisplayUnits(kind).Contains(word, StringComparer.Ordinal))
            using (var cmd = Command(
                "INSERT INTO meta (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = $v", tx))
            {
                cmd.Parameters.AddWithValue("$k", $"hidden_units:{kind}");
                cmd.Parameters.AddWithValue("$v", string.Join('|', hidden));
                cmd.ExecuteNonQuery();
            }
        tx.Commit();
        // Counts the codes selected before the transaction, which are exactly the rows whose unit
        // was rewritten.
        return codes.Count;
    }

    /// <summary>เรียงลูกใน parent เดียวตามลำดับที่เลือก · รหัสเปลี่ยน จึงย้ายสูตร/หน่วยหลัก/WBS/รหัสที่ย้ายแล้ว ตามไปด้วย
    /// ผ่านรหัสชั่วคราว '~' เพื่อไม่ให้รหัสชนกันระหว่างย้าย</summary>
    public int ReorderUniFormats(string parent, IReadOnlyList<string> order)
    {
        // The map from UniFormat.Reorder pairs each code to change with its new code; an empty map
        // returns 0 without opening a transaction.
        var map = UniFormat.Reorder(AllUniFormats(), parent, order);
        if (map.Count == 0) return 0;
        using var tx = _db.BeginTransaction();
        // Two passes avoid primary-key clashes when codes trade places. For a swap of A and B, the
        // first pass renames A to '~B' and B to '~A'. The second pass renames '~B' to B and '~A'
        // to A. At no step does a write target a code that is still in use.
        foreach (var pass in new[]
        {
            map.Select(m => (Old: m.Key, New: "~" + m.Value)),
            map.Select(m => (Old: "~" + m.Value, New: m.Value)),
        })
            foreach (var (o, n) in pass)
                foreach (var sql in new[]
                {
                    "UPDATE uniformat SET code = $n, parent = $p WHERE code = $o",
                    "UPDATE recipe SET code = $n WHERE code = $o",
                    "UPDATE uniformat_primary SET code = $n WHERE code = $o",
                    "UPDATE uniformat_wbs SET uniformat_code = $n WHERE uniformat_code = $o",
                    "UPDATE uniformat_moved SET new = $n WHERE new = $o",
                })
                {
                    using var cmd = Command(sql, tx);
                    cmd.Parameters.AddWithValue("$o", o);
                    cmd.Parameters.AddWithValue("$n", n);
                    // ParentOf gets the code without the '~', so the parent is already final after
                    // the first pass; only the uniformat statement uses $p.
                    cmd.Parameters.AddWithValue("$p", UniFormat.ParentOf(n.TrimStart('~')));
                    cmd.ExecuteNonQuery();
                }
        // Renumbers sort as each row's rank by code, counting from 0, so listing order follows the
        // new codes.
        Run("UPDATE uniformat SET sort = (SELECT COUNT(*) FROM uniformat AS o WHERE o.code < uniformat.code);", tx);
        tx.Commit();
        // Returns the number of pairs in the map.
        return map.Count;
    }

    /// <summary>
    /// Sets active on code and on every code that begins with it as text, so 'B20' also covers
    /// 'B2010'; returns the number of rows changed.
    /// </summary>
    public int SetUniFormatActive(string code, bool active)
    {
        using var cmd = Command("UPDATE uniformat SET active = $a WHERE code = $c OR substr(code, 1, length($c)) = $c");
        cmd.Parameters.AddWithValue("$a", active ? 1 : 0);
        cmd.Parameters.AddWithValue("$c", code);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Works like ImportWbs, comparing with ==. Through UpsertUniFormat an update cannot change the
    /// parent, level or sort of an existing code.
    /// </summary>
    public ImportResult ImportUniFormats(IReadOnlyList<UniFormatCode> items)
    {
        var existing = AllUniFormats().ToDictionary(c => c.Code, StringComparer.Ordinal);
        int added = 0, updated = 0, unchanged = 0;
        using var tx = _db.BeginTransaction();
        foreach (var item in items)
        {
            if (!existing.TryGetValue(item.Code, out var current)) added++;
            else if (current == item) { unchanged++; continue; }
            else updated++;
            UpsertUniFormat(item, tx);
        }
        tx.Commit();
        return new ImportResult(added, updated, unchanged);
    }

    private void UpsertUniFormat(UniFormatCode c, SqliteTransaction tx)
    {
        // A new code takes sort one above the current maximum, or 1 on an empty table, so it lists
        // last until a reorder or a migration renumbers. On conflict only the names, unit, active,
        // group, spec and kg change.
        using var cmd = Command("INSERT INTO uniformat (code, parent, level, name_th, name_en, unit, sort, active, group_name, spec, kg)\nVALUES ($c, $p, $l, $t, $e, $u, (SELECT COALESCE(MAX(sort), 0) + 1 FROM uniformat), $a, $g, $s, $k)\nON CONFLICT(code) DO UPDATE SET name_th = $t, name_en = $e, unit = $u, active = $a, group_name = $g, spec = $s, kg = $k", tx);
        cmd.Parameters.AddWithValue("$c", c.Code);
        cmd.Parameters.AddWithValue("$p", c.Parent);
        cmd.Parameters.AddWithValue("$l", c.Level);
        cmd.Parameters.AddWithValue("$t", c.NameTh.Trim());
        cmd.Parameters.AddWithValue("$e", c.NameEn.Trim());
        cmd.Parameters.AddWithValue("$u", c.Unit.Trim());
        cmd.Parameters.AddWithValue("$a", c.Active ? 1 : 0);
        cmd.Parameters.AddWithValue("$g", c.Group.Trim());
        cmd.Parameters.AddWithValue("$s", c.Spec.Trim());
        // NULL ต้องส่งเป็น DBNull ไม่ใช่ C# null
        cmd.Parameters.AddWithValue("$k", c.Kg is { } v ? Str(v) : DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>หน่วยหลักที่กำหนดไว้ต่อรหัส UniFormat</summary>
    public IReadOnlyDictionary<string, QuantityKind> UniFormatPrimaries()
    {
        var rows = new Dictionary<string, QuantityKind>(StringComparer.Ordinal);
        using var cmd = Command("SELECT code, kind FROM uniformat_primary");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            if (Enum.TryParse<QuantityKind>(reader.GetString(1), out var kind)) rows[reader.GetString(0)] = kind;
        return rows;
    }

    /// <summary>
    /// A null kind removes the code's primary row; otherwise the kind's enum name is inserted or
    /// overwrites the stored one.
    /// </summary>
    public void SaveUniFormatPrimary(string code, QuantityKind? kind)
    {
        using var tx = _db.BeginTransaction();
        using var cmd = Command(kind is null
            ? "DELETE FROM uniformat_primary WHERE code = $c"
            : "INSERT INTO uniformat_primary (code, kind) VALUES ($c, $k) ON CONFLICT(code) DO UPDATE SET kind = $k", tx);
        cmd.Parameters.AddWithValue("$c", code);
        if (kind is { } k) cmd.Parameters.AddWithValue("$k", k.ToString());
        cmd.ExecuteNonQuery();
        tx.Commit();
    }

    /// <summary>
    /// Groups links per UniFormat code, each list in wbs_code order; codes with no link are absent
    /// rather than mapped to an empty list.
    /// </summary>
    public IReadOnlyDictionary<string, IReadOnlyList<string>> UniFormatWbs()
    {
        var links = new Dictionary<string, List<string>>(StringComparer.Ordinal);
        using var cmd = Command("SELECT uniformat_code, wbs_code FROM uniformat_wbs ORDER BY uniformat_code, wbs_code");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
        {
            if (!links.TryGetValue(reader.GetString(0), out var list)) links[reader.GetString(0)] = list = [];
            list.Add(reader.GetString(1));
        }
        return links.ToDictionary(p => p.Key, p => (IReadOnlyList<string>)p.Value, StringComparer.Ordinal);
    }

    /// <summary>
    /// Overload for one code, with the same replace-all behaviour.
    /// </summary>
    public void SaveUniFormatWbs(string code, IReadOnlyList<string> wbs) =>
        SaveUniFormatWbs(new Dictionary<string, IReadOnlyList<string>> { [code] = wbs });

    /// <summary>Private UniFormat's WBS mapping is editable, so Master/WBS default suggestions can respect local changes.</summary>
    public void SaveUniFormatWbs(IReadOnlyDictionary<string, IReadOnlyList<string>> links)
    {
        // For each code in links, the old link set is deleted and the new one inserted, all in one
        // transaction. An empty list clears the code's links, and codes not in links are
        // untouched.
        using var tx = _db.BeginTransaction();
        foreach (var (code, wbs) in links)
        {
            using (var delete = Command("DELETE FROM uniformat_wbs WHERE uniformat_code = $u", tx))
            {
                delete.Parameters.AddWithValue("$u", code);
                delete.ExecuteNonQuery();
            }
            // Distinct drops repeated WBS codes; InsertLink would also ignore them through INSERT
            // OR IGNORE.
            foreach (var item in wbs.Distinct(StringComparer.Ordinal)) InsertLink(code, item, tx);
        }
        tx.Commit();
    }

    // Item code → RecipeItem[]
    public IReadOnlyDictionary<string, IReadOnlyList<RecipeItem>> Recipes()
    {
        // Each row's items column holds recipe JSON, decoded by Recipes.FromJson.
        var rows = new Dictionary<string, IReadOnlyList<RecipeItem>>(StringComparer.Ordinal);
        using var cmd = Command("SELECT code, items FROM recipe ORDER BY code");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows[reader.GetString(0)] = Obtalix.Core.Estimate.Library.Recipes.FromJson(reader.GetString(1));
        return rows;
    }

    /// <summary>
    /// An empty items list deletes the recipe row instead of storing an empty one; see
    /// UpsertRecipe.
    /// </summary>
    public void SaveRecipe(string code, IReadOnlyList<RecipeItem> items)
    {
        using var tx = _db.BeginTransaction();
        UpsertRecipe(code, items, tx);
        tx.Commit();
    }

    public IReadOnlyList<QuantityRule> QuantityRules()
    {
        var rules = new List<QuantityRule>();
        // Rows that FromJson turns into null are dropped before QuantityRules.Merge builds the
        // returned list.
        using var cmd = Command("SELECT json FROM qty_rule");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) if (Obtalix.Core.Estimate.Quantity.QuantityRules.FromJson(reader.GetString(0)) is { } r) rules.Add(r);
        return Obtalix.Core.Estimate.Quantity.QuantityRules.Merge(rules);
    }

    /// <summary>เก็บเฉพาะกฎที่ต่างจาก default</summary>
    public void SaveQuantityRules(IReadOnlyList<QuantityRule> all)
    {
        // Deleting every row and then inserting only QuantityRules.Changes(all), in one
        // transaction, replaces the stored set wholesale, so a rule dropped from all disappears.
        // If Changes yields one code twice, the primary key makes the insert throw and nothing is
        // committed.
        using var tx = _db.BeginTransaction();
        Run("DELETE FROM qty_rule;", tx);
        foreach (var r in Obtalix.Core.Estimate.Quantity.QuantityRules.Changes(all))
        {
            using var cmd = Command("INSERT INTO qty_rule (code, json) VALUES ($c, $j)", tx);
            cmd.Parameters.AddWithValue("$c", r.Code);
            cmd.Parameters.AddWithValue("$j", Obtalix.Core.Estimate.Quantity.QuantityRules.ToJson(r));
            cmd.ExecuteNonQuery();
        }
        tx.Commit();
    }

    /// <summary>
    /// Trims name, unit and color but stores the code as given; updated_at becomes now whether or
    /// not anything changed.
    /// </summary>
    private void UpsertWbs(WbsCode w, DateTimeOffset now, SqliteTransaction tx)
    {
        using var cmd = Command("INSERT INTO wbs (code, name, unit, color, active, updated_at) VALUES ($c, $n, $u, $k, $a, $t)\nON CONFLICT(code) DO UPDATE SET name = $n, unit = $u, color = $k, active = $a, updated_at = $t", tx);
        cmd.Parameters.AddWithValue("$c", w.Code);
        cmd.Parameters.AddWithValue("$n", w.Name.Trim());
        cmd.Parameters.AddWithValue("$u", w.Unit.Trim());
        cmd.Parameters.AddWithValue("$k", w.Color.Trim());
        cmd.Parameters.AddWithValue("$a", w.Active ? 1 : 0);
        cmd.Parameters.AddWithValue("$t", Iso(now));
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one cost row and replaces its WBS links inside the caller's transaction. A price_log
    /// row is appended when before is null or either rate differs. Rates are compared as decimals,
    /// so 10 and 10.00 count as the same price.
    /// </summary>
    private void UpsertCost(CostItem c, CostItem? before, DateTimeOffset now, SqliteTransaction tx)
    {
        using (var cmd = Command("INSERT INTO cost (code, name, unit, mat, lab, price_date, shop, brand, remark, source, active, updated_at, barcode, description)\nVALUES ($c, $n, $u, $m, $l, $d, $s, $b, $r, $o, $a, $t, $bc, $de)\nON CONFLICT(code) DO UPDATE SET name = $n, unit = $u, mat = $m, lab = $l, price_date = $d, shop = $s, brand = $b,\n    remark = $r, source = $o, active = $a, updated_at = $t, barcode = $bc, description = $de", tx))
        {
            cmd.Parameters.AddWithValue("$c", c.Code.Trim());
            cmd.Parameters.AddWithValue("$n", c.Name.Trim());
            cmd.Parameters.AddWithValue("$u", c.Unit.Trim());
            cmd.Parameters.AddWithValue("$m", Str(c.MatRate));
            cmd.Parameters.AddWithValue("$l", Str(c.LabRate));
            // A missing price date is stored as SQL NULL through DBNull; dates use invariant
            // yyyy-MM-dd, matching the ParseExact in CostsIn.
            cmd.Parameters.AddWithValue("$d", c.PriceDate is { } d ? d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : DBNull.Value);
            cmd.Parameters.AddWithValue("$s", c.Shop.Trim());
            cmd.Parameters.AddWithValue("$b", c.Brand.Trim());
            cmd.Parameters.AddWithValue("$r", c.Remark.Trim());
            cmd.Parameters.AddWithValue("$o", c.Source);
            cmd.Parameters.AddWithValue("$a", c.Active ? 1 : 0);
            cmd.Parameters.AddWithValue("$t", Iso(now));
            cmd.Parameters.AddWithValue("$bc", c.Barcode.Trim());
            cmd.Parameters.AddWithValue("$de", c.Description.Trim());
            cmd.ExecuteNonQuery();
        }
        // Links are rebuilt from c.Wbs every time, so removed links disappear, and Distinct drops
        // duplicates.
        using (var cmd = Command("DELETE FROM cost_wbs WHERE cost_code = $c", tx))
        {
            cmd.Parameters.AddWithValue("$c", c.Code);
            cmd.ExecuteNonQuery();
        }
        foreach (var wbs in c.Wbs.Distinct(StringComparer.Ordinal))
        {
            using var cmd = Command("INSERT INTO cost_wbs (cost_code, wbs_code) VALUES ($c, $w)", tx);
            cmd.Parameters.AddWithValue("$c", c.Code);
            cmd.Parameters.AddWithValue("$w", wbs);
            cmd.ExecuteNonQuery();
        }
        // Only a new item or a rate change adds history; editing the name, brand or other fields
        // never does.
        if (before is null || before.MatRate != c.MatRate || before.LabRate != c.LabRate)
        {
            using var cmd = Command("INSERT INTO price_log (code, at, mat, lab, source) VALUES ($c, $t, $m, $l, $s)", tx);
            cmd.Parameters.AddWithValue("$c", c.Code);
            cmd.Parameters.AddWithValue("$t", Iso(now));
            cmd.Parameters.AddWithValue("$m", Str(c.MatRate));
            cmd.Parameters.AddWithValue("$l", Str(c.LabRate));
            cmd.Parameters.AddWithValue("$s", c.Source);
            cmd.ExecuteNonQuery();
        }
    }

    // A newer schema makes this older reader wrong, not merely missing fields, so refuse clearly.
    private void Migrate(DateTimeOffset now)
    {
        // SQLite keeps the schema number in the user_version header field; a new file reports 0.
        using var version = Command("PRAGMA user_version;");
        var current = Convert.ToInt32(version.ExecuteScalar(), CultureInfo.InvariantCulture);
        if (current > SchemaVersion)
            throw new InvalidOperationException("คลัง WBS/Cost นี้มาจาก OBTALIX รุ่นที่ใหม่กว่า — อัปเดต add-in ก่อนเปิด");
        // A new file gets the final schema in one transaction, by running every step in order, and
        // then returns so that the upgrade branches below are skipped. AddVersion14 adds columns
        // to uniformat before its rebuild, and InsertUniFormats switches to the longer insert only
        // once group_name exists.
        if (current < 1)
        {
            using var tx = _db.BeginTransaction();
            Run("CREATE TABLE meta (key TEXT PRIMARY KEY, value TEXT NOT NULL);\nCREATE TABLE wbs (code TEXT PRIMARY KEY, name TEXT NOT NULL, unit TEXT NOT NULL, color TEXT NOT NULL,\n    active INTEGER NOT NULL, updated_at TEXT NOT NULL);\nCREATE TABLE cost (code TEXT PRIMARY KEY, name TEXT NOT NULL, unit TEXT NOT NULL, mat TEXT NOT NULL, lab TEXT NOT NULL,\n    price_date TEXT, shop TEXT NOT NULL, brand TEXT NOT NULL, remark TEXT NOT NULL, source TEXT NOT NULL,\n    active INTEGER NOT NULL, updated_at TEXT NOT NULL);\nCREATE TABLE cost_wbs (cost_code TEXT NOT NULL, wbs_code TEXT NOT NULL, PRIMARY KEY (cost_code, wbs_code));\nCREATE INDEX cost_wbs_by_wbs ON cost_wbs (wbs_code);\nCREATE TABLE price_log (id INTEGER PRIMARY KEY, code TEXT NOT NULL, at TEXT NOT NULL, mat TEXT NOT NULL,\n    lab TEXT NOT NULL, source TEXT NOT NULL);\nPRAGMA user_version = 1;", tx);
            // Runs before the seeds because UpsertCost writes the barcode and description columns
            // that this step adds.
            AddVersion2(tx);
            // Seeded costs pass null as the previous item, so each gets a first price_log entry
            // stamped now.
            foreach (var item in LibrarySeed.Wbs()) UpsertWbs(item, now, tx);
            foreach (var item in LibrarySeed.Costs()) UpsertCost(item, null, now, tx);
            // Records in meta that this file was seeded, with the seed label and time.
            using (var cmd = Command("INSERT INTO meta (key, value) VALUES ('seed', $s)", tx))
            {
                cmd.Parameters.AddWithValue("$s", $"prisavan {Iso(now)}");
                cmd.ExecuteNonQuery();
            }
            // Fills master formats and brands only after AddVersion2 has created their tables.
            SeedVersion2(tx);
            AddVersion4(tx);
            AddVersion5(tx);
            AddVersion6(tx);
            AddVersion7(tx);
            AddVersion8(tx);
            AddVersion9(tx);
            AddVersion10(tx);
            AddVersion11(tx);
            AddVersion12(tx);
            AddVersion13(tx);
            AddVersion14(now, tx);
            AddVersion15(tx);
            AddVersion16(tx);
            AddVersion18(tx);
            AddVersion19(tx);
            // Seed primary units are written only on this new-file path, after every step has run.
            foreach (var (code, kind) in LibrarySeed.UniFormatPrimaries())
            {
                using var cmd = Command("INSERT OR REPLACE INTO uniformat_primary (code, kind) VALUES ($c, $k)", tx);
                cmd.Parameters.AddWithValue("$c", code);
                cmd.Parameters.AddWithValue("$k", kind.ToString());
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return;
        }
        // Each upgrade branch runs in its own transaction and ends by raising user_version. If one
        // step throws, the steps before it stay committed, and the next Open resumes at the failed
        // step.
        if (current < 2)
        {
            using var tx = _db.BeginTransaction();
            AddVersion2(tx);
            // Fills barcode and description from the seed only where both are still empty, so
            // values a user entered are kept.
            foreach (var item in LibrarySeed.Costs().Where(c => c.Barcode.Length > 0 || c.Description.Length > 0))
                using (var cmd = Command("UPDATE cost SET barcode = $b, description = $d WHERE code = $c AND barcode = '' AND description = ''", tx))
                {
                    cmd.Parameters.AddWithValue("$b", item.Barcode);
                    cmd.Parameters.AddWithValue("$d", item.Description);
                    cmd.Parameters.AddWithValue("$c", item.Code);
                    cmd.ExecuteNonQuery();
                }
            SeedVersion2(tx);
            tx.Commit();
        }
        if (current < 3)
        {
            using var tx = _db.BeginTransaction();
            // Fills brand from the seed only on rows whose brand is still empty; this step sets
            // user_version itself.
            foreach (var item in LibrarySeed.Costs().Where(c => c.Brand.Length > 0))
                using (var cmd = Command("UPDATE cost SET brand = $b WHERE code = $c AND brand = ''", tx))
                {
                    cmd.Parameters.AddWithValue("$b", item.Brand);
                    cmd.Parameters.AddWithValue("$c", item.Code);
                    cmd.ExecuteNonQuery();
                }
            Run("PRAGMA user_version = 3;", tx);
            tx.Commit();
        }
        if (current < 4)
        {
            using var tx = _db.BeginTransaction();
            AddVersion4(tx);
            tx.Commit();
        }
        if (current < 5)
        {
            using var tx = _db.BeginTransaction();
            AddVersion5(tx);
            tx.Commit();
        }
        if (current < 6)
        {
            using var tx = _db.BeginTransaction();
            AddVersion6(tx);
            tx.Commit();
        }
        if (current < 7)
        {
            using var tx = _db.BeginTransaction();
            AddVersion7(tx);
            tx.Commit();
        }
        if (current < 8)
        {
            using var tx = _db.BeginTransaction();
            AddVersion8(tx);
            tx.Commit();
        }
        if (current < 9)
        {
            using var tx = _db.BeginTransaction();
            AddVersion9(tx);
            tx.Commit();
        }
        if (current < 10)
        {
            using var tx = _db.BeginTransaction();
            AddVersion10(tx);
            tx.Commit();
        }
        if (current < 11)
        {
            using var tx = _db.BeginTransaction();
            AddVersion11(tx);
            tx.Commit();
        }
        if (current < 12)
        {
            using var tx = _db.BeginTransaction();
            AddVersion12(tx);
            tx.Commit();
        }
        if (current < 13)
        {
            using var tx = _db.BeginTransaction();
            AddVersion13(tx);
            tx.Commit();
        }
        if (current < 14)
        {
            using var tx = _db.BeginTransaction();
            AddVersion14(now, tx);
            tx.Commit();
        }
        if (current < 15)
        {
            using var tx = _db.BeginTransaction();
            AddVersion15(tx);
            tx.Commit();
        }
        if (current < 16)
        {
            using var tx = _db.BeginTransaction();
            AddVersion16(tx);
            tx.Commit();
        }
        // Files at version 16 and at version 17 both go to AddVersion18.
        if (current < 18)
        {
            using var tx = _db.BeginTransaction();
            AddVersion18(tx);
            tx.Commit();
        }
        // Compared with SchemaVersion, which is 19, so any file below it runs AddVersion19.
        if (current < SchemaVersion)
        {
            using var tx = _db.BeginTransaction();
            AddVersion19(tx);
            tx.Commit();
        }
    }

    // --- ตาราง 'แมป' รหัสของลูกค้า → รหัส Obtalix (จดครั้งเดียว ใช้ได้ทุกชุดรหัสของลูกค้ารายนั้น) ---

    public IReadOnlyList<string> CodeSets()
    {
        var rows = new List<string>();
        // Set names are distinct values in code_match, so a set exists only while it holds at
        // least one match.
        using var cmd = Command("SELECT DISTINCT set_name FROM code_match ORDER BY set_name");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows.Add(reader.GetString(0));
        return rows;
    }

    public IReadOnlyDictionary<string, string> CodeMatches(string set)
    {
        var rows = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps client code to library code for one set; an unknown set gives an empty dictionary.
        using var cmd = Command("SELECT client_code, obtalix_code FROM code_match WHERE set_name = $s");
        cmd.Parameters.AddWithValue("$s", set);
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows[reader.GetString(0)] = reader.GetString(1);
        return rows;
    }

    // Obtalix code = "" deletes the link, so a user can undo a mapping they no longer trust.
    public void SaveCodeMatch(string set, string clientCode, string obtalixCode)
    {
        // Both an empty string and null for obtalixCode take the delete branch.
        using var cmd = obtalixCode is { Length: > 0 }
            ? Command("INSERT INTO code_match (set_name, client_code, obtalix_code) VALUES ($s, $c, $k) ON CONFLICT(set_name, client_code) DO UPDATE SET obtalix_code = $k")
            : Command("DELETE FROM code_match WHERE set_name = $s AND client_code = $c");
        // The set name is trimmed; the client code is stored as given.
        cmd.Parameters.AddWithValue("$s", set.Trim());
        cmd.Parameters.AddWithValue("$c", clientCode);
        // $k is added only for the insert form, the only one that uses it.
        if (obtalixCode is { Length: > 0 }) cmd.Parameters.AddWithValue("$k", obtalixCode);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// IF NOT EXISTS lets this run on a file that already has the table; the version bump shares
    /// the same command.
    /// </summary>
    private void AddVersion19(SqliteTransaction tx) => Run("CREATE TABLE IF NOT EXISTS code_match (set_name TEXT NOT NULL, client_code TEXT NOT NULL, obtalix_code TEXT NOT NULL, PRIMARY KEY (set_name, client_code)); PRAGMA user_version = 19;", tx);

    private void AddVersion18(SqliteTransaction tx)
    {
        // Seed costs are keyed by code so that each moved-to code can find its seed remark.
        var items = LibrarySeed.Costs().ToDictionary(c => c.Code, StringComparer.Ordinal);
        foreach (var code in LibrarySeed.CodeMoves().Values)
        {
            if (!items.TryGetValue(code, out var item) || item.Remark.Length == 0) continue;
            // Rewrites the stored remark when it is empty, or when the seed remark is the stored
            // one followed by ' · รหัสเดิม ' and more text. For example, stored 'R' becomes the
            // seed's 'R · รหัสเดิม …', while any other stored remark is kept.
            using var cmd = Command("UPDATE cost SET remark = $r WHERE code = $c AND (remark = '' OR $r LIKE remark || ' · รหัสเดิม %')", tx);
            cmd.Parameters.AddWithValue("$r", item.Remark);
            cmd.Parameters.AddWithValue("$c", code);
            cmd.ExecuteNonQuery();
        }
        Run("PRAGMA user_version = 18;", tx);
    }

    /// <summary>
    /// Moves old six-character level-3 UniFormat codes to level-4 codes under the seed's level-3
    /// codes and records each applied move in uniformat_moved. It then adds the seed's level-4
    /// codes and renumbers sort.
    /// </summary>
    private void AddVersion16(SqliteTransaction tx)
    {
        Run("CREATE TABLE IF NOT EXISTS uniformat_moved (old TEXT PRIMARY KEY, new TEXT NOT NULL);", tx);
        var fresh = LibrarySeed.UniFormats();
        var renames = LibrarySeed.OldUniFormats();
        var movedChildren = new List<(string Old, string Parent, string NameTh)>();
        // Starts with every seed code and gains every stored code below, so NextChild is never
        // given a code that the seed or the file already uses.
        var existing = new HashSet<string>(fresh.Select(c => c.Code), StringComparer.Ordinal);

        using (var cmd = Command("SELECT code, parent, level, group_name FROM uniformat", tx))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read())
            {
                existing.Add(reader.GetString(0));
                // Only level-3 rows with six-character codes are moved; their parent and group
                // name are kept for matching.
                if (reader.GetInt64(2) == 3 && reader.GetString(0).Length == 6)
                    movedChildren.Add((reader.GetString(0), reader.GetString(1), reader.GetString(3)));
            }

        var fresh3 = fresh.Where(c => c.Level == 3).ToList();
        // Seed level-3 codes go in first with INSERT OR IGNORE, so they exist as targets; rows
        // already present stay as they are.
        foreach (var u in fresh3) InsertUniFormat(u, tx);
        var sectionTitles = fresh.Where(c => c.Level == 2).ToDictionary(c => c.Code, c => c.NameTh, StringComparer.Ordinal);

        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Ordinal order makes NextChild allocate the same codes on every run over the same data.
        foreach (var item in movedChildren.OrderBy(i => i.Old, StringComparer.Ordinal))
        {
            // An explicit rename from LibrarySeed.OldUniFormats wins over matching by name.
            if (renames.TryGetValue(item.Old, out var renamed)) { map[item.Old] = renamed; continue; }
            // The name to match is the row's own Thai name; failing that, the title of its parent
            // section in the seed; failing that, the parent code itself.
            var name = item.NameTh.Length > 0 ? item.NameTh : sectionTitles.GetValueOrDefault(item.Parent) ?? item.Parent;
            var target = fresh3.FirstOrDefault(c => c.Parent == item.Parent && c.NameTh == name);
            // When no seed level-3 under the same parent has that name, a new level-3 code is
            // allocated under the parent and inserted. If NextChild returns null, there is no
            // target and the row is not moved.
            if (target is null)
            {
                var code = UniFormat.NextChild(item.Parent, existing);
                if (code is not null)
                {
                    target = new UniFormatCode(code, item.Parent, 3, name, string.Empty, string.Empty, true, "", "", null);
                    InsertUniFormat(target, tx);
                    fresh3.Add(target);
                    existing.Add(code);
                }
            }
            if (target is not null)
            {
                // The moved row becomes a new child of the target; a null from NextChild leaves it
                // unmapped and where it was.
                var code = UniFormat.NextChild(target.Code, existing);
                if (code is not null)
                {
                    map[item.Old] = code;
                    existing.Add(code);
                }
            }
        }

        // Each move is applied to every table that names the code. UPDATE OR IGNORE leaves the
        // uniformat row and its WBS links in place if the new key is taken. Recipe and primary
        // rows use OR REPLACE, so they overwrite any row already at the new code. The parent
        // becomes the first five characters of the new code, and the level becomes 4.
        foreach (var (old, @new) in map)
        {
            foreach (var sql in new[]
            {
                "UPDATE OR IGNORE uniformat SET code = $n, parent = substr($n, 1, 5), level = 4 WHERE code = $o",
                "UPDATE OR REPLACE recipe SET code = $n WHERE code = $o",
                "UPDATE OR REPLACE uniformat_primary SET code = $n WHERE code = $o",
                "UPDATE OR IGNORE uniformat_wbs SET uniformat_code = $n WHERE uniformat_code = $o",
                "INSERT OR REPLACE INTO uniformat_moved (old, new) VALUES ($o, $n)",
            })
            {
                using var cmd = Command(sql, tx);
                cmd.Parameters.AddWithValue("$o", old);
                cmd.Parameters.AddWithValue("$n", @new);
                cmd.ExecuteNonQuery();
            }
        }
        // Seed level-4 codes go in after the moves; INSERT OR IGNORE keeps any row that already
        // holds such a code.
        foreach (var u in fresh.Where(c => c.Level == 4)) InsertUniFormat(u, tx);
        // Inserted rows carry sort 0, so sort is rebuilt as each row's rank by code, counting from
        // 0.
        Run("UPDATE uniformat SET sort = (SELECT COUNT(*) FROM uniformat AS o WHERE o.code < uniformat.code);", tx);
        Run("PRAGMA user_version = 16;", tx);
    }

    /// <summary>
    /// Inserts one code as active with sort 0, or does nothing if the code exists; AddVersion16
    /// renumbers sort afterwards.
    /// </summary>
    private void InsertUniFormat(UniFormatCode u, SqliteTransaction tx)
    {
        using var cmd = Command("INSERT OR IGNORE INTO uniformat (code, parent, level, name_th, name_en, unit, sort, active, group_name, spec, kg) VALUES ($c, $p, $l, $t, $e, $u, 0, 1, $g, $sp, $k)", tx);
        cmd.Parameters.AddWithValue("$c", u.Code); cmd.Parameters.AddWithValue("$p", u.Parent); cmd.Parameters.AddWithValue("$l", u.Level);
        cmd.Parameters.AddWithValue("$t", u.NameTh); cmd.Parameters.AddWithValue("$e", u.NameEn); cmd.Parameters.AddWithValue("$u", u.Unit);
        cmd.Parameters.AddWithValue("$g", u.Group); cmd.Parameters.AddWithValue("$sp", u.Spec);
        cmd.Parameters.AddWithValue("$k", u.Kg is { } v ? Str(v) : DBNull.Value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>รหัส UniFormat เดิม → รหัสใหม่ ของรหัสที่ย้ายไปแล้ว</summary>
    public IReadOnlyDictionary<string, string> MovedUniFormats()
    {
        // ReorderUniFormats keeps the new column current, so each old code maps to the code its
        // row has now.
        var rows = new Dictionary<string, string>(StringComparer.Ordinal);
        using var cmd = Command("SELECT old, new FROM uniformat_moved");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) rows[reader.GetString(0)] = reader.GetString(1);
        return rows;
    }

    /// <summary>
    /// Applies every seed cost-code move to cost, cost_wbs, price_log and recipe JSON, in the
    /// caller's transaction.
    /// </summary>
    private void AddVersion15(SqliteTransaction tx)
    {
        // ย้ายรหัสสินค้าตาม seed ไปทุกตารางที่อ้างถึง
        foreach (var (old, @new) in LibrarySeed.CodeMoves())
            foreach (var sql in new[]
            {
                "UPDATE OR IGNORE cost SET code = $n WHERE code = $o",
                "UPDATE OR IGNORE cost_wbs SET cost_code = $n WHERE cost_code = $o",
                "UPDATE price_log SET code = $n WHERE code = $o",
                "UPDATE recipe SET items = replace(items, '\"' || $o || '\"', '\"' || $n || '\"') WHERE instr(items, $o) > 0",
            })
            {
                // OR IGNORE on cost and cost_wbs keeps the old row if the new key is taken;
                // price_log has no unique code, so all its rows move. In recipes only the code
                // wrapped in double quotes is replaced. With old 'C1' and new 'C2', '"C1"' becomes
                // '"C2"' while '"C12"' is untouched; instr only narrows the rows scanned.
                using var cmd = Command(sql, tx);
                cmd.Parameters.AddWithValue("$o", old);
                cmd.Parameters.AddWithValue("$n", @new);
                cmd.ExecuteNonQuery();
            }
        Run("PRAGMA user_version = 15;", tx);
    }

    /// <summary>
    /// Adds group_name, spec and kg to uniformat when they are absent, rebuilds the UniFormat
    /// tables and recipes from defaults, then reapplies draft seed prices.
    /// </summary>
    private void AddVersion14(DateTimeOffset now, SqliteTransaction tx)
    {
        // Has checks each column first, so a file that already has some of them does not fail on a
        // duplicate ALTER.
        foreach (var (name, type) in new[]
            {
                ("group_name", "TEXT NOT NULL DEFAULT ''"),
                ("spec", "TEXT NOT NULL DEFAULT ''"),
                ("kg", "TEXT")
            })
            if (!Has("uniformat", name, tx)) Run($"ALTER TABLE uniformat ADD COLUMN {name} {type};", tx);
        // Clears codes, WBS links, primary units and recipes, so local edits to them give way to
        // the defaults inserted next.
        Run("DELETE FROM uniformat; DELETE FROM uniformat_wbs; DELETE FROM uniformat_primary; DELETE FROM recipe;", tx);
        InsertUniFormats(tx);
        foreach (var (code, wbs) in UniFormat.DefaultWbs) InsertLink(code, wbs, tx);
        foreach (var (code, items) in Obtalix.Core.Estimate.Library.Recipes.Defaults) UpsertRecipe(code, items, tx);
        // Read inside tx through CostsIn, because this transaction is pending on the connection.
        var existing = CostsIn(tx).ToDictionary(c => c.Code, StringComparer.Ordinal);
        foreach (var draft in LibrarySeed.Costs().Where(c => c.PriceDate == LibrarySeed.DraftPriceDate))
        {
            var current = existing.GetValueOrDefault(draft.Code);
            // Draft seed prices are reapplied only to new codes or to rows whose source is still
            // "prisavan"; items the user has priced are left alone.
            if (current is not null && current.Source != "prisavan") continue;
            // An existing row keeps its own shop, brand, source, links, active flag, barcode and
            // description; only name, unit, rates, price date and remark come from the draft.
            var item = current is null ? draft : current with
            {
                Name = draft.Name,
                Unit = draft.Unit,
                MatRate = draft.MatRate,
                LabRate = draft.LabRate,
                PriceDate = draft.PriceDate,
                Remark = draft.Remark
            };
            // Passing current means price_log gains a row only for new codes or changed rates.
            UpsertCost(item, current, now, tx);
        }
        Run("PRAGMA user_version = 14;", tx);
    }

    private bool Has(string table, string column, SqliteTransaction tx)
    {
        using var cmd = Command("SELECT COUNT(*) FROM pragma_table_info($t) WHERE name = $n", tx);
        cmd.Parameters.AddWithValue("$t", table);
        cmd.Parameters.AddWithValue("$n", column);
        return Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) > 0;
    }

    private void AddVersion13(SqliteTransaction tx)
    {
        // Same reset as in AddVersion14 but without the column changes; existing UniFormat data,
        // links, primaries and recipes are replaced by defaults.
        Run("DELETE FROM uniformat; DELETE FROM uniformat_wbs; DELETE FROM uniformat_primary; DELETE FROM recipe;", tx);
        InsertUniFormats(tx);
        foreach (var (code, wbs) in UniFormat.DefaultWbs) InsertLink(code, wbs, tx);
        foreach (var (code, items) in Obtalix.Core.Estimate.Library.Recipes.Defaults) UpsertRecipe(code, items, tx);
        Run("PRAGMA user_version = 13;", tx);
    }

    private void AddVersion12(SqliteTransaction tx)
    {
        // Adds active only if the column is absent; its default sets every existing row to 1.
        using (var cmd = Command("SELECT COUNT(*) FROM pragma_table_info('uniformat') WHERE name = 'active'", tx))
            if (Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 0)
                Run("ALTER TABLE uniformat ADD COLUMN active INTEGER NOT NULL DEFAULT 1;", tx);
        Run("PRAGMA user_version = 12;", tx);
    }

    private void AddVersion11(SqliteTransaction tx)
    {
        // No schema change; this step only advances user_version.
        Run("PRAGMA user_version = 11;", tx);
    }

    private void AddVersion10(SqliteTransaction tx)
    {
        // Creates the per-code primary-kind table if it is absent, and bumps the version in the
        // same command.
        Run("CREATE TABLE IF NOT EXISTS uniformat_primary (code TEXT PRIMARY KEY, kind TEXT NOT NULL); PRAGMA user_version = 10;", tx);
    }

    private void AddVersion9(SqliteTransaction tx)
    {
        // Another version bump with no table change.
        Run("PRAGMA user_version = 9;", tx);
    }

    private void AddVersion7(SqliteTransaction tx)
    {
        // Only records version 7; the table layout is untouched.
        Run("PRAGMA user_version = 7;", tx);
    }

    private void AddVersion8(SqliteTransaction tx)
    {
        // Recipes stored now, as raw JSON keyed by code.
        var current = new Dictionary<string, string>(StringComparer.Ordinal);
        using (var cmd = Command("SELECT code, items FROM recipe", tx))
        using (var reader = cmd.ExecuteReader())
            while (reader.Read()) current[reader.GetString(0)] = reader.GetString(1);
        foreach (var (code, fresh) in Obtalix.Core.Estimate.Library.Recipes.Defaults)
        {
            // A stored recipe is stale when, after decoding, it still equals Recipes.FirstDefaults
            // for its code, compared item by item.
            var stale = current.TryGetValue(code, out var json) && Obtalix.Core.Estimate.Library.Recipes.FirstDefaults.TryGetValue(code, out var first) && Obtalix.Core.Estimate.Library.Recipes.FromJson(json).SequenceEqual(first);
            // Writes the current default for codes with no recipe or with a stale one; a recipe
            // that differs from its first default is left as it is.
            if (!current.ContainsKey(code) || stale) UpsertRecipe(code, fresh, tx);
        }
        Run("PRAGMA user_version = 8;", tx);
    }

    /// <summary>
    /// Creates the quantity-rule table if it is absent, and bumps the version in the same command.
    /// </summary>
    private void AddVersion6(SqliteTransaction tx) => Run("CREATE TABLE IF NOT EXISTS qty_rule (code TEXT PRIMARY KEY, json TEXT NOT NULL); PRAGMA user_version = 6;", tx);

    private void AddVersion5(SqliteTransaction tx)
    {
        // Creates the recipe table, then fills it with Recipes.Defaults in the same transaction.
        Run("CREATE TABLE recipe (code TEXT PRIMARY KEY, items TEXT NOT NULL);", tx);
        foreach (var (code, items) in Obtalix.Core.Estimate.Library.Recipes.Defaults) UpsertRecipe(code, items, tx);
        Run("PRAGMA user_version = 5;", tx);
    }

    private void UpsertRecipe(string code, IReadOnlyList<RecipeItem> items, SqliteTransaction tx)
    {
        // An empty list deletes the code's recipe; otherwise the JSON from Recipes.ToJson is
        // inserted or replaces the stored text.
        using var cmd = Command(items.Count == 0 ? "DELETE FROM recipe WHERE code = $c" : "INSERT INTO recipe (code, items) VALUES ($c, $i) ON CONFLICT(code) DO UPDATE SET items = $i", tx);
        cmd.Parameters.AddWithValue("$c", code);
        if (items.Count > 0) cmd.Parameters.AddWithValue("$i", Obtalix.Core.Estimate.Library.Recipes.ToJson(items));
        cmd.ExecuteNonQuery();
    }

    private void AddVersion4(SqliteTransaction tx)
    {
        // The first uniformat shape has no active, group_name, spec or kg columns; AddVersion12
        // and AddVersion14 add them.
        Run("CREATE TABLE uniformat (code TEXT PRIMARY KEY, parent TEXT NOT NULL, level INTEGER NOT NULL, name_th TEXT NOT NULL,\n    name_en TEXT NOT NULL, unit TEXT NOT NULL, sort INTEGER NOT NULL);\nCREATE TABLE uniformat_wbs (uniformat_code TEXT NOT NULL, wbs_code TEXT NOT NULL, PRIMARY KEY (uniformat_code, wbs_code));", tx);
        // Seeds the codes and the default WBS links right after creating the tables.
        InsertUniFormats(tx);
        foreach (var (code, wbs) in UniFormat.DefaultWbs) InsertLink(code, wbs, tx);
        Run("PRAGMA user_version = 4;", tx);
    }

    private void InsertUniFormats(SqliteTransaction tx)
    {
        // sort counts from 0 in seed order, so listing order follows the seed.
        var sort = 0;
        foreach (var item in LibrarySeed.UniFormats())
        {
            // Has is asked for each row. The long column list is used once AddVersion14 has added
            // group_name, so the same method serves steps 4, 13 and 14.
            using var cmd = Command(Has("uniformat", "group_name", tx)
                ? "INSERT INTO uniformat (code, parent, level, name_th, name_en, unit, sort, group_name, spec, kg) VALUES ($c, $p, $l, $t, $e, $u, $s, $g, $sp, $k)"
                : "INSERT INTO uniformat (code, parent, level, name_th, name_en, unit, sort) VALUES ($c, $p, $l, $t, $e, $u, $s)", tx);
            cmd.Parameters.AddWithValue("$c", item.Code);
            cmd.Parameters.AddWithValue("$p", item.Parent);
            cmd.Parameters.AddWithValue("$l", item.Level);
            cmd.Parameters.AddWithValue("$t", item.NameTh);
            cmd.Parameters.AddWithValue("$e", item.NameEn);
            cmd.Parameters.AddWithValue("$u", item.Unit);
            cmd.Parameters.AddWithValue("$s", sort++);
            cmd.Parameters.AddWithValue("$g", item.Group);
            cmd.Parameters.AddWithValue("$sp", item.Spec);
            cmd.Parameters.AddWithValue("$k", item.Kg is { } v ? Str(v) : DBNull.Value);
            cmd.ExecuteNonQuery();
        }
    }

    private void InsertLink(string code, string wbs, SqliteTransaction tx)
    {
        // The composite primary key makes a repeated link a no-op under INSERT OR IGNORE.
        using var cmd = Command("INSERT OR IGNORE INTO uniformat_wbs (uniformat_code, wbs_code) VALUES ($u, $w)", tx);
        cmd.Parameters.AddWithValue("$u", code);
        cmd.Parameters.AddWithValue("$w", wbs);
        cmd.ExecuteNonQuery();
    }

    private void AddVersion2(SqliteTransaction tx)
    {
        // The new columns default to '' so existing cost rows satisfy NOT NULL; the master-format
        // and brand tables start empty.
        Run("ALTER TABLE cost ADD COLUMN barcode TEXT NOT NULL DEFAULT '';\nALTER TABLE cost ADD COLUMN description TEXT NOT NULL DEFAULT '';\nCREATE TABLE masterformat (code TEXT PRIMARY KEY, name TEXT NOT NULL);\nCREATE TABLE brand (code TEXT PRIMARY KEY, name TEXT NOT NULL);\nPRAGMA user_version = 2;", tx);
    }

    private void SeedVersion2(SqliteTransaction tx)
    {
        // INSERT OR IGNORE keeps names the user already edited and adds only codes not yet
        // present.
        foreach (var item in LibrarySeed.MasterFormats())
            using (var cmd = Command("INSERT OR IGNORE INTO masterformat (code, name) VALUES ($c, $n)", tx))
            {
                cmd.Parameters.AddWithValue("$c", item.Code);
                cmd.Parameters.AddWithValue("$n", item.Name);
                cmd.ExecuteNonQuery();
            }
        foreach (var item in LibrarySeed.Brands())
            using (var cmd = Command("INSERT OR IGNORE INTO brand (code, name) VALUES ($c, $n)", tx))
            {
                cmd.Parameters.AddWithValue("$c", item.Code);
                cmd.Parameters.AddWithValue("$n", item.Name);
                cmd.ExecuteNonQuery();
            }
    }

    /// <summary>
    /// Microsoft.Data.Sqlite runs every semicolon-separated statement in one command, which the
    /// migration scripts rely on.
    /// </summary>
    private void Run(string sql, SqliteTransaction tx)
    {
        using var cmd = Command(sql, tx);
        cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns a command bound to tx that the caller must dispose; binding the pending transaction
    /// is what lets the command run while it is open.
    /// </summary>
    private SqliteCommand Command(string sql, SqliteTransaction? tx = null)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = tx;
        return cmd;
    }

    /// <summary>
    /// The round-trip 'O' format keeps the offset and full precision; PriceHistory reads it back
    /// with DateTimeOffset.Parse.
    /// </summary>
    private static string Iso(DateTimeOffset t) => t.ToString("O", CultureInfo.InvariantCulture);
    /// <summary>
    /// Invariant culture keeps '.' as the decimal point whatever the machine culture, matching Dec.
    /// </summary>
    private static string Str(decimal value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// NumberStyles.Float accepts a sign, a decimal point and an exponent but no group separators;
    /// invariant culture matches Str.
    /// </summary>
    private static decimal Dec(string text) => decimal.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
}
