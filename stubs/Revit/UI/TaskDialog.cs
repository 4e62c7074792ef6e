// Stand-in for Revit (the host), which can't be had here: a dialog writes its title and text to the console.
namespace Autodesk.Revit.UI;

public partial class TaskDialog
{
    public static TaskDialogResult Show(string title, string mainInstruction)
    {
        Console.WriteLine($"[TaskDialog] {title}: {mainInstruction}");
        return TaskDialogResult.Close;
    }
}

public enum TaskDialogResult { None = 0, Ok = 1, Cancel = 2, Retry = 4, Yes = 6, No = 7, Close = 8, CommandLink1 = 1001, CommandLink2 = 1002, CommandLink3 = 1003, CommandLink4 = 1004 }
