using System.Globalization;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Quantity;
using Obtalix.Core.Estimate.Scan;

namespace Obtalix.Core.Estimate;

/// <summary>The BOQ laid out as a tree you group and expand (Plans 75.18, 75.19).</summary>
/// <remarks>
/// WBS headings nest under their parent codes; under a heading come its
/// assemblies (by storey when they carry levels), each with its product lines
/// and then its types, and one row for the heading's manual lines. Folders sum
/// their children. Pure: BOQ in, view model out; no UI, model, or I/O.
/// </remarks>
public static class BoqTree
{
    /// <summary>Folder for assemblies under 4-level code (missing fourth segment).</summary>
    public const string PartialName = "ยังไม่ครบ 4 ชั้น";

    /// <summary>
    /// The BOQ as a tree. <paramref name="wbs"/> supplies WBS names: a WBS
    /// missing from it shows its code.
    /// </summary>
    public static IReadOnlyList<BoqNode> Build(ModelBoq boq,
        IReadOnlyList<WbsCode> wbs, IReadOnlyList<UniFormatCode> catalog,
        BoqSort sort,
        IReadOnlyList<QuantityRule>? rules = null,
        IReadOnlyDictionary<string, QuantityKind>? codePrimaries = null)
    {
        // When two WBS entries share a code, the first one's name is used.
        var wbsNames = wbs.GroupBy(w => w.Code)
            .ToDictionary(g => g.Key, g => g.First().Name, StringComparer.Ordinal);

        var roots = new List<Draft>();
        var nodes = new Dictionary<string, Draft>(StringComparer.Ordinal);
        foreach (var heading in boq.Headings)
        {
            var path = new List<string>();
            // Builds the chain of codes from the outermost parent down to the heading's own code.
            // An empty code gives no chain.
            for (var c = heading.Wbs.Length > 0 ? heading.Wbs : null; c != null; c = Wbs.Parent(c))
                path.Insert(0, c);
            // Every heading without a WBS shares the one folder with key "wbs:", which is named as
            // unlinked.
            if (path.Count == 0) path.Add(""); // unlinked

            var siblings = roots;
            Draft? node = null;
            foreach (var code in path)
            {
                // Ancestor folders are shared across headings, so each code gets one draft,
                // created the first time any heading's path reaches it.
                if (!nodes.TryGetValue(code, out node))
                {
                    node = new Draft("wbs:" + code, code,
                        code.Length == 0 ? "ยังไม่ผูก WBS" : wbsNames.GetValueOrDefault(code) ?? code);
                    nodes[code] = node;
                    siblings.Add(node);
                }
                siblings = node.Children;
            }
            // The path is never empty here, so node is the last code on it.
            node!.Heading = heading;   // final node; ancestors only collect children
        }

        // The unlinked folder sorts after every coded root. The rest follow ordinal code order.
        return roots.OrderBy(r => r.Code.Length == 0 ? 1 : 0)
                    .ThenBy(r => r.Code, StringComparer.Ordinal)
                    .Select(r => Root(r)).ToList();

        // Wrap a draft and everything under it, summing money and counts on the
        // way out — after the heading's own assemblies have joined its children.
        BoqNode Root(Draft r) => Wrap(r, 0);

        BoqNode Wrap(Draft d, int depth)
        {
            // Child WBS folders come first, in code order. The heading's own storeys, assemblies
            // and manual row are appended after them.
            var children = d.Children.OrderBy(c => c.Code, StringComparer.Ordinal)
                .Select(c => Wrap(c, depth + 1)).ToList();
            if (d.Heading is { } heading)
            {
                children.AddRange(Assemblies(heading, d.Key, depth + 1));
            }
            return Sum(d.Key, BoqNodeKind.Wbs, depth, d.Code, d.Name, children);
        }

        // A heading's own rows: its assemblies, then one row totalling the
        // manual lines.
        IEnumerable<BoqNode> Assemblies(BoqHeading heading, string key, int depth)
        {
            // A heading whose assemblies carry levels nests them storey by
            // storey, lowest first; a heading with none lists them directly.
            if (heading.Assemblies.Any(a => a.Level.Length > 0))
            {
                // Storeys are ordered by the lowest LevelOrder among their assemblies, so the
                // lowest storey comes first. Assemblies with an empty level form their own group,
                // named as having no storey.
                foreach (var group in heading.Assemblies.GroupBy(a => a.Level)
                             .OrderBy(g => g.Min(a => a.LevelOrder)))
                {
                    // Keys are built by appending to the parent key, so each storey key stays
                    // unique within its heading. Find relies on this prefix shape.
                    var lvKey = key + "|lv:" + group.Key;
                    yield return Sum(lvKey, BoqNodeKind.Level, depth, "",
                        group.Key.Length > 0 ? group.Key : "ไม่ระบุชั้น",
                        Rows(group, lvKey, depth + 1).ToList());
                }
            }
            else
                foreach (var row in Rows(heading.Assemblies, key, depth)) yield return row;

            // The manual row carries money but no primary quantity or counts. PrimaryOf leaves it
            // out, so it never blocks a folder's shared unit.
            if (heading.Manual.Count > 0)
            {
                yield return new BoqNode(key + "|manual", BoqNodeKind.Manual, depth, "",
                    $"กรอกเอง {heading.Manual.Count:N0} บรรทัด",
                    new LineMoney(heading.Manual.Sum(l => l.Money.Mat),
                                  heading.Manual.Sum(l => l.Money.Lab)),
                    0, null, 0, 0, 0, [], [], null, null, "", null);
            }
        }

        // one heading's (or one storey's) assemblies, ordered as the user
        // chose but with the 4-segment set first and the partial folder last
        IEnumerable<BoqNode> Rows(IEnumerable<BoqAssembly> assemblies, string key, int depth)
        {
            // Name sort breaks ties by code, which keeps the order stable when two assemblies
            // share a name.
            var ordered = new Func<IEnumerable<BoqAssembly>, IEnumerable<BoqAssembly>>(list =>
                sort == BoqSort.Name
                    ? list.OrderBy(a => a.Name, NaturalOrder.Instance).ThenBy(a => a.Code, StringComparer.Ordinal)
                    : list.OrderBy(a => a.Code, StringComparer.Ordinal));
            // Only codes with all four UniFormat segments are listed directly.
            var full = ordered(assemblies.Where(a => UniFormat.LevelOf(a.Code) == 4)).ToList();
            foreach (var a in full) yield return Assembly(a, key, depth);

            // Shorter codes wait here rather than being dropped: the money stays
            // in the total, and they have a place to be seen and completed.
            var partial = assemblies.Where(a => UniFormat.LevelOf(a.Code) != 4).ToList();
            if (partial.Count > 0)
            {
                var pkey = key + "|partial";
                yield return Sum(pkey, BoqNodeKind.Partial, depth, "",
                    PartialName,
                    ordered(partial).Select(a => Assembly(a, pkey, depth + 1)).ToList());
            }
        }

        // An assembly row with its product lines and then its types beneath it.
        BoqNode Assembly(BoqAssembly a, string parent, int depth)
        {
            // The level is part of the key, so the same code on two storeys yields two distinct
            // rows.
            var key = $"{parent}|c:{a.Code}|{a.Level}";
            // Type names that occur more than once in this assembly. Only those get the family
            // prefix.
            var clash = a.Types.GroupBy(t => t.TypeName).Where(g => g.Count() > 1)
                .Select(g => g.Key).ToHashSet();
            var types = (sort == BoqSort.Name
                    ? a.Types.OrderBy(t => t.TypeName, NaturalOrder.Instance)
                    : a.Types.OrderBy(t => t.TypeName, StringComparer.CurrentCulture))
                .Select(t =>
                {   // two types sharing a name are told apart by their family
                    // TypeKey, not TypeName, keeps the key unique when names clash.
                    var tkey = key + "|t:" + t.TypeKey;
                    return new BoqNode(tkey, BoqNodeKind.Type, depth + 1, "",
                        clash.Contains(t.TypeName) ? $"{t.FamilyName}: {t.TypeName}" : t.TypeName,
                        null, t.Count, rules is null ? null : ModelBoq.PrimaryOf([t],
                            a.Code, rules, catalog, codePrimaries), Value(t, "LENGTH"), Value(t, "AREA"),
                        Value(t, "VOLUME"), t.ElementIds ?? [], [],
                        Assembly: a, Type: t, t.Level, null);
                }).ToList();

            // Piece rows and split lines show their counts in the assembly's piece unit.
            var piece = a.PieceUnit;
            var division = a.Lines.Select((line, i) =>
            {
                // Line keys use the line's position, so reordering an assembly's lines changes
                // which rows stay open.
                var lkey = $"{key}|l:{i}";
                // one row per piece length, when the takeoff knows the pieces
                var pieces = (line.Parts ?? []).Select(p => new BoqNode(
                    lkey + "|p:" + p.LengthM.ToString("0.000", CultureInfo.InvariantCulture),
                    BoqNodeKind.Part, depth + 2, "",
                    "ยาว " + p.LengthM.ToString("#,##0.00", CultureInfo.InvariantCulture) + " ม.",
                    line.MoneyOf(p), p.Count, (p.Count, piece), (double)p.Metres, 0, 0,
                    [], [], Assembly: a, Type: null, a.Level, line)).ToList();
                // A combined line code is shown only when both the assembly and the line have a
                // code.
                return new BoqNode(lkey, BoqNodeKind.Line, depth + 1,
                    line.CostCode.Length > 0 && a.Code.Length > 0
                        ? Recipes.LineCode(a.Code, line.CostCode) : "",
                    line.Name, line.Money, line.PieceCount,
                    pieces.Count > 0 ? (line.PieceCount, piece) : (line.ShownQty, line.Percent ? "%" : line.Unit), 0, 0, 0,
                    [], pieces, Assembly: a, Type: null, a.Level, line);
            });
            // The code row's counts, quantities and element ids come from its types only. Product
            // lines add money but no quantity. Lines are listed before types.
            return new BoqNode(key, BoqNodeKind.Code, depth, a.Code, a.Name, a.Money,
                types.Sum(t => t.Count), a.Primary, types.Sum(t => t.Length),
                types.Sum(t => t.Area), types.Sum(t => t.Volume),
                types.SelectMany(t => t.ElementIds).ToList(), [.. division, .. types],
                Assembly: a, Type: null, a.Level, null);
        }
    }

