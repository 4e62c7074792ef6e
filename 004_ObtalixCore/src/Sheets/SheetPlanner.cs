namespace Obtalix.Core.Sheets;

/// <summary>
/// Lays views out onto sheets: sorted views, a fixed layout, a numbering sequence
/// and a titleblock choice in; a <see cref="SheetPlan"/> out.
/// </summary>
/// <remarks>
/// A pure function — nothing here touches Revit, so what most needs getting right
/// is provable in an offline test instead of only inside an Add-in host. The Revit
/// catalogue fills in the inputs: which views and legends are on the project, which
/// titleblock families exist, and which sheet numbers the file already uses.
/// </remarks>
public static class SheetPlanner
{
    /// <param name="adjustScale">
    /// When true, each viewport's scale is set to <see cref="ViewScales.Suggest"/>
    /// for its view's kind. When false (the default) the viewport's scale stays null
    /// and Revit shows each view at the scale it was drawn at.
    /// </param>
    public static SheetPlan Plan(
        IEnumerable<ViewCandidate> views,
        SheetLayoutTemplate template,
        SheetNumberFormat numberFormat,
        string titleblockGlobalId,
        IEnumerable<string>? existingSheetNumbers = null,
        bool adjustScale = false)
    {
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(numberFormat);

        if (string.IsNullOrWhiteSpace(titleblockGlobalId))
        {
            throw new ArgumentException("ต้องเลือก titleblock ก่อนวางแผนสร้างชีต", nameof(titleblockGlobalId));
        }

        // Sort drops views already on a sheet and repeat picks before any frame is filled, so a
        // skipped view never leaves a gap in a sheet's frames.
        var (ordered, skipped) = Sort(views);
        var numbers = new SheetNumbers(numberFormat, existingSheetNumbers);
        var sheets = new List<PlannedSheet>();

        // Each pass fills one sheet with up to Capacity views; with 7 views and a capacity of 3,
        // sheets start at frames 0, 3 and 6 and the last holds one view.
        for (var firstFrame = 0; firstFrame < ordered.Count; firstFrame += template.Capacity)
        {
            // The index Select hands out restarts at zero on every sheet, so it names the frame
            // within the template, never the view's position in the whole list.
            var viewports = ordered
                .Skip(firstFrame)
                .Take(template.Capacity)
                .Select((view, frame) => new PlannedViewport(
                    view,
                    frame,
                    template.Frames[frame],
                    adjustScale ? ViewScales.Suggest(view.Kind) : null))
                .ToList();

            // An empty view list makes no pass, so no sheet is ever planned with an empty viewport
            // list and viewports[0] always exists.
            sheets.Add(new PlannedSheet(
                numbers.Next(),
                viewports[0].ViewName,
                titleblockGlobalId,
                viewports));
        }

        return new SheetPlan(sheets, skipped);
    }

    private static (List<ViewCandidate> Ordered, List<SheetPlanSkip> Skipped) Sort(IEnumerable<ViewCandidate> views)
    {
        var ordered = new List<ViewCandidate>();
        var skipped = new List<SheetPlanSkip>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var view in views)
        {
            // A view already on a sheet can't be placed on a second one, so the
            // caller has to duplicate the view first.
            if (view.IsAlreadyPlaced)
            {
                skipped.Add(new SheetPlanSkip(
                    view.GlobalId,
                    view.Name,
                    $"วางวิว {view.Name} ไม่ได้ เพราะวิวนี้ถูกวางบนชีต {view.PlacedOnSheetNumber} "
                    + "อยู่แล้ว — ข้ามวิวนี้ไป ถ้าต้องการวางซ้ำให้ทำสำเนาวิวก่อน"));
                continue;
            }

            // The first pick of a view wins; later picks with the same GlobalId are reported and
            // dropped, compared case-sensitively.
            if (!seen.Add(view.GlobalId))
            {
                skipped.Add(new SheetPlanSkip(
                    view.GlobalId,
                    view.Name,
                    $"วิว {view.Name} ถูกเลือกซ้ำ — วางไว้ครั้งเดียว ข้ามรายการที่ซ้ำไป"));
                continue;
            }

            ordered.Add(view);
        }

