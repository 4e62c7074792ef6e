/*
 * Holds the readiness state behind a dialog: it checks a model snapshot against the UniFormat
 * catalog from the library, then layers AI answers and hand-picked codes onto the report, and
 * tracks which type keys are ticked for writing. Construction, Rematch, Recheck, RunAiAsync and
 * Pick all rebuild Report and the key lookup through Check, then adjust Selected. Reading and
 * writing the Revit model go only through host callbacks, with results handed back through done
 * actions. AI answers are saved through the host after each batch, and the asked set is passed to
 * batching.
 */
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Core.Estimate.Scan;
using Obtalix.Core.Online;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Obtalix.Ui;

/// <summary>ผลเช็กประมาณ 2 แบบ — เก็บคู่กันไว้เผื่อผู้ใช้อยากเทียบว่าของใหม่ต่างยังไง.</summary>
public sealed record ScanResult(ModelScan Scan, ModelScan Before, bool Kept);

/// <summary>
/// ความพร้อมรอบปัจจุบัน + สภาพใน dialog. คุยกับโมเดล Revit ผ่านฝั่งรัน (read/write) ไม่คุยเอง.
/// </summary>
internal sealed class ScanReadiness
{
    private readonly ReadinessHost _host;
    private readonly Func<LibraryStore> _openLibrary;
    /// <summary>
    /// Optional; when null, Check passes null matches to ReadinessCheck.Run.
    /// </summary>
    private readonly Func<LibraryStore, IReadOnlyDictionary<string, string>>? _matches;
    // คำตอบของ AI รวมตัวเก่าที่อ่านจากไฟล์ — ส่งชุดเดิมซ้ำ ๆ ไม่ถาม/ไม่เสีย credit อีก
    private readonly Dictionary<string, AiCode> _ai;
    // กี่ Type ที่ AI เคยตอบ (เลือกได้ หรือยืนยันว่าไม่มี) — จ่ายแล้วต้องไม่จ่ายซ้ำ แม้ไม่ได้อะไรกลับมา
    private readonly HashSet<string> _asked;
    // รหัสที่ผู้ใช้เลือกเอง — รอดการถาม AI/ตรวจซ้ำ เพราะไม่ใช่คำนวณพ่วง
    private readonly Dictionary<string, string> _handPicked = new(StringComparer.Ordinal);
    /// <summary>
    /// Replaced by Recheck, so every later Check runs against the newest scope.
    /// </summary>
    private ModelSnapshot? _model;
    private IReadOnlyList<UniFormatCode> _catalog = [];
    /// <summary>
    /// Rebuilt by every Check; maps each AiClassify key to the first TypeCheck with that key.
    /// </summary>
    private Dictionary<string, TypeCheck> _byKey = new(StringComparer.Ordinal);

    /// <paramref name="matches">ตัวที่แมตแบบ library-aware (เพื่อนบ้าน, UniFormat เจาะยุคตระกูล) — null ไว้เพื่อเทส.</paramref>
    public ScanReadiness(ReadinessHost host, Func<LibraryStore> openLibrary, ModelSnapshot model,
        Func<LibraryStore, IReadOnlyDictionary<string, string>>? matches = null)
    {
        _host = host;
        _openLibrary = openLibrary;
        _matches = matches;
        _model = model;
        // Copies the host's loaded answers into a fresh ordinal dictionary, or starts empty when
        // LoadAi is not wired.
        _ai = new Dictionary<string, AiCode>(host.LoadAi?.Invoke() ?? new Dictionary<string, AiCode>(), StringComparer.Ordinal);
        // Every loaded key counts as already asked, including answers whose code is empty.
        _asked = new HashSet<string>(_ai.Keys, StringComparer.Ordinal);
        // Must run after _ai is filled, because Check applies those answers to the report.
        Report = Check();
        // Initial ticks come from the same Confident helper as Sure, but with the flag false, so
        // the two sets can differ.
        Selected = new HashSet<string>(CodeWrites.Confident(Report, _ai, false), StringComparer.Ordinal);
    }

