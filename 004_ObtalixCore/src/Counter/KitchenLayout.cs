using System;
using System.Linq;
using System.Collections.Generic;

namespace Obtalix.Core.Counter
{
    /// <summary>The kitchen rule — one function takes a spec and decides every cabinet box's place.</summary>
    public static class KitchenLayout
    {
        private const double Tol = 0.5; // mm
        public const int StartCount = 3; // the UI's default door count per run

        /// <summary>First draw of the kitchen: an L wants at least 3 boxes on its long side, else it
        /// only looks half-done. So seed one door in the middle and park the rest of the free space
        /// in empty-door slots — the user adds exactly what's missing, then locks. Lock rules stay
        /// fail-closed (a locked press-in doesn't fit here).</summary>
        public static KitchenResult Start(KitchenSpec spec)
        {
            // Start throws away every cabinet, locked ones included.
            spec.Cabinets.Clear(); // one shot — never stack a second kitchen onto the first
            spec.NextWall = spec.NextFiller = spec.NextBase = 1; // numbering restarts for this kitchen
            spec.Cabinets.Add(new Cabinet { Id = spec.NewId(CabinetLayer.Base), Run = "A", Kind = CabinetKind.Drawer });
            // Offset 1 keeps the sink after the drawer at offset 0 until the pour sets real
            // positions.
            spec.Cabinets.Add(new Cabinet { Id = spec.NewId(CabinetLayer.Base), Run = "A", Kind = CabinetKind.Sink, Width = spec.SinkWidth, Offset = 1 });
            if (spec.Fill == KitchenFill.Equal)
                for (int i = 2; i < DefaultCount(spec, "A"); i++)
                    spec.Cabinets.Add(new Cabinet { Id = spec.NewId(CabinetLayer.Base), Run = "A", Kind = CabinetKind.Door, Offset = 1 + i });
            return Auto(spec);
        }

        // Every run — base or wall — starts the same 3-door way.
        private static int DefaultCount(KitchenSpec spec, string run, CabinetLayer layer = CabinetLayer.Base)
            => 3; // autofit refines it later; this only seeds the picture.

        /// <summary>"Set doors to N" on one run — owns the run, deliberately. Doors turn EQUAL (an
        /// asker who picks a count gets discrete boxes, not one filling strip); extra doors go at the
        /// run's end with their +1 offset (never stuck on the Offset-0 post), and unlocked extras
        /// leave the row from the END — locked boxes hold their place.</summary>
        public static KitchenResult SetCount(KitchenSpec spec, string run, CabinetLayer layer, int count)
        {
            spec.Fill = KitchenFill.Equal;
            var doors = Doors(spec, run, layer);
            double end = doors.Count == 0 ? 0 : doors.Max(c => c.Offset + c.Width);
            for (int i = doors.Count; i < count; i++)
                spec.Cabinets.Add(new Cabinet { Id = spec.NewId(layer), Run = run, Layer = layer, Kind = CabinetKind.Door, Offset = end + i });
            // Only unlocked doors are removed, from the end; when too many are locked, the run
            // keeps more than count doors.
            foreach (var c in doors.AsEnumerable().Reverse().Where(c => !c.LockSize && !c.LockPosition).ToList().Take(Math.Max(0, doors.Count - count)))
                spec.Cabinets.Remove(c);
            return Auto(spec);
        }

        /// <summary>Put a sized filler inside a free slot, right after an existing cabinet — how an 80 mm
        /// gap (say, 30 carton + 50 plate) becomes usable again. The filler is locked at that width, and the
        /// doors flex around it; a 300 insert with no flexible doors nearby turns the run red — the remedy.</summary>
        public static KitchenResult AddFiller(KitchenSpec spec, string afterId, double width)
        {
            var anchor = spec.Cabinets.First(c => c.Id == afterId);
            spec.Cabinets.Add(new Cabinet { Id = spec.NewFillerId(), Run = anchor.Run, Layer = anchor.Layer, Kind = CabinetKind.Filler,
                                     Width = width, LockSize = true, Offset = anchor.Offset + 0.5 });
            return Auto(spec);
        }

