/*
 * Asks the Windows shell for a file's image and writes it out as a PNG. The shell item is built
 * from the path, GetImage hands back a GDI bitmap handle, WPF turns that handle into a bitmap
 * source for the PNG encoder, and the handle is freed in finally on every path. Failures of the
 * listed kinds are logged and reported as false.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Obtalix.Revit.App.Online;

/// <summary>Windows' own picture of a file — the thumbnail Explorer shows — saved as PNG.</summary>
internal static class ShellThumbnail
{
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        /// <summary>
        /// PreserveSig keeps the HRESULT as the return value, so a failure comes back as a nonzero
        /// number instead of an exception.
        /// </summary>
        [PreserveSig] int GetImage(Size size, int flags, out nint bitmap);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Size
    {
        public int Width, Height;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(string path, nint bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceId, [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory factory);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint handle);

    /// <summary>Saves the file's thumbnail at <paramref name="size"/> pixels; false when Windows has none.</summary>
    public static bool TrySave(string path, string target, int size)
    {
        // Starts at 0 so that finally frees only a handle GetImage actually set.
        nint bitmap = 0;
        try
        {
            // PreserveSig = false on this import turns a failing HRESULT into a COMException,
            // which the catch below handles.
            SHCreateItemFromParsingName(path, 0, typeof(IShellItemImageFactory).GUID, out var factory);
            // 0 = the thumbnail, falling back to the icon when there is none.
            if (factory.GetImage(new Size { Width = size, Height = size }, 0, out bitmap) != 0) return false;
            var source = Imaging.CreateBitmapSourceFromHBitmap(bitmap, 0, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(source));
            // Creates the target's folder first, so File.Create does not fail on a missing
            // directory.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var file = File.Create(target);
            encoder.Save(file);
            return true;
        }
        catch (Exception e) when (e is COMException or IOException or UnauthorizedAccessException or DllNotFoundException or ArgumentException)
        {
            Serilog.Log.Information("Purchases: no preview for {Path} ({Reason})", path, e.Message);
            return false;
        }
        finally
        {
            // Also runs after the early false return and after any exception.
            if (bitmap != 0) DeleteObject(bitmap);
        }
    }
}
