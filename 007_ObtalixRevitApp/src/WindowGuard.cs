using System;
using System.Linq;
using System.Windows.Threading;
using Obtalix.Core.Diagnostics;
using Obtalix.Revit.App.Commands;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App;

/// <summary>
/// Keeps a failure inside one of the plug-in's windows from reaching Revit: the window whose own
/// code failed is closed, the person is told once, and may send the failure as a report.
/// A failure that names none of OBTALIX's types is left to Revit.
/// </summary>
internal static class WindowGuard
{
    /// <summary>One ledger for the session, so the same defect is told once.</summary>
    private static readonly FaultLedger Told = new();

    /// <summary>Watches Revit's own dispatcher, the one every OBTALIX window runs on.</summary>
    public static void Install() => Dispatcher.CurrentDispatcher.UnhandledException += Caught;

    private static void Caught(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        var text = e.Exception.ToString();
        var types = UiFaults.OurTypes(text);
        if (types.Count == 0) return;
        e.Handled = true;

        var open = OurWindows.Snapshot();
        var culprit = UiFaults.Culprit(types, open.Select(window => window.Info).ToList());
        Log.Error(e.Exception, "Window {Title} failed", culprit?.Title ?? "OBTALIX");
        if (!Told.FirstFor(UiFaults.LedgerKey(culprit, types))) return;

        // The failed window is closed before the notice, so it cannot fail again behind it.
        if (culprit is not null) open.First(window => window.Info.Id == culprit.Id).Window.Close();
        var notice = UiFaults.Notice(culprit, e.Exception.GetType().Name, e.Exception.Message, DateTime.Now,
            typeof(WindowGuard).Assembly.GetName().Version?.ToString(3) ?? "?");
        const string report = "แจ้งปัญหานี้";
        if (MessageWindow.Show(Host.MainWindow, MessageKind.Failed, notice.Context, notice.Headline, notice.Body,
                [notice.Failure], notice.Details, "ปิด", report) == report)
            FeedbackCommand.Open(UiFaults.IntoDraft(FeedbackCommand.Draft, notice));
    }
}
