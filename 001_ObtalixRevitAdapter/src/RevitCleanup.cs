using Autodesk.Revit.DB;
using Obtalix.Core.Cleanup;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Applies a <see cref="CleanupRun"/> to an open document, or measures the size saving on a
/// short-lived copy of it. Views, schedules and template filters are deleted, then unused
/// elements are purged in bounded rounds; the purge list is re-checked from the model
/// after every round, and elements Revit never reports as unused are never deleted.
/// </summary>
public static class RevitCleanup
{
    private const int PurgeRounds = 5;

    /// <summary>
    /// Dismisses warnings raised inside the transaction so the cleanup runs without prompts.
    /// </summary>
    public static void Quiet(Transaction transaction)
    {
        var options = transaction.GetFailureHandlingOptions();
        options.SetFailuresPreprocessor(new DismissWarnings());
        // Clears failure messages on rollback so a rejected cleanup leaves no pending prompts.
        options.SetClearAfterRollback(true);
        transaction.SetFailureHandlingOptions(options);
    }

    private sealed class DismissWarnings : IFailuresPreprocessor
    {
        public FailureProcessingResult PreprocessFailures(FailuresAccessor failures)
        {
            foreach (var message in failures.GetFailureMessages())
            {
                // Only warnings are removed; errors are left for Revit's normal handling, which
                // can roll the transaction back.
                if (message.GetSeverity() == FailureSeverity.Warning)
                    failures.DeleteWarning(message);
            }
            return FailureProcessingResult.Continue;
        }
    }

    public static HashSet<ElementId> DeleteEach(Document document, IEnumerable<ElementId> ids,
        Action<ElementId, string>? failed = null, Action<int, int>? step = null)
    {
        var deleted = new HashSet<ElementId>();
        // Reuses an indexable list as is; any other sequence is materialised once so Count and
        // indexing stay stable.
        var list = ids as IReadOnlyList<ElementId> ?? [.. ids];
        for (var i = 0; i < list.Count; i++)
        {
            var id = list[i];
            step?.Invoke(i + 1, list.Count);
            // An element removed earlier in the same transaction by a cascade is skipped rather
            // than reported as a failure.
            if (document.GetElement(id) is null)
                continue;
            try { deleted.UnionWith(document.Delete(id)); }
            catch (Exception ex) { failed?.Invoke(id, ex.Message); }
        }
        return deleted;
    }

    /// <summary>
    /// One Document.Delete call per batch instead of one per element — each call crosses into
    /// Revit, and on a large cleanup that overhead alone keeps a core busy for minutes.
    /// A batch that is invalid as a whole falls back to one at a time so the report
    /// still names the elements that could not go.
    /// </summary>
    public static HashSet<ElementId> DeleteChunked(Document document, IReadOnlyList<ElementId> ids,
        Action<ElementId, string>? failed = null, Action<int, int>? step = null)
    {
        const int chunk = 100;
        var deleted = new HashSet<ElementId>();
        for (var start = 0; start < ids.Count; start += chunk)
        {
            // Reports the start index, so a run begins at 0 of n and ends with the explicit n of n
            // after the loop.
            step?.Invoke(start, ids.Count);
            var batch = new List<ElementId>(chunk);
            for (var i = start; i < Math.Min(start + chunk, ids.Count); i++)
                if (document.GetElement(ids[i]) is not null) batch.Add(ids[i]);
            if (batch.Count == 0) continue;
            try { deleted.UnionWith(document.Delete(batch)); }
            catch (Exception) { deleted.UnionWith(DeleteEach(document, batch, failed)); }
        }
        step?.Invoke(ids.Count, ids.Count);
        return deleted;
    }

