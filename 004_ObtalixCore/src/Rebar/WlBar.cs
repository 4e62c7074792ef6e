/*
 * Immutable record that pairs a bar with its layer name and its path of points.
 */
using System.Collections.Generic;

namespace Obtalix.Core.Rebar;

public sealed record WlBar(
    string Layer,
    FtBar Bar,
    IReadOnlyList<FrPt> Path);