        static List<Cabinet> Doors(KitchenSpec spec, string run, CabinetLayer layer)
            => spec.Cabinets.Where(c => c.Run == run && c.Layer == layer && c.Kind is not (CabinetKind.Corner or CabinetKind.Filler)).OrderBy(c => c.Offset).ToList();

        /// <summary>A filler you added (sized and locked) is a fixed fact — only removing it ends that.</summary>
        public static bool Added(Cabinet c) => c.Kind == CabinetKind.Filler && c.LockSize;

        /// <summary>How deep the corner meeting is — ONE rule, every consumer (refuses, drawing, BOQ) reads it.</summary>
        public static double Corner(KitchenSpec spec, CabinetLayer layer = CabinetLayer.Base) => layer == CabinetLayer.Wall ? spec.Depth
            : spec.CornerBuilt switch
            {
                CornerStyle.LShape => Math.Max(spec.CornerLeg, spec.Depth),       // never under the depth
                CornerStyle.Diagonal => spec.Depth + Math.Max(0, spec.CornerCut),
                CornerStyle.Curved => spec.Depth + Math.Max(0, spec.CornerRadius),
                _ => spec.Depth + (spec.Build == CounterBuild.Masonry ? 0 : Math.Max(0, spec.CornerFiller)),
            };

        /// <summary>Where a run's box row may start and end (free of the corner meetings) — one rule for
        /// the auto-fit AND the canvas's missing-size buttons, so they can never disagree.</summary>
        public static (double From, double To) Free(KitchenSpec spec, string run, CabinetLayer layer = CabinetLayer.Base)
        {
            double d = Corner(spec, layer); // the same corner rule for both layers
            return spec.Shape switch
            {
                KitchenShape.L => run switch { "A" => spec.Flip ? (0, spec.A - d) : (d, spec.A), _ => (d, spec.Length(run)) }, // B free of the corner; [0,L] when flipped
                KitchenShape.U => run switch { "A" => (d, spec.A - d), _ => (d, spec.Length(run)) },        // side walls [d, w-d], free [d,L]
                KitchenShape.Straight => (0, spec.A), // a 2 m wall gets 2 m of doors
                _ => (d, spec.Length(run)),
            };
        }

        /// <summary>Push geometry → box rows, in place. Locked boxes hold, free ones flex, gaps the
        /// filler min→max band can't close turn the whole doors line red (value-decisions §4).
        /// Idempotent: rerunning the same spec leaves every offset unchanged.</summary>
        public static KitchenResult Auto(KitchenSpec spec)
        {
            var issues = new List<KitchenIssue>();
            var removed = new List<string>();
            if (!Valid(spec, issues)) return new KitchenResult(issues, removed);
            // A run that left the spec takes its boxes AND its locks with it — a stale lock pointing at
            // a run the picker can't show is an unfixable red with no remedy in reach.
            foreach (var c in spec.Cabinets.Where(c => !spec.Runs.Contains(c.Run)).ToList()) { spec.Cabinets.Remove(c); removed.Add(c.Id); }
            // Each layer pours into its own strips and the corners ride along per layer, so one
            // wall's stray fitment can never mix into the other's.
            foreach (var layer in new[] { CabinetLayer.Base, CabinetLayer.Wall })
            {
                // A switched-off layer keeps its cabinets untouched; they are neither rebuilt nor
                // checked.
                if (layer == CabinetLayer.Base ? !spec.BaseOn : !spec.WallOn) continue; // Off refused the layer (value-decisions §14)
                // Corners and auto fillers are rebuilt from scratch on every pass, which keeps
                // Auto repeatable; user-added fillers (locked size) survive.
                spec.Cabinets.RemoveAll(c => c.Layer == layer && (c.Kind == CabinetKind.Corner || (c.Kind == CabinetKind.Filler && !Added(c))));
                Corners(spec, layer);
                foreach (var run in spec.Runs) Run(spec, run, layer, issues, removed);
            }
            // Sorting by layer, then ordinal run name, then offset gives a stable order no matter
            // how cabinets were added.
            var ordered = spec.Cabinets.OrderBy(c => c.Layer).ThenBy(c => c.Run, StringComparer.Ordinal).ThenBy(c => c.Offset).ToList(); // ordinal run order
            spec.Cabinets.Clear(); spec.Cabinets.AddRange(ordered);
            return new KitchenResult(issues, removed);
        }

