using System.IO;
using System.Text.Json;
using Autodesk.Revit.UI;
using Obtalix.Core.Feedback;
using Obtalix.Revit.App.Logging;
using Obtalix.Revit.App.Online;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// คำแนะนำ — report a problem met or offer an idea to the OBTALIX team, with screenshots and the
/// latest log. Needs no sign-in; a report that cannot be sent is kept on this machine as a draft.
/// </summary>
public sealed class FeedbackCommand : CommandBase
{
    protected override string CommandName => "คำแนะนำ";

    /// <summary>Sending a report is open to everyone, signed in or not.</summary>
    protected override bool NeedsLicense => false;

    /// <summary>Under APPDATA beside the add-in's other settings.</summary>
    private static string Folder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "OBTALIX", "Revit", "feedback");

    private static string DraftFile => Path.Combine(Folder, "draft.json");

    /// <summary>The draft kept from last time, or an empty report.</summary>
    internal static FeedbackDraft Draft
    {
        get
        {
            try
            {
                return File.Exists(DraftFile)
                    ? JsonSerializer.Deserialize<FeedbackDraft>(File.ReadAllText(DraftFile)) ?? FeedbackDraft.Empty
                    : FeedbackDraft.Empty;
            }
            catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
            {
                Log.Warning(exception, "Feedback: the kept draft could not be read");
                return FeedbackDraft.Empty;
            }
        }
    }

    protected override Result Run(ExternalCommandData commandData)
    {
        Open(Draft, commandData.Application.Application.VersionNumber);
        return Result.Succeeded;
    }

    /// <summary>Opens the composer on <paramref name="draft"/>.</summary>
    /// <param name="draft">What the report starts with.</param>
    /// <param name="revit">The Revit version the report names, when known.</param>
    internal static void Open(FeedbackDraft draft, string? revit = null)
    {
        var versions = new FeedbackVersions(
            typeof(FeedbackCommand).Assembly.GetName().Version?.ToString(3) ?? "?",
            revit ?? "?",
            Environment.OSVersion.VersionString);
        var account = new CredentialTokenStore(OnlineServices.Website()).Read()?.Account;
        FeedbackDialog.Show(draft, new FeedbackWindowContext(account?.Name, versions, Path.Combine(Folder, "images")),
            Host.MainWindow,
            current => OnlineServices.Api().FeedbackAsync(OnlineServices.Token(), current, versions, LatestLog(), CancellationToken.None),
            Keep);
    }

    /// <summary>The newest log file, the one a report attaches.</summary>
    private static string? LatestLog()
    {
        LogSetup.Initialize();
        return new DirectoryInfo(LogSetup.LogDirectory).GetFiles("obtalix-*.log")
            .OrderByDescending(file => file.LastWriteTimeUtc).FirstOrDefault()?.FullName;
    }

    /// <summary>Keeps the draft, or removes it when <paramref name="draft"/> is null.</summary>
    private static void Keep(FeedbackDraft? draft)
    {
        try
        {
            if (draft is null) { File.Delete(DraftFile); return; }
            Directory.CreateDirectory(Folder);
            File.WriteAllText(DraftFile, JsonSerializer.Serialize(draft));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "Feedback: the draft could not be kept");
        }
    }
}
