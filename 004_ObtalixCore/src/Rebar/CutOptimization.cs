namespace Obtalix.Core.Rebar;

/// <summary>ความต้องการหนึ่งชิ้น — ประกอบจาก rebar แต่ละเส้น</summary>
public sealed record CutDemand(string Id, string Group, string Code, double LengthMm);

/// <summary>สต็อกหนึ่งท่อน</summary>
public sealed record CutStock(double LengthMm, int? Available = null);
