using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obtalix.Revit.App;

/// <summary>
/// A picture faded toward white, saved as PNG — the see-through look a Revit image cannot give
/// itself.
/// </summary>
internal static class ImageFade
{
    /// <summary>Writes <paramref name="original"/> faded by <paramref name="percent"/> (0 = as is, 100 = white) to <paramref name="target"/>.</summary>
    public static void Save(string original, string target, int percent)
    {
        var frame = BitmapDecoder.Create(new Uri(Path.GetFullPath(original)), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
        var pixels = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
        int stride = pixels.PixelWidth * 4;
        var bytes = new byte[stride * pixels.PixelHeight];
        pixels.CopyPixels(bytes, stride, 0);
        var keep = 1 - Math.Clamp(percent, 0, 100) / 100.0;
        for (int i = 0; i < bytes.Length; i += 4)
            for (int channel = 0; channel < 3; channel++)
                bytes[i + channel] = (byte)Math.Round(255 - (255 - bytes[i + channel]) * keep);
        var faded = BitmapSource.Create(pixels.PixelWidth, pixels.PixelHeight, frame.DpiX, frame.DpiY, PixelFormats.Bgra32, null, bytes, stride);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(faded));
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var file = File.Create(target);
        encoder.Save(file);
    }
}