    public ReadinessReport Report { get; private set; }
    /// <summary>Type(คีย์ Type|ตระกูล) ที่ติ๊กไว้ใส่รหัส — default คือเท่าที่มีรหัส.</summary>
    public HashSet<string> Selected { get; }
    public AiBalance? Balance { get; private set; }
    public AiFailure? BalanceFailure { get; private set; }
    public bool Running { get; private set; }
    public bool Writing { get; private set; }
    /// <summary>null = ดูทุก Type · true/false = เฉพาะที่มั่นใจ(แมต/AI มั่นใจ) / ที่เหลือ.</summary>
    public bool? OnlySure { get; set; }
    public bool HasAnswers => _ai.Count > 0;
    /// <summary>ติ๊กได้ก็ต่อเมื่อโฮสต์ต่อสายใส่รหัสมา — โหมดงานย้อนหลังไม่ต่อ (ใช้ชุดเดิม 100%).</summary>
    public bool CanWrite => _host.WriteCodes != null;
    /// <summary>ทางเข้าบริการ AI ที่ใช้ credit — null = โฮสต์ไม่ได้ต่อมา.</summary>
    public IAiCredit? Ai => _host.Ai;

    /// <summary>
    /// Null when the key is not in the current report.
    /// </summary>
    public TypeCheck? Of(string key) => _byKey.GetValueOrDefault(key);
    /// <summary>รหัสนี้ผู้ใช้เลือกเอง.</summary>
    public bool IsPicked(string key) => _handPicked.ContainsKey(key);
    /// <summary>
    /// Gives the default AiCode when no answer is stored for the key.
    /// </summary>
    public AiCode AiOf(string key) => _ai.GetValueOrDefault(key);
    /// <summary>ติ๊กได้ แมตแน่ (ที่ AI มั่นใจรวมอยู่ด้วยแล้ว) — เซต "มั่นใจ" ของ readiness report ตัวเดียว ใช้ร่วมกับการใส่รหัส.</summary>
    public IReadOnlySet<string> Sure => CodeWrites.Confident(Report, _ai, true);
    /// <summary>อยากดูจุดที่เช็ก พร้อมคำแนะนำ/ตัวเลือก. ประเภทที่ระบบเช็กคัดออก(เช่น UniFormat ที่มีที่ Item)ไม่รวม.</summary>
    public IReadOnlyList<TypeCheck> ToFix => ReadinessView.ToFix(Report).SelectMany(c => c.Types.Where(t => !t.Coded)).ToList();
    /// <summary>
    /// Counts every type row in every category, so a key listed under two categories is counted
    /// twice.
    /// </summary>
    public int TypeCount => Report.Categories.Sum(c => c.Types.Count);
    /// <summary>แถวนี้ผ่านตัวกรอง OnlySure ไหม — กรองอยู่ = เฉพาะ Type ที่ยังไม่มีรหัส ตามกลุ่มมั่นใจ/ไม่มั่นใจ.</summary>
    public bool Shown(string key) => OnlySure is not { } sure
        || (_byKey.GetValueOrDefault(key) is { } t && !t.Coded && Sure.Contains(key) == sure);
    /// <summary>ติ๊กอยู่ = รหัสที่จะประกาศ แพสตัวเดียวกับปุ่ม — save ประมาณแล้วเปิดกลับมา ตรงกับที่เห็น.</summary>
    public IReadOnlyList<CodeWrite> Plan => CodeWrites.Plan(Report, Selected);
    /// <summary>ราคารอบ classify ใบนี้ — ดึงมาแสดงก่อนรัน ไม่ใช่โชว์หลังลองแล้วถูกด่าว่าไม่พอ.</summary>
    public int? Price => Balance?.PriceOf("boq.classify");
    /// <summary>ชุดคำถามที่จะส่งตอนนี้ — ตัวที่ตอบแล้วไม่ขอซ้ำ.</summary>
    public IReadOnlyList<AiBatch> Batches => AiClassify.Batches(Report, _catalog, 100, 18600, _asked);
    /// <summary>กี่ Type ยังไม่เคยถาม — 0 = กดไม่ได้.</summary>
    public int Unanswered => Batches.Sum(b => b.Keys.Count);

