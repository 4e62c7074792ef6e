namespace Obtalix.Core.Rebar;

/// <summary>A footing as the grouping sees it: its id, its pile count and whether its piles
/// are laid out as a triangle.</summary>
public sealed record FtFootingInfo(string Id, int Piles, bool Triangular);

/// <summary>The REBAR attributes that differ between footings sharing one choice — the bar, and
/// optionally a layout override.</summary>
public sealed record FtSetChoice(FtBar Bar, FtLayout? Layout);

/// <summary>One footing group's chosen template, plus any bar chosen within it, keyed by set role.</summary>
public sealed record FtGroupChoice(string TemplateId, IReadOnlyDictionary<string, FtSetChoice> Sets);

/// <summary>One picked footing group: the chosen <see cref="FtTemplate"/> and the ids of
/// every footing sharing it. <see cref="Choices"/> is the list of templates offered for this
/// group's pile count and shape. <see cref="Sets"/> is the chosen template's sets with any
/// stored <see cref="FtSetChoice"/> already applied.</summary>
public sealed record FtGroup(FtTemplate Template, IReadOnlyList<string> FootingIds,
                             IReadOnlyList<FtTemplate> Choices, IReadOnlyList<FtSet> Sets);

/// <summary>Buckets footings into template groups and builds the dialog's/apply path's input.</summary>
public static class FootingTemplateGroups {
    /// <summary>Groups <paramref name="footings"/> by the template each one actually matches and
    /// resolves every group's own <b>choice list</b> plus the <b>chosen</b> template's sets.
    ///
    /// A group keys on whichever template the footing <b>matched</b> — never on the chosen one.
    ///
    /// <paramref name="choices"/> is keyed by the same matched-template key: the choice sticks per
    /// <b>group</b>, not per whole pick. Each group's stored choice, if any, is resolved against
    /// its own <see cref="FootingTemplates.For"/> list by id, falling back to the matched template
    /// when there is no stored choice or it is not in that list.
    ///
    /// Each group's <b>sets</b> come from its chosen template, then every stored <see cref="FtSetChoice"/>
    /// is applied onto the set of the same <see cref="FtSet.Role"/>.
    /// Pick order is preserved within each group, and groups are ordered by the position of their
    /// first offered template in <paramref name="templates"/>.</summary>
    public static IReadOnlyList<FtGroup> Build(
        IEnumerable<FtFootingInfo> footings, IReadOnlyList<FtTemplate> templates,
        IReadOnlyDictionary<string, FtGroupChoice> choices)
    {
        var groups = new List<FtGroup>();
        // Footings that match no template are left out here and reported by Unmatched instead.
        foreach (var g in footings
                     .Select(f => (f, t: FootingTemplates.Pick(templates, f.Piles, f.Triangular)))
                     .Where(x => x.t is not null)
                     .GroupBy(x => x.t!.Id))
        {
            // Every member of a group matched the same template, so the first footing's pile count
            // and shape stand for the whole group.
            var first = g.First();                        // only to reach the group's pile count/shape
            var list = FootingTemplates.For(templates, first.f.Piles, first.f.Triangular);
            // Choices are looked up by the matched template's id, so picking a different template
            // in the dialog never moves a footing into another group.
            choices.TryGetValue(g.Key, out var choice);
            // A stored template id that is no longer offered for this pile count and shape falls
            // back to the matched template.
            var chosen = list.FirstOrDefault(t => t.Id == choice?.TemplateId) ?? first.t!;
            // A stored choice for a role the chosen template lacks is ignored; a null layout in
            // the choice keeps the template's own layout, but the bar is always replaced.
            var sets = chosen.Sets.Select(s => choice is not null && choice.Sets.TryGetValue(s.Role, out var pick)
                                         ? s with { Bar = pick.Bar, Layout = pick.Layout ?? s.Layout }
                                         : s).ToList();
            groups.Add(new FtGroup(chosen, g.Select(x => x.f.Id).ToList(), list, sets));
        }
        // Ordering by the first offered template keeps group order stable whatever was chosen; a
        // group whose list is empty would throw here.
        return groups.OrderBy(g => IndexOf(templates, g.Choices[0].Id)).ToList();
    }

    // Int.MaxValue sorts ids that are not in the template list last.
    private static int IndexOf(IReadOnlyList<FtTemplate> templates, string id) {
        for (int i = 0; i < templates.Count; i++) if (templates[i].Id == id) return i;
        return int.MaxValue;
    }

    /// <summary>Ids whose footing fits NO template. <see cref="Build"/>'s groups do not include
    /// these.</summary>
    public static IReadOnlyList<string> Unmatched(IEnumerable<FtFootingInfo> footings, IReadOnlyList<FtTemplate> templates)
        => footings.Where(f => FootingTemplates.Pick(templates, f.Piles, f.Triangular) is null).Select(f => f.Id).ToList();

    /// <summary>Main vs Ring, off the set's <see cref="FtSet.Kind"/>, never a role name: every kind
    /// other than <see cref="FtKind.Ring"/> counts as main.</summary>
    public static bool IsMain(FtSet set) => set.Kind is not FtKind.Ring;
}
