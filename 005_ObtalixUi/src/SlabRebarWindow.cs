/*
 * Drives a WPF editor for slab reinforcement settings of one slab kind, built on a RebarWorkbench
 * that owns the window, navigation, preview host and action buttons. The workbench calls Page for
 * each module key, and each page writes edits back through SetType or Set, which replace the
 * immutable settings record and then either rebuild every page (Fill) or only redraw the preview
 * (Refresh). The _filling flag is raised while pages are rebuilt, so change events fired by
 * freshly built controls do not write settings back or re-enter Fill. Picked floors come in
 * through SetFloors; when none are picked, the preview and summary use a built-in demo floor.
 * Every bay of every floor is assigned the single selected type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Core.Rebar;
using Obtalix.Ui.Rebar;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// Not a WPF Window itself: the visible window belongs to _bench.Glass, and this class forwards
/// show, hide and close calls to it.
/// </summary>
public sealed class SlabRebarWindow
{
	/// <summary>
	/// For Topping, the bottom, top and additional entries (indices 2–4) are replaced by two
	/// entries that keep the keys "bottom" and "additional", so Page still routes them to
	/// BottomPage and AdditionalPage; Topping gets six modules and no "top" page, while other kinds
	/// get all seven.
	/// </summary>
	static IReadOnlyList<(string Key, string Title, string Sub)> ModulesOf(SbKind kind) =>
		kind != SbKind.Topping ? Modules : new[]
		{
			Modules[0], Modules[1],
			("bottom", "Topping Mesh (ตะแกรง)", "ตะแกรงเต็มแผ่น · Bar | Mesh · ระดับ กึ่งกลาง · Cover บน · Cover ล่าง"),
			("additional", "Over Beams (เหนือคาน)", "เหล็กเสริมบนเหนือคาน · เหล็กหนวดกุ้ง / ยึดคาน"),
			Modules[5], Modules[6],
		};
	// ตัวอย่างเบื้องต้น — หนา Topping 50 · อื่น 100
	static Picked DemoOf(SbKind kind, double beamW = 200, double beamH = 400)
	{
		// Topping demos use a thickness of 50 and every other kind uses 100; this value is passed
		// into the Floor below.
		var topping = kind == SbKind.Topping;
		// Builds an axis-aligned rectangle with one corner at the origin, listed
		// counter-clockwise, so Rect(4000, 3000) spans 4000 along x and 3000 along y.
		static SbPt[] Rect(double w, double e) => new[]
		{ new SbPt(0, 0), new SbPt(w, 0), new SbPt(w, e), new SbPt(0, e) };
		// OnGround gets no beams; Cantilever gets one beam along its x = 0 edge, so the 1500 width
		// is the overhang; every other kind gets a beam on each of the four edges, sized by beamW
		// × beamH.
		var (outline, beams, title) = kind switch
		{
			// พื้นบนดิน — ไม่มีคาน
			SbKind.OnGround => (Rect(4000, 3000), Array.Empty<SbBeam>(), "พื้น 4×3 ม. บนดิน"),
			// พื้นยื่น 1500 จากคานยาว 4000
			SbKind.Cantilever =>
				(Rect(1500, 4000), new[] { new SbBeam(new(0, 0), new(0, 4000), beamW, beamH) },
					"พื้นยื่น 1.5 ม. จากคาน ยาว 4 ม."),
			// Suspended (พาดคาน) และ Topping (ท็อป)
			_ => (Rect(4000, 3000),
				new[]
				{
					new SbBeam(new(0, 0), new(4000, 0), beamW, beamH), new SbBeam(new(0, 3000), new(4000, 3000), beamW, beamH),
					new SbBeam(new(0, 0), new(0, 3000), beamW, beamH), new SbBeam(new(4000, 0), new(4000, 3000), beamW, beamH),
				}, $"พื้น 4×3 ม. บนคาน {beamW:0}×{beamH:0} 4 ด้าน"),
		};
		var id = "";
		// Bays are derived from the outline and beams by SlabBays.Of, so the demo's bay count
		// depends on how that call splits the rectangle.
		return new Picked(id, new SlabRebarPreview.Floor(outline, SlabBays.Of(outline, beams),
			topping ? 50 : 100, 25, 25), $"ตัวอย่างเบื้องต้น — {title} (ยังไม่ได้เลือกพื้น)");
	}

	/// <summary>
	/// Slab kind this window edits; fixed for the window's lifetime and used to filter the library
	/// and to create new types.
	/// </summary>
	readonly SbKind _kind;
	readonly Picked _demo;
	/// <summary>
	/// Preview control; its Element is handed to the workbench, and Refresh redraws it.
	/// </summary>
	readonly SlabRebarPreview _preview = new();
	/// <summary>
	/// Drop-down of picked floors that chooses which floor is previewed; it is filled in SetFloors.
	/// </summary>
	readonly ComboBox _sample;
	readonly IReadOnlyList<FtBar> _bars;
	readonly IReadOnlyList<(string CName, double Thk)> _coverTypes;
	readonly string _folder;
	/// <summary>
	/// Floors supplied by SetFloors; empty means the demo floor stands in everywhere.
	/// </summary>
	IReadOnlyList<Picked> _picked = Array.Empty<Picked>();
	/// <summary>
	/// Saved standards loaded from _folder; reloaded after every save or delete so the preset page
	/// shows what is on disk.
	/// </summary>
	IReadOnlyList<SlabStandards.Standard> _library = Array.Empty<SlabStandards.Standard>();
	/// <summary>
	/// Current settings; always replaced as a whole with a with-expression, never mutated in place.
	/// </summary>
	SlabRebarSettings _s;
	/// <summary>
	/// Mark of the type used for creation; Sel falls back to the first type when this mark no
	/// longer exists.
	/// </summary>
	string _sel = "S1";
	/// <summary>
	/// Bay number passed to the preview; set to the sample floor's first bay, or 1 when it has
	/// none.
	/// </summary>
	int _sampleBay = 1;
	/// <summary>
	/// True while pages or the floor list are rebuilt; Set and the sample drop-down handler ignore
	/// changes while it is set.
	/// </summary>
	bool _filling;

	public sealed record Picked(string Id, SlabRebarPreview.Floor Floor, string Title)
	{
		/// <summary>
		/// ToString returns the title so the drop-down, which is given Picked objects directly,
		/// shows readable text.
		/// </summary>
		public override string ToString() => Title;
	}

	sealed record Wire(double D)
	{
		/// <summary>
		/// Shows the diameter with at most one decimal, e.g. 6 → "Ø6" and 5.5 → "Ø5.5"; the
		/// wire-size drop-down displays these objects.
		/// </summary>
		public override string ToString() => $"Ø{D:0.#}";
	}

	/// <summary>
	/// Module key, title and subtitle; the key selects the page in Page and the picture through
	/// SlabRebarPictures.Category.
	/// </summary>
	static readonly (string Key, string Title, string Sub)[] Modules =
	{
		("preset", "Standard (แบบมาตรฐาน)", "ชนิดพื้นที่บันทึกไว้ ใช้ซ้ำทุกโปรเจกต์"),
		("types", "Type of Floor (รูปแบบพื้น)", "ชนิดพื้น S1 S2 … · ชนิดที่ใช้ตอนสร้าง · ระยะหุ้ม"),
		("bottom", "Bottom Bars (เหล็กล่าง)", "ทางสั้นวางล่างสุด · ทางยาวทับ · Hook Start · Hook End"),
		("top", "Top Bars (เหล็กบน)", "ตะแกรงบนเต็มแผ่น · ทางสั้น · ทางยาว · Hook Start · Hook End"),
		("additional", "Additional Bars (เหล็กเสริม)", "เหล็กเสริมบนเหนือคาน S · S/2 · S/3 · S/4 · S/6 · S/8 · อื่นกำหนด"),
		("corner", "Corner Bars (เหล็กเสริมมุม)", "เหล็กเสริมมุมกันร้าว · เหล็กรอบช่องเปิด"),
		("check", "Summary (สรุปผล)", "ตรวจระยะ · สรุปชนิด · รายการเหล็ก"),
	};
	readonly RebarWorkbench _bench;

	/// <summary>
	/// The order of steps matters: the preview, demo and settings must exist before the workbench
	/// is built and Fill runs, because building pages and Refresh read _s, Sel and Sample.
	/// </summary>
	public SlabRebarWindow(SbKind kind, IReadOnlyList<FtBar> bars,
		IReadOnlyList<(string CName, double Thk)> coverTypes, string folder, nint owner)
	{
		_kind = kind;
		_preview.Topping = kind == SbKind.Topping;
		_demo = DemoOf(kind);
		// Starts with a single default type S1 of this kind, so _s.Types is never empty at first
		// and Sel always resolves.
		_s = new SlabRebarSettings(new[] { SbType.Default("S1", kind) });
		_bars = bars;
		_coverTypes = coverTypes;
		_folder = folder;
		_sample = Kit.Dropdown(Array.Empty<string>(), null, 380);
		_sample.ToolTip = "พื้นที่ใช้แสดงตัวอย่าง";
		// Changing the previewed floor rebuilds the pages, because the cover rows show that
		// floor's own covers; changes made by SetFloors itself are suppressed through _filling.
		_sample.SelectionChanged += (_, _) => { if (!_filling) Fill(); };
		var kindEng = SbType.KindEnglish(kind);
		var kindName = SbType.KindName(kind);
		// "types" is passed as the starting module, and Page is the callback the workbench uses to
		// build each module's content.
		_bench = new RebarWorkbench(
			$"OBTALIX {kindEng}", $"เหล็กเสริม{kindName} ({kindEng}) — ชนิดพื้น S1 S2 … · ตั้งค่ากลาง · แปลนและรูปตัดขวา · ผลเป็น Area Reinforcement ของ Revit",
			kindEng, $"เหล็กเสริม{kindName}",
			ModulesOf(kind).Select(m => new RebarModule(m.Key, m.Title, m.Sub, size => SlabRebarPictures.Category(m.Key, size))).ToList(),
			"types", Page, _sample, _preview.Element,
			"เลือกพื้น", "คลิกพื้น (Floor) — ระบบหาคานใต้พื้นแล้วแบ่งช่องเอง · หลายแผ่นได้ · Finish = กลับมาที่หน้าต่าง",
			true, owner, "Override สี — เหล็กที่สร้างระบายสีตามชุดเหมือนพรีวิว (เฉพาะวิวนี้)",
			"ตัวอย่าง", "มาตรฐาน", "บันทึกเป็นมาตรฐาน", "สร้าง");
		// Saving a standard from the workbench jumps to the preset page, where the name field and
		// save button live.
		_bench.SaveStandard += () => Go("preset");
		_bench.PickMore += () => PickMore?.Invoke();
		_bench.Apply += () => Apply?.Invoke();
		_bench.Closed += () => Closed?.Invoke();
		_bench.Create.ToolTip = "สร้าง Area Reinforcement ตามชนิดที่เลือก (02) ในทุกช่องของพื้นที่เลือก (ของเดิมจากคำสั่งนี้ = แทนที่) — Ctrl+Z ย้อนได้ทั้งชุด";
		// The library is loaded before the first Fill so the preset page lists saved standards
		// from the start.
		_library = SlabStandards.Load(folder);
		_bench.SetLoaded("ชนิดพื้นในงานนี้ — ดูที่ 02");
		// Navigation is built before Fill, because Fill asks the workbench to rebuild module
		// pages.
		_bench.BuildNav();
		Fill();
	}

	public event Action? PickMore;
	public event Action? Apply;
	public event Action? Closed;
	/// <summary>ค่ากลางเปลี่ยน</summary>
	public event Action? SettingsChanged;

	/// <summary>ค่ากลางปัจจุบัน</summary>
	public SlabRebarSettings Settings => _s;

	/// <summary>ชนิดที่เลือกตอนนี้</summary>
	public string Selected => Sel.Mark;

	/// <summary>โหลดค่ากลาง + ชนิดที่เลือก</summary>
	public void Load(SlabRebarSettings settings, string? selected)
	{
		// Settings with no types are ignored entirely, which keeps the rule that Sel can always
		// fall back to Types[0].
		if (settings.Types.Count == 0) return;
		_s = settings;
		// Keeps the requested mark when it exists; a null or unknown mark selects the first type
		// instead.
		_sel = (settings.Of(selected ?? "") ?? settings.Types[0]).Mark;
		_bench.SetLoaded($"ค่าที่ใช้สร้างพื้นนี้ ({_sel}) — แก้แล้วกด สร้าง = แทนเหล็กเดิม");
		Fill();
		// Raised even though the settings came from outside, so listeners see the loaded values as
		// current.
		SettingsChanged?.Invoke();
	}

	public bool Override => _bench.Override;

	public void Show() => _bench.Glass.Show();
	public void Close() => _bench.Glass.Close();
	public void Hide() => _bench.Glass.Window.Hide();

	public void Activate()
	{
		// Shows the window again if it was hidden (for example during floor picking) before
		// bringing it to the front.
		if (!_bench.Glass.Window.IsVisible) _bench.Glass.Window.Show();
		_bench.Glass.Window.Activate();
	}

	public void SetStatus(string text, bool problem = false) => _bench.SetStatus(text, problem);

	/// <summary>พื้นที่เลือก — ไม่เลือกก็ใช้ตัวอย่างเบื้องต้น</summary>
	public void SetFloors(IReadOnlyList<Picked> picked)
	{
		_picked = picked;
		_filling = true;
		// Remembers the previewed floor's Id so the same floor stays selected when the new list
		// still contains it; otherwise the first floor is chosen, or none if the list is empty.
		var was = (_sample.SelectedItem as Picked)?.Id;
		_sample.ItemsSource = picked;
		_sample.SelectedItem = picked.FirstOrDefault(p => p.Id == was) ?? picked.FirstOrDefault();
		// The flag is cleared before the single Fill below, so the selection change above does not
		// trigger a second rebuild.
		_filling = false;
		// Creation is possible only with real floors; the demo floor can be previewed but never
		// created.
		_bench.Create.IsEnabled = picked.Count > 0;
		Fill();
	}

	/// <summary>ช่อง → ชนิด ของพื้นนั้น — ทุกช่องใช้ชนิดที่เลือก</summary>
	public IReadOnlyDictionary<int, string> TypesOf(string floorId)
	{
		// An Id that matches no picked floor falls back to the demo, so the result is never empty
		// while the demo has bays.
		var floor = _picked.FirstOrDefault(p => p.Id == floorId) ?? _demo;
		// Every bay number maps to the selected mark; duplicate bay numbers would make
		// ToDictionary throw.
		return floor.Floor.Bays.ToDictionary(b => b.No, _ => Sel.Mark);
	}

	/// <summary>
	/// The preview floor: the drop-down's selection, or the demo when nothing is selected.
	/// </summary>
	Picked Sample => _sample.SelectedItem as Picked ?? _demo;
	/// <summary>
	/// The selected type, or the first type when _sel names a type that has been removed.
	/// </summary>
	SbType Sel => _s.Of(_sel) ?? _s.Types[0];

	/// <summary>
	/// Switches module with the same change guard as Fill, then redraws the preview for the new
	/// module.
	/// </summary>
	void Go(string key) { _filling = true; _bench.Go(key); _filling = false; Refresh(); }
	void Fill() { _filling = true; _bench.Fill(); _filling = false; Refresh(); }

	/// <summary>
	/// Ignores edits made while pages are being built; otherwise it stores the new settings,
	/// rebuilds the pages when the new value changes which controls are shown, or only redraws, and
	/// then notifies listeners.
	/// </summary>
	void Set(SlabRebarSettings next, bool rebuild = false)
	{
		if (_filling) return;
		_s = next;
		if (rebuild) Fill(); else Refresh();
		SettingsChanged?.Invoke();
	}

	/// <summary>แก้ค่าบนชนิดที่เลือก</summary>
	void SetType(SbType t, bool rebuild = false) =>
		Set(_s with { Types = _s.Types.Select(x => x.Mark == t.Mark ? t : x).ToList() }, rebuild);

	/// <summary>
	/// Redraws only the preview and the create button; the page controls are left as they are, so a
	/// field being typed in is not rebuilt.
	/// </summary>
	void Refresh()
	{
		var floor = Sample;
		var typeOf = TypesOf(floor.Id);
		_sampleBay = floor.Floor.Bays.FirstOrDefault()?.No ?? 1;
		// The create label counts bays over all picked floors, not only the sample, e.g. floors
		// with 3 and 2 bays read "สร้าง S1 (5)".
		var slabs = _picked.Sum(f => f.Floor.Bays.Count);
		_bench.Create.Content = _picked.Count == 0 ? "สร้าง" : $"สร้าง {Sel.Mark} ({slabs})";
		var plan = SlabRebarPlanner.Plan(floor.Floor.Bays, typeOf, _s, floor.Floor.Outline, floor.Floor.Holes);
		// โฟกัสพรีวิวตามหน้าที่เปิด
		_preview.Focus = _bench.Module switch
		{ "bottom" => "bottom", "top" or "additional" => "top", _ => "" };
		// The caption lists every type with the number of sample bays assigned to it; since all
		// bays take the selected mark, the other types show 0.
		_preview.Show(floor.Floor, plan,
			_s.Types.Select(t => t.Mark).ToList(), typeOf, _sampleBay,
			$"{floor.Title} · ชนิด " + string.Join(" · ",
				_s.Types.Select(t => $"{t.Mark} {typeOf.Count(x => x.Value == t.Mark)} ช่อง")));
	}

	/// <summary>
	/// Dispatches on the module key; an unknown key adds nothing to the page, and n is the module
	/// number used to number its groups (n.1, n.2 …).
	/// </summary>
	void Page(string key, StackPanel page, int n)
	{
		switch (key)
		{
			case "preset": PresetPage(page, n); break;
			case "types": TypesPage(page, n); break;
			case "bottom": BottomPage(page, n); break;
			case "top": TopPage(page, n); break;
			case "additional": AdditionalPage(page, n); break;
			case "corner": CornerPage(page, n); break;
			case "check": CheckPage(page, n); break;
		}
	}

	// คลังมาตรฐาน — บันทึก/ใช้/ลบ ชนิดพื้น
	void PresetPage(StackPanel page, int n)
	{
		// The name field is pre-filled with the mark, kind name and summary of the selected type;
		// the user can rename it before saving.
		var name = Kit.Field($"{Sel.Mark} {SbType.KindName(Sel.Kind)} {Summary(Sel)}", 300);
		var save = new DockPanel();
		var btn = RebarForm.Small("บันทึกเป็นมาตรฐาน", () =>
		{
			// A blank or whitespace-only name is ignored without saving.
			var title = name.Text.Trim();
			if (title.Length == 0) return;
			// The Id comes from the in-memory library, so the library is reloaded right after
			// saving to stay in step with the folder.
			SlabStandards.Save(_folder, new SlabStandards.Standard(SlabStandards.NewId(_library), title, Sel));
			_library = SlabStandards.Load(_folder);
			SetStatus($"บันทึก {Sel.Mark} เป็นมาตรฐานแล้ว");
			Fill();
		}, true);
		DockPanel.SetDock(btn, Dock.Right);
		save.Children.Add(btn);
		name.HorizontalAlignment = HorizontalAlignment.Stretch;
		name.Width = double.NaN;
		save.Children.Add(name);
		var now = new StackPanel();
		now.Children.Add(RebarForm.Row($"ชนิด {Sel.Mark}", save, 80));
		now.Children.Add(RebarForm.Note($"บันทึกชนิดที่เลือก (02) · เก็บที่ {_folder}"));
		page.Children.Add(RebarForm.Group($"{n}.1", "บันทึกชนิดพื้นที่ตั้งตอนนี้", now));
		var library = new StackPanel();
		// Only standards of this window's kind are listed; a note replaces the list when none
		// exist.
		if (!_library.Any(x => x.Type.Kind == _kind))
			library.Children.Add(RebarForm.Note($"ยังไม่มีมาตรฐาน{SbType.KindName(_kind)} — ตั้งค่าแล้วบันทึกด้านบน"));
		foreach (var std in _library.Where(x => x.Type.Kind == _kind))
		{
			var row = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
			var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
			actions.Children.Add(RebarForm.Small($"ใช้กับ {Sel.Mark}", () =>
			{
				// Copies the standard into the selected type but keeps the selected mark, so
				// SetType finds and replaces that type instead of adding a new one.
				SetType(std.Type with { Mark = Sel.Mark }, true);
				SetStatus($"ใช้ {std.Id} กับ {Sel.Mark} แล้ว");
			}, true));
			var del = Kit.Delete($"ลบ {std.Name}", 18);
			del.Margin = new Thickness(6, 0, 0, 0);
			del.Click += (_, _) =>
			{
				// Deletes by Id from the folder and reloads, so the list and count rebuild from
				// disk.
				SlabStandards.Delete(_folder, std.Id);
				_library = SlabStandards.Load(_folder);
				Fill();
			};
			actions.Children.Add(del);
			DockPanel.SetDock(actions, Dock.Right);
			row.Children.Add(actions);
			var swatch = new Border { Margin = new Thickness(0, 0, 10, 0) };
			swatch.Child = SlabRebarPictures.Kind(std.Type.Kind, 36);
			DockPanel.SetDock(swatch, Dock.Left);
			row.Children.Add(swatch);
			row.Children.Add(new StackPanel
			{
				VerticalAlignment = VerticalAlignment.Center,
				Children =
				{
					new TextBlock { Text = $"{std.Id} · {std.Name}", FontSize = 13, TextTrimming = TextTrimming.CharacterEllipsis },
					new TextBlock { Text = $"{SbType.KindName(std.Type.Kind)} · {Summary(std.Type)}", FontSize = 11.5,
						Foreground = Kit.Brush("Mute"), TextTrimming = TextTrimming.CharacterEllipsis },
				},
			});
			library.Children.Add(new Border
			{
				Child = row, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4),
				CornerRadius = new CornerRadius(4), BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(1),
				Background = Brushes.White,
			});
		}
		// The heading count uses the same kind filter as the list above.
		page.Children.Add(RebarForm.Group($"{n}.2", $"มาตรฐาน{SbType.KindName(_kind)}ในคลัง ({_library.Count(x => x.Type.Kind == _kind)})", library));
	}

	// ชนิดพื้นในงานนี้ — เพิ่ม/คัดลอก/แก้/ลบ + เลือกชนิดที่ใช้ตอนสร้าง
	void TypesPage(StackPanel page, int n)
	{
		var list = new StackPanel();
		// The index is used to cycle through the preview's type colours, so each type's swatch
		// matches the colour it gets in the preview.
		for (var i = 0; i < _s.Types.Count; i++)
		{
			var t = _s.Types[i];
			var picked = t.Mark == _sel;
			var row = new DockPanel();
			var swatch = new Border
			{
				Width = 16, Height = 16, CornerRadius = new CornerRadius(3),
				Background = new SolidColorBrush(SlabRebarPreview.TypeColours[i % SlabRebarPreview.TypeColours.Length]),
				BorderBrush = Kit.Brush("Line"), BorderThickness = new Thickness(1),
				Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center,
			};
			DockPanel.SetDock(swatch, Dock.Left);
			row.Children.Add(swatch);
			var tag = new TextBlock
			{
				Text = picked ? "ใช้ตอนสร้าง" : "", Foreground = new SolidColorBrush(RebarForm.Accent),
				FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
			};
			DockPanel.SetDock(tag, Dock.Right);
			row.Children.Add(tag);
			row.Children.Add(new StackPanel
			{
				Children =
				{
					new TextBlock { Text = $"{t.Mark} · {SbType.KindName(t.Kind)}", FontSize = 13,
						FontWeight = picked ? FontWeights.Medium : FontWeights.Normal },
					new TextBlock { Text = Summary(t), FontSize = 11.5, Foreground = Kit.Brush("Mute"), TextTrimming = TextTrimming.CharacterEllipsis },
				},
			});
			var card = new Border
			{
				Child = row, Padding = new Thickness(8, 6, 8, 6), Margin = new Thickness(0, 0, 0, 4),
				CornerRadius = new CornerRadius(4), Cursor = System.Windows.Input.Cursors.Hand,
				Background = Brushes.White,
				BorderBrush = picked ? new SolidColorBrush(RebarForm.Accent) : Kit.Brush("Line"),
				BorderThickness = new Thickness(picked ? 2 : 1),
			};
			var mark = t.Mark;
			// The mark is copied into a local so each card's handler selects its own type;
			// clicking rebuilds every page for the new selection.
			card.MouseLeftButtonUp += (_, _) => { _sel = mark; Fill(); };
			list.Children.Add(card);
		}
		var ops = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
		ops.Children.Add(RebarForm.Small("+ เพิ่มชนิด", () =>
		{
			// The new type takes a fresh mark from the settings and becomes the selected type
			// before Set rebuilds the pages.
			var mark = _s.NewMark();
			var type = SbType.Default(mark, _kind);
			_sel = mark;
			Set(_s with { Types = _s.Types.Concat(new[] { type }).ToList() }, true);
		}, false));
		ops.Children.Add(RebarForm.Small("คัดลอก", () =>
		{
			var mark = _s.NewMark();
			// Copies every value of the selected type under a new mark.
			var type = Sel with { Mark = mark };
			_sel = mark;
			Set(_s with { Types = _s.Types.Concat(new[] { type }).ToList() }, true);
		}, false));
		// Deletion is offered only when more than one type exists, so rest below always has a
		// first element to select.
		if (_s.Types.Count > 1)
			ops.Children.Add(RebarForm.Small($"ลบ {Sel.Mark}", () =>
			{
				var gone = Sel.Mark;
				var rest = _s.Types.Where(t => t.Mark != gone).ToList();
				_sel = rest[0].Mark;
				Set(_s with { Types = rest }, true);
			}, false));
		list.Children.Add(ops);
		list.Children.Add(RebarForm.Note("ชนิดที่เลือก (กรอบน้ำเงิน) ใช้กับทุกช่องของพื้นที่เลือกตอนกดสร้าง · พื้นชุดอื่นใช้ชนิดอื่น: เลือกชนิด → เลือกพื้น → สร้าง"));
		page.Children.Add(RebarForm.Group($"{n}.1", $"ชนิด{SbType.KindName(_kind)}ในงานนี้", list));
		var sample = Sample;
		// The offset option is shown only for OnBeams and Cantilever types.
		if (Sel.Kind is SbKind.OnBeams or SbKind.Cantilever)
		{
			var offset = new TextBox
			{
				Text = Sel.Offset.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture),
				Width = 52, Height = 20, FontSize = 12.5, Padding = new Thickness(4, 0, 4, 0),
				VerticalContentAlignment = VerticalAlignment.Center, BorderThickness = new Thickness(0),
				Background = Brushes.White, Foreground = Kit.Brush("Ink"), IsEnabled = Sel.UseOffset,
				ToolTip = "ระยะ Offset (มม.)", Style = new Style(typeof(TextBox)), BorderBrush = Brushes.Transparent,
			};
			// Accepts only non-negative numbers parsed with the invariant culture, so text such as
			// "1,5" or "-10" leaves the value unchanged; no rebuild is requested, so the box being
			// typed in is not replaced.
			offset.TextChanged += (_, _) =>
			{
				if (double.TryParse(offset.Text, System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out var v) && v >= 0)
					SetType(Sel with { Offset = v });
			};
			var box = new StackPanel
			{
				Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center,
				Opacity = Sel.UseOffset ? 1 : .5,
			};
			box.Children.Add(new Border
			{
				Child = offset, CornerRadius = new CornerRadius(3), ClipToBounds = true, VerticalAlignment = VerticalAlignment.Center,
			});
			box.Children.Add(new TextBlock { Text = "มม.", FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 0, 0) });
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
			panel.Children.Add(new TextBlock { Text = "Offset", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
			panel.Children.Add(box);
			var mode = new KitSwitch(new (string, UIElement)[]
			{
				("boundary", new TextBlock { Text = "Boundary", VerticalAlignment = VerticalAlignment.Center }),
				("offset", panel),
			}, Sel.UseOffset ? "offset" : "boundary", k => SetType(Sel with { UseOffset = k == "offset" }, true));
			var modeLine = mode.Element;
			modeLine.HorizontalAlignment = HorizontalAlignment.Left;
			var border = new StackPanel();
			border.Children.Add(RebarForm.Row("ขอบเหล็ก", modeLine));
			// The example subtracts 25 and clamps at zero, e.g. Offset 100 reads "100 − 25 = 75"
			// and Offset 10 reads "10 − 25 = 0".
			border.Children.Add(RebarForm.Note($"เหล็กยื่นจริง = Offset − ระยะหุ้มด้านข้าง (Rebar Cover - Other Faces ของพื้น) เช่น {Sel.Offset:0} − 25 = {Math.Max(0, Sel.Offset - 25):0} มม."));
			border.Children.Add(RebarForm.Note("Boundary = เหล็กจบที่ขอบพื้น (ตามที่วาด) · Offset = ขยายขอบ Area Reinforcement ออกจากขอบพื้นทุกด้านที่มีคาน เช่น พื้นวาดถึงริมในคาน 200 ใส่ 100 = ถึงศูนย์คาน · เหล็กเสริมเหนือคานยังวัด S/x จากศูนย์คาน"));
			page.Children.Add(RebarForm.Group($"{n}.2", $"{Sel.Mark} ขอบเหล็กที่คาน", border));
		}
		var cover = new StackPanel();
		// Each cover box gets the sample floor's own cover as the model value and the stored
		// setting as the current choice.
		cover.Children.Add(RebarForm.Row("ระยะหุ้มบน", RebarForm.CoverBox(_coverTypes,
			sample.Floor.CoverTop, _s.CoverTop, v => Set(_s with { CoverTop = v }), "ตามโมเดล")));
		cover.Children.Add(RebarForm.Row("ระยะหุ้มล่าง", RebarForm.CoverBox(_coverTypes,
			sample.Floor.CoverBottom, _s.CoverBottom, v => Set(_s with { CoverBottom = v }), "ตามโมเดล")));
		cover.Children.Add(RebarForm.Note("ตามโมเดล = Cover ของพื้นเอง · เลือก Cover Type = ตั้งให้พื้นตอนสร้าง · Area Reinforcement วางเหล็กตาม Cover ของพื้น"));
		// The cover group is numbered n.2 when the offset group above was skipped and n.3
		// otherwise.
		page.Children.Add(RebarForm.Group($"{n}.{(Sel.Kind is SbKind.OnGround or SbKind.Topping ? 2 : 3)}", "ระยะหุ้มคอนกรีต", cover));
	}

	/// <summary>
	/// Builds one bar-table row per layer; an edit copies the seven BarSpec fields back onto the
	/// original layer with a with-expression, so other layer fields survive, and the caller's
	/// setter decides whether to rebuild.
	/// </summary>
	Grid Layers(params (string Label, SbLayer Value, Action<SbLayer, bool> Set)[] rows)
	{
		return RebarForm.BarTable(_bars, null, rows.Select(r => new RebarForm.BarRow(r.Label,
			new BarSpec(r.Value.On, r.Value.Bar,
				r.Value.ByCount, r.Value.Spacing, r.Value.Count, r.Value.HookStart, r.Value.HookEnd),
			(b, rebuild) => r.Set(r.Value with { On = b.On, Bar = b.Bar, ByCount = b.ByCount, Spacing = b.Spacing, Count = b.Count, HookStart = b.HookStart, HookEnd = b.HookEnd }, rebuild),
			"เส้น", Hooks)).ToList());
	}

	void BottomPage(StackPanel page, int n)
	{
		var t = Sel;
		var stack = new StackPanel();
		// Cantilever labels name the bottom directions by the overhang (across it and parallel to
		// it) instead of short and long span.
		var (iBottomShort, iBottomLong) = t.Kind switch
		{
			SbKind.Cantilever => ("ล่าง ทิศยื่น", "ล่าง ทิศขนาน"),
			_ => ("ทางสั้น", "ทางยาว"),
		};
		if (t.Kind == SbKind.Topping)
		{
			// The switch keys are the SbLevel member names, so the picked key is converted with
			// Enum.Parse and the current value is matched through ToString.
			var level = new KitSwitch(new (string, UIElement)[]
			{
				("Middle", new TextBlock { Text = "กึ่งกลาง", VerticalAlignment = VerticalAlignment.Center }),
				("Top", new TextBlock { Text = "Cover บน", VerticalAlignment = VerticalAlignment.Center }),
				("Bottom", new TextBlock { Text = "Cover ล่าง", VerticalAlignment = VerticalAlignment.Center }),
			}, t.MeshLevel.ToString(), k => SetType(Sel with { MeshLevel = Enum.Parse<SbLevel>(k) }, true));
			var levelLine = level.Element;
			levelLine.HorizontalAlignment = HorizontalAlignment.Left;
			stack.Children.Add(RebarForm.Row("ระดับตะแกรง", levelLine));
		}

		// BarOrMesh reports through mesh whether wire mesh is on, which decides between the mesh
		// note and the bar layers.
		stack.Children.Add(BarOrMesh(t.BottomWire, w => SetType(Sel with { BottomWire = w }, true), out var mesh));
		if (mesh)
		{
			stack.Children.Add(RebarForm.Note($"ไวร์เมช {t.BottomWire} ทั้งช่อง · สร้างเป็น Fabric Area ของ Revit (แผ่น 2.0 × 6.0 ม.) · ไม่มี Hook"));
		}
		else
		{
			stack.Children.Add(Layers((iBottomShort, t.BottomShort, (v, r) => SetType(Sel with { BottomShort = v }, r)),
				(iBottomLong, t.BottomLong, (v, r) => SetType(Sel with { BottomLong = v }, r))));
		}
		stack.Children.Add(RebarForm.Note(t.Kind == SbKind.Topping
			? "Topping: ตะแกรงชั้นเดียวเต็มแผ่น · กึ่งกลาง = ยกจาก Cover ล่างให้กลางตะแกรงอยู่กลางความหนา · Cover บน / Cover ล่าง = ชิดผิวตาม Cover ของพื้น · Hook Start = ปลายด้านซ้าย/ล่างของช่อง · Hook End = ปลายอีกด้าน"
			: "เหล็กล่างวางเต็มช่อง · ทางสั้นอยู่ล่างสุด ทางยาวทับ · Hook Start = ปลายด้านซ้าย/ล่างของช่อง · Hook End = ปลายอีกด้าน"));
		page.Children.Add(RebarForm.Group($"{n}.1", t.Kind == SbKind.Topping ? $"{t.Mark} ตะแกรงทับหน้า" : $"{t.Mark} เหล็กล่าง", stack));
	}

	void TopPage(StackPanel page, int n)
	{
		var t = Sel;
		// Topping types have no top bars; the page shows only a note and ends early.
		if (t.Kind == SbKind.Topping)
		{
			page.Children.Add(RebarForm.Note("Topping Slab ไม่มีเหล็กบน — ตะแกรงตั้งที่ Bottom Bars"));
			return;
		}

		var stack = new StackPanel();
		// Cantilever top bars are edited as main and distribution layers, and the page ends early
		// without the mesh switch.
		if (t.Kind == SbKind.Cantilever)
		{
			stack.Children.Add(Layers(("บนหลัก", t.TopOver, (v, r) => SetType(Sel with { TopOver = v }, r)),
				("บนกระจาย", t.TopDist, (v, r) => SetType(Sel with { TopDist = v }, r))));
			stack.Children.Add(RebarForm.Note("พื้นยื่น: เหล็กบนเป็นเหล็กหลัก วางเต็มช่อง ข้ามจุดรองรับ ตั้งฉากกับคาน · Hook Start = ปลายด้านซ้าย/ล่างของช่อง · Hook End = ปลายอีกด้าน"));
			page.Children.Add(RebarForm.Group($"{n}.1", $"{t.Mark} เหล็กบน", stack));
			return;
		}

		stack.Children.Add(BarOrMesh(t.TopWire, w => SetType(Sel with { TopWire = w }, true), out var mesh));
		if (mesh)
		{
			stack.Children.Add(RebarForm.Note($"ไวร์เมชบน {t.TopWire} ทั้งช่อง · สร้างเป็น Fabric Area ของ Revit (แผ่น 2.0 × 6.0 ม.) · ไม่มี Hook"));
		}
		else
		{
			// Each edit goes through WithTopMesh, so TopMesh stays true while either top layer is
			// on.
			stack.Children.Add(Layers(("ทางสั้น", t.TopShort, (v, r) => SetType(WithTopMesh(Sel with { TopShort = v }), r)),
				("ทางยาว", t.TopLong, (v, r) => SetType(WithTopMesh(Sel with { TopLong = v }), r))));
		}

		stack.Children.Add(RebarForm.Note("ตะแกรงบนเต็มช่อง (พื้นหนา · พื้นหลังคา · พื้นบนดินสองชั้น) · ติ๊กทางไหนก็สร้างทางนั้น · ใช้ร่วมกับ Additional Bars ได้ · Hook Start = ปลายด้านซ้าย/ล่างของช่อง · Hook End = ปลายอีกด้าน"));
		page.Children.Add(RebarForm.Group($"{n}.1", $"{t.Mark} เหล็กบน", stack));
	}

	/// <summary>
	/// A missing wire is shown as mesh switched off, with diameter 6 and grid 200; every edit is
	/// built from that value, so the first change stores a full wire.
	/// </summary>
	FrameworkElement BarOrMesh(SbWire? wire, Action<SbWire> set, out bool mesh)
	{
		var w = wire ?? new SbWire(false, 6, 200);
		mesh = w.On;
		var stack = new StackPanel();
		var mode = new KitSwitch(new (string, UIElement)[]
		{
			("bar", new TextBlock { Text = "Bar", VerticalAlignment = VerticalAlignment.Center }),
			("mesh", new TextBlock { Text = "Mesh", VerticalAlignment = VerticalAlignment.Center }),
		}, w.On ? "mesh" : "bar", k => set(w with { On = k == "mesh" }));
		var modeLine = mode.Element;
		modeLine.HorizontalAlignment = HorizontalAlignment.Left;
		stack.Children.Add(RebarForm.Row("รูปแบบ", modeLine));
		// Size and grid controls are built only when mesh is on, so callers rebuild the page when
		// the mode changes.
		if (w.On)
		{
			var grid = RebarForm.Table(new[] { "เหล็ก", "ขนาด", "ระยะ" }, new[] { 118d, 92, 112 });
			var sizes = WireSizes.Select(x => new Wire(x.Item2)).ToList();
			// A diameter not in the standard list is added and the list is sorted, so the
			// drop-down can still select it, e.g. 5 gives 3, 4, 5, 6, 9, 10, 12; diameters within
			// 0.01 count as equal.
			if (sizes.All(x => Math.Abs(x.D - w.D) > .01)) sizes.Add(new Wire(w.D));
			sizes = sizes.OrderBy(x => x.D).ToList();
			var size = Kit.Dropdown(sizes, sizes.First(x => Math.Abs(x.D - w.D) < .01), 84);
			size.SelectionChanged += (_, _) => { if (size.SelectedItem is Wire x) set(w with { D = x.D }); };
			RebarForm.Cell(grid, 1, 0, RebarForm.Value("ไวร์เมช"));
			RebarForm.Cell(grid, 1, 1, size);
			RebarForm.Cell(grid, 1, 2, RebarForm.Line(
				RebarForm.Word("@"),
				RebarForm.Num(w.Grid, "มม.", v => set(w with { Grid = v }), 84, false)));
			stack.Children.Add(grid);
		}

		return stack;
	}

	void AdditionalPage(StackPanel page, int n)
	{
		var t = Sel;
		// Only OnBeams, Topping and Cantilever types have bars over beams; any other kind gets a
		// note instead.
		if (t.Kind is not (SbKind.OnBeams or SbKind.Topping or SbKind.Cantilever))
		{
			page.Children.Add(RebarForm.Note($"{SbType.KindEnglish(t.Kind)} ไม่มีเหล็กเสริมเหนือคาน — ใช้ Slab on Beam"));
			return;
		}

		var stack = new StackPanel();
		// Topping replaces this page with two cards, bars crossing beams (n.1) and L-shaped ties
		// (n.2).
		if (t.Kind == SbKind.Topping)
		{
			SlabCrossingCard(page, n, t, stack);
			SlabTiesCard(page, n, t);
			return;
		}

		var mode = new KitSwitch(new (string, UIElement)[]
		{
			("straight", RebarForm.Tile(SlabRebarPictures.TopShape(false), "เส้นตรง")),
			("bent", RebarForm.Tile(SlabRebarPictures.TopShape(true), "90° หักลงคาน")),
		}, t.TopBent ? "bent" : "straight", k => SetType(Sel with { TopBent = k == "bent" }, true), true);
		var modeLine = mode.Element;
		modeLine.HorizontalAlignment = HorizontalAlignment.Left;
		modeLine.Margin = new Thickness(0, 0, 0, 10);
		stack.Children.Add(modeLine);
		// The Ld field appears only for bent bars; changing the shape rebuilds the page to add or
		// remove it.
		if (t.TopBent)
			stack.Children.Add(RebarForm.Row("Ld (ระยะงอลงคาน)",
				RebarForm.Num(t.Ld, "มม.", v => SetType(Sel with { Ld = v }), 110), 130));
		// Each setter passes the other two current values from Sel, so WithAdditional receives the
		// full set and only one of them changes.
		stack.Children.Add(Layers(("เหล็กบน", t.AddOver, (v, r) => SetType(Sel.WithAdditional(v, Sel.AddDist, Sel.AddReach), r)),
			("กระจาย", t.AddDist, (v, r) => SetType(Sel.WithAdditional(Sel.AddOver, v, Sel.AddReach), r))));
		stack.Children.Add(RebarForm.Row("ยาวเข้าช่อง", RebarForm.Choice(t.AddReach, Reaches, 0.2,
			v => SetType(Sel.WithAdditional(Sel.AddOver, Sel.AddDist, v), true), "อื่นกำหนด", "S/", "",
			f => 1 / Math.Max(1e-6, f), v => 1 / v, v => v >= 1)));
		stack.Children.Add(RebarForm.Note("เหล็กเสริมบนจากศูนย์คานเข้าไปในช่อง S × ระยะที่ตั้ง (S = ช่วงพื้นตั้งฉากกับคาน) · เหล็กตั้งฉากกับคาน · ทุกด้านที่มีคาน · เริ่มต้น S/4 · Hook Start = ปลายด้านคาน · Hook End = ปลายในช่อง (ทุกด้านเหมือนกัน) · 90° หักลงคาน = เหล็กตัว L ขาลงคานยาว Ld แล้ว Hook Start ที่ปลายขา · สร้างเป็น Rebar ทีละด้านคาน" + (t.Kind == SbKind.Cantilever ? " · พื้นยื่น: ด้านที่ติดคานเท่านั้น · S = ระยะยื่น · แยกจากเหล็กบนหลัก (04)" : "")));
		page.Children.Add(RebarForm.Group($"{n}.1", $"{t.Mark} เหล็กเสริมเหนือคาน", stack));
	}

	void SlabCrossingCard(StackPanel page, int n, SbType t, StackPanel fields)
	{
		fields.Children.Add(Layers(("เหล็กบน", t.AddOver, (v, r) => SetType(Sel.WithAdditional(v, Sel.AddDist, Sel.AddReach), r)),
			("กระจาย", t.AddDist, (v, r) => SetType(Sel.WithAdditional(Sel.AddOver, v, Sel.AddReach), r))));
		// The length edit rebuilds the page so the half-length label refreshes, e.g. 1200 reads
		// "600 มม." on each side.
		fields.Children.Add(RebarForm.Row("ความยาว", RebarForm.Line(
			RebarForm.Num(t.CrossLength, "มม.", v => SetType(Sel with { CrossLength = v }, true), 110),
			RebarForm.Word($"  ข้างละ {t.CrossLength / 2:0} มม. จากศูนย์คาน"))));
		fields.Children.Add(RebarForm.Note("เหล็กพาดข้ามคาน ยาวตามที่ตั้ง แบ่งครึ่งสองฝั่งเท่ากันจากศูนย์คาน · คานในวางชุดเดียวข้ามคาน · คานริมแผ่นเริ่มที่ผิวนอกคาน · Hook Start = ปลายซ้าย/ล่าง · Hook End = ปลายขวา/บน · สร้างเป็น Rebar ทีละคาน"));
		page.Children.Add(RebarForm.Group($"{n}.1", $"{t.Mark} เหล็กเสริมพาดคาน", fields));
	}

	void SlabTiesCard(StackPanel page, int n, SbType t)
	{
		// Edits start from Sel.TieOf and are stored through SlabTie into the type's Ties value.
		var tie = t.TieOf;
		var scope = new StackPanel();
		var mode = new KitSwitch(new (string, UIElement)[]
		{
			("outer", new TextBlock { Text = "ขอบนอก", VerticalAlignment = VerticalAlignment.Center }),
			("all", new TextBlock { Text = "ทุกคาน", VerticalAlignment = VerticalAlignment.Center }),
		}, tie.OuterOnly ? "outer" : "all", k => SlabTie(Sel.TieOf with { OuterOnly = k == "outer" }, true));
		var modeLine = mode.Element;
		modeLine.HorizontalAlignment = HorizontalAlignment.Left;
		scope.Children.Add(RebarForm.Row("ด้าน", modeLine));
		var barPart = RebarForm.BarTable(_bars, null, new[]
		{
			new RebarForm.BarRow("หนวดกุ้ง", new BarSpec(tie.On, tie.Bar, tie.ByCount, tie.Spacing, tie.Count, tie.HookStart, tie.HookEnd),
				(b, rebuild) => SlabTie(Sel.TieOf with
				{
					On = b.On, Bar = b.Bar, ByCount = b.ByCount, Spacing = b.Spacing, Count = b.Count, HookStart = b.HookStart, HookEnd = b.HookEnd,
				}, rebuild), "เส้น/ด้าน", Hooks),
		});
		var size = RebarForm.Line(
			RebarForm.Word("ยาวในพื้น  "),
			RebarForm.Num(tie.Length, "มม.", v => SlabTie(Sel.TieOf with { Length = v }), 104),
			RebarForm.Word("     ขาลงคาน Ld  "),
			RebarForm.Num(tie.Ld, "มม.", v => SlabTie(Sel.TieOf with { Ld = v }), 104));
		// The length and Ld fields are disabled and dimmed while ties are off; the table above
		// toggles them with a rebuild.
		size.IsEnabled = tie.On;
		size.Opacity = tie.On ? 1 : .45;
		scope.Children.Add(barPart);
		scope.Children.Add(RebarForm.Row("ความยาว", size));
		scope.Children.Add(RebarForm.Note("เหล็กตัว L ข้ามคานที่ผิวบน · ยาวในพื้นวัดจากศูนย์คาน · ขาลงคาน Ld งอลงในคาน · Hook Start = ปลายขาในคาน · Hook End = ปลายในพื้น · ขอบนอก = เฉพาะคานริมแผ่น · ทุกคาน = ทุกด้านที่มีคาน (คานในได้ทั้งสองฝั่ง) · สร้างเป็น Rebar ทีละด้านคาน"));
		page.Children.Add(RebarForm.Group($"{n}.2", $"{t.Mark} เหล็กหนวดกุ้ง / ยึดคาน", scope));
	}

	void CornerPage(StackPanel page, int n)
	{
		var t = Sel;
		var stack = new StackPanel();
		// A stored spacing that is not positive is shown as 150 for corners and 100 for openings,
		// and the bar count is stored both in the Corner/Opening value and in
		// CornerCount/OpeningCount.
		stack.Children.Add(RebarForm.BarTable(_bars, null, new[]
		{
			new RebarForm.BarRow("มุม", new BarSpec(t.Corner.On, t.Corner.Bar, SlabRebarPlanner.IsCount(t.Corner),
					t.Corner.Spacing > 0 ? t.Corner.Spacing : 150, t.CornerCount, t.Corner.HookStart, t.Corner.HookEnd),
				(b, rebuild) => SetType(Sel with
				{
					Corner = Sel.Corner with { On = b.On, Bar = b.Bar, ByCount = b.ByCount, Spacing = b.Spacing, Count = b.Count, HookStart = b.HookStart, HookEnd = b.HookEnd },
					CornerCount = b.Count,
				}, rebuild), "เส้น", Hooks),
		}));
		page.Children.Add(RebarForm.Group($"{n}.1", "เหล็กเสริมมุม", stack));
		var openings = new StackPanel();
		openings.Children.Add(RebarForm.BarTable(_bars, null, new[]
		{
			new RebarForm.BarRow("ช่องเปิด", new BarSpec(t.Opening.On, t.Opening.Bar, SlabRebarPlanner.IsCount(t.Opening),
					t.Opening.Spacing > 0 ? t.Opening.Spacing : 100, t.OpeningCount, t.Opening.HookStart, t.Opening.HookEnd),
				(b, rebuild) => SetType(Sel with
				{
					Opening = Sel.Opening with { On = b.On, Bar = b.Bar, ByCount = b.ByCount, Spacing = b.Spacing, Count = b.Count, HookStart = b.HookStart, HookEnd = b.HookEnd },
					OpeningCount = b.Count,
				}, rebuild), "เส้นต่อด้าน", Hooks),
		}));
		openings.Children.Add(RebarForm.Note("เหล็กเสริมมุม: ผิวบน ตั้งฉากแนวแบ่งมุม รอบแนวทแยงของมุม L/5 × L/5 ทุกมุมนอกของพื้นสองทาง · จำนวน = ห่าง 150 · @ ระยะ = เต็มครึ่งแนวทแยง · เหล็กรอบช่องเปิด: บนและล่าง ห่างขอบ 50 แล้วตามระยะ (จำนวน = ห่าง 100 · @ ระยะ = เต็ม 250 มม. จากขอบ) ยื่นเลยมุม 40d + ทแยงมุมละ 1 เส้นที่ผิวล่าง · สร้างเป็น Rebar ในโมเดล · เหล็กตะแกรงที่ผ่านช่องเปิดถูกตัดออกเอง"));
		page.Children.Add(RebarForm.Group($"{n}.2", "เหล็กรอบช่องเปิด", openings));
	}

	void CheckPage(StackPanel page, int n)
	{
		// ไม่มีพื้นที่เลือกก็ใช้ตัวอย่างเบื้องต้น
		var floors = _picked.Count > 0 ? _picked : new List<Picked> { _demo };
		var worst = new List<string>();
		var totals = new Dictionary<FtBar, (int Count, double TotalLength)>();
		foreach (var f in floors)
		{
			var typeOf = TypesOf(f.Id);
			// Only bays whose mark resolves to an existing type are checked; the others are
			// skipped silently.
			foreach (var b in f.Floor.Bays)
				if (typeOf.TryGetValue(b.No, out var m) && _s.Of(m) is { } t)
					worst.AddRange(SlabRebarPlanner.Checks(b, t, f.Floor.Thickness));
			var plan = SlabRebarPlanner.Plan(f.Floor.Bays, typeOf, _s, f.Floor.Outline, f.Floor.Holes);
			// Totals combine area bars from the plan, figured against the floor's bottom cover,
			// and separate bar lines, grouped by bar; each adds count and count × length in mm.
			foreach (var a in plan.Areas)
			foreach (var (_, bar, qty, len) in SlabRebarPlanner.Bars(a, f.Floor.CoverBottom))
			{
				var (c, len0) = totals.GetValueOrDefault(bar);
				totals[bar] = (c + qty, len0 + qty * len);
			}
			foreach (var line in plan.Bars)
			{
				var (c, len0) = totals.GetValueOrDefault(line.Bar);
				totals[line.Bar] = (c + line.Count, len0 + line.Count * line.Length);
			}
		}

		var chk = new StackPanel();
		// Shows a pass line only when no check returned a message; otherwise repeated messages are
		// merged and at most the first 20 are listed.
		if (worst.Count == 0) chk.Children.Add(RebarForm.Value("✓ ผ่านทุกข้อ"));
		foreach (var line in worst.Distinct().Take(20))
			chk.Children.Add(new TextBlock
			{
				Text = "⚠ " + line, FontSize = 12.5, Foreground = Kit.Brush("DangerText"),
				TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2),
			});
		chk.Children.Add(RebarForm.Note("ตรวจ: ระยะเหล็กไม่เกิน 3t และ 450 มม. · พื้นทางเดียว (ยาว/สั้น > 2) — เป็นคำเตือน สร้างได้เสมอ"));
		page.Children.Add(RebarForm.Group($"{n}.1", "ตรวจสอบ", chk));
		var pick = new StackPanel();
		foreach (var t in _s.Types)
			pick.Children.Add(RebarForm.Row(t.Mark,
				RebarForm.Value($"{SbType.KindName(t.Kind)} · {Summary(t)} · {floors.Sum(f => TypesOf(f.Id).Count(x => x.Value == t.Mark))} ช่อง"), 60));
		page.Children.Add(RebarForm.Group($"{n}.2", "สรุปชนิดพื้น", pick));
		var rows = RebarForm.Table(new[] { "เหล็ก", "จำนวน", "ยาวรวม (ม.)", "น้ำหนัก (กก.)" }, new[] { 100d, 90, 120, 120 });
		var row = 1;
		// Rows are sorted by bar diameter; row 0 is left for the table header.
		foreach (var (bar, (count, length)) in totals.OrderBy(x => x.Key.D))
		{
			rows.RowDefinitions.Add(new RowDefinition { Height = System.Windows.GridLength.Auto });
			RebarForm.Cell(rows, row, 0, RebarForm.Value(bar.ToString()));
			RebarForm.Cell(rows, row, 1, RebarForm.Value(count.ToString(System.Globalization.CultureInfo.InvariantCulture)));
			RebarForm.Cell(rows, row, 2, RebarForm.Value((length / 1000).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
			// Length is converted from mm to m and weighed at 0.00617·d² kg/m, e.g. 30 m of 12 mm
			// bar gives 30 × 0.00617 × 144 ≈ 26.7 kg.
			RebarForm.Cell(rows, row, 3, RebarForm.Value((length / 1000 * .00617 * bar.D * bar.D).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)));
			row++;
		}

		var detail = new StackPanel();
		detail.Children.Add(rows);
		detail.Children.Add(RebarForm.Note("คิดจากช่องและระยะเหล็ก (ไม่รวม Hook) · น้ำหนัก 0.00617·d² กก./ม."));
		page.Children.Add(RebarForm.Group($"{n}.3", $"รายการเหล็ก ({floors.Count} แผ่น)", detail));
	}

	/// <summary>
	/// Builds the one-line description used on cards, in the library and in the summary; Topping
	/// lists mesh and level, Cantilever lists top and bottom, and other kinds list bottom bars plus
	/// top bars (OnBeams only) and the top mesh flag.
	/// </summary>
	static string Summary(SbType t) => t.Kind switch
	{
		SbKind.Topping => (t.BottomWire is { On: true } w ? $"ไวร์เมช {w}" : $"ตะแกรง {t.BottomShort} · {t.BottomLong}") +
			$" {(t.MeshLevel == SbLevel.Top ? "Cover บน" : t.MeshLevel == SbLevel.Bottom ? "Cover ล่าง" : "กึ่งกลาง")}" +
			(t.AddOver.On ? $" · พาดคาน {t.AddOver} ยาว {t.CrossLength:0}" : "") +
			(t.TieOf.On ? $" · หนวดกุ้ง {t.TieOf.Bar}@{t.TieOf.Spacing:0}" : ""),
		SbKind.Cantilever => $"บน {t.TopOver} · ล่าง {t.BottomShort}" +
			(t.AddOver.On ? $" · เสริม {t.AddOver} {SbType.ReachName(t.AddReach)}" : ""),
		_ => $"ล่าง {t.BottomShort} · {t.BottomLong}" +
			(t.Kind == SbKind.OnBeams && t.TopOver.On ? $" · บน {t.TopOver} {SbType.ReachName(t.Reach)}" : "") +
			(t.TopMesh ? " · ตะแกรงบน" : ""),
	};

	/// <summary>
	/// Hook angle choices offered in every bar table.
	/// </summary>
	static readonly double[] Hooks = { 0, 90, 135, 180 };
	/// <summary>
	/// Standard wire-mesh diameters offered by BarOrMesh; a stored diameter outside this list is
	/// added there.
	/// </summary>
	static readonly (string, double)[] WireSizes =
	{
		("3", 3), ("4", 4), ("6", 6), ("9", 9), ("10", 10), ("12", 12),
	};
	static readonly (string, double)[] WireGrids =
		{ ("100", 100), ("125", 125), ("150", 150), ("200", 200), ("250", 250), ("300", 300) };
	/// <summary>
	/// Preset reaches of bars over beams as fractions of the span S, e.g. S/4 is 0.25.
	/// </summary>
	static readonly (string, double)[] Reaches =
	{
		("S", 1), ("S/2", .5), ("S/3", 1d / 3), ("S/4", .25), ("S/6", 1d / 6), ("S/8", .125),
	};

	/// <summary>
	/// Replaces only the selected type's Ties value, keeping the caller's rebuild choice.
	/// </summary>
	void SlabTie(SbTie next, bool rebuild = false) => SetType(Sel with { Ties = next }, rebuild);

	/// <summary>
	/// Keeps TopMesh in step with the top layers: true when the short or long top layer is on,
	/// false when both are off.
	/// </summary>
	internal static SbType WithTopMesh(SbType x) => x with { TopMesh = x.TopShort.On || x.TopLong.On };
}
