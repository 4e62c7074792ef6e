using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Changes;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Make the rebar for the footings that are picked, in the open document.
///
/// The pick takes them ALL. The whole call runs inside one TransactionGroup;
/// inside it each footing's own write runs inside a SubTransaction, so ONE
/// footing that Revit refuses to host cannot sink the rest. The group is
/// assimilated only when at least one footing was made and the transaction
/// commits.
///
/// Each footing's leftover rebar is deleted before its new rebar is placed,
/// so every run starts from a fresh footing. `What` is what both the
/// transaction and the group are called.
/// </summary>
internal static class FootingRebarMaker
{
    public static Outcome Make(
        Document document,
        IReadOnlyList<FamilyInstance> targets,
        FrSettings settings,
        nint owner,
        IEnumerable<View> colourViews,
        string what)
    {
        IReadOnlyList<FrBar> bars = RevitFootingRebarReader.Bars(document);
        var made = new List<string>();
        var failed = new List<(FamilyInstance Footing, string Why)>();
        var replaced = 0;

        // These counters are static and shared across runs, so they are reset here; otherwise the
        // log below would add in counts from earlier jobs.
        RevitModelWriter.HooksTurned = 0;
        RevitModelWriter.HookNotes.Clear();
        RevitModelWriter.ShapesUsed.Clear();

        var done = new List<(FrSet Set, FrDir? Dir, ElementId Rebar)>();

        var committed = false;

        // ONE progress window spans every footing and the group below.
        using var progress = ProgressWindow.Show($"{what} — สร้างเหล็ก {targets.Count} ฐาน", owner, true);

        using (var wholeJob = new TransactionGroup(document, $"{what}: เหล็กเสริม {targets.Count} ฐาน"))
        {
            wholeJob.Start();

            using (var t = new Transaction(document, what))
            {
                t.Start();

                // Revit's warnings are logged and dismissed; errors still fail.
                var quietWarnings = t.GetFailureHandlingOptions();
                quietWarnings.SetFailuresPreprocessor(new QuietWarnings(what));
                t.SetFailureHandlingOptions(quietWarnings);

                try
                {
                    var writer = new RevitModelWriter(document);

                    // Bar types are looked up by name regardless of case; two types whose names
                    // differ only by case would make ToDictionary throw, which fails the whole
                    // job.
                    var barTypes = new FilteredElementCollector(document)
                        .OfClass(typeof(RebarBarType))
                        .Cast<RebarBarType>()
                        .ToDictionary(b => b.Name, StringComparer.OrdinalIgnoreCase);

                    // The tie hook is resolved once for every footing, and only when ties are on.
                    var tieHook = settings.Ties.On
                        ? writer.TieHook(settings.Ties.Hook.Angle)
                        : null;

                    writer.EnsureRebarWeight();

                    // Every name the settings may use gets its bends.
                    writer.ApplyBends(
                        RebarBendTable.Current,
                        FrBars.Used(settings).Select(n => FrBars.Find(n, bars)?.Name).OfType<string>());

                    for (var i = 0; i < targets.Count; i++)
                    {
                        progress.CancellationToken.ThrowIfCancellationRequested();
                        var footing = targets[i];
                        progress.Report(new ChangeProgress(i + 1, targets.Count, $"{footing.Symbol.Name} · ID {footing.Id.Value}"));

                        using var sub = new SubTransaction(document);
                        sub.Start();

                        try
                        {
                            // Checked before reading or deleting, so a footing Revit will not host
                            // keeps its existing rebar.
                            if (!RevitFootingRebarReader.CanHost(footing))
                                throw new InvalidOperationException("Revit ไม่ยอมให้ฐานนี้รับเหล็กเสริม");

                            // WHAT the footing is — read fresh off this family
                            // instance — and the frame turning its sketch into
                            // the project's axes.
                            var read = RevitFootingRebarReader.Read(footing)
                                ?? throw new InvalidOperationException("อ่านรูปทรงฐานไม่ได้");
                            var (f, frame) = read;

                            var plan = FrPlanner.Plan(f, settings, bars);
                            if (!plan.CanCreate)
                                throw new InvalidOperationException(
                                    plan.Notes.FirstOrDefault(n => n.Blocking)?.Text ?? "ไม่มีเหล็กให้สร้าง");

                            // Old rebar is collected only after the plan is known to be creatable,
                            // so a footing that fails planning keeps its existing bars.
                            var stale = RevitFootingRebarReader.Owned(footing)
                                .Select(b => b.Id).ToList();
                            if (stale.Count > 0)
                            {
                                // A delete made inside the sub-transaction is also undone when
                                // this footing later fails.
                                document.Delete(stale); // inside the transaction — one undo
                                // Counts footings that had rebar replaced, not the number of bars
                                // deleted.
                                replaced++;
                            }

                            var landed = writer.PlaceFootingRebar(footing, frame, plan, barTypes, tieHook, Partition(footing));

                            // Committed before its bars are recorded, so the colour pass never
                            // sees bars from a footing that was rolled back.
                            sub.Commit();

                            done.AddRange(landed);
                            made.Add(f.Mark.Length > 0 ? f.Mark : $"ID {footing.Id.Value}");
                        }
                        catch (Exception ex) when (ex is not OperationCanceledException and not Autodesk.Revit.Exceptions.OperationCanceledException)
                        {
                            // One footing Revit refuses does not sink the rest —
                            // but this footing asked for its rebar, so we say WHY.
                            if (sub.HasStarted() && !sub.HasEnded()) sub.RollBack();
                            failed.Add((footing, ex.Message));
                            Log.Warning(ex, "{What}: footing {Id} not made", what, footing.Id.Value);
                        }
                    }

                    // Color by set: runs once, after every footing has its rebar,
                    // in every valid view that allows overrides.
                    if (settings.ColorBySet && done.Count > 0)
                        foreach (var view in colourViews.OfType<View>().Where(v => v.IsValidObject).DistinctBy(v => v.Id))
                            if (view.AreGraphicsOverridesAllowed())
                                writer.ColorFootingRebar(view, done, (s, d) =>
                                {
                                    var color = StructureColors.ColorOf(s, d);
                                    return (color.R, color.G, color.B);
                                });

                    // The group is kept only when something was made and the
                    // transaction itself committed.
                    committed = made.Count > 0
                        && t.Commit() == TransactionStatus.Committed;

                    // When the commit is skipped because nothing was made, the transaction is
                    // still open and is rolled back here; when Commit itself fails it has already
                    // ended and this does nothing.
                    if (!committed && t.HasStarted() && !t.HasEnded()) t.RollBack();
                }
                catch (Exception ex) when (ex is not Autodesk.Revit.Exceptions.OperationCanceledException)
                {
                    if (t.HasStarted() && !t.HasEnded()) t.RollBack();
                    // A cancel or whole-job error is reported against the first footing only,
                    // since every footing is rolled back together; with no targets nothing is
                    // added to the failures.
                    if (targets.Count > 0) failed.Add((targets[0], ex is OperationCanceledException ? "ยกเลิกแล้ว — ย้อนทั้งชุด โมเดลเหมือนเดิม" : ex.Message));
                    // Every earlier footing is undone by the rollback, so none may be reported as
                    // made.
                    made.Clear();
                    Log.Warning(ex, "{What}: not made", what);
                }
            }

            // Otherwise RollBack restores what this method deleted too, so a
            // job that deleted old rebar and then failed keeps nothing.
            if (committed) wholeJob.Assimilate();
            else wholeJob.RollBack();
        }

        Log.Information(
            "{What}: made in {Done} footing(s), replaced {Replaced}, failed {Failed}, tie hook points outside the ring {Outside}, mesh hooks turned over {Turned}, shapes {Shapes}",
            what, made.Count, replaced, failed.Count,
            RevitModelWriter.TieHooksOutside,
            RevitModelWriter.HooksTurned, string.Join(",", RevitModelWriter.ShapesUsed.Distinct()));
        if (RevitModelWriter.HookNotes.Count > 0)
            Log.Information("{What}: hooks turned — {Notes}",
                what, string.Join(" | ", RevitModelWriter.HookNotes.Take(30)));
        return new Outcome(committed, made, failed, replaced);
    }

