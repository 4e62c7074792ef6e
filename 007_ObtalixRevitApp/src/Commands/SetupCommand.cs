using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Obtalix.Core.Setup;
using Obtalix.Revit.Adapter;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Setup › ตั้งค่า: the text and dimension standards - kept in the model, or else the office
/// standard - with the model's tick marks. Standards chosen here are applied to the model,
/// and the add-in's own text and dims are rebuilt to them.
/// </summary>
public sealed class SetupCommand : CommandBase
{
    protected override string CommandName => "ตั้งค่า";

    protected override Result Run(ExternalCommandData commandData)
    {
        var document = commandData.Application.ActiveUIDocument?.Document;
        if (document is null || document.IsFamilyDocument)
        {
            Tell("เปิดไฟล์โมเดลก่อนแล้วลองใหม่", MessageKind.Info);
            return Result.Cancelled;
        }
        var standards = RevitStandards.Read(document);
        // Tells the dialog whether the standards it shows came from the model or from the office
        // standard.
        var kept = RevitStandards.IsKeptIn(document);
        Log.Information("Setup: standards {Where}", kept ? "kept in the file" : "from the office standard");
        SetupDialog.Show(standards, kept, RevitStandards.TickMarks(document), commandData.Application.MainWindowHandle,
            saved => Save(document, saved));
        return Result.Succeeded;
    }

    /// <summary>└─ Apply the choice and rebuild the Obtalix-made text and dims.</summary>
    private void Save(Document document, ObtalixStandards standards)
    {
        RevitTask.Current.Run(CommandName, _ =>
        {
            // The dialog can stay open after its document closes, so the check runs before the
            // change set is applied.
            if (!document.IsValidObject)
            {
                Tell("ไฟล์ที่เปิดหน้าจอนี้ไว้ถูกปิดไปแล้ว — เปิดไฟล์แล้วสั่งใหม่", MessageKind.Info);
                return;
            }
            // Build turns the chosen standards into a change set, and ApplyChangeSet writes them
            // to the model and rebuilds the add-in's own text and dims.
            ShowResult("บันทึกตั้งค่าแล้ว — ข้อความและมิติที่ add-in สร้างในไฟล์นี้เปลี่ยนตาม",
                ApplyChangeSet(document, StandardsChangeSet.Build(standards)));
        });
    }
}
