using System.Runtime.InteropServices;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Microsoft Print to PDF asks for the file name in its own "Save Print Output As" dialog, even
/// when the print names a file. While an answer is held, that dialog is answered with the given
/// path as soon as it opens; disposing the answer stops the watch.
/// </summary>
internal sealed class PrintSaveDialog : IDisposable
{
    private const string Title = "Save Print Output As";
    private const uint SetText = 0x000C, Command = 0x0111;
    private const int Ok = 1;

    private readonly CancellationTokenSource _stop = new();
    private readonly Task _watch;

    private PrintSaveDialog(string path) => _watch = Task.Run(() => Watch(path, _stop.Token));

    public static PrintSaveDialog Answer(string path) => new(path);

    public void Dispose()
    {
        _stop.Cancel();
        _watch.Wait();
        _stop.Dispose();
    }

    private static void Watch(string path, CancellationToken stop)
    {
        // The dialog is a Windows one; elsewhere there is nothing to answer.
        if (!OperatingSystem.IsWindows()) return;
        while (!stop.WaitHandle.WaitOne(100))
        {
            IntPtr dialog = FindWindow("#32770", Title);
            if (dialog == IntPtr.Zero) continue;
            // The file name box is the Edit inside the ComboBox inside the dialog's ComboBoxEx32.
            IntPtr box = FindWindowEx(dialog, IntPtr.Zero, "ComboBoxEx32", null);
            IntPtr combo = box == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(box, IntPtr.Zero, "ComboBox", null);
            IntPtr edit = combo == IntPtr.Zero ? IntPtr.Zero : FindWindowEx(combo, IntPtr.Zero, "Edit", null);
            if (edit == IntPtr.Zero) continue;
            SendMessage(edit, SetText, IntPtr.Zero, path);
            SendMessage(dialog, Command, Ok, null);
        }
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindow(string className, string windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string className, string? windowName);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, uint message, IntPtr wParam, string? lParam);
}