    public sealed record Outcome(
        bool Ok,
        IReadOnlyList<string> Done,
        IReadOnlyList<(FamilyInstance Footing, string Why)> Failed,
        int Replaced);

    /// <summary>
    /// The partition this footing's rebar is filed under, taken from its
    /// family's name and its type's name.
    /// </summary>
    public static string Partition(FamilyInstance footing)
    {
        var file = footing.Symbol.get_Parameter(BuiltInParameter.SYMBOL_FAMILY_NAME_PARAM)?.AsString()
            ?? footing.Symbol.FamilyName;
        return FrSheet.Partition(file, footing.Symbol.Name);
    }

    /// <summary>
    /// The plan's bars as tube triangles in the project's axes, each coloured
    /// by its set.
    ///
    /// `onTop` flattens every bar onto the footing's top, raised by that many
    /// mm; a flattened bar of fewer than two points is dropped.
    ///
    /// `dim` names the runs drawn a little darker.
    ///
    /// `fade` is how far a run's colour moves toward white — at 1 every
    /// channel is white.
    /// </summary>
    public static IEnumerable<(XYZ P1, XYZ P2, XYZ P3, XYZ N1, XYZ N2, XYZ N3, ColorWithTransparency Colour)> Solids(
        FrPlan plan,
        Transform frame,
        Func<FrRun, bool>? dim = null,
        int sides = 0,
        double? onTop = null,
        Func<FrRun, double>? fade = null)
    {
        XYZ P(FrPt p) => frame.OfPoint(new XYZ(Ft(p.X), Ft(p.Y), Ft(p.Z)));
        XYZ N(FrPt n) => frame.OfVector(new XYZ(n.X, n.Y, n.Z));

        foreach (var run in plan.Runs)
        {
            var colour = StructureColors.ColorOf(run.Set, run.Dir);
            var k = dim?.Invoke(run) == true ? 0.72 : 1.0;
            // A fade outside 0 to 1 is clamped, so no channel can pass 255 or drop below the
            // dimmed colour.
            var f = Math.Clamp(fade?.Invoke(run) ?? 0, 0.0, 1.0);
            // Dimming applies first, then fading toward white; for example a channel of 200 with
            // dim on and fade 0.5 gives 200 × 0.72 × 0.5 + 127.5 = 199.5, which rounds to 200.
            uint Ch(byte v) => (uint)Math.Round(v * k * (1 - f) + 255 * f);
            var c = new ColorWithTransparency(Ch(colour.R), Ch(colour.G), Ch(colour.B), 0);
            var d = run.DiameterMm;
            // Radius of the bend centreline: half the bend diameter plus half the bar, so that the
            // bar's inner face follows the bend diameter.
            var r = (run.Set == FrSet.Tie ? FrBars.TieBendDiameter(d) : FrBars.BendDiameter(d)) / 2 + d / 2;
            var tubes = onTop is double up
                ? run.Bars.Select(b => Flat(b, plan.Footing.ThicknessMm + up)).Where(b => b.Count > 1)
                : run.Bars;
            foreach (var bar in tubes)
            {
                // Flattened bars are drawn with sharp corners, since rounding them at the bend
                // radius would distort the short flattened legs.
                var tube = onTop == null ? FrSolid.Rounded(bar, r, run.Closed, 6) : bar;
                // When sides is zero or negative, ten sides are used.
                foreach (var tri in FrSolid.Tube(tube, d, run.Closed, sides > 0 ? sides : 10, false))
                    yield return (P(tri.A), P(tri.B), P(tri.C), N(tri.Na), N(tri.Nb), N(tri.Nc), c);
            }
        }
    }

