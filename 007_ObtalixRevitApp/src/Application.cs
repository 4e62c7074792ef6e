using System.Windows.Media;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using Autodesk.Revit.UI;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.ProjectInfo;
using Obtalix.Revit.Adapter;
using Obtalix.Revit.App.Commands;
using Obtalix.Revit.App.Logging;
using Obtalix.Revit.App.Licensing;
using Obtalix.Revit.App.Online;
using Obtalix.Revit.App.Setup;
using Obtalix.Ui;
using Obtalix.Ui.Theme;
using Serilog;

namespace Obtalix.Revit.App;

/// <summary>
/// OBTALIX BIM Revit plug-in (.NET 10). Revit loads this
/// <c>IExternalApplication</c> in its own load context, so
/// every dependency — the WPF window library, our core libraries, the PDF text
/// engine, the SQLite persistence — resolves normally without the host
/// application seeing any of our assemblies.
/// </summary>
public sealed class Application : IExternalApplication
{
    /// <summary>Shows the OBTALIX tab.</summary>
    /// <param name="application">The Revit UI application.</param>
    /// <returns>Success when the tab is ready.</returns>
    public Result OnStartup(UIControlledApplication application)
    {
        try
        {
            // Logging is set up first so that every later startup step can log.
            LogSetup.Initialize();

            // This is set before any pane or dialog is registered, because their windows use it as
            // their owner.
            Host.MainWindow = application.MainWindowHandle;

            RevitTask.Initialize();
            ObtalixPane.Register(application);
            LibraryAssetCommand.Register(application);
            RevitModelWriter.SyncedAddinFamily = AddinFamilyStore.Resolve;
            WindowGuard.Install();
            OpenCommandsRibbon.Start(application);
            LanguageRibbon.Start(application);
            ReleaseNotice.Start();
            var controlled = application.ControlledApplication;
            // SubVersionNumber is preferred, and VersionNumber is used when it is null or empty.
            LicenseHeartbeat.Start(string.IsNullOrEmpty(controlled.SubVersionNumber)
                ? controlled.VersionNumber : controlled.SubVersionNumber);
            // For example, parts {"open": 12, "parse": 40} are logged as "open 12 ms · parse 40
            // ms".
            ReaderTiming.Report = (read, parts) => Log.Information("Timing inside {Read}: {Parts}", read,
                string.Join(" · ", parts.Select(part => $"{part.Key} {part.Value} ms")));
            Log.Information("OBTALIX add-in started in isolated context (Revit {Version})",
                application.ControlledApplication.VersionNumber);
            return Result.Succeeded;
        }
        catch (Exception exception)
        {
            // A failure here stops the remaining steps. The steps already done stay done, and
            // Revit is told that startup failed.
            TaskDialog.Show("OBTALIX", "เริ่มต้น OBTALIX Add-in ไม่สำเร็จ\n\n" + exception.Message);
            return Result.Failed;
        }
    }

    /// <summary>
    /// A small icon for one ribbon button.
    /// </summary>
    /// <param name="key">Which icon — listed in <c>RibbonIcons.Keys</c>.</param>
    /// <param name="size">Pixels on each side the control asks for.</param>
    public ImageSource? RibbonImage(string key, int size)
    {
        // An unknown key gives null without touching the disk.
        if (!RibbonIcons.Keys.Contains(key)) return null;

        try
        {
            // The file in the Icons folder wins, and the drawn bitmap is used only when there is
            // no file. For key "Save" at size 32, the file is "Save-32.png".
            return RibbonIconFile(key, size) ?? RibbonIcons.Bitmap(key, size);
        }
        catch (Exception exception)
        {
            // A drawing failure gives null instead of stopping the caller.
            Log.Warning(exception, "Ribbon icon {Key} could not be drawn", key);
            return null;
        }
    }

    /// <summary>
    /// The folder the build puts the ribbon's icons in — beside this add-in.
    /// </summary>
    public static string RibbonIconFolder =>
        Path.Combine(Path.GetDirectoryName(typeof(Application).Assembly.Location) ?? string.Empty, "Icons");

    /// <summary>
    /// One ribbon icon taken from its own file in <see cref="RibbonIconFolder"/>,
    /// or nothing when that file is not there.
    /// </summary>
    /// <param name="key">Which icon.</param>
    /// <param name="size">Pixels on each side the control asks for.</param>
    private static ImageSource? RibbonIconFile(string key, int size)
    {
        var path = Path.Combine(RibbonIconFolder, $"{key}-{size}.png");
        // A missing file gives null, so the caller falls back to the drawn icon.
        if (!File.Exists(path)) return null;

        try
        {
            var image = new System.Windows.Media.Imaging.BitmapImage();
            image.BeginInit();
            // Reading the whole file at once releases it, so the folder can be replaced
            // while Revit still shows the button.
            image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
            image.UriSource = new Uri(path);
            image.EndInit();
            // A frozen image cannot change and can be used from threads other than the one that
            // made it.
            image.Freeze();

            Log.Information("Ribbon icon {Key} {Size} taken from {Path}", key, size, path);
            return image;
        }
        catch (Exception exception)
        {
            // An unreadable file gives null, so the drawn icon is used instead.
            Log.Warning(exception, "Ribbon icon file {Path} could not be read; the drawn icon is used", path);
            return null;
        }
    }

