namespace Obtalix.Core.Estimate.Scan;

/// <summary>
/// How a scanned category is measured: <see cref="Own"/> sets its own measures; a line or a run
/// by length, a surface by area, a piece by count; <see cref="None"/> has no shape to take off.
/// </summary>
public enum ScanShape
{
    None,
    Own,
    Piece,
    Line,
    Run,
    Surface,
    Enclosure,
}
