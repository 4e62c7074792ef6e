using System.Runtime.InteropServices;
using Obtalix.Core.CadSet;
using Obtalix.Core.Changes;
using Microsoft.Win32;
using Serilog;

namespace Obtalix.Revit.App.CadSet;

/// <summary>
/// Runs AutoCAD the way AutoLISP runs it on the command line: AutoCAD stays in front and waits for
/// the user. Every step waits for AutoCAD to go idle first — the busy refusal and "a prompt is
/// still open, finish it first" are the same refusal code.
/// <para>
/// This deliberately does not have a variant that runs AutoCAD hidden, in the background: the
/// macro writes its answer before AutoCAD has necessarily finished, so reading the answer no
/// longer waits for AutoCAD and the next command can be typed into a still-open prompt.
/// </para>
/// </summary>
internal sealed class AutoCadDriver
{
    /// <summary>
    /// 0x80010001 is RPC_E_CALL_REJECTED, the code AutoCAD returns when it refuses a COM call. The
    /// unchecked cast is needed because the value does not fit in a positive int.
    /// </summary>
    private const int CallRejected = unchecked((int)0x80010001);
    private static readonly TimeSpan Patience = TimeSpan.FromMinutes(10);

    private readonly AutoCadInstall _install;
    private readonly IProgress<ChangeProgress> _progress;
    private readonly CancellationToken _cancel;
    private string _step = string.Empty;
    private dynamic? _acad;
    private dynamic? _host;
    private int _completed;
    private int _total = 1;

    public AutoCadDriver(AutoCadInstall install, IProgress<ChangeProgress> progress, CancellationToken cancel)
    {
        _install = install;
        _progress = progress;
        _cancel = cancel;
    }

