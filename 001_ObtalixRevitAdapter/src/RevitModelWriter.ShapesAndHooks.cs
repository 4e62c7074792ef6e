using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : Obtalix.Core.Abstractions.IModelWriter
{
	/// <summary>
	/// Resolve a <see cref="FrRun"/> to the name of an "M_" Revit shape whose curves and end hooks
	/// produce it, or null.
	///
	/// <para><paramref name="frame"/> is the placement system's frame: a closed run, or a run of
	/// the <see cref="FrSet.Tie"/> set, is judged against its Z axis; any other open run against
	/// its own direction carried into that frame.</para>
	/// </summary>
	public string MatchShape(FrRun run, Transform frame)
	{
		// Bar types are matched on model diameter truncated to whole millimetres, and the first
		// match wins; a 12.7 mm bar matches a run of 12.
		var reg = new FilteredElementCollector(_document).OfClass(typeof(RebarBarType)).Cast<RebarBarType>()
		                                                  .FirstOrDefault(x => (int)Units.ToMillimetres(x.BarModelDiameter) == run.DiameterMm);
		if (reg is null) return null;

		var hooks = new FilteredElementCollector(_document).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().ToList();
		var style = run.Set == FrSet.Tie ? RebarStyle.StirrupTie : RebarStyle.Standard;
		var points = new FramePoints { frame = frame };

		var start = HookOfVAng(run.HookStart.Angle, style);
		var end   = HookOfVAng(run.HookEnd.Angle,   style);
		// A hook angle of 0 means no hook, so a null type is expected there; a nonzero angle with
		// no hook type means no shape can match.
		if (run.HookStart.Angle != 0 && start == null) return null;
		if (run.HookEnd.Angle   != 0 && end   == null) return null;

		IList<Curve> curves;
		XYZ normal;
		if (run.Closed)
		{
			// A closed run: the last point joins back to the first.
			var ring = run.Bars[0].Select(points.Point).ToList();
			// The modulo wraps the last point back to the first, so n points give n segments.
			curves = ring.Select((p, i) => Line.CreateBound(p, ring[(i + 1) % ring.Count]) as Curve).ToList();
			normal = frame.BasisZ;
		}
		else
		{
			// A bent bar: the rebar body, segment by segment.
			var pts = Body(run).Select(points.Point).ToList();
			// An open body of n points gives n - 1 segments.
			curves = pts.Zip(pts.Skip(1), (p, q) => Line.CreateBound(p, q) as Curve).ToList();
			// Ring runs are judged against frame Z even when open; other runs against their own
			// direction carried into the frame.
			normal = run.Set == FrSet.Tie
				? frame.BasisZ
				: frame.OfVector(new XYZ(run.Along.X, run.Along.Y, run.Along.Z)).Normalize();
		}

		Autodesk.Revit.DB.Structure.RebarHookOrientation[] orients =
			{ RebarHookOrientation.Left, RebarHookOrientation.Right };

		// Ordinal name order makes the returned shape the same from run to run when several shapes
		// match.
		foreach (var shape in new FilteredElementCollector(_document).OfClass(typeof(RebarShape)).Cast<RebarShape>()
		                                                            .Where(x => x.Name.StartsWith("M_", StringComparison.Ordinal))
		                                                            .OrderBy(x => x.Name, StringComparer.Ordinal))
		{
			// The hook-to-leg assignment can be ambiguous and then throws; try all four
			// orientation assignments — the shape matches or it does not.
			foreach (var o in orients)
				foreach (var so in orients)
				try
				{
					if (Autodesk.Revit.DB.Structure.Rebar.RebarShapeMatchesCurvesAndHooks(shape, reg, normal, curves, start, end, o, so))
						return shape.Name;
				}
				catch (Autodesk.Revit.Exceptions.ApplicationException) { }
		}

		return null;

		// The hook type of that angle and style already in the file; none for 0.
		RebarHookType? HookOfVAng(int angle, RebarStyle of) => angle == 0 ? null
			: hooks.FirstOrDefault(h => h.Style == of && Math.Abs(h.HookAngle - angle * Math.PI / 180) < 1e-3);
	}

	/// <summary>The name a tie hook type of <paramref name="angle"/> degrees is made under.</summary>
	private static string TieHookName(int angle) => $"LORRIVAN_Tie Hook {angle}°";

	/// <summary>The run's first bar without the points its start and end hooks take.</summary>
	private static List<FrPt> Body(FrRun run) =>
		run.Bars[0].Skip(run.Hooked.Item1).Take(run.Bars[0].Count - run.Hooked.Item1 - run.Hooked.Item2).ToList();

	public static int HooksTurned { get; set; }

	/// <summary>
	/// A standard hook type at <paramref name="angle"/> degrees — any standard hook of that angle,
	/// else the one named for it, else a new one — permitted on <paramref name="bar"/>.
	/// </summary>
	private Autodesk.Revit.DB.Structure.RebarHookType HookOf(int angle, RebarBarType bar)
	{
		var rad = angle * Math.PI / 180;
		var hooks = new FilteredElementCollector(_document).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().ToList();

		var h = hooks.FirstOrDefault(h => h.Style == RebarStyle.Standard
		                               && Math.Abs(h.HookAngle - rad) < 1e-3)
		     ?? hooks.FirstOrDefault(h => h.Name == $"LORRIVAN_Hook {angle}°");   // Legacy fallback.

		if (h == null)
		{
			// The third argument depends on the angle: 180 gives 4, 135 gives 6, and 90 gives 12.
			h = RebarHookType.Create(_document, rad, angle >= 179 ? 4 : angle >= 134 ? 6 : 12);
			h.Name  = $"LORRIVAN_Hook {angle}°";
			h.Style = RebarStyle.Standard;
		}

		// A hook type must be ENABLED on the bar before it can end a system — Revit raises
		// 'Start/end hook types assigned to a bar must be the same as the bar's permitted
		// shape parameter' otherwise.
		bar.SetHookPermission(h.Id, true);
		return h;
	}

	/// <summary>
	/// Override the tangent lengths of a set's start and end hooks, in mm; a length of zero or
	/// less leaves that end as it is.
	/// </summary>
	private static void TailLengths(Autodesk.Revit.DB.Structure.Rebar set, double start, double end)
	{
		void Put(ISet<ElementId> ids, double mm)
		{
			// Zero or less leaves that end's tangent length as Revit computed it.
			if (mm <= 0) return;
			foreach (var id in ids)
			{
				var parameter = set.Parameters.Cast<Parameter>().FirstOrDefault(p => p.Id == id);
				if (parameter != null && !parameter.IsReadOnly)
					parameter.Set(Units.ToFeet(mm));
			}
		}

		// Hook length override must be enabled before the overridable hook parameters are
		// returned.
		set.EnableHookLengthOverride(true);
		set.GetOverridableHookParameters(out var startHook, out var startTangent,
		                                 out var endHook,   out var endTangent);
		Put(startTangent, start);
		Put(endTangent, end);
	}

	/// <summary>
	/// Stretch the hook legs of a placed set by the difference between the run's extent along
	/// frame Z and the set's measured span. The stretch is undone unless it brings the span closer;
	/// returns the stretch kept, or 0.
	/// </summary>
	private double LegsToPlan(Autodesk.Revit.DB.Structure.Rebar set, FrRun run, Transform frame,
	                          bool hookStart, bool hookEnd)
	{
		var inv = frame.Inverse;
		var extender = new HookExtender { set = set, inv = inv, hookStart = hookStart, hookEnd = hookEnd, writer = this };

		// The bar's extent along its begins/ends axis (frame Z).
		var local = run.Bars[0].Select(p => p.Z).ToList();
		var span = local.Max() - local.Min();

		var measured0 = measured(set, hookStart, hookEnd);
		// A measured span under 1 counts as nothing measured. A span within 1 of the target is
		// already in place.
		if (measured0 < 1 || System.Math.Abs(span - measured0) < 1) return 0; // just landed, nothing to do.
		// For example, a span of 500 and a measured 480 give a stretch of 20.
		var stretch = span - measured0;

		set.EnableHookLengthOverride(true);
		set.GetOverridableHookParameters(out var startHook, out var startTangent,
		                                 out var endHook,   out var endTangent);
		extender.startHook = startHook; extender.startTangent = startTangent;
		extender.endHook = endHook; extender.endTangent = endTangent;

		delta(stretch);

		var after = measured(set, hookStart, hookEnd);
		// The stretch is kept only if the remaining gap is more than 0.5 smaller than the stretch.
		// With a stretch of 20, the gap after must be under 19.5, or the legs are put back.
		if (System.Math.Abs(span - after) >= System.Math.Abs(stretch) - 0.5) { delta(-stretch); return 0; }
		return stretch;

		double measured(Autodesk.Revit.DB.Structure.Rebar of, bool start, bool end) => extender.Rise();
		void delta(double mm) => extender.ExtendHooks(mm);
	}

	public static int TieHooksOutside { get; private set; }

	/// <summary>
	/// Load bar diameters the template has no type for. A Revit bar TYPE is the diameter; a name
	/// already in the project is skipped. Returns the names created.
	/// </summary>
	public System.Collections.Generic.IReadOnlyList<string> AddLorrivanBars(
		System.Collections.Generic.IEnumerable<Obtalix.Core.Rebar.FrBars.Lorrivan> bars)
	{
		var added = new System.Collections.Generic.List<string>();
		// The comparison ignores case, so a requested name that differs from an existing type only
		// in case is skipped.
		var existing = new System.Collections.Generic.HashSet<string>(
			new FilteredElementCollector(_document).OfClass(typeof(RebarBarType)).Select(e => e.Name),
			System.StringComparer.OrdinalIgnoreCase);

		foreach (var bar in bars)
		{
			if (existing.Contains(bar.Name)) continue;

			var t = RebarBarType.Create(_document);
			t.Name = bar.Name;
			var d = Units.ToFeet(bar.DiameterMm);
			// Nominal and model diameter are both the requested diameter, so MatchShape's
			// model-diameter lookup finds this type.
			t.BarNominalDiameter = d;
			t.BarModelDiameter   = d;
			// Standard bends and standard hooks share one bend diameter; ties take their own.
			t.StandardBendDiameter      = Units.ToFeet(Obtalix.Core.Rebar.FrBars.BendDiameter(bar.DiameterMm));
			t.StandardHookBendDiameter  = Units.ToFeet(Obtalix.Core.Rebar.FrBars.BendDiameter(bar.DiameterMm));
			t.StirrupTieBendDiameter    = Units.ToFeet(Obtalix.Core.Rebar.FrBars.TieBendDiameter(bar.DiameterMm));
			t.DeformationType = bar.Round ? RebarDeformationType.Plain : RebarDeformationType.Deformed;
			added.Add(bar.Name);
		}
		return added;
	}

	/// <summary>
	/// The tie hook type for <paramref name="angle"/> degrees (none for 0): the one named for it,
	/// else any stirrup/tie hook of that angle, else a new one under that name.
	/// </summary>
	public Autodesk.Revit.DB.Structure.RebarHookType TieHook(int angle = 135)
	{
		if (angle == 0) return null;
		var rad = angle * Math.PI / 180;
		var hooks = new FilteredElementCollector(_document).OfClass(typeof(RebarHookType)).Cast<RebarHookType>().ToList();

		// The name is looked up first, so a named type wins over any other stirrup/tie hook of the
		// same angle.
		var h = hooks.FirstOrDefault(h => h.Name == TieHookName(angle))
		     ?? hooks.FirstOrDefault(h => Math.Abs(h.HookAngle - rad) < 1e-3 && h.Style == RebarStyle.StirrupTie);
		if (h != null) return h;

		// The third argument depends on the angle: 179 and above gives 4, anything else gives 6.
		var created = RebarHookType.Create(_document, rad, angle >= 179 ? 4 : 6);
		created.Name  = TieHookName(angle);
		created.Style = RebarStyle.StirrupTie;
		return created;
	}

	bool TurnHooks(Autodesk.Revit.DB.Structure.Rebar set, FrRun run, System.Func<FrPt, XYZ> w, bool hookStart, bool hookEnd)
	{
		var ok = true; // every turnable hook of the run was checked for this unit.
		var bar = run.Bars[0];
		var body = Body(run);
		var probe = new HookReachProbe { body = body, bar = bar, run = run, w = w, set = set };
		foreach (var end in new[] { 0, 1 })
		{
			if (!(end == 0 ? hookStart : hookEnd)) continue;
			var before = angleAt(end);
			// Only an end whose angle reading is negative is turned; zero or more is left alone.
			if (before >= 0) continue;
			var cur = set.GetHookOrientation(end);
			set.SetHookOrientation(end, cur == RebarHookOrientation.Right ? RebarHookOrientation.Left : RebarHookOrientation.Right);
			// Regenerate so the next angle reading sees the new orientation.
			_document.Regenerate();
			var after = angleAt(end);
			HookNotes.Add($"{run.Set}{run.Dir} hook {end} {(end == 0 ? run.HookStart.Angle : run.HookEnd.Angle)}° {before:0.000}→{after:0.000} ft");
			// Keep the turned orientation unless it made the hook worse; then restore it.
			if (after < before) { set.SetHookOrientation(end, cur); _document.Regenerate(); } else HooksTurned++;
			// The unit fails when neither orientation reads zero or more.
			if (System.Math.Max(before, after) < 0) ok = false; // no orientation bends into the control zone.
		}
		return ok;

		double angleAt(int end) => probe.Reach(end);
	}
}
