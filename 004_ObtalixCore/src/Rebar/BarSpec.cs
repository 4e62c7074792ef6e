/*
 * Works out how many bars a spec places along a span, as a fixed count or from the spacing.
 */
using System;

namespace Obtalix.Core.Rebar;

public sealed record BarSpec(bool On, FtBar Bar, bool ByCount, double Spacing, int Count = 0,
                      double HookStart = 0, double HookEnd = 0)
{
    /// <summary>
    /// Never below least; e.g. span 1000, spacing 200 gives ceil(5)+1 = 6, and the 1e-6 keeps float
    /// noise from adding a seventh.
    /// </summary>
    public int Over(double span, int least = 1) =>
        ByCount ? Math.Max(least, Count)
        : Math.Max(least, Spacing <= 0 || span <= 0 ? least : (int)Math.Ceiling(span / Spacing - 1e-6) + 1);
}
