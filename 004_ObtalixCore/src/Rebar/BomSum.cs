using Obtalix.Core.Rebar;
using System;
using static System.Math;

namespace Obtalix.Core.Rebar;

/// <summary>
/// One totals line of the schedule — a mark, a diameter, or the grand total.
/// </summary>
public sealed record BomSum(string Name, int Bars, double Metres, double Kg);
