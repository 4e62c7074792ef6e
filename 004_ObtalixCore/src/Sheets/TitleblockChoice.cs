namespace Obtalix.Core.Sheets;

/// <summary>A title block type a new sheet can carry, with its paper size in feet (zero when unknown).</summary>
public sealed record TitleblockChoice(string GlobalId, string Name, double PaperWidth, double PaperHeight);
