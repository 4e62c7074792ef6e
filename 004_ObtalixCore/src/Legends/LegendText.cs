using Obtalix.Core.Setup;

namespace Obtalix.Core.Legends;

/// <summary>How a legend text lines up on its point.</summary>
public enum TextAlign { Left, Centre, Right }

/// <summary>One text on a legend page, its top-left (or aligned) point in page millimetres.</summary>
public sealed record LegendText(
    string Text,
    double X,
    double Y,
    TextRole Role,
    TextAlign Align = TextAlign.Left,
    bool Bold = false);
