using System.IO;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Obtalix.Core.CadSet;

namespace Obtalix.AutoCad;

/// <summary>
/// The <c>KHCADSET</c> command: rebuilds frames exported from different computers as one
/// CAD set inside a model space.
/// </summary>
/// <remarks>
/// Unlike the other commands this one is driven by a job file rather than by the selection.
/// The path is asked for every time instead of being remembered.
/// </remarks>
public sealed class CadSetCommand {
  /// <summary>
  /// Session context lets the command read files and write results outside any single document's
  /// lock.
  /// </summary>
  [CommandMethod("KHCADSET", CommandFlags.Session)]
  public static void Run() {
    Editor? editor = Application.DocumentManager.MdiActiveDocument?.Editor;

    PromptResult? prompt = editor?.GetString(
      new PromptStringOptions("\nงาน Export CAD: ") { AllowSpaces = true });

    if (prompt is null || prompt.Status != PromptStatus.OK)
      return;

    // Quotes are stripped so a path pasted with surrounding quotes, as a copied path often is,
    // still opens.
    string jobPath = prompt.StringResult.Trim().Trim('"');

    CadSetJob? job = null;
    try {
      job = CadSetJob.Parse(File.ReadAllLines(jobPath));
      // The trace starts only after parsing succeeds, because its name comes from the job's output
      // path.
      Trail.Start(job.OutputPath + ".log");
      new CadSetMerge(job).Run();
      Trail.Write("done");
      File.WriteAllText(job.OutputPath + ".result", "ok");
    } catch (System.Exception exception) {
      // AutoCAD runs in its own window, so the result file is the only way to tell the
      // exporter that the job failed.
      string returned = job?.OutputPath ?? jobPath;
      try {
        File.WriteAllText(returned + ".result", "failed" + Environment.NewLine + exception);
      } catch (IOException) {
        // The share itself may be what failed, so a failed report cannot be reported.
      }
    }
  }
}
