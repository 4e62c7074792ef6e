/*
 * A support spanning From to To along a beam line, with Width as its extent.
 */
namespace Obtalix.Core.Rebar;

public sealed record BmSupport(double From, double To, bool OnBeam = false)
{
    public double Width => To - From;
}
