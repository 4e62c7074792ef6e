/*
 * Counts pages and renders single pages to WPF bitmaps through Docnet's shared reader, holding one
 * lock for every call. Render takes a 1-based page number, reads the page as BGRA pixels at the
 * given scale, flattens them onto white and returns a frozen bitmap.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;

namespace Obtalix.Pdf;

public static class PdfPages
{
    /// <summary>
    /// Both Count and Render hold this lock, so only one reader from the shared DocLib.Instance is
    /// open at a time.
    /// </summary>
    private static readonly object Gate = new();

    public static int Count(string path)
    {
        lock (Gate)
        using (var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(1d)))
            return reader.GetPageCount();
    }

    public static BitmapSource Render(string path, int page, double scale)
    {
        lock (Gate)
        using (var reader = DocLib.Instance.GetDocReader(path, new PageDimensions(scale)))
        using (var pageReader = reader.GetPageReader(page - 1))
        {
            int width = pageReader.GetPageWidth();
            int height = pageReader.GetPageHeight();
            byte[] bgra = pageReader.GetImage();
            // Modifies the buffer in place before BitmapSource.Create copies it.
            Composite(bgra);
            // Stride is width * 4 because Bgra32 uses four bytes per pixel.
            var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, width * 4);
            // Frozen so the bitmap can be used from threads other than the one that created it.
            bitmap.Freeze();
            return bitmap;
        }
    }

    /// <summary>Blend transparency over white — PDFium renders empty areas transparent.</summary>
    private static void Composite(byte[] bgra)
    {
        for (int i = 0; i < bgra.Length; i += 4)
        {
            int a = bgra[i + 3];
            // Example: a fully transparent pixel (a = 0) becomes 255, which is white. With a = 128
            // and a channel of 0, the result is 0 + 127 = 127. The result never exceeds 255.
            for (int c = 0; c < 3; c++)
                bgra[i + c] = (byte)(bgra[i + c] * a / 255 + (255 - a));
            bgra[i + 3] = 255;
        }
    }
}
