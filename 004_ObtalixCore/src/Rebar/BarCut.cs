/*
 * Sorts bar demands into groups by grade and bar size, then packs each group's pieces onto offcuts
 * and stock bars, longest piece first. Demands turns BOM rows into demands with whole-millimetre
 * lengths. Plan packs them into bins, moves new-stock bins onto a shorter bar where one still
 * holds the cuts, and merges identical bins into numbered patterns; Pattern lays out the cuts.
 * Check rereads a finished plan against the demands and settings and returns messages, an empty
 * list meaning no problem found. Offcut counts are shared by all groups in one Plan call, while
 * stock counts start again for each group.
 */
using System.Globalization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// แผนตัดเหล็ก (cutting-stock) — ใช้วิธี first/best-fit decreasing
/// แบบแบ่งกลุ่มตามเกรด+ขนาดเหล็ก ชิ้นงานกลุ่มเดียวกันตัดจากเส้นยาวเส้นเดียวกันได้ เพื่อ
/// ลดเส้นทิ้ง ชิ้นงาน grade ที่ต่างกัน (B400/SD50)
/// จะต้องอยู่คนละแผนถึงแม้หน้าเป็นเส้นเดียวกัน
/// </summary>
public static class BarCut
{
   /// <summary>
   /// Tolerance that keeps float noise from rounding a length up or failing a fit, so 1000.0000001
   /// still counts as 1000.
   /// </summary>
   private const double Eps = 1e-6;

   /// <summary>
   /// Bars without a length are dropped. Each length is rounded up to whole millimetres, so 1000.2
   /// becomes 1001.
   /// </summary>
   public static IReadOnlyList<CutDemand> Demands(IReadOnlyList<BomRow> rows)
      => rows.SelectMany(r => r.Bars.Where(b => b.LengthMm.HasValue).Select(b
            => new CutDemand($"{b.SourceId}#{b.Position}", Group(b.Grade, b.BarType), r.Code, Math.Ceiling(b.LengthMm!.Value - Eps)))).ToList();

   public static string Group(string grade, string bar) => grade + "|" + bar;

   /// <summary>
   /// Reverses Group for display, so "SD40|DB12" gives "DB12 · SD40". A key with no '|' gives the
   /// whole string, because IndexOf returns -1 and the grade slice is empty.
   /// </summary>
   public static string GroupName(string group)
   {
      var bar = group[(group.IndexOf('|') + 1)..];
      var grade = group[..Math.Max(0, group.IndexOf('|'))];
      return grade.Length != 0 ? bar + " · " + grade : bar;
   }

