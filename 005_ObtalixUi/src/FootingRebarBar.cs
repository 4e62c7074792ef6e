/*
 * Builds and runs a modeless WPF panel for editing footing reinforcement in three sets: the bottom
 * mesh, the top mesh and the ties. The panel is hosted inside a BarWorkbench. All settings live in
 * one immutable FrSettings value, `_s`. Each edit builds a new value with `with` and passes it to
 * Change, which repaints the chips, optionally rebuilds the forms through Fill, and raises
 * SettingsChanged. Fill rebuilds the set blocks from scratch and ends with SetSample, which writes
 * the worked quantities from the sample plan into the new controls and redraws the section. The
 * lit (set, direction) pair decides which block is highlighted and which cross-section DrawSection
 * shows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Theme;
using WinMedia = System.Windows.Media;
using MediaShapes = System.Windows.Shapes;

namespace Obtalix.Ui;

/// <summary>Modeless Rebar workbench for footing reinforcement.</summary>
public sealed class FootingRebarBar
{
	/// <summary>
	/// LayoutBox maps the dropdown's SelectedIndex straight back into this array, and it builds the
	/// dropdown's names from this same array, so the two stay in step.
	/// </summary>
	static readonly FrLayout[] Layouts =
	[
		FrLayout.FixedNumber,
		FrLayout.MaximumSpacing,
		FrLayout.Single,
		FrLayout.NumberWithSpacing,
		FrLayout.MinimumClearSpacing
	];
	/// <summary>
	/// Hook angles offered in the hook popup, in menu order; 0 is shown as the no-hook entry and
	/// disables the tail length box.
	/// </summary>
	static readonly int[] HookAngles = [0, 45, 90, 135, 180];
	/// <summary>
	/// Neutral border colour for unfocused chips, blocks, buttons and popups; Brand below colours
	/// the real-quantity labels and the selected shape card.
	/// </summary>
	static readonly WinMedia.Color Line = WinMedia.Color.FromRgb(215, 224, 234);
	static readonly WinMedia.Color Brand = WinMedia.Color.FromRgb(43, 92, 158);

	readonly BarWorkbench _wb;
	/// <summary>
	/// Lives in the gear panel, which is built once in the constructor, so it survives every Fill;
	/// SetBars, Change and GearContent refresh its enabled state.
	/// </summary>
	readonly Button _addBars = Kit.Secondary("+ เพิ่มชุดเหล็ก มอก.");
	/// <summary>
	/// One chip per set, created once in the constructor; PaintChips replaces each chip's content
	/// and border in place.
	/// </summary>
	readonly Dictionary<FrSet, Button> _chips = [];
	/// <summary>
	/// Real-quantity label for each block key, where ties use a null direction; cleared and
	/// re-registered on every Fill.
	/// </summary>
	readonly Dictionary<(FrSet, FrDir?), TextBlock> _reals = [];
	/// <summary>
	/// For each block, the count or spacing box the layout works out itself, with null for a box
	/// the user types into; SetSample writes the sample's values here.
	/// </summary>
	readonly Dictionary<(FrSet, FrDir?), (TextBox? Count, TextBox? Spacing)> _worked = [];
	/// <summary>
	/// True while SetSample writes computed values, so the TextChanged handlers in AddCountFields
	/// do not store those values back into the settings.
	/// </summary>
	bool _filling;

	/// <summary>
	/// Starts at bottom/short, the same block the constructor opens through _open.
	/// </summary>
	public (FrSet Set, FrDir? Dir) Lit { get; private set; } = (FrSet.Bottom, FrDir.Short);

	/// <summary>
	/// Fill builds the body of only this set; the other sets show just their header row.
	/// </summary>
	FrSet? _open;
	FrSettings _s;

	IReadOnlyList<FrBar> _bars;
	/// <summary>
	/// Stays null until SetSample gets a plan; while null, the section shows a hint and the real
	/// labels and worked boxes are empty.
	/// </summary>
	FrPlan? _sample;

	/// <summary>
	/// Visual parts of each block built by Block, kept so PaintBlocks can restyle focus without
	/// rebuilding; Fill clears the list.
	/// </summary>
	readonly List<(Border Box, (FrSet Set, FrDir? Dir) Key, WinMedia.Color Color,
		TextBlock Title, string Name)> _blocks = [];

	/// <summary>
	/// Wires the workbench, builds the chips and gear panel once, then paints the chips and builds
	/// the forms for the bottom set.
	/// </summary>
	public FootingRebarBar(FrSettings settings, IReadOnlyList<FrBar> bars, nint owner)
	{
		_s = settings;
		_bars = bars;
		_wb = new BarWorkbench("Footing Rebar", "เหล็กเสริมฐานราก", "FootingRebarBar",
			"เลือกฐาน",
			"คลิกฐานรากในวิวทีละฐาน · ลากกรอบ = ทุกฐานในกรอบ · คลิกฐานที่เลือกแล้ว = เอาออก · " +
			"ชี้ฐาน = เห็นเหล็กชั่วคราว · Finish = จบการเลือก แล้วเห็นเฉพาะฐานที่เลือก โปร่งแสง",
			"ยังไม่มีฐานตัวอย่าง — ชี้หรือเลือกฐาน", owner, 1340)
		{ CreateTip = "สร้างเหล็กในทุกฐานที่เลือก (ฐานที่มีเหล็กจากคำสั่งนี้แล้ว = แทนที่) — Ctrl+Z ย้อนได้ทั้งชุด" };

		// Chips are added in a fixed order (bottom, top, tie); PaintChips fills in their thumbnail
		// and text.
		foreach (var set in new[] { FrSet.Bottom, FrSet.Top, FrSet.Tie })
		{
			var chip = new Button
			{
				Height = 44,
				Margin = new(0, 0, 6, 0),
				Padding = new(6, 0, 8, 0),
				Background = WinMedia.Brushes.White,
				Cursor = System.Windows.Input.Cursors.Hand,
				BorderBrush = new WinMedia.SolidColorBrush(Line),
				BorderThickness = new(1),
				HorizontalContentAlignment = HorizontalAlignment.Left,
				ToolTip = FrPlanner.SetName(set) + " — คลิกเพื่อตั้งค่า"
			};
			System.Windows.Automation.AutomationProperties.SetName(chip, FrPlanner.SetName(set));
			var which = set;
			// Clicking a chip opens that set's block, lights its first direction and unfolds the
			// workbench.
			chip.Click += (_, _) => Open(which);
			_chips[set] = chip;
			_wb.Chips.Children.Add(chip);
		}

		_wb.SetGear(GearContent());
		// Workbench events are re-raised as this class's own events; each lambda reads the event
		// at raise time, so handlers added after construction are still called.
		_wb.Create += (() => Create?.Invoke());
		_wb.ZoomSample += (() => ZoomSample?.Invoke());
		_wb.Closed += (() => Closed?.Invoke());
		// The section's scale depends on the canvas's ActualWidth, so a resize must redraw it.
		_wb.SectionResized += DrawSection;

		_open = FrSet.Bottom; // The first click lands on a set, not on a wall of fields.
		PaintChips();
		// Fill ends with SetSample, which draws the empty-sample hint in the section.
		Fill();
	}

	public bool IsClosed => _wb.IsClosed;
	public BarWorkbench Workbench => _wb;

	public event Action? Create;
	public event Action? SettingsChanged;
	public event Action? LitChanged;
	public event Action<IReadOnlyList<FrBars.Lorrivan>>? AddBars;
	public event Action? Closed;
	public event Action? ZoomSample;

	public FrSettings Settings => _s;

	// ─── view

	public void Show() => _wb.Show();
	public void Activate() => _wb.Activate();
	public void Close() => _wb.Close();

	/// <summary>
	/// Plain pass-throughs to the workbench's counter, status line and sample name.
	/// </summary>
	public void SetCount(int ready) => _wb.SetCount(ready);
	public void SetStatus(string text, bool problem = false) => _wb.SetStatus(text, problem);
	public void SetSampleName(string name) => _wb.SetSampleName(name);

	/// <summary>
	/// A new bar list changes the dropdown entries, the diameters behind the default hints, and
	/// whether any bars are missing, so the forms are rebuilt.
	/// </summary>
	public void SetBars(IReadOnlyList<FrBar> bars)
	{
		_bars = bars;
		_addBars.IsEnabled = FrBars.ToAdd(FrBars.Used(_s), _bars).Count > 0;
		Fill();
	}

	/// <summary>A representative footing for the reinforcement section.</summary>
	public void SetSample(FrPlan? plan)
	{
		// Stores the plan, fills every real label, then copies the first matching run's count and
		// spacing into each worked box, and finally redraws the section.
		_sample = plan;
		foreach (var ((set, dir), text) in _reals)
			text.Text = plan is null ? "" : FrQuick.Real(plan, set, dir);
		// The writes below raise TextChanged; the flag keeps those handlers from treating them as
		// user edits.
		_filling = true;
		foreach (var ((set, dir), (count, space)) in _worked)
		{
			// Tie runs match on set alone and mesh runs also match on direction; with no plan or
			// no matching run, the boxes are emptied.
			var runs = plan?.Runs.Where(r => r.Set == set && (set == FrSet.Tie || r.Dir == dir)).ToList()
				?? [];
			if (count is not null) count.Text = runs.Count > 0 ? runs[0].Count.ToString(CultureInfo.InvariantCulture) : "";
			// Spacing is rounded to whole millimetres before formatting, so 149.6 shows as "150".
			if (space is not null) space.Text = runs.Count > 0 ? Txt(Math.Round(runs[0].Spacing)) : "";
		}
		_filling = false;
		DrawSection();
	}

	// ─── chips

	void PaintChips()
	{
		foreach (var (set, chip) in _chips)
		{
			// Ties read from Ties and the meshes from Mesh(set); a mesh's thumbnail shows its
			// short-direction shape and colour.
			var on = set == FrSet.Tie ? _s.Ties.On : _s.Mesh(set).On;
			var shape = set == FrSet.Tie ? _s.Ties.Shape : _s.Mesh(set).Short.Shape;
			var color = StructureColors.ColorOf(set, set == FrSet.Tie ? null : FrDir.Short);
			var thumb = new Border
			{
				Width = 46,
				Height = 32,
				CornerRadius = new(4),
				Background = new WinMedia.SolidColorBrush(WinMedia.Color.FromRgb(246, 248, 251)),
				Margin = new(0, 0, 7, 0),
				Child = FootingRebarIcons.Shape(shape,
					on ? color : WinMedia.Color.FromRgb(176, 186, 198), 40, 3.6)
			};
			// A set that is switched off gets a grey icon and 70% opacity.
			thumb.Opacity = on ? 1 : .7;
			var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
			text.Children.Add(new TextBlock
			{
				Text = FrPlanner.SetName(set),
				FontSize = 11,
				Foreground = Arctic.Brush("Muted")
			});
			text.Children.Add(new TextBlock
			{
				Text = set == FrSet.Tie ? FrQuick.Chip(_s.Ties) : FrQuick.Chip(_s.Mesh(set)),
				FontFamily = new("Consolas"),
				FontSize = 12.5,
				Foreground = on ? Arctic.Brush("Text") : Arctic.Brush("Muted")
			});
			chip.Content = new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Children = { thumb, text, new TextBlock { Text = "▾", Margin = new(8, 0, 0, 0), Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center } }
			};
			// Only the open set's chip gets a 2 px border in its own colour.
			chip.BorderBrush = new WinMedia.SolidColorBrush(_open == set ? color : Line);
			chip.BorderThickness = new(_open == set ? 2 : 1);
		}
	}

	/// <summary>
	/// SetLit runs before Fill, because Fill reads Lit to decide which block is styled as being
	/// edited.
	/// </summary>
	void Open(FrSet set)
	{
		_open = set;
		_wb.Unfold();
		SetLit(set, set == FrSet.Tie ? null : FrDir.Short);
		PaintChips();
		Fill();
	}

	/// <summary>Lights the block being edited in the section.</summary>
	void SetLit(FrSet set, FrDir? dir)
	{
		// Returns early when nothing changed, so the section is not redrawn and LitChanged is not
		// raised.
		if (Lit == (set, dir))
			return;
		Lit = (set, dir);
		DrawSection();
		LitChanged?.Invoke();
	}

	// ─── section preview

	/// <summary>Draws the generated geometry itself, scaled to fit.</summary>
	void DrawSection()
	{
		// The canvas is cleared on each call and redrawn in full from _sample.
		_wb.Section.Children.Clear();
		if (_sample is null)
		{
			_wb.SectionTitle.Text = "รูปตัด — ชี้หรือเลือกฐานรากเพื่อดูตัวอย่าง";
			return;
		}

		// Show the cross-section of whatever set is being edited.
		var along = _sample.Runs.FirstOrDefault(r => r.Set == Lit.Set
			&& (Lit.Set == FrSet.Tie || r.Dir == Lit.Dir));
		// Uses section A when there is no run, when the set is ties, or when the run's Along
		// vector has |Y| > 0.5. For example, Along (0, 1) gives A and Along (1, 0) gives B.
		var planView = along is null || along.Set == FrSet.Tie || Math.Abs(along.Along.Y) > .5;
		var sketch = planView ? FrDetails.SectionA(_sample) : FrDetails.SectionB(_sample);
		_wb.SectionTitle.Text = (planView ? "รูปตัด A-A" : "รูปตัด B-B")
			+ $" · {_sample.Footing.Type} · {_sample.Footing.WidthMm:0}×{_sample.Footing.LengthMm:0}×{_sample.Footing.ThicknessMm:0}";
		// Before layout ActualWidth can be 0, so the width is floored at 100 to keep the scale
		// positive.
		var w = Math.Max(100, _wb.Section.ActualWidth);
		var h = _wb.Section.Height;
		// Uniform scale that leaves 26 px on each side. For example, w=400, h=252 and a 1500×500
		// sketch give min(348/1500, 200/500) = 0.232.
		var k = Math.Min((w - 52) / sketch.Width, (h - 52) / sketch.Height);
		// ox centres the drawing horizontally; oy is the screen Y of model y=0, set so the drawing
		// is centred vertically.
		var ox = (w - sketch.Width * k) / 2;
		var oy = (h + sketch.Height * k) / 2; // Y up in model, down on screen: flip

		// Maps model millimetres to canvas pixels.
		Point P(double x, double y) => new(ox + x * k, oy - y * k);

		// Matches the lit key; tie strokes match on set alone.
		bool IsLit(FrSet? set, FrDir? dir) => set == Lit.Set && (set == FrSet.Tie || dir == Lit.Dir);

		// Concrete (null set) is slate grey, the lit set is its colour darkened, and every other
		// set is pale grey.
		WinMedia.Brush Ink(FrSet? set, FrDir? dir) => new WinMedia.SolidColorBrush(set is null
			? WinMedia.Color.FromRgb(91, 107, 126)
			: IsLit(set, dir)
				? Dark(StructureColors.ColorOf(set.Value, dir))
				: WinMedia.Color.FromRgb(201, 211, 222));

		// Unlit sets first, the lit set on top.
		foreach (var stroke in sketch.Strokes.OrderBy(st => IsLit(st.Set, st.Dir)))
		{
			var line = new MediaShapes.Polyline
			{
				Points = new(stroke.Points.Select(p => P(p.Item1, p.Item2))),
				StrokeLineJoin = WinMedia.PenLineJoin.Round,
				StrokeEndLineCap = WinMedia.PenLineCap.Round,
				StrokeStartLineCap = WinMedia.PenLineCap.Round
			};
			// A closed outline repeats its first point so the Polyline joins up.
			if (stroke.Closed && stroke.Points.Count > 0)
				line.Points.Add(P(stroke.Points[0].Item1, stroke.Points[0].Item2));

			if (stroke.Ink == FrInk.Concrete)
			{
				line.Stroke = Ink(null, null);
				line.StrokeThickness = 1.2;
				line.Fill = new WinMedia.SolidColorBrush(WinMedia.Color.FromRgb(242, 244, 247));
			}
			else
			{
				// The matching run supplies the bar diameter; 12 mm is used when no run is found.
				var run = _sample.Runs.FirstOrDefault(r => r.Set == stroke.Set && r.Dir == stroke.Dir);
				line.Stroke = Ink(stroke.Set, stroke.Dir);
				// Real bar diameter, drawn at scale.
				line.StrokeThickness = Math.Max(IsLit(stroke.Set, stroke.Dir) ? 2.6 : 1.6,
					(run?.DiameterMm ?? 12) * k);
				if (stroke.Ink == FrInk.Thin)
					line.StrokeDashArray = [4, 2];
			}
			_wb.Section.Children.Add(line);
		}

		// Section cut dots, the lit set on top.
		foreach (var dot in sketch.Dots.OrderBy(d => IsLit(d.Set, d.Dir)))
		{
			// Radius at scale, floored at 3 px when lit and 2.2 px when unlit; the ellipse is then
			// placed by its centre.
			var thick = Math.Max(IsLit(dot.Set, dot.Dir) ? 3 : 2.2,
				dot.Radius * k);
			var ellipse = new MediaShapes.Ellipse { Width = 2 * thick, Height = 2 * thick, Fill = Ink(dot.Set, dot.Dir) };
			var at = P(dot.At.Item1, dot.At.Item2);
			Canvas.SetLeft(ellipse, at.X - thick);
			Canvas.SetTop(ellipse, at.Y - thick);
			_wb.Section.Children.Add(ellipse);
		}

		// The three cover readings.
		var red = new WinMedia.SolidColorBrush(WinMedia.Color.FromRgb(208, 69, 58));
		// Draws one red dimension tick and its label.
		void Cover(Point a, Point b, string text, Point at)
		{
			_wb.Section.Children.Add(new MediaShapes.Line { X1 = a.X, Y1 = a.Y, X2 = b.X, Y2 = b.Y, Stroke = red, StrokeThickness = 1 });
			var tb = new TextBlock { Text = text, FontSize = 10.5, Foreground = red };
			Canvas.SetLeft(tb, at.X);
			Canvas.SetTop(tb, at.Y);
			_wb.Section.Children.Add(tb);
		}

		// Bottom and top cover are marked 10 px to the right of the sketch's right edge; side
		// cover is marked 10 px below the bottom-left corner.
		var cover = _sample.Cover;
		var gap = new Vector(10, 0);
		var len = sketch.Width;
		Cover(P(len, 0) + gap, P(len, cover.Bottom) + gap, $"{cover.Bottom:0}", P(len, cover.Bottom / 2) + new Vector(13, -8));
		Cover(P(len, sketch.Height) + gap, P(len, sketch.Height - cover.Top) + gap, $"{cover.Top:0}", P(len, sketch.Height - cover.Top / 2) + new Vector(13, -8));
		Cover(P(0, 0) + new Vector(0, 10), P(cover.Side, 0) + new Vector(0, 10), $"{cover.Side:0}", P(0, 0) + new Vector(-2, 11));
	}

	/// <summary>
	/// Scales each channel by 0.82 and truncates; for example, (100, 200, 50) becomes (82, 164,
	/// 41).
	/// </summary>
	static WinMedia.Color Dark(WinMedia.Color c)
		=> WinMedia.Color.FromRgb((byte)(c.R * .82), (byte)(c.G * .82), (byte)(c.B * .82));

	// ─── the three blocks

	void Fill()
	{
		_reals.Clear();
		_worked.Clear();
		_blocks.Clear();
		_wb.Sets.Children.Clear();

		foreach (var set in new[] { FrSet.Bottom, FrSet.Top, FrSet.Tie })
		{
			var open = _open == set;
			var on = set == FrSet.Tie ? _s.Ties.On : _s.Mesh(set).On;
			var color = StructureColors.ColorOf(set, set == FrSet.Tie ? null : FrDir.Short);
			var use = Kit.Check("", on);
			use.ToolTip = "ใช้ชุดนี้";
			use.VerticalAlignment = VerticalAlignment.Center;
			use.Margin = new(0, 0, 6, 0);
			// Toggling On rebuilds the forms, because the body's enabled state and opacity are
			// fixed when it is built.
			use.Click += (_, _) =>
			{
				var v = use.IsChecked == true;
				Change(set == FrSet.Tie ? _s with { Ties = _s.Ties with { On = v } } : Mesh(set, m => m with { On = v }), rebuild: true);
			};

			var header = new DockPanel();
			var mark = new TextBlock
			{
				Text = set == FrSet.Tie ? FrQuick.Chip(_s.Ties) : FrQuick.Chip(_s.Mesh(set)),
				FontFamily = new("Consolas"),
				FontSize = 12,
				Foreground = Arctic.Brush("Muted"),
				VerticalAlignment = VerticalAlignment.Center
			};
			DockPanel.SetDock(mark, Dock.Right);
			header.Children.Add(mark);
			header.Children.Add(new StackPanel
			{
				Orientation = Orientation.Horizontal,
				Children =
				{
					new TextBlock { Text = open ? "▾" : "▸", Width = 14, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center },
					new Border { Width = 14, Height = 3, CornerRadius = new(1.5), Background = new WinMedia.SolidColorBrush(color), Margin = new(0, 0, 6, 0), VerticalAlignment = VerticalAlignment.Center },
					new TextBlock { Text = FrPlanner.SetName(set), FontSize = 13.5, FontWeight = FontWeights.Medium, VerticalAlignment = VerticalAlignment.Center }
				}
			});

			var headerBox = new Border
			{
				Child = header,
				Padding = new(8, 7, 10, 7),
				Cursor = System.Windows.Input.Cursors.Hand,
				CornerRadius = new(6),
				Background = open ? new WinMedia.SolidColorBrush(WinMedia.Color.FromRgb(244, 248, 253)) : WinMedia.Brushes.White,
				BorderBrush = new WinMedia.SolidColorBrush(open ? color : Line),
				BorderThickness = new(1),
				ToolTip = FrPlanner.SetName(set) + " — คลิกเพื่อเปิดตั้งค่า"
			};
			// Clicking the header runs Open even when the set is already open, and that rebuilds
			// the forms.
			headerBox.MouseLeftButtonUp += (_, _) => Open(set);

			var headerRow = new DockPanel { Margin = new(0, 0, 0, 6) };
			DockPanel.SetDock(use, Dock.Left);
			headerRow.Children.Add(use);
			headerRow.Children.Add(headerBox);
			_wb.Sets.Children.Add(headerRow);

			if (!open) continue;

			// The body of a set that is off stays visible but cannot be edited.
			var body = new StackPanel { IsEnabled = on, Opacity = on ? 1 : .55, Margin = new(0, 0, 0, 8) };
			if (set == FrSet.Tie)
				body.Children.Add(TieBlock());
			else
			{
				// Width and length within 0.5 mm count as square, and then the two directions are
				// named by order instead of short and long; with no sample this is false.
				var square = _sample?.Footing is { } f && Math.Abs(f.WidthMm - f.LengthMm) < .5;
				foreach (var dir in new[] { FrDir.Short, FrDir.Long })
					body.Children.Add(DirBlock(set, dir, square));
				body.Children.Add(new TextBlock
				{
					Text = "ช่องยาวของ Hook ว่าง = ตารางงอเหล็ก (Section Profile) · แต่ละทิศเลือก Shape และ Hook ของตัวเอง",
					FontSize = 11,
					TextWrapping = TextWrapping.Wrap,
					Foreground = Arctic.Brush("Muted"),
					Margin = new(2, 0, 0, 0)
				});
			}
			_wb.Sets.Children.Add(body);
		}

		SetSample(_sample);
	}

	/// <summary>
	/// Form for one direction of a mesh; every callback writes to the Short or Long layer of that
	/// mesh through the Mesh helper.
	/// </summary>
	FrameworkElement DirBlock(FrSet set, FrDir dir, bool square)
	{
		var layer = _s.Mesh(set).Of(dir);
		var color = StructureColors.ColorOf(set, dir);
		// The diameter, with a 16 mm fallback, feeds the default hints for hook tail and fold.
		var d = Diameter(layer.Bar, 16);
		// Dirs are square-region based: Short = 1st reinforced direction, Long = 2nd.
		var name = square ? (dir == FrDir.Short ? "แนวหนึ่ง" : "แนวสอง") : (dir == FrDir.Short ? "ทิศสั้น" : "ทิศยาว");
		// Bar and layout edits rebuild the forms, since they change which boxes are inputs and the
		// default hints; count, spacing, hook and leg edits do not rebuild, so the box being typed
		// in keeps its focus.
		var row1 = Row(BarBox(layer.Bar, v => Change(dir == FrDir.Long
			? Mesh(set, m => m with { Long = m.Long with { Bar = v } })
			: Mesh(set, m => m with { Short = m.Short with { Bar = v } }), rebuild: true)), LayoutBox(layer.Layout, v => Change(dir == FrDir.Long
			? Mesh(set, m => m with { Long = m.Long with { Layout = v } })
			: Mesh(set, m => m with { Short = m.Short with { Layout = v } }), rebuild: true)));
		var row2 = Row();
		AddCountFields((set, dir), row2, layer.Layout, layer.Count, layer.Spacing, "เส้น",
			v => Change(Mesh(set, m => dir == FrDir.Long
				? m with { Long = m.Long with { Count = v } }
				: m with { Short = m.Short with { Count = v } })),
			v => Change(Mesh(set, m => dir == FrDir.Long
				? m with { Long = m.Long with { Spacing = v } }
				: m with { Short = m.Short with { Spacing = v } })));

		var shape = FrShapes.Of(layer.Shape);
		var row3 = Row(ShapeButton(FrShapes.Mesh, layer.Shape, color,
			v => Change(Mesh(set, m => dir == FrDir.Long
				? m with { Long = m.Long with { Shape = v } }
				: m with { Short = m.Short with { Shape = v } }), rebuild: true)));
		// A shape with built-in hooks fixes their angle.
		var egg = shape.Hooks <= 0 ? (int?)null : shape.Hooks;
		var row4 = Row();
		// Only the displayed hook takes the shape's built-in angle; the stored layer is left as it
		// is. A shape with Hooks=180 shows 180° at both ends and disables both pickers.
		var start = egg is { } e1 ? layer.Start with { Angle = e1 } : layer.Start;
		AddHook(row4, "ต้น", start, d, color, tie: false, canChange: egg is null,
			v => Change(Mesh(set, m => dir == FrDir.Long
				? m with { Long = m.Long with { Start = v } }
				: m with { Short = m.Short with { Start = v } })));
		var end = egg is { } e2 ? layer.End with { Angle = e2 } : layer.End;
		AddHook(row4, "ปลาย", end, d, color, tie: false, canChange: egg is null,
			v => Change(Mesh(set, m => dir == FrDir.Long
				? m with { Long = m.Long with { End = v } }
				: m with { Short = m.Short with { End = v } })));
		// The leg box appears only for shapes with legs, and the fold box only when the shape also
		// folds.
		if (shape.Legs > 0)
		{
			row3.Children.Add(Muted("ขา", 6));
			row3.Children.Add(Optional(layer.LegMm, 54, set == FrSet.Bottom
				? "ว่าง = ถึงผิวบน (ใต้ตะแกรงบน)" : "ว่าง = ถึงผิวล่าง",
				v => Change(Mesh(set, m => dir == FrDir.Long
					? m with { Long = m.Long with { LegMm = v } }
					: m with { Short = m.Short with { LegMm = v } }))));
			if (shape.Fold)
			{
				row3.Children.Add(Muted("พับ"));
				// With d=16 the empty-fold hint reads 12d = 192 mm.
				row3.Children.Add(Optional(layer.FoldMm, 54, $"ว่าง = 12d ({12 * d:0} มม.)",
					v => Change(Mesh(set, m => dir == FrDir.Long
					? m with { Long = m.Long with { FoldMm = v } }
					: m with { Short = m.Short with { FoldMm = v } }))));
			}
		}
		var box = new StackPanel
		{
			Children = { row2, row3, row4 }
		};
		row2.Margin = row3.Margin = new(0, 0, 0, 6);
		// The block key is (set, dir), which matches Lit and the section's highlighting.
		return Block($"{name}", (set, dir), color, row1, box);
	}

	/// <summary>
	/// Same pattern as DirBlock but applied to Ties, with a 9 mm fallback diameter.
	/// </summary>
	FrameworkElement TieBlock()
	{
		var t = _s.Ties;
		var color = StructureColors.ColorOf(FrSet.Tie, null);
		var d = Diameter(t.Bar, 9);
		var row1 = Row(BarBox(t.Bar, v => Ties(x => x with { Bar = v }, true)),
			LayoutBox(t.Layout, v => Ties(x => x with { Layout = v }, true)));
		var row2 = Row();
		AddCountFields((FrSet.Tie, null), row2, t.Layout, t.Count, t.Spacing, "วง",
			v => Ties(x => x with { Count = v }), v => Ties(x => x with { Spacing = v }));
		var row3 = Row(ShapeButton(FrShapes.Ties, t.Shape, color, v => Ties(x => x with { Shape = v }, true)));
		var row4 = Row();
		// One shape code gets a lap length box in place of the hook picker; with d=9 the hint
		// reads 40d = 360 mm.
		if (FrShapes.Of(t.Shape).Code == "LORRIVAN_FT2")
		{
			row4.Children.Add(Muted("ระยะทาบ"));
			row4.Children.Add(Optional(t.LapMm, 70, $"ว่าง = 40d ({40 * d:0} มม.)", v => Ties(x => x with { LapMm = v })));
			row4.Children.Add(Muted("มม."));
		}
		else
			AddHook(row4, "Hook", t.Hook, d, color, tie: true, canChange: true, v => Ties(x => x with { Hook = v }));
		var box = new StackPanel
		{
			Children = { row2, row3, row4 }
		};
		row2.Margin = row3.Margin = new(0, 0, 0, 6);
		return Block("เหล็กรัดรอบ", (FrSet.Tie, null), color, row1, box);
	}

	/// <summary>A set's form in a box whose header lights the same block in the preview
	/// when clicked.</summary>
	FrameworkElement Block(string name, (FrSet, FrDir?) key, WinMedia.Color color,
		UIElement first, UIElement second)
	{
		// Focus styling is set when the block is built; PaintBlocks updates it later without a
		// rebuild.
		var focused = Lit == key;
		var title = new TextBlock
		{
			Text = name + (focused ? " · กำลังแก้" : ""),
			FontSize = 13,
			FontWeight = FontWeights.Medium
		};
		var header = new DockPanel { Margin = new(0, 0, 0, 6) };
		var real = Real(key);
		DockPanel.SetDock(real, Dock.Right);
		header.Children.Add(real);
		header.Children.Add(new StackPanel
		{
			Orientation = Orientation.Horizontal,
			Children =
			{
				new Border
				{
					Width = 12,
					Height = 3,
					CornerRadius = new(1.5),
					Background = new WinMedia.SolidColorBrush(color),
					Margin = new(0, 0, 6, 0),
					VerticalAlignment = VerticalAlignment.Center
				},
				title
			}
		});

		if (first is FrameworkElement firstRow)
			firstRow.Margin = new(0, 0, 0, 6);
		var box = new Border
		{
			BorderBrush = new WinMedia.SolidColorBrush(focused ? color : Line),
			BorderThickness = new(focused ? 1.5 : 1),
			CornerRadius = new(8),
			Background = new WinMedia.SolidColorBrush(focused ? WinMedia.Color.FromRgb(255, 251, 247) : WinMedia.Color.FromRgb(251, 252, 254)),
			Padding = new(10, 8, 10, 8),
			Margin = new(0, 0, 0, 8),
			Child = new StackPanel { Children = { header, first, second } }
		};
		// The Preview event tunnels down before the inner controls handle the press, so clicking
		// any field in the block lights it. The restyle is posted at Background priority so it
		// runs after the current input has been processed.
		box.PreviewMouseDown += (_, _) =>
		{
			if (Lit == key)
				return;
			SetLit(key.Item1, key.Item2);
			box.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(PaintBlocks));
		};
		_blocks.Add((box, key, color, title, name));
		return box;
	}

	void PaintBlocks()
	{
		// Applies the same focused and unfocused styling that Block sets, to every block
		// registered since the last Fill.
		foreach (var (box, key, color, title, name) in _blocks)
		{
			var focused = Lit == key;
			title.Text = name + (focused ? " · กำลังแก้" : "");
			box.BorderBrush = new WinMedia.SolidColorBrush(focused ? color : Line);
			box.BorderThickness = new(focused ? 1.5 : 1);
			box.Background = new WinMedia.SolidColorBrush(focused
				? WinMedia.Color.FromRgb(255, 251, 247)
				: WinMedia.Color.FromRgb(251, 252, 254));
		}
	}

	/// <summary>The set's worked-out quantity, filled in from the sample.</summary>
	TextBlock Real((FrSet, FrDir?) key)
	{
		var tb = new TextBlock
		{
			FontSize = 12,
			Foreground = new WinMedia.SolidColorBrush(Brand),
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new(4, 0, 0, 0)
		};
		// Registers the label so SetSample can fill it; a second Fill overwrites the key.
		_reals[key] = tb;
		return tb;
	}

	/// <summary>Bar types in the file first, then catalogue sizes the file lacks.</summary>
	ComboBox BarBox(string current, Action<string> set)
	{
		// Catalogue sizes stay one click away even when the file lacks them.
		var additions = FrBars.Catalog.Select(k => k.Name).Where(n => FrBars.Find(n, _bars) is null).ToList();
		var all = _bars.Select(b => b.Name).Concat(additions).ToList();

		// Uses the matching bar's name from the file when there is one, otherwise the stored
		// string. It is put at the top if missing, so the dropdown can always select it.
		var shown = FrBars.Find(current, _bars)?.Name ?? current;
		if (!all.Contains(shown))
			all.Insert(0, shown);
		var items = all.Select(n => new BarItem(n,
			FrQuick.Short(n) + (FrBars.Find(n, _bars) is null ? " (ไม่มีในไฟล์)" : ""))).ToList();
		var box = Kit.Dropdown(items, items.First(i => i.Name == shown), width: 132);
		box.Margin = new(0, 0, 8, 0);
		box.ToolTip = "ชนิดเหล็ก (Rebar Bar Type) — ชื่อที่ไม่มีในไฟล์ กด ⚙ › + เพิ่มชุดเหล็ก มอก.";
		box.SelectionChanged += (_, _) =>
		{
			// Picking the item that is already current does nothing.
			if (box.SelectedItem is BarItem item && item.Name != shown)
				set(item.Name);
		};
		return box;
	}

	/// <summary>
	/// ToString supplies the text the ComboBox shows, while Name carries the value.
	/// </summary>
	sealed record BarItem(string Name, string Display)
	{
		public override string ToString() => Display;
	}

	/// <summary>The five layout rules, with a tooltip for each.</summary>
	static ComboBox LayoutBox(FrLayout layout, Action<FrLayout> set)
	{
		var box = Kit.Dropdown(Layouts.Select(FrPlanner.LayoutName).ToList(),
			FrPlanner.LayoutName(layout), width: 186);
		box.Margin = new(0, 0, 10, 0);
		box.ToolTip = "Single = เส้นเดียวกลางช่วง · Fixed Number = จำนวนกระจายเท่ากัน · " +
			"Maximum Spacing = ระยะไม่เกินค่านี้ (หาจำนวนให้) · " +
			"Number with Spacing = จำนวน × ระยะ วางกลางช่วง · " +
			"Minimum Clear Spacing = ช่องว่างระหว่างผิวเหล็กไม่น้อยกว่าค่านี้";
		box.SelectionChanged += (_, _) =>
		{
			// SelectedIndex -1 means no selection and is ignored, and so is picking the current
			// layout.
			if (box.SelectedIndex >= 0 && Layouts[box.SelectedIndex] != layout)
				set(Layouts[box.SelectedIndex]);
		};
		return box;
	}

	/// <summary>Quantity and spacing; the field the layout works out itself is filled in
	/// from the sample.</summary>
	void AddCountFields((FrSet, FrDir?) key, Panel row, FrLayout layout, int count, double spacing,
		string unit, Action<int> setCount, Action<double> setSpacing)
	{
		// FrQuick.Inputs says which of count and spacing the user enters for this layout; the
		// other box is disabled and filled from the sample.
		var (needCount, needSpacing) = FrQuick.Inputs(layout);
		var countBox = Kit.Field(count.ToString(CultureInfo.InvariantCulture), 52);
		var spaceBox = Kit.Field(Txt(spacing), 64);
		countBox.HorizontalContentAlignment = HorizontalAlignment.Right;
		spaceBox.HorizontalContentAlignment = HorizontalAlignment.Right;
		countBox.IsEnabled = needCount;
		spaceBox.IsEnabled = needSpacing;
		countBox.ToolTip = "จำนวน (" + unit + ")";
		spaceBox.ToolTip = layout == FrLayout.MinimumClearSpacing
			? "ช่องว่างระหว่างผิวเหล็ก (มม.)" : "ระยะศูนย์กลางเหล็ก (มม.)";
		countBox.TextChanged += (_, _) =>
		{
			// Text that does not parse as an integer, such as an empty box mid-edit, is ignored
			// and the last stored count stays.
			if (!_filling && countBox.IsEnabled && int.TryParse(countBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v)) setCount(v);
		};
		spaceBox.TextChanged += (_, _) =>
		{
			if (!_filling && spaceBox.IsEnabled && Num(spaceBox.Text) is { } v) setSpacing(v);
		};
		// Only the boxes the layout works out are registered; a null entry means the user types
		// into that box.
		_worked[key] = (needCount ? null : countBox, needSpacing ? null : spaceBox);
		row.Children.Add(Muted("Quantity"));
		row.Children.Add(countBox);
		row.Children.Add(Muted("Spacing", 10));
		row.Children.Add(spaceBox);
		row.Children.Add(Muted("มม.", 6));
	}

	/// <summary>A length field where empty means the default.</summary>
	static TextBox Optional(double value, double width, string hint, Action<double> set)
	{
		// A value of 0 or less shows as empty, and empty or unparsable text is stored as 0,
		// meaning use the default.
		var box = Kit.Field(value > 0 ? Txt(value) : "", width);
		box.HorizontalContentAlignment = HorizontalAlignment.Right;
		box.ToolTip = hint;
		box.Margin = new(0, 0, 8, 0);
		box.TextChanged += (_, _) => set(Num(box.Text) ?? 0);
		return box;
	}

	/// <summary>Hook angle picker beside a length box whose empty value is the standard tail.</summary>
	static void AddHook(Panel row, string label, FrHook current, double d, WinMedia.Color color, bool tie, bool canChange, Action<FrHook> set)
	{
		// angle is a local that the Face, item and TextChanged closures share, so the picker and
		// the length box always send the same current angle.
		var angle = current.Angle;
		var length = Kit.Field(current.LengthMm > 0 ? Txt(current.LengthMm) : "", 50);
		length.HorizontalContentAlignment = HorizontalAlignment.Right;
		var face = new StackPanel { Orientation = Orientation.Horizontal };
		void Face()
		{
			face.Children.Clear();
			face.Children.Add(FootingRebarIcons.Hook(angle, color, 30, 3));
			face.Children.Add(new TextBlock { Text = angle == 0 ? "ไม่มีขอ" : $"{angle}°", FontSize = 12.5, Width = 40, Margin = new(4, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
			face.Children.Add(new TextBlock { Text = canChange ? "▾" : "", FontSize = 11, Foreground = Kit.Brush("Mute"), VerticalAlignment = VerticalAlignment.Center });
			// With no hook, the tail length box is disabled.
			length.IsEnabled = angle != 0;
			length.ToolTip = angle == 0 ? "ไม่มีขอ" : $"ความยาวปลายตรงต่อจากส่วนโค้ง (มม.) — ว่าง = ตารางงอเหล็ก {FrBars.HookTail(d, angle, tie):0} มม.";
		}
		Face();

		var openButton = new Button
		{
			Content = face,
			Padding = new(4, 0, 6, 0),
			Height = 34,
			Margin = new(0, 0, 4, 0),
			HorizontalContentAlignment = HorizontalAlignment.Left,
			Background = WinMedia.Brushes.White,
			BorderBrush = new WinMedia.SolidColorBrush(Line),
			BorderThickness = new(1),
			Cursor = System.Windows.Input.Cursors.Hand,
			IsEnabled = canChange,
			ToolTip = canChange ? "Hook — มุมงอปลายเหล็ก" : "Shape นี้งอปลาย 180° ในตัว"
		};
		var list = new StackPanel { Margin = new(4) };
		var popup = new Popup
		{
			PlacementTarget = openButton,
			Placement = PlacementMode.Top,
			StaysOpen = false,
			AllowsTransparency = true,
			Child = new Border
			{
				Background = WinMedia.Brushes.White,
				BorderBrush = new WinMedia.SolidColorBrush(Line),
				BorderThickness = new(1),
				CornerRadius = new(6),
				Child = list
			}
		};
		foreach (var ang in HookAngles)
		{
			var row2 = new StackPanel { Orientation = Orientation.Horizontal };
			row2.Children.Add(FootingRebarIcons.Hook(ang, color, 30, 3));
			row2.Children.Add(new TextBlock { Text = ang == 0 ? "ไม่มีขอ" : $"{ang}°", FontSize = 12.5, Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
			var pick = ang;
			var item = new Button
			{
				Content = row2,
				Padding = new(8, 3, 14, 3),
				HorizontalContentAlignment = HorizontalAlignment.Left,
				Background = ang == angle ? new WinMedia.SolidColorBrush(WinMedia.Color.FromRgb(220, 232, 247)) : WinMedia.Brushes.White,
				BorderThickness = new(0),
				Cursor = System.Windows.Input.Cursors.Hand
			};
			item.Click += (_, _) =>
			{
				popup.IsOpen = false;
				// Re-picking the current angle only closes the popup.
				if (pick == angle)
					return;
				angle = pick;
				Face();
				set(new FrHook(angle, angle == 0 ? 0 : Num(length.Text) ?? 0));
			};
			list.Children.Add(item);
		}
		openButton.Click += (_, _) => popup.IsOpen = true;
		// Length edits keep the current angle, and unparsable text is stored as 0.
		length.TextChanged += (_, _) => set(new FrHook(angle, Num(length.Text) ?? 0));

		row.Children.Add(Muted(label));
		row.Children.Add(openButton);
		row.Children.Add(length);
		row.Children.Add(new Border { Width = 6 });
	}

	/// <summary>Rebar shape picker: a thumbnail button that opens a grid of the set's shapes.</summary>
	Button ShapeButton(IReadOnlyList<FrShape> shapes, string current, WinMedia.Color color, Action<string> set)
	{
		// Builds a thumbnail button and a popup grid with one card per shape; the current shape's
		// card gets a Brand border.
		var shown = FrShapes.Of(current);
		var button = new Button
		{
			Height = 36,
			Width = 136,
			HorizontalContentAlignment = HorizontalAlignment.Stretch,
			Padding = new(4, 0, 8, 0),
			Margin = new(0, 0, 4, 0),
			Background = WinMedia.Brushes.White,
			Cursor = System.Windows.Input.Cursors.Hand,
			BorderBrush = new WinMedia.SolidColorBrush(Line),
			BorderThickness = new(1),
			ToolTip = $"Rebar Shape: {shown.Code} {shown.Thai} — คลิกเพื่อเลือกจากชุดฐานราก LORRIVAN"
		};
		var face = new DockPanel();
		var caret = new TextBlock { Text = "▾", Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center };
		DockPanel.SetDock(caret, Dock.Right);
		face.Children.Add(caret);
		var thumb = new Border
		{
			Width = 44,
			Height = 28,
			CornerRadius = new(4),
			Background = new WinMedia.SolidColorBrush(WinMedia.Color.FromRgb(246, 248, 251)),
			Child = FootingRebarIcons.Shape(shown.Code, color, 38, 3.6)
		};
		DockPanel.SetDock(thumb, Dock.Left);
		face.Children.Add(thumb);
		face.Children.Add(new TextBlock { Text = shown.Code, FontFamily = new("Consolas"), FontSize = 12, Margin = new(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
		button.Content = face;
		System.Windows.Automation.AutomationProperties.SetName(button, "Rebar Shape");

		var grid = new WrapPanel { Margin = new(10, 0, 10, 10) };
		var popup = new Popup
		{
			PlacementTarget = button,
			Placement = PlacementMode.Top,
			StaysOpen = false,
			AllowsTransparency = true,
			VerticalOffset = -4,
			Child = new Border
			{
				Background = WinMedia.Brushes.White,
				BorderBrush = new WinMedia.SolidColorBrush(Line),
				BorderThickness = new(1),
				CornerRadius = new(10),
				Child = new StackPanel
				{
					Children =
					{
						new TextBlock { Text = "เลือก Rebar Shape — ชุดฐานราก LORRIVAN", FontWeight = FontWeights.Medium, FontSize = 12.5, Margin = new(12, 10, 12, 8) },
						grid
					}
				}
			}
		};
		foreach (var shape in shapes)
		{
			var selected = shape.Code == shown.Code;
			var card = new StackPanel { Width = 96 };
			card.Children.Add(FootingRebarIcons.Shape(shape.Code, color, 64, 3.2));
			card.Children.Add(new TextBlock { Text = shape.Thai, FontSize = 12, FontWeight = FontWeights.Medium, HorizontalAlignment = HorizontalAlignment.Center, TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap });
			card.Children.Add(new TextBlock { Text = shape.Code, FontSize = 10.5, FontFamily = new("Consolas"), Foreground = Arctic.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center });
			var item = new Button
			{
				Content = card,
				Padding = new(4, 6, 4, 6),
				Margin = new(3),
				Background = WinMedia.Brushes.White,
				BorderBrush = selected ? new WinMedia.SolidColorBrush(Brand) : new WinMedia.SolidColorBrush(Line),
				BorderThickness = new(selected ? 2 : 1),
				Cursor = System.Windows.Input.Cursors.Hand,
				ToolTip = shape.Code + " · " + shape.English
			};
			var code = shape.Code;
			item.Click += (_, _) =>
			{
				popup.IsOpen = false;
				// Choosing the current shape only closes the popup.
				if (code != shown.Code)
					set(code);
			};
			grid.Children.Add(item);
		}
		button.Click += (_, _) => popup.IsOpen = true;
		return button;
	}

	// ─── gear

	UIElement GearContent()
	{
		// The gear panel is built once, so these checkboxes are not rebuilt by Fill.
		var host = Kit.Check("ระยะหุ้มจาก Host (ค่าในฐานราก)", _s.CoverFromHost);
		host.ToolTip = "ใช้ Rebar Cover ของฐานแต่ละตัว — เอาติ๊กออก = บน 50 · ล่าง 75 · ข้าง 75 มม. " +
			"(ตั้งละเอียดในหน้าต่าง Footing Reinforcement)";
		host.Click += (_, _) => Change(_s with { CoverFromHost = host.IsChecked == true });

		var colour = Kit.Check("Override Graphic — ระบายสีเหล็กตามชุด", _s.ColorBySet);
		colour.Margin = new(0, 8, 0, 0);
		colour.Click += (_, _) => Change(_s with { ColorBySet = colour.IsChecked == true });

		_addBars.Margin = new(0, 12, 0, 0);
		_addBars.HorizontalAlignment = HorizontalAlignment.Left;
		_addBars.ToolTip = "เพิ่มชนิดเหล็ก LORRIVAN ที่ตั้งไว้แต่ยังไม่มีในไฟล์ (มอก.)";
		// Sends the bar types the settings use but the file lacks; SetBars later refreshes the
		// list and this button's state.
		_addBars.Click += (_, _) => AddBars?.Invoke(FrBars.ToAdd(FrBars.Used(_s), _bars));
		_addBars.IsEnabled = FrBars.ToAdd(FrBars.Used(_s), _bars).Count > 0;

		var stack = new StackPanel { Margin = new(14), Width = 300 };
		stack.Children.Add(host);
		stack.Children.Add(colour);
		stack.Children.Add(_addBars);
		stack.Children.Add(new TextBlock
		{
			Text = "จำค่าที่ตั้งล่าสุดไว้ใช้ครั้งต่อไป",
			FontSize = 11,
			Foreground = Arctic.Brush("Muted"),
			TextWrapping = TextWrapping.Wrap,
			Margin = new(0, 10, 0, 0)
		});
		return stack;
	}

	// ─── settings

	FrSettings Mesh(FrSet set, Func<FrMesh, FrMesh> change)
		=> set != FrSet.Top
			? _s with { Bottom = change(_s.Bottom) }
			: _s with { Top = change(_s.Top) };

	/// <summary>
	/// When next == _s nothing happens, so an edit that changes nothing raises no event.
	/// </summary>
	void Change(FrSettings next, bool rebuild = false)
	{
		if (next == _s)
			return;
		_s = next;
		_addBars.IsEnabled = FrBars.ToAdd(FrBars.Used(_s), _bars).Count > 0;
		PaintChips();
		// Only structural edits rebuild the forms; value edits leave the current controls, and
		// their focus, in place.
		if (rebuild)
			Fill();
		SettingsChanged?.Invoke();
	}

	/// <summary>
	/// Looks for the bar in the file first, then in the catalogue with a case-insensitive name
	/// match, and otherwise returns the fallback.
	/// </summary>
	double Diameter(string bar, double fallback)
		=> FrBars.Find(bar, _bars) is { } b ? b.DiameterMm
			: FrBars.Catalog.FirstOrDefault(k => string.Equals(k.Name, bar, StringComparison.OrdinalIgnoreCase))?.DiameterMm
			?? fallback;

	// ─── primitives

	static StackPanel Row(params UIElement[] items)
	{
		// A horizontal row of the given elements, vertically centred.
		var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		foreach (var i in items)
			row.Children.Add(i);
		return row;
	}

	/// <summary>
	/// A thin vertical divider in the neutral line colour.
	/// </summary>
	static Border Rule() => new()
	{
		Width = 1,
		Height = 26,
		Background = new WinMedia.SolidColorBrush(Line),
		Margin = new(6, 0, 10, 0)
	};

	/// <summary>
	/// Grey label; left adds space before it and 6 px always follows it.
	/// </summary>
	static TextBlock Muted(string text, double left = 0) => new()
	{
		Text = text,
		FontSize = 12,
		Foreground = Arctic.Brush("Muted"),
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new(left, 0, 6, 0)
	};

	/// <summary>
	/// Parses with the invariant culture, so "12,5" fails and returns null.
	/// </summary>
	static double? Num(string text)
		=> double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;

	/// <summary>
	/// Up to one decimal, invariant culture: 150 gives "150" and 12.34 gives "12.3".
	/// </summary>
	static string Txt(double v) => v.ToString("0.#", CultureInfo.InvariantCulture);
	/// <summary>
	/// Applies a change to the ties and passes the rebuild flag through to Change.
	/// </summary>
	void Ties(Func<FrTies, FrTies> change, bool rebuild = false) => Change(_s with { Ties = change(_s.Ties) }, rebuild);
}
