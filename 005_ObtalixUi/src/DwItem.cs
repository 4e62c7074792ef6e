using Obtalix.Core.Rebar;

namespace Obtalix.Ui;

/// <summary>One entry of the drawing list: its work, partition, title, bar
/// count, sheet and whether it is up to date.</summary>
public sealed record DwItem(
    DlWork Work,
    string Partition,
    string Title,
    int Bars,
    string Sheet,
    bool? UpToDate);
