using System.Linq;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Annotate;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

// One window to set the default tag type of every kind in this model.
// Singleton by design: a second click raises the open window of the same
// model instead of stacking a second copy.
[Transaction(TransactionMode.Manual)]
public sealed class TagSettingCommand : CommandBase
{
    /// <summary>
    /// Holds the one open settings window and the model it edits; a static field, so it lives
    /// across command runs until the next open replaces it.
    /// </summary>
    private static (TagSettingWindow Window, Autodesk.Revit.DB.Document Document)? _open;

    protected override string CommandName => "Tag Setting";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }

        Open(commandData.Application.MainWindowHandle, document);
        return Result.Succeeded;
    }

    // Used by the drawing commands too: when a kind has no saved default
    // yet, saving here once is what keeps every later tag on the same type.
    internal static void Open(nint owner, Autodesk.Revit.DB.Document document, Action<TagSettings>? saved = null)
    {
        // A closed window is treated as absent, so the next click builds a new one.
        if (_open is { Window.IsClosed: false } open)
        {
            // Only a still-open window on the same model is reused; a window for another model, or
            // for a closed one, is shut and rebuilt for this document.
            if (open.Document.IsValidObject && open.Document.Equals(document))
            {
                open.Window.Activate();
                return;
            }

            open.Window.Close();
        }

        var offered = RevitQuickAnnotate.Types(document);
        // Saved choices are read first, then completed from the offered types, so every kind on
        // offer has a row in the window.
        var settings = TagSettingStorage.Read(document).Fill(offered);
        var window = new TagSettingWindow(settings, offered, owner);
        // The save runs later through the Revit task queue, not inside this command, so the
        // document is checked again before writing.
        window.Saved += chosen => RevitTask.Current.Run(
            "Tag Setting",
            _ =>
            {
                if (!document.IsValidObject)
                {
                    window.SetStatus("ไฟล์ถูกปิดไปแล้ว", true);
                    return;
                }

                // Writing stored settings changes the model, so it needs its own transaction; the
                // manual transaction mode means nothing is opened for us.
                using (var transaction = new Autodesk.Revit.DB.Transaction(document, "OBTALIX: ตั้งค่า Tag เริ่มต้น"))
                {
                    transaction.Start();
                    TagSettingStorage.Write(document, chosen);
                    transaction.Commit();
                }

                Serilog.Log.Information("Tag Setting saved: {Rows}",
                    string.Join(" · ", chosen.All.Select(r => $"{r.Kind}={(r.Enabled ? r.Type : "off")}")));
                // Callers hear about the new settings only after the commit succeeds, and the
                // window closes only then.
                saved?.Invoke(chosen);
                window.Close();
            });

        // Recorded before showing, so a second click while this window is up finds it.
        _open = (window, document);
        window.Show();
    }
}
