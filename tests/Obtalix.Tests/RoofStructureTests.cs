using Obtalix.Core.RoofStructure;
using Xunit;

namespace Obtalix.Tests;

public class RoofStructureTests
{
    [Fact]
    public void HipRoofOnFourColumnsGetsRingBeamsAndRaftersResting()
    {
        // A 10 × 6 m hip roof, 30° all round, eaves at 3000 (underside); columns 500 in from the corners.
        double h = 3000 + 3000 * Math.Tan(Math.PI / 6);
        RsPt P(double x, double y, double z) => new(x, y, z);
        var faces = new[]
        {
            new RsFace("F1", [P(0, 0, 3000), P(10000, 0, 3000), P(7000, 3000, h), P(3000, 3000, h)]),
            new RsFace("F2", [P(10000, 6000, 3000), P(0, 6000, 3000), P(3000, 3000, h), P(7000, 3000, h)]),
            new RsFace("F3", [P(0, 6000, 3000), P(0, 0, 3000), P(3000, 3000, h)]),
            new RsFace("F4", [P(10000, 0, 3000), P(10000, 6000, 3000), P(7000, 3000, h)]),
        };
        var columns = new[] { (500, 500), (9500, 500), (9500, 5500), (500, 5500) }
            .Select((c, i) => new RsColumn($"C{i}", $"C{i}", c.Item1, c.Item2, 2800, 200, 200)).ToList();
        var c100 = new RsSection("c", "C LIP", "C-100x50x20x2.3", 50, 100);
        var settings = new RsSettings(
            new[] { RsRole.RingBeam, RsRole.RidgeBeam, RsRole.HipRafter, RsRole.KingPost, RsRole.Rafter, RsRole.Purlin }
                .Select(r => new RsChoice(r, true, c100)).Append(new RsChoice(RsRole.Plate, true, RsSection.Plate(9))).ToList());

        var plan = RsPlanner.Plan(faces, columns, settings, [], []);

        Assert.True(plan.CanCreate);
        // The ring: column to column all round, its top on plate and beam (2800 + 9 + 100).
        var rings = plan.Members.Where(m => m.Role == RsRole.RingBeam && !m.Tie).ToList();
        Assert.Equal(4, rings.Count);
        Assert.Equal([5000, 5000, 9000, 9000], rings.Select(m => Math.Round(m.Length)).Order());
        Assert.All(rings, m => Assert.Equal(2909, m.A.Z, 0.5));
        Assert.Equal(4, plan.Count(RsRole.Plate));
        Assert.Equal(4, plan.Count(RsRole.HipRafter));
        Assert.Equal(4000, Assert.Single(plan.Members, m => m.Role == RsRole.RidgeBeam).Length, 0.5);
        // Rafters rise eave to top, and those of the long south face bear on its ring beam at y = 500.
        var rafters = plan.Members.Where(m => m.Role == RsRole.Rafter).ToList();
        Assert.True(rafters.Count > 20);
        Assert.All(rafters, r => Assert.True(r.B.Z > r.A.Z));
        var south = rafters.Where(r => r.Key.StartsWith("Rafter:F1:")).ToList();
        Assert.Equal(9, south.Count);
        Assert.All(south, r => Assert.Equal(2909, r.A.Z + (r.B.Z - r.A.Z) * (500 - r.A.Y) / (r.B.Y - r.A.Y) - 100 / Math.Cos(Math.PI / 6), 0.5));
        Assert.True(plan.Count(RsRole.Purlin) > 0);
    }
}
