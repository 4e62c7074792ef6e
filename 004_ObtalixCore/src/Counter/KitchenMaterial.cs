namespace Obtalix.Core.Counter
{
    /// <summary>A surface material: a stable key plus its display name and its drawn color
    /// (painted BY KEY, not by name — value-decisions §11/§13; these are representational sample
    /// colors, not a brand palette).</summary>
    public sealed record KitchenMaterial(string Key, string Thai, byte R, byte G, byte B);
}
