using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// End details of a beam's top and bottom bars: development and lap lengths,
/// anchorage, lap kind, crank and staggering.
/// </summary>
public sealed record BmEnds(double LegD = 12, double LapD = 40, double Stock = 0,
                            bool TopUnder = false, bool BottomOver = false, double CrossD = 16,
                            bool InsideColumnCage = false, double ColumnCage = 65,
                            bool Anchor = true,
                            BmLapKind Lap = BmLapKind.Straight, double Crank = 6,
                            bool Stagger = true);