        static void Corners(KitchenSpec spec, CabinetLayer layer)
        {
            double run = Corner(spec, layer);
            // k restarts per layer, so wall corners are KW1, KW2 and base corners K1, K2.
            int k = 1; // own id per layer: «K» is unique within base only
            // Corner offsets follow Free: an L uses one corner at the start of A (or at its end
            // when flipped), a U uses both ends of A.
            foreach (var o in spec.Shape switch { KitchenShape.L => spec.Flip ? new[] { spec.A - run } : new[] { 0.0 }, KitchenShape.U => new[] { 0.0, spec.A - run }, _ => Array.Empty<double>() })
                spec.Cabinets.Add(new Cabinet { Id = (layer == CabinetLayer.Wall ? "KW" : "K") + k++, Run = "A", Layer = layer, Kind = CabinetKind.Corner, Offset = o, Width = run });
        }

        /// <summary>A dimension that is a finite number above zero.</summary>
        internal static bool Positive(double v) => double.IsFinite(v) && v > 0;

        static bool Valid(KitchenSpec spec, List<KitchenIssue> issues)
        {
            void Bad(string field, string text) => issues.Add(new KitchenIssue("INPUT_DIMENSION_INVALID", IssueSeverity.Fail, text, Array.Empty<string>(), null, field, 0));
            // NaN / infinite dimensions must be rejected up front: NaN > max is false, so a NaN
            // filler range would slip through every range check and be normalized into a silently wrong band.
            foreach (var run in spec.Runs) if (!Positive(spec.Length(run))) Bad(run, "ด้าน " + run + " ต้องยาวมากกว่า 0");
            if (!Positive(spec.Depth)) Bad(nameof(spec.Depth), "ความลึกตู้ต้องมากกว่า 0");
            if (!Positive(spec.Height) || spec.Height <= spec.TopThickness + spec.Plinth) Bad(nameof(spec.Height), "ความสูงท็อปต้องมากกว่าฐาน + ความหนาท็อป");
            if (spec.WallOn && (!Positive(spec.WallDepth) || !Positive(spec.WallHeight) || spec.WallBottom <= spec.Height)) Bad(nameof(spec.WallBottom), "ตู้บนต้องอยู่สูงกว่าท็อป");
            if (spec.AllowedWidths.Count == 0 || spec.AllowedWidths.Any(w => !Positive(w))) Bad(nameof(spec.AllowedWidths), "ต้องมีขนาดตู้ให้เลือกอย่างน้อย 1 ขนาด");
            if (spec.Shape != KitchenShape.Straight) switch (spec.CornerBuilt)
            {
                // An L corner leg must exceed the depth by at least 150 mm, e.g. depth 600 needs a
                // leg of 750 or more.
                case CornerStyle.LShape when spec.CornerLeg < spec.Depth + 150: Bad(nameof(spec.CornerLeg), $"ขาตู้มุมตัว L ต้องยาวกว่าความลึกตู้อย่างน้อย 150 มม. (≥ {spec.Depth + 150:0})"); break;
                case CornerStyle.Diagonal when spec.CornerCut < 100: Bad(nameof(spec.CornerCut), "มุมเฉียงต้องตัดอย่างน้อย 100 มม."); break;
                case CornerStyle.Curved when spec.CornerRadius < 100: Bad(nameof(spec.CornerRadius), "มุมโค้งต้องมีรัศมีอย่างน้อย 100 มม."); break;
                case CornerStyle.Closed when spec.CornerFiller < 0 || spec.CornerFiller > 300: Bad(nameof(spec.CornerFiller), "แผ่นเติมมุมปิดกว้าง 0–300 มม."); break; // masonry forces it to 0 anyway
            }
            // Range checks stop here so the corner-fit check below never runs on bad dimensions.
            if (issues.Count > 0) return false;
            foreach (var run in spec.Runs)
            {
                var (lo, hi) = Free(spec, run);
                // A Straight kitchen skips this because its free range is always [0, A].
                if (spec.Shape != KitchenShape.Straight && hi < lo - Tol)
                    issues.Add(new KitchenIssue("CORNER_DOES_NOT_FIT", IssueSeverity.Fail, $"ด้าน {run} สั้นกว่ามุม ({Corner(spec):0} มม.)", Array.Empty<string>(), run, run, 0));
            }
            return issues.Count == 0;
        }