    /// <summary>
    /// Opens the library for this call only and disposes it at the end; _catalog is refreshed here,
    /// and Batches and Write both read it.
    /// </summary>
    private ReadinessReport Check()
    {
        using var lib = _openLibrary();
        _catalog = lib.UniFormats();
        // Order matters: the base check runs first, AI answers are applied to its result, and hand
        // picks are applied last on top.
        var report = CodeWrites.WithPicks(
            AiClassify.Apply(ReadinessCheck.Run(_model, _catalog, lib.UniFormatWbs(), _matches?.Invoke(lib)),
                _ai, _catalog),
            _handPicked, _catalog);
        // Grouping before ToDictionary keeps duplicate keys across categories from throwing; the
        // first row wins.
        _byKey = report.Categories.SelectMany(c => c.Types)
            .GroupBy(t => AiClassify.KeyOf(t.Type), StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        return report;
    }

    /// <summary>คำนวณรอบนี้ใหม่หลัง AI ตอบ.</summary>
    public void Rematch() => Report = Check();

    /// <summary>เช็กใหม่หลังอ่านขอบเขตใหม่ — คงที่เลือกไว้ แต่ Type ที่หายไป(ไม่ใช่ตระกูล)หลุด.</summary>
    public void Recheck(ModelSnapshot model)
    {
        _model = model;
        Report = Check();
        // Drops ticked keys that are missing from the new report or no longer Writable, e.g. a
        // type outside the newly read scope.
        Selected.RemoveWhere(k => _byKey.GetValueOrDefault(k) is not { } t || !CodeWrites.Writable(t));
    }

    public async Task LoadBalanceAsync()
    {
        // Without an AI service this does nothing, and Price stays null.
        if (_host.Ai is null) return;
        var answer = await _host.Ai.BalanceAsync(CancellationToken.None);
        // Balance takes answer.Value even when the call failed; BalanceFailure is cleared only on
        // success.
        Balance = answer.Value;
        BalanceFailure = answer.Ok ? null : answer.Failure;
    }

    /// <summary>
    /// ถาม AI เป็นชุด. ชุดถัดไปไม่รันถ้าชุดก่อนพลาด
    /// (เพดานต่อวัน/หมดเงิน) — เงินไม่เดิน คำตอบที่ได้แล้วยังใช้ได้. คืน (ข้อความสรุป, มีปัญหาไหม).
    /// </summary>
    public async Task<(string Status, bool HadProblem)> RunAiAsync(Action<string> progress)
    {
        // Returns an empty, problem-free status when AI is missing, a run is in progress, or no
        // balance is loaded yet, since Price comes from Balance.
        if (_host.Ai is null || Running || Price is not { } price) return ("", false);
        // Batches are fixed here; _asked grows during the loop, but the list does not.
        var batches = Batches;
        Running = true;
        var charged = 0;
        var found = 0;
        string? problem = null;
        try
        {
            for (var n = 0; n < batches.Count; n++)
            {
                progress(batches.Count > 1 ? $"AI กำลังเลือกรหัส… ชุด {n + 1}/{batches.Count}" : "AI กำลังเลือกรหัส…");
                var answer = await _host.Ai.RunAsync("boq.classify", batches[n].Input, CancellationToken.None);
                // Keeps the latest balance so that the failure wording uses current numbers.
                if (answer.Balance is not null) Balance = answer.Balance;
                if (!answer.Ok)
                {
                    problem = AiWording.Failure(answer.Failure!.Value, Balance, price);
                    // Any failure stops the remaining batches; a server failure also marks the
                    // balance as unreliable so the dialog can fetch it again.
                    if (answer.Failure != AiFailure.Server) break;
                    // งบที่รู้อาจไม่ใช่ค่าจริงแล้ว — ให้ตรวจยอดใหม่.
                    BalanceFailure = AiFailure.Server;
                    break;
                }
                // Only successful batches add to charged.
                charged += answer.Value.Charged;
                var got = AiClassify.Read(batches[n], answer.Value.Result);
                // Returned keys count as asked even when the code is empty, so they are not paid
                // for again.
                _asked.UnionWith(got.Keys);
                foreach (var (key, code) in got)
                {
                    _ai[key] = code;
                    // Only non-empty codes count; e.g. three answers with one empty code add 2.
                    if (code.Code.Length > 0) found++;
                }
                // จำลงไฟล์ทันทีทีละชุด — เปิดใหม่คำตอบโหลดจากไฟล์ ไม่ต้องถามซ้ำ.
                try
                {
                    _host.SaveAi?.Invoke(got);
                }
                catch (Exception exc)
                {
                    // A save failure does not stop the loop; a later failure overwrites this
                    // message.
                    problem = "บันทึกผล AI ลงไฟล์ประมาณราคาไม่ได้: " + exc.Message;
                }
            }
        }
        finally
        {
            // Resets Running even if RunAsync throws, so the button is not locked.
            Running = false;
        }
        Report = Check();
        // Adds to the existing ticks without removing any.
        Selected.UnionWith(CodeWrites.Confident(Report, _ai, false));
        // Counts every batched key, not only those answered; e.g. batches of 100 and 40 give 140
        // even if the second batch failed.
        var total = batches.Sum(b => b.Keys.Count);
        var summary = charged > 0
            ? $"AI เลือกรหัสแล้ว {found:N0} จาก {total:N0} Type · ใช้ {charged:N0} credit"
              + " — ติ๊กตัวที่มั่นใจไว้ให้ ตรวจแล้วกด ใส่รหัสลงโมเดล"
            : null;
        // With charges and a problem, both parts are joined; with no charges and no problem, the
        // status is empty.
        return problem is null
            ? (summary ?? "", false)
            : (summary is null ? problem : summary + " · " + problem, true);
    }

    /// <summary>
    /// เปิดตัวเลือกรหัสให้ Type นี้ — ยกเลิกหรือเลือกรหัสเดิม = ไม่เปลี่ยน.
    /// ได้ = จำ + ติ๊ก (เปลี่ยนใจแก้เองได้).
    /// </summary>
    public bool Pick(Window owner, TypeCheck t)
    {
        // Hand picks are stored by the same key that Check and Selected use.
        var key = AiClassify.KeyOf(t.Type);
        var current = t.Suggestion?.Code;
        string? code;
        using (var lib = _openLibrary())
            code = AssemblyCodePicker.Pick(owner, "เลือก Assembly Code ให้ " + t.Type.TypeName, lib, current, out _);
        // Cancelling or choosing the current code leaves the state unchanged and returns false.
        if (code is null || code == current) return false;
        _handPicked[key] = code;
        Report = Check();
        Selected.Add(key);
        return true;
    }

    /// <summary>
    /// ใส่รหัสที่ติ๊กไว้ลงโมเดลผ่านโฮสต์ — ผลกลับมาทาง done.
    /// </summary>
    public void Write(Action<string, bool> status, Action<CodeWriteResult?> done)
    {
        var plan = Plan;
        // Returns quietly when the host has no writer or nothing is ticked.
        if (_host.WriteCodes is null || plan.Count == 0) return;
        string? catalog = null;
        // The table file is written only when the report needs the table loaded, and it is
        // overwritten each time.
        if (CodeWrites.LoadsTable(Report))
        {
            try
            {
                // ไฟล์ตาราง UniFormat ที่โฮสต์โหลดเข้าโมเดล — เขียนใหม่ทุกครั้งจากคลัง.
                var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit");
                Directory.CreateDirectory(folder);
                catalog = Path.Combine(folder, "OBTALIX_ThaiUniFormat.txt");
                File.WriteAllText(catalog, UniFormatFile.Write(_catalog, _host.CategoryId), UniFormatFile.Encoding);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                status("สร้างไฟล์ Thai UniFormat ไม่ได้: " + e.Message, true);
                // An IO or access error stops the write before Writing is set.
                return;
            }
        }
        Writing = true;
        status($"กำลังใส่ Assembly Code {plan.Count:N0} Type…", false);
        // Writing stays true until the host invokes the callback.
        _host.WriteCodes(plan, catalog, result =>
        {
            Writing = false;
            // ผล null = ยังไม่ได้ใส่ — คงที่ติ๊กไว้ ยิงใหม่ได้
            if (result is not null) Selected.Clear();
            done(result);
        });
    }

    /// <summary>อ่านโมเดลใหม่แล้วเช็กซ้ำ — ของรอบก่อนตามไม่ทันทุกแก้.</summary>
    public void ReadModel(Action<bool> done) => _host.ReadModel(s =>
    {
        // A null snapshot leaves the report untouched, and done receives false.
        if (s is not null) Recheck(s);
        done(s is not null);
    });
}
