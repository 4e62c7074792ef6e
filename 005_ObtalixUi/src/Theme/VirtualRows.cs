namespace Obtalix.Ui.Theme;

using System.Windows;
using System.Windows.Controls;

/// <summary>
///     Headerless virtualising row list on an <see cref="ItemsControl" />;
///     each row's element is made when the row is realised.
/// </summary>
public sealed class VirtualRows
{
	/// <summary>The virtualising host; size it where the list goes.</summary>
	public ItemsControl View { get; }

	public sealed class Row
	{
		private readonly Func<FrameworkElement> _make;
		public Row(Func<FrameworkElement> make) => _make = make;
		/// <summary>
		/// Each read calls the factory again. Standard virtualisation discards containers, so a row
		/// scrolled back into view gets a fresh element.
		/// </summary>
		public FrameworkElement Element => _make();
	}

	private readonly List<Row> _rows = [];

	private ScrollViewer? _scroller;

	public VirtualRows()
	{
		View = new() { Focusable = false };
		View.ItemsPanel = new(new FrameworkElementFactory(typeof(VirtualizingStackPanel)));
		var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
		presenter.SetBinding(ContentPresenter.ContentProperty,
			new System.Windows.Data.Binding(nameof(Row.Element)) { Mode = System.Windows.Data.BindingMode.OneTime });
		View.ItemTemplate = new() { VisualTree = presenter };
		// replace the default bordered template with a bare scroller
		// around the ItemsPresenter
		var scroller = new FrameworkElementFactory(typeof(ScrollViewer), "Scroller");
		// Content scrolling must be on, or the panel measures every row and realises them all.
		scroller.SetValue(ScrollViewer.CanContentScrollProperty, true);
		scroller.SetValue(ScrollViewer.HorizontalScrollBarVisibilityProperty, ScrollBarVisibility.Disabled);
		scroller.SetValue(ScrollViewer.VerticalScrollBarVisibilityProperty, ScrollBarVisibility.Auto);
		scroller.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
		View.Template = new(typeof(ItemsControl)) { VisualTree = scroller };
		VirtualizingPanel.SetIsVirtualizing(View, true);
		VirtualizingPanel.SetVirtualizationMode(View, VirtualizationMode.Standard);
		// Pixel units let the wheel step below move by a fraction of a row.
		VirtualizingPanel.SetScrollUnit(View, ScrollUnit.Pixel);
		// The named part exists only once the template is applied, so it is looked up at Loaded
		// and kept from then on.
		View.Loaded += (_, _) => _scroller ??= View.Template.FindName("Scroller", View) as ScrollViewer;
		View.PreviewMouseWheel += (_, e) =>
		{
			if (_scroller is not { } scrollViewer) return;
			// One notch is a Delta of 120. One notch up scrolls 96 pixels toward the top, and
			// ScrollToVerticalOffset clamps the result to the content.
			scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset
				- e.Delta * WheelStep / 120);
			// Marking the event handled stops the scroller from also applying its own step.
			e.Handled = true;
		};
	}

	/// <summary>Rows scroll by this many device-independent pixels per wheel notch.</summary>
	private const double WheelStep = 96;

	public int Count => _rows.Count;

	/// <summary>
	/// The list on screen changes only at the next Show.
	/// </summary>
	public void Clear() => _rows.Clear();

	public void Add(Func<FrameworkElement> make) => _rows.Add(new(make));

	public void Show()
	{
		// Rebinding reloads the items and jumps to top; keep the reading
		// position.
		var offset = _scroller?.VerticalOffset ?? 0;
		// An array snapshot is bound, so Add and Clear before the next Show leave the displayed
		// rows unchanged.
		View.ItemsSource = _rows.ToArray();
		// There is nothing to restore at the top, or before Loaded has found the scroller.
		if (offset <= 0) return;
		if (_scroller is not { } scroller) return;
		// The new presenter mounts asynchronously; restore once it has,
		// rather than from a ScrollChanged a same-size rebind never fires.
		View.Dispatcher.BeginInvoke(new Action(() => scroller.ScrollToVerticalOffset(offset)),
			System.Windows.Threading.DispatcherPriority.Loaded);
	}
}
