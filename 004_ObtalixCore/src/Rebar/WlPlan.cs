/*
 * Immutable record that gathers areas, sets and text notes into one plan.
 */
using System.Collections.Generic;

namespace Obtalix.Core.Rebar;

public sealed record WlPlan(
    IReadOnlyList<WlArea> Areas,
    IReadOnlyList<WlSet> Sets,
    IReadOnlyList<string> Notes);
