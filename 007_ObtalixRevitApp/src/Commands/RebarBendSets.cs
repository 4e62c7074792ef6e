using Autodesk.Revit.DB;
using Obtalix.Core.Estimate;
using Obtalix.Core.Rebar;
using Obtalix.Revit.Adapter;
using Microsoft.Data.Sqlite;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// The bar-bend table kept beside the open file, per project - the same arrangement as the
/// Section Profile set. Falls back to the user's saved default table, then to the built-in ST003.
/// </summary>
internal static class RebarBendSets
{
    /// <summary>A document that has not been saved anywhere yet: its set lives for this session.</summary>
    private static readonly Dictionary<string, RebarBendTable> Unsaved = new(StringComparer.Ordinal);

    /// <summary>The table the document's own kept set holds, or null when there is none.</summary>
    private static RebarBendTable? Project(Document document)
    {
        // An unsaved document only has the session table, keyed by title.
        if (document.PathName.Length == 0) return Unsaved.GetValueOrDefault(document.Title);
        var databasePath = EstimateStore.PathFor(document.PathName);
        // No database means nothing was kept, so the fallbacks in For apply.
        if (!File.Exists(databasePath)) return null;
        try
        {
            using var store = EstimateStore.Open(databasePath, RevitScanReader.ProjectId(document), DateTimeOffset.Now);
            return store.BendTable();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
        {
            Log.Warning(e, "Rebar bends: could not read {Path}", databasePath);
            return null;
        }
    }

    /// <summary>Use the document's set for this run's Rebar lines, falling back like For does.</summary>
    public static void Use(Document document) => RebarBendTable.Current = For(document);

    /// <summary>The table to show and use: the project's kept one, else the user's saved default, else ST003.</summary>
    public static RebarBendTable For(Document document) => Project(document) ?? RebarBendTable.Load(RebarBendTable.DefaultFile) ?? RebarBendTable.St003;

    /// <summary>Keep the set beside the project, or in the session when there is no project file yet.</summary>
    public static void Keep(Document document, RebarBendTable table)
    {
        if (document.PathName.Length == 0)
        {
            Unsaved[document.Title] = table;
            return;
        }
        var databasePath = EstimateStore.PathFor(document.PathName);
        try
        {
            using var store = EstimateStore.Open(databasePath, RevitScanReader.ProjectId(document), DateTimeOffset.Now);
            store.SaveBendTable(table);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SqliteException or InvalidOperationException)
        {
            Log.Warning(e, "Rebar bends: could not keep the table in {Path}", databasePath);
            // Session fallback when keeping fails; Project reads it back only when the document
            // has no path.
            Unsaved[document.Title] = table;
        }
    }
}
