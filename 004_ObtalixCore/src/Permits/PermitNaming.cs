using System.Globalization;
using Obtalix.Core.Export;

namespace Obtalix.Core.Permits;

// Where a produced form goes: the project code, then the form's code without
// its dots, then the date, each sanitised and the empty ones left out.
public static class PermitNaming
{
    public static string FileName(string projectCode, FormTemplate form, DateTime at)
    {
        ArgumentNullException.ThrowIfNull(form);

        var parts = new[]
            {
                projectCode,
                form.Code.Replace(".", string.Empty),
                at.ToString("yyyyMMdd", CultureInfo.InvariantCulture),
            }
            .Select(ExportNaming.Sanitize)
            .Where(p => p.Length > 0);

        return string.Join('_', parts) + ".pdf";
    }
}
