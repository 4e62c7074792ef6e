/*
 * Builds a borderless popup window that lists a course outline's sections and lessons, with a
 * progress header and a footer button. The constructor builds the whole visual tree once from the
 * outline. Show places the window and activates it. The close button, Escape, losing activation,
 * picking a lesson and the footer button all go through Close. Picking a lesson raises Choose with
 * its link, and the footer button raises OpenFullPage, each after the panel has closed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtalix.Core.Online;
using Brushes = System.Windows.Media.Brushes;

namespace Obtalix.Ui;

public sealed class LessonListPanel
{
	const string LockIcon = "M6 11h12v9H6z M8.5 11V8a3.5 3.5 0 0 1 7 0v3";
	const string PlayIcon = "M12 3a9 9 0 1 0 .01 0z M10 8.5l5.5 3.5-5.5 3.5z";
	const string DoneIcon = "M12 3a9 9 0 1 0 .01 0z M8 12.5l3 3 5.5-6";
	const string OpenIcon = "M12 3a9 9 0 1 0 .01 0z";
	/// <summary>
	/// Set before Window.Close so that a nested Close call returns early, such as the one from the
	/// Deactivated handler while the window is closing.
	/// </summary>
	bool _closing;

	public LessonListPanel(OutlineOf outline, Window owner)
	{
		Window = new Window {
			Title = "เนื้อหาของคอร์ส",
			WindowStyle = WindowStyle.None,
			ResizeMode = ResizeMode.NoResize,
			ShowInTaskbar = false,
			WindowStartupLocation = WindowStartupLocation.Manual,
		};
		if (owner != null)
			Window.Owner = owner;
		Theme.Arctic.Apply(Window);
		Window.Background = Theme.Arctic.Brush("Glass");

		var header = new DockPanel {
			Margin = new Thickness(16, 12, 10, 8),
		};
		var close = new Button {
			Style = Theme.Arctic.Style("Kh.Button.Icon"),
			Content = Theme.Icons.Shape("M6 6l12 12 M18 6L6 18", 15, Theme.Arctic.Brush("Muted")),
			ToolTip = "ปิดรายการ",
			Width = 30, Height = 30,
		};
		close.Click += (_, _) => Close();
		DockPanel.SetDock(close, Dock.Right);
		header.Children.Add(close);
		var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
		names.Children.Add(new TextBlock {
			Text = "เนื้อหาของคอร์ส",
			FontSize = 14.5,
			FontWeight = FontWeights.Medium,
		});
		names.Children.Add(new TextBlock {
			Text = $"ความคืบหน้า {outline.Progress}%",
			FontSize = 11.5,
			Foreground = Theme.Arctic.Brush("Muted"),
		});
		header.Children.Add(names);

		// Two star columns split the bar in proportion to Progress out of 100; for example, 30
		// gives 30* and 70*. Math.Max keeps each weight positive at 0 or 100.
		var bar = new Grid { Height = 4, Margin = new Thickness(16, 0, 16, 10) };
		bar.ColumnDefinitions.Add(new ColumnDefinition {
			Width = new GridLength(Math.Max(outline.Progress, 0.001), GridUnitType.Star),
		});
		bar.ColumnDefinitions.Add(new ColumnDefinition {
			Width = new GridLength(Math.Max(100 - outline.Progress, 0.001), GridUnitType.Star),
		});
		var track = new Border { Background = Theme.Arctic.Brush("Hairline"), CornerRadius = new CornerRadius(2) };
		Grid.SetColumnSpan(track, 2);
		bar.Children.Add(track);
		// No column is set, so this fill sits in column 0 and covers only the progress share,
		// drawn over the full-width track added before it.
		bar.Children.Add(new Border { Background = Theme.Arctic.Brush("Accent"), CornerRadius = new CornerRadius(2) });

		var stack = new StackPanel { Margin = new Thickness(8, 0, 8, 8) };
		FrameworkElement current = null;
		foreach (var section in outline.Sections) {
			// The heading is skipped only when the outline has a single section with an empty
			// title.
			if (outline.Sections.Count > 1 || section.Title.Length > 0)
				stack.Children.Add(new TextBlock {
					Text = section.Title,
					FontSize = 12,
					FontWeight = FontWeights.Medium,
					Foreground = Theme.Arctic.Brush("Muted"),
					TextTrimming = TextTrimming.CharacterEllipsis,
					Margin = new Thickness(8, 8, 8, 4),
				});
			foreach (var lesson in section.Lessons) {
				var row = Row(lesson);
				stack.Children.Add(row);
				// If several lessons are flagged current, the last one wins and is the row
				// scrolled into view on Loaded.
				if (lesson.Current)
					current = row;
			}
		}
		var scroller = new ScrollViewer { Content = stack, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

		var full = Theme.GlassWindow.SecondaryButton("เปิดหน้าบทเรียนเต็ม");
		full.HorizontalAlignment = HorizontalAlignment.Stretch;
		full.ToolTip = "กลับไปหน้าบทเรียนทั้งหน้า — รายการบทเรียนและเอกสารประกอบ";
		// Closes first, so OpenFullPage handlers run after the popup is gone.
		full.Click += (_, _) => {
			Close();
			OpenFullPage?.Invoke();
		};
		var footer = new Border {
			BorderBrush = Theme.Arctic.Brush("Hairline"), BorderThickness = new Thickness(0, 1, 0, 0),
			Padding = new Thickness(12, 10, 12, 12),
			Child = full,
		};

		var body = new DockPanel();
		var head = new StackPanel();
		head.Children.Add(header);
		head.Children.Add(bar);
		DockPanel.SetDock(head, Dock.Top);
		DockPanel.SetDock(footer, Dock.Bottom);
		body.Children.Add(head);
		body.Children.Add(footer);
		// Added last so that, with DockPanel's default last-child fill, the scroller takes the
		// space left between the docked head and footer.
		body.Children.Add(scroller);
		Window.Content = new Border {
			BorderBrush = Theme.Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
			Child = body,
		};

		Window.Loaded += (_, _) => current?.BringIntoView();
		// Clicking outside the popup dismisses it, so the panel acts as a light-dismiss flyout.
		Window.Deactivated += (_, _) => Close();
		Window.KeyDown += (_, e) => {
			if (e.Key == Key.Escape)
				Close();
		};
	}

	public Window Window { get; }
	public event Action<Uri> Choose;
	public event Action OpenFullPage;

	/// <summary>
	/// The rectangle sets both position and size in one step. Activate gives the window focus, so
	/// Deactivated can fire later when focus leaves.
	/// </summary>
	public void Show(WindowRect place)
	{
		Window.Left = place.X;
		Window.Top = place.Y;
		Window.Width = place.Width;
		Window.Height = place.Height;
		Window.Show();
		Window.Activate();
	}

	public void Close()
	{
		if (_closing)
			return;
		_closing = true;
		Window.Close();
	}

	Border Row(OutlineLesson lesson)
	{
		// Colour order is Done, then Current, then the rest. The icon checks Locked first, so a
		// locked lesson always shows the lock in its state colour.
		var state = lesson.Done ? Theme.Arctic.Brush("Success")
			: lesson.Current ? Theme.Arctic.Brush("Accent") : Theme.Arctic.Brush("Disabled");
		var mark = Theme.Icons.Shape(lesson.Locked ? LockIcon
			: lesson.Done ? DoneIcon : lesson.Current ? PlayIcon : OpenIcon, 16, state);
		mark.Margin = new Thickness(0, 1, 10, 0);
		mark.VerticalAlignment = VerticalAlignment.Top;
		var text = new DockPanel();
		DockPanel.SetDock(mark, Dock.Left);
		text.Children.Add(mark);
		if (lesson.Duration.Length > 0) {
			var duration = new TextBlock {
				Text = lesson.Duration,
				FontSize = 11,
				Foreground = Theme.Arctic.Brush("Muted"),
				Margin = new Thickness(8, 1, 0, 0),
			};
			DockPanel.SetDock(duration, Dock.Right);
			text.Children.Add(duration);
		}
		text.Children.Add(new TextBlock {
			Text = lesson.Title,
			FontSize = 12.5,
			TextWrapping = TextWrapping.Wrap,
			FontWeight = lesson.Current ? FontWeights.Medium : FontWeights.Normal,
			Foreground = Theme.Arctic.Brush(lesson.Locked ? "Disabled"
				: lesson.Current ? "Accent" : "Text"),
		});
		// A locked lesson's tooltip explains the lock. Otherwise the title is shown only when the
		// row has a link.
		var row = new Border {
			Padding = new Thickness(10, 8, 10, 8),
			CornerRadius = new CornerRadius(8),
			Background = lesson.Current ? Theme.Arctic.Brush("SoftStrong") : Brushes.Transparent,
			Child = text,
			ToolTip = lesson.Locked ? "ต้องลงทะเบียนเรียนก่อน"
				: lesson.Link == null ? null : lesson.Title,
		};
		var link = lesson.Link;
		// The current lesson and rows without a link get no hover or click handling. The link is
		// copied to a local for the handler.
		if (link != null && !lesson.Current) {
			row.Cursor = Cursors.Hand;
			row.MouseEnter += (_, _) => row.Background = Theme.Arctic.Brush("Soft");
			row.MouseLeave += (_, _) => row.Background = Brushes.Transparent;
			// Close runs before Choose, so the chosen link is handled after the popup has shut.
			row.MouseLeftButtonUp += (_, _) => {
				Close();
				Choose?.Invoke(link);
			};
		}
		return row;
	}
}
