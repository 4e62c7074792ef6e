using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Events;
using Obtalix.Core.Changes;
using Obtalix.Core.Online;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Online;
using Obtalix.Ui;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Serilog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// The Library Asset dockable pane: lists the library's families and places
/// or loads them into the open model.
/// </summary>
public sealed class LibraryAssetCommand : CommandBase
{
    /// <summary>The dockable pane's id — shared with the Ribbon's smart button.</summary>
    public static readonly DockablePaneId PaneId = new(new Guid("a83c51e2-7f04-4d6b-b9a2-41e6d0c7f915"));

    /// <summary>The pane's host. Created once; Revit re-parents it as the pane shows and hides.</summary>
    private static readonly Border Host = new() { Background = Brushes.White };

    /// <summary>The once-registered flag.</summary>
    private static bool _registered;

    /// <summary>The live session. Null until the pane is first shown.</summary>
    private static LibraryAssetSession? _session;

    /// <summary>One library re-read at a time.</summary>
    private static bool _reading;

    /// <summary>The family types index the session reads.</summary>
    private static readonly FamilyTypeIndex Types = new();

    protected override string CommandName => "Library Asset";
    protected override bool NeedsLicense => false;

    /// <summary>
    /// A drag's cargo: the asset's Id and Type (null when no Type is named).
    /// </summary>
    private sealed record DropItem(int Id, string? Type);

    /// <summary>
    /// Registers the pane and opens the panel whenever the pane is shown. A
    /// one-shot Idling handler covers a pane that is already shown at startup.
    /// </summary>
    public static void Register(UIControlledApplication application)
    {
        try
        {
            application.RegisterDockablePane(PaneId, "Library Asset", new Provider());
            // The flag is set only after RegisterDockablePane returns. A registration that throws
            // leaves it false, and Run then warns instead of calling GetDockablePane.
            _registered = true;
            application.DockableFrameVisibilityChanged += (_, e) =>
            {
                if (e.PaneId == PaneId && e.DockableFrameShown) Open();
            };
            application.Idling += Once;
        }
        catch (Exception ex) when (ex is ApplicationException or ArgumentException or InvalidOperationException)
        {
            Log.Warning(ex, "Library Asset pane not registered");
        }

        void Once(object? sender, IdlingEventArgs e)
        {
            // The handler unsubscribes before doing anything else, so it runs on the first Idling
            // only, even when GetDockablePane throws.
            application.Idling -= Once;
            try
            {
                // DockableFrameVisibilityChanged does not fire for a pane that Revit restores as
                // already shown. This check fills that pane on the first idle instead.
                if (sender is UIApplication app && app.GetDockablePane(PaneId).IsShown()) Open();
            }
            catch (Exception ex) when (ex is ApplicationException or ArgumentException or InvalidOperationException)
            {
                Log.Warning(ex, "Library Asset pane not filled at start");
            }
        }
    }

