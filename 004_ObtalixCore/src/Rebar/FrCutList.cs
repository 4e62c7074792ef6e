/*
 * Turns a plan's runs into numbered cut-list rows, measuring only each run's first bar. Closed
 * ties use a bounding-box formula, and other runs use bend setbacks along the polyline. The cut
 * length then scales by count and footings into metres and kilograms.
 */
namespace Obtalix.Core.Rebar;

using System.Text.RegularExpressions;

public static class FrCutList
{
	/// <summary>
	/// Accepts names like "DB16", "LORRIVAN_rb 12" or "DB 16 mm."; anything else is shown unchanged.
	/// </summary>
	static readonly Regex Size = new(@"^(?:LORRIVAN_)?(RB|DB) ?(\d+)(?: ?mm\.?)?$", RegexOptions.IgnoreCase);

	public static string Display(string name)
	{
		var m = Size.Match(name);
		return m is { Success : true } ? $"{m.Groups[1].Value.ToUpperInvariant()} {m.Groups[2].Value}mm" : name;
	}

	/// <summary>
	/// Setback r·tan(angle/2): 90° gives r, 135° about 2.414r and 45° about 0.414r; 180° also uses
	/// r, and other angles give 0.
	/// </summary>
	public static double Tangent(FrHook h, double r) => h.Angle switch
	{
		90 or 180 => r,
		135 => r / Math.Tan(Math.PI / 8),
		45 => r * Math.Tan(Math.PI / 8),
		_ => 0.0
	};

	/// <summary>
	/// 135° at r = 20 gives about 47.12.
	/// </summary>
	static double Arc(FrHook h, double r) => h.Angle * Math.PI / 180 * r;

	/// <summary>
	/// Keeps X and Y when Z is flat, else keeps Z with whichever of X or Y spans more, ties going
	/// to X.
	/// </summary>
	public static IReadOnlyList<(double X, double Y)> Flat(IReadOnlyList<FrPt> pts)
	{
		var dx = pts.Max(p => p.X) - pts.Min(p => p.X);
		var dy = pts.Max(p => p.Y) - pts.Min(p => p.Y);
		var dz = pts.Max(p => p.Z) - pts.Min(p => p.Z);
		if (dz < 1e-6) return pts.Select(p => (p.X, p.Y)).ToList();
		return dx >= dy ? pts.Select(p => (p.X, p.Z)).ToList() : pts.Select(p => (p.Y, p.Z)).ToList();
	}

	/// <summary>
	/// Each interior corner adds its arc minus two setbacks; a 90° turn at r = 10 adds 15.71 − 20 =
	/// −4.29 to the leg total.
	/// </summary>
	public static (double Cut, List<double> Segments) Developed(IReadOnlyList<FrPt> pts, double r)
	{
		double Len(FrPt p, FrPt q) => Math.Sqrt(Math.Pow(q.X - p.X, 2) + Math.Pow(q.Y - p.Y, 2) + Math.Pow(q.Z - p.Z, 2));
		var n = pts.Count;
		var tangent = new double[n];
		var bend = 0.0;
		for (var i = 1; i + 1 < n; i++)
		{
			var u = pts[i - 1];
			var a = pts[i];
			var v = pts[i + 1];
			var la = Len(u, a);
			var lb = Len(a, v);
			// Zero-length legs would divide by zero, so that corner keeps no setback.
			if (la < 1e-9 || lb < 1e-9) continue;
			var cos = ((a.X - u.X) * (v.X - a.X) + (a.Y - u.Y) * (v.Y - a.Y) + (a.Z - u.Z) * (v.Z - a.Z)) / (la * lb);
			var theta = Math.Acos(Math.Clamp(cos, -1.0, 1.0));
			tangent[i] = r * Math.Tan(theta / 2);
			bend += r * theta - 2 * tangent[i];
		}
		var segments = new List<double>();
		for (var i = 1; i < n; i++)
		{
			var seg = Len(pts[i - 1], pts[i]);
			bend += seg;
			// End points have no setback, so outer segments lose only their inner one.
			segments.Add(seg - tangent[i - 1] - tangent[i]);
		}
		return (bend, segments);
	}

	/// <summary>
	/// Uses the catalogue match within 0.01 mm, else the formula: d = 16 gives about 1.578 kg/m.
	/// </summary>
	public static double KgPerM(double d)
		=> FrBars.Catalog.FirstOrDefault(k => Math.Abs(k.DiameterMm - d) < 0.01)?.KgPerM
		?? 0.024661502330679874 * d * d / 4;

	public static FrPlan WithShapes(FrPlan plan, IReadOnlyDictionary<(FrSet Set, FrDir? Dir), string> names)
		=> plan with
		{
			Runs = plan.Runs.Select(r => names.TryGetValue((r.Set, r.Dir), out var s) ? r with { Shape = s } : r).ToList()
		};

	public static IReadOnlyList<FrCutRow> Rows(FrPlan plan, int footings)
	{
		var rows = new List<FrCutRow>();
		var i = 1;
		foreach (var run in plan.Runs)
		{
			var r = run.Radius;
			var d = run.DiameterMm;
			double cut;
			List<double> lens;
			if (run.Set == FrSet.Tie && run.Closed)
			{
				var pts = run.Bars[0];
				var w = pts.Max(p => p.X) - pts.Min(p => p.X);
				var h = pts.Max(p => p.Y) - pts.Min(p => p.Y);
				lens = [w - 2 * r, h - 2 * r, run.HookStart.LengthMm, run.HookEnd.LengthMm];
				// A 200 × 300 tie at r = 10 gives 1000 − 80 + 62.83 = 982.83 before hooks.
				cut = 2 * (w + h) - 8 * r + 2 * Math.PI * r
					+ Arc(run.HookStart, r) + run.HookStart.LengthMm
					+ Arc(run.HookEnd, r) + run.HookEnd.LengthMm;
			}
			else
			{
				(cut, lens) = Developed(run.Bars[0], r);
			}
			// Converts millimetres to metres; 982.83 mm × 10 bars × 4 footings gives 39.31 m.
			var meters = cut / 1000.0 * run.Count * footings;
			rows.Add(new FrCutRow(i++, run.Set, run.Dir, Display(run.Bar), d, run.Shape,
				run.HookStart.Angle, run.HookEnd.Angle, lens, cut, run.Count, footings,
				meters, meters * KgPerM(d)) { Outline = Flat(run.Bars[0]), Closed = run.Closed });
		}
		return rows;
	}
}
