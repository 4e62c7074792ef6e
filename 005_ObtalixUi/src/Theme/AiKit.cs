using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using MediaBrush = System.Windows.Media.Brush;

namespace Obtalix.Ui.Theme;

/// <summary>The AI controls, built once so every surface that uses AI looks the same.</summary>
/// <remarks>
/// These are control <i>patterns</i> rather than styles on <see cref="System.Windows.Controls.Button"/>
/// and <see cref="System.Windows.Controls.Border"/>. A <c>Border</c> style cannot paint a quota ring —
/// which is a circle track with a <i>round-capped</i> arc swept round it, a shape not a border. So the
/// budget badge is code, and the button is too.
/// </remarks>
public static class AiKit
{
    // The spark the header carries whether or not AI is switched on — the logo's mark, so the
    // surface is recognised without the user having to turn anything on.
    private const string SparkPath = "M12 2l1.9 5.6L19.5 9.5 13.9 11.4 12 17l-1.9-5.6L4.5 9.5l5.6-1.9L12 2zm7 12l.9 2.6 2.6.9-2.6.9L19 21l-.9-2.6-2.6-.9 2.6-.9L19 14zM5 15l.7 1.8 1.8.7-1.8.7L5 20l-.7-1.8-1.8-.7 1.8-.7L5 15z";

    private static readonly Color Violet = Color.FromRgb(0x5B, 0x4B, 0xDB);
    private static readonly Color Blue = Color.FromRgb(0x2F, 0x7B, 0xEA);
    private static readonly Color Ink = Color.FromRgb(0x46, 0x36, 0xC2);
    private static readonly Color Pale = Color.FromRgb(0xE4, 0xE0, 0xFF);
    private static readonly Color Amber = Color.FromRgb(0xC2, 0x41, 0x0C);
    private static readonly Color AmberPale = Color.FromRgb(0xFD, 0xE7, 0xD3);

    /// <summary>The violet→blue gradient, or silver when it is off.</summary>
    private static MediaBrush Gradient(bool on)
    {
        // Silver stands for off, matching the disabled face.
        if (!on)
        {
            // This flat silver fills the face once the button is disabled.
            return new SolidColorBrush(Color.FromRgb(0xC9, 0xD1, 0xDC));
        }

        // From (0,0) to (1,1) runs the gradient corner to corner over the element's bounds.
        return new LinearGradientBrush(Violet, Blue, new Point(0, 0), new Point(1, 1));
    }

