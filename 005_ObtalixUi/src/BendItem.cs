/*
 * Immutable positional record grouping six values, including a nullable up-to-date flag.
 */
using Obtalix.Core.Rebar;

namespace Obtalix.Ui;

public sealed record BendItem(
    string Partition,
    DlWork Work,
    string Title,
    int Bars,
    bool? UpToDate,
    string View);
