using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;
using Obtalix.Ui;
using Serilog;

namespace Obtalix.Revit.App.Commands;

/// <summary>
/// Keeps one project in the permit library — and says so when that is not
/// possible.
///
/// One seam, because Project Information and the permit form both keep a
/// project and must behave alike.
/// </summary>
internal static class PermitLibraryKeeper
{
    /// <summary>
    /// Keeps the project, or — when the data cannot say what project it is —
    /// says so. Returns what to tell the user; null when this one says nothing
    /// at all.
    /// </summary>
    public static string? Keep(ProjectInfoValues values, PermitData permit, Guid identity, IntPtr owner)
    {
        string code = values.Get(ProjectInfoField.ProjectCode).Trim();

        if (!PermitLibraryEntry.CanKeep(code))
            // Said every time: a project without a code is the one that
            // always has to be fixed.
            return "ไม่ได้เก็บลงคลัง — โครงการยังไม่มีรหัส (คลังใช้รหัสโครงการเป็นหลัก)";

        var entry = new PermitLibraryEntry(code, identity, values, permit, DateTimeOffset.Now);

        try
        {
            // A code that is already in the library under another project is
            // replaced only when the user agrees. The same project, a newer
            // copy, goes in without asking.
            if (Library.WouldReplaceAnother(entry)
                && !MessageWindow.Ask(owner, "คลังโครงการ",
                    "รหัสโครงการ " + code + " มีอยู่ในคลังแล้ว",
                    "ข้อมูลในคลังเป็นของโครงการอื่นที่ใช้รหัส " + code
                        + "\n\nบันทึกทับข้อมูลเดิมด้วยข้อมูลของไฟล์นี้หรือไม่"
                        + " — ไฟล์ .rvt ทั้งสองไม่ถูกแตะ",
                    yes: "บันทึกทับ",
                    no: "ไม่บันทึกลงคลัง"))
            {
                Log.Information("Permit library: kept the other project's {Code}", code);
                return "ไม่ได้บันทึกลงคลัง — รหัส " + code + " เป็นของโครงการอื่นในคลัง";
            }

            Library.Save(entry);
            Log.Information("Permit library: kept {Code}", code);
            return null;
        }
        // A refusal to write is logged and reported, never swallowed.
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException)
        {
            Log.Warning(cause, "Permit library: could not keep {Code}", code);
            return "บันทึกลงคลังไม่ได้ — " + cause.Message;
        }
    }

    /// <summary>
    /// The one library for this Revit install, whichever window saves.
    /// </summary>
    public static FilePermitLibrary Library { get; } =
        new FilePermitLibrary(FilePermitLibrary.DefaultDirectory);
}
