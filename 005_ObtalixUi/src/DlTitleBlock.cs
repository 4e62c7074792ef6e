/*
 * Immutable record holding a string key, two numbers and line segments.
 */
using System.Collections.Generic;

namespace Obtalix.Ui {
    /// <summary>
    /// Record equality compares Lines with the list's own Equals, not segment by segment.
    /// </summary>
    public sealed record DlTitleBlock(
        string Key,
        double W,
        double H,
        IReadOnlyList<(double X1, double Y1, double X2, double Y2)> Lines);
}
