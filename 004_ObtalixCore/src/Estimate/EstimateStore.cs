/*
 * Keeps an estimate's editable state in a SQLite file beside the model. It holds settings as
 * key/value rows in meta, per-type overrides, code picks, cost edits, line formulas, wall-tie
 * profiles, AI codes, WBS and client-code maps, manual lines, numbered BOQ revisions and numbered
 * scan snapshots. Open opens the connection, runs Migrate to bring the schema up to SchemaVersion
 * one step at a time, then records or checks the owning project id. Reads turn JSON columns back
 * into objects with enums as names. Writes go through Insert, which binds values to $a, $b… in
 * order, and multi-row saves run inside a transaction that is committed last.
 */
using System.Globalization;
using System.Text.Json;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Rebar;
using Obtalix.Core.Sections;
using Obtalix.Core.WallTies;
using Microsoft.Data.Sqlite;

namespace Obtalix.Core.Estimate;

/// <summary>
/// ไฟล์ประมาณราคา — sidecar SQLite ของ .ifc.
///
/// รุ่นของ schema อยู่ใน PRAGMA user_version; เปิดไฟล์รุ่นใหม่ด้วยรุ่นเก่าให้บอกให้อัปเดต
/// </summary>
public sealed class EstimateStore : IDisposable
{
    /// <summary>
    /// Highest user_version that Migrate stamps; the final migration step writes this value, so
    /// raising it needs a matching step, and a file already above it makes Open throw.
    /// </summary>
    public const int SchemaVersion = 20;

    // enum เซฟเป็นชื่อ — ไม่งั้นเซฟเป็นเลข
    private static readonly JsonSerializerOptions Json = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    /// <summary>Revision มีฟิลด์ public — ต้อง IncludeFields</summary>
    private static readonly JsonSerializerOptions RevisionJson = new()
    {
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
        IncludeFields = true,
    };

    /// <summary>
    /// The single connection owned by this instance; every command is created from it and Dispose
    /// closes it.
    /// </summary>
    private readonly SqliteConnection _db;

    /// <summary>
    /// Private so only Open builds an instance, and only after the connection is open.
    /// </summary>
    private EstimateStore(SqliteConnection db, string path)
    {
        _db = db;
        Path = path;
    }

    /// <summary>path ของไฟล์ sidecar</summary>
    public string Path { get; }

    /// <summary>
    /// project_id ที่เขียนในไฟล์ เมื่อไม่ตรงกับโครงการที่เปิด — null ถ้าตรง หรือยังไม่เคยเขียน
    /// </summary>
    public string MadeForAnotherProject { get; private set; }

