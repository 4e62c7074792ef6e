namespace Obtalix.Core.Estimate.Readiness;

/// <summary>รหัสที่ AI เสนอให้ type หนึ่ง</summary>
public sealed record AiCode(string Code, string Name, string Confidence);
