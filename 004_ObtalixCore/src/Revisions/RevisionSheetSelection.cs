namespace Obtalix.Core.Revisions;

/// <summary>หนึ่งแถวของขั้นเลือกชีต — ชีต และมีเมฆของ revision นี้กี่ก้อน (ตาม counter)</summary>
public sealed record RevisionSheetRow(RevisionSheet Sheet, int CloudCount, bool Locked, bool Ticked);

/// <summary>
/// ขั้น "เลือกชีต" ของการออกแบบแก้ไข
///
/// ชีตที่มีเมฆของ revision นั้น หรือผูก revision นั้นไว้แล้ว ติ๊กมาให้และล็อกไว้ — ปลดไม่ได้
/// ชีตอื่นผู้ใช้ติ๊ก/ปลดได้ต่อชีต
///
/// การติ๊ก/ปลดคืน selection ใหม่ ไม่แก้ตัวเดิม
/// </summary>
public sealed class RevisionSheetSelection
{
    private RevisionSheetSelection(string? revisionGlobalId, IReadOnlyList<RevisionSheetRow> rows)
    {
        RevisionGlobalId = revisionGlobalId;
        Rows = rows;
    }

    public string? RevisionGlobalId { get; }
    public IReadOnlyList<RevisionSheetRow> Rows { get; }

    /// <summary>
    /// revisionGlobalId null = ออก revision ใหม่ (ยังไม่มี key — ไม่มีชีตใดติ๊กมาให้)
    /// นับเมฆ per revision จาก counter ของชีต
    /// </summary>
    public static RevisionSheetSelection For(string? revisionGlobalId, IEnumerable<RevisionSheet> sheets)
    {
        ArgumentNullException.ThrowIfNull(sheets);

        var rows = sheets.Select(sheet =>
        {
            // For a new revision nothing is counted or locked: every row starts unticked and the
            // user picks the sheets.
            if (revisionGlobalId is null)
            {
                return new RevisionSheetRow(sheet, 0, Locked: false, Ticked: false);
            }

            // A revision missing from the sheet's counter counts as zero clouds rather than
            // failing.
            var count = sheet.CloudsByRevision.TryGetValue(revisionGlobalId, out var metered) ? metered : 0;
            // ชีตที่ผูก revision นี้ไว้แล้ว แม้ยังไม่มี cloud ก็นับว่าใส่ revision นี้
            var wearsIt = count > 0 || sheet.AddedRevisions.Contains(revisionGlobalId);
            // Sheets that already carry the revision start ticked and locked, so Toggle can never
            // untick them.
            return new RevisionSheetRow(sheet, count, Locked: wearsIt, Ticked: wearsIt);
        }).ToList();

        return new RevisionSheetSelection(revisionGlobalId, rows);
    }

    public RevisionSheetSelection Toggle(string sheetGlobalId)
    {
        var rows = Rows.Select(row =>
        {
            // Locked rows and rows with a different id pass through unchanged; an unknown id
            // returns an equal selection.
            if (row.Sheet.GlobalId != sheetGlobalId || row.Locked)
            {
                return row;
            }

            return row with { Ticked = !row.Ticked };
        }).ToList();

        return new RevisionSheetSelection(RevisionGlobalId, rows);
    }

    public IReadOnlyList<RevisionSheet> Chosen =>
        Rows.Where(row => row.Ticked).Select(row => row.Sheet).ToList();

    /// <summary>
    /// Locked rows count here too, so an existing revision already on a sheet can continue without
    /// any user tick.
    /// </summary>
    public bool CanContinue => Rows.Any(row => row.Ticked);

    /// <summary>เหตุที่ยังไปต่อไม่ได้ — สำหรับ disable ปุ่ม "ออก" พร้อมบอกเหตุ</summary>
    public string? WhyNot => CanContinue
        ? null
        : "ยังไม่มีชีตที่จะออกแก้ไข — วาด revision cloud บนชีตที่แก้ หรือติ๊กชีตในรายการ";
}