        static void Run(KitchenSpec spec, string run, CabinetLayer layer, List<KitchenIssue> issues, List<string> removed)
        {
            var (lo, hi) = Free(spec, run, layer);
            // Empty run: seed the default door count; the pour below sizes them.
            if (spec.Fill == KitchenFill.Equal && Doors(spec, run, layer).Count == 0 && hi - lo > Tol)
                for (int i = 0; i < DefaultCount(spec, run, layer); i++)
                    spec.Cabinets.Add(new Cabinet { Id = spec.NewId(layer), Run = run, Layer = layer, Kind = CabinetKind.Door, Offset = lo + i });
            var boxes = spec.Cabinets.Where(c => c.Run == run && c.Layer == layer && (c.Kind is not (CabinetKind.Corner or CabinetKind.Filler) || Added(c))).ToList();
            // Locked boxes hold their place.
            var locked = boxes.Where(c => c.LockPosition).OrderBy(c => c.Offset).ToList();
            foreach (var c in locked)
                if (c.Offset < lo - Tol || c.Offset + c.Width > hi + Tol || locked.Any(o => !ReferenceEquals(o, c) && o.Offset < c.Offset + c.Width - Tol && c.Offset < o.Offset + o.Width - Tol))
                    issues.Add(new KitchenIssue("LOCK_CONFLICT", IssueSeverity.Fail, c.Id + " ล็อกตำแหน่งไว้ แต่เกินขอบด้าน " + run + " หรือทับตู้อื่น", new[] { c.Id }, run));
            // The unlocked boxes pour into the gaps between the locked ones, band by band.
            var spans = new List<(double A, double B)>();
            double cursor = lo;
            // cursor only moves forward, so overlapping locked boxes do not open a negative span;
            // spans are clipped at hi.
            foreach (var c in locked) { if (c.Offset > cursor + Tol) spans.Add((cursor, Math.Min(c.Offset, hi))); cursor = Math.Max(cursor, c.Offset + c.Width); }
            if (hi > cursor + Tol) spans.Add((cursor, hi));
            var free = boxes.Where(c => !c.LockPosition).OrderBy(c => c.Offset).ToList();
            var bands = spans.Select(_ => new List<Cabinet>()).ToList();
            foreach (var c in free)
            {
                // With every millimetre taken by locked boxes there is nowhere to pour, so
                // unlocked boxes are dropped and reported as removed.
                if (spans.Count == 0) { spec.Cabinets.Remove(c); removed.Add(c.Id); continue; }
                double mid = c.Offset + c.Width / 2;
                // A free box goes to the span that holds its midpoint; one outside all spans goes
                // to the first span if it lies before it, else to the last.
                int at = spans.FindIndex(s => mid >= s.A - Tol && mid <= s.B + Tol);
                at = at >= 0 ? at : (mid < spans[0].A ? 0 : spans.Count - 1);
                bands[at].Add(c);
            }
            int fillers = 0; // numbering for the end fillers of this run
            for (int i = 0; i < spans.Count; i++)
            {
                var (a, b) = spans[i];
                var band = bands[i];
                double fixedLen = band.Where(c => c.FixedWidth).Sum(c => c.Width);
                // Overlap by arithmetic: fixed stock boxes whose combined length exceeds the free span.
                double whole = (b - a) - fixedLen;
                // whole is clamped to 0 after reporting, so adjustable doors get zero width
                // instead of a negative one.
                if (whole < -Tol) { issues.Add(new KitchenIssue("CABINET_OVERLAP", IssueSeverity.Fail, $"ตู้ขนาดคงที่ยาวรวม {fixedLen:0} มม. เกินช่วง {b - a:0} มม. ของด้าน {run}", band.Where(c => c.FixedWidth).Select(c => c.Id).ToList(), run)); whole = 0; }
                var adjustable = band.Where(c => !c.FixedWidth).ToList();
                if (spec.Fill == KitchenFill.Equal) // one key spreads EVERY adjustable box over the span
                {
                    if (adjustable.Count > 0)
                    {
                        // whole millimetres + remainder, not (b-a)/k
                        double total = Math.Floor(Math.Max(0, whole) + 1e-6), each = Math.Floor(total / adjustable.Count);
                        int leftover = (int)(total - each * adjustable.Count);
                        for (int j = 0; j < adjustable.Count; j++) adjustable[j].Width = each + (j < leftover ? 1 : 0); // first `leftover` doors carry the +1 bonus
                        // Whatever the floor dropped (say 0.4 mm) is added to the last door, so
                        // the doors still sum to exactly the free length.
                        adjustable[adjustable.Count - 1].Width += Math.Max(0, Math.Max(0, whole) - total); // fractions land on the last door, length intact
                        // The warning checks the base share each, before the +1 and fraction
                        // bonuses, against 150 mm.
                        if (each < 150) issues.Add(new KitchenIssue("CABINET_TOO_NARROW", IssueSeverity.Warn, $"บานด้าน {run}{(layer == CabinetLayer.Wall ? " (ตู้บน)" : "")} เหลือกว้าง {each:0} มม. — แคบกว่า 150 มม. ลดจำนวนบาน", adjustable.Select(c => c.Id).ToList(), run));
                    }
                    Place(spec, run, layer, a, b, band, issues, ref fillers);
                    continue;
                }
                var split = Fill(Math.Max(0, whole), spec); // §4 fit rule #2 — plan → minimum count → pour → filler
                // Fill returned fewer widths than there are doors, so the extras are removed from
                // the end of the band, the way SetCount also trims.
                for (int j = adjustable.Count - 1; j >= split.Count; j--) // planned the boxes away: retire the row's tail
                { band.Remove(adjustable[j]); spec.Cabinets.Remove(adjustable[j]); removed.Add(adjustable[j].Id); }
                for (int j = 0; j < split.Count; j++)
                {
                    if (j < adjustable.Count) adjustable[j].Width = split[j];
                    else { var extra = new Cabinet { Id = spec.NewId(layer), Run = run, Layer = layer, Kind = CabinetKind.Door, Width = split[j] }; spec.Cabinets.Add(extra); band.Add(extra); }
                }
                Place(spec, run, layer, a, b, band, issues, ref fillers);
            }
        }

