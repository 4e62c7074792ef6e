/*
 * Draws the footing rebar bar shapes and end hooks as small scalable line icons. Each shape code
 * maps to SVG-style path data laid out in an 80×48 frame, and each hook angle maps to a path in a
 * 46×34 frame. Shape and Hook pick the path and pass it with its frame size to Draw, which strokes
 * it with round caps and scales the frame to the requested width. The height follows the frame's
 * aspect ratio.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;

namespace Obtalix.Ui;

/// <summary>
/// 基础钢筋的 2D 示意图。
/// </summary>
public static class FootingRebarIcons
{
    // 图格 80×48，吊钩图 46×34。
    private static readonly Dictionary<string, string> ShapePaths = new()
    {
        ["LORRIVAN_FM1"] = "M8 30 L72 30",
        ["LORRIVAN_FM2"] = "M8 30 L66 30 Q72 30 72 24 L72 8",
        ["LORRIVAN_FM3"] = "M8 8 L8 24 Q8 30 14 30 L66 30 Q72 30 72 24 L72 8",
        ["LORRIVAN_FM4"] = "M24 6 L14 6 Q8 6 8 12 L8 34 Q8 40 14 40 L66 40 Q72 40 72 34 L72 12 Q72 6 66 6 L56 6",
        ["LORRIVAN_FM5"] = "M18 20 L12 20 A6 6 0 0 0 12 32 L68 32 A6 6 0 0 0 68 20 L62 20",
        ["LORRIVAN_FT1"] = "M14 14 L14 34 Q14 40 20 40 L60 40 Q66 40 66 34 L66 14 Q66 8 60 8 L20 8 Q14 8 14 14 " +
                      "M14 14 L24 22 M20 8 L28 17",
        ["LORRIVAN_FT2"] = "M30 11 L60 11 Q66 11 66 17 L66 34 Q66 40 60 40 L20 40 Q14 40 14 34 L14 14 Q14 8 20 8 L46 8",
        ["LORRIVAN_FT3"] = "M14 20 L14 34 Q14 40 20 40 L60 40 Q66 40 66 34 L66 20 " +
                      "M17 28 L17 14 Q17 8 23 8 L57 8 Q63 8 63 14 L63 28",
    };

    /// <summary>
    /// Every hook starts with the same horizontal run from (6,24), so the bar lines up across
    /// angles. Any angle other than 45, 90, 135 or 180 falls through to a plain straight bar.
    /// </summary>
    private static string HookPath(int angle) => angle switch
    {
        45 => "M6 24 L28 24 Q31 24 33 22 L40 15",
        90 => "M6 24 L30 24 Q35 24 35 19 L35 6",
        135 => "M6 24 L30 24 Q36 24 36 18 L36 12 Q36 7 32 9 L24 15",
        180 => "M6 24 L30 24 A8 8 0 0 0 30 8 L20 8",
        _ => "M6 24 L40 24",
    };

    /// <summary>
    /// boxW and boxH are the coordinate frame the path data was written in, while width and height
    /// are the on-screen size. Stroke is in frame units, so it scales along with the geometry.
    /// </summary>
    private static FrameworkElement Draw(string data, double boxW, double boxH,
                                         Color color, double width, double height, double stroke)
    {
        var path = new Path
        {
            Data = Geometry.Parse(data),
            Stroke = new SolidColorBrush(color),
            StrokeThickness = stroke,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
        };
        // Sizing the canvas to the full frame makes the Viewbox scale the whole frame rather than
        // the path's own bounds. This keeps the margins, so icons of different shapes line up and
        // scale identically.
        var host = new Canvas { Width = boxW, Height = boxH };
        host.Children.Add(path);
        // Uniform stretch keeps the aspect ratio. If width and height disagree with the frame
        // ratio, the icon is letterboxed instead of distorted.
        return new Viewbox { Width = width, Height = height, Child = host, Stretch = Stretch.Uniform };
    }

    public static FrameworkElement Shape(string code, Color color, double width = 80, double stroke = 3d)
    {
        // An unknown or unmapped code falls back to the straight bar LORRIVAN_FM1. A null code throws
        // from TryGetValue.
        var data = ShapePaths.TryGetValue(code, out var path) ? path : ShapePaths["LORRIVAN_FM1"];
        // The factor 0.6 is 48/80, the frame's aspect ratio; the default width 80 gives 48, which
        // is the frame at 1:1.
        return Draw(data, boxW: 80, boxH: 48, color, width, width * 0.6, stroke);
    }

    /// <summary>
    /// The height width·34/46 keeps the hook frame's ratio; the default 40 gives about 29.6.
    /// </summary>
    public static FrameworkElement Hook(int angle, Color color, double width = 40, double stroke = 3d)
        => Draw(HookPath(angle), boxW: 46, boxH: 34, color, width, width * 34 / 46, stroke);
}
