namespace Obtalix.Core.RoofStructure;

/// <summary>The dimension line: a measured span in metres.</summary>
public sealed record RsDrawDim((double X, double Z) A, (double X, double Z) B, double Offset);

/// <summary>A text item. When <see cref="At"/> is null it's a
/// title-block field.</summary>
public sealed record RsDrawLabel((double X, double Z)? At, (double X, double Z) Text, string Label,
    bool Title = false);

/// <summary>One bill row: a MARK, its role, section, pieces and piece length.</summary>
public sealed record RsMark(string Code, RsRole Role, string Section, int Pieces, double LengthM);

/// <summary>
/// A roof-structure drawing at a given scale: lines, fills, dimensions,
/// labels and the bill of marks.
/// </summary>
public sealed record RsDrawing(string Name, int Scale, IReadOnlyList<RsDrawLine> Lines,
    IReadOnlyList<RsDrawFill> Fills, IReadOnlyList<RsDrawDim> Dims,
    IReadOnlyList<RsDrawLabel> Labels, IReadOnlyList<RsMark> Marks);