    static IReadOnlyList<FrPt> Flat(IReadOnlyList<FrPt> bar, double z)
    {
        var flat = new List<FrPt>();
        foreach (var p in bar)
        {
            var q = new FrPt(p.X, p.Y, z);
            // A point within 1 mm of the previous one, measured as the sum of X and Y distances,
            // is dropped; for example (0,0) then (0.4,0.5) gives 0.9 and is skipped, which keeps a
            // vertical leg from leaving zero-length tube segments.
            if (flat.Count != 0 && Math.Abs(flat[^1].X - q.X) + Math.Abs(flat[^1].Y - q.Y) <= 1) continue;
            flat.Add(q);
        }
        return flat;
    }

    internal static (byte, byte, byte) RgbOf(FrSet set, FrDir? dir)
    {
        var c = StructureColors.ColorOf(set, dir);
        return (c.R, c.G, c.B);
    }

    // Millimetres to Revit's internal feet.
    internal static double Ft(double mm) { return mm / 304.8; }

    /// <summary>
    /// Logs every warning Revit raises while the rebar is written and dismisses
    /// it; errors are left for Revit to handle.
    /// </summary>
    public sealed class QuietWarnings : IFailuresPreprocessor
    {
        private readonly string what;

        public QuietWarnings(string what)
        {
            this.what = what;
        }

        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            // A copy is taken with ToList before deleting, so the message collection is not
            // changed while it is being walked.
            foreach (var warning in failures.GetFailureMessages()
                         .Where(f => f.GetSeverity() == FailureSeverity.Warning)
                         .ToList())
            {
                Log.Information("{What}: Revit warned — {Text}", what, warning.GetDescriptionText());
                failures.DeleteWarning(warning);
            }
            // Continue lets errors that are left undeleted go on to Revit's normal failure
            // handling.
            return FailureProcessingResult.Continue;
        }
    }
}