    /// <summary>Stops the licence heartbeat and flushes the log.</summary>
    /// <param name="application">The Revit UI application.</param>
    /// <returns>Success.</returns>
    public Result OnShutdown(UIControlledApplication application)
    {
        Log.Information("OBTALIX add-in shutting down");
        LicenseHeartbeat.Stop();
        // This comes last so that anything logged while stopping is still written. After this
        // call, Serilog's static Log writes nothing.
        Log.CloseAndFlush();
        return Result.Succeeded;
    }
}

/// <summary>
/// A OBTALIX button: it shows one plain window — telling what is about to
/// happen, then what happened — and runs whatever the button is for.
/// </summary>
public abstract class CommandBase : IExternalCommand
{
    /// <summary>
    /// Where one button press started, by its own clock — added to every step the
    /// button measures, to show what the click cost before the plug-in ran at all.
    /// </summary>
    private static readonly System.Diagnostics.Stopwatch SinceButton = new();

    /// <summary>The last button the plug-in started.</summary>
    private static string _lastCommand = string.Empty;

    /// <summary>True the first time a button runs in this Revit session.</summary>
    private static bool _firstInSession = true;

    /// <summary>The command's name, as the log and the windows show it.</summary>
    protected abstract string CommandName { get; }

    /// <summary>
    /// A static constructor runs once, so the window handlers are subscribed once and not once per
    /// command type or per run.
    /// </summary>
    static CommandBase()
    {
        Library = new FileProjectLibrary(FileProjectLibrary.DefaultDirectory);

        Shown.Backdrop += (title, failure) =>
        {
            if (failure is null) Log.Information("Window \"{Title}\" has the system's glass", title);
            else Log.Information("Window \"{Title}\" stays opaque: {Reason}", title, failure);
        };

        // This reports against whichever button was pressed last, measured from that press.
        Shown.Rendered += title => Log.Information("Timing {Command}: window \"{Title}\" on screen {Ms} ms after the button",
            _lastCommand, title, SinceButton.ElapsedMilliseconds);
    }

    /// <summary>What the command does once the run has been checked out.</summary>
    /// <param name="commandData">Revit's data.</param>
    /// <returns>The command's result.</returns>
    protected abstract Result Run(ExternalCommandData commandData);

    /// <summary>True for commands that need a licence.</summary>
    protected virtual bool NeedsLicense => true;

    /// <summary>
    /// Runs one read and puts how long it took in the log, so a window that opens
    /// slowly says where the time went — and the next revision is decided by the
    /// log rather than by a guess.
    /// </summary>
    /// <typeparam name="T">What the read gives back.</typeparam>
    /// <param name="step">The name the log gives this read.</param>
    /// <param name="read">The read itself.</param>
    /// <returns>Whatever <paramref name="read"/> returns.</returns>
    protected T Timed<T>(string step, Func<T> read)
    {
        // If the read throws, no timing is logged and the exception goes to the caller.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var value = read();
        Log.Information("Timing {Command}: {Step} {Ms} ms", CommandName, step, stopwatch.ElapsedMilliseconds);
        return value;
    }

    /// <inheritdoc />
    public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
    {
        // These fields are static and shared by all commands. Each press restarts the clock and
        // renames the command that the Rendered handler reports against.
        SinceButton.Restart();
        _lastCommand = CommandName;

        LogSetup.Initialize();
        Log.Information("Command {Command} started{First}", CommandName,
            _firstInSession ? " (first in this Revit session)" : string.Empty);
        // The flag is static and is cleared after the first run, so only the first run in the
        // process is marked.
        _firstInSession = false;
        try
        {
            // A command that is not open in this build says so instead of running.
            if (!OpenCommandsRibbon.Current.IsOpen(GetType().Name.Replace("Command", string.Empty, StringComparison.Ordinal)))
            {
                Log.Information("Command {Command} is not open in this build", CommandName);
                TaskDialog.Show("OBTALIX", $"คำสั่ง {CommandName} กำลังอยู่ในช่วงพัฒนา — ยังไม่เปิดให้ใช้ในรุ่นนี้");
                return Result.Cancelled;
            }

            // The licence gate sits here rather than inside each command; a command
            // that overrides NeedsLicense never asks.
            if (NeedsLicense && !LicenseGate.Allow(CommandName, commandData)) return Result.Cancelled;

            var result = Run(commandData);
            Log.Information("Command {Command} finished with {Result}", CommandName, result);
            return result;
        }
        catch (Autodesk.Revit.Exceptions.OperationCanceledException)
        {
            Log.Information("Command {Command} cancelled by user", CommandName);
            return Result.Cancelled;
        }
        catch (Exception exception)
        {
            Log.Error(exception, "Command {Command} failed", CommandName);
            ShowError(exception);
            // Revit receives this text together with the Failed result.
            message = exception.Message;
            return Result.Failed;
        }
    }

