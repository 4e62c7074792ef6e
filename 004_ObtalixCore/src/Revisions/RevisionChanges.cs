/*
 * Builds change sets for revision work. Build checks that exactly one of an existing revision id
 * or a new draft is given and that the selection has a ticked row. It then emits an optional
 * create operation, followed by one sheet-binding operation for each ticked, unlocked row, all
 * sharing one key. MarkIssued wraps a single mark-issued operation.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Revisions;

/// <summary>ออก revision — สร้าง revision เมื่อยังไม่มี ตามด้วยการผูก revision กับชีต ต่อชีต</summary>
public sealed record CreateRevisionOperation(string Key, string Date, string Description, string IssuedBy) : ChangeOperation
{
    public override string Describe() => "สร้าง revision ใหม่";
}

/// <summary>ผูก revision กับชีต</summary>
public sealed record AddRevisionToSheetOperation(string SheetGlobalId, string SheetNumber, string RevisionKey) : ChangeOperation
{
    public override string Describe() => $"ผูก revision กับชีต {SheetNumber}";
}

/// <summary>ทำเครื่องหมายว่า revision ออกแล้ว</summary>
public sealed record MarkRevisionIssuedOperation(string RevisionGlobalId, string Number) : ChangeOperation
{
    public override string Describe() => $"ทำเครื่องหมายว่าออก revision {Number} แล้ว";
}

public static class RevisionChangeSet
{
    /// <summary>
    /// placeholder key ของ revision ที่เพิ่งสร้าง — ทุกชีตที่ถูกติ๊ก
    /// อ้างถึงด้วย key นี้ จึงผูกกับ revision เดียวกันเสมอ
    /// </summary>
    public const string NewRevisionKey = "new-revision";

    /// <summary>
    /// สร้าง changeset ของการออกแบบแก้ไข — สร้าง revision ใหม่ (ถ้ามี)
    /// แล้วผูก revision กับทุกชีตที่ติ๊กและยังไม่ล็อก
    /// </summary>
    public static IChangeSet Build(
        string? revisionGlobalId,
        RevisionDraft? newRevision,
        RevisionSheetSelection selection)
    {
        ArgumentNullException.ThrowIfNull(selection);

        // Equal null-ness means both are missing or both are given; an id of "r1" together with a
        // draft throws.
        if ((revisionGlobalId is null) == (newRevision is null))
        {
            throw new ArgumentException("ต้องเลือก revision ที่มีอยู่ หรือสร้างใหม่ อย่างใดอย่างหนึ่ง");
        }
        if (!selection.CanContinue)
        {
            throw new InvalidOperationException(selection.WhyNot);
        }

        // With a new draft the placeholder key is used, so the create operation and every binding
        // point at the same unsaved revision.
        var key = revisionGlobalId ?? NewRevisionKey;
        var operations = new List<ChangeOperation>();

        // The create operation goes first so that it comes before the bindings that refer to its
        // key.
        if (newRevision is not null)
        {
            operations.Add(new CreateRevisionOperation(
                key, newRevision.Date, newRevision.Description, newRevision.IssuedBy));
        }
        // Locked rows are skipped because they already wear this revision, so a selection whose
        // ticked rows are all locked passes CanContinue yet yields no binding operations.
        operations.AddRange(selection.Rows
            .Where(row => row.Ticked && !row.Locked)
            .Select(row => new AddRevisionToSheetOperation(row.Sheet.GlobalId, row.Sheet.Number, key)));

        return new ChangeSet("ออกแบบแก้ไข", operations);
    }

    /// <summary>ทำเครื่องหมาย revision ว่าออกแล้ว</summary>
    public static IChangeSet MarkIssued(string revisionGlobalId, string number) =>
        new ChangeSet(
            $"ออก revision {number}",
            [new MarkRevisionIssuedOperation(revisionGlobalId, number)]);
}
