using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Families;
using Obtalix.Core.Setup;

namespace Obtalix.Core.Legends;

/// <summary>One pass of any run’s changes: declare the parameters, draw every page, then clear the pages a
/// smaller set left behind.</summary>
public static class LegendChangeSet
{
    /// <summary>The change set's description.</summary>
    public const string Description = "รายการประกอบประตูหน้าต่าง";

    /// <summary>The key the sheet names are placed under.</summary>
    public const string SheetNamesKey = "หน้า";

    /// <summary>The changes that make one plan true: every page, into nothing or into the open one, then the
    /// left-over pages of an earlier set. <paramref name="edits"/> are the panel’s own fields; they are written
    /// before anything else is drawn.</summary>
    public static IChangeSet Build(
        LegendPlan plan,
        LegendSettings settings,
        IReadOnlyDictionary<string, string> pictures,
        UseOpenLegendOperation? open = null,
        IReadOnlyList<SetTypeTextOperation>? edits = null,
        IReadOnlyList<LegendPageInFile>? stale = null)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(pictures);

        // Parameters are declared first so the field edits and every drawing after them can write
        // to them; the edits come next, before any page is drawn.
        var operations = new List<ChangeOperation> { new EnsureLegendParametersOperation(LegendParameters.All) };
        operations.AddRange(edits ?? []);
        // This check runs before any page is added, so a missing open Legend fails the whole set
        // rather than leaving a partial list.
        if (settings.IntoOpenLegend && open is null)
        {
            throw new InvalidOperationException("ยังไม่ได้บอกว่า Legend ที่เปิดอยู่คือหน้าไหน");
        }

        foreach (var page in plan.Pages)
        {
            // An Apply into nothing starts every page from nothing; one into an open Legend fills the page that
            // already stands there.
            operations.Add(settings.IntoOpenLegend
                ? open!
                : new PrepareLegendPageOperation(page.Key, page.Name, settings.Scale));
            operations.Add(new DrawLegendLinesOperation(page.Key, page.Lines));
            if (page.Sheets.Count > 0)
            {
                // Only the left of the page origin shifts the names; the vertical place comes from
                // each frame's bottom.
                var (left, _) = settings.PageSetup.Origin;
                operations.Add(new DrawLegendSheetsOperation(page.Key, page.Sheets.Select(sheet => sheet.Frame).ToList()));

                double size = settings.Height(TextRole.MinorDetail);
                double below = settings.PageSetup.MarginBottom;
                // A name sits below its frame by at least the text size plus 1, or by half the
                // bottom margin plus half the text size when that is larger: size 2.5 and margin
                // 10 put it 6.25 below.
                operations.Add(new PlaceLegendTextsOperation(page.Key, SheetNamesKey,
                    page.Sheets
                        .Select(sheet => new LegendText(
                            sheet.Name, sheet.Frame.X + left, sheet.Frame.Bottom - Math.Max(size + 1, below / 2 + size / 2),
                            TextRole.MinorDetail, TextAlign.Left))
                        .ToList()));
            }

            foreach (var cell in page.Cells)
            {
                var type = cell.Type;
                // A negative sill is placed as 0.
                operations.Add(new PlaceLegendDrawingsOperation(
                    page.Key, type.Row.TypeGlobalId, type.TypeMark, cell.ElevationBase, cell.PlanCentre,
                    type.WidthMm, type.HeightMm, type.Kind, Math.Max(0, type.SillMm)));
                operations.Add(new PlaceLegendTextsOperation(page.Key, type.TypeMark, cell.Texts));
                // A picture is placed only when pictures are on, the cell has an area and an image
                // exists for the type's global id; otherwise the cell goes without one.
                if (settings.Pictures && cell.Picture != null && pictures.TryGetValue(type.Row.TypeGlobalId, out string? image))
                {
                    operations.Add(new PlaceLegendPictureOperation(page.Key, image, cell.Picture));
                }
            }
        }

        // Pages an earlier set left behind are cleared.
        operations.AddRange((stale ?? Array.Empty<LegendPageInFile>())
            .Select(page => new ClearLegendPageOperation(page.ViewGlobalId, page.Name)));
        // Order matters: stale pages are cleared after every new page is drawn.
        return new ChangeSet(Description, operations);
    }

    /// <summary>A field edit and the parameters it reads.</summary>
    public static IChangeSet SaveValues(IReadOnlyList<SetTypeTextOperation> writes)
    {
        ArgumentNullException.ThrowIfNull(writes);
        return new ChangeSet("บันทึกค่าประตูหน้าต่าง",
            [new EnsureLegendParametersOperation(LegendParameters.All), .. writes]);
    }
}
