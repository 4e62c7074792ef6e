using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// The floating bar's little family, named once instead of re-typed per bar. Every bar is a glassy chip.
public static class BarKit
{
	// icon path data, shared by the tool toggles and the strips' buttons
	public const string ImageIcon = "M3 5h18v14H3z M3 16l5-5 4 4 3-3 6 6 M16 7.5a1.5 1.5 0 1 0 .01 0z";
	public const string UndoIcon = "M9 7L4 12l5 5 M4 12h11a5 5 0 0 1 0 10h-3";
	public const string EyeIcon = "M2 12s3.5-7 10-7 10 7 10 7-3.5 7-10 7S2 12 2 12z M12 9a3 3 0 1 0 .01 0z";
	public const string EyeOffIcon = "M3 3l18 18 M10.6 5.1A10 10 0 0 1 12 5c6.5 0 10 7 10 7a17 17 0 0 1-3.2 4.2 M6.6 6.6C3.8 8.4 2 12 2 12s3.5 7 10 7a9.6 9.6 0 0 0 5.4-1.6 M9.9 9.9a3 3 0 0 0 4.2 4.2";
	public const string ListIcon = "M8 6h13 M8 12h13 M8 18h13 M3.5 6h.01 M3.5 12h.01 M3.5 18h.01";
	public const string PencilIcon = "M4 20h4L19 9l-4-4L4 16z M13.5 6.5l4 4";
	public const string TrashIcon = "M4 7h16 M9 7V4h6v3 M6 7l1 13h10l1-13 M10 11v6 M14 11v6";

	/// The display scale of a window, for turning its pixel positions into layout units.
	[DllImport("user32.dll")] static extern uint GetDpiForWindow(nint window);

	/// The chrome we never want: no native frame, see-through corners for the drop shadow, no taskbar row, and owned by whatever opened it so it can't slip behind.
	public static Window Floating(string title, double width, double height, nint owner)
	{
		var w = new Window
		{
			Title = title,
			Width = width,
			Height = height,
			WindowStyle = WindowStyle.None,
			AllowsTransparency = true,
			Background = Brushes.Transparent,
			ResizeMode = ResizeMode.NoResize,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.Manual
		};
		Arctic.Apply(w);
		// A zero handle means no owner. The owner handle is set before the window is shown, so the
		// bar stays above that window.
		if (owner != 0)
			new WindowInteropHelper(w) { Owner = owner };
		return w;
	}

	/// Bottom centre of the working area, clear of the dock and taskbar.
	public static void BottomCentre(Window window)
	{
		window.Left = SystemParameters.WorkArea.Left + (SystemParameters.WorkArea.Width - window.Width) / 2;
		// This leaves a 40-unit gap above the bottom of the working area.
		window.Top = SystemParameters.WorkArea.Bottom - window.Height - 40;
	}

	/// Grow in place: hold the bottom edge anchored to where the window is, instead of growing downward.
	public static void HugHeight(Window window)
	{
		// Height follows the content, which is what makes the handler below fire as the content
		// changes.
		window.SizeToContent = SizeToContent.Height;
		window.SizeChanged += (_, e) =>
		{
			// The first layout reports a previous height of 0; skipping it keeps the initial
			// placement from being shifted by the whole height. After that, growing from 100 to
			// 140 moves Top up by 40, so the bottom edge stays put.
			if (e.HeightChanged && e.PreviousSize.Height > 0)
				window.Top += e.PreviousSize.Height - e.NewSize.Height;
		};
	}

	public static void RightSide(Window window)
	{
		// Keeps 24 units from the right edge of the working area and 140 units below its top.
		window.Left = SystemParameters.WorkArea.Right - window.Width - 24;
		window.Top = SystemParameters.WorkArea.Top + 140;
	}

