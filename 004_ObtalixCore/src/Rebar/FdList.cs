namespace Obtalix.Core.Rebar;

/// <summary>The running list's bones, free of the FricadAddin/NetTopologySuite/Avalonia
/// graph so the ARITHMETIC is tested cold (test/fd_list), the way {@link FdDrawing} is tested.
/// The geometry that stays in the add-in is the row NOTE read off the html (always-zero-
/// works — a missing tag is still a row with every other number), the marker offset, the ring gap,
/// and the on-sheet lookup — each is named in its own method and nothing here reads them.</summary>
public static class FdList
{
    /// <summary>Where the standing sheet stands against the model NOW. [anchorFound] is
    /// whether the sheet's own point is still in the model — found the way Pick found it at first,
    /// the drawing UUID exactly or data@epoch once an insert moved it.</summary>
    public static FdStatus Status(FdSheetState? state, bool anchorFound, IReadOnlyCollection<FdBarNote> now)
    {
        // If the anchor is missing and nothing was saved, the status is Unknown. If something was
        // saved, AnchorGone.
        if (!anchorFound) return state is null ? FdStatus.Unknown : FdStatus.AnchorGone;
        if (state is null) return FdStatus.Unknown;   // a stand with no memory — first look, not "changed"
        // Any difference in side, size, count or rounded spacing flags a change. So does the same
        // data under a fresh set of element ids.
        if (Key(state.Bars) != Key(now) || MadeAgain(state.Bars, now)) return FdStatus.BarsChanged;
        return FdStatus.UpToDate;
    }

    /// <summary>Whether the auto-scan should have TICKED the tool at start: every state but
    /// up-to-date. This test is the guard that ANY new drift has to reach the tick — a change made
    /// in the model with no tick is a silent "แก้แล้ว แต่แผ่นไม่รู้" (block 06 #5).</summary>
    public static bool TickedAtStart(FdStatus status) => status != FdStatus.UpToDate;

    /// <summary>Thai status line (block 11). [stand] is the sheet's own place/name, for the
    /// anchor-gone case — the house never says an ERROR ID.</summary>
    public static string StatusText(FdStatus status, string? stand) => status switch
    {
        FdStatus.UpToDate     => "ทันสมัย",
        FdStatus.BarsChanged  => "เหล็กเปลี่ยน",
        FdStatus.AnchorGone   => stand is null ? "ฐานหาย" : "ฐานหาย → " + stand,
        _                     => "ไม่ทราบ",
    };

    /// <summary>The side's Thai word (block 12) — the sheet's own vocabulary, never ROW-12. The
    /// add-in's FacePieces owns the side names; this maps one at a time for the diff's lines.</summary>
    public static string SideWord(string side)
    {
        // "Tie" alone is the outer ring. A suffix such as "Tie2" becomes the layer text after the
        // three letters.
        if (side.StartsWith("Tie", StringComparison.Ordinal))
            return side.Length <= 3 ? "เหล็กรัดรอบ" : "เหล็กรัดรอบ ชั้น " + side[3..];
        // Bottom and Top are tested by prefix only. Any other side name falls through and is shown
        // as written.
        string? head = side.StartsWith("Bottom", StringComparison.Ordinal) ? "เหล็กล่าง"
            : side.StartsWith("Top", StringComparison.Ordinal) ? "เหล็กบน" : null;
        return head is null ? side
            : side.EndsWith("Short", StringComparison.Ordinal) ? head + " ทางสั้น"
            : side.EndsWith("Long", StringComparison.Ordinal) ? head + " ทางยาว" : head;
    }

