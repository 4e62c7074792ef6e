using Obtalix.Core.FloorSlab;

namespace Obtalix.Ui;

/// <summary>
/// Dialog output for slabs whose host is precast hollow core plank (PlankSpan).
/// </summary>
/// <param name="Type">Host type for the slab.</param>
/// <param name="Span">Span chosen in the dialog.</param>
/// <param name="Plank">Plank geometry settings.</param>
/// <param name="TagType">Tag type for the span tag.</param>
/// <param name="ReachMm">Span-direction gap, in mm.</param>
public sealed record PrecastSlabSettings(
    int Type,
    PlankSpan Span,
    PlankSettings Plank,
    int TagType,
    double ReachMm);