	// where the toggles bar pins itself: over the top-right of the photo being edited, scaled by the owner window's display scale
	public static void TopRightOf(Window window, Rect areaPixels, nint owner)
	{
		// GetDpiForWindow gives 0 for a handle it cannot read, so a missing owner or a zero DPI
		// both fall back to a scale of 1. For example, 144 DPI gives 1.5, and a photo edge at
		// pixel 1500 lands at 1000 layout units.
		double scale = owner != 0 && GetDpiForWindow(owner) is var dpi and > 0 ? dpi / 96.0 : 1;
		const double inset = 14;
		const double overlap = 8;
		// The panel carries a 14-unit transparent margin around its glass, so adding the inset
		// puts the glass edge on the photo's edge, and taking off the overlap pulls it 8 units
		// back over the photo. With right = 1000 and width = 300, Left = 1000 - 300 + 14 - 8 =
		// 706.
		window.Left = areaPixels.Right / scale - window.Width + inset - overlap;
		// The same inset and overlap applied vertically: the glass top sits 8 units below the
		// photo's top edge.
		window.Top = areaPixels.Top / scale - inset + overlap;
	}

	// where the strips pin themselves: over the bottom-right of the sheet being guided
	public static void BottomRightOf(Window window, Rect areaPixels, nint owner)
	{
		double scale = owner != 0 && GetDpiForWindow(owner) is var dpi and > 0 ? dpi / 96.0 : 1;
		const double inset = 14;
		const double overlap = 8;
		// This uses ActualWidth and ActualHeight rather than Width and Height, so it also works
		// when the size comes from content. Before the first layout pass both are 0, and the bar
		// would then sit with its corner at the area's corner.
		window.Left = areaPixels.Right / scale - window.ActualWidth + inset - overlap;
		// The bottom edge mirrors the left-edge sum, so the glass overlaps the sheet's
		// bottom-right corner by 8 units each way.
		window.Top = areaPixels.Bottom / scale - window.ActualHeight + inset - overlap;
	}

