namespace Obtalix.Core.Legends;

/// <summary>A straight line on a legend page, in page millimetres.</summary>
public sealed record Segment(double X1, double Y1, double X2, double Y2)
{
    public static Segment Of(double x1, double y1, double x2, double y2) => new(x1, y1, x2, y2);
}
