/*
 * Immutable settings whose LdOf maps the Ld mode to a length: reach/4, LdMm, or otherwise 40·d.
 */
namespace Obtalix.Core.Rebar;


public sealed record BmCantEnds(
    BmTopRoot TopRoot = BmTopRoot.Bend,
    BmLd Ld = BmLd.D40,
    double LdMm = 600)
{
    public double LdOf(double d, double reach) => Ld switch
    {
        BmLd.Quarter => reach / 4.0,
        BmLd.Fixed => LdMm,
        _ => 40.0 * d,
    };
}
