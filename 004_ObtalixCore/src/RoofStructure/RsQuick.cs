using System.Globalization;

namespace Obtalix.Core.RoofStructure;

/// <summary>
/// What the bar's roof chip says: whether a roof is chosen, its short word, its name for the
/// sample line, and one sentence for the pointer. Reads as the (Body, Type, Name) the bar takes.
/// </summary>
public sealed record RsRoofSummary(bool Body, string Type, string Name, string Summary)
{
    public static implicit operator (bool Body, string Type, string Name)(RsRoofSummary summary) =>
        (summary.Body, summary.Type, summary.Name);
}

/// <summary>
/// The Roof Structure bar's words for what is chosen, and what a pointed element would add —
/// the roof-structure side of <c>QsQuick</c>.
/// </summary>
public static class RsQuick
{
    /// <summary>A roof by its faces: how many, and their area on the slope.</summary>
    public static RsRoofSummary Describe(IReadOnlyList<RsFace> faces)
    {
        if (faces.Count == 0) return new RsRoofSummary(false, "–", string.Empty, "ยังไม่ได้เลือก Roof");
        var area = faces.Sum(f => Area(f.Outline)) / 1_000_000;
        var type = $"{faces.Count} ด้าน";
        var summary = $"{type} · {area.ToString("0.0", CultureInfo.InvariantCulture)} ตร.ม.";
        return new RsRoofSummary(true, type, "Roof " + summary, summary);
    }

    /// <summary>The keys of the members <paramref name="with"/> makes that <paramref name="picked"/> does not.</summary>
    public static IReadOnlyList<string> Added(RsPlan picked, RsPlan with)
    {
        var keys = picked.Members.Select(m => m.Key).ToHashSet();
        return with.Members.Where(m => !keys.Contains(m.Key)).Select(m => m.Key).ToList();
    }

    /// <summary>The supports chosen, e.g. "เสา 4 · คาน 2"; "–" for none.</summary>
    public static string Supports(int columns, int beams, int walls)
    {
        var parts = new[] { ("เสา", columns), ("คาน", beams), ("ผนัง", walls) }
            .Where(p => p.Item2 > 0).Select(p => $"{p.Item1} {p.Item2}").ToList();
        return parts.Count == 0 ? "–" : string.Join(" · ", parts);
    }

    /// <summary>The area of a flat outline in space, in mm²: half the length of the sum of its edges' cross products.</summary>
    private static double Area(IReadOnlyList<RsPt> outline)
    {
        double x = 0, y = 0, z = 0;
        for (var i = 0; i < outline.Count; i++)
        {
            var (a, b) = (outline[i], outline[(i + 1) % outline.Count]);
            x += a.Y * b.Z - a.Z * b.Y;
            y += a.Z * b.X - a.X * b.Z;
            z += a.X * b.Y - a.Y * b.X;
        }
        return Math.Sqrt(x * x + y * y + z * z) / 2;
    }
}