   public static CutPlan Plan(IReadOnlyList<CutDemand> demands, CutSettings settings)
   {
      double trims = settings.StartTrim + settings.EndTrim;
      double kerf = settings.Kerf;
      var patterns = new List<CutPattern>();
      var unfulfilled = new List<CutDemand>();

      // Usable length is the bar less both trims. A bin with n pieces needs one kerf per existing
      // piece when adding another. With a 12000 bar, trims of 50 and 50, kerf 5 and a 6000 piece
      // already placed, a 5800 piece needs 6000+5800+5 = 11805, which is within 11900, so it fits.
      double Left(double i) => i - trims;
      bool Fits(Bin bin, double piece) => Left(bin.Input) + Eps >= bin.Sum + piece + kerf * bin.Pieces.Count;

      // One shared count per offcut id for the whole call. Duplicate ids make ToDictionary throw.
      var offcuts = (settings.Offcuts ?? Array.Empty<CutOffcut>()).ToDictionary(o => o.Id, o => o.Quantity);
      foreach (var group in demands.GroupBy(d => d.Group).OrderBy(g => g.Key, StringComparer.Ordinal))
      {
         // A null Available means unlimited, and each group gets its own copy of the counts.
         var stockLeft = settings.Stock.Select(s => s.Available).ToArray();
         var bins = new List<Bin>();
         // Sorting longest first, with id as tie-break, makes the greedy packing repeatable.
         var rest = group.Select(d => d with { LengthMm = Math.Ceiling(d.LengthMm - Eps) })
               .OrderByDescending(d => d.LengthMm).ThenBy(d => d.Id, StringComparer.Ordinal).ToList();
         var groupOffcuts = (settings.Offcuts ?? Array.Empty<CutOffcut>()).Where(o => o.Group == group.Key)
               .OrderByDescending(o => o.LengthMm).ThenBy(o => o.Id, StringComparer.Ordinal).ToList();

         if (settings.Goal == CutGoal.OffcutsFirst)
         {
            foreach (var offcut in groupOffcuts)
            {
               while (offcuts[offcut.Id] > 0)
               {
                  // Opens one bin per unit of this offcut and fills it greedily from the longest
                  // remaining pieces. It stops when nothing fits, so an empty offcut is never used
                  // up.
                  var bin = new Bin(offcut.LengthMm, offcut.Id, -1);
                  foreach (var piece in rest.ToList())
                     if (Fits(bin, piece.LengthMm)) { bin.Pieces.Add(piece); rest.Remove(piece); }
                  if (bin.Pieces.Count == 0)
                     break;
                  offcuts[offcut.Id]--;
                  bins.Add(bin);
               }
            }
         }

         foreach (var p in rest)
         {
            var used = bins.Where(b => Fits(b, p.LengthMm)).ToList();
            // LeastScrap picks the open bin with the least space left (best fit). The other goals
            // take the earliest bin that fits (first fit).
            if (used.Count > 0)
            {
               (settings.Goal == CutGoal.LeastScrap ? used.MinBy(b => Left(b.Input) - b.Sum - kerf * b.Pieces.Count)! : used[0]).Pieces.Add(p);
               continue;
            }

            // Only a single piece goes in at this point, so no kerf is counted. The shortest
            // usable offcut is chosen.
            var offcut = groupOffcuts.Where(o => offcuts[o.Id] > 0 && Left(o.LengthMm) + Eps >= p.LengthMm)
                  .MinBy(o => o.LengthMm);
            Bin? bin = null;
            if (offcut != null)
            {
               offcuts[offcut.Id]--;
               bin = new Bin(offcut.LengthMm, offcut.Id, -1);
            }
            else
            {
               // Otherwise the longest stock bar that is still available and fits is taken.
               // Leaving room there lets later pieces share the bar.
               var i = Enumerable.Range(0, settings.Stock.Count)
                     .Where(i => (stockLeft[i] is null or > 0) && Left(settings.Stock[i].LengthMm) + Eps >= p.LengthMm)
                     .OrderByDescending(i => settings.Stock[i].LengthMm).Cast<int?>().FirstOrDefault();
               if (i is not null)
               {
                  if (stockLeft[i.Value] is int n) stockLeft[i.Value] = n - 1;
                     bin = new Bin(settings.Stock[i.Value].LengthMm, null, i.Value);
               }
            }

            // A piece that fits no bin, offcut or stock bar is reported as unfulfilled instead of
            // failing the plan.
            if (bin is null) unfulfilled.Add(p); else { bin.Pieces.Add(p); bins.Add(bin); }
         }

         // Offcut bins keep their length. Each new-stock bin moves to the shortest shorter bar
         // that still holds its cuts, and both counts are adjusted.
         foreach (var bin in bins.Where(b => b.Offcut is null))
         {
            // Kerf is needed only between pieces, so the count is n-1, matching what Fits allowed.
            var k = bin.Sum + settings.Kerf * (bin.Pieces.Count - 1);
            var i = Enumerable.Range(0, settings.Stock.Count)
                  .Where(i => settings.Stock[i].LengthMm < bin.Input - Eps && (stockLeft[i] is null or > 0) && Left(settings.Stock[i].LengthMm) + Eps >= k)
                  .OrderBy(i => settings.Stock[i].LengthMm).Cast<int?>().FirstOrDefault();
            if (i is not null)
            {
                  if (stockLeft[bin.Stock] is int a) stockLeft[bin.Stock] = a + 1;
                  if (stockLeft[i.Value] is int b) stockLeft[i.Value] = b - 1;
                  bin.Input = settings.Stock[i.Value].LengthMm; bin.Stock = i.Value;
            }
         }

         // Bins with the same input, offcut and sorted piece lengths form one pattern. Offcut
         // patterns sort first because false orders before true, then patterns with more cut
         // length.
         foreach (var pattern in bins.GroupBy(b => (Sig: $"{b.Input.ToString(CultureInfo.InvariantCulture)}|{b.Offcut}|{string.Join(",", b.Pieces.OrderByDescending(p => p.LengthMm).ThenBy(p => p.Code, StringComparer.Ordinal).Select(p => p.LengthMm.ToString(CultureInfo.InvariantCulture)))}",
                        IsNew: b.Offcut is null, CutMm: b.Pieces.Sum(p => p.LengthMm)))
               .OrderBy(p => p.Key.IsNew).ThenByDescending(p => p.Key.CutMm))
         {
            var bin = pattern.First();
            var pieces = bin.Pieces.OrderByDescending(p => p.LengthMm).ThenBy(p => p.Code, StringComparer.Ordinal).ToList();
            // Ids keep counting across groups, so the second group continues after the first
            // group's P-numbers.
            patterns.Add(Pattern($"P{patterns.Count + 1:00}", group.Key, bin.Input, bin.Offcut, pieces, pattern.Count(),
                  pattern.Select(b => (IReadOnlyList<string>)b.Pieces.OrderByDescending(p => p.LengthMm).ThenBy(p => p.Code, StringComparer.Ordinal).Select(p => p.Id).ToList()).ToList(), settings));
         }
      }
      return new CutPlan(patterns, unfulfilled);
   }