	/// The glassy plane, with a shadow we choose: transparent corners, tint without a box. Dragging it anywhere off a control moves the window.
	public static Border Panel(UIElement body, Window window)
	{
		var panel = new Border
		{
			Background = Arctic.Brush("Glass"),
			BorderBrush = Arctic.Brush("Hairline"),
			BorderThickness = new Thickness(1),
			CornerRadius = new CornerRadius(14),
			Padding = new Thickness(10, 8, 10, 8),
			Margin = new Thickness(14),
			Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 4, Opacity = 0.25 },
			Child = body
		};
		panel.PreviewMouseLeftButtonDown += (_, e) =>
		{
			// Presses that land on a control, or under a hand cursor, are left to that control so
			// it still gets its click.
			if (e.ButtonState != MouseButtonState.Pressed || OnControl(e.OriginalSource as DependencyObject, panel))
				return;
			// DragMove throws unless the left button is down, which the ButtonState check
			// guarantees. Marking the event handled stops the press from reaching anything
			// beneath.
			e.Handled = true;
			window.DragMove();
		};
		return panel;
	}

	static bool OnControl(DependencyObject? hit, DependencyObject stop)
	{
		// Content elements such as text runs are not Visuals and have no visual parent, so the
		// walk switches to the logical parent for them. The walk stops at the panel, or when it
		// runs out of parents.
		for (var o = hit; o is not null && !ReferenceEquals(o, stop); o = o is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
		{
			// A hand cursor counts as a control, so custom clickable pieces such as RowIcon are
			// never turned into drag handles.
			if (o is ButtonBase or TextBoxBase or ComboBox or Slider or ScrollBar or System.Windows.Controls.Primitives.Thumb or ListBoxItem or PasswordBox
				|| (o is FrameworkElement f && f.Cursor == Cursors.Hand))
				return true;
		}
		return false;
	}

	/// Room around the buttons, not walls around them: the divider stays as the line that ends one job and starts the next.
	public static Border Divider() => new()
	{
		Width = 1,
		Height = 26,
		Background = Arctic.Brush("Hairline"),
		Margin = new Thickness(6, 0, 6, 0)
	};

	/// A square icon button in the secondary style, named for tooltips and screen readers.
	public static Button IconButton(string icon, string name)
	{
		// The empty text is replaced straight away by the icon, so only the secondary styling is
		// kept.
		var button = GlassWindow.SecondaryButton("", isCancel: false);
		button.Content = Icons.Shape(icon, 17, Arctic.Brush("Text"), 1.6);
		// MinWidth is cleared so the 36-unit square is not widened by the style's minimum.
		button.MinWidth = 0;
		button.Width = 36;
		button.Height = 36;
		button.Padding = new Thickness(0);
		button.Margin = new Thickness(3, 0, 0, 0);
		button.ToolTip = name;
		// An icon-only button has no text for screen readers, so the name is set explicitly.
		AutomationProperties.SetName(button, name);
		return button;
	}

	/// An input that fits a bar's height, like every other control in the strip, with its text centred vertically.
	public static TextBox Field(string text, double width) => new()
	{
		Text = text,
		Width = width,
		Height = 28,
		VerticalContentAlignment = VerticalAlignment.Center,
		Padding = new Thickness(6, 0, 6, 0)
	};

	/// A labelled part of a group: the label over the control, so the two stay one object however long the label is in another language.
	public static StackPanel Labelled(string label, UIElement field) => new()
	{
		Margin = new Thickness(0, 0, 8, 0),
		VerticalAlignment = VerticalAlignment.Center,
		Children =
		{
			new TextBlock { Text = label, FontSize = 11, Foreground = Arctic.Brush("Muted"), Margin = new Thickness(1, 0, 0, 2) },
			field
		}
	};

	/// A label beside its control, on one line.
	public static StackPanel Inline(string label, UIElement field) => new()
	{
		Orientation = Orientation.Horizontal,
		Margin = new Thickness(0, 0, 4, 0),
		VerticalAlignment = VerticalAlignment.Center,
		Children =
		{
			new TextBlock { Text = label, FontSize = 12, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) },
			field
		}
	};

	/// A small text button for a floating bar, primary or secondary, optionally in the danger colour.
	public static Button Small(string text, System.Action click, bool primary = false, bool danger = false)
	{
		var button = primary ? GlassWindow.PrimaryButton(text) : GlassWindow.SecondaryButton(text, isCancel: false);
		button.MinWidth = 0;
		button.Height = 30;
		button.Padding = new Thickness(12, 0, 12, 0);
		button.Margin = new Thickness(0, 0, 6, 0);
		// This stops Enter in a bar's field from clicking a primary button.
		button.IsDefault = false;
		if (danger)
			button.Foreground = Arctic.Brush("Danger");
		button.Click += (_, _) => click();
		return button;
	}

	/// A bare button template: a rounded border that takes the button's own background and padding, with the content left and centred.
	public static ControlTemplate ListRow()
	{
		var border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
		// Background and Padding are bound to the button itself, so the setters on RowIcon take
		// effect through this template.
		border.SetBinding(Border.BackgroundProperty, new System.Windows.Data.Binding("Background") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
		border.SetBinding(Border.PaddingProperty, new System.Windows.Data.Binding("Padding") { RelativeSource = System.Windows.Data.RelativeSource.TemplatedParent });
		var content = new FrameworkElementFactory(typeof(ContentPresenter));
		content.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
		content.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
		border.AppendChild(content);
		return new ControlTemplate(typeof(Button)) { VisualTree = border };
	}

	/// A tiny transparent icon button to ride on a listbox row, with a hand cursor over it.
	public static Button RowIcon(string icon, string name, Brush brush)
	{
		var button = new Button
		{
			Content = Icons.Shape(icon, 14, brush, 1.6),
			Template = ListRow(),
			Background = Brushes.Transparent,
			Padding = new Thickness(6),
			MinHeight = 0,
			MinWidth = 0,
			Cursor = Cursors.Hand,
			ToolTip = name
		};
		AutomationProperties.SetName(button, name);
		return button;
	}

	/// A quiet tag for a building block, the per-part admin folded away to one word.
	public static Border Chip(string text, string tone = "Accent") => new()
	{
		CornerRadius = new CornerRadius(4),
		Background = Arctic.Brush(tone == "Success" ? "SuccessSoft" : tone == "Warning" ? "WarningSoft" : "Soft"),
		Padding = new Thickness(6, 1, 6, 1),
		Margin = new Thickness(6, 0, 0, 0),
		VerticalAlignment = VerticalAlignment.Center,
		Child = new TextBlock { Text = text, FontSize = 11, Foreground = Arctic.Brush(tone) }
	};
}
