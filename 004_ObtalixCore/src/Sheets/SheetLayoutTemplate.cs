namespace Obtalix.Core.Sheets;

/// <summary>A named sheet layout: the frames views fill, in order; a sheet takes as many views as it has frames.</summary>
public sealed record SheetLayoutTemplate(string Name, IReadOnlyList<LayoutFrame> Frames)
{
    public int Capacity => Frames.Count;
}