   /// <summary>
   /// Places pieces from the start trim with one kerf after each, then splits what is left of the
   /// usable length.
   /// </summary>
   private static CutPattern Pattern(string id, string group, double input, string? offcut, List<CutDemand> pieces, int repeat, IReadOnlyList<IReadOnlyList<string>> demands, CutSettings settings)
   {
      double kerf = settings.Kerf;
      double start = settings.StartTrim;
      var items = new List<CutPiece>();
      foreach (var p in pieces) { items.Add(new CutPiece(p.Code, p.LengthMm, start, start + p.LengthMm)); start += p.LengthMm + kerf; }
      double totalKerf = kerf * (pieces.Count - 1);
      double left = input - settings.StartTrim - settings.EndTrim - pieces.Sum(p => p.LengthMm) - totalKerf;
      double finished, loss; int cuts;
      // Leftover within Eps means the last piece ends at the end trim, so there is no final cut.
      // Leftover up to one kerf is consumed by that cut. Otherwise a full kerf is cut and the rest
      // is loss. With 12000, trims of 50 and 50, kerf 5 and pieces 6000 and 5800, left is 95, so
      // finished is 10, there are 2 cuts and loss is 90.
      if (left <= Eps) { finished = totalKerf; cuts = pieces.Count - 1; loss = 0; }
      else if (left <= kerf + Eps) { finished = totalKerf + left; cuts = pieces.Count; loss = 0; }
      else { finished = totalKerf + kerf; cuts = pieces.Count; loss = left - kerf; }
      // Rounding clears float residue. The flag is true only when the loss reaches KeepOffcut.
      loss = Math.Max(0, Math.Round(loss, 6));
      return new CutPattern(id, group, input, offcut, items, cuts, settings.StartTrim + settings.EndTrim, finished, loss,
            loss > 0 && loss + Eps >= settings.KeepOffcut, repeat, demands);
   }