    /// <summary>ไฟล์ข้าง .ifc: ชื่อเดียวกัน นามสกุล .obtalix.db</summary>
    public static string PathFor(string modelPath) =>
        System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(modelPath) ?? string.Empty,
            System.IO.Path.GetFileNameWithoutExtension(modelPath) + ".obtalix.db");

    /// <summary>
    /// Order matters: open the connection, migrate, then read meta. Example: the first open with
    /// projectId "P" writes "P"; a later open with "Q" leaves the row as "P", sets
    /// MadeForAnotherProject to "P", and still returns a usable store.
    /// </summary>
    public static EstimateStore Open(string path, string projectId, DateTimeOffset now)
    {
        // Pooling off → Dispose ปิด handle จริง
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path,
            Pooling = false,
        }.ToString());
        // With the library's default mode, opening a path that does not exist creates an empty
        // file, which Migrate then builds from version 0.
        conn.Open();

        var store = new EstimateStore(conn, path);
        // Any failure in Migrate or the meta calls disposes the store, closing the connection,
        // before rethrowing, so no handle stays open on the file.
        try
        {
            store.Migrate(now);
            // Meta gives null when the key has no row, which marks a file whose owner was never
            // written.
            var owner = store.Meta("project_id");
            if (owner is null) store.SetMeta("project_id", projectId);
            else if (!string.Equals(owner, projectId, StringComparison.Ordinal))
                store.MadeForAnotherProject = owner;
            return store;
        }
        catch
        {
            store.Dispose();
            throw;
        }
    }

    public void Dispose() => _db.Dispose();

    /// <summary>การเงิน — ไม่มีแถว = EstimateFinance.Default</summary>
    public EstimateFinance Finance()
    {
        // Finance is one JSON value in meta; a stored JSON literal null deserializes to null and
        // also falls back to Default.
        var raw = Meta("finance");
        if (raw is null) return EstimateFinance.Default;
        return JsonSerializer.Deserialize<EstimateFinance>(raw, Json) ?? EstimateFinance.Default;
    }

    public void SaveFinance(EstimateFinance finance)
    {
        ArgumentNullException.ThrowIfNull(finance);
        // Upserts the whole object over the previous JSON; no field-level merge happens.
        SetMeta("finance", JsonSerializer.Serialize(finance, Json));
    }

    /// <summary>
    /// ดูตามชั้น — ไม่มีแถว (ไฟล์เก่า) = ไม่
    /// </summary>
    public bool ByLevel() => Meta("by_level") == "1";

    /// <summary>
    /// Written as "1" or "0"; ByLevel tests for exactly "1", so any other stored text reads as
    /// false.
    /// </summary>
    public void SaveByLevel(bool byLevel) => SetMeta("by_level", byLevel ? "1" : "0");

    /// <summary>บริษัท + ผู้ประเมิน — ไม่มีแถว = ยังไม่ตั้งค่า</summary>
    public BoqReportSettings ReportSettings() =>
        new(Guid.TryParse(Meta("report_company"), out var id) ? id : null,
            Meta("report_estimator") ?? string.Empty);

    public void SaveReportSettings(BoqReportSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // A null CompanyId is stored as an empty string, which Guid.TryParse rejects, so
        // ReportSettings reads it back as null; "D" is a hyphenated form TryParse accepts.
        SetMeta("report_company", settings.CompanyId?.ToString("D") ?? string.Empty);
        // Trimmed before saving, so the estimator text reads back without surrounding spaces.
        SetMeta("report_estimator", settings.Estimator.Trim());
    }

    public IReadOnlyList<TypeOverride> Overrides()
    {
        var list = new List<TypeOverride>();
        // Sorted by both key columns so the list order is stable between calls.
        using var cmd = Command("SELECT json FROM overrides ORDER BY type_key, item_id");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(JsonSerializer.Deserialize<TypeOverride>(reader.GetString(0), Json));
        return list;
    }

    /// <summary>ว่างทั้งหมดของ type นั้น = ลบแถว; ไม่เก็บแถวเปล่า</summary>
    public void SaveOverrides(string typeKey, IEnumerable<TypeOverride> edits)
    {
        // Replace-all for one type: every existing row of typeKey is deleted first, so an item
        // missing from edits loses its override; the transaction rolls back on dispose if an
        // insert throws.
        using var tx = _db.BeginTransaction();
        Insert("DELETE FROM overrides WHERE type_key = $a", tx, typeKey);
        // Each edit's TypeKey is overwritten with the argument so the stored JSON matches its row;
        // two edits with the same ItemId collapse under INSERT OR REPLACE, the later one winning.
        foreach (var edit in edits.Where(e => !e.IsEmpty))
            Insert("INSERT OR REPLACE INTO overrides (type_key, item_id, json) VALUES ($a, $b, $c)",
                   tx, typeKey, edit.ItemId, JsonSerializer.Serialize(edit with { TypeKey = typeKey }, Json));
        tx.Commit();
    }

    public IReadOnlyList<CodePick> CodePicks()
    {
        var list = new List<CodePick>();
        using var cmd = Command("SELECT code, item_id, used FROM code_picks ORDER BY code, item_id");
        using var reader = cmd.ExecuteReader();
        // The used column holds 0 or 1 and is read back as a bool through any non-zero value.
        while (reader.Read())
            list.Add(new CodePick(reader.GetString(0), reader.GetString(1), reader.GetInt64(2) != 0));
        return list;
    }

    /// <summary>
    /// The whole truth for one code.
    /// </summary>
    public void SaveCodePicks(string code, IEnumerable<CodePick> picks)
    {
        // Same replace-all pattern as SaveOverrides, but picks with On false are kept as rows with
        // used 0 rather than dropped.
        using var tx = _db.BeginTransaction();
        Insert("DELETE FROM code_picks WHERE code = $a", tx, code);
        foreach (var p in picks)
            Insert("INSERT OR REPLACE INTO code_picks (code, item_id, used) VALUES ($a, $b, $c)",
                   tx, code, p.ItemId, p.On ? 1 : 0);
        tx.Commit();
    }

    public IReadOnlyList<CostEdit> CostEdits()
    {
        var list = new List<CostEdit>();
        // One row per cost code, returned sorted by that code.
        using var cmd = Command("SELECT json FROM cost_edits ORDER BY cost_code");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(JsonSerializer.Deserialize<CostEdit>(reader.GetString(0), Json));
        return list;
    }

    public void SaveCostEdit(CostEdit edit)
    {
        // Deletes the code's row, then inserts only a non-empty edit, so saving an empty edit
        // clears it.
        using var tx = _db.BeginTransaction();
        Insert("DELETE FROM cost_edits WHERE cost_code = $a", tx, edit.CostCode);
        if (!edit.IsEmpty)
            Insert("INSERT INTO cost_edits (cost_code, json) VALUES ($a, $b)",
                   tx, edit.CostCode, JsonSerializer.Serialize(edit, Json));
        tx.Commit();
    }

    public IReadOnlyList<LineFormula> LineFormulas()
    {
        var list = new List<LineFormula>();
        using var cmd = Command(
            "SELECT code, item_id, formula, round_up, by_length, waste_pct FROM line_formulas ORDER BY code, item_id");
        using var reader = cmd.ExecuteReader();
        // Nullable columns become null; the others go through GetValue and Convert so whichever
        // numeric storage class SQLite returns is accepted.
        while (reader.Read()) list.Add(new LineFormula(
            reader.GetString(0), reader.GetString(1), reader.GetString(2),
            reader.IsDBNull(3) ? null : Convert.ToDecimal(reader.GetValue(3), CultureInfo.InvariantCulture),
            reader.IsDBNull(4) ? null : Convert.ToInt64(reader.GetValue(4), CultureInfo.InvariantCulture) != 0,
            reader.IsDBNull(5) ? null : Convert.ToDecimal(reader.GetValue(5), CultureInfo.InvariantCulture)));
        return list;
    }

    public void SaveLineFormula(string code, string itemId, LineFormula own)
    {
        // Keyed by code and item id; a null or empty formula only deletes the row.
        using var tx = _db.BeginTransaction();
        Insert("DELETE FROM line_formulas WHERE code = $a AND item_id = $b", tx, code, itemId);
        // Decimals are written as double because SQLite has no decimal type and are read back with
        // Convert.ToDecimal; example: a WastePct of 5 is stored as 5.0 and read back as 5.
        if (own is not null && !own.IsEmpty)
            Insert("INSERT INTO line_formulas (code, item_id, formula, round_up, by_length, waste_pct) " +
                   "VALUES ($a, $b, $c, $d, $e, $f)",
                   tx, code, itemId, own.Formula.Trim(),
                   own.RoundUp is { } r ? (object)(double)r : DBNull.Value,
                   own.ByLength is { } b ? (object)(b ? 1 : 0) : DBNull.Value,
                   own.WastePct is { } w ? (object)(double)w : DBNull.Value);
        tx.Commit();
    }

    public IReadOnlyDictionary<string, TieProfile> WallTieProfiles()
    {
        var map = new Dictionary<string, TieProfile>(StringComparer.Ordinal);
        // No ORDER BY because the result is a dictionary keyed by type_key with ordinal
        // comparison.
        using var cmd = Command("SELECT type_key, json FROM wall_ties");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) map[reader.GetString(0)] = JsonSerializer.Deserialize<TieProfile>(reader.GetString(1), Json);
        return map;
    }

    /// <summary>
    /// A single upsert statement, so it runs without a transaction; an existing type_key keeps its
    /// row and only its json changes.
    /// </summary>
    public void SaveWallTieProfile(string typeKey, TieProfile profile) =>
        Insert("INSERT INTO wall_ties (type_key, json) VALUES ($a, $b) " +
               "ON CONFLICT(type_key) DO UPDATE SET json = $b", null, typeKey, JsonSerializer.Serialize(profile, Json));

    public IReadOnlyDictionary<string, AiCode> AiCodes()
    {
        var map = new Dictionary<string, AiCode>(StringComparer.Ordinal);
        using var cmd = Command("SELECT type_key, code, name, confidence FROM ai_codes");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) map[reader.GetString(0)] = new AiCode(reader.GetString(1), reader.GetString(2), reader.GetString(3));
        return map;
    }

    public void SaveAiCodes(IReadOnlyDictionary<string, AiCode> codes)
    {
        using var tx = _db.BeginTransaction();
        // Upserts each entry and deletes nothing, so keys missing from codes keep their earlier
        // rows; this merges rather than replaces.
        foreach (var (typeKey, code) in codes)
            Insert("INSERT INTO ai_codes (type_key, code, name, confidence) VALUES ($a, $b, $c, $d) " +
                   "ON CONFLICT(type_key) DO UPDATE SET code = $b, name = $c, confidence = $d",
                   tx, typeKey, code.Code, code.Name, code.Confidence);
        tx.Commit();
    }

    public IReadOnlyDictionary<string, string> TypeWbs()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        using var cmd = Command("SELECT type_key, wbs FROM type_wbs");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) map[reader.GetString(0)] = reader.GetString(1);
        return map;
    }

    public void SetTypeWbs(string typeKey, string wbs)
    {
        using var tx = _db.BeginTransaction();
        // Null or empty wbs deletes the mapping; example: SetTypeWbs("T", "") removes T's row
        // instead of storing an empty value.
        if (wbs is { Length: > 0 })
            Insert("INSERT INTO type_wbs (type_key, wbs) VALUES ($a, $b) " +
                   "ON CONFLICT(type_key) DO UPDATE SET wbs = $b", tx, typeKey, wbs);
        else
            Insert("DELETE FROM type_wbs WHERE type_key = $a", tx, typeKey);
        tx.Commit();
    }

    public IReadOnlyDictionary<string, string> ClientCodes()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        // Maps each client code to the code stored in obtalix_code.
        using var cmd = Command("SELECT client_code, obtalix_code FROM client_codes");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) map[reader.GetString(0)] = reader.GetString(1);
        return map;
    }

    /// <summary>code set ของไฟล์นี้ — ว่าง หรือยังไม่เคยตั้ง = null</summary>
    public string CodeSet()
    {
        // SaveCodeSet stores null as an empty string, and an empty value reads back here as null.
        var set = Meta("code_set");
        return set is { Length: > 0 } ? set : null;
    }

    /// <summary>
    /// Trimmed first, so an all-space value is stored empty and CodeSet then returns null.
    /// </summary>
    public void SaveCodeSet(string set) => SetMeta("code_set", set?.Trim() ?? string.Empty);

    /// <summary>
    /// Parse receives the raw JSON under section_profile, or null when that key was never saved.
    /// </summary>
    public SectionSet SectionSet() => Obtalix.Core.Sections.SectionSet.Parse(Meta("section_profile"));

    public void SaveSectionSet(Obtalix.Core.Sections.SectionSet set) => SetMeta("section_profile", set.ToJson());

    /// <summary>
    /// Same pattern as SectionSet, with the table stored as JSON under rebar_bends.
    /// </summary>
    public RebarBendTable BendTable() => RebarBendTable.Parse(Meta("rebar_bends"));

    public void SaveBendTable(RebarBendTable table) => SetMeta("rebar_bends", table.ToJson());

    public void SetClientCode(string clientCode, string obtalixCode)
    {
        using var tx = _db.BeginTransaction();
        // An empty obtalixCode removes the mapping, in the same way as SetTypeWbs.
        if (obtalixCode is { Length: > 0 })
            Insert("INSERT INTO client_codes (client_code, obtalix_code) VALUES ($a, $b) " +
                   "ON CONFLICT(client_code) DO UPDATE SET obtalix_code = $b",
                   tx, clientCode, obtalixCode);
        else
            Insert("DELETE FROM client_codes WHERE client_code = $a", tx, clientCode);
        tx.Commit();
    }

    /// <summary>
    /// บรรทัด manual เรียงตามลำดับที่เพิ่ม
    /// </summary>
    public IReadOnlyList<ManualLine> ManualLines()
    {
        var list = new List<ManualLine>();
        // Sorted by ord, which SaveManualLine assigns when a line is first inserted.
        using var cmd = Command("SELECT json FROM manual ORDER BY ord");
        using var reader = cmd.ExecuteReader();
        while (reader.Read()) list.Add(JsonSerializer.Deserialize<ManualLine>(reader.GetString(0), Json));
        return list;
    }

    public void SaveManualLine(ManualLine line)
    {
        ArgumentNullException.ThrowIfNull(line);
        // A new id takes ord = max + 1, or 1 in an empty table; an existing id keeps its ord and
        // only its json changes, so editing a line does not move it.
        Insert("INSERT INTO manual (id, ord, json) VALUES ($a, (SELECT COALESCE(MAX(ord), 0) + 1 FROM manual), $b)\r\n" +
               "ON CONFLICT(id) DO UPDATE SET json = $b",
               tx: null, line.Id, JsonSerializer.Serialize(line, Json));
    }

    /// <summary>
    /// Deleting leaves a gap in ord; the remaining lines keep their relative order.
    /// </summary>
    public void DeleteManualLine(string id) => Insert("DELETE FROM manual WHERE id = $a", null, id);

    /// <summary>
    /// ออก BOQ revision ใหม่ — เลขถัดจากตัวสูงสุดที่มีอยู่
    /// </summary>
    public BoqRevision IssueRevision(BoqRevision draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        // The number query and the insert share one transaction so the new number is read and used
        // together.
        using var tx = _db.BeginTransaction();
        // ไม่ใช่ COUNT(*)+1 — ลบตัวกลางแล้วเลขจะซ้ำกับของเดิม
        using var next = Command("SELECT COALESCE(MAX(number), 0) + 1 FROM boq_revisions", tx);
        // The returned revision is the draft with the assigned Number and no PdfPath, which is
        // exactly what gets serialized.
        var rev = draft with
        {
            Number = Convert.ToInt32(next.ExecuteScalar(), CultureInfo.InvariantCulture),
            PdfPath = null, // export ครั้งนี้ยังไม่เกิด — กรอกทีหลัง
        };
        // issued_at uses the round-trip "O" text and grand uses invariant decimal text, so
        // Revisions can list them without deserializing the whole revision JSON.
        Insert("INSERT INTO boq_revisions (number, issued_at, grand, json) VALUES ($a, $b, $c, $d)",
               tx, rev.Number,
               rev.IssuedAt.ToString("O", CultureInfo.InvariantCulture),
               rev.Totals.GrandTotal.ToString(CultureInfo.InvariantCulture),
               JsonSerializer.Serialize(rev, RevisionJson));
        tx.Commit();
        return rev;
    }

    public IReadOnlyList<BoqRevisionInfo> Revisions()
    {
        var list = new List<BoqRevisionInfo>();
        // Newest first, and only the summary columns are read.
        using var cmd = Command("SELECT number, issued_at, grand, pdf_path FROM boq_revisions ORDER BY number DESC");
        using var reader = cmd.ExecuteReader();
        while (reader.Read())
            list.Add(new BoqRevisionInfo(reader.GetInt32(0),
                DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
                decimal.Parse(reader.GetString(2), NumberStyles.Float, CultureInfo.InvariantCulture),
                reader.IsDBNull(3) ? null : reader.GetString(3)));
        return list;
    }

    public BoqRevision Revision(int number)
    {
        using var cmd = Command("SELECT json, pdf_path FROM boq_revisions WHERE number = $n");
        cmd.Parameters.AddWithValue("$n", number);
        using var reader = cmd.ExecuteReader();
        // An unknown number throws instead of returning null.
        if (!reader.Read()) throw new InvalidOperationException($"ไม่พบ {BoqRevisions.Label(number)}");
        // pdf_path comes from its own column, not the JSON, because the JSON was saved without a
        // path and SetRevisionPdf fills in the column later.
        return (JsonSerializer.Deserialize<BoqRevision>(reader.GetString(0), RevisionJson)
                ?? throw new InvalidOperationException($"อ่าน {BoqRevisions.Label(number)} ไม่ได้"))
            with { PdfPath = reader.IsDBNull(1) ? null : reader.GetString(1) };
    }

    /// <summary>
    /// An unknown number updates no rows and raises no error.
    /// </summary>
    public void SetRevisionPdf(int number, string path) =>
        Insert("UPDATE boq_revisions SET pdf_path = $a WHERE number = $b", null, path, number);

    /// <summary>snapshot ทุก scan — ไม่แทนของเดิม</summary>
    public ModelScan SaveScan(IReadOnlyList<ScanElement> elements, int skippedOptions, DateTimeOffset now)
    {
        // Numbering works like IssueRevision: max + 1 inside one transaction, so earlier scans are
        // never overwritten.
        using var tx = _db.BeginTransaction();
        using var next = Command("SELECT COALESCE(MAX(number), 0) + 1 FROM scans", tx);
        var number = Convert.ToInt32(next.ExecuteScalar(), CultureInfo.InvariantCulture);
        Insert("INSERT INTO scans (number, at, skipped, json) VALUES ($a, $b, $c, $d)",
               tx, number, now.ToString("O", CultureInfo.InvariantCulture), skippedOptions,
               JsonSerializer.Serialize(elements, Json));
        tx.Commit();
        // Built from the arguments, not re-read from the file.
        return new ModelScan(number, now, elements, skippedOptions);
    }

    /// <summary>รุ่นล่าสุด — null = ยังไม่เคย scan</summary>
    public ModelScan LatestScan() =>
        ReadScan("SELECT number, at, skipped, json FROM scans ORDER BY number DESC LIMIT 1", null);

    /// <summary>รุ่นก่อน number นั้น</summary>
    public ModelScan ScanBefore(int number) =>
        ReadScan("SELECT number, at, skipped, json FROM scans WHERE number < $n ORDER BY number DESC LIMIT 1", number);

    /// <summary>
    /// Both callers select number, at, skipped, json in that order; $n is bound only when a number
    /// is given. Example: with scans 1, 2, 3, ScanBefore(3) returns 2 and ScanBefore(1) returns
    /// null.
    /// </summary>
    private ModelScan ReadScan(string sql, int? number)
    {
        using var cmd = Command(sql);
        if (number is { } n) cmd.Parameters.AddWithValue("$n", n);
        using var reader = cmd.ExecuteReader();
        if (!reader.Read()) return null;
        // A stored JSON null becomes an empty list, so callers always get a list.
        var elements = JsonSerializer.Deserialize<List<ScanElement>>(reader.GetString(3), Json)
                       ?? new List<ScanElement>();
        return new ModelScan(reader.GetInt32(0), DateTimeOffset.Parse(reader.GetString(1), CultureInfo.InvariantCulture),
            elements, reader.GetInt32(2));
    }

    /// <summary>
    /// Each block runs only when the file's version is below that block's number, so a new file
    /// runs every step in order and a file at 15 runs 16 through SchemaVersion. Each step commits
    /// its own user_version, so a failure leaves the file at the last finished step and the next
    /// Open resumes from there.
    /// </summary>
    private void Migrate(DateTimeOffset now)
    {
        using var version = Command("PRAGMA user_version;");
        var v = Convert.ToInt32(version.ExecuteScalar(), CultureInfo.InvariantCulture);
        // Stops before any change, so the file stays readable by the newer add-in.
        if (v > SchemaVersion)
            throw new InvalidOperationException("ไฟล์ประมาณราคานี้มาจาก OBTALIX รุ่นที่ใหม่กว่า — อัปเดต add-in ก่อนเปิด");
        if (v < 1)
        {
            using var tx = _db.BeginTransaction();
            // The meta table, version 1 and created_at commit together; SetMeta gets tx because a
            // command on a connection with an open transaction must be enlisted in it.
            Run("CREATE TABLE IF NOT EXISTS meta (key TEXT PRIMARY KEY, value TEXT NOT NULL); PRAGMA user_version = 1;", tx);
            SetMeta("created_at", now.ToString("O", CultureInfo.InvariantCulture), tx);
            tx.Commit();
        }
        if (v < 2) Step("CREATE TABLE IF NOT EXISTS scans (number INTEGER PRIMARY KEY, at TEXT NOT NULL, skipped INTEGER NOT NULL, json TEXT NOT NULL);", 2);
        if (v < 3)
        {
            // Removes tables and meta keys that later versions no longer read.
            Step("DROP TABLE IF EXISTS groups; DROP TABLE IF EXISTS lines; DROP TABLE IF EXISTS ratios;\r\n" +
                 "DROP TABLE IF EXISTS choices; DROP TABLE IF EXISTS revisions;\r\n" +
                 "DELETE FROM meta WHERE key IN ('quantities_at', 'type_codes');", 3);
        }
        if (v < 4) Step("CREATE TABLE IF NOT EXISTS overrides (type_key TEXT NOT NULL, item_id TEXT NOT NULL, json TEXT NOT NULL, PRIMARY KEY (type_key, item_id));", 4);
        if (v < 5) Step("CREATE TABLE IF NOT EXISTS manual (id TEXT PRIMARY KEY, ord INTEGER NOT NULL, json TEXT NOT NULL);", 5);
        if (v < 6) Step("CREATE TABLE IF NOT EXISTS boq_revisions (number INTEGER PRIMARY KEY, issued_at TEXT NOT NULL, grand TEXT NOT NULL, pdf_path TEXT, json TEXT NOT NULL);", 6);
        if (v < 7) Step("CREATE TABLE IF NOT EXISTS wall_ties (type_key TEXT PRIMARY KEY, json TEXT NOT NULL);", 7);
        if (v < 8) Step("CREATE TABLE IF NOT EXISTS ai_codes (type_key TEXT PRIMARY KEY, code TEXT NOT NULL, name TEXT NOT NULL, confidence TEXT NOT NULL);", 8);
        if (v < 9) Step("CREATE TABLE IF NOT EXISTS type_wbs (type_key TEXT PRIMARY KEY, wbs TEXT NOT NULL);", 9);
        if (v < 10) Step("CREATE TABLE IF NOT EXISTS client_codes (client_code TEXT PRIMARY KEY, obtalix_code TEXT NOT NULL);", 10);
        if (v < 11) Step("CREATE TABLE IF NOT EXISTS type_code (type_key TEXT PRIMARY KEY, code TEXT NOT NULL);", 11);
        if (v < 12) Step("DELETE FROM type_code; DELETE FROM client_codes; DELETE FROM ai_codes;", 12);
        if (v < 13) Step("DELETE FROM type_code; DELETE FROM client_codes; DELETE FROM ai_codes;", 13);
        if (v < 14)
        {
            // Rewrites quoted code values inside the stored JSON of overrides and manual lines;
            // the surrounding quotes mean only whole JSON strings match, so "A" is replaced but
            // "AB" is left alone. With no moves the step only stamps version 14.
            var moves = string.Join(" ", LibrarySeed.CodeMoves().Select(m =>
                $"UPDATE overrides SET json = replace(json, '\"{m.Key}\"', '\"{m.Value}\"');" +
                $" UPDATE manual SET json = replace(json, '\"{m.Key}\"', '\"{m.Value}\"');"));
            Step(moves, 14);
        }
        if (v < 15) Step("CREATE TABLE IF NOT EXISTS code_picks (code TEXT NOT NULL, item_id TEXT NOT NULL, used INTEGER NOT NULL, PRIMARY KEY (code, item_id));", 15);
        if (v < 16)
        {
            // Renames old codes in four tables in one transaction and stamps 16 with Run, because
            // Step cannot bind parameters. Only code_picks can collide on its key, and UPDATE OR
            // REPLACE drops the clashing row so the rename goes through.
            using var tx = _db.BeginTransaction();
            foreach (var (oldCode, newCode) in UniFormat.OldCodes)
                foreach (var query in new[]
                         {
                             "UPDATE OR REPLACE code_picks SET code = $b WHERE code = $a",
                             "UPDATE type_code SET code = $b WHERE code = $a",
                             "UPDATE ai_codes SET code = $b WHERE code = $a",
                             "UPDATE client_codes SET obtalix_code = $b WHERE obtalix_code = $a",
                         })
                    Insert(query, tx, oldCode, newCode);
            Run("PRAGMA user_version = 16;", tx);
            tx.Commit();
        }
        // Both tables are created in one step; the later columns are added in steps 18 to
        // SchemaVersion.
        if (v < 17) Step("CREATE TABLE IF NOT EXISTS cost_edits (cost_code TEXT PRIMARY KEY, json TEXT NOT NULL);\r\n" +
                         "CREATE TABLE IF NOT EXISTS line_formulas (code TEXT NOT NULL, item_id TEXT NOT NULL, formula TEXT NOT NULL, PRIMARY KEY (code, item_id));", 17);
        // ALTER ADD COLUMN ไม่มี IF NOT EXISTS — เช็กคอลัมน์ก่อน
        if (v < 18) { using var c = Command("SELECT COUNT(*) FROM pragma_table_info('line_formulas') WHERE name = 'round_up'"); Step(Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) > 0 ? string.Empty : "ALTER TABLE line_formulas ADD COLUMN round_up INTEGER;", 18); }
        // When the column already exists, Step gets an empty string and only stamps the version.
        if (v < 19) { using var c = Command("SELECT COUNT(*) FROM pragma_table_info('line_formulas') WHERE name = 'by_length'"); Step(Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) > 0 ? string.Empty : "ALTER TABLE line_formulas ADD COLUMN by_length INTEGER;", 19); }
        // The last step checks against SchemaVersion, so it stamps the current version.
        if (v < SchemaVersion) { using var c = Command("SELECT COUNT(*) FROM pragma_table_info('line_formulas') WHERE name = 'waste_pct'"); Step(Convert.ToInt32(c.ExecuteScalar(), CultureInfo.InvariantCulture) > 0 ? string.Empty : "ALTER TABLE line_formulas ADD COLUMN waste_pct REAL;", SchemaVersion); }
    }

    private void Step(string sql, int version)
    {
        using var tx = _db.BeginTransaction();
        // The command text may hold several statements; all of them run within tx.
        Run(sql + $" PRAGMA user_version = {version};", tx);
        tx.Commit();
    }

    private string Meta(string key)
    {
        // ExecuteScalar returns null when no row matches, and the as string cast also yields null
        // for non-text values.
        using var cmd = Command("SELECT value FROM meta WHERE key = $k");
        cmd.Parameters.AddWithValue("$k", key);
        return cmd.ExecuteScalar() as string;
    }

    /// <summary>
    /// Upsert on key; tx is optional so Migrate can write meta inside its own transaction.
    /// </summary>
    private void SetMeta(string key, string value, SqliteTransaction tx = null) =>
        Insert("INSERT INTO meta (key, value) VALUES ($a, $b) " +
               "ON CONFLICT(key) DO UPDATE SET value = $b", tx, key, value);

    /// <summary>$a.. ตามลำดับของ values</summary>
    private void Insert(string sql, SqliteTransaction tx, params object[] values)
    {
        using var cmd = Command(sql, tx);
        // Parameter names follow position; example: three values bind to $a, $b, $c, and SQL may
        // use one name twice, as the upserts do with $b.
        for (var i = 0; i < values.Length; i++) cmd.Parameters.AddWithValue("$" + (char)('a' + i), values[i]);
        cmd.ExecuteNonQuery();
    }

    private void Run(string sql, SqliteTransaction tx)
    {
        using var cmd = Command(sql, tx);
        cmd.ExecuteNonQuery();
    }

    private SqliteCommand Command(string sql, SqliteTransaction tx = null)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        // Commands must carry the open transaction, if any; a null tx runs the command on its own.
        cmd.Transaction = tx;
        return cmd;
    }
}
