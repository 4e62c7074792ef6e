/*
 * Read-only Revit command that needs an open project model, then passes the document and Revit's
 * main window handle to ScanModelCommand.Open.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Obtalix.Ui;

namespace Obtalix.Revit.App.Commands;

[Transaction(TransactionMode.ReadOnly)]
public sealed class ReadinessCommand : CommandBase
{
    protected override string CommandName => "ตรวจความพร้อม";

    protected override Result Run(ExternalCommandData commandData)
    {
        var uiDocument = commandData.Application.ActiveUIDocument;
        var document = uiDocument?.Document;
        // With no active document or with a family document open, the user gets an info message
        // and the command returns Cancelled without opening anything.
        if (uiDocument is null || document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        Open(document, commandData.Application.MainWindowHandle);
        return Result.Succeeded;
    }

    internal static void Open(Document document, nint owner) => ScanModelCommand.Open(document, owner);
}