    /// <summary>
    /// The elements under a type row, one row each, lowest level first
    /// (Plan 75.19.7). Demolished elements are left out; each element's
    /// primary quantity comes from the takeoff recomputed over that element
    /// alone. Nothing is stored on the BOQ.
    /// </summary>
    public static IReadOnlyList<BoqNode> Pieces(BoqNode type, Obtalix.Core.Estimate.Scan.ModelScan scan,
        IReadOnlyList<QuantityRule> rules, IReadOnlyList<UniFormatCode> catalog,
        IReadOnlyDictionary<string, QuantityKind>? codePrimaries, string code)
    {
        // Demolished elements are dropped even when the type row lists their ids.
        var ids = type.ElementIds.ToHashSet(StringComparer.Ordinal);
        return scan.Elements
            .Where(e => ids.Contains(e.UniqueId) && !e.Demolished)
            .OrderBy(e => e.LevelElevation).ThenBy(e => e.ElementId)
            .Select(e =>
            {
                // A copy of the scan holding only this element, so the takeoff measures it alone.
                var one = scan with { Elements = [e] };
                // When the takeoff yields no type for the element, its primary quantity is left
                // empty.
                var by = BoqTypes.From(QuantityTakeoff.Compute(one, rules), one).FirstOrDefault();
                return new BoqNode(type.Key + "|e:" + e.UniqueId, BoqNodeKind.Element,
                    type.Depth + 1, e.ElementId.ToString(CultureInfo.InvariantCulture),
                    $"Id {e.ElementId} · {e.LevelName}",
                    null, 1,
                    by is null ? null : ModelBoq.PrimaryOf([by], code, rules!,
                        catalog, codePrimaries),
                    e.LengthM, e.AreaM2, e.VolumeM3, [e.UniqueId], [], Assembly: type.Assembly,
                    Type: type.Type, e.LevelName, null);
            }).ToList();
    }

