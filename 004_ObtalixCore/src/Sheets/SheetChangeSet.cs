using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Sheets;

/// <summary>
/// An executed placement operation: one view placed on a sheet, as a new
/// viewport with a specific frame.
/// </summary>
public sealed record PlaceViewOperation(
    string SheetNumber,
    string ViewGlobalId,
    string ViewName,
    LayoutFrame Frame) : ChangeOperation
{
    public override string Describe() => $"วางวิว {ViewName} บนชีต {SheetNumber}";
}

/// <summary>
/// Re-scales an existing view before it is placed: the change is on the view,
/// not the sheet.
/// </summary>
public sealed record SetViewScaleOperation(
    string ViewGlobalId,
    string ViewName,
    int Scale) : ChangeOperation
{
    public override string Describe() => $"ตั้งมาตราส่วนวิว {ViewName} เป็น 1:{Scale}";
}

/// <summary>An executed sheet-creation operation.</summary>
public sealed record CreateSheetOperation(
    string Number,
    string Name,
    string TitleblockGlobalId) : ChangeOperation
{
    public override string Describe() => $"สร้างชีต {Number} — {Name}";
}

/// <summary>
/// Turns a placement plan into the change set the apply engine commits — one
/// <see cref="CreateSheetOperation"/> per new sheet, then for each of its views
/// a <see cref="SetViewScaleOperation"/> only where the plan changes the
/// view's own scale, and the <see cref="PlaceViewOperation"/> that creates the
/// viewport with its frame. A sheet with no views commits a sheet and
/// nothing else.
/// </summary>
public static class SheetChangeSet
{
    /// <summary>The description a committed placement is recorded under.</summary>
    public const string Description = "สร้างชีตและวางวิว";

    public static IChangeSet Build(SheetPlan plan)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var operations = new List<ChangeOperation>();
        // Sheets are created in plan order, so each sheet's operations stay together in the change
        // set.
        foreach (var sheet in plan.Sheets)
        {
            // The sheet is created first, then the scale changes and the
            // viewports on it.
            operations.Add(new CreateSheetOperation(
                sheet.Number, sheet.Name, sheet.TitleblockGlobalId));
            // The viewports keep the plan's order, so the views are placed in that order on each
            // sheet.
            foreach (var viewport in sheet.Viewports)
            {
                // A changed view scale is a modification of the existing view
                // and commits first, so the viewport below shows it.
                if (viewport.Scale is { } scale && scale != viewport.View.Scale)
                {
                    operations.Add(new SetViewScaleOperation(
                        viewport.ViewGlobalId, viewport.ViewName, scale));
                }

                operations.Add(new PlaceViewOperation(
                    sheet.Number, viewport.ViewGlobalId, viewport.ViewName,
                    viewport.Frame));
            }
        }
        // All sheets and placements commit as one change set under a single description.
        return new ChangeSet(Description, operations);
    }
}
