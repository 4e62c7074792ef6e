namespace Obtalix.Core.Views;

/// <summary>
/// Which categories a theme fills, and the status line shown under the swatches.
/// </summary>
public static class CutFill {
    /// <summary>
    /// Rooms and their kin are left unfilled.
    /// </summary>
    private static readonly HashSet<string> Left = [
        "OST_Rooms",
        "OST_Areas",
        "OST_MEPSpaces",
        "OST_HVAC_Zones",
    ];

    /// <summary>
    /// Every category not listed as left unfilled is filled, including unknown names.
    /// </summary>
    public static bool Fills(string builtInCategory) => !Left.Contains(builtInCategory);

    /// <summary>
    /// What the one line under the swatches says, given the chosen theme (if any),
    /// how many categories it filled, and whether the view has a section box.
    /// </summary>
    public static string Status(string? theme, int categories, bool sectionBox) {
        // With no theme chosen, the line tells the user how selection works; without a section box
        // the colours show only once it is turned on.
        if (theme is null)
            return sectionBox
                ? "เลือกเฉดสี = ถมหน้าตัดในวิวนี้ทันที"
                : "ยังไม่มี Section Box — เลือกเฉดได้เลย สีจะเห็นเมื่อเปิดกล่อง";
        return $"{theme} · ถม {categories} หมวด · "
            + (sectionBox ? "Ctrl+Z ย้อนได้" : "ยังไม่มี Section Box — สีจะเห็นเมื่อเปิดกล่อง");
    }
}
