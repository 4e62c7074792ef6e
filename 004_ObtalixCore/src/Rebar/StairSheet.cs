namespace Obtalix.Core.Rebar;

/// <summary>
/// The laid-out stair sheet: its stepped sections, its plan and its schedule, the names of their views and where each is placed.
/// </summary>
public static class StairSheet
{
    /// <summary>The 1:X scale every stair stepped detail in a set is drawn at.</summary>
    public const int SectionScale = 25;

    /// <summary>The 1:X scale a stand-alone stair plan is drawn at.</summary>
    public const int PlanScale = 50;

    /// <summary>The share of the drawing height the stepped sections take when the sheet lays the details out itself.</summary>
    public const double SectionShare = 0.62;

    /// <summary>The share of the drawing height the schedule keeps under the sections.</summary>
    public const double ScheduleShare = 0.38;

    /// <summary>The sheet detail's Thai heading over its stepped sections.</summary>
    public const string SectionsHeading = "STAIR SECTIONS (รูปตัดบันได)";

    /// <summary>The element sheet a stair sheet takes: "แบบขยายบันได" joined to its partition's name.</summary>
    public static string SheetName(string partition) => "แบบขยายบันได " + partition;

    /// <summary>One part's view; a stair drawing is one view per stepped section, so the sections view carries its flight's index.</summary>
    public static string ViewName(string partition, TdPart part, int flight = 0) => part switch
    {
        TdPart.Sections => $"{partition}_SECTION {flight}(รูปตัดบันได)",
        TdPart.Plan => partition + "_PLAN(แปลนบันได)",
        _ => partition + "_REBAR SCHEDULE(ตารางปริมาณเหล็ก)"
    };

    /// <summary>The view's Thai name: the stepped section of the flight it sits on, the plan, or the schedule.</summary>
    public static string Heading(TdPart part, int flight = 0) => part switch
    {
        TdPart.Sections => $"SECTION {flight} (ช่วงบันไดที่ {flight})",
        TdPart.Plan => "STAIR PLAN (แปลนบันได)",
        _ => "REBAR SCHEDULE (ตารางปริมาณเหล็ก)"
    };

    /// <summary>The detail drawing a part's frame instantiates on the sheet; none for the schedule.</summary>
    public static string? ViewType(TdPart part) => part switch
    {
        TdPart.Sections => "Stair Section(รูปตัดบันได)",
        TdPart.Plan => "Stair Plan(แปลนบันได)",
        _ => null
    };

    /// <summary>The parts' slots on the sheet: the stepped sections and the plan side by side up top, the schedule across a bottom strip.</summary>
    public static IReadOnlyDictionary<TdPart, FrSlot> Layout(double width, double height, double titleStrip)
    {
        // A 15 margin on each side takes 30 off both sizes, and the title strip is taken off the
        // width only. Width 420, height 297 and strip 60 give a body of 330 and a top of 267.
        double body = width - titleStrip - 30, top = height - 30;
        // With the figures above, the sections are 204.6 wide and the schedule strip is 101.46
        // high.
        double sectionsWidth = body * SectionShare, bottomHeight = top * ScheduleShare;
        // The sections and plan sit on the schedule strip and share the remaining height of
        // 165.54; the plan takes the rest of the body width, 125.4, to the right of the sections.
        return new Dictionary<TdPart, FrSlot>
        {
            [TdPart.Sections] = new(15, 15 + bottomHeight, sectionsWidth, top - bottomHeight),
            [TdPart.Plan] = new(15 + sectionsWidth, 15 + bottomHeight, body - sectionsWidth, top - bottomHeight),
            [TdPart.Schedule] = new(15, 15, body, bottomHeight)
        };
    }

    /// <summary>The parts' slots its layout block gives, mapped by the parts' layout kinds.</summary>
    public static IReadOnlyDictionary<TdPart, FrSlot> FromLayout(DlLayout layout)
    {
        // Copies a block's origin and size unchanged; layout blocks and slots use the same units
        // and origin.
        FrSlot Slot(DlBlock b) => new(b.X, b.Y, b.W, b.H);
        var slots = new Dictionary<TdPart, FrSlot>();
        // A part whose kind the block lacks gets no slot, so callers must allow for a missing key
        // rather than expect all three.
        if (layout.Of("section") is { } sections) slots[TdPart.Sections] = Slot(sections);
        if (layout.Of("plan") is { } plan) slots[TdPart.Plan] = Slot(plan);
        if (layout.Of("schedule") is { } schedule) slots[TdPart.Schedule] = Slot(schedule);
        return slots;
    }

    /// <summary>The detail drawing scales the layout block lets the part refit, by the part's layout kind; the blueprint ladder when the block keeps none of its own.</summary>
    public static IReadOnlyList<int> StepsOf(DlLayout? layout, string kind) =>
        layout?.Of(kind) is { } block ? DetailLayout.StepsOf(DlWork.Stair, block) : DetailLayout.LadderFrom(DetailLayout.KindOf(DlWork.Stair, kind).Scale);
}
