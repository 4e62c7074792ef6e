using System.Runtime.CompilerServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Online;
using Obtalix.Revit.App.Licensing;
using Obtalix.Revit.App.Online;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Microsoft.Win32;
using Serilog;
using RevitApp = Autodesk.Revit.ApplicationServices.Application;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Manual mode: the command opens its own transactions; the online panel itself opens none here.
/// </summary>
[Transaction(TransactionMode.Manual)]
public sealed class OnlineCommand : CommandBase
{
    protected override string CommandName => "OBTALIX ออนไลน์";

    /// <summary>
    /// The online panel must open without a license, since it is where licensing is handled and
    /// where a locked command sends the user.
    /// </summary>
    protected override bool NeedsLicense => false;

    protected override Result Run(ExternalCommandData commandData)
    {
        ShowOnline(commandData, lockedCommand: null);
        return Result.Succeeded;
    }

    // The ribbon's lock button opens this on the command waiting behind the
    // gate — one window, no menu.
    internal static void ShowOnline(ExternalCommandData commandData, string lockedCommand)
        => ShowOnline(commandData.Application, lockedCommand);

    /// <summary>
    /// Every service is created fresh on each open; the dialog receives them all and owns their use
    /// from here on.
    /// </summary>
    internal static void ShowOnline(UIApplication ui, string? lockedCommand = null)
    {
        RevitApp application = ui.Application;
        // SubVersionNumber is preferred when Revit reports one; an empty or null value falls back
        // to the plain VersionNumber.
        var session = OnlineServices.Session(application.SubVersionNumber is { Length: > 0 }
            ? application.SubVersionNumber
            : application.VersionNumber);
        var library = OnlineServices.Library(new RevitFamilyModel());
        var purchases = OnlineServices.Purchases(new RevitPurchaseModel());
        var courses = OnlineServices.Courses();
        // Revit's main window handle owns the dialog, the lesson player and the video player, so
        // they stay above Revit.
        nint revitWindow = ui.MainWindowHandle;
        OnlineDialog.Show(
            session, library, purchases, courses, revitWindow,
            OpenInBrowser,
            (page, corner) => OpenLesson(courses, page, revitWindow, corner),
            OnlineServices.Releases(),
            OnlineServices.Updates(),
            OnlineServices.License(),
            lockedCommand,
            () => LicenseGate.Takeover(revitWindow),
            new Uninstaller(session),
            OnlineServices.Videos(new RevitPurchaseModel()),
            new VideoWindowHost(revitWindow),
            OnlineServices.AddinFamilies(),
            HttpAiCredit.Create(),
            LorrivanDefaults());
    }

    /// <summary>
    /// Always returns null, so the dialog receives no Lorrivan defaults host; the caller path parameter
    /// is not read.
    /// </summary>
    private static LorrivanDefaultsHost LorrivanDefaults([CallerFilePath] string source = "")
        => null;

    /// <summary>
    /// Async void because it is a fire-and-forget callback from the dialog; every exception must be
    /// caught here, since none can reach a caller.
    /// </summary>
    private static async void OpenLesson(CoursesSession courses, Uri lesson, nint owner, bool corner)
    {
        try
        {
            // The session picks the link. A signed-in trainee gets the page
            // that records the watch; a viewer falls back to the open page.
            Uri page = await courses.LessonPageAsync(lesson);
            // A web-login refusal does not stop playback; it is logged and the lesson opens on the
            // page the session chose.
            if (courses.WebLoginRefusal is { } unseen)
                Log.Information("Player: opening without signing in — {Reason}", unseen);
            LessonPlayerWindow.Show(page, owner, OpenInBrowser, corner);
        }
        catch (Exception cause)
        {
            // A failure is logged only; the user sees no player and no message.
            Log.Error(cause, "Player: could not open {Lesson}", lesson);
        }
    }

