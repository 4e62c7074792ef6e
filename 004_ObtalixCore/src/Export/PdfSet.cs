using Obtalix.Core.Naming;
using System.IO;

namespace Obtalix.Core.Export;

/// <summary>
/// ชุดไฟล์พิมพ์รวมชุด — ผู้ใช้เลือกหลายไฟล์จาก history แล้วจัดรายหน้า
/// (เรียง / ย้าย / หมุน / ถอดออก) ก่อนพิมพ์เป็นไฟล์เดียว
/// </summary>
public sealed class PdfSet
{
    /// <summary>ป้ายในชื่อไฟล์เมื่อชุดปนจากหลาย CD</summary>
    public const string CombinedSource = "ชุดรวม";

    private readonly List<PdfSetPage> _pages;
    private readonly string _projectName, _firstSource;

    /// <summary>อ่าน history ของไฟล์ — หน้าถูกเรียงตามลำดับไฟล์ที่ใส่มา</summary>
    // หน้าที่ไม่มี label (เช่นไฟล์เก่าใน history หรือมี label น้อยกว่าจำนวนหน้า)
    // ใช้ชื่อไฟล์ + เลขหน้าแทน
    public PdfSet(IEnumerable<(PdfHistoryEntry Entry, int Pages)> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var list = files.ToList();
        // The project name is the first non-blank one among the files in input order; an empty
        // file list leaves both name fields as empty strings.
        _projectName = list.Select(f => f.Entry.ProjectName).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? "";
        _firstSource = list.Select(f => NameSource(f.Entry)).FirstOrDefault() ?? "";
        // Pages are laid out file by file in input order, each file contributing its page indices
        // 0..Pages-1; a Pages count of zero adds nothing for that file.
        _pages = [.. list.SelectMany(f => Enumerable.Range(0, f.Pages)
            .Select(i => new PdfSetPage(
                f.Entry.Id, f.Entry.Path, i,
                i < f.Entry.PageLabels.Count && !string.IsNullOrWhiteSpace(f.Entry.PageLabels[i])
                    ? f.Entry.PageLabels[i]
                    : $"{Path.GetFileNameWithoutExtension(f.Entry.Path)} หน้า {i + 1}")))];
    }

    /// <summary>ทุกหน้าในลำดับจัด (รวมหน้าที่ถอดออก ไว้กู้ภายหลัง)</summary>
    public IReadOnlyList<PdfSetPage> Pages => _pages;

    /// <summary>หน้าที่จะพิมพ์จริง</summary>
    public IReadOnlyList<PdfSetPage> Kept => [.. _pages.Where(p => !p.Removed)];

    /// <summary>ย้ายหน้า จากตำแหน่ง <paramref name="from"/> ไป index <paramref name="to"/></summary>
    public void Move(int from, int to)
    {
        // An out-of-range source is ignored, while the target is clamped after removal, so
        // 0..Count-1 of the shortened list is the valid landing range.
        if (from < 0 || from >= _pages.Count) return;
        var p = _pages[from];
        _pages.RemoveAt(from);
        _pages.Insert(Math.Clamp(to, 0, _pages.Count), p);
    }

    /// <summary>หมุนหน้าที่ระบุ (องศาถูกทำให้อยู่ในช่วง 0–359)</summary>
    public void Rotate(IEnumerable<int> indices, int degrees) => Change(indices,
        p => p with { Rotation = (p.Rotation + degrees) % 360 is var r && r < 0 ? r + 360 : (p.Rotation + degrees) % 360 });

    /// <summary>ถอดหน้าออก (กู้คืนได้ด้วย <see cref="Restore"/>)</summary>
    public void Remove(IEnumerable<int> indices) => Change(indices, p => p with { Removed = true });

    /// <summary>ใส่กลับ</summary>
    public void Restore(IEnumerable<int> indices) => Change(indices, p => p with { Removed = false });

    /// <summary>
    /// ลากหน้ามาวางในช่อง <paramref name="gap"/> (0..จำนวนหน้าในชุด
    /// — ช่อง k = ก่อนหน้า k, 0 = หน้าแรก, N = หลังหน้าท้าย; ช่องติดตัวเอง
    /// = ไม่ทำอะไร)
    /// </summary>
    public void MoveToGap(int from, int gap)
    {
        if (from < 0 || from >= _pages.Count) return;
        // A gap after the page shifts down by one because removing the page first closes its slot:
        // moving page 2 to gap 5 inserts at index 4, and gaps 2 and 3 both leave it in place.
        Move(from, gap > from ? gap - 1 : gap);
    }

    /// <summary>
    /// เรียงหน้าทั้งชุดตามป้ายหน้าแบบ natural order (เช่น A101-2 มาก่อน A101-10)
    /// รวมหน้าที่ถอดออกด้วย
    /// </summary>
    public void SortBySheetNumber()
    {
        // OrderBy is stable, so pages with equal labels keep their current relative order; the
        // sorted copy is taken before clearing because the query reads _pages lazily.
        var sorted = _pages.OrderBy(p => p.Label, NaturalOrder.Instance).ToList();
        _pages.Clear();
        _pages.AddRange(sorted);
    }

    /// <summary>history entry ของชุดใหม่ หลังส่งออก (ป้ายต้นทาง = ชุดรวม)</summary>
    public PdfHistoryEntry ToEntry(string id, string path, DateTime at) =>
        new(id, path, _projectName, CombinedSource, at, [.. Kept.Select(p => p.Label)]);

    /// <summary>ชื่อเสนอ: {ต้นทางไฟล์แรก หรือชื่อโปรเจกต์}_ชุดรวม_{เวลา}</summary>
    public string DefaultName(DateTime at) => DefaultName(_firstSource, _projectName, at);

    /// <summary>ชื่อเสนอจาก history entry เดียว</summary>
    public static string DefaultName(PdfHistoryEntry first, DateTime at) => DefaultName(NameSource(first), first.ProjectName, at);

    /// <summary>
    /// ต้นทางที่ใช้ตั้งชื่อ: ไฟล์นอกใช้ชื่อไฟล์ PDF เอง นอกนั้นใช้ชื่อไฟล์ต้นทาง
    /// </summary>
    private static string NameSource(PdfHistoryEntry entry) =>
        entry.SourceFile == "ไฟล์นอก"
            ? Path.GetFileNameWithoutExtension(entry.Path)
            : entry.SourceFile;

    /// <summary>ชื่อเสนอชุดรวม</summary>
    public static string DefaultName(string sourceFile, string projectName, DateTime at)
    {
        // A source already tagged as combined is dropped so the tag does not appear twice in the
        // name; a name that sanitizes to empty falls back to the project, then to a fixed word.
        var file = sourceFile == CombinedSource ? "" : ExportNaming.Sanitize(sourceFile);
        if (file.Length == 0) file = ExportNaming.Sanitize(projectName);
        if (file.Length == 0) file = "OBTALIX";
        return $"{file}_{CombinedSource}_{ExportNaming.Stamp(at)}";
    }

    /// <summary>
    /// Indices refer to positions in Pages, not Kept, so removed pages still count; duplicates are
    /// applied once so a repeated index cannot rotate a page twice.
    /// </summary>
    private void Change(IEnumerable<int> indices, Func<PdfSetPage, PdfSetPage> change)
    {
        foreach (var i in indices.Distinct())
            if (i >= 0 && i < _pages.Count) _pages[i] = change(_pages[i]);
    }
}
