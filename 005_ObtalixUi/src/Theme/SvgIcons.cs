namespace Obtalix.Ui.Theme;

using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Xml.Linq;

/// <summary>
///     The Office14 toolbar icon set as WPF <see cref="Drawing" />s.
///     The monikers ship as self-contained SVGs (<c>ribbon-icons.json</c>);
///     this decodes the shapes they use
///     (<c>path</c>, <c>polygon</c>, <c>polyline</c>, <c>line</c>,
///     <c>rect</c>, <c>circle</c>, <c>ellipse</c>, plus <c>text</c>) and the
///     style presets their <c>class</c> attributes name, styled for the theme:
///     hairline ink between large flat chips, an accented marker, its ring,
///     and stroked on-marks. Each drawing is built once, frozen, and memoised.
/// </summary>
public static class SvgIcons
{
	/// <summary>Moniker id → SVG inner markup, decoded once.</summary>
	private static readonly Lazy<IReadOnlyDictionary<string, string>> Source = new(Load);

	/// <summary>
	/// Reading the keys loads the table on first use.
	/// </summary>
	public static IEnumerable<string> Keys => Source.Value.Keys;

	/// <summary>Built icon drawings, memoised across builds.
	/// Drawings are frozen, so reuse is safe.</summary>
	private static readonly Dictionary<string, Drawing> Made = [];

	/// <summary>
	///     The moniker's drawing in the theme colours; false when the
	///     ribbon does not ship the moniker. Drawings are cached per moniker
	///     so repeated references across the ribbon tabs share one parse.
	/// </summary>
	public static bool TryDraw(string key, out Drawing drawing)
	{
		// The lock covers the lookup, the parse and the store, so concurrent callers build each
		// moniker only once and the plain Dictionary is never written from two threads.
		lock (Made)
		{
			if (Made.TryGetValue(key, out drawing!)) return true;
			// A missing or blank entry returns false and is not cached, so every later call looks
			// it up again.
			if (!Source.Value.TryGetValue(key, out var svg) || string.IsNullOrWhiteSpace(svg))
			{
				drawing = null!;
				return false;
			}
			var group = new DrawingGroup();
			// The stored markup is a list of sibling elements, so it needs one root to parse.
			// Malformed markup throws here, before anything is cached.
			var root = XElement.Parse($"<svg>{svg}</svg>");
			foreach (var node in root.Elements())
			{
				// The base style has no fill, an Ink stroke 1.6 wide and a solid line; attributes
				// and class rules only change it from there.
				Add(group, node, new(null, Ink, 1.6, false));
			}
			// Freezing makes the drawing immutable, which lets one cached instance be shared by
			// every caller and used on any thread.
			group.Freeze();
			Made[key] = group;
			drawing = group;
			return true;
		}
	}

	/// <summary>The moniker table from the embedded resource; empty when it is missing.</summary>
	private static IReadOnlyDictionary<string, string> Load()
	{
		using var stream = typeof(SvgIcons).Assembly.GetManifestResourceStream(
			"Obtalix.Ui.Theme.ribbon-icons.json");
		// A missing resource or a JSON null gives an empty table, and then every TryDraw returns
		// false.
		return stream is null
			? new Dictionary<string, string>()
			: JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
	}

	/// <summary>
	///     One SVG node into the drawing; <c>g</c> groups hand their
	///     style down to their children.
	/// </summary>
	private static void Add(DrawingGroup group, XElement node, Style inherited)
	{
		var style = inherited;
		// Attributes apply first and the class rules after them, so a class always wins over
		// stroke-width or fill="none" on the same node.
		if (Attr(node, "stroke-width") is { } width) style = style with { Width = width };
		if ((string?)node.Attribute("fill") == "none") style = style with { Fill = null };
		// A missing class attribute gives an empty set, and a class named twice counts once.
		var classes = ((string?)node.Attribute("class") ?? "")
			.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
		// Rules run in table order, not in the order the classes are written. For "nf fs" the fill
		// is still null, because "nf" comes later in the table.
		foreach (var (name, apply) in Rules)
		{
			if (classes.Contains(name)) style = apply(style);
		}
		switch (node.Name.LocalName)
		{
			case "g":
				// Each child starts from the group's resolved style, so a group's class styles all
				// its children.
				foreach (var child in node.Elements()) Add(group, child, style);
				break;
			case "text":
				Text(group, node, style);
				break;
			default:
				// Element kinds with no geometry are dropped without drawing anything.
				if (Shape(node) is not { } geometry) return;
				var fill = style.Fill is { } paint ? new SolidColorBrush(paint) : null;
				Pen? pen = null;
				if (style.Stroke is { } ink)
				{
					pen = new Pen(new SolidColorBrush(ink), style.Width)
					{
						StartLineCap = PenLineCap.Round,
						EndLineCap = PenLineCap.Round,
						LineJoin = PenLineJoin.Round
					};
					if (style.Dashed)
						pen.DashStyle = new([2 / style.Width, 2 / style.Width], 0);
				}
				group.Children.Add(new GeometryDrawing(fill, pen, geometry));
				break;
		}
	}

