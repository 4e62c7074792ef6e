using System.Globalization;
using Obtalix.Core.Export;

namespace Obtalix.Core.Permits;

/// <summary>Which files a permit export writes and what each is called.</summary>
public static class PermitExport
{
    /// <summary>
    /// One file per form, or one file holding them all when <paramref name="combine"/> is set,
    /// named "{project}_{form}_{date}.pdf". A name already taken in the folder, or by an earlier
    /// file of the plan, gets " (2)", " (3)"… so nothing is written over.
    /// </summary>
    public static IReadOnlyList<PermitExportFile> Plan(IReadOnlyList<FormTemplate> forms, bool combine,
        string projectCode, DateTime at, IEnumerable<string> existing)
    {
        if (forms.Count == 0) return [];
        var taken = new HashSet<string>(existing, StringComparer.OrdinalIgnoreCase);
        var project = ExportNaming.Sanitize(projectCode);
        var date = at.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        var groups = combine && forms.Count > 1
            ? [(IReadOnlyList<FormTemplate>)forms]
            : forms.Select(f => (IReadOnlyList<FormTemplate>)[f]).ToList();
        return groups.Select(group =>
        {
            var what = group.Count == 1 ? ExportNaming.Sanitize(group[0].Code) : "เอกสารราชการ";
            var stem = string.Join("_", new[] { project, what, date }.Where(p => p.Length > 0));
            var name = stem + ".pdf";
            for (var n = 2; taken.Contains(name); n++) name = $"{stem} ({n}).pdf";
            taken.Add(name);
            return new PermitExportFile(group, name);
        }).ToList();
    }
}
