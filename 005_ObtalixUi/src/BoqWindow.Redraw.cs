/*
 * Rebuilds the bill-of-quantities table for one session. It flattens the tree into deferred row
 * builders using the open set, an optional navigation scope, the details flag and the search
 * query, then refreshes the breadcrumb, its money total and a status summary. Expanded type pieces
 * are cached per type key across redraws, and Toggle and the header callback both route back into
 * Redraw.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

public static partial class BoqWindow
{
    private sealed partial class Session
    {
        internal void Redraw()
        {
            // The first redraw opens the tree down to Type level; later redraws keep whatever the
            // user has expanded.
            open ??= BoqTree.OpenTo(tree, BoqNodeKind.Type);
            RebuildHeader();
            rows.Clear();
            var scoped = navKey is null ? null : BoqTree.Find(tree, navKey);
            // A scope key whose node no longer exists is dropped, so the view falls back to the
            // whole sheet.
            if (scoped is null) navKey = null;
            IReadOnlyList<BoqNode> visibleRoots = scoped is null ? tree : [scoped];
            // Depths are shifted so the first visible root draws at indent zero: scoping to a node
            // at depth 2 shows it at 0 and its children at 1.
            var top = visibleRoots.Count > 0 ? visibleRoots[0].Depth : 0;

            foreach (var n in BoqTree.Visible(visibleRoots, open, details, query))
            {
                var depth = n.Depth - top;
                // Rows are queued as builders; n and depth are fresh per iteration, so each lambda
                // keeps its own values.
                rows.Add(() => NodeRow(n, depth));
                if (n.Kind == BoqNodeKind.Type && open.Contains(n.Key))
                {
                    foreach (var piece in Pieces(n))
                        rows.Add(() => NodeRow(piece, piece.Depth - top));
                    // An open Type shows its cached pieces, and continue skips the Manual check
                    // for it.
                    continue;
                }
                if (n.Kind == BoqNodeKind.Manual && open.Contains(n.Key))
                {
                    // Stripping the "|manual" suffix leaves the key that Heading matches against
                    // "wbs:" plus the heading's Wbs.
                    var heading = Heading(n.Key.Replace("|manual", string.Empty, StringComparison.Ordinal));
                    if (heading is not null)
                        foreach (var line in heading.Manual)
                            rows.Add(() => ProductRow(line, depth + 1));
                }
            }

            // An empty scan takes priority over the no-match message, which appears only when
            // headings exist but nothing is visible.
            if (boq.Headings.Count == 0) rows.Add(() => Note("ไม่พบชิ้นงานในผลสแกน — กด สแกนใหม่", "Muted"));
            else if (rows.Count == 0) rows.Add(() => Note("ไม่พบรายการที่ค้นหา", "Muted"));

            rows.Show();
            crumb.Text = scoped is null ? "ทั้งใบ" : string.Join("  ›  ", Ancestors(scoped.Key).Select(n => $"{(n.Code.Length > 0 ? $"{Short(n.Code)} " : string.Empty)}{n.Name}"));
            crumbMoney.Text = $"{Money(scoped?.Money?.Total ?? boq.Headings.Sum(x => x.Money.Total))} บาท";
            var models = boq.Headings.SelectMany(x => x.Assemblies).ToList();
            var typeCount = models.Sum(a => a.Types.Count);
            var instances = models.Sum(a => a.Types.Sum(t => t.Count));
            var unsetModels = models.Where(a => UniFormat.LevelOf(a.Code) != 4).Sum(a => a.Types.Count);
            var missingRecipes = models.Where(a => !a.HasRecipe).Sum(a => a.Types.Count);
            var unpricedLines = boq.Headings.SelectMany(x => x.Assemblies.SelectMany(a => a.Lines).Concat(x.Manual)).Count(l => !l.Priced);
            var typeOverrideCount = overrides.Select(o => o.TypeKey).Distinct().Count();
            // Only missing recipes, unpriced lines and non-level-4 codes turn the status to
            // Warning; overrides and manual lines stay informational.
            status.Foreground = Arctic.Brush(missingRecipes + unpricedLines + unsetModels > 0 ? "Warning" : "Muted");
            status.Text = $"{typeCount:N0} Type · {instances:N0} ชิ้น" +
                (unsetModels > 0 ? $" · {"ยังไม่ครบ 4 ชั้น"} {unsetModels:N0} Type" : string.Empty) +
                (missingRecipes > 0 ? $" · ยังไม่มีสูตร {missingRecipes:N0} Type" : string.Empty) +
                (unpricedLines > 0 ? $" · ยังไม่มีราคา {unpricedLines:N0} บรรทัด" : string.Empty) +
                (typeOverrideCount > 0 ? $" · แก้เฉพาะ Type {typeOverrideCount:N0} Type" : string.Empty) +
                (manual.Count > 0 ? $" · กรอกเอง {manual.Count:N0} บรรทัด" : string.Empty);
            RefreshActions();
        }

        /// <summary>
        /// Returns the root-to-node chain, ending with the node whose key matches, or an empty list
        /// when the key is absent.
        /// </summary>
        internal IReadOnlyList<BoqNode> Ancestors(string key)
        {
            var path = new List<BoqNode>();
            Walk(tree);
            return path;

            bool Walk(IReadOnlyList<BoqNode> nodes)
            {
                foreach (var node in nodes)
                {
                    path.Add(node);
                    if (node.Key == key || Walk(node.Children)) return true;
                    // Backtracks by removing this node once neither it nor any descendant matched.
                    path.RemoveAt(path.Count - 1);
                }
                return false;
            }
        }

        internal BoqHeading? Heading(string key) =>
            boq.Headings.FirstOrDefault(x => "wbs:" + x.Wbs == key);

        internal IReadOnlyList<BoqNode> Pieces(BoqNode type)
        {
            // Pieces are computed once per type key and reused on later redraws; nothing here
            // clears the cache.
            if (!pieceCache.TryGetValue(type.Key, out var pieces))
            {
                pieces = BoqTree.Pieces(type, result.Scan, rules, catalog, library.UniFormatPrimaries(), type.Assembly?.Code ?? string.Empty);
                pieceCache[type.Key] = pieces;
            }
            return pieces;
        }

        internal void RebuildHeader()
        {
            var cells = new[] { "รายการ", "Primary (ข้อมูลหลัก)", "Unit (หน่วย)", "วัสดุ/หน่วย", "วัสดุรวม", "แรง/หน่วย", "แรงรวม", "รวมเป็นเงิน", string.Empty };
            var header = cells.Select((t, i) => new TextBlock
            {
                Text = t, FontSize = 12, Foreground = Brushes.White, Margin = new Thickness(8, 0, 8, 0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                HorizontalAlignment = i is 0 or 2 ? System.Windows.HorizontalAlignment.Left : System.Windows.HorizontalAlignment.Right,
                TextTrimming = TextTrimming.CharacterEllipsis
            }).ToList<FrameworkElement>();

            // Redraw is passed to the column header so header interactions can repaint the rows.
            headerHost.Child = cols.Header(header, Redraw);
        }

        /// <summary>
        /// Remove returns false when the key is absent, in which case it is added, so each call
        /// flips membership before repainting.
        /// </summary>
        internal void Toggle(HashSet<string> set, string key) { if (!set.Remove(key)) set.Add(key); Redraw(); }
    }
}
