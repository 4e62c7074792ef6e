/*
 * Models top and bottom main beam reinforcement as layers of bar rows, with each layer's bar and
 * counts derived from its rows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Rebar;

public sealed record BmLayer
{
    /// <summary>
    /// An empty row list becomes one default row of two DB16 bars, so Rows[0] exists after
    /// construction.
    /// </summary>
    [JsonConstructor]
    public BmLayer(IReadOnlyList<BmRow> rows) =>
        Rows = rows.Count > 0
            ? rows
            : new[] { new BmRow(new FtBar("DB", 16), 2) };

    public IReadOnlyList<BmRow> Rows { get; init; }

    public double StartAngle { get; init; }
    public double EndAngle { get; init; }

    public FtBar Bar => Rows[0].Bar;
    public int Row1 => Rows[0].Count;
    /// <summary>
    /// Zero when the layer has a single row.
    /// </summary>
    public int Row2 => Rows.Count > 1 ? Rows[1].Count : 0;
    /// <summary>
    /// Sums every row, including any beyond the second.
    /// </summary>
    public int Count => Rows.Sum(r => r.Count);
}

public sealed record BmRow(FtBar Bar, int Count, double? StartAngle = null, double? EndAngle = null)
{
    public bool On { get; init; } = true;
    public bool BySpacing { get; init; }
    public double Spacing { get; init; } = 60;
}

public sealed record BmMain(BmLayer Top, BmLayer Bottom);
