namespace Obtalix.Core.Sheets;

/// <summary>A sheet as numbering sees it; a locked sheet keeps its number.</summary>
public sealed record SnSheet(string Id, string Number, string Name, bool Locked);
