using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Estimate;
using Obtalix.Core.Rebar;
using Obtalix.Core.Sections;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Add-ins › Section Profile: list the section types the project has loaded and those shipped,
/// tick the set in the dialog, and load the ones chosen. The ticked set is kept with the
/// project, and the bar-bend table is set from the same window.
/// </summary>
public sealed class SectionProfileCommand : CommandBase
{
    protected override string CommandName => "Section Profile";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        // Rows combines the types already loaded in the project with the shipped ones, and the
        // ticks come from the project's set, then the user's default file.
        var types = Timed("section types", () => SectionProfile.Rows(
            RevitSectionProfile.Loaded(document), SectionProfile.Shipped()));
        var ticked = SectionProfile.Ticks(types, SectionProfileSets.Project(document), SectionSet.Load(SectionSet.DefaultFile));
        Log.Information("Section Profile opened: {Rows} types, {Ticked} ticked", types.Count, ticked.Count);
        var host = new SectionProfileHost(
            document.Title,
            document.PathName.Length > 0,
            (set, load) => Apply(document, set, load),
            set => set.Save(SectionSet.DefaultFile),
            new RebarBendHost(
                RebarBendSets.For(document),
                table => ApplyBends(document, table),
                table => table.Save(RebarBendTable.DefaultFile)));
        SectionProfileWindow.Show(types, ticked, host, commandData.Application.MainWindowHandle);
        return Result.Succeeded;
    }

    /// <summary>
    /// └─ Write the Bar Type's Bending Details from the table and keep the table in the
    /// project.
    /// </summary>
    private void ApplyBends(Document document, RebarBendTable table)
    {
        RevitTask.Current.Run(CommandName, _ =>
        {
            // The window can outlive the document, so the check runs on the Revit thread just
            // before writing.
            if (!document.IsValidObject) return;
            // The table is kept before the transaction, so it stays kept even if writing the Bar
            // Types fails.
            RebarBendSets.Keep(document, table);
            // Every later Rebar line reads this static, so it changes for all documents in the
            // session, not only this one.
            RebarBendTable.Current = table;   // a Rebar line this run adds uses the set the user just applied
            IReadOnlyList<string> pairs;
            using (var transaction = new Transaction(document, "Section Profile: ตารางงอเหล็ก → Bar Type"))
            {
                transaction.Start();
                pairs = new RevitModelWriter(document).ApplyBends(table);
                transaction.Commit();
            }
            Log.Information("Rebar bends {Source} (seismic {Seismic}) written to {Count} bar type(s): {Names}",
                table.Source, table.Seismic, pairs.Count, string.Join(", ", pairs));
            Tell($"ตั้งค่าการงอเหล็กตาม \"{table.Source}\" ใน Bar Type {pairs.Count:N0} ชนิดแล้ว", MessageKind.Info);
        });
    }

    /// <summary>
    /// └─ Keep the set, then load every missing type: one Transaction so the whole batch
    /// rolls back when any one type fails. The document is checked here first - it can have
    /// been closed since the dialog was opened.
    /// </summary>
    private void Apply(Document document, SectionSet set, IReadOnlyList<SpType> load)
    {
        RevitTask.Current.Run(CommandName, _ =>
        {
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าต่างนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", MessageKind.Info);
                return;
            }
            // The set is kept even when nothing needs loading, so unticking alone is still saved.
            SectionProfileSets.Keep(document, set);
            // Returning before the transaction leaves no empty undo entry in the model.
            if (load.Count == 0) return;
            int loaded;
            using (var transaction = new Transaction(document, $"Section Profile: โหลด {load.Count} Type"))
            {
                transaction.Start();
                try
                {
                    loaded = RevitSectionProfile.Load(new RevitModelWriter(document), load);
                    transaction.Commit();
                }
                catch (InvalidOperationException e)
                {
                    transaction.RollBack();
                    Log.Warning(e, "Section Profile could not load types");
                    Tell("โหลด Type ไม่ได้ — " + e.Message, MessageKind.Info);
                    return;
                }
            }
            Log.Information("Section Profile loaded {Loaded} type(s)", loaded);
            Tell($"โหลด {loaded:N0} Type เข้าไฟล์แล้ว", MessageKind.Info);
        });
    }
}

/// <summary>
/// The set kept beside the open file, per project. An unsaved document - no folder to keep a
/// file beside - falls back to an in-session set keyed by title.
/// </summary>
internal static class SectionProfileSets
{
    /// <summary>A document that has not been saved anywhere yet: its set lives for this session.</summary>
    private static readonly Dictionary<string, SectionSet> Unsaved = new(StringComparer.Ordinal);

    /// <summary>The project's set, or null when it has never kept one - first run, unsaved file, or an unreadable database.</summary>
    public static SectionSet? Project(Document document)
    {
        if (document.PathName.Length == 0) return Unsaved.GetValueOrDefault(document.Title);
        var databasePath = EstimateStore.PathFor(document.PathName);
        // A missing database means no set was ever kept; this avoids creating the file just to
        // read it.
        if (!File.Exists(databasePath)) return null;
        try
        {
            using var store = EstimateStore.Open(databasePath, RevitScanReader.ProjectId(document), DateTimeOffset.Now);
            return store.SectionSet();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
        {
            Log.Warning(e, "Section Profile: could not read {Path}", databasePath);
            return null;
        }
    }

    /// <summary>Keep the set beside the project, or in the session when there is no project file yet.</summary>
    public static void Keep(Document document, SectionSet set)
    {
        if (document.PathName.Length == 0)
        {
            Unsaved[document.Title] = set;
            return;
        }
        var databasePath = EstimateStore.PathFor(document.PathName);
        try
        {
            using var store = EstimateStore.Open(databasePath, RevitScanReader.ProjectId(document), DateTimeOffset.Now);
            store.SaveSectionSet(set);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
        {
            Log.Warning(e, "Section Profile: could not keep the set in {Path}", databasePath);
            // When keeping fails, the set is held for the session under the title. Project only
            // looks there for unsaved documents, so a saved file will not see it later.
            Unsaved[document.Title] = set;
        }
    }
}