    /// <summary>
    /// The reviewed deletion runs in one transaction that rolls back when a sheet or an item
    /// that must stay would go; the purge rounds follow, each in its own transaction.
    /// </summary>
    public static CleanupOutcome Apply(Document document, CleanupRun run,
        IEnumerable<string> mustStay, CleanupProgress? progress = null)
    {
        progress ??= CleanupProgress.None;
        var sheets = Sheets(document);
        var failed = new List<(CleanupItem Item, string Reason)>();
        var removed = new List<CleanupItem>();
        var purgedItems = new List<CleanupItem>();
        var deleted = 0;

        using (var transaction = new Transaction(document, "ลบวิวที่ไม่อยู่บนชีต"))
        {
            Quiet(transaction);
            transaction.Start();
            var gone = new HashSet<ElementId>();
            progress.Stage(0, 80, "ลบวิว ตาราง Template Filter");
            for (var index = 0; index < run.Delete.Count; index++)
            {
                var item = run.Delete[index];
                progress.Step(index + 1, run.Delete.Count);
                gone.UnionWith(DeleteEach(document, [RevitCleanupReader.Id(item.Id)],
                    (_, reason) => failed.Add((item, reason))));
            }
            removed.AddRange(run.Delete.Where(item => gone.Contains(RevitCleanupReader.Id(item.Id))));
            // Elements that went along with the reviewed items through Revit's cascading delete;
            // removed only holds rows whose own id vanished.
            deleted = gone.Count - removed.Count;
            // Counts must-stay ids whose element no longer resolves; an id that was already
            // missing before this run counts too and forces a rollback.
            var kept = mustStay.Count(id => document.GetElement(RevitCleanupReader.Id(id)) is null);
            // A lost sheet is measured as a drop in the total sheet count taken before any
            // deletion, so one delete cascading into a sheet rolls back the whole reviewed batch,
            // not just that item.
            if (Sheets(document) < sheets || kept > 0)
            {
                transaction.RollBack();
                return new CleanupOutcome([], 0, [], failed, kept > 0
                    ? $"รายการที่ต้องเก็บ {kept} รายการจะหายไปด้วย — ย้อนคืนทั้งหมดแล้ว ไม่มีอะไรถูกลบ"
                    : "มี Sheet หายไปด้วย — ย้อนคืนทั้งหมดแล้ว ไม่มีอะไรถูกลบ");
            }
            if (transaction.Commit() != TransactionStatus.Committed)
                return new CleanupOutcome([], 0, [], failed, "Revit ย้อนคืนการลบ — ไม่มีอะไรถูกลบ");
        }

        var purged = new List<string>();
        for (var round = 0; round < PurgeRounds && run.Purge.Count > 0; round++)
        {
            // The first round gets most of the 80 to 97 band; any later rounds share the last few
            // percent.
            progress.Stage(round == 0 ? 80 : 97, round == 0 ? 97 : 100, "Purge หลังลบวิว");
            // The purge list is rebuilt from what the model reports unused right now, so an
            // element freed by the previous round can join this one while ids already tried are
            // skipped via purged.
            var batch = CleanupApproval.PurgeRound(run.Purge,
                RevitCleanupReader.Unused(document).Select(RevitCleanupReader.Text), purged);
            // Stops early once no approved element is reported unused; at most PurgeRounds rounds
            // run either way.
            if (batch.Count == 0) break;

            using var transaction = new Transaction(document, "Purge หลังลบวิว");
            Quiet(transaction);
            transaction.Start();
            var rows = batch.ToDictionary(item => item.Id, StringComparer.Ordinal);
            var roundItems = new List<CleanupItem>();
            DeleteChunked(document, [.. batch.Select(item => RevitCleanupReader.Id(item.Id))],
                (id, reason) => failed.Add((rows[RevitCleanupReader.Text(id)], reason)), progress.Step);
            foreach (var item in batch)
            {
                // Recorded even when the delete failed, so a stubborn element is not retried in
                // every later round.
                purged.Add(item.Id);
                // Only items whose element is really gone after the batch count as purged.
                if (document.GetElement(RevitCleanupReader.Id(item.Id)) is null)
                    roundItems.Add(item);
            }
            if (transaction.Commit() == TransactionStatus.Committed)
                purgedItems.AddRange(roundItems);
        }
        return new CleanupOutcome(removed, deleted, purgedItems, failed, null);
    }