   /// <summary>ตรวจแผน 2 ทาง: integrity (ครบ ไม่ซ้ำ ยาวถูก) และ cost invariants.</summary>
   public static IReadOnlyList<string> Check(CutPlan plan, IReadOnlyList<CutDemand> demands, CutSettings settings)
   {
      // Duplicate demand ids make ToDictionary throw.
      var bad = new List<string>(); var map = demands.ToDictionary(d => d.Id); var seen = new Dictionary<string, int>();
      void Seen(string id) => seen[id] = seen.GetValueOrDefault(id) + 1;
      // Unfulfilled pieces count as accounted for, so they are not reported as missing, but a
      // piece that also appears in a pattern counts twice.
      foreach (var d in plan.Unfulfilled) Seen(d.Id);
      foreach (var p in plan.Patterns)
      {
         if (p.Demands.Count != p.Repeat) bad.Add($"{p.Id}: ใช้ซ้ำ {p.Repeat} แต่มีรายการชิ้น {p.Demands.Count} ชุด");
         foreach (var row in p.Demands)
         {
            if (row.Count != p.Pieces.Count) bad.Add(p.Id + ": จำนวนชิ้นไม่ตรง");
            for (int i = 0; i < row.Count; i++)
            {
               Seen(row[i]); if (!map.TryGetValue(row[i], out var d)) bad.Add($"{p.Id}: ชิ้น {row[i]} ไม่อยู่ในรายการเหล็ก");
               else {
                  if (d.Group != p.Group) bad.Add($"{p.Id}: ชิ้น {row[i]} คนละขนาด/เกรด");
                  // Each row lists ids in the same order as Pieces, so the length at index i is
                  // compared with the demand rounded up the same way Plan rounds it.
                  if (i < p.Pieces.Count && Math.Abs(p.Pieces[i].LengthMm - Math.Ceiling(d.LengthMm - Eps)) > Eps) bad.Add($"{p.Id}: ชิ้น {row[i]} ยาวไม่ตรงความต้องการ");
               }
            }
         }
         // Trim, cut material, loss and remainder must add back to the bar length within 0.001 mm.
         double sum = p.TrimMm + p.FinishedMm + p.Loss + p.Remainder;
         if (Math.Abs(sum - p.InputMm) > 0.001) bad.Add($"{p.Id}: ความยาวไม่สมดุล {sum:0.###} ≠ {p.InputMm:0.###}");
         if (p.Remainder < -Eps) bad.Add(p.Id + ": เศษติดลบ");
         for (int i = 0; i < p.Pieces.Count; i++)
         {
            var q = p.Pieces[i];
            if (q.From < settings.StartTrim - Eps || q.To > p.InputMm - settings.EndTrim + Eps) bad.Add(p.Id + ": ชิ้นเลยแนวตัดหัว/ท้าย");
            // Consecutive pieces must be at least one kerf apart.
            if (i > 0 && q.From + Eps < p.Pieces[i - 1].To + settings.Kerf) bad.Add(p.Id + ": ชิ้นซ้อนกัน");
         }
         if (p.OffcutId is null && !settings.Stock.Any(s => Math.Abs(s.LengthMm - p.InputMm) < Eps)) bad.Add($"{p.Id}: ความยาวเหล็กเต็มเส้นไม่มีในรายการ");
      }
      foreach (var s in seen.Where(s => s.Value > 1)) bad.Add($"ชิ้น {s.Key} ถูกใช้ {s.Value} ครั้ง");
      foreach (var d in demands.Where(d => !seen.ContainsKey(d.Id))) bad.Add($"ชิ้น {d.Id} หายจากแผน");
      foreach (var g in plan.Patterns.Where(p => p.OffcutId is null).GroupBy(p => (p.Group, p.InputMm)))
      {
         var max = settings.Stock.Where(s => Math.Abs(s.LengthMm - g.Key.InputMm) < Eps).Select(s => s.Available).ToList();
         // The check is skipped when any matching stock entry is unlimited. Otherwise the repeats
         // in a group may not exceed the summed counts, matching the per-group reset in Plan.
         if (max.Count > 0 && max.All(l => l is { }) && g.Sum(p => p.Repeat) > max.Sum(l => l!.Value)) bad.Add($"{GroupName(g.Key.Group)}: ใช้เหล็ก {g.Key.InputMm:0} มม. เกินที่มี");
      }
      foreach (var g in plan.Patterns.Where(p => p.OffcutId is not null).GroupBy(p => p.OffcutId!))
      {
         // Offcut usage is summed across all groups, matching the shared counts in Plan.
         if ((settings.Offcuts ?? Array.Empty<CutOffcut>()).FirstOrDefault(o => o.Id == g.Key) is not { } a) bad.Add($"เศษ {g.Key} ไม่มีในคลัง");
         else if (g.Sum(p => p.Repeat) > a.Quantity) bad.Add($"เศษ {g.Key} ใช้เกินจำนวนที่มี");
      }
      return bad;
   }

   /// <summary>
   /// Mutable packing state. Input and Stock change when the bin moves to a shorter bar, and Stock
   /// is -1 for offcut bins.
   /// </summary>
   private sealed class Bin
   {
      public Bin(double input, string? offcut, int stock) { Input = input; Offcut = offcut; Stock = stock; Pieces = new List<CutDemand>(); }
      public double Input { get; set; }
      public string? Offcut { get; }
      public int Stock { get; set; }
      public List<CutDemand> Pieces { get; }
      /// <summary>
      /// Recomputed on every read, so it always reflects the pieces currently held.
      /// </summary>
      public double Sum => Pieces.Sum(p => p.LengthMm);
   }
}