        return (ordered, skipped);
    }

    /// <summary>Hands out sheet numbers in order, never one already taken.</summary>
    private sealed class SheetNumbers
    {
        private readonly SheetNumberFormat _format;
        private readonly HashSet<string> _taken = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Counts up for the whole plan and is never reset, so a number passed over because it was
        /// taken is not tried again.
        /// </summary>
        private int _next;

        public SheetNumbers(SheetNumberFormat format, IEnumerable<string>? existing)
        {
            _format = format;
            _next = format.Start;

            // Blank entries are ignored and the rest trimmed, so " A101 " blocks "A101"; case is
            // ignored too, so "a101" blocks "A101".
            foreach (var number in existing ?? [])
            {
                if (!string.IsNullOrWhiteSpace(number))
                {
                    _taken.Add(number.Trim());
                }
            }
        }

        public string Next()
        {
            string number;

            // Keeps formatting until a number not yet taken appears, and marks it taken, so no two
            // sheets in one plan share a number either.
            do
            {
                number = _format.Format(_next++);
            }
            while (!_taken.Add(number));

            return number;
        }
    }
}

public sealed record SheetPlanProblem(int SheetIndex, string Message);

/// <summary>
/// Re-checks a plan right before its sheets are created.
/// </summary>
/// <remarks>
/// The plan the dialog shows the user is an editable grid, so a sheet number can be
/// garbage by the time the user clicks *Create*. The check exists for whoever edited
/// the table. An empty list means the plan is safe to create.
/// </remarks>
public static class SheetPlanValidator
{
    public static IReadOnlyList<SheetPlanProblem> Validate(
        SheetPlan plan,
        IEnumerable<string>? existingSheetNumbers = null)
    {
        ArgumentNullException.ThrowIfNull(plan);

        var problems = new List<SheetPlanProblem>();
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var planned = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // The same trimming and case-blind matching as SheetNumbers, so a number the planner would
        // have refused is also refused here.
        foreach (var number in existingSheetNumbers ?? [])
        {
            if (!string.IsNullOrWhiteSpace(number))
            {
                taken.Add(number.Trim());
            }
        }

        // SheetIndex in each problem is zero-based; the message shows row, one-based, as the user
        // sees the grid.
        for (var i = 0; i < plan.Sheets.Count; i++)
        {
            var sheet = plan.Sheets[i];
            var row = i + 1;

            if (string.IsNullOrWhiteSpace(sheet.Number))
            {
                problems.Add(new SheetPlanProblem(i, $"แถวที่ {row}: เลขชีตว่างอยู่ — ใส่เลขชีตก่อนจึงจะสร้างได้"));
            }
            else
            {
                var number = sheet.Number.Trim();

                // A number already in the file is reported only as that; it is not added to
                // planned, so a second row with the same number gets the same file message rather
                // than a duplicate-row one.
                if (taken.Contains(number))
                {
                    problems.Add(new SheetPlanProblem(i, $"แถวที่ {row}: เลขชีต {number} มีอยู่แล้วในไฟล์นี้ — เปลี่ยนเลขชีตก่อนสร้าง"));
                }
                else if (!planned.Add(number))
                {
                    problems.Add(new SheetPlanProblem(i, $"แถวที่ {row}: เลขชีต {number} ซ้ำกับแถวอื่นในตาราง — เปลี่ยนเลขชีตก่อนสร้าง"));
                }
            }

            // Each sheet is checked for every rule, so one row can yield up to three problems.
            if (string.IsNullOrWhiteSpace(sheet.Name))
            {
                problems.Add(new SheetPlanProblem(i, $"แถวที่ {row}: ชื่อชีตว่างอยู่ — ใส่ชื่อชีตก่อนจึงจะสร้างได้"));
            }

            if (string.IsNullOrWhiteSpace(sheet.TitleblockGlobalId))
            {
                problems.Add(new SheetPlanProblem(i, $"แถวที่ {row}: ยังไม่ได้เลือก titleblock — เลือกก่อนจึงจะสร้างได้"));
            }
        }

        return problems;
    }
}