    /// <summary>
    /// Same changes on a throwaway copy, measured before and after the final compact save.
    /// The live document is never touched and its unsaved edits are never part of the copy.
    /// </summary>
    public static (CleanupSize? Size, string Note) Estimate(
        Autodesk.Revit.ApplicationServices.Application application, Document document,
        CleanupPlan plan, CleanupProgress? progress = null)
    {
        progress ??= CleanupProgress.None;
        if (document.IsModelInCloud)
            return (null, "ประเมินไม่ได้ — ไฟล์บนคลาวด์ยังไม่รองรับ");
        if (string.IsNullOrEmpty(document.PathName) || !File.Exists(document.PathName))
            return (null, "ประเมินไม่ได้ — ไฟล์ยังไม่เคยบันทึกลงดิสก์");

        var folder = Path.Combine(Path.GetTempPath(), "OBTALIX", "cleanup-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(folder);
        Document? copy = null;
        try
        {
            progress.Stage(0, 5, "คัดลอกไฟล์");
            var file = Path.Combine(folder, "source.rvt");
            // Copies the file on disk, so unsaved edits in the open document are not part of the
            // estimate.
            File.Copy(document.PathName, file);
            var options = new OpenOptions();
            if (document.IsWorkshared)
                options.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;

            progress.Stage(5, 25, "เปิดสำเนาเบื้องหลัง");
            copy = application.OpenDocumentFile(ModelPathUtils.ConvertUserVisiblePathToModelPath(file), options);
            progress.Stage(25, 45, "บันทึก Compact (ขนาดก่อนล้าง)");
            // The before size is also taken from a compact save, so the saving reflects cleanup
            // rather than compaction.
            var before = SaveCompact(copy, Path.Combine(folder, "before.rvt"));

            // The plan is reconciled against itself to get the same delete and purge lists a full
            // approval would produce.
            var measured = CleanupApproval.Reconcile(plan, plan);
            using (var transaction = new Transaction(copy, "ประเมิน"))
            {
                Quiet(transaction);
                transaction.Start();
                progress.Stage(45, 70, "ลบบนสำเนา");
                DeleteEach(copy, measured.Delete.Select(item => RevitCleanupReader.Id(item.Id)), step: progress.Step);
                progress.Stage(70, 80, "Purge บนสำเนา");
                var purged = new List<string>();
                for (var round = 0; round < PurgeRounds && measured.Purge.Count > 0; round++)
                {
                    // Progress here is the round number out of five, matching PurgeRounds.
                    progress.Step(round, PurgeRounds);
                    var batch = CleanupApproval.PurgeRound(measured.Purge,
                        RevitCleanupReader.Unused(copy).Select(RevitCleanupReader.Text), purged);
                    if (batch.Count == 0) break;
                    purged.AddRange(batch.Select(item => item.Id));
                    // A failure on a throwaway copy is not reported; the live clean never
                    // depends on this step.
                    DeleteChunked(copy, [.. batch.Select(item => RevitCleanupReader.Id(item.Id))],
                        step: (_, _) => progress.Token.ThrowIfCancellationRequested());
                }
                transaction.Commit();
            }
            progress.Stage(80, 100, "บันทึก Compact (ขนาดหลังล้าง)");
            var after = SaveCompact(copy, Path.Combine(folder, "after.rvt"));

            var note = document.IsModified
                ? "ประเมินจากสำเนาไฟล์ที่บันทึกล่าสุด (ยังไม่รวมการแก้ที่ยังไม่บันทึก) · Compact ทั้งก่อนและหลัง"
                : "ประเมินจากสำเนา · Compact ทั้งก่อนและหลัง";
            return (CleanupSize.Of(before, after), note);
        }
        catch (OperationCanceledException)
        {
            return (null, "ยกเลิกการประเมินแล้ว");
        }
        catch (Exception ex)
        {
            return (null, $"ประเมินไม่ได้ — {ex.Message}");
        }
        finally
        {
            // Cleanup failures are swallowed so they do not replace the estimate or the error
            // already being returned.
            try { copy?.Close(false); } catch (Exception) { }
            try { Directory.Delete(folder, true); } catch (Exception) { }
        }
    }

    private static long SaveCompact(Document copy, string path)
    {
        var options = new SaveAsOptions { Compact = true, OverwriteExistingFile = true, MaximumBackups = 1 };
        if (copy.IsWorkshared)
        {
            // A workshared document has to be saved as a central to be written to a new path.
            options.SetWorksharingOptions(new WorksharingSaveAsOptions { SaveAsCentral = true });
        }
        copy.SaveAs(path, options);
        return new FileInfo(path).Length;
    }

    private static int Sheets(Document document) =>
        new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).GetElementCount();
}
