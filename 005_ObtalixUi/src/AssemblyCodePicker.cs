using Obtalix.Core.Estimate.Library;

namespace Obtalix.Ui;

/// <summary>Picks one Assembly Code (UniFormat) of the library through <see cref="CodeTreePicker"/>.</summary>
internal static class AssemblyCodePicker
{
    /// <summary>
    /// Offers the library's codes in use, with a new code under a category and a copy of a row
    /// written straight to the library.
    /// </summary>
    /// <param name="changed">True when a code was added or copied, whatever was picked.</param>
    /// <returns>The picked code, or null when cancelled.</returns>
    public static string? Pick(Window owner, string title, LibraryStore library, string? current, out bool changed)
    {
        var all = library.UniFormats();
        var wrote = false;
        var picked = CodeTreePicker.Pick(owner, title,
            "M6 3h9l4 4v14H6z M14 3v5h5 M9 12h2 M13 12h3 M9 16h2 M13 16h3",
            "ค้นหา: รหัส หรือชื่อ Assembly Code",
            all.Select(c => new TreeCode(c.Code, c.Code + " · " + c.NameTh, c.NameTh, c.Level, c.Parent)).ToList(),
            current,
            (c, q) => c.Code.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)
                || c.Name.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase),
            add: (window, parent) =>
            {
                var made = EstimateLibraryWindows.AssemblyCodeEditor(null, parent, library.AllUniFormats(), window, out var kind,
                    primaries: library.UniFormatPrimaries(), unitWords: UnitWordHost.Of(library));
                if (made is null) return null;
                library.SaveUniFormat(made);
                if (kind is { } k) library.SaveUniFormatPrimary(made.Code, k);
                wrote = true;
                return made.Code;
            },
            // Level 4 codes are the leaves; a new code goes under a category.
            canAddUnder: c => c.Level < 4,
            duplicate: (window, code) =>
            {
                var source = all.FirstOrDefault(c => c.Code == code);
                var copy = source is null ? null
                    : EstimateLibraryWindows.DuplicateAssemblyCode(library, source, library.Recipes(), window);
                wrote |= copy is not null;
                return copy;
            });
        changed = wrote;
        return picked;
    }
}
