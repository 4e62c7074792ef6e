using System.Text.RegularExpressions;

namespace Obtalix.Core.RoofStructure;

/// <summary>One structural line of the roof — a rail, purlin, strut or chev; <paramref name="TopZ"/> is its sloped top line.</summary>
public sealed record RsSupportLine(string Id, RsSupportKind Kind, RsPt A, RsPt B, double TopZ, double WidthMm);

/// <summary>A section type with exact R2017a <c>P-Section</c> sizes (TIS 1227, 2005).</summary>
public sealed record RsSection(string Id, string Family, string Name, double WidthMm, double DepthMm, double LengthMm = 0)
{
    /// <summary>Own-fab column plates (mm) — set to the post it caps; the &quot;Plate X mm&quot; dropdown.</summary>
    public static readonly double[] PlateThicknesses = { 6, 9, 12 };
    /// <summary>
    /// The "plate:" prefix on the Id is what IsOwnPlate tests, so it must stay. Width is zero and
    /// the thickness goes in DepthMm. "0" formatting rounds the thickness, so plate 9 gives Id
    /// "plate:9", and 9.6 would give "plate:10".
    /// </summary>
    public static RsSection Plate(double t) => new($"plate:{t:0}", "Column Plate(เพลทหัวเสา)", $"PL หนา {t:0} มม. (เท่าขนาดเสา)", 0, DepthMm: t, 0);
    /// <summary>A column plate that is NOT a catalog section — fabricated per post from the panel shape, the rake drawn and the bolt holes added at the plate (its own edit).</summary>
    public bool IsOwnPlate => Id.StartsWith("plate:", StringComparison.Ordinal);
    /// <summary>
    /// Family and name joined with " : ", so "A" and "B" give "A : B".
    /// </summary>
    public string Label => Family + " : " + Name;
    /// <summary>The Model browser shows the size only; the family prefix stays in the tooltip (ModelBrowserHandler).</summary>
    public string Short => Regex.Replace(Family, @"^DIV\d+_(TIS_)?", "") + "  ·  " + Name;
}

/// <summary>One role in the editor: on/off, the member type, and a count option where one applies.</summary>
public sealed record RsChoice(RsRole Role, bool On, RsSection Type, bool Paired = false, double Value = 0, bool Flipped = false);

/// <summary>The editor's whole state — run it through a fresh <see cref="RoofStructureBuilder"/> to rebuild the structure
/// as it looks now: type/size changes only re-section the members; on/off and count work move their members.</summary>
public sealed record RsSettings(IReadOnlyList<RsChoice> Choices, bool SteelRing = true, double PurlinOffsetMm = 0,
                                RsSpacing Spacing = RsSpacing.EqualAtMost,
                                bool Analytical = true, bool ColorByRole = true, bool NewTypes = true)
{
    /// <summary>
    /// Returns the first choice for the role that is switched on and has a type, so an off role or
    /// one with a null type counts as absent. If several entries share a role, only the earliest
    /// enabled one is used.
    /// </summary>
    public RsChoice? Of(RsRole role) => Choices.FirstOrDefault(c => c.Role == role && c.On && c.Type is not null);
}

/// <summary>A visible edge of the mesh (red/blue/gray). <paramref name="Faces"/> is what this edge bounds.</summary>
public sealed record RsEdge(RsEdgeKind Kind, RsPt A, RsPt B, IReadOnlyList<string> Faces);
