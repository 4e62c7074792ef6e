/*
 * Builds a small floating WPF panel that collects a prefix, a starting number, a suffix and a
 * selected-or-all scope, and leaves the numbering itself to the caller through events. Every text
 * edit or scope check raises Changed so the caller can push a preview back through SetExample and
 * SetStatus. The button raises Run, and Closed is raised while the window is closing. The entered
 * values are kept in static fields, so a new panel reopens with the last values typed.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using WpfColor = System.Windows.Media.Color;
using Obtalix.Ui.Theme;
using DBrushes = System.Windows.Media.Brushes;

namespace Obtalix.Ui;
// Mini-panel: prefix + starting number + suffix + scope + live example + run button.
public sealed class SheetNumberingMini {
	/// <summary>
	/// Static, so these are shared by every instance. They are read by the constructor and written
	/// back only in the Closing handler.
	/// </summary>
	static string _prefix = "A-", _start = "101", _suffix = ""; static bool _onlySelected = true;   // retained between openings
	readonly Window _window;
	readonly TextBox _prefixBox, _startBox, _suffixBox;
	readonly RadioButton _selected, _all;
	readonly TextBlock _example, _status;
	readonly Button _run;
	/// <summary>
	/// Set from the Closed event. Activate and Close check it because WPF cannot show or close a
	/// window that has already closed.
	/// </summary>
	bool _closed;
	public SheetNumberingMini(IntPtr owner) {
		_prefixBox = BarKit.Field(_prefix, 150); _startBox = BarKit.Field(_start, 150); _suffixBox = BarKit.Field(_suffix, 150);
		// Both buttons share one group name, so checking one unchecks the other. That is why
		// OnlySelected reads only _selected.
		_selected = new RadioButton { GroupName = "kh-sheets", VerticalContentAlignment = VerticalAlignment.Center };
		_all = new RadioButton { GroupName = "kh-sheets", VerticalContentAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 4, 0, 0) };
		_example = new TextBlock { FontSize = 12, TextWrapping = TextWrapping.Wrap };
		_status = new TextBlock { FontSize = 11.5, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
		_run = Theme.Kit.Primary("Run Number");
		_window = BarKit.Floating("Auto Numbering", 300, 300, owner);
		_window.SizeToContent = SizeToContent.Height;

		var root = new StackPanel { Width = 250 };
		var head = new DockPanel { Margin = new Thickness(0, 0, 0, 8) };
		var close = GlassWindow.CloseButton("ปิด", 26); close.Click += (_, _) => _window.Close();
		DockPanel.SetDock(close, Dock.Right); head.Children.Add(close);
		var titleStack = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
		titleStack.Children.Add(new Image { Source = new DrawingImage(RibbonIcons.Draw("SheetNumbering")), Width = 18, Height = 18, Margin = new Thickness(0, 0, 6, 0) });
		titleStack.Children.Add(new TextBlock { Text = "Auto Numbering", FontWeight = FontWeights.SemiBold, FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center });
		head.Children.Add(titleStack);
		root.Children.Add(head);

		// The label is docked left at a fixed width of 92, and the field fills the rest because a
		// DockPanel stretches its last child.
		UIElement Row(string label, UIElement field) {
			var r = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
			var l = new TextBlock { Text = label, Width = 92, VerticalAlignment = VerticalAlignment.Center, Foreground = Theme.Kit.Brush("Mute"), FontSize = 12.5 };
			DockPanel.SetDock(l, Dock.Left); r.Children.Add(l); r.Children.Add(field); return r;
		}
		_startBox.ToolTip = "หลักตามที่พิมพ์: 001 → 001, 002 … · 101 → 101, 102 …";
		root.Children.Add(Row("Prefix", _prefixBox));
		root.Children.Add(Row("Start Sheet No.", _startBox));
		root.Children.Add(Row("Suffix", _suffixBox));
		_selected.IsChecked = _onlySelected; _all.IsChecked = !_onlySelected;
		var scope = new StackPanel { Margin = new Thickness(0, 4, 0, 6) }; scope.Children.Add(_selected); scope.Children.Add(_all);
		root.Children.Add(scope);
		root.Children.Add(new Border { Background = new SolidColorBrush(WpfColor.FromRgb(238, 244, 251)), CornerRadius = new CornerRadius(6), Padding = new Thickness(8, 5, 8, 5), Child = _example });
		root.Children.Add(_status);
		_run.HorizontalAlignment = System.Windows.HorizontalAlignment.Right; _run.Margin = new Thickness(0, 8, 0, 0);
		_run.Click += (_, _) => Run?.Invoke();
		root.Children.Add(_run);

		// Changed carries no arguments, so handlers read the properties. Subscribing to Checked
		// alone is enough, because in a group each change checks exactly one button.
		foreach (var t in new[] { _prefixBox, _startBox, _suffixBox }) t.TextChanged += (_, _) => Changed?.Invoke();
		_selected.Checked += (_, _) => Changed?.Invoke(); _all.Checked += (_, _) => Changed?.Invoke();
		_window.Content = BarKit.Panel(root, _window);
		// Closing comes before Closed, so the properties still read the live controls. Closed
		// subscribers run here, before _closed becomes true.
		_window.Closing += (_, _) => { _prefix = Prefix; _start = Start; _suffix = Suffix; _onlySelected = OnlySelected; Closed?.Invoke(); };
		_window.Closed += (_, _) => _closed = true;
		Shown.Track(_window);
		// Shows "(0)" counts until the caller supplies real ones.
		SetCounts(0, 0);
	}
	public Window Window => _window;
	public bool IsClosed => _closed;
	public string Prefix => _prefixBox.Text;
	/// <summary>
	/// Only Start is trimmed. For example, " 101 " gives "101", but spaces in Prefix or Suffix are
	/// kept.
	/// </summary>
	public string Start => _startBox.Text.Trim();
	public string Suffix => _suffixBox.Text;
	/// <summary>
	/// IsChecked is a nullable bool, and == true counts null as false.
	/// </summary>
	public bool OnlySelected { get { return _selected.IsChecked == true; } }
	public event Action Changed, Run, Closed;
	public void Show(System.Windows.Rect? workspacePixels, IntPtr owner) {
		// This is a first guess made before ActualWidth and ActualHeight are known. Show and
		// UpdateLayout then measure the window, so the final placement can use its real size.
		_window.Left = System.Windows.SystemParameters.WorkArea.Right - 340; _window.Top = System.Windows.SystemParameters.WorkArea.Bottom - 380;
		_window.Show(); _window.UpdateLayout();
		// Without a workspace rectangle, the window sits 16 units inside the work area's
		// bottom-right corner. For example, if the right edge is 1920 and the width is 300, Left
		// becomes 1604.
		if (workspacePixels is { } ws) BarKit.BottomRightOf(_window, ws, owner);
		else { _window.Left = System.Windows.SystemParameters.WorkArea.Right - _window.ActualWidth - 16; _window.Top = System.Windows.SystemParameters.WorkArea.Bottom - _window.ActualHeight - 16; }
	}
	public void Activate() { if (_closed) return; _window.Show(); _window.Activate(); }
	public void Close() { if (!_closed) _window.Close(); }
	public void SetCounts(int selected, int all) { _selected.Content = "Only Selected Sheet  (" + selected + ")"; _all.Content = "All Sheet  (" + all + ")"; }
	public void SetExample(string text) => _example.Text = text;
	public void SetStatus(string text, bool problem = false) { _status.Text = text; _status.Foreground = problem ? Theme.Kit.Brush("DangerText") : Theme.Kit.Brush("Mute"); }
	/// <summary>
	/// Only the run button is disabled, and the fields stay editable.
	/// </summary>
	public void SetBusy(bool busy) => _run.IsEnabled = !busy;
}
