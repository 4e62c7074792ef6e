using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtalix.Core.Colorizer;

namespace Obtalix.Ui.Theme;

/// <summary>
/// The picker the mockup drew: a coloured dot that opens a swatch palette — presets first,
/// "recently used" now that the engine remembers what you reached for.
/// </summary>
public static class ColourPicker
{
    private const double DotSize = 22;

    private static IReadOnlyList<string>? _recent;

    private static string RecentFile =>
        System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "recent-colours.json");

    /// <summary>What you reached for last, newest first — empty until you have used the picker once.</summary>
    public static IReadOnlyList<string> Recent
    {
        get
        {
            // The file is read once per process, and every later call returns the cached list.
            // Remember updates this cache itself, so the cache and the file stay in step without a
            // second read.
            if (_recent is not null) return _recent;
            try
            {
                // A missing file, an unreadable file or an access-denied error all leave the list
                // empty, so the picker still opens with just the presets.
                _recent = File.Exists(RecentFile) ? ColourDots.FromJson(File.ReadAllText(RecentFile)) : Array.Empty<string>();
            }
            catch (IOException) { _recent = Array.Empty<string>(); }
            catch (UnauthorizedAccessException) { _recent = Array.Empty<string>(); }
            return _recent;
        }
    }

    /// <summary>
    /// The dot — set its Background to what is shown, then read that colour out at apply time.
    /// Click opens the palette beneath it. <paramref name="current"/> is asked at open time,
    /// so the dot always shows what the field holds.
    /// </summary>
    public static Button Button(Func<string?> current, Action<string> pick, double size = 26, string? title = null)
    {
        var dot = new Button
        {
            Width = size, Height = size, MinWidth = 0, MinHeight = 0,
            Padding = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            Cursor = Cursors.Hand,
            ToolTip = title is null ? "คลิกเพื่อเลือกสี" : title + " — คลิกเพื่อเลือกสี",
            Template = DotTemplate(),
        };
        // The dot is painted once here, and again each time the palette opens, because current()
        // is called again at open time.
        Paint(dot, current());
        AutomationProperties.SetName(dot, title ?? "เลือกสี");
        dot.Click += (_, _) => Open(dot, current(), hex =>
        {
            Paint(dot, hex);
            pick(hex);
        }, title);
        return dot;
    }

    /// <summary>
    /// The pair a settings row is made of: the dot you click to *choose* the colour, then the
    /// box where it is *valued* — typing a hex there repaints the dot, so the name and the
    /// colour stay one thing. The mockup drew the picker but gave you no way to type, so the
    /// value and its colour spoke two different languages; here they are tied together.
    ///
    /// Returns the pair and the box — the box is the one that reads and writes the value,
    /// the dot only follows it.
    /// </summary>
    public static (FrameworkElement row, TextBox box) Field(string? hex, double width = 100, string? title = null)
    {
        var box = Kit.Field(ColourDots.Hex(hex) ?? hex, width: width);
        box.VerticalAlignment = VerticalAlignment.Center;

        // When the box does not hold a valid colour, the palette opens with white as the current
        // value. No swatch is ringed unless white is one of the presets.
        var dot = Button(() => ColourDots.Hex(box.Text) ?? "#FFFFFF", picked => box.Text = picked, title: title);
        dot.Margin = new Thickness(0, 0, 8, 0);

        // The chosen palette, the typed hex, and a value somebody put in the file by hand all
        // end in the same place — so the dot answers to the box, not just the palette. A value
        // that is not a colour leaves the dot as it was.
        box.TextChanged += (_, _) => { if (ColourDots.Hex(box.Text) is { } c) Paint(dot, c); };

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(dot);
        row.Children.Add(box);
        return (row, box);
    }

    public static void Paint(Button dot, string? hex)
    {
        dot.Background = Brush(ColourDots.Hex(hex) ?? "#FFFFFF");
        // Tag holds the normalised hex, or null when the input is not a colour. The background
        // falls back to white, so Tag and not the background tells "no colour" apart from a real
        // white.
        dot.Tag = ColourDots.Hex(hex);
    }

    /// <summary>Shown just above the palette, so the dot says what it belongs to.</summary>
    public static void Open(FrameworkElement target, string? current, Action<string> pick, string? title = null)
    {
        var shown = ColourDots.Hex(current);

        var popup = new System.Windows.Controls.Primitives.Popup
        {
            PlacementTarget = target,
            Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom,
            StaysOpen = false,
            AllowsTransparency = true,
        };

        var panel = new StackPanel { Margin = new Thickness(12), Width = 272 };
        if (title is not null)
            panel.Children.Add(new TextBlock { Text = title, FontSize = 12, FontWeight = FontWeights.Medium, Margin = new Thickness(0, 0, 0, 6) });

        // One commit path for a click or Enter in the box.
        Action<string> commit = hex => { popup.IsOpen = false; Remember(hex); pick(hex); };

        // The recent group is added first so it appears at the top of the popup.
        if (Recent.Count > 0)
            AddGroup(panel, "สีที่ใช้ล่าสุด", Recent, shown, commit);
        foreach (var (name, colours) in ColourDots.Groups)
            AddGroup(panel, name, colours, shown, commit);

        // The dot is the thing, but it had nowhere to be typed at — the mockup's picker only
        // offers swatches. Paste here and the dot repaints as you go; Enter commits.
        var preview = Dot(shown ?? "#FFFFFF", on: false);
        var hexBox = Kit.Field(shown ?? "", width: 140);
        hexBox.VerticalAlignment = VerticalAlignment.Center;
        hexBox.ToolTip = "พิมพ์รหัสสี เช่น #2E3A6E แล้วกด Enter";

        hexBox.TextChanged += (_, _) =>
        {
            if (ColourDots.Hex(hexBox.Text) is { } c)
                ((Ellipse)((Grid)preview).Children[1]).Fill = Brush(c);
        };
        hexBox.KeyDown += (_, e) =>
        {
            // Enter with text that is not a valid hex is not handled here and does not close the
            // popup.
            if (e.Key == Key.Enter && ColourDots.Hex(hexBox.Text) is { } hex)
            {
                e.Handled = true;
                commit(hex);
            }
        };

        var entry = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
        preview.Margin = new Thickness(0, 0, 8, 0);
        entry.Children.Add(preview);
        entry.Children.Add(hexBox);
        entry.Children.Add(new TextBlock
        {
            Text = "พิมพ์รหัสสี · Enter", FontSize = 11, Foreground = Arctic.Brush("Muted"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0),
        });

        panel.Children.Add(new Border { Height = 1, Background = Arctic.Brush("Hairline"), Margin = new Thickness(0, 10, 0, 0) });
        panel.Children.Add(entry);

        popup.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = Arctic.Brush("Hairline"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Child = panel,
        };
        popup.IsOpen = true;
    }

    private static void AddGroup(StackPanel body, string name, IReadOnlyList<string> colours, string? shown, Action<string> picked)
    {
        body.Children.Add(new TextBlock
        {
            Text = name, FontSize = 11, Foreground = Arctic.Brush("Muted"),
            Margin = new Thickness(0, 6, 0, 4),
        });

        var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 8, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (var hex in colours)
        {
            // This comparison is exact text, so the ring shows only when the preset is written the
            // same way Hex normalises it.
            var dot = Dot(hex, on: hex == shown);
            dot.Margin = new Thickness(0, 0, 12, 8);
            dot.Cursor = Cursors.Hand;
            dot.ToolTip = hex;
            AutomationProperties.SetName(dot, hex);

            // The hex travels with the dot.
            var picked_hex = hex;
            dot.MouseLeftButtonUp += (_, e) =>
            {
                // Marking the event handled stops the mouse-up from travelling up to the parent
                // controls.
                e.Handled = true;
                picked(picked_hex);
            };
            grid.Children.Add(dot);
        }
        body.Children.Add(grid);
    }

    /// <summary>A palette swatch — a plain dot until it is current, then rings itself, the way the mockup's picker did.</summary>
    private static FrameworkElement Dot(string hex, bool on)
    {
        var grid = new Grid { Width = DotSize, Height = DotSize, Background = Brushes.Transparent };

        grid.Children.Add(new Ellipse
        {
            Stroke = Arctic.Brush("Accent"), StrokeThickness = 2,
            Margin = new Thickness(-4), Visibility = on ? Visibility.Visible : Visibility.Hidden,
        });
        grid.Children.Add(new Ellipse
        {
            Fill = Brush(hex),
            // The dot is filled with its own colour, so on a white popup the border is what finds it —
            // hairline alone vanished on the light swatches (the off-white, the warm greys).
            Stroke = new SolidColorBrush(Color.FromArgb(0x33, 0, 0, 0)), StrokeThickness = 1,
        });
        if (on) grid.Children.Add(new System.Windows.Shapes.Path
        {
            Data = System.Windows.Media.Geometry.Parse("M6.5,11.5 L9.8,14.6 L15.8,7.6"),
            Stroke = ColourDots.IsLight(hex) ? new SolidColorBrush(Color.FromRgb(0x1F, 0x29, 0x33)) : Brushes.White,
            StrokeThickness = 2,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round, StrokeLineJoin = PenLineJoin.Round,
        });
        return grid;
    }

    /// <summary>The plain Button chrome would box the dot in a control; this renders the Ellipse and nothing else.</summary>
    private static ControlTemplate DotTemplate()
    {
        var dot = new FrameworkElementFactory(typeof(Ellipse));
        // The template binds the Ellipse fill to the button's Background, so Paint only has to set
        // Background for the dot to change.
        dot.SetBinding(Ellipse.FillProperty, new Binding("Background") { RelativeSource = RelativeSource.TemplatedParent });
        dot.SetValue(Shape.StrokeProperty, new SolidColorBrush(Color.FromArgb(0x55, 0x34, 0x41, 0x4E)));
        dot.SetValue(Shape.StrokeThicknessProperty, 1.0);
        return new ControlTemplate(typeof(Button)) { VisualTree = dot };
    }

    /// <summary>
    /// Newest first, capped — and kept in the roaming profile, because a button's last
    /// shade reads as a personal mark and follows the person between machines.
    /// </summary>
    private static void Remember(string hex)
    {
        // The cache is updated before the write is attempted. If the write then fails, the list
        // still holds this pick for the rest of the session, and the failure is swallowed so a
        // pick is never lost to disk trouble.
        _recent = ColourDots.Remember(Recent, hex);
        try
        {
            // CreateDirectory does nothing if the folders already exist. This matters on the first
            // pick, when the application folder under the roaming profile may not be there yet.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(RecentFile)!);
            File.WriteAllText(RecentFile, ColourDots.ToJson(_recent));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static SolidColorBrush Brush(string hex)
    {
        // Convert.ToInt32 with base 16 reads the six digits after '#' as one number: for
        // "#2E3A6E", v = 0x2E3A6E, so red = v >> 16 = 0x2E, green = (byte)(v >> 8) = 0x3A, blue =
        // (byte)v = 0x6E. The cast to byte keeps only the low eight bits of each shift.
        var v = Convert.ToInt32((ColourDots.Hex(hex) ?? "#FFFFFF").Substring(1), 16);
        var b = new SolidColorBrush(Color.FromRgb((byte)(v >> 16), (byte)(v >> 8), (byte)v));
        // Frozen brushes cannot change afterwards and can be shared across threads, so one swatch
        // cannot repaint another through a shared brush.
        b.Freeze();
        return b;
    }
}
