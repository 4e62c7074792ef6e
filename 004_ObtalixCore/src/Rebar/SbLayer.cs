namespace Obtalix.Core.Rebar;

/// <summary>One reference layer: its bar and its geometry.</summary>
/// <param name="On">Whether the layer is used.</param>
/// <param name="Bar">The bar.</param>
/// <param name="Spacing">Center-to-center spacing, in millimeters (mm).</param>
/// <param name="HookStart">Hook leg at the start, in millimeters (mm); 0 = straight.</param>
/// <param name="HookEnd">Hook leg at the end, in millimeters (mm).</param>
/// <param name="ByCount">Bars are placed by count instead of by spacing.</param>
/// <param name="Count">Number of bars, kept so switching the method is reversible.</param>
public sealed record SbLayer(
    bool On, FtBar Bar, double Spacing,
    double HookStart = 0, double HookEnd = 0, bool ByCount = false, int Count = 0)
{
    /// <summary>The label of a layer, for the schedules: the bar with its @ spacing, or with the number of bars.</summary>
    public override string ToString() => On
        ? ByCount ? $"{Count}-{Bar}" : $"{Bar}@{Spacing:0}"
        : "—";
}

/// <summary>One family of stirrups: the bar and its spacing.</summary>
/// <param name="On">Whether the family is used.</param>
/// <param name="D">Stirrup diameter (D).</param>
/// <param name="Grid">Spacing, in millimeters (mm).</param>
public sealed record SbWire(bool On, double D, double Grid)
{
    /// <summary>The label of a family: the spacing (#) and the diameter (Ø).</summary>
    public override string ToString() => FormattableString.Invariant($"#{Grid:0} Ø{D:0.#}");
}

/// <summary>The special ties.</summary>
/// <param name="On">Whether the ties are brought in.</param>
/// <param name="Bar">The bar.</param>
/// <param name="Spacing">Spacing, in millimeters (mm).</param>
/// <param name="Length">Length of the ties.</param>
/// <param name="Ld">Bar-development length (Ld).</param>
/// <param name="OuterOnly">Bring them in at the outer columns only (yes), or at every column (No).</param>
/// <param name="HookStart">Hook leg at the start, in millimeters (mm); 0 = straight.</param>
/// <param name="HookEnd">Hook leg at the end, in millimeters (mm).</param>
/// <param name="ByCount">Bars are placed by count instead of by spacing.</param>
/// <param name="Count">Number of bars, kept so switching the method is reversible.</param>
public sealed record SbTie(
    bool On, FtBar Bar, double Spacing, double Length, double Ld, bool OuterOnly = true,
    double HookStart = 0, double HookEnd = 0, bool ByCount = false, int Count = 5);