    /// <summary>The header's spark. Always there; the colour says whether it is allowed to do anything.</summary>
    public static FrameworkElement Spark(double size, MediaBrush fill)
    {
        var path = new Path { Data = Geometry.Parse(SparkPath), Fill = fill };
        return new Viewbox { Width = size, Height = size, Child = path, VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>Gradient button with an optional right-aligned credit pill.</summary>
    /// <remarks>
    /// The pill holds a length rather than a money amount — <c>~60</c> or <c>~12k</c>.
    /// </remarks>
    public sealed class AiButton : Button
    {
        private readonly TextBlock _text;
        private readonly TextBlock _price = new()
        {
            FontSize = 12.5,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center,
        };
        private readonly Border _pill;

        public AiButton(string text)
        {
            _text = new TextBlock
            {
                Text = text,
                FontWeight = FontWeights.SemiBold,
                FontSize = 14,
                Foreground = Brushes.White,
                VerticalAlignment = VerticalAlignment.Center,
            };

            _pill = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 1, 8, 2),
                Margin = new Thickness(10, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromArgb(0x38, 0xFF, 0xFF, 0xFF)),
                Child = _price,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var label = new StackPanel { Orientation = Orientation.Horizontal };
            var spark = Spark(16, Brushes.White);
            spark.Margin = new Thickness(0, 0, 8, 0);
            label.Children.Add(spark);
            label.Children.Add(_text);
            label.Children.Add(_pill);

            _face = new Border
            {
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(16, 6, 8, 6),
                Background = Gradient(true),
                Child = label,
                Effect = new DropShadowEffect
                {
                    Color = Violet,
                    Opacity = 0.35,
                    BlurRadius = 10,
                    ShadowDepth = 2,
                    Direction = 270,
                },
            };

            // The coloured fill lives in the face, not on the <see cref="Control"/>: the template is
            // a bare ContentPresenter, so the rounded face is all that paints.
            var template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
            };
            Template = template;
            Content = _face;
            Cursor = Cursors.Hand;
            // Without a set height, the bare template lets the button shrink to its content.
            MinHeight = 32;

            // The face must be repainted by hand, since the bare template has no triggers that
            // react to IsEnabled.
            IsEnabledChanged += (_, _) => Paint();
            // The hover dims the face only while enabled, so a disabled button gives no hover
            // feedback.
            MouseEnter += (_, _) => _face.Opacity = IsEnabled ? 0.92 : 1.0;
            MouseLeave += (_, _) => _face.Opacity = 1.0;

            // The pill starts out hidden and the right padding is set to match it; this needs
            // _face to exist already, so it comes last.
            Price = null;
        }

        public string Text
        {
            get => _text.Text;
            set => _text.Text = value;
        }

        /// <summary>The length-pill, or null to drop it.</summary>
        public string? Price
        {
            get => _price.Text;
            set
            {
                // A null price is stored as empty, so the getter returns "" and not null.
                _price.Text = value ?? string.Empty;
                _pill.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
                // With the pill shown, the right padding narrows to 8 because the pill's own
                // padding fills the gap; without it, 16 balances the left.
                _face.Padding = new Thickness(16, 6, string.IsNullOrEmpty(value) ? 16 : 8, 6);
            }
        }

        /// <summary>The coloured surface, or silver with no shadow once the button is disabled.</summary>
        private void Paint()
        {
            // Once disabled, the face turns silver and the shadow's opacity drops to 0; the effect
            // stays attached so re-enabling can bring it back.
            _face.Background = Gradient(IsEnabled);
            ((DropShadowEffect)_face.Effect!).Opacity = IsEnabled ? 0.35 : 0;
        }

        private readonly Border _face;
    }

