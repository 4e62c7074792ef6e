namespace Obtalix.Core.Legends;

/// <summary>A box on a legend page, in page millimetres; Y grows down the page.</summary>
public sealed record Rect(double X, double Y, double Width, double Height)
{
    public double Right => X + Width;

    public double Bottom => Y + Height;
}