    /// <summary>
    /// Applies a change set inside a transaction that keeps its own
    /// transaction group; nothing is written when an operation that must apply is skipped.
    /// </summary>
    /// <param name="document">The blue-print being drawn.</param>
    /// <param name="changeSet">The operations to apply.</param>
    /// <param name="progress">Optional progress for the wait cursor.</param>
    /// <param name="cancellationToken">Lets the user cancel.</param>
    /// <param name="mustApply">
    /// The operations that must apply — none, when it is omitted — see
    /// <see cref="ChangeSetApplier.Apply"/>.
    /// </param>
    /// <returns>The write result.</returns>
    protected static ChangeSetResult ApplyChangeSet(
        Document document,
        IChangeSet changeSet,
        IProgress<ChangeProgress>? progress = null,
        CancellationToken cancellationToken = default,
        Func<ChangeOperation, bool>? mustApply = null)
    {
        // The using declarations dispose in reverse order, so the transaction is disposed before
        // its group.
        using var group = new TransactionGroup(document, changeSet.Description);
        group.Start();
        using var transaction = new Transaction(document, changeSet.Description);
        transaction.Start();
        try
        {
            var writer = new RevitModelWriter(document);
            var result = ChangeSetApplier.Apply(changeSet, writer, progress, cancellationToken);
            // When mustApply is null, no failure counts as mandatory, so every failure is only
            // skipped and the rest of the change set is still committed.
            var mandatory = result.Failures.Where(failure => mustApply?.Invoke(failure.Operation) ?? false).ToList();
            if (mandatory.Count > 0)
            {
                // An operation that must apply failed: nothing is kept.
                transaction.RollBack();
                group.RollBack();
                foreach (var failure in mandatory)
                    Log.Warning("Rolled back {Description}: {What} — {Reason}",
                        changeSet.Description, failure.Operation.Describe(), failure.Reason);
                // Only the mandatory failures are reported. The non-mandatory ones are dropped,
                // and Applied is 0 because nothing was kept.
                return new ChangeSetResult(0, mandatory);
            }

            if (transaction.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException($"Revit ไม่ได้บันทึก \"{changeSet.Description}\" — ไม่มีการเปลี่ยนแปลงในโมเดล");
            // Assimilate merges the group into one undo step, so the user undoes the whole change
            // set at once.
            group.Assimilate();
            Log.Information("Applied change set {Description}: {Applied} applied, {Skipped} skipped",
                changeSet.Description, result.Applied, result.Failures.Count);
            foreach (var failure in result.Failures)
                Log.Warning("Skipped in {Description}: {What} — {Reason} {@Operation}",
                    changeSet.Description, failure.Operation.Describe(), failure.Reason, failure.Operation);
            return result;
        }
        catch
        {
            if (transaction.HasStarted() && !transaction.HasEnded()) transaction.RollBack();
            if (group.HasStarted()) group.RollBack();
            // Rethrowing hands the exception to Execute, which logs it and shows the error window.
            throw;
        }
    }

    /// <summary>
    /// Applies a change set while a progress window says so; that window
    /// offers no Cancel.
    /// </summary>
    /// <param name="application">The Revit application.</param>
    /// <param name="document">The document doing the work.</param>
    /// <param name="changeSet">The work.</param>
    /// <param name="mustApply">The operations that must succeed together.</param>
    /// <returns>What the write did.</returns>
    protected internal static ChangeSetResult ApplyChangeSetWithProgress(
        UIApplication application, Document document, IChangeSet changeSet,
        Func<ChangeOperation, bool>? mustApply = null)
    {
        // The window offers no Cancel, yet its token is still passed on. Disposing it when the
        // method leaves closes it whether the write returns or throws.
        using var progress = ProgressWindow.Show(changeSet.Description, application.MainWindowHandle);
        return ApplyChangeSet(document, changeSet, progress, progress.CancellationToken, mustApply);
    }

    /// <summary>
    /// The project library every dialog of this plug-in asks for a project from —
    /// one instance, not one per dialog, so the project picked in one dialog shows in the next.
    /// </summary>
    protected static FileProjectLibrary Library { get; }

    /// <summary>
    /// Writes a library update the command made and has already put in the model —
    /// so a library down is reported rather than silently losing the record.
    /// </summary>
    /// <param name="record">The record.</param>
    protected static void SaveToLibrary(ProjectInfoRecord record)
    {
        try
        {
            // The model change is already made at this point. A failure here is only warned about,
            // and the model keeps the change.
            Library.Save(record);
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not update the project library");
            MessageWindow.Show(
                Host.MainWindow,
                MessageKind.Partial,
                "คลังโครงการ",
                "บันทึกลงโมเดลแล้ว แต่อัปเดตคลังโครงการไม่สำเร็จ",
                null,
                null,
                new[] { $"สาเหตุ: {exception.Message}", $"คลังอยู่ที่ {Library.Directory}" });
        }
    }

    /// <summary>
    /// Puts one sentence in the button's window — for what needs to be said and
    /// is not a result: "open a drawing first", "pick something first", "those
    /// are already there".
    /// </summary>
    /// <param name="text">What to say.</param>
    /// <param name="kind">How serious it is.</param>
    protected void Tell(string text, MessageKind kind = MessageKind.Info) => Say(CommandName, kind, text);

    /// <summary>
    /// Puts one sentence in a window captioned with the given context; text after
    /// a blank line goes beneath it as detail.
    /// </summary>
    /// <param name="context">The window's caption.</param>
    /// <param name="kind">How serious it is.</param>
    /// <param name="text">The sentence.</param>
    internal static void Say(string context, MessageKind kind, string text)
    {
        // Only the first blank line splits the text. For "Open a drawing first\n\nNo document",
        // the headline is "Open a drawing first" and the detail is "No document". Later blank
        // lines stay in the detail. Text with no blank line has a null detail.
        var headline = text.IndexOf("\n\n", StringComparison.Ordinal);
        var first = headline < 0 ? text : text[..headline];
        var detail = headline < 0 ? null : text[(headline + 2)..];
        MessageWindow.Show(Host.MainWindow, kind, context, first, detail);
    }

    /// <summary>
    /// Shows what an operation did — one sentence, with every skipped operation behind it.
    /// </summary>
    /// <param name="title">What was being done.</param>
    /// <param name="result">The result.</param>
    protected void ShowResult(string title, ChangeSetResult result)
    {
        var kind = KindOf(result);
        var headline = ChangeSetReport.Headline(title, result);
        var failures = ChangeSetReport.FailureLines(result);
        // The count of applied operations is listed only when the whole set succeeded.
        var done = result.Success ? new[] { $"ทำสำเร็จ {result.Applied} รายการ" } : Array.Empty<string>();
        MessageWindow.Show(Host.MainWindow, kind, CommandName, headline, null, failures, done);
    }

    /// <summary>
    /// Tells that an operation did nothing — or stopped — and says what went
    /// wrong for each skipped operation, because a failure nobody can see is a
    /// failed run.
    /// </summary>
    /// <param name="headline">The first line.</param>
    /// <param name="result">What came out.</param>
    protected void ShowFailure(string headline, ChangeSetResult result) => ShowFailure(CommandName, headline, result);

    /// <summary>
    /// Shows what a run did — one sentence, with every skipped operation behind it —
    /// under the named caption.
    /// </summary>
    /// <param name="context">The window's caption.</param>
    /// <param name="headline">The first line.</param>
    /// <param name="result">What came out.</param>
    protected static void ShowFailure(string context, string headline, ChangeSetResult result)
    {
        MessageWindow.Show(
            Host.MainWindow,
            KindOf(result),
            context,
            headline,
            $"สำเร็จ {result.Applied} ไม่สำเร็จ {result.Failures.Count} รายการ",
            ChangeSetReport.FailureLines(result));
    }

    /// <summary>
    /// One window's icon for one result — a job that did everything is a tick,
    /// one that did something has things to say, one that did nothing is an error.
    /// </summary>
    /// <param name="result">The write's result.</param>
    /// <returns>The window's icon.</returns>
    protected static MessageKind KindOf(ChangeSetResult result) =>
        result.Success ? MessageKind.Success
        : result.Applied > 0 ? MessageKind.Partial
        : MessageKind.Failed;

    /// <summary>
    /// The window names the log folder because the full exception is only in the log.
    /// </summary>
    private void ShowError(Exception ex) =>
        MessageWindow.Show(
            Host.MainWindow,
            MessageKind.Failed,
            CommandName,
            $"คำสั่ง \"{CommandName}\" ทำงานไม่สำเร็จ",
            null,
            null,
            new[] { $"สาเหตุ: {ex.Message}", $"รายละเอียดถูกบันทึกไว้ใน log แล้ว: {LogSetup.LogDirectory}" });
}

/// <summary>
/// Data the plug-in keeps about its Revit host.
/// </summary>
internal static class Host
{
    /// <summary>The Revit main window — every ownerless dialog of this plug-in hangs off it.</summary>
    public static nint MainWindow { get; set; }
}
