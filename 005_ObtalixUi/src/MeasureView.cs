using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// One toggle in the drawing toolbar: an icon with its word, side by side when compact and stacked otherwise.
public sealed class ToolButton
{
	readonly TextBlock _label;

	public ToolButton(ImageSource icon, string label, string name, bool compact = false)
	{
		_label = new TextBlock
		{
			Text = label,
			FontSize = compact ? 12.5 : 11.5,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Margin = compact ? new Thickness(6, 0, 0, 0) : new Thickness(0, 2, 0, 0)
		};
		// the picture, then its own word: beside it when compact, under it otherwise
		var content = new StackPanel
		{
			Orientation = compact ? Orientation.Horizontal : Orientation.Vertical,
			HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Center,
			Children =
			{
				new Image { Source = icon, Width = compact ? 18 : 24, Height = compact ? 18 : 24 },
				_label
			}
		};
		Button = GlassWindow.SecondaryButton("", isCancel: false);
		Button.Content = content;
		Button.MinWidth = 0;
		// Compact: a short, wide button. Otherwise: a tile sized for the stacked icon and word.
		if (compact)
		{
			Button.Height = 30;
			Button.Padding = new Thickness(10, 0, 12, 0);
		}
		else
		{
			// A fixed 60 by 58 tile keeps stacked buttons aligned, whatever the word length.
			Button.Width = 60;
			Button.Height = 58;
			Button.Padding = new Thickness(0);
		}
		Button.Margin = new Thickness(3, 0, 0, 0);
		Button.ToolTip = name;
		AutomationProperties.SetName(Button, name);
	}

	public Button Button { get; }

	/// <summary>
	/// The tooltip and the screen-reader name are updated together with the label, so the three
	/// never disagree.
	/// </summary>
	public void SetText(string label, string name)
	{
		_label.Text = label;
		Button.ToolTip = name;
		AutomationProperties.SetName(Button, name);
	}

	/// The pressed state reads by tint, border and weight.
	public void SetOn(bool on)
	{
		// The on state changes background, border colour, border width and label weight together,
		// so it reads without colour alone.
		Button.Background = Arctic.Brush(on ? "SoftStrong" : "Field");
		Button.BorderBrush = Arctic.Brush(on ? "Accent" : "Hairline");
		Button.BorderThickness = new Thickness(on ? 1.5 : 1);
		_label.Foreground = Arctic.Brush(on ? "Accent" : "Text");
		_label.FontWeight = on ? FontWeights.Medium : FontWeights.Normal;
	}
}

/// The reference photo's tools: how see-through it is, and hiding it for now.
public sealed class PictureTools
{
	readonly Slider _see;
	readonly TextBlock _seeText;
	readonly Button _eye;
	bool _hiddenForNow;
	bool _setting;

	public PictureTools()
	{
		// The slider only stops at multiples of 10 from 0 to 90, and a value outside that range is
		// coerced into it.
		_see = new Slider { Minimum = 0, Maximum = 90, Width = 110, VerticalAlignment = VerticalAlignment.Center, IsSnapToTickEnabled = true, TickFrequency = 10 };
		_seeText = new TextBlock { FontSize = 11.5, Width = 34, VerticalAlignment = VerticalAlignment.Center, TextAlignment = TextAlignment.Center };
		Panel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) };
		_eye = BarKit.IconButton(BarKit.EyeIcon, "ซ่อนภาพอ้างอิงชั่วคราว");
		// This only asks for the opposite of the last state given to Set. The icon and
		// _hiddenForNow change only when Set is called again.
		_eye.Click += (_, _) => HideForNow?.Invoke(!_hiddenForNow);

		_see.ValueChanged += (_, _) =>
		{
			_seeText.Text = $"{_see.Value:0}%";
			// setting the value is not a drag: loading the tools must not write the photo back out as it was read
			if (!_setting && !(_see.IsMouseCaptureWithin && System.Windows.Input.Mouse.Captured is System.Windows.Controls.Primitives.Thumb)) Transparency?.Invoke((int)_see.Value);
		};
		// A drag reports once, when it ends, with the final snapped value.
		_see.AddHandler(System.Windows.Controls.Primitives.Thumb.DragCompletedEvent, new System.Windows.Controls.Primitives.DragCompletedEventHandler((_, _) => Transparency?.Invoke((int)_see.Value)));
		AutomationProperties.SetName(_see, "ความโปร่งของภาพอ้างอิง");
		_see.ToolTip = "ความโปร่งของภาพอ้างอิง — ลากไปขวา = จางลง";

		Panel.Children.Add(new TextBlock { Text = "ภาพโปร่ง", FontSize = 11.5, Foreground = Arctic.Brush("Muted"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0) });
		Panel.Children.Add(_see);
		Panel.Children.Add(_seeText);
		Panel.Children.Add(_eye);
		// The panel stays hidden until Set reports a photo.
		Panel.Visibility = Visibility.Collapsed;
	}

	public StackPanel Panel { get; }
	/// <summary>
	/// Exposes only the two interactive parts, leaving out the labels.
	/// </summary>
	public IEnumerable<UIElement> Actions => [_see, _eye];
	public event Action<int>? Transparency;
	public event Action<bool>? HideForNow;

	public void Set(bool has, int transparency, bool hiddenForNow)
	{
		_hiddenForNow = hiddenForNow;
		Panel.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
		// The guard flag stays up while Value changes, so loading the state does not echo back
		// through Transparency.
		_setting = true;
		_see.Value = transparency;
		_setting = false;
		// ValueChanged does not fire when the value is already equal, so the text is written here
		// directly.
		_seeText.Text = $"{transparency}%";
		_eye.Content = Icons.Shape(hiddenForNow ? BarKit.EyeOffIcon : BarKit.EyeIcon, 17, Arctic.Brush(hiddenForNow ? "Accent" : "Text"), 1.6);
		_eye.ToolTip = hiddenForNow ? "แสดงภาพอ้างอิงกลับ" : "ซ่อนภาพอ้างอิงชั่วคราว (ไม่บันทึกลงไฟล์)";
	}
}
