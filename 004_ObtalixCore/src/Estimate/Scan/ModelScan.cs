/*
 * One numbered, timestamped scan holding its elements and a count of skipped options.
 */
using System;
using System.Collections.Generic;

namespace Obtalix.Core.Estimate.Scan;

public sealed record ModelScan(
    int Number,
    DateTimeOffset At,
    IReadOnlyList<ScanElement> Elements,
    int SkippedOptions);
