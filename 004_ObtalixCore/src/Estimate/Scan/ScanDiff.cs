/*
 * Compares an earlier and a current model scan by UniqueId, using ordinal matching, and keeps one
 * entry for each element that was added, removed or changed. Compare indexes both scans, walks the
 * current one for additions and edits, then walks the earlier one for removals. Describe lists the
 * differences for each matched pair.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obtalix.Core.Estimate.Scan;

public sealed class ScanDiff
{
    /// <summary>
    /// Two quantities count as equal unless they differ by strictly more than these amounts, so a
    /// difference exactly at the tolerance is not reported.
    /// </summary>
    private const double LengthTolerance = 0.0005; //  0.5 mm
    private const double AreaTolerance = 0.00005;  //  0.5 cm²
    private const double VolumeTolerance = 0.0000005;

    private readonly Dictionary<string, ScanChange> _changes;
    private ScanDiff(Dictionary<string, ScanChange> changes) => _changes = changes;

    /// <summary>
    /// Shared empty result for a first scan: every lookup yields null and all counts are zero.
    /// </summary>
    public static ScanDiff None { get; } = new([]);

    public ScanDiffCounts Counts => new(
        Added: _changes.Values.Count(c => c.Kind == ScanChangeKind.Added),
        Removed: _changes.Values.Count(c => c.Kind == ScanChangeKind.Removed),
        Changed: _changes.Values.Count(c => c.Kind == ScanChangeKind.Changed));

    public IReadOnlyCollection<ScanChange> Changes => _changes.Values;

    /// <summary>UniqueId ไม่อยู่ใน = ไม่มีอะไรเปลี่ยน</summary>
    public ScanChange? Of(string uniqueId) => _changes.GetValueOrDefault(uniqueId);

    /// <summary>จำนวนที่ "หาย" ในหมวดนี้</summary>
    public int RemovedIn(ScanCategory category)
        => _changes.Values.Count(c => c.Kind == ScanChangeKind.Removed && c.Old.Category == category);

    /// <summary>
    /// เทียบตาม UniqueId เท่านั้น ไม่ใช่ ElementId
    /// </summary>
    public static ScanDiff Compare(ModelScan? before, ModelScan now)
    {
        ArgumentNullException.ThrowIfNull(now);
        if (before is null) return None; // ครั้งแรก — ไม่มีอะไรให้เทียบ

        // Index keeps only the first element for each duplicated UniqueId, so later duplicates
        // never take part in the comparison.
        var was = Index(before.Elements);
        var cur = Index(now.Elements);
        Dictionary<string, ScanChange> changes = new(StringComparer.Ordinal);

        foreach (var (id, e) in cur)
            if (!was.TryGetValue(id, out var prev))
                changes[id] = new(id, ScanChangeKind.Added, null, e, []);
            else
            {
                // A matched element gets an entry only when Describe finds a difference; an
                // unchanged element has no entry, and Of returns null for it.
                var what = Describe(prev, e);
                if (what.Count > 0)
                    changes[id] = new(id, ScanChangeKind.Changed, prev, e, what);
            }

        // Removed entries keep the earlier element in Old and leave New null, and RemovedIn reads
        // the category from Old.
        foreach (var (id, e) in was)
            if (!cur.ContainsKey(id))
                changes[id] = new(id, ScanChangeKind.Removed, e, null, []);

        return new(changes);
    }

    private static Dictionary<string, ScanElement> Index(IEnumerable<ScanElement> elements)
    {
        Dictionary<string, ScanElement> map = new(StringComparer.Ordinal);
        foreach (var e in elements) map.TryAdd(e.UniqueId, e);
        return map;
    }

    private static List<string> Describe(ScanElement was, ScanElement now)
    {
        List<string> what = [];
        if (was.TypeKey != now.TypeKey) what.Add($"Type {was.TypeName} → {now.TypeName}");
        if (was.LevelName != now.LevelName) what.Add($"Level {was.LevelName} → {now.LevelName}");
        // Example: 3.0000 → 3.0004 m differs by 0.0004 and is ignored, while 3.0000 → 3.0010 is
        // reported even though both values print as 3.00.
        if (Math.Abs(was.LengthM - now.LengthM) > LengthTolerance)
            what.Add($"ยาว {F(was.LengthM, 2)} → {F(now.LengthM, 2)} m");
        if (Math.Abs(was.AreaM2 - now.AreaM2) > AreaTolerance)
            what.Add($"พื้นที่ {F(was.AreaM2, 2)} → {F(now.AreaM2, 2)} m²");
        if (Math.Abs(was.VolumeM3 - now.VolumeM3) > VolumeTolerance)
            what.Add($"ปริมาตร {F(was.VolumeM3, 3)} → {F(now.VolumeM3, 3)} m³");
        if (was.Demolished != now.Demolished)
            what.Add(now.Demolished ? "เป็นรื้อถอน" : "ไม่รื้อถอนแล้ว");
        // Geometry is checked only when nothing above changed, so a moved element is still
        // reported but the move is never added alongside other differences.
        if (what.Count == 0 && was.GeometryKey != now.GeometryKey)
            what.Add("ตำแหน่ง/รูปทรง"); // ยอดเท่าเดิม แต่ย้ายที่ — ยังต้องแจ้ง
        return what;
    }

    /// <summary>
    /// Invariant culture always prints '.' as the decimal point.
    /// </summary>
    private static string F(double value, int places) => value.ToString("F" + places, CultureInfo.InvariantCulture);
}
