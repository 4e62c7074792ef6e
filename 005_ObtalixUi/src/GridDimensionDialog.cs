/*
 * Builds a modeless window where the user picks plan views, what to dimension (grids, exterior
 * walls or both), which sides of the plan to use and a linear dimension type, then passes those
 * choices to a callback. Show only builds the window through Build and displays it. Build places a
 * view list on the left and an options panel on the right inside a GlassWindow, and its run button
 * checks the inputs before closing the window and calling onRun. The sides and kinds from the last
 * accepted run live in static fields, so later dialogs in the same process start from them.
 * SidePicker arranges the four side checkboxes around a drawn plan outline.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using Obtalix.Core.Dimensions;
using Obtalix.Core.Sheets;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

public static class GridDimensionDialog {
  public static void Show(IReadOnlyList<ViewCandidate> views, IReadOnlyList<DimensionTypeOption> types,
                          CurrentViewChoice current, nint owner,
                          Action<IReadOnlyList<string>, string, DimensionSettings> onRun) =>
    Build(views, types, current, owner, onRun).Show();

  internal static Window Build(
    IReadOnlyList<ViewCandidate> views, IReadOnlyList<DimensionTypeOption> types, CurrentViewChoice current,
    nint owner, Action<IReadOnlyList<string>, string, DimensionSettings> onRun) {
    // onRun is checked here so a missing callback fails when the window is built, not later when
    // the button is clicked.
    ArgumentNullException.ThrowIfNull(onRun);

    GlassWindow glass = new("ใส่มิติ", "กริดและผนังภายนอก ในแปลนที่เลือก · รันซ้ำแทนที่เฉพาะของเดิมที่ add-in วาง · Ctrl+Z ครั้งเดียวย้อนได้หมด",
                            "M4 6v12 M20 6v12 M4 12h16 M7 9l-3 3 3 3 M17 9l3 3-3 3", 960, 700, owner);

    // The filter accepts every candidate, so each view appears in the list, labelled by its Name.
    ViewPicker picker = new(views, _ => true, view => view.Name);
    // When the current view has no GlobalId, the checkbox starts unchecked and disabled, so the
    // user must pick views from the list instead.
    CheckBox onlyCurrent = new() {
      Content = current.GlobalId is not null ? $"เฉพาะวิวปัจจุบัน — {current.Name}" : $"วิวปัจจุบัน ({current.Name}) ใส่มิติไม่ได้ — เลือกแปลนจากรายการด้านบน",
      IsChecked = current.GlobalId is not null,
      IsEnabled = current.GlobalId is not null,
      Margin = new Thickness(0, 12, 0, 0),
    };
    onlyCurrent.Click += (_, _) => picker.Control.IsEnabled = !(onlyCurrent.IsChecked == true);
    // Click fires only on user interaction, so this line applies the same enabled state once for
    // the starting check state.
    picker.Control.IsEnabled = !(onlyCurrent.IsChecked == true);

    DockPanel list = new();
    TextBlock pickerLabel = GlassWindow.Label("แปลน (ผังพื้น · ผังโครงสร้าง · ผังฝ้า)");
    DockPanel.SetDock(pickerLabel, Dock.Top);
    DockPanel.SetDock(onlyCurrent, Dock.Bottom);
    list.Children.Add(pickerLabel);
    list.Children.Add(onlyCurrent);
    // A DockPanel fills its remaining space with its last child, so the card must be added after
    // the docked label and checkbox to take the middle.
    list.Children.Add(Parts.Card(picker.Control));

    CheckBox gridsBox = new() { Content = "กริด", IsChecked = _lastKinds.Grids, Margin = new Thickness(0, 0, 24, 0) };
    CheckBox wallsBox = new() { Content = "ผนังภายนอก และประตูหน้าต่าง", IsChecked = _lastKinds.Walls };
    WrapPanel kindsRow = new() { Margin = new Thickness(0, 0, 0, 4) };
    kindsRow.Children.Add(gridsBox);
    kindsRow.Children.Add(wallsBox);

    // There is one checkbox per enum value, and each starts checked if its side was used last
    // time. SidePicker looks up Top, Bottom, Left and Right by key.
    Dictionary<DimensionSide, CheckBox> sideBoxes = Enum.GetValues<DimensionSide>().ToDictionary(
      side => side,
      side => new CheckBox { Content = SideName(side), IsChecked = _lastSides.Contains(side), HorizontalAlignment = HorizontalAlignment.Center,
                             VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8) });

    ComboBox typeBox = new() { ItemsSource = types, DisplayMemberPath = "Name", SelectedItem = DimensionTypeChoice.Starting(types) };

    StackPanel rightPanel = new();
    rightPanel.Children.Add(GlassWindow.Label("วัดอะไร"));
    rightPanel.Children.Add(kindsRow);
    rightPanel.Children.Add(GlassWindow.Note("ผนังภายนอกนับจาก Function = Exterior ของ wall type"));
    rightPanel.Children.Add(Parts.Gap(18));
    rightPanel.Children.Add(GlassWindow.Label("ด้านที่ใส่มิติ"));
    rightPanel.Children.Add(SidePicker(sideBoxes));
    rightPanel.Children.Add(Parts.Gap(14));
    rightPanel.Children.Add(GlassWindow.Label("dimension type"));
    rightPanel.Children.Add(typeBox);
    rightPanel.Children.Add(Parts.Gap(10));
    rightPanel.Children.Add(GlassWindow.Note("ระยะคงที่ 5 มม. บนกระดาษ เท่ากันทุก scale — สายกริดเข้ามาจากปลายกริดฝั่งหัวกริด · สายผนังออกจากผนัง"));

    Grid body = new();
    body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
    body.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
    // The list stays in the default column 0, and the two star columns split the width equally
    // around a fixed 32-pixel gutter.
    Grid.SetColumn(rightPanel, 2);
    body.Children.Add(list);
    body.Children.Add(rightPanel);
    glass.Body = body;

    TextBlock note = GlassWindow.Note(types.Count == 0
      ? "ไฟล์นี้ยังไม่มี dimension type แบบ linear — สร้างหรือโหลดจากไฟล์อื่นก่อน (Transfer Project Standards) แล้วเปิดคำสั่งใหม่"
      : "จากอาคารออกไป: ช่องเปิด · มุมผนังกับกริด … กริดทีละช่อง · กริดระยะรวม · หัวกริด");
    // With no dimension types the note is shown in the danger colour, and the run button below
    // stays disabled.
    if (types.Count == 0)
      note.Foreground = Arctic.Brush("Danger");
    Button run = GlassWindow.PrimaryButton("ใส่มิติ");
    run.IsEnabled = types.Count > 0;
    run.Click += (_, _) => {
      // This is true only when the box is ticked and the current view has an id. In that case
      // chosen holds just that id; otherwise it holds the ids of the views picked in the list.
      bool allViews = onlyCurrent.IsChecked == true && current.GlobalId is not null;
      List<string> chosen = allViews ? [current.GlobalId!] : picker.Chosen.Select(view => view.GlobalId).ToList();
      DimensionTypeOption? chosenType = typeBox.SelectedItem as DimensionTypeOption;
      HashSet<DimensionSide> chosenSides = sideBoxes.Where(pair => pair.Value.IsChecked == true).Select(pair => pair.Key).ToHashSet();
      // The checks run in order and report only the first failure. For example, with no views
      // chosen the view message wins even if no side is ticked either.
      string? wrong = chosen.Count == 0 ? "ยังไม่ได้เลือกแปลน — ติ๊กอย่างน้อยหนึ่งแปลนจากรายการทางซ้าย"
                    : chosenType is null ? "ยังไม่ได้เลือก dimension type"
                    : gridsBox.IsChecked != true && wallsBox.IsChecked != true ? "ยังไม่ได้เลือกว่าจะวัดอะไร — ติ๊กกริดหรือผนังภายนอก"
                    : chosenSides.Count == 0 ? "ยังไม่ได้ติ๊กด้าน — ติ๊กอย่างน้อยหนึ่งด้านรอบกรอบแปลน"
                    : null;
      // The extra chosenType test narrows it to non-null for the onRun call below.
      if (wrong is not null || chosenType is null) {
        note.Text = wrong ?? "";
        note.Foreground = Arctic.Brush("Danger");
        return;
      }
      (bool wantGrids, bool wantWalls) = (gridsBox.IsChecked == true, wallsBox.IsChecked == true);
      // The choices are remembered only after every check has passed, so a rejected click leaves
      // the saved defaults as they were.
      _lastSides = chosenSides;
      _lastKinds = (wantGrids, wantWalls);
      // The window closes before onRun, so the callback's work runs with the dialog already gone.
      glass.Close();
      // AddedGap and Clearance are both fixed at 5, matching the fixed 5 mm paper distance stated
      // in the note.
      onRun(chosen, chosenType.GlobalId, new(AddedGap: 5, Clearance: 5, Sides: chosenSides, Grids: wantGrids, Walls: wantWalls));
    };
    glass.SetFooter(note, run);
    return glass.Window;
  }

  /// <summary>
  /// The grid is 3 by 3 with auto-sized cells. The plan box sits in the centre, each side checkbox
  /// sits in the middle cell of its edge, and the corners stay empty.
  /// </summary>
  private static Grid SidePicker(IReadOnlyDictionary<DimensionSide, CheckBox> boxes) {
    Grid picker = new() { HorizontalAlignment = HorizontalAlignment.Left };
    for (int index = 0; index < 3; index++) {
      picker.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
      picker.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
    }
    void Place(UIElement element, int row, int column) {
      Grid.SetRow(element, row);
      Grid.SetColumn(element, column);
      picker.Children.Add(element);
    }

    Rectangle plan = new() { Stroke = Arctic.Brush("Muted"), StrokeThickness = 1.2, StrokeDashArray = new DoubleCollection { 5, 3 }, RadiusX = 10, RadiusY = 10 };
    Grid planBox = new() { Width = 150, Height = 84 };
    planBox.Children.Add(new Border { Background = Arctic.Brush("Field"), CornerRadius = new CornerRadius(10) });
    planBox.Children.Add(plan);
    planBox.Children.Add(new TextBlock { Text = "แปลน", FontSize = 12, Foreground = Arctic.Brush("Muted"), HorizontalAlignment = HorizontalAlignment.Center,
                                         VerticalAlignment = VerticalAlignment.Center });

    Place(planBox, 1, 1);
    Place(boxes[DimensionSide.Top], 0, 1);
    Place(boxes[DimensionSide.Bottom], 2, 1);
    Place(boxes[DimensionSide.Left], 1, 0);
    Place(boxes[DimensionSide.Right], 1, 2);
    return picker;
  }

  /// <summary>
  /// Any value other than Top, Bottom or Left gets the Right label.
  /// </summary>
  private static string SideName(DimensionSide side) => side switch {
    DimensionSide.Top => "บน",
    DimensionSide.Bottom => "ล่าง",
    DimensionSide.Left => "ซ้าย",
    _ => "ขวา",
  };

  /// <summary>
  /// This starts with whatever sides a DimensionSettings built with (5, 5) has. It lasts only for
  /// the process and is not saved anywhere.
  /// </summary>
  private static IReadOnlySet<DimensionSide> _lastSides = new DimensionSettings(5, 5).Sides;
  /// <summary>
  /// At first grids are on and exterior walls are off.
  /// </summary>
  private static (bool Grids, bool Walls) _lastKinds = (true, false);
}
