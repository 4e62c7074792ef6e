using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>One bar set of a beam as the beam sheet reads it: its run along the beam and its
    /// mid height in millimetres of the beam frame, whether it is a tie or a top bar, its words
    /// and, for a tie, the spacing of its positions.</summary>
    private sealed record BarInfo(Rebar Bar, bool Tie, bool Top, string Words, double From, double To,
        double Spacing, (double x, double z) At);

    /// <summary>A bar read in the beam's frame: above mid depth counts as a top bar.</summary>
    private static BarInfo Info(Rebar bar, RevitBeamRebar.Read read)
    {
        var (from, to, z, _) = Range(bar, read.Frame);
        return new BarInfo(bar, IsTie(bar), z > read.Line.H / 2, Words(bar), from, to, Spacing(bar), ((from + to) / 2, z));
    }

    /// <summary>Whether the bar reaches a cut at x; a tie's reach is widened by half its spacing at
    /// each end, as the signature reads it.</summary>
    private static bool Crosses(BarInfo bar, double x) => bar.Tie
        ? bar.From - bar.Spacing / 2 <= x && bar.To + bar.Spacing / 2 >= x
        : bar.From <= x && bar.To >= x;

    /// <summary>The cut carrying the signature of the bars at its place, so cuts through the same
    /// bars share one section.</summary>
    private BdCut Snapped(BdCut cut, IReadOnlyList<BarInfo> info) => cut with { Signature = Signature(info, cut.X) };
}