        /// <summary>Pack a band's boxes left→right at offsets [A, B], filling end gaps the rule allows.</summary>
        static void Place(KitchenSpec spec, string run, CabinetLayer layer, double a, double b, List<Cabinet> items, List<KitchenIssue> issues, ref int fillers)
        {
            double offset = a;
            foreach (var item in items) { item.Offset = offset; offset += item.Width; }
            double gap = b - offset;
            // Gaps of up to Tol are treated as a fit and get neither a filler nor a warning.
            if (gap <= Tol) return; // exact fit
            if (gap >= spec.FillerMin - Tol && gap <= spec.FillerMax + Tol)
            {
                // The first filler of a run is "F"+run (or "FW"+run); later ones add the
                // post-increment count, giving FA, FA2, FA3.
                string id = (layer == CabinetLayer.Wall ? "FW" : "F") + run + (fillers++ == 0 ? "" : fillers.ToString());
                spec.Cabinets.Add(new Cabinet { Id = id, Run = run, Layer = layer, Kind = CabinetKind.Filler, Offset = offset, Width = gap });
                issues.Add(new KitchenIssue("FILLER_ADDED", IssueSeverity.Info, $"เติมแผ่นปิดช่อง {gap:0} มม. ท้ายด้าน {run}{(layer == CabinetLayer.Wall ? " (ตู้บน)" : "")}", new[] { id }, run, null, gap));
            }
            else
                issues.Add(new KitchenIssue("UNRESOLVED_GAP", IssueSeverity.Warn, $"เหลือช่องว่าง {gap:0} มม. ท้ายด้าน {run}{(layer == CabinetLayer.Wall ? " (ตู้บน)" : "")} — เติมแผ่นปิดได้ {spec.FillerMin:0}–{spec.FillerMax:0} มม.", items.Select(c => c.Id).ToList(), run, null, gap));
        }

