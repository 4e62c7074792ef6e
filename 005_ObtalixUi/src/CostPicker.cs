/*
 * Shows a popup below the anchor with a search box, an optional division checkbox and a list of up
 * to 200 catalog matches; a click on a listed item closes the popup and passes that item to the
 * callback. The local Refresh rebuilds the whole list from CostFilter.Apply on each keystroke or
 * checkbox click, passing the master-format code only while the box is ticked.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using static Obtalix.Ui.Theme.Kit;
using Obtalix.Ui.Theme;

using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using Orientation = System.Windows.Controls.Orientation;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using Panel = System.Windows.Controls.Panel;
using Control = System.Windows.Controls.Control;
using MenuItem = System.Windows.Controls.MenuItem;
using WinBrush = System.Windows.Media.Brush;

namespace Obtalix.Ui;

/// <summary>Inline catalog picker for the costing editor's "+ เพิ่มรายการ" — a search box over the catalog; a clicked line goes to <c>chosen</c>.</summary>
internal static class CostPicker
{
    public static void Show(FrameworkElement anchor, IReadOnlyList<CostItem> costs, string masterFormat, string masterFormatName, Action<CostItem> chosen)
    {
        // The box and the results share one popup — so both inherit the same opaque Field and Hairline as the combo dropdown behind.
        var results = new ListBox { Height = 300, BorderThickness = new Thickness(0), Background = Brushes.Transparent };
        ScrollViewer.SetHorizontalScrollBarVisibility(results, ScrollBarVisibility.Disabled);   // names wrap, no sideways bar

        // Typing narrows the catalog, and by default to the matching division.
        var box = new TextBox { Width = 460, Margin = new Thickness(0, 0, 0, 6) };
        AutomationProperties.SetName(box, "ค้นรายการในคลัง Cost");
        // The checkbox is shown and starts ticked only when the code is valid; otherwise it stays
        // collapsed and unchecked, so Refresh always passes null for the division.
        bool hasMf = MasterFormat.IsValid(masterFormat);
        var only = new CheckBox { Content = $"เฉพาะหมวด {MasterFormat.Display(masterFormat)} {masterFormatName}", IsChecked = hasMf,
            Visibility = hasMf ? Visibility.Visible : Visibility.Collapsed, Margin = new Thickness(0, 0, 0, 6) };

        void Refresh()
        {
            // Each refresh clears and rebuilds the list, so the previous selection is gone after
            // every change to the search.
            results.Items.Clear();
            foreach (var c in CostFilter.Apply(costs, box.Text, null, false,
                only.IsChecked == true ? masterFormat : null).Take(200))
            {
                // The Tag carries the CostItem so the click handler can recover it from the
                // selected row.
                var line = new StackPanel { Tag = c, Margin = new Thickness(2) };
                line.Children.Add(new TextBlock { Text = c.Name, TextTrimming = TextTrimming.CharacterEllipsis });
                line.Children.Add(new TextBlock { Text = $"วัสดุ {c.MatRate:#,##0.##} · แรง {c.LabRate:#,##0.##} / {c.Unit} · {ProductCode.Display(c.Code)}", FontSize = 11.5, Foreground = Theme.Arctic.Brush("Muted") });
                results.Items.Add(line);
            }
        }

        var panel = new StackPanel();
        panel.Children.Add(box);
        panel.Children.Add(only);
        panel.Children.Add(results);
        // With StaysOpen false, WPF closes the popup on a click outside it, and chosen is then
        // never called.
        var popup = new Popup { PlacementTarget = anchor, Placement = PlacementMode.Bottom, StaysOpen = false, AllowsTransparency = true,
            Child = new Border { Background = Theme.Arctic.Brush("Field"), BorderBrush = Theme.Arctic.Brush("Hairline"), BorderThickness = new Thickness(1),
                CornerRadius = new System.Windows.CornerRadius(10), Padding = new Thickness(8), Child = panel } };
        box.TextChanged += (_, _) => Refresh();
        only.Click += (_, _) => Refresh();
        // This handler runs on any button release inside the list, but only when the selected row
        // carries a CostItem; the popup is closed before chosen runs.
        results.MouseLeftButtonUp += (_, _) =>
        {
            if (results.SelectedItem is FrameworkElement { Tag: CostItem c }) { popup.IsOpen = false; chosen(c); }
        };
        // Fills the list once, with empty search text, before the popup opens.
        Refresh();
        popup.IsOpen = true;
        box.Focus();
    }
}
