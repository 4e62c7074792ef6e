namespace Obtalix.Core.Rebar;

/// <summary>Project BOM totals.</summary>
public sealed record BomTotal(int Rows, int Bars, double Metres, double Kg, int Unmeasured);
