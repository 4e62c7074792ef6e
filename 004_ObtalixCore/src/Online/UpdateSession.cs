using System.Net.Http;

namespace Obtalix.Core.Online;

/// <summary>
/// One update attempt, start to finish. Holds no UI state; the pages read the step and re-render
/// on <see cref="Changed"/>. Creating the session also recovers — noting a staged install left by
/// the previous run, or noting that one began rolling back. That is the whole startup work, and
/// none of it touches the network.
/// </summary>
public sealed class UpdateSession
{
    private readonly IUpdateFiles _files;
    private readonly Func<string?> _token;
    private CancellationTokenSource? _cancel;

    public UpdateStep Step { get; private set; }

    /// <summary>The newer version while it is getting ready or already waiting to restart.</summary>
    public string? Version { get; private set; }

    public double Progress { get; private set; }

    public string? Message { get; private set; }

    /// <summary>What the app was before an update, when the last run is what carried it forward.</summary>
    public string? UpdatedFrom { get; }

    public event Action? Changed;

    public UpdateSession(IUpdateFiles files, Func<string?> token)
    {
        _files = files;
        _token = token;
        UpdatedFrom = files.UpdatedFrom();
        // A rolled-back version only sets the message; the step stays None unless a staged install
        // is also found below.
        if (files.RolledBack() is { } version)
            Message = "รุ่น " + version + " เปิดไม่สำเร็จ — กลับเป็นรุ่นเดิมแล้ว · แจ้งทีมงาน หรือติดตั้งจาก zip";
        // A staged install found at startup goes straight to Ready with its version, so the banner
        // offering a restart returns without any download.
        if (files.StagedVersion() is { } staged)
        {
            Step = UpdateStep.Ready;
            Version = staged;
        }
    }

    /// <summary>
    /// Reason recorded with <see cref="UpdatePolicy.QuarantineSource.Install"/> when this release
    /// genuinely cannot be applied automatically, so it stops being offered — otherwise the page
    /// keeps saying <em>มีรุ่นใหม่</em> and the saved banner keeps coming back forever. <c>null</c>
    /// when the current asset is expected to install cleanly.
    ///
    /// <para>A release with no signature or no package is never installable here; anything else
    /// is left to the install files to judge.</para>
    /// </summary>
    public string? CannotInstall(ReleaseInfo release)
    {
        // Either missing field rules the release out before the install files are asked.
        if (release.Signature == null || release.PackageUrl == null)
            return "รุ่นนี้ยังไม่มีลายเซ็น — ติดตั้งจาก zip";
        return _files.InstallProblem(release);
    }

    /// <summary>
    /// Downloads the release's package, checks it, and stages it in App.next for the next start,
    /// stepping through Downloading, Verifying and Ready. A failure ends in Failed with its
    /// message; a package this loader cannot take ends in NeedsZip; a cancel returns to None.
    /// </summary>
    public async Task InstallAsync(ReleaseInfo release)
    {
        if (CannotInstall(release) is { } problem)
        {
            Message = problem;
            Set(UpdateStep.NeedsZip, 0);
            return;
        }
        var token = _token();
        if (token == null)
        {
            Fail("เข้าสู่ระบบก่อน แล้วลองติดตั้งอีกครั้ง");
            return;
        }

        _cancel = new CancellationTokenSource();
        Version = release.Version;
        Message = null;
        try
        {
            ReportDownload(0);
            // Late reports of the download must not pull the step back from Verifying.
            var progress = new Progress<double>(p => { if (Step == UpdateStep.Downloading) ReportDownload(p); });
            var zip = await _files.DownloadAsync(token, release, progress, _cancel.Token);

            Set(UpdateStep.Verifying, 0);
            if (!await _files.VerifyAsync(zip, release))
            {
                Fail("ลายเซ็นของไฟล์ไม่ถูกต้อง — ไม่ได้ติดตั้ง");
                return;
            }

            switch (await _files.StageAsync(zip, release))
            {
                case StageResult.Staged:
                    Set(UpdateStep.Ready, 1);
                    break;
                case StageResult.NeedsNewLoader:
                    Message = "รุ่น " + release.Version + " ต้องใช้ตัวโหลดใหม่ — ติดตั้งจาก zip";
                    Set(UpdateStep.NeedsZip, 0);
                    break;
                default:
                    Fail("ไฟล์ของรุ่น " + release.Version + " เสีย — ไม่ได้ติดตั้ง");
                    break;
            }
        }
        catch (OperationCanceledException) when (_cancel.IsCancellationRequested)
        {
            Version = null;
            Set(UpdateStep.None, 0);
        }
        catch (Exception e)
        {
            Fail("ติดตั้งรุ่น " + release.Version + " ไม่สำเร็จ (" + e.Message + ")");
        }
    }

    /// <summary>
    /// Does nothing when no cancellation source has been created yet.
    /// </summary>
    public void Cancel() => _cancel?.Cancel();

    /// <summary>Drop a staged install the user no longer wants, and the banner offering it.</summary>
    public void CancelPending()
    {
        // The staged files go first, then version and message are cleared so the banner cannot
        // reappear from stale state.
        _files.Unstage();
        Version = null;
        Message = null;
        Set(UpdateStep.None, 0);
    }

    private void Fail(string message)
    {
        Message = message;
        Set(UpdateStep.Failed, 0);
    }

    /// <summary>
    /// Every step change passes through here, so Changed fires once per change and progress is
    /// reset alongside the step.
    /// </summary>
    private void Set(UpdateStep step, double progress)
    {
        Step = step;
        Progress = progress;
        Changed?.Invoke();
    }

    private void ReportDownload(double progress) => Set(UpdateStep.Downloading, progress);
}
