namespace Obtalix.Core.Rebar;

/// <summary>Bar size: a kind such as <c>DB</c> and its diameter, shown as <c>DB25</c>.</summary>
public sealed record FtBar(string Kind, double D)
{
    /// <summary>
    /// The diameter is rounded to whole millimetres, so a diameter of 12.5 shows as 12.
    /// </summary>
    public override string ToString() => $"{Kind}{D:0}";
}