    /// <summary>What changed between two snapshots of the same column's rebar, named in
    /// the sheet's own side words, for the hover (block 11: "เหล็กบน 4-D20 → 5-D20"). Written as a
    /// LINE, not a count kept in a record — next-060: a severed wire makes an empty list and the
    /// tooltip stays silent; it must never throw. Sameness is the one Key both the tick and the
    /// edit decision use, so the line and the tick can never disagree.</summary>
    public static IReadOnlyList<string> Changes(
        IReadOnlyCollection<FdBarNote> was, IReadOnlyCollection<FdBarNote> now, Func<string, string>? sideWord = null)
    {
        // With no word mapper given, the built-in Thai side words are used, so tests can pass
        // their own.
        sideWord ??= SideWord;
        if (Key(was) == Key(now))
            // Material dumped and made again with the same counts and spacing — Key cannot see it,
            // and "ไม่มีอะไรเปลี่ยน" was a LIE the hover told until Revit's own ids were kept (block
            // 15). Said, not hidden, exactly as the no-ring / no-pick guesses are said.
            return MadeAgain(was, now) ? ["เหล็กถูกสร้างใหม่ (จำนวนและระยะเท่าเดิม) — ป้ายและเหล็กบนแผ่นต้องวาดใหม่"] : [];
        // Keyed by side with only the first bar kept. A second bar on the same side is not
        // compared on its own.
        var before = was.GroupBy(b => b.Side).ToDictionary(g => g.Key, g => g.First());
        var after  = now.GroupBy(b => b.Side).ToDictionary(g => g.Key, g => g.First());
        // Bottom, then top, then ties; within one group by side name, ordinal, so the lines come
        // out in the same order every time.
        var lines = new List<string>();
        // The union of both sides' keys, so added and removed sides each yield a line.
        foreach (var side in before.Keys.Concat(after.Keys).Distinct()
                     .OrderBy(Order).ThenBy(s => s, StringComparer.Ordinal))
        {
            // Both lookups run every time, so a missing side leaves its variable null and that
            // decides the added, removed or changed wording below.
            before.TryGetValue(side, out var bb); after.TryGetValue(side, out var aa);
            // The single-bar Key comparison keeps this per-side check consistent with the
            // whole-list check above.
            if (bb is not null && aa is not null && Key([bb]) == Key([aa])) continue;
            lines.Add(bb is null ? $"{sideWord(side)} เพิ่ม {Text(aa!)}"
                : aa is null     ? $"{sideWord(side)} เอาออก (เดิม {Text(bb)})"
                :                  $"{sideWord(side)} {Text(bb)} → {Text(aa)}");
        }
        // If the keys differ only through duplicate sides dropped above, this can still come back
        // empty.
        return lines;
    }

    /// <summary>"A-2" from where a column sits: the gridline across its line and the one
    /// along it, the drawing's own names, and only when each gridline is within reach (beyond it is
    /// nobody's chart). No grids above the stand — plan off, or the anchor exposes none — is null:
    /// the row says no location rather than the plan's own bottom lines naming it.</summary>
    public static string? GridName(double xMm, double yMm, IReadOnlyCollection<FdGrid> grids, double reachMm = 1500)
    {
        // Takes the nearest vertical grid to x. With none, FirstOrDefault gives a default FdGrid
        // whose Name is null, which the check below catches.
        var v = grids.Where(g => g.Vertical).OrderBy(g => Math.Abs(g.At - xMm)).FirstOrDefault();
        var h = grids.Where(g => !g.Vertical).OrderBy(g => Math.Abs(g.At - yMm)).FirstOrDefault();
        // Each axis must be within reach on its own. For example, reachMm 1500 with a grid 1600 mm
        // away gives null. The horizontal name comes first, as in "A-2".
        return v.Name is null || h.Name is null || Math.Abs(v.At - xMm) > reachMm || Math.Abs(h.At - yMm) > reachMm
            ? null : h.Name + "-" + v.Name;
    }

    /// <summary>Block 15 — same counts, same spacing, but Revit has DELETED the old bars and CREATED
    /// new ones. Name the state, do not drop the marker silently (block 12: a boundary has a word).
    /// The ids join the key: a pair where either side lacks an id is a pre-block-09 stand — left
    /// alone, said nothing.</summary>
    private static bool MadeAgain(IReadOnlyCollection<FdBarNote> was, IReadOnlyCollection<FdBarNote> now)
        => was.All(b => b.Id is not null) && now.All(b => b.Id is not null)
           && was.Count > 0 && !was.Select(b => b.Id!).OrderBy(i => i, StringComparer.Ordinal)
                  .SequenceEqual(now.Select(b => b.Id!).OrderBy(i => i, StringComparer.Ordinal));

    private static string Text(FdBarNote b) => b.Spacing >= 1
        ? $"{b.Count}-{b.Bar}@{Math.Round(b.Spacing).ToString("0", System.Globalization.CultureInfo.InvariantCulture)}"
        : $"{b.Count}-{b.Bar}";

    /// <summary>
    /// Bottom sorts as 0, Top as 1, everything else, ties included, as 2.
    /// </summary>
    private static int Order(string side) => side.StartsWith("Bottom", StringComparison.Ordinal) ? 0
        : side.StartsWith("Top", StringComparison.Ordinal) ? 1 : 2;

    /// <summary>Positional identity (next-060 /reviews forum-031 line-404, design-030). "Same" is
    /// DATA, not the html string: Thai comma grouping, ROW-64's spare html in rows the drawing did
    /// not do and a manual edit can change — any wire drifting that way turned every reload into a
    /// phantom "เหล็กเปลี่ยน" and every title repaint into a rewrite of the sheet's dates (block 06
    /// #5: the signal that means nothing is a wrong signal). Side + size + count + spacing decides.</summary>
    private static string Key(IEnumerable<FdBarNote> bars) => string.Join(";",
        bars.OrderBy(b => b.Side, StringComparer.Ordinal).Select(b =>
            $"{b.Side}:{b.Bar}:{b.Count}:{Math.Round(b.Spacing)
                .ToString("0", System.Globalization.CultureInfo.InvariantCulture)}"));
}
