namespace Obtalix.Core.Sheets;

/// <summary>The scale a view of each kind is usually shown at on a sheet.</summary>
public static class ViewScales
{
    /// <summary>Null where a kind has no usual scale (3D, legend, other): the view keeps its own.</summary>
    public static int? Suggest(ViewKind kind) => kind switch
    {
        ViewKind.FloorPlan or ViewKind.CeilingPlan or ViewKind.AreaPlan or ViewKind.StructuralPlan => 100,
        ViewKind.Elevation or ViewKind.Section => 100,
        ViewKind.Detail or ViewKind.Drafting => 20,
        _ => null,
    };
}