    /// <summary>The budget badge in the header — a quota ring and two lines of text.</summary>
    /// <remarks>
    /// The ring is a circle track with a round-capped arc swept round it, violet until a budget
    /// is nearly spent and then amber.
    /// </remarks>
    public sealed class AiBadge : Border
    {
        public AiBadge()
        {
            _arc = new Path { StrokeThickness = 4, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            _track = new Ellipse { Width = 36, Height = 36, StrokeThickness = 4 };
            _percent = new TextBlock
            {
                FontSize = 10.5,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            _value = new TextBlock { FontSize = 16, FontWeight = FontWeights.Bold };
            _line = new TextBlock { FontSize = 11, Foreground = Arctic.Brush("Muted") };

            var ring = new Grid { Width = 36, Height = 36, Margin = new Thickness(0, 0, 10, 0) };
            ring.Children.Add(_track);
            ring.Children.Add(_arc);
            ring.Children.Add(_percent);

            var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(_value);
            texts.Children.Add(_line);

            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(ring);
            row.Children.Add(texts);
            Child = row;

            CornerRadius = new CornerRadius(4);
            BorderThickness = new Thickness(1.5);
            Padding = new Thickness(6, 4, 12, 4);
            Background = Brushes.White;
            VerticalAlignment = VerticalAlignment.Center;
            Margin = new Thickness(0, 0, 12, 0);

            // The meter has not answered yet, so the badge starts with no arc, a dash for the
            // percent and an ellipsis for the value.
            Set(null, "…", "AI Credit", false);
        }

        /// <param name="percent">The used fraction 0–100, or null before the meter has answered.</param>
        public void Set(int? percent, string value, string line, bool warn)
        {
            // Text is drawn in the darker ink and the ring in violet, with both switching to amber
            // once warn is set.
            var ink = new SolidColorBrush(warn ? Amber : Ink);
            var colour = new SolidColorBrush(warn ? Amber : Violet);

            BorderBrush = colour;
            _track.Stroke = new SolidColorBrush(warn ? AmberPale : Pale);
            _arc.Stroke = colour;
            // The arc is drawn against r 18, half of the 36-pixel track and ring grid, so both
            // share one centre.
            _arc.Data = Arc(percent ?? 0, 18, 2);

            _percent.Text = percent.HasValue ? percent.Value + "%" : "–";
            _percent.Foreground = ink;
            _value.Text = value;
            _value.Foreground = ink;
            _line.Text = line;
            // Screen readers get the value and line, since the ring itself carries no text a
            // reader can use.
            AutomationProperties.SetName(this, "AI Credit " + value + " " + line);
        }

        /// <summary>
        /// Shows a balance, or why there is none: nothing yet reads as checking, not as zero. With
        /// <paramref name="action"/> the badge warns when the balance is below that job's price,
        /// otherwise when nine tenths of the budget are spent.
        /// </summary>
        public void ShowBalance(Obtalix.Core.Online.AiBalance? balance, Obtalix.Core.Online.AiFailure? failure, int need = 0, string? action = null)
        {
            if (failure is { } why)
            {
                Set(null, "—", Obtalix.Core.Online.AiWording.Failure(why, balance, need), true);
                ToolTip = Obtalix.Core.Online.AiWording.Failure(why, balance, need);
                return;
            }
            if (balance is null)
            {
                Set(null, "…", "กำลังเช็ค…", false);
                return;
            }
            if (!balance.Enabled)
            {
                Set(null, "—", Obtalix.Core.Online.AiWording.Chip(balance), false);
                return;
            }
            var budget = balance.Quota + balance.TopupTotal;
            int? used = budget > 0 ? Math.Clamp((budget - balance.Total) * 100 / budget, 0, 100) : null;
            var price = action is not null && balance.Prices.TryGetValue(action, out var p) ? Math.Max(p, need) : need;
            Set(used, balance.Total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture), Obtalix.Core.Online.AiWording.BadgeLine(balance),
                price > 0 ? balance.Total < price : used >= 90);
            ToolTip = Obtalix.Core.Online.AiWording.BadgeDetail(balance);
        }

        /// <summary>The swept part of the quota ring, starting at 12 o'clock and sweeping clockwise.</summary>
        private static Geometry Arc(int percent, double r, double inset)
        {
            // Zero, negative and a null percent (passed in as 0) all draw no arc, leaving only the
            // track.
            if (percent <= 0)
            {
                return Geometry.Empty;
            }
            var mid = r;
            // The inset keeps the 4-pixel stroke inside the 36-pixel ring: radius 16 about centre
            // 18 puts the stroke's outer edge at 2 and 34.
            var radius = r - inset;
            // At 100 or more the start and tip would be the same point, and an ArcSegment between
            // equal points draws nothing, so a full ellipse is returned instead.
            if (percent >= 100)
            {
                return new EllipseGeometry(new Point(mid, mid), radius, radius);
            }

            // Percent maps to a fraction of a full turn: 25 gives π/2, so the tip lands at 3
            // o'clock, (mid + radius, mid), which is (34, 18) for r 18 and inset 2.
            var angle = percent / 100.0 * 2 * Math.PI;
            var tip = new Point(mid + radius * Math.Sin(angle), mid - radius * Math.Cos(angle));
            var figure = new PathFigure { StartPoint = new Point(mid, mid - radius) };
            // The large-arc flag is set above 50% because the arc then spans more than half the
            // circle; without it WPF would take the short way round and draw the wrong side.
            figure.Segments.Add(new ArcSegment(tip, new Size(radius, radius), 0, percent > 50, SweepDirection.Clockwise, isStroked: true));
            return new PathGeometry([figure]);
        }

        private readonly Path _arc;
        private readonly Ellipse _track;
        private readonly TextBlock _percent, _value, _line;
    }
}
