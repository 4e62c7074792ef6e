using System.Windows;
using System.Windows.Media.Imaging;

namespace Obtalix.Revit.App;

/// <summary>A part of a picture, saved as its own PNG.</summary>
internal static class ImageCrop
{
    /// <summary>
    /// Saves the part between the edges given in picture widths — each edge divided by the
    /// picture's width, so both axes share one unit — clipped to the picture.
    /// </summary>
    public static void Save(Stream source, double left, double top, double right, double bottom, string target)
    {
        var frame = BitmapDecoder.Create(source, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        double width = frame.PixelWidth;
        int x0 = (int)Math.Clamp(Math.Round(Math.Min(left, right) * width), 0, frame.PixelWidth - 1);
        int y0 = (int)Math.Clamp(Math.Round(Math.Min(top, bottom) * width), 0, frame.PixelHeight - 1);
        int x1 = (int)Math.Clamp(Math.Round(Math.Max(left, right) * width), x0 + 1, frame.PixelWidth);
        int y1 = (int)Math.Clamp(Math.Round(Math.Max(top, bottom) * width), y0 + 1, frame.PixelHeight);
        var box = new Int32Rect(x0, y0, x1 - x0, y1 - y0);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(new CroppedBitmap(frame, box)));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var file = File.Create(target);
        encoder.Save(file);
    }
}
