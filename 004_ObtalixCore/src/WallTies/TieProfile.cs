/*
 * Immutable option record whose Default instance uses every constructor default.
 */
namespace Obtalix.Core.WallTies;

public sealed record TieProfile(bool Use = true, double DepthMm = 150,
    double SolidLintelMm = 1500, bool MidColumns = true)
{
    public static TieProfile Default { get; } = new();
}
