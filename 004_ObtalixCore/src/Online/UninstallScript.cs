using System.Text;

namespace Obtalix.Core.Online;

public static class UninstallScript
{
    public static string Build(UninstallPlan plan)
    {
        var script = new StringBuilder();
        // Errors are silenced so a path that is already gone does not stop the remaining
        // deletions.
        script.AppendLine("$ErrorActionPreference = 'SilentlyContinue'");
        // Waits for every Revit process to exit, polling every three seconds, since the loaded
        // files cannot be deleted while Revit holds them.
        script.AppendLine("while (Get-Process -Name Revit) { Start-Sleep -Seconds 3 }");
        // A beat for Revit to have let the assembly go as well.
        script.AppendLine("Start-Sleep -Seconds 2");
        // A manifest there again means another OBTALIX build was installed while this was waiting —
        // then nothing is deleted and the script only removes itself.
        script.AppendLine($"if (Test-Path -LiteralPath {Quote(plan.Manifest)}) {{ Remove-Item -LiteralPath $PSCommandPath -Force; exit }}");
        // The parked manifest is only removed after the reinstall check above has passed.
        script.AppendLine($"Remove-Item -LiteralPath {Quote(plan.ParkedManifest)} -Force");
        foreach (var path in plan.DeleteAfterRevit)
            // One that is not there is not an error — uninstalling twice converges on the same answer.
            script.AppendLine($"Remove-Item -LiteralPath {Quote(path)} -Recurse -Force");
        // Finally the script removes itself.
        script.AppendLine("Remove-Item -LiteralPath $PSCommandPath -Force");
        return script.ToString();
    }

    /// <summary>
    /// Single-quoted PowerShell literals expand nothing, and a quote inside one is written doubled:
    /// O'Neil becomes 'O''Neil'.
    /// </summary>
    static string Quote(string path) => "'" + path.Replace("'", "''") + "'";
}