    public static IReadOnlyList<AutoCadInstall> Installed()
    {
        var found = new List<AutoCadInstall>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Autodesk\\AutoCAD");
            if (key is null) return found;
            foreach (var product in key.GetSubKeyNames())
            {
                using var entry = key.OpenSubKey(product);
                foreach (var version in entry?.GetSubKeyNames() ?? [])
                {
                    using var details = entry!.OpenSubKey(version);
                    // Version keys with no install folder are skipped rather than failing the
                    // scan.
                    if (details?.GetValue("AcadLocation") is not string directory) continue;
                    // A release that YearOf cannot place is left out of the list.
                    if (AutoCadReleases.YearOf(product, details.GetValue("ProductName") as string) is not { } year) continue;
                    var executable = Path.Combine(directory, "acad.exe");
                    if (File.Exists(executable))
                    {
                        found.Add(new AutoCadInstall(year, AutoCadReleases.ProgIdOf(product), executable));
                        // Only the first version of each product key with an existing acad.exe is
                        // kept, so each product yields at most one install.
                        break;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Warning(ex, "Could not read the AutoCAD installs from the registry");
        }
        return found;
    }

    public void Start(string plugin)
    {
        Say("กำลังเปิด AutoCAD");
        _acad = Running() ?? Create();
        Retry(() => _acad!.Visible = true);
        WaitIdle();
        _host = Retry(() => _acad!.Documents.Add());
        WaitIdle();
        // AutoCAD asks yes/no the first time a DLL is loaded.
        Say("กำลังโหลดปลั๊กอิน OBTALIX ใน AutoCAD (ครั้งแรก AutoCAD จะถามก่อนโหลด)");
        // The trailing newline submits the line, just as Enter would on the command line.
        Send($"(command \"_.NETLOAD\" \"{Lisp(plugin)}\")\n");
    }

    public void Page(string dwg, string page)
    {
        _cancel.ThrowIfCancellationRequested();
        var doc = Retry(() => _acad!.Documents.Open(dwg, true));
        WaitIdle();
        // Flatten first; it rebuilds the layout we are printing. CTAB is AutoCAD's name for the
        // layout that is being edited — each drawing has one.
        Retry(() => doc.SendCommand("KHFLATDIMS\n"));
        WaitIdle();
        // The first paper layout is made current before exporting, so only that one layout becomes
        // the page.
        Retry(() => doc.SendCommand($"(setvar \"CTAB\" (car (layoutlist)))(command \"_.EXPORTLAYOUT\" \"{Lisp(page)}\")\n"));
        WaitIdle();
        // The drawing was opened read-only and closes without saving, so the flattening is never
        // written back to the source file.
        Retry(() => doc.Close(false));
        WaitIdle();
        // SendCommand returns no result, so the page file existing is the only proof that the
        // export worked.
        if (!File.Exists(page))
            throw new InvalidOperationException($"AutoCAD แปลง {Path.GetFileName(dwg)} เป็นหน้ากระดาษไม่สำเร็จ");
    }

    public void Merge(string jobFile, string output)
    {
        _cancel.ThrowIfCancellationRequested();
        var answer = output + ".result";
        // Any answer left from an earlier run is removed first, so only a file written by this
        // command can be read as its result.
        File.Delete(answer);
        // Each newline answers one prompt: the first runs KHCADSET, the second gives it the job
        // file path.
        Send($"KHCADSET\n{jobFile}\n");
        // A missing answer file is treated as a failure with a fixed message. That way, an
        // unloaded plugin and a plugin that says "failed" end in the same path.
        var result = File.Exists(answer) ? File.ReadAllText(answer) : "failed\nปลั๊กอินไม่ได้ตอบกลับ — AutoCAD อาจไม่ยอมโหลดปลั๊กอิน OBTALIX";
        if (!result.StartsWith("ok", StringComparison.Ordinal))
        {
            Log.Warning("KHCADSET failed: {Answer}", result);
            // The second line of the answer is a message the user reads; the rest is the exception
            // type and stack trace, which belong in the log and not on the dialog.
            var reason = result.Split('\n').Skip(1).FirstOrDefault()?.Trim() ?? "ไม่ทราบสาเหตุ";
            throw new InvalidOperationException($"AutoCAD รวมไฟล์ไม่สำเร็จ: {reason}");
        }
    }

    public void Show(string dwg)
    {
        // The drawing that was printed is still open behind the command line; closing it keeps the
        // screen to what the user is about to work with.
        try
        {
            // If Start never created the command drawing, _host is null and nothing is closed.
            Retry(() => _host?.Close(false));
            WaitIdle();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not close the command drawing in AutoCAD");
        }
        // This drawing opens editable, unlike the read-only opens in Page.
        Retry(() => _acad!.Documents.Open(dwg, false));
    }

    [DllImport("ole32.dll", CharSet = CharSet.Unicode)]
    private static extern int CLSIDFromProgID(string progId, out Guid clsid);

    [DllImport("oleaut32.dll")]
    private static extern int GetActiveObject(ref Guid clsid, IntPtr reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object obj);

    private object? Running()
    {
        try
        {
            // A nonzero result means the ProgId is not registered. The method returns null and
            // Start falls back to Create.
            if (CLSIDFromProgID(_install.ProgId, out var clsid) != 0) return null;
            // Nonzero here means no instance is running.
            return GetActiveObject(ref clsid, IntPtr.Zero, out var obj) == 0 ? obj : null;
        }
        catch (COMException)
        {
            return null;
        }
    }

    private object Create()
    {
        var type = Type.GetTypeFromProgID(_install.ProgId)
                   ?? throw new InvalidOperationException($"เปิด AutoCAD {_install.Year} ไม่ได้ — ไม่พบในระบบ COM ของเครื่อง");
        return Retry(() => Activator.CreateInstance(type)!)!;
    }

    private void Send(string text)
    {
        WaitIdle();
        Retry(() => _host!.SendCommand(text));
        WaitIdle();
    }

    // AutoCAD refuses COM calls while it is busy. Each refusal code has to be tried again yet none
    // gives the time AutoCAD needs, so every call waits here for AutoCAD to be idle and steady
    // before it makes one.
    private void WaitIdle()
    {
        var deadline = DateTime.UtcNow + Patience;
        while (DateTime.UtcNow < deadline)
        {
            _cancel.ThrowIfCancellationRequested();
            try
            {
                if ((bool)_acad!.GetAcadState().IsQuiescent)
                {
                    // One long silence is not proof enough — the dialog that arrives late has not
                    // been asked for yet. A second reading after a pause is.
                    Pause(300);
                    if ((bool)_acad.GetAcadState().IsQuiescent) return;
                }
            }
            catch (COMException)
            {
            }
            Pause(250);
        }
        throw new TimeoutException("AutoCAD ไม่ว่างนานเกินไป — ดูที่หน้าต่าง AutoCAD ว่ามีคำถามค้างอยู่หรือไม่");
    }

    private T? Retry<T>(Func<T?> call)
    {
        // This 2-minute limit is per call and separate from WaitIdle's 10 minutes. Once it passes,
        // the filters below are false and the exception reaches the caller.
        var deadline = DateTime.UtcNow + TimeSpan.FromMinutes(2);
        while (true)
        {
            _cancel.ThrowIfCancellationRequested();
            try
            {
                return call();
            }
            catch (COMException ex) when (ex.HResult == CallRejected && DateTime.UtcNow < deadline)
            {
                Pause(300);
            }
            catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) when (DateTime.UtcNow < deadline)
            {
                Pause(300);
            }
        }
    }

    private void Retry(Action call)
    {
        // Wraps the action so it uses the same retry loop; the 0 is discarded.
        Retry<int>(() =>
        {
            call();
            return 0;
        });
    }

    /// <summary>
    /// Sets where the next status line will say AutoCAD has got to; carries the count on to the
    /// line that follows.
    /// </summary>
    public void Say(string step, int completed, int total)
    {
        _completed = completed;
        // A zero or negative total becomes 1, so progress never divides by zero.
        _total = Math.Max(1, total);
        Say(step);
    }

    /// <summary>
    /// Waits this long and tells the dialog the work has not stopped — the count, once set, would
    /// otherwise freeze on the last information line until AutoCAD answers again.
    /// </summary>
    private void Pause(int milliseconds)
    {
        Thread.Sleep(milliseconds);
        // The last count and step are sent again on every pause, so even a long wait keeps
        // reporting.
        _progress.Report(new ChangeProgress(_completed, _total, _step));
    }

    private void Say(string step)
    {
        _step = step;
        _progress.Report(new ChangeProgress(_completed, _total, step));
    }

    /// <summary>AutoLISP strings cannot hold a backslash that is not an escape.</summary>
    private static string Lisp(string path) => path.Replace('\\', '/').Replace("\"", "\\\"");
}
