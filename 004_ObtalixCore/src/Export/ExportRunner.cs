using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Export;

/// <summary>
/// One job that was tried and did not work — the reason travels with the file
/// name so the window can say which and why together.
/// </summary>
public sealed record ExportFailure(ExportJob Job, string Reason);

/// <summary>
/// What an export ran and what it did — the other half of the distinction the
/// change transaction keeps between not applying and having partially applied.
/// A file already on disk is not one of those, so a failure leaves
/// <see cref="Written"/> holding the jobs that did finish.
/// </summary>
public sealed record ExportResult(
    IReadOnlyList<string> Written,
    IReadOnlyList<ExportFailure> Failures,
    bool Cancelled,
    int NotStarted)
{
    /// <summary>True only when every job was written and the run finished.</summary>
    public bool Success => Failures.Count == 0 && !Cancelled;
}

/// <summary>
/// Runs an export a job at a time — one file per job, in the order planned.
/// </summary>
/// <remarks>
/// One file fails on its own: the rest are still written, and <see
/// cref="ExportResult.Failures"/> says which did not come out. A run that
/// stopped at the first failure would leave a partially exported set with no
/// record of where it had gone.
/// </remarks>
public static class ExportRunner
{
    /// <summary>Cancel is honoured between files, never partway through one.</summary>
    /// <param name="jobs">The plan to run — already holding the final file names.</param>
    /// <param name="exporter">What writes a job composed for the host the caller is inside.</param>
    /// <param name="progress">One report per job that finished, failed or not.</param>
    public static ExportResult Run(
        IReadOnlyList<ExportJob> jobs,
        IExporter exporter,
        IProgress<ChangeProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(jobs);
        ArgumentNullException.ThrowIfNull(exporter);

        List<string> written = new();
        List<ExportFailure> failures = new();

        for (int i = 0; i < jobs.Count; i++)
        {
            // Checked only before a job starts, so a running Export always completes; NotStarted
            // counts this job and all after it.
            if (cancellationToken.IsCancellationRequested)
                return new ExportResult(written, failures, Cancelled: true, NotStarted: jobs.Count - i);

            ExportJob job = jobs[i];
            try
            {
                // Any exception, including from a cancelled export, is recorded as a failure and
                // the loop moves on to the next job.
                exporter.Export(job);
                // Only reached when Export returned normally, so Written never lists a failed
                // file.
                written.Add(job.FileName);
            }
            catch (Exception ex)
            {
                // Only the message is kept; the exception type and stack are dropped.
                failures.Add(new ExportFailure(job, ex.Message));
            }
            // Reported after success and failure alike, so the count reaches jobs.Count unless
            // cancelled; the report does not say which outcome it was.
            progress?.Report(new ChangeProgress(i + 1, jobs.Count, job.Describe()));
        }

        // A run with failures still returns Cancelled false and NotStarted 0; Success is what
        // shows the failures.
        return new ExportResult(written, failures, Cancelled: false, NotStarted: 0);
    }
}