    /// <summary>
    /// Toggles the pane; showing it also opens the panel.
    /// </summary>
    protected override Result Run(ExternalCommandData commandData)
    {
        // When registration failed at startup, GetDockablePane below would throw for the unknown
        // id, so the command stops here.
        if (!_registered)
        {
            Tell("แผง Library Asset ยังไม่พร้อม — ปิดแล้วเปิด Revit ใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        var pane = commandData.Application.GetDockablePane(PaneId);
        if (pane.IsShown())
        {
            pane.Hide();
            return Result.Succeeded;
        }
        pane.Show();
        Open();
        return Result.Succeeded;
    }

    /// <summary>
    /// Builds the session and the panel once, then re-reads the library unless
    /// a read is already running.
    /// </summary>
    private static void Open()
    {
        try
        {
            if (_session is null)
            {
                // The session and the panel are built only on the first Open. Later Opens reuse
                // them, and Host keeps the same child across every show and hide.
                _session = new LibraryAssetSession(OnlineServices.Library(new OnlineCommand.RevitFamilyModel()), new PicksFile(), new Online.TypeSetIndex(), Types);
                Host.Child = new LibraryAssetPanel(_session, Drag, Place, SignIn, Load).Element;
            }
            // Open runs from the Ribbon command, from the pane's visibility event and from the
            // startup Idling handler. Without this guard, a second call made while RefreshAsync is
            // still awaiting would start a second concurrent read of the same session.
            if (_reading) return;
            _reading = true;
            var session = _session;
            OnlineDialogRun(async () =>
            {
                // The flag is cleared in finally so that a failed or thrown refresh does not block
                // every later Open. OnlineDialogRun logs the exception itself.
                try { await session.RefreshAsync(); }
                finally { _reading = false; }
            });
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Library Asset: could not open");
        }
    }

    /// <summary>
    /// This is async void so that callers on the Revit UI thread can fire and forget. Every
    /// exception has to be caught here, because an exception escaping an async void method is not
    /// observed by any caller.
    /// </summary>
    private static async void OnlineDialogRun(Func<Task> work)
    {
        try { await work(); }
        catch (Exception ex) { Log.Error(ex, "Library Asset"); }
    }

    /// <summary>
    /// Starts a Revit drag of a library card; the drop places it.
    /// </summary>
    private static void Drag(int id, string? type)
    {
        // A card with no drop path is never dragged, so a drop never reaches PlaceNow without a
        // file.
        if (_session?.DropPath(id) is null) return;
        try { UIApplication.DoDragDrop(new DropItem(id, type), new Drop()); }
        catch (Exception ex) when (ex is ApplicationException or InvalidOperationException)
        {
            Log.Warning(ex, "Library Asset: drag of {Id}", id);
        }
    }

    /// <summary>
    /// The card's Place link: runs the same placement as a drop through the
    /// named external event.
    /// </summary>
    private static void Place(int id, string? type) => RevitTask.Current.Run("Library Asset", app => PlaceNow(app.ActiveUIDocument, id, type));

    /// <summary>
    /// The panel's sign-in link: opens OBTALIX Online through the named
    /// external event.
    /// </summary>
    private static void SignIn() => RevitTask.Current.Run("OBTALIX ออนไลน์", app => OnlineCommand.ShowOnline(app));

    /// <summary>
    /// One placement, from a drop or the Place link. A TypeSet copies its
    /// types; a named Type loads and places that Type; a family with several
    /// types opens its type choice; otherwise the family is loaded when the
    /// model's copy is older and its first type is placed.
    /// </summary>
    private static void PlaceNow(UIDocument? ui, int id, string? typeName = null)
    {
        // This reads the field into a local so that the whole placement, including the catch
        // block, works against one session.
        var session = _session;
        if (session is null) return;
        try
        {
            var document = ui?.Document;
            if (document is null || document.IsFamilyDocument)
            {
                session.Tell("เปิดโมเดลก่อน แล้วค่อยลากแฟมิลี่ลงวิว");
                return;
            }
            // A schedule, a browser or a report takes no placement.
            if (ui!.ActiveView is ViewSchedule or { ViewType: ViewType.ProjectBrowser or ViewType.Report or ViewType.SystemBrowser })
            {
                session.Tell("เปิดแปลน รูปตัด หรือวิว 3D ก่อน แล้วลากลงวิวนั้น");
                return;
            }
            var family = session.Find(id);
            if (family is null) return;
            var path = session.DropPath(id);
            if (path is null) return;
            // The version the model already holds.
            var inModel = RevitOnlineFamilies.ReadVersions(document).GetValueOrDefault(id);
            if (TypeSet.IsTypeSet(family))
            {
                // A sheet takes no TypeSet's types.
                if (ui.ActiveView is ViewSheet)
                {
                    session.Tell("เปิดแปลน รูปตัด หรือวิว 3D ก่อน แล้วลากลงวิวนั้น");
                    return;
                }
                PlaceTypes(ui, session, family, path, inModel, typeName);
                return;
            }
            // A named Type loads and places that Type alone.
            if (typeName is not null)
            {
                PlaceOneType(ui, session, family, path, inModel, typeName);
                return;
            }
            // The type names come from the library file, not from the model. An unreadable file
            // gives an empty list, and the family then falls through to load and place its first
            // type.
            if (TypeNamesOf(ui.Application.Application, family, path).Count > 1)
            {
                OnlineDialogRun(async () => await session.OpenFamilyAsync(id));
                return;
            }
            // A single-type family is loaded first when the model's copy is older.
            if (inModel < family.Version)
            {
                var plan = OnlineFamilyChangeSet.Build([new FamilyLoad(family, path)]);
                var result = ApplyChangeSet(document, plan);
                if (!result.Success)
                {
                    session.Tell($"{family.Name}: " + string.Join(" · ", result.Failures.Select(f => f.Reason)));
                    return;
                }
            }
            // The family is looked up again after the load, because the change set may have
            // replaced the element found before.
            var revitFamily = RevitOnlineFamilies.Find(document, id);
            var typeId = revitFamily?.GetFamilySymbolIds().FirstOrDefault();
            if (typeId is null || document.GetElement(typeId) is not ElementType type)
            {
                session.Tell($"{family.Name}: ไม่พบ Type ในแฟมิลี่นี้");
                return;
            }
            var wrongView = WrongView(ui, type);
            if (wrongView is not null)
            {
                // The family is loaded, but the active view does not take it.
                session.Placed(id);
                session.Tell($"{family.Name}: {wrongView}");
                OnlineDialogRun(session.Library.ReadModelAsync);
                return;
            }
            // PostRequestForElementTypePlacement only queues Revit's placement tool, which runs
            // after this handler returns. Later lines cannot tell whether the user actually placed
            // anything.
            ui.PostRequestForElementTypePlacement(type);
            session.Tell(null);
            session.Placed(id);
            Log.Information("Library Asset: placing {Family} ({Id}) in {View}", family.Name, id, ui.ActiveView?.Title);
            OnlineDialogRun(session.Library.ReadModelAsync);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Library Asset: could not place {Id}", id);
            session.Tell("วางแฟมิลี่ไม่สำเร็จ — " + ex.Message);
        }
    }

    /// <summary>
    /// What the active view cannot accept, or null when it can: on a sheet only
    /// title blocks and annotation types place, and a title block places only
    /// on a sheet.
    /// </summary>
    private static string? WrongView(UIDocument ui, ElementType type)
    {
        var titleBlock = type.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks;
        if (ui.ActiveView is ViewSheet)
        {
            // On a sheet, only title blocks and annotation categories pass. A type with no
            // category counts as neither and is refused.
            return titleBlock || type.Category?.CategoryType == CategoryType.Annotation
                ? null
                : "โหลดเข้าโมเดลแล้ว แต่วางบนชีตไม่ได้ — เปิดแปลน รูปตัด หรือวิว 3D แล้วลากลงวิวนั้น";
        }
        return titleBlock ? "โหลดเข้าโมเดลแล้ว — กระดาษ (Title Block) วางได้บนชีตเท่านั้น เปิดชีตก่อนแล้วลากลงชีต" : null;
    }

    /// <summary>
    /// The family file's type names; none when the file cannot be read.
    /// </summary>
    private static IReadOnlyList<string> TypeNamesOf(Autodesk.Revit.ApplicationServices.Application application, CatalogFamily family, string path)
    {
        try
        {
            return Types.Names(application, family, path);
        }
        catch (Exception ex) when (ex is ApplicationException or InvalidOperationException)
        {
            Log.Warning(ex, "Library Asset: types of {Path} not read", path);
            return [];
        }
    }

    /// <summary>
    /// One Type of a family: loaded by name through <see cref="RevitOnlineFamilies.LoadType"/>
    /// when the model does not hold it in the current version, then placed
    /// unless only a load was asked for.
    /// </summary>
    private static void PlaceOneType(UIDocument ui, LibraryAssetSession session, CatalogFamily family, string path, int inModel, string typeName, bool place = true)
    {
        var document = ui.Document;
        var revit = RevitOnlineFamilies.Find(document, family.Id);
        var types = revit is null
            ? []
            : revit.GetFamilySymbolIds().Select(document.GetElement).OfType<FamilySymbol>().ToList();
        // An existing symbol is reused only when the model's copy is current. Otherwise the type
        // is loaded again from the file, so a stale copy is never placed.
        var symbol = inModel >= family.Version ? types.FirstOrDefault(s => s.Name == typeName) : null;
        if (symbol is null)
        {
            // LoadType is called inside an open transaction. The placement request comes after
            // Commit, because Revit cannot start its placement tool while a transaction is open.
            using var tx = new Transaction(document, $"Library Asset: {family.Name} : {typeName}");
            tx.Start();
            symbol = RevitOnlineFamilies.LoadType(document, path, typeName, family.Id, family.Version);
            tx.Commit();
        }
        // This runs for both load and place, so a Load link also updates the card's state and
        // triggers a model re-read.
        session.Placed(family.Id);
        OnlineDialogRun(session.Library.ReadModelAsync);
        if (!place)
        {
            session.Tell($"โหลด {typeName} เข้าโมเดลแล้ว");
            Log.Information("Library Asset: loaded {Family} : {Type} ({Id})", family.Name, typeName, family.Id);
            return;
        }
        var wrongView = WrongView(ui, symbol);
        if (wrongView is not null)
        {
            session.Tell($"{typeName}: {wrongView}");
            return;
        }
        ui.PostRequestForElementTypePlacement(symbol);
        session.Tell(null);
        Log.Information("Library Asset: placing {Family} : {Type} ({Id}) in {View}", family.Name, typeName, family.Id, ui.ActiveView?.Title);
    }

    /// <summary>
    /// The card's Load link: through the named external event, loads the
    /// TypeSet's types, the named Type or the whole family, with no placement
    /// request after.
    /// </summary>
    private static void Load(int id, string? typeName) => RevitTask.Current.Run("Library Asset", app =>
    {
        var session = _session;
        if (session is null) return;
        try
        {
            var ui = app.ActiveUIDocument;
            var document = ui?.Document;
            if (document is null || document.IsFamilyDocument)
            {
                session.Tell("เปิดโมเดลก่อน แล้วค่อยโหลด Type");
                return;
            }
            var family = session.Find(id);
            if (family is null) return;
            var path = session.DropPath(id);
            if (path is null) return;
            var inModel = RevitOnlineFamilies.ReadVersions(document).GetValueOrDefault(id);
            if (TypeSet.IsTypeSet(family))
            {
                PlaceTypes(ui!, session, family, path, inModel, typeName, place: false);
            }
            else if (typeName is not null)
            {
                PlaceOneType(ui!, session, family, path, inModel, typeName, place: false);
            }
            else
            {
                LoadWhole(document, session, family, path, inModel);
            }
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Library Asset: could not load {Id} {Type}", id, typeName);
            session.Tell("โหลด Type ไม่สำเร็จ — " + ex.Message);
        }
    });

    /// <summary>
    /// A whole family from the library: loaded when the model's copy is older,
    /// with no placement request.
    /// </summary>
    private static void LoadWhole(Autodesk.Revit.DB.Document document, LibraryAssetSession session, CatalogFamily family, string path, int inModel)
    {
        if (inModel < family.Version)
        {
            var plan = OnlineFamilyChangeSet.Build([new FamilyLoad(family, path)]);
            var result = ApplyChangeSet(document, plan);
            if (!result.Success)
            {
                session.Tell($"{family.Name}: " + string.Join(" · ", result.Failures.Select(f => f.Reason)));
                return;
            }
        }
        session.Placed(family.Id);
        session.Tell($"โหลด {family.Name} เข้าโมเดลแล้ว");
        Log.Information("Library Asset: loaded {Family} ({Id})", family.Name, family.Id);
        OnlineDialogRun(session.Library.ReadModelAsync);
    }

    /// <summary>
    /// Copies a TypeSet's types into the model in one transaction, switching
    /// the selected elements to them when there is a selection. After the
    /// commit, the first type by kind is placed when the view takes it.
    /// </summary>
    private static void PlaceTypes(UIDocument ui, LibraryAssetSession session, CatalogFamily family, string path, int inModel, string? typeName, bool place = true)
    {
        var document = ui.Document;
        // A load-only call takes an empty selection, so it never switches the types of selected
        // elements.
        ICollection<ElementId> selected = place ? ui.Selection.GetElementIds() : [];
        // Types already in the model are reused only when its copy is current.
        IReadOnlyList<ElementType> types = inModel >= family.Version
            ? Obtalix.Revit.Adapter.RevitTypeSets.Types(document, family.Id).Where(t => typeName is null || t.Name == typeName).ToList()
            : new List<ElementType>();
        TypeSwapPlan? plan = null;
        using (var tx = new Transaction(document, $"Library Asset: {family.Name}"))
        {
            tx.Start();
            // This copy happens inside the same transaction as ChangeTypes, so the new types and
            // the switched selection commit together or not at all.
            if (types.Count == 0)
            {
                types = Obtalix.Revit.Adapter.RevitTypeSets.Copy(document, path, family.Id, family.Version, typeName);
            }
            if (selected.Count > 0)
            {
                plan = Obtalix.Revit.Adapter.RevitTypeSets.ChangeTypes(document, selected, types);
                // When nothing changed, the plan is dropped so that the code below falls through
                // to placing a type instead of reporting an empty switch.
                if (plan.Changes.Count == 0) plan = null;
            }
            tx.Commit();
        }
        session.Placed(family.Id);
        OnlineDialogRun(session.Library.ReadModelAsync);
        if (!place)
        {
            session.Tell($"โหลด {typeName ?? family.Name} เข้าโมเดลแล้ว");
            Log.Information("Library Asset: copied {Family} : {Type} ({Id})", family.Name, typeName, family.Id);
            return;
        }
        if (plan is not null)
        {
            // The selection was switched to the copied types; nothing is placed.
            session.Tell($"{family.Name}: {plan.Note()}");
            Log.Information("Library Asset: {Family} ({Id}) — {Note}", family.Name, family.Id, plan.Note());
            return;
        }
        // The type's kind decides, not its name.
        var type = types.OrderBy(t => Obtalix.Revit.Adapter.RevitTypeSets.Kind(t)).FirstOrDefault();
        // CanPlaceElementType is checked before the request is posted, so a type that Revit cannot
        // place from here gets a message instead of an exception.
        if (type is null || !ui.CanPlaceElementType(type))
        {
            session.Tell($"{family.Name}: คัดลอก Type เข้าโมเดลแล้ว แต่วางจากที่นี่ไม่ได้ — ใช้คำสั่งของ Revit");
            return;
        }
        ui.PostRequestForElementTypePlacement(type);
        session.Tell(null);
        Log.Information("Library Asset: placing type {Type} of {Family} ({Id}) in {View}", type.Name, family.Name, family.Id, ui.ActiveView?.Title);
    }

    /// <summary>
    /// The picks file: %APPDATA%\OBTALIX\Revit\library-asset.json. An
    /// unreadable file reads as no picks; a failed save is logged and let go.
    /// </summary>
    private sealed class PicksFile : IAssetPicksStore
    {
        private static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "library-asset.json");

        public AssetPicks Read()
        {
            // A missing file and an IOException both read as no picks. Other exceptions, such as
            // malformed JSON from FromJson, are not caught here and propagate to the caller.
            try { return File.Exists(FilePath) ? AssetPicks.FromJson(File.ReadAllText(FilePath)) : AssetPicks.None; }
            catch (IOException) { return AssetPicks.None; }
        }

        public void Save(AssetPicks picks)
        {
            try
            {
                // CreateDirectory is a no-op when the folder already exists, so it runs on every
                // save to cover the first save on a machine.
                Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                File.WriteAllText(FilePath, picks.ToJson());
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                Log.Warning(ex, "Library Asset: picks not saved");
            }
        }
    }

    /// <summary>
    /// The pane's face and place: the same host whatever it is docked to,
    /// hidden by default and tabbed behind the Project Browser.
    /// </summary>
    private sealed class Provider : IDockablePaneProvider
    {
        public void SetupDockablePane(DockablePaneProviderData data)
        {
            data.FrameworkElement = Host;
            data.VisibleByDefault = false;
            // InitialState may arrive null, so one is created before the docking fields are set on
            // it.
            data.InitialState ??= new DockablePaneState();
            data.InitialState.DockPosition = DockPosition.Tabbed;
            data.InitialState.TabBehind = DockablePanes.BuiltInDockablePanes.ProjectBrowser;
        }
    }

    /// <summary>
    /// The drop target: places the dropped card.
    /// </summary>
    private sealed class Drop : IDropHandler
    {
        public void Execute(UIDocument document, object data)
        {
            // Data of any other type is ignored, so only drags started by Drag place anything.
            if (data is DropItem drop) PlaceNow(document, drop.Id, drop.Type);
        }
    }
}
