using Obtalix.Core.Estimate.Library;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Serilog;
using System.Windows;

namespace Obtalix.Revit.App.Commands;

/// <summary>The WBS (Work Breakdown Structure) window on the estimate library.</summary>
public sealed class WbsCommand : CommandBase
{
    protected override string CommandName => "WBS";
    protected override Result Run(ExternalCommandData commandData) =>
        EstimateLibrary.Open(CommandName, commandData, (store, owner) => EstimateLibraryWindows.Wbs(store, owner));
}

/// <summary>The Cost Classification window on the estimate library.</summary>
public sealed class CostCommand : CommandBase
{
    protected override string CommandName => "Cost";
    protected override Result Run(ExternalCommandData commandData) =>
        EstimateLibrary.Open(CommandName, commandData, (store, owner) => EstimateLibraryWindows.Cost(store, owner));
}

/// <summary>The recipe window: the assembly code window opened on <c>B10</c>, with the active
/// project's table.</summary>
public sealed class RecipeCommand : CommandBase
{
    protected override string CommandName => "สูตร";
    protected override Result Run(ExternalCommandData commandData) =>
        EstimateLibrary.Open(CommandName, commandData, (store, owner) => EstimateLibraryWindows.AssemblyCodes(store, owner, "B10", EstimateLibrary.ProjectTable(CommandName)));
}

/// <summary>The UniFormat link window on the estimate library.</summary>
public sealed class UniFormatCommand : CommandBase
{
    protected override string CommandName => "UniFormat";
    protected override Result Run(ExternalCommandData commandData) =>
        EstimateLibrary.Open(CommandName, commandData, (store, owner) => UniFormatLinkWindow.Create(store, owner));
}

/// <summary>The Assembly Code window on the estimate library, with the active project's table.</summary>
public sealed class AssemblyCodeCommand : CommandBase
{
    protected override string CommandName => "Assembly Code";
    protected override Result Run(ExternalCommandData commandData) =>
        EstimateLibrary.Open(CommandName, commandData, (store, owner) => EstimateLibraryWindows.AssemblyCodes(store, owner, null, EstimateLibrary.ProjectTable(CommandName)));
}

/// <summary>The facts every estimate command rests on: the ONE library file
/// (under <c>%APPDATA%\OBTALIX\Revit</c>), and each command's window on it, reopened rather than
/// doubled.</summary>
internal static class EstimateLibrary
{
    /// <summary>
    /// Keyed by command name with ordinal comparison; an entry lives exactly as long as its window
    /// is open.
    /// </summary>
    private static readonly Dictionary<string, Window> Open_ = new(StringComparer.Ordinal);

    /// <summary>The host of the active project's code table: reading it and loading a library file
    /// into it both run on Revit's idle, under the command's own <paramref name="name"/>.</summary>
    public static ProjectTableHost ProjectTable(string name) => new(
        id => RevitReadinessReader.CategoryId(id),
        done => RevitTask.Current.Run(name, app =>
        {
            // A family document has no project table to read.
            Document document = app.ActiveUIDocument?.Document;
            // Null tells the window there is no table, both with no open document and in a family
            // document.
            done(document is null || document.IsFamilyDocument ? null : RevitAssemblyCodeWriter.ReadProjectTable(document));
        }),
        (path, codes, done) => RevitTask.Current.Run(name, app =>
        {
            // Active document only, and failures are reported back.
            Document document = app.ActiveUIDocument?.Document;
            // With no document the load is not attempted; the message is returned as the problem
            // and nothing is logged.
            if (document is null) done(new(null, codes, "เปิดโปรเจกต์ใน Revit ก่อน"));
            else
            {
                // A null problem means success, logged as "ok".
                string problem = RevitAssemblyCodeWriter.LoadProjectTable(document, path);
                Log.Information("Assembly Code library ({Codes} codes) loaded into {Model}: {Problem}", codes, document.Title, problem ?? "ok");
                done(new(document.Title, codes, problem));
            }
        }));

    /// <summary>The shared open/reopen path — one window per command. Opens the
    /// <see cref="LibraryStore"/>, hands it to <paramref name="build"/> with Revit's
    /// <see cref="UIApplication.MainWindowHandle"/> as the owner, and closes the store with
    /// the window.</summary>
    public static Result Open(string name, ExternalCommandData commandData, Func<LibraryStore, nint, Window> build)
    {
        // A second run of the same command brings the existing window forward instead of opening
        // another store on the file.
        if (Open_.TryGetValue(name, out Window open))
        {
            // Activate alone does not restore a minimized window.
            if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
            open.Activate();
            return Result.Succeeded;
        }
        // Checked before Open, which creates the file, so the first-creation log fires only once.
        bool firstOpen = !File.Exists(Path);
        LibraryStore store = LibraryStore.Open(Path, DateTimeOffset.Now);
        if (firstOpen) Log.Information("Estimate library created at {Path} from the obtalixcenter seed", Path);
        Window window;
        try { window = build(store, commandData.Application.MainWindowHandle); }
        catch { store.Dispose(); throw; }
        // The store stays open for the window's whole life and is released only on close, along
        // with the registry entry.
        window.Closed += (_, _) => { Open_.Remove(name); store.Dispose(); Log.Information("{Window} window closed", name); };
        // Registered before Show so a reentrant call during showing finds the window.
        Open_[name] = window;
        window.Show();
        Log.Information("{Window} window opened on {Path}", name, Path);
        return Result.Succeeded;
    }

    public static string Path => LibraryStore.PathIn(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit"));
}
