using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Changes;

/// <summary>คำสั่งที่ตัวเขียนโมเดลปฏิเสธ พร้อมสาเหตุ</summary>
public sealed record ChangeFailure(ChangeOperation Operation, string Reason);