    private static void OpenInBrowser(Uri page)
    {
        Log.Information("Online: opening {Page}", page);
        // UseShellExecute is required so the URL opens in the default browser rather than being
        // run as a file.
        System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo(page.AbsoluteUri) { UseShellExecute = true });
    }

    /// <summary>
    /// Opens the video player over Revit's window.
    /// </summary>
    private sealed class VideoWindowHost(nint owner) : IVideoWindow
    {
        private nint owner = owner;

        public void PlayCourse(int courseId, bool corner)
            => VideoPlayerWindow.PlayCourse(courseId, null, owner, corner);

        public void PlayVideo(int videoId, int? seconds, bool corner)
            => VideoPlayerWindow.PlayVideo(videoId, seconds, owner, corner);
    }

    /// <summary>
    /// Every member queues its work onto Revit's API context through RevitTask and hands the result
    /// back through a TaskCompletionSource, because the Revit API may only be called there.
    /// </summary>
    private sealed class RevitPurchaseModel : IPurchaseModel
    {
        /// <summary>
        /// The base names of the Family datasets in the open project, so a
        /// purchase that is already loaded shows as installed. A family
        /// document has no purchases — the model's datasets belong there, not
        /// to the family being edited.
        /// </summary>
        public Task<IReadOnlySet<string>?> FamilyNamesAsync()
        {
            var answer = new TaskCompletionSource<IReadOnlySet<string>?>();
            RevitTask.Current.Run("ไฟล์ที่ซื้อ", app =>
            {
                try
                {
                    Document? document = app.ActiveUIDocument?.Document;
                    // Null means there is no project to compare against, which is different from
                    // an empty set of names.
                    answer.SetResult(document is null || document.IsFamilyDocument
                        ? null
                        : RevitOnlineFamilies.FamilyNames(document));
                }
                catch (Exception cause) { answer.SetException(cause); }
            });
            return answer.Task;
        }

        public Task<FamilyLoadResult> LoadFilesAsync(IReadOnlyList<LibraryItem> families, bool place)
        {
            var answer = new TaskCompletionSource<FamilyLoadResult>();
            RevitTask.Current.Run("โหลดแฟมิลี่จากไฟล์ที่ซื้อ", app =>
            {
                try
                {
                    UIDocument? ui = app.ActiveUIDocument;
                    Document? document = ui?.Document;
                    // Checked inside the queued work because the active document may have changed
                    // since the request was made.
                    if (document is null || document.IsFamilyDocument)
                    {
                        answer.SetResult(new FamilyLoadResult(0,
                            new[] { "เปิดโมเดลก่อน แล้วค่อยโหลดแฟมิลี่" }));
                        return;
                    }

                    var changeSet = PurchasedFamilyChangeSet.Build(families);
                    var outcome = ApplyChangeSet(document, changeSet);
                    var messages = outcome.Failures
                        .Select(failure => $"{failure.Operation.Describe()}: {failure.Reason}")
                        .ToList();

                    // Asking for PLACEMENT on top of the LOAD is part of the
                    // same gesture. ChangeSet stops at the loaded type because
                    // a placement request is a UI act with owner and view
                    // preconditions. It is withheld on any failure: a
                    // half-loaded change must not also appear to succeed.
                    if (place && outcome.Success)
                    {
                        Family? family = RevitOnlineFamilies.FindByName(document,
                            System.IO.Path.GetFileNameWithoutExtension(families[0].Name));
                        if (family is not null)
                        {
                            // The family's first type is the one placed; a family with no types is
                            // loaded but not placed.
                            ElementId? first = family.GetFamilySymbolIds().FirstOrDefault();
                            if (first is not null
                                && document.GetElement(first) is ElementType type)
                            {
                                // ui cannot be null here, because document was read from it and
                                // checked above.
                                ui!.PostRequestForElementTypePlacement(type);
                                Log.Information("Purchases: placing {Family}", family.Name);
                            }
                        }
                    }
                    answer.SetResult(new FamilyLoadResult(outcome.Applied, messages));
                }
                catch (Exception cause) { answer.SetException(cause); throw; }
            });
            return answer.Task;
        }

        public Task OpenAsync(LibraryItem item)
        {
            var answer = new TaskCompletionSource();
            RevitTask.Current.Run("เปิดไฟล์ที่ซื้อ", app =>
            {
                try
                {
                    // A project opens as it is. A template never does — a
                    // template IS a project document, and opening one would
                    // let the user save over a file that was never theirs.
                    // NewProjectDocument creates an Untitled document and
                    // LEAVES the bundle untouched.
                    if (item.Kind == LibraryItemKind.Model)
                    {
                        // The project file itself is opened, so saves go back to that path.
                        app.OpenAndActivateDocument(item.Path);
                        answer.SetResult();
                        return;
                    }

                    // A template becomes a new project that is saved under a name the user picks,
                    // before it is opened.
                    var dialog = new SaveFileDialog
                    {
                        Title = "บันทึกโครงการใหม่จาก template",
                        FileName = Path.GetFileNameWithoutExtension(item.Name) + "_โครงการใหม่.rvt",
                        Filter = "Revit project (*.rvt)|*.rvt",
                        InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                    };
                    if (dialog.ShowDialog() != true)
                    {
                        // The user may change their mind, and cancelling must
                        // not read as an error in the browser.
                        answer.SetResult();
                        return;
                    }

                    // The new document is saved, closed without saving again, and then reopened so
                    // that it becomes the active document under its saved path.
                    Document document = app.Application.NewProjectDocument(item.Path);
                    // Overwriting is allowed because the save dialog has already asked the user
                    // about an existing file.
                    document.SaveAs(dialog.FileName, new SaveAsOptions { OverwriteExistingFile = true });
                    document.Close(false);
                    app.OpenAndActivateDocument(dialog.FileName);
                    Log.Information("Purchases: new project {File} from template {Template}",
                        dialog.FileName, item.Name);
                    answer.SetResult();
                }
                catch (Exception cause) { answer.SetException(cause); throw; }
            });
            return answer.Task;
        }
    }

    internal sealed class RevitFamilyModel : IFamilyModel
    {
        public Task<IReadOnlyDictionary<int, int>?> ReadVersionsAsync()
        {
            var answer = new TaskCompletionSource<IReadOnlyDictionary<int, int>?>();
            RevitTask.Current.Run("คลังแฟมิลี่", app =>
            {
                try
                {
                    Document? document = app.ActiveUIDocument?.Document;
                    // Both indexes are read even when the document is null or is a family
                    // document; only the version answer depends on that check.
                    TypeSetIndex.ReadModel(document);
                    FamilyTypeIndex.ReadModel(document);
                    // Null here means there is no project, so the library shows no installed
                    // versions.
                    answer.SetResult(document is null || document.IsFamilyDocument
                        ? null : RevitOnlineFamilies.ReadVersions(document));
                }
                catch (Exception cause) { answer.SetException(cause); }
            });
            return answer.Task;
        }

        public Task<FamilyLoadResult> LoadAsync(IReadOnlyList<FamilyLoad> loads, bool place)
        {
            var answer = new TaskCompletionSource<FamilyLoadResult>();
            RevitTask.Current.Run("โหลดแฟมิลี่จากคลังออนไลน์", app =>
            {
                try
                {
                    UIDocument? ui = app.ActiveUIDocument;
                    Document? document = ui?.Document;
                    if (document is null || document.IsFamilyDocument)
                    {
                        answer.SetResult(new FamilyLoadResult(0,
                            new[] { "เปิดโมเดลก่อน แล้วค่อยโหลดแฟมิลี่" }));
                        return;
                    }

                    var changeSet = OnlineFamilyChangeSet.Build(loads);
                    var outcome = ApplyChangeSet(document, changeSet);
                    var messages = outcome.Failures
                        .Select(failure => $"{failure.Operation.Describe()}: {failure.Reason}")
                        .ToList();

                    // Asking for PLACEMENT on top of the LOAD is part of the
                    // same gesture. ChangeSet stops at the loaded type because
                    // a placement request is a UI act with owner and view
                    // preconditions. It is withheld on any failure: a
                    // half-loaded change must not also appear to succeed.
                    if (place && outcome.Success)
                    {
                        // The family is looked up by the first load's family Id, so only that
                        // family is placed.
                        Family? family = RevitOnlineFamilies.Find(document, loads[0].Family.Id);
                        if (family is not null)
                        {
                            ElementId? first = family.GetFamilySymbolIds().FirstOrDefault();
                            if (first is not null
                                && document.GetElement(first) is ElementType type)
                            {
                                ui!.PostRequestForElementTypePlacement(type);
                                Log.Information("Online library: placing {Family}", family.Name);
                            }
                        }
                    }
                    answer.SetResult(new FamilyLoadResult(outcome.Applied, messages));
                }
                catch (Exception cause) { answer.SetException(cause); throw; }
            });
            return answer.Task;
        }
    }
}
