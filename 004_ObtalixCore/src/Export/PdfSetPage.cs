namespace Obtalix.Core.Export;

/// <summary>One page of a <see cref="PdfSet"/>: which file and page it comes from, its label, its turn, and whether it is taken out.</summary>
public sealed record PdfSetPage(
    string SourceId,
    string SourcePath,
    int PageIndex,
    string Label,
    int Rotation = 0,
    bool Removed = false);
