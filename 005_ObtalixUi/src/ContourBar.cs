using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Obtalix.Core.Contour;
using Obtalix.Ui.Theme;
using static Obtalix.Ui.Theme.Kit;
using static Obtalix.Ui.BarKit;

namespace Obtalix.Ui;

/// <summary>
/// The contour command's floating panel: which toposolid types to do, the interval, and when to run.
/// Floats beside Revit; the way out is the ✕ button.
/// </summary>
public sealed class ContourBar
{
	private readonly Window _window;
	private readonly TextBox _minor, _major;
	private readonly ComboBox _scale;
	private readonly CheckBox _showInView;
	private readonly TextBlock _regions;
	private readonly StackPanel _chips;
	private readonly TextBlock _status;
	/// <summary>
	/// _create follows both _ready and the busy state, while the other buttons follow busy only.
	/// </summary>
	private readonly Button _pick, _outside, _labels, _labelsMany, _create;
	private readonly PickButtons _pickButtons;
	private int _ready;   // picked slopes that still have a side left to apply to
	private bool _closing, _closed;

	public ContourBar(ContourSettings settings, bool showInView, int scale, nint owner)
	{
		_showInView = Check("เปิดเส้นชั้นในวิวนี้ ถ้าถูกซ่อนไว้");
		_regions = new TextBlock
		{
			FontSize = 12,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(6, 0, 8, 0),
		};
		_chips = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
		_status = new TextBlock
		{
			FontSize = 12,
			VerticalAlignment = VerticalAlignment.Center,
			TextTrimming = TextTrimming.CharacterEllipsis,
			TextAlignment = TextAlignment.Right,
			Margin = new Thickness(8, 0, 8, 0),
		};
		_pickButtons = new PickButtons();
		_window = Floating("Contour", 1180, 150, owner);
		BottomCentre(_window);

		// Header: [icon] Contour · คำอธิบาย | [เลือกผิวดิน][chips] … [pick buttons][สร้าง][⚙][ปิด]
		var icon = new Image
		{
			Source = RibbonIcons.Bitmap("Contour", 32),
			Width = 30,
			Height = 30,
			Margin = new Thickness(0, 0, 8, 0),
			VerticalAlignment = VerticalAlignment.Center,
		};
		var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 4, 0) };
		text.Children.Add(new TextBlock { Text = "Contour", FontSize = 13.5, FontWeight = FontWeights.Medium });
		text.Children.Add(new TextBlock { Text = "เส้นชั้นความสูง", FontSize = 11, Foreground = Arctic.Brush("Muted") });
		_pick = Small(GlassWindow.SecondaryButton("เลือกผิวดิน"));
		_pick.ToolTip = "คลิก Toposolid ที่จะทำเส้นชั้น (เลือกได้หลายก้อน) แล้วกด Finish ของ Revit · Toposurface ต้องแปลงเป็น Toposolid ก่อน";
		_pick.Click += (_, _) => Pick?.Invoke();
		_create = GlassWindow.PrimaryButton("สร้าง");
		// Enter must not trigger Create, because Create changes Toposolid Types for every solid
		// that uses them.
		_create.IsDefault = false;	// Enter must not silently press Update
		_create.Margin = new Thickness(0, 0, 8, 0);		// the gear keeps a small gap, so Update sits closer to it
		_create.ToolTip = "ตั้งเส้นชั้นของ Revit ใน Toposolid Type ที่เลือก — ทุกก้อนที่ใช้ Type นั้นเปลี่ยนตาม · Ctrl+Z ย้อนได้";
		_create.Click += (_, _) => Create?.Invoke();
		var gear = GlassWindow.SecondaryButton("⚙", isCancel: false);
		gear.MinWidth = 0;
		gear.Width = 38;
		gear.Padding = new Thickness(0);
		gear.ToolTip = "การแสดงเส้นชั้นในวิว";
		System.Windows.Automation.AutomationProperties.SetName(gear, "ตั้งค่า");
		var popup = SettingsPopup(gear);
		// StaysOpen is false, so a click outside closes the popup. The button only needs to open
		// it.
		gear.Click += (_, _) => popup.IsOpen = true;
		var close = GlassWindow.CloseButton("ปิด", 30);
		close.Margin = new Thickness(8, 0, 0, 0);
		// Goes through the window's normal close, so the Closing handler raises Closed exactly as
		// it would from any other close.
		close.Click += (_, _) => _window.Close();
		var header = new DockPanel();
		var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		_pickButtons.Finish += () => FinishPick?.Invoke();
		_pickButtons.Cancel += () => CancelPick?.Invoke();
		_pickButtons.Element.Margin = new Thickness(0, 0, 8, 0);
		actions.Children.Add(_pickButtons.Element);
		actions.Children.Add(_create);
		actions.Children.Add(gear);
		actions.Children.Add(close);
		DockPanel.SetDock(actions, Dock.Right);
		header.Children.Add(actions);
		var identity = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		identity.Children.Add(icon);
		identity.Children.Add(text);
		identity.Children.Add(Divider());
		identity.Children.Add(_pick);
		identity.Children.Add(_chips);
		DockPanel.SetDock(identity, Dock.Left);
		header.Children.Add(identity);
		// Added last so the DockPanel gives the status the remaining middle space, where long text
		// is trimmed with an ellipsis.
		header.Children.Add(_status);

		// Settings: เส้นรอง [ม.] | เส้นหลัก [ม.] | มาตราส่วน — (นอกสำรวจ ▾)(ป้าย)(ป้ายหลายเส้น)
		var (minorRow, minor) = Kit.Number(settings.Minor, "ม.", 84);
		_minor = minor;
		_minor.ToolTip = "ระยะเส้นรอง (ม.) — เส้นบาง";
		var (majorRow, major) = Kit.Number(settings.Major, "ม.", 84);
		_major = major;
		_major.ToolTip = "ระยะเส้นหลัก (ม.) — เส้นหนา · ปัดเป็นจำนวนเท่าของเส้นรอง";
		// MinBy picks the first of the nearest values on a tie. A view at 1:1125 sits 125 away
		// from both 1000 and 1250, so it opens on 1:1000.
		var preferred = Scales.MinBy(s => Math.Abs(s - scale));    // start on the active view's scale
		// The items are "1:" plus each value in Scales order, so SelectedIndex lines up with
		// Scales. Scale depends on that order staying the same.
		_scale = Kit.Dropdown(Scales.Select(s => $"1:{s}").ToList(), $"1:{preferred}", 100);
		_scale.ToolTip = "มาตราส่วนของวิว — กดสร้างแล้ววิวนี้เปลี่ยนเป็นสเกลนี้ (ลายเส้นประและความหนาเส้นตามสเกล)";
		// นอกสำรวจ ▾ — Masking Filled Regions per category. Clicking creates one boundary; click more kinds for more boundaries.
		_outside = Small(GlassWindow.SecondaryButton("นอกสำรวจ ▾"));
		_outside.ToolTip = "วาดขอบเขตพื้นที่นอกสำรวจ (แหล่งน้ำ · อาคาร · อื่น ๆ) ด้วย Filled Region แบบบัง (Masking) — เส้นชั้นใต้ขอบเขตถูกบังในแปลนนี้";
		var outsideMenu = OutsideMenu(_outside);
		_outside.Click += (_, _) => outsideMenu.IsOpen = true;
		_labels = Small(GlassWindow.SecondaryButton("ป้าย Single"));
		_labels.ToolTip = "คลิกบนเส้นชั้นทีละเส้น — เลขระดับขึ้นตรงจุดที่คลิก หมุนตามแนวเส้น (เป็นข้อความ ไม่ขยับตามผิวดิน) · Esc หรือ ✗ Cancel = จบ";
		_labels.Click += (_, _) => LabelSingle?.Invoke();
		_labelsMany = Small(GlassWindow.SecondaryButton("ป้าย Multiple"));
		_labelsMany.Margin = new Thickness(6, 0, 0, 0);
		_labelsMany.ToolTip = "Label Contours ของ Revit — ลากเส้นตัดผ่านเส้นชั้นหลายเส้น ป้ายขึ้นทุกจุดที่ตัด";
		_labelsMany.Click += (_, _) => LabelContours?.Invoke();
		// One row: เส้นรอง | เส้นหลัก | มาตราส่วน | (นอกสำรวจ) (ป้าย) (ป้าย หลายเส้น), groups separated by dividers.
		var settings_row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
		settings_row.Children.Add(Muted("เส้นรอง"));
		settings_row.Children.Add(minorRow);
		settings_row.Children.Add(Muted("  เส้นหลัก"));
		settings_row.Children.Add(majorRow);
		settings_row.Children.Add(Divider());		// divider between group 1 and group 2
		settings_row.Children.Add(Muted("มาตราส่วน"));
		settings_row.Children.Add(_scale);			// scale at the right of group 2
		settings_row.Children.Add(Divider());		// divider between group 2 and group 3
		settings_row.Children.Add(_outside);		// group 3: outside-survey regions, then labels
		settings_row.Children.Add(_regions);		// the Region count, right next to นอกสำรวจ
		settings_row.Children.Add(_labels);
		settings_row.Children.Add(_labelsMany);

		// Set after the check box is built and before the window is shown, so the popup opens on
		// the caller's current value.
		_showInView.IsChecked = showInView;

		var panel = new StackPanel();
		panel.Children.Add(header);
		panel.Children.Add(settings_row);
		_window.Content = BarKit.Panel(panel, _window);
		// Raised once, when the user dismisses the bar; IsClosed stops later work.
		_window.Closing += (_, _) => { if (_closing) return; _closing = true; Closed?.Invoke(); };
		// _closed is set only after the window is really gone. Show, Activate and Close all check
		// it, because a closed WPF Window cannot be shown again.
		_window.Closed += (_, _) => _closed = true;
		Shown.Track(_window);
		// Starts with the empty-state text in the chips, _ready at 0 and Create disabled. The
		// Region count starts hidden.
		SetPicked([]);
		SetRegions(0);
	}

	/// <summary>Raised once, when the bar is closed, so the add-in can unhook.</summary>
	public event Action? Closed;
	public bool IsClosed => _closed;

	/// <summary>Clicked the button that asks Revit for a pick.</summary>
	public event Action? Pick;
	/// <summary>Clicked ✓ Finish — confirm the current Revit pick.</summary>
	public event Action? FinishPick;
	/// <summary>Clicked ✗ Cancel.</summary>
	public event Action? CancelPick;
	/// <summary>Clicked สร้าง.</summary>
	public event Action? Create;
	/// <summary>Clicked the ป้าย Multiple pill — Revit's Label Contours.</summary>
	public event Action? LabelContours;
	/// <summary>Clicked the ป้าย (Single) pill — enter the click-to-label session.</summary>
	public event Action? LabelSingle;
	/// <summary>Clicked นอกสำรวจ ▾ → one boundary (water/building/other). Fires once per click — pick more kinds for more boundaries.</summary>
	public event Action<int>? DrawOutside;
	/// <summary>Whether contours are turned on in the view being worked on.</summary>
	public bool ShowInView => _showInView.IsChecked == true;
	/// <summary>The map scale picked in the dropdown.</summary>
	public int Scale => Scales[Math.Max(0, _scale.SelectedIndex)];
	/// <summary>
	/// Unparsable text falls back to 0.25 m minor and 1 m major, and the pair then goes through
	/// Normalised. Number reads with the invariant culture, so "0,5" fails to parse and yields the
	/// fallback instead of 5.
	/// </summary>
	public ContourSettings Settings => new ContourSettings(Number(_minor.Text, 0.25), Number(_major.Text, 1)).Normalised();

	public void Show() { if (!_closed) _window.Show(); }
	/// <summary>Brings the bar forward once a window it asked for has closed.</summary>
	public void Activate() { if (!_closed) _window.Activate(); }
	public void Close() { if (!_closed) _window.Close(); }

	/// <summary>Shows the pick-state buttons while picking and hides them otherwise.</summary>
	public void SetPicking(bool picking, bool canFinish = true) => _pickButtons.Show(picking, canFinish);
	/// <summary>Freeze the action buttons while the command runs.</summary>
	public void SetBusy(bool busy)
	{
		_pick.IsEnabled = !busy;
		_outside.IsEnabled = !busy;
		_labels.IsEnabled = !busy;
		_labelsMany.IsEnabled = !busy;
		// Create stays off after busy ends unless something was picked, so SetBusy(false) does not
		// re-enable an action that has nothing to apply to.
		_create.IsEnabled = !busy && _ready > 0;
	}

	/// <summary>Lists every type the pick found, and how many were applied to already.</summary>
	public void SetPicked(IReadOnlyList<(string Pad, int Count, bool New)> types)
	{
		// _ready is the total Count over all types, not the number of types. A list whose counts
		// are all zero leaves Create disabled even though chips are shown.
		_ready = types.Sum(t => t.Count);
		_chips.Children.Clear();
		if (types.Count == 0)
			_chips.Children.Add(new TextBlock
			{
				Text = "ยังไม่ได้เลือก",
				FontSize = 12,
				Foreground = Arctic.Brush("Muted"),
				VerticalAlignment = VerticalAlignment.Center,
			});
		foreach (var (pad, count, isNew) in types)
		{
			var chip = new Border
			{
				CornerRadius = new CornerRadius(4),
				Background = new System.Windows.Media.SolidColorBrush(isNew ? BlueTint : BrownTint),
				Padding = new Thickness(8, 3, 8, 3),
				Margin = new Thickness(0, 0, 6, 0),
				VerticalAlignment = VerticalAlignment.Center,	// a Border has no VerticalContentAlignment (that's a Control's)
				ToolTip = isNew ? "ผิวดินใหม่ — เส้นทึบฟ้า" : "ผิวดินเดิม — เส้นประน้ำตาล",
				Child = new TextBlock
				{
					Text = $"{pad} · {count}",
					FontSize = 12,
					Foreground = new System.Windows.Media.SolidColorBrush(isNew ? Blue : Brown),
				},
			};
			_chips.Children.Add(chip);
		}
		// Calls SetBusy's rule without the busy half. If SetPicked runs while busy, Create can be
		// enabled until the next SetBusy call.
		_create.IsEnabled = _ready > 0;
	}

	/// <summary>Region count for the picked types, shown next to the นอกสำรวจ button.</summary>
	public void SetRegions(int count)
	{
		// Zero shows nothing, so the label takes no space next to นอกสำรวจ until at least one
		// region exists.
		_regions.Text = count == 0 ? "" : $"{count} Region";
		_regions.Foreground = Arctic.Brush("Accent");
	}

	/// <summary>Result summary, or a problem in red.</summary>
	public void SetStatus(string text, bool problem = false)
	{
		_status.Text = text;
		_status.ToolTip = text;
		_status.Foreground = Arctic.Brush(problem ? "Danger" : "Muted");
	}

	/// <summary>นอกสำรวจ ▾ — Masking category picker (Water · Building · Other); each item draws one boundary.</summary>
	private Popup OutsideMenu(Button target)
	{
		var panel = new StackPanel { Margin = new Thickness(8), Width = 190 };
		var popup = new Popup
		{
			PlacementTarget = target,
			Placement = PlacementMode.Top,
			StaysOpen = false,
			AllowsTransparency = true,
		};
		popup.Child = new Border
		{
			Background = Arctic.Brush("Glass"),
			BorderBrush = Arctic.Brush("Hairline"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Child = panel,
		};
		// The kind numbers 0, 1 and 2 are what DrawOutside passes on. Handlers map them back to a
		// category, so the numbers must stay stable if the labels are reworded.
		var items = new[] { (0, "แหล่งน้ำ"), (1, "พื้นที่อาคาร"), (2, "นอกสำรวจ อื่น ๆ") };
		foreach (var (kind, label) in items)
		{
			var item = GlassWindow.SecondaryButton(label);
			item.HorizontalAlignment = HorizontalAlignment.Stretch;
			item.Margin = new Thickness(0, 2, 0, 2);
			item.Click += (_, _) =>
			{
				// The popup is shut before the event fires, so a pick session started by the
				// handler does not run with the menu still open over the view.
				popup.IsOpen = false;
				DrawOutside?.Invoke(kind);
			};
			panel.Children.Add(item);
		}
		return popup;
	}

	/// <summary>The ⚙ popup: the view toggle and a note on where contour styles live.</summary>
	private Popup SettingsPopup(Button target)
	{
		var panel = new StackPanel { Margin = new Thickness(14), Width = 300 };
		// _showInView is made in the constructor and only parented here. A WPF element can have
		// one parent, so it must not also be added to a row.
		panel.Children.Add(_showInView);
		panel.Children.Add(new TextBlock
		{
			Text = "เส้นชั้นเป็นของ Toposolid Type — "
				+ "ช่วงระดับตั้งเองจากผิวดินทุกก้อนของ Type · "
				+ "สีและเส้นประอยู่ใน Object Styles › Toposolid (Contour …)",
			FontSize = 11,
			Foreground = Arctic.Brush("Muted"),
			TextWrapping = TextWrapping.Wrap,
			Margin = new Thickness(0, 8, 0, 0),
		});
		var popup = new Popup
		{
			PlacementTarget = target,
			Placement = PlacementMode.Top,
			StaysOpen = false,
			AllowsTransparency = true,
		};
		popup.Child = new Border
		{
			Background = Arctic.Brush("Glass"),
			BorderBrush = Arctic.Brush("Hairline"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(10),
			Child = panel,
		};
		return popup;
	}

	/// <summary>Grey label before a number box.</summary>
	private static TextBlock Muted(string text) => new TextBlock
	{
		Text = text,
		FontSize = 12,
		Foreground = Arctic.Brush("Muted"),
		VerticalAlignment = VerticalAlignment.Center,
		Margin = new Thickness(0, 0, 6, 0),
	};

	/// <summary>Slim the run buttons down so the first row fits one line.</summary>
	private static Button Small(Button button)
	{
		// MinWidth is cleared, otherwise the theme's minimum would win over the tighter padding.
		button.MinWidth = 0;
		button.Padding = new Thickness(12, 0, 12, 0);
		return button;
	}

	/// <summary>
	/// Parses with the invariant culture so a decimal point always means the same thing whatever
	/// the Windows locale. Empty or non-numeric text returns the fallback instead of throwing.
	/// </summary>
	private static double Number(string text, double fallback) => double.TryParse(text,
		System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
		? value : fallback;

	/// <summary>Technical-drawing palette that would not pass in a dark theme.</summary>
	private static readonly Color Brown = Color.FromRgb(94, 68, 40);
	private static readonly Color BrownTint = Color.FromRgb(241, 231, 218);
	private static readonly Color Blue = Color.FromRgb(23, 79, 140);
	private static readonly Color BlueTint = Color.FromRgb(225, 237, 250);

	/// <summary>Map scales; the bar opens on the one closest to the active view.</summary>
	public static IReadOnlyList<int> Scales { get; } = [ 100, 250, 500, 1000, 1250, 1500, 2000, 2500 ];
}
