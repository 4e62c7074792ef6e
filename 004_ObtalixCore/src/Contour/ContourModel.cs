using System.Globalization;

namespace Obtalix.Core.Contour;

/// <summary>
/// What a run of contour isolines should be spaced at.
///
/// <c>Minor</c>, in metres, is the step an isoline is drawn at; <c>Major</c> is
/// the index interval, a whole number of minor steps.
/// </summary>
public sealed record ContourSettings(double Minor = 0.25, double Major = 1.0)
{
    /// <summary>A guard, not a limit a designer reaches: a grid finer than this is a mistake.</summary>
    public const int MostLevels = 2000;

    /// <summary>Snaps the minor tick onto a usable number and makes the index a whole
    /// number of minor intervals above it, so an index can never fall between ticks.</summary>
    public ContourSettings Normalised()
    {
        double minor = Math.Max(0.01, double.IsNaN(Minor) ? 0.25 : Minor);
        // A non-positive or NaN major falls back to four minor steps; otherwise it is rounded to a
        // whole number of minors, at least one. Minor 0.25 with Major 0.9 gives 4 × 0.25 = 1.0.
        double major = double.IsNaN(Major) || Major <= 0 ? minor * 4 : Math.Max(1, Math.Round(Major / minor)) * minor;
        return new ContourSettings(minor, Math.Round(major, 6));
    }
}

/// <summary>
/// The rule that positions every isoline: the ground's lowest and highest points,
/// rounded out to whole index intervals.
/// </summary>
public static class ContourRange
{
    /// <summary>The contoured interval, in metres of ground height, or null when the
    /// settings are so fine that there would be too many levels to draw.</summary>
    public static (double Start, double Stop)? For(double low, double high, ContourSettings settings)
    {
        ContourSettings s = settings.Normalised();
        double major = s.Major;
        // The 1e-9 nudges stop a height that sits on an index line, but reads a hair off it in
        // floating point, from being pushed out a whole interval.
        double first = Math.Floor(low / major + 1e-9) * major;
        double last = Math.Ceiling(high / major - 1e-9) * major;
        // A flat or inverted range still gets one interval, so there is always something to draw.
        if (last <= first) last = first + major;
        // With minor 0.25, a range 0 to 1000 gives 4001 levels, over the guard, so null is
        // returned.
        if (Levels(first, last, s.Minor) <= ContourSettings.MostLevels)
            return (Math.Round(first, 6), Math.Round(last, 6));

        // Too many levels: nothing is contoured.
        return null;
    }

    /// <summary>How many isolines lie across a range: one per minor step, both ends included.</summary>
    public static int Levels(double start, double stop, double minor)
        => (int)Math.Floor((stop - start) / minor + 1e-9) + 1;
}

/// <summary>
/// How an isoline's level and an index line's reading are printed.
/// </summary>
public static class ContourText
{
    /// <summary>The isoline this surface height falls on: the minor step nearest the height.</summary>
    public static double Level(double ground, double minor)
        => Math.Round(ground / minor) * minor;

    /// <summary>Levels and readings are metres; millimetres is as finely as any
    /// designer reads a survey off a dimension.</summary>
    public static string Format(double level)
        => level.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>An angle folded into (-90 .. 90] degrees, so text is never carried
    /// upside down.</summary>
    public static double Upright(double angle)
    {
        // IEEERemainder folds into [-π, π], which the two steps below then shift by half a turn
        // into (-π/2, π/2].
        double folded = Math.IEEERemainder(angle, 2 * Math.PI);
        if (folded > Math.PI / 2 + 1e-9) folded -= Math.PI;
        else if (folded <= -Math.PI / 2 + 1e-9) folded += Math.PI;
        // Snaps a tiny residue to exactly zero so level text is not set at a hair's angle.
        return Math.Abs(folded) < 1e-12 ? 0 : folded;
    }
}
