// The reinforcement view geometry, kept free of the CAD so it can be tested.

namespace Obtalix.Core.Rebar;

public readonly record struct FdExtent(double ModelW, double ModelH, double PaperW, double PaperH)
{
    // The size it takes at 1 in `scale`, in paper mm.
    public (double W, double H) At(int scale) => (ModelW / scale + PaperW, ModelH / scale + PaperH);

    // Recovers the extent from its paper size measured at two scales.
    public static FdExtent FromTwo(int s1, (double W, double H) p1,
                                   int s2, (double W, double H) p2)
    {
        // Both scales must differ: when they match, k is zero and the division yields infinity or
        // NaN.
        double k = 1 / (double)s1 - 1 / (double)s2;
        // At() is linear in 1/scale, so two readings fix both terms: model 2000 and paper 45 read
        // 145 at 1:20 and 85 at 1:50; (145 - 85) / 0.03 = 2000.
        double modelW = (p1.W - p2.W) / k;
        double modelH = (p1.H - p2.H) / k;
        return new FdExtent(modelW, modelH,
            p1.W - modelW / s1,
            p1.H - modelH / s1);
    }
}

public readonly record struct FdTarget(double X, double Y, int Group, string Text);

public readonly record struct FdLeader(FdTarget Target, double RowY, double ElbowX, double HeadX);

// One leader's words, and the bit that may be dragged.
public sealed record FdLabel(FrRun Run, string Text, string Word);