    /// <summary>
    /// A row's money per unit of its primary quantity, material and labour,
    /// for code rows, product lines and pieces. None when the row is unpriced,
    /// has no positive primary quantity, prices by percent, or is a line split
    /// into pieces.
    /// </summary>
    public static (decimal Mat, decimal Lab)? UnitRate(BoqNode node)
    {
        // code rows, product lines and pieces
        if (node.Kind is not (BoqNodeKind.Code or BoqNodeKind.Line or BoqNodeKind.Part) ||
            node.Money is not { } money || node.Primary is not ({ } n, _) || n <= 0)
            return null;

        // A percent line prices a base: its result is money, and dividing it
        // by a piece count gives no rate.
        if (node.Line is { Percent: true })
            return null;

        // a line split into pieces has no single rate
        if (node.Kind == BoqNodeKind.Line && node.Line?.Parts is { Count: > 0 })
            return null;

        // For example, material 1,000 and labour 400 over a primary of 4 give a rate of (250,
        // 100).
        return (money.Mat / n, money.Lab / n);
    }

    /// <summary>
    /// The rows to show, in display order — each with its depth. A collapsed
    /// branch hides its subtree, except that a code row always shows its
    /// product lines and a line always shows its pieces; a code row's types
    /// open from <paramref name="details"/>. Words narrow to the rows that
    /// match and the folders they hang under, and open them.
    /// </summary>
    public static IReadOnlyList<BoqNode> Visible(IReadOnlyList<BoqNode> roots,
        IReadOnlySet<string> open, IReadOnlySet<string> details, string? query)
    {
        var rows = new List<BoqNode>();
        // Words are separated by spaces. A null, empty or all-blank query means no filter.
        var words = (query ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries
            | StringSplitOptions.TrimEntries);
        HashSet<string>? keep = null;
        if (words.Length > 0)
        {
            keep = new HashSet<string>(StringComparer.Ordinal);
            // The whole tree is marked before walking, so keep holds every matching row and its
            // ancestors.
            foreach (var r in roots) Mark(r, []);
        }
        foreach (var r in roots) Walk(r);
        return rows;

        bool Mark(BoqNode node, List<string> path)
        {
            path.Add(node.Key);
            // Every word must match the code, the name, or, for a type row, its model code. Words
            // can match in different fields.
            var match = words.All(w => node.Code.Contains(w, StringComparison.OrdinalIgnoreCase) ||
                node.Name.Contains(w, StringComparison.CurrentCultureIgnoreCase) ||
                node.Kind == BoqNodeKind.Type && (node.Type?.ModelCode.Contains(
                       w, StringComparison.OrdinalIgnoreCase) ?? false));
            // path holds this row and all its ancestors, so a match keeps the whole chain up to
            // the root.
            if (match) keep!.UnionWith(path);
            // Mark runs before the |=, so every child is still visited after a match has been
            // found.
            foreach (var c in node.Children) match |= Mark(c, path);
            // The shared path list is restored before returning to the parent.
            path.RemoveAt(path.Count - 1);
            return match;
        }

        void Walk(BoqNode node)
        {
            // Pieces are never filtered out themselves; they appear whenever their line is walked.
            if (keep != null && !keep.Contains(node.Key) && node.Kind != BoqNodeKind.Part) return;
            rows.Add(node);
            // While searching, every kept branch is shown open. A code row opens from details;
            // every other row opens from open.
            var asOpen = keep != null || (node.Kind == BoqNodeKind.Code ? details.Contains(node.Key) : open.Contains(node.Key));
            // A code row always shows its lines, and a line always shows its pieces, whether or
            // not it is open.
            foreach (var c in node.Children)
                if (asOpen || (node.Kind == BoqNodeKind.Code && c.Kind == BoqNodeKind.Line
                    || node.Kind == BoqNodeKind.Line)) Walk(c);
        }
    }