        /// <summary>Split a length into allowed door widths (whole mm). The best end wins: an exact fit
        /// first, then a gap the filler min→max band closes (the smaller the better), and among equal ends
        /// the fewest doors. Widths come back widest first.</summary>
        public static List<double> Fill(double length, KitchenSpec spec)
        {
            // Lengths are planned in whole millimetres; the arrays below are indexed 0..target, so
            // a 3000.7 mm span gives target 3000 and arrays of 3001 entries.
            int target = (int)Math.Floor(length + 1e-6); // whole millimetres
            var sizes = spec.AllowedWidths.Select(w => (int)Math.Round(w)).Where(w => w > 0).Distinct().OrderByDescending(w => w).ToList();
            var count = new int[target + 1];
            var pick = new int[target + 1];
            Array.Fill(count, int.MaxValue);
            count[0] = 0;
            // Classic fewest-coins table: count[t] is the fewest allowed widths that sum exactly
            // to t, and pick[t] is the last width used; unreachable sums stay at int.MaxValue.
            for (int bottom = 1; bottom <= target; bottom++)
                foreach (int w in sizes)
                    if (w <= bottom && count[bottom - w] != int.MaxValue && count[bottom - w] + 1 < count[bottom]) { count[bottom] = count[bottom - w] + 1; pick[bottom] = w; }
            // lower = better: an unclosable gap first, then the filler that closes it, then the door count
            (double Gap, double Filler, int Doors) Score(int t)
            {
                // rest is measured from the unrounded length, so the 0.7 mm dropped by flooring
                // counts toward the gap.
                double rest = length - t;
                if (rest <= Tol) return (0, 0, count[t]);
                if (rest >= spec.FillerMin - Tol && rest <= spec.FillerMax + Tol) return (0, rest, count[t]);
                return (rest, 0, count[t]);
            }
            // Starting from 0 (no doors) means an empty result wins when nothing scores better,
            // e.g. a length shorter than every allowed width.
            int best = 0;
            for (int t = 0; t <= target; t++)
                if (count[t] != int.MaxValue && Score(t).CompareTo(Score(best)) < 0) best = t;
            var bag = new List<double>();
            // Walking pick[] back from best rebuilds the chosen widths; it ends at exactly 0
            // because only reachable sums can be best.
            for (int t = best; t > 0; t -= pick[t]) bag.Add(pick[t]);
            bag.Sort((x, y) => y.CompareTo(x)); // within the run: biggest against the column/wall first
            return bag;
        }
    }
}
