namespace Obtalix.Core.Legends;

/// <summary>
/// A set of Legend pages in one file, keyed by its first page.
/// </summary>
public sealed record LegendSetInFile(string Key, bool Separate, IReadOnlyList<LegendPageInFile> Pages)
{
    /// <summary>The set's name for the picker: its first page's name, or the range of its pages when they are
    /// separate.</summary>
    public string Name => Separate
        ? $"{Pages[0].Name} … {LegendSets.SheetOf(Pages[^1].Key)} (แยก {Pages.Count} หน้า)"
        : Pages[0].Name;
}
