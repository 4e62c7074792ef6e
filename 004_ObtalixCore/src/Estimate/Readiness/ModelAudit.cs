/*
 * Immutable records carry an audit of a building model: a snapshot lists family types, each with
 * its elements, plus a table path, table keys and linked model names. Data issues group element
 * IDs by problem kind, and each type check pairs a type with its status, reason, suggested code,
 * WBS entries, quantity and problem count.
 */
using Obtalix.Core.Estimate.Library;

namespace Obtalix.Core.Estimate.Readiness;

/// <summary>หนึ่งองค์ประกอบในโมเดล</summary>
public sealed record ModelElement(string UniqueId, double Quantity, bool HasLevel,
    bool Demolished, bool SecondaryOption);

/// <summary>หนึ่ง Family : Type พร้อมองค์ประกอบของมัน</summary>
public sealed record ModelType(string Category, string CategoryName, string FamilyName,
    string TypeName, string AssemblyCode, IReadOnlyList<ModelElement> Elements);

/// <summary>ภาพรวมข้อมูลของโมเดล</summary>
public sealed record ModelSnapshot(IReadOnlyList<ModelType> Types, string TablePath, IReadOnlySet<string> TableKeys,
    IReadOnlyList<string> LinkedModels);

/// <summary>หนึ่งรายการปัญหา พร้อมองค์ประกอบที่เกี่ยวข้อง</summary>
public sealed record DataIssue(IssueKind Kind, IReadOnlyList<string> ElementIds)
{
    /// <summary>
    /// Maps each issue kind to a Thai display label; any kind not named here, including linked
    /// models, falls to the default arm and gets the linked-model label.
    /// </summary>
    public string Title => Kind switch
    {
        IssueKind.NoQuantity      => "ปริมาตร/พื้นที่เป็น 0",
        IssueKind.NoLevel         => "ไม่มี Level",
        IssueKind.Demolished      => "Phase รื้อถอน (ไม่นับ)",
        IssueKind.SecondaryOption => "Design Option รอง (ไม่นับ)",
        _                         => "Linked Model (ยังไม่นับ)",
    };

    /// <summary>
    /// Only zero-quantity and missing-level issues need fixing; demolished, secondary-option and
    /// every other kind are informational, matching labels that say they are not counted.
    /// </summary>
    public bool NeedsFix => Kind is IssueKind.NoQuantity or IssueKind.NoLevel;
}

/// <summary>สถานะของ type และสิ่งที่ต้องทำต่อ</summary>
public sealed record TypeCheck(ModelType Type, TypeStatus Status, string Reason,
    UniFormatCode Suggestion, IReadOnlyList<string> Wbs,
    double Quantity, IReadOnlyList<string> ElementIds, int Problems, string Matched = null)
{
    /// <summary>จัดรหัสแล้ว (พร้อม หรือ รหัสถูกแต่ยังไม่ผูก WBS)</summary>
    public bool Coded => Status is TypeStatus.Ready or TypeStatus.NoWbs;
}
