namespace Obtalix.Core.Online;

/// <summary>A window's position and size; empty when it has no width or no height.</summary>
public sealed record WindowRect(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// Zero or negative sizes both count as empty. For example, 800×0 is empty.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;
}
