namespace Obtalix.Core.Changes;

/// <summary>ความคืบหน้าของการทำชุดคำสั่ง (ตัวเลข ไม่แตะ UI)</summary>
public readonly record struct ChangeProgress(int Completed, int Total, string? Item = null);