	private static Geometry? Shape(XElement node)
	{
		// path data uses the fill-rule default (nonzero) — EvenOdd (WPF's
		// default) flips spiral/loop glyphs between renders
		if (node.Name.LocalName == "path") return Geometry.Parse($"F1 {(string?)node.Attribute("d")}");
		// A missing or non-numeric attribute reads as 0.
		double A(string name) => Attr(node, name) ?? 0;
		switch (node.Name.LocalName)
		{
			case "polygon":
			case "polyline":
				var numbers = ((string?)node.Attribute("points") ?? "")
					.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries)
					.Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToList();
				// Fewer than two points gives no shape. An odd trailing number is ignored: 5
				// numbers make 2 points.
				if (numbers.Count < 4) return null;
				var points = Enumerable.Range(0, numbers.Count / 2)
					.Select(i => new Point(numbers[2 * i], numbers[2 * i + 1])).ToList();
				return new PathGeometry(new[]
				{
					new PathFigure(points[0], [new PolyLineSegment(points.Skip(1), true)],
						node.Name.LocalName == "polygon")
				})
				{
					// arcs and spirals are non-zero; WPF's default
					// even-odd rule makes those collapse to stray wedges
					FillRule = FillRule.Nonzero
				};
			case "line": return new LineGeometry(new(A("x1"), A("y1")), new(A("x2"), A("y2")));
			case "rect":
				// rx sets both corner radii.
				var radius = Attr(node, "rx") ?? 0;
				return new RectangleGeometry(new(A("x"), A("y"), A("width"), A("height")), radius, radius);
			case "circle": return new EllipseGeometry(new(A("cx"), A("cy")), A("r"), A("r"));
			case "ellipse": return new EllipseGeometry(new(A("cx"), A("cy")), A("rx"), A("ry"));
			default: return null;
		}
	}

	/// <summary>
	///     SVG text into the drawing: the ribbon face (Arial), its x/y read
	///     as the text start (centred when <c>text-anchor</c> is middle),
	///     coloured by the style's fill.
	/// </summary>
	private static void Text(DrawingGroup group, XElement node, Style style)
	{
		// Text is drawn only when a fill and a positive font size are set, which only the "t" and
		// "tw" rules provide.
		if (style.Fill is not { } paint || style.Font <= 0) return;
		var text = new FormattedText(
			node.Value, CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
			new Typeface(new FontFamily("Arial"), System.Windows.FontStyles.Normal,
				System.Windows.FontWeights.Bold, FontStretches.Normal),
			style.Font, new SolidColorBrush(paint), 1.0);
		var x = Attr(node, "x") ?? 0;
		// A middle anchor moves the start left by half the width. Text 10 wide at x=8 starts at 3.
		if ((string?)node.Attribute("text-anchor") == "middle") x -= text.Width / 2;
		// SVG y marks the baseline, while FormattedText places its top edge at the origin, so the
		// baseline height is subtracted.
		var y = (Attr(node, "y") ?? 0) - text.Baseline;
		group.Children.Add(new GeometryDrawing(new SolidColorBrush(paint), null,
			text.BuildGeometry(new Point(x, y))));
	}

	/// <summary>
	/// Returns null when the attribute is absent or not a number, so callers can pick their own
	/// default.
	/// </summary>
	private static double? Attr(XElement node, string name) =>
		node.Attribute(name) is { } attr
		&& double.TryParse(attr.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
			? value : null;

	private static Color Hex(string hex) =>
		(Color)ColorConverter.ConvertFromString(hex);

	/// <summary>The theme's icon colours.</summary>
	private static readonly Color Ink = Hex("#2B3640"),
		Accent = Hex("#1B5EA6"),
		AccentFill = Hex("#DCEBFA"),
		Back = Hex("#FFFFFF"),
		On = Hex("#FFFFFF"),
		Red = Hex("#D9412B"),
		Side = Hex("#E3E9F0");

	/// <summary>
	///     The Office14 style classes the glyphs name, in WPF colours: a
	///     blue marker with white ring, a flat grey card, and
	///     stroke-only on-mark overlays. The presets are applied as a flat
	///     cascade, so class names may combine (e.g. <c>fs side</c>).
	/// </summary>
	private static readonly (string Class, Func<Style, Style> Apply)[] Rules =
	[
		("a",    s => s with { Stroke = Accent }),
		("fa",   s => s with { Fill = AccentFill }),
		("w",    s => s with { Fill = Back }),
		("fs",   s => s with { Fill = Accent, Stroke = Accent }),
		("fi",   s => s with { Fill = Ink }),
		("gold", s => s with { Fill = Hex("#F5B82E"), Stroke = Hex("#B97A0F") }),
		("lr",   s => s with { Fill = Red, Stroke = Red }),
		("lc",   s => s with { Fill = Hex("#1E9BD7"), Stroke = Hex("#1E9BD7") }),
		("lg",   s => s with { Fill = Hex("#2E9B48"), Stroke = Hex("#2E9B48") }),
		("r",    s => s with { Stroke = Red }),
		("bd",   s => s with { Fill = Accent, Stroke = Back, Width = 1.5 }),
		("bdr",  s => s with { Fill = Red, Stroke = Back, Width = 1.5 }),
		("on",   s => s with { Stroke = On, Width = 1.7 }),
		("t",    s => s with { Fill = Accent, Stroke = null, Font = 7 }),
		("tw",   s => s with { Fill = On, Stroke = null, Font = 6 }),
		("thin", s => s with { Width = 1.1 }),
		("side", s => s with { Fill = Side }),
		("nf",   s => s with { Fill = null }),
		("nf2",  s => s with { Fill = Back }),
		("thick",s => s with { Width = 2.6 }),
		("d",    s => s with { Dashed = true })
	];

	/// <summary>
	/// A Font of 0 means the node draws no text.
	/// </summary>
	private sealed record Style(Color? Fill, Color? Stroke, double Width, bool Dashed,
		double Font = 0);
}