    /// <summary>
    /// The keys to open for <paramref name="depth"/>: WBS opens the WBS
    /// headings that hold other headings; Type opens every branch above the
    /// type rows; anything else opens every branch and every type row.
    /// </summary>
    public static HashSet<string> OpenTo(IReadOnlyList<BoqNode> roots, BoqNodeKind depth)
    {
        var keys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var n in roots) Walk(n);
        return keys;

        void Walk(BoqNode node)
        {
            var to = depth switch
            {
                BoqNodeKind.Wbs => node.Kind == BoqNodeKind.Wbs &&
                    node.Children.Any(g => g.Kind == BoqNodeKind.Wbs),
                BoqNodeKind.Type => node.Kind != BoqNodeKind.Type,
                _ => true
            };
            // Type rows are added even without children, because their element rows are built on
            // demand by Pieces.
            if (to && (node.Children.Count > 0 || node.Kind == BoqNodeKind.Type))
                keys.Add(node.Key);
            foreach (var c in node.Children) Walk(c);
        }
    }

    /// <summary>Find a node by key (opening goes through it).</summary>
    public static BoqNode? Find(IReadOnlyList<BoqNode> roots, string key)
    {
        foreach (var n in roots)
        {
            if (n.Key == key) return n;
            // WBS children carry their own "wbs:" keys rather than the parent's key as a prefix,
            // so WBS folders are always searched. Other rows are entered only when the key lies
            // under them.
            if (key.StartsWith(n.Key + "|", StringComparison.Ordinal) || n.Kind == BoqNodeKind.Wbs)
            {
                var f = Find(n.Children, key);
                if (f != null) return f;
            }
        }
        return null;
    }

    // A folder's sums: money adds up, an unpriced child counting as nothing;
    // counts and quantities always sum (Plan 75.19.6).
    private static BoqNode Sum(string key, BoqNodeKind kind, int depth, string code,
        string name, IReadOnlyList<BoqNode> children) => new(key, kind, depth, code, name,
        new LineMoney(children.Sum(c => c.Money?.Mat ?? 0), children.Sum(c => c.Money?.Lab ?? 0)),
        children.Sum(c => c.Count), PrimaryOf(children), children.Sum(c => c.Length),
        children.Sum(c => c.Area), children.Sum(c => c.Volume),
        [.. children.SelectMany(c => c.ElementIds)],
        children,
        Assembly: null, Type: null, "", null);

    // A folder has one primary quantity when every child other than the
    // manual row has one and they all share the same unit.
    private static (decimal Count, string Unit)? PrimaryOf(IReadOnlyList<BoqNode> children)
    {
        // For example, children with 3 "m" and 5 "m" give (8, "m"). If one child has no primary
        // quantity, or the children use two different units, there is no primary quantity.
        var priced = children.Where(c => c.Kind != BoqNodeKind.Manual).ToList();
        if (priced.Count == 0 || priced.Any(c => c.Primary is null)) return null;
        var units = priced.Select(c => c.Primary!.Value.Unit).Distinct(StringComparer.Ordinal).ToList();
        return units.Count == 1 ? (priced.Sum(c => c.Primary!.Value.Qty), units[0]) : null;
    }

    /// <summary>
    /// A quantity the type does not carry counts as 0.
    /// </summary>
    private static double Value(BoqType t, string name) =>
        t.Values.TryGetValue(name, out var v) ? v : 0;

    private sealed class Draft(string key, string code, string name)
    {
        public string Key { get; } = key;
        public string Code { get; } = code;
        public string Name { get; } = name;
        public List<Draft> Children { get; } = new();
        public BoqHeading? Heading { get; set; }
    }
}
