namespace Obtalix.Core.Rebar;

/// <summary>One wall rebar type: the bar sizes and spacing a wall marked with this type gets, and how it reaches
/// the openings and ends. <see cref="Layers"/> 1 is one mesh, 2 is two; any other value lets the wall's thickness decide.</summary>
public sealed record WlType(string Mark, int Layers, bool VerticalOutside,
    BarSpec VerticalExt, BarSpec VerticalInt, BarSpec HorizontalExt, BarSpec HorizontalInt,
    BarSpec Edge, double EdgeExtend, BarSpec Diagonal, double DiagonalLength,
    BarSpec OpeningU, double OpeningULeg, BarSpec WallU, double WallULeg,
    bool WallUEnds = true, bool WallUTop = true, SbWire? Wire = null, double MinOpening = 300)
{
    /// <summary>A starting type the engineer refines: meshes by wall thickness, 12 mm vertical and horizontal bars every 200,
    /// 2 DB12 edge bars and 2 DB12 diagonals at 100, and 10 mm U bars at 200 with a 300 mm leg.</summary>
    public static WlType Default(string mark)
    {
        // The main bar, 12 mm, used for the meshes, edges and diagonals.
        var bar = new FtBar("DB", 12);
        // The 10 mm bar used only for the U bars.
        var small = new FtBar("DB", 10);
        // One spec is shared by all four faces, so the vertical and horizontal meshes start out
        // identical.
        var mesh = new BarSpec(true, bar, false, 200);
        // A layer count of 0 hands the choice to LayersFor by thickness. The edges extend 500 and
        // the diagonals run 1000 long. Both U legs are 300, and the trailing defaults leave no
        // wire and a 300 minimum opening.
        return new WlType(mark, 0, true, mesh, mesh, mesh, mesh,
            new BarSpec(true, bar, true, 100, 2), 500,
            new BarSpec(true, bar, true, 100, 2), 1000,
            new BarSpec(true, small, false, 200), 300, new BarSpec(true, small, false, 200), 300);
    }

    /// <summary>The meshes a wall of this thickness gets: the type's own count when it is 1 or 2, else one up to 150 mm and two above.</summary>
    public int LayersFor(double thickness) => Layers is 1 or 2 ? Layers : thickness <= 150 ? 1 : 2;
}

/// <summary>The wall rebar types in the project and the wall covers.</summary>
public sealed record WallRebarSettings(IReadOnlyList<WlType> Types, string? CoverExterior = null, string? CoverInterior = null)
{
    /// <summary>The types a new project starts with: the default type marked W1.</summary>
    public static WallRebarSettings Default { get; } = new(new[] { WlType.Default("W1") });

    /// <summary>The type with this mark; null when none carries it.</summary>
    public WlType? Of(string mark) => Types.FirstOrDefault(t => t.Mark == mark);

    /// <summary>The next type mark in the W-series not already taken.</summary>
    public string NewMark() => "W" + (Types.Select(t => t.Mark.StartsWith('W') && int.TryParse(t.Mark[1..], out var n) ? n : 0)
        .DefaultIfEmpty().Max() + 1);
}
