using System;
using System.Globalization;
using Obtalix.Core.ProjectInfo;

namespace Obtalix.Core.Revisions;

/// <summary>
/// What the Revision form pre-fills: today's date, and the project's author.
/// </summary>
public static class RevisionDefaults
{
    /// <summary>
    /// Fixed dd/MM/yyyy with invariant culture, so the text never depends on the machine's locale.
    /// </summary>
    public static string Date(DateTime today) => today.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture);

    /// <summary>The author from the project info values, trimmed.</summary>
    public static string IssuedBy(ProjectInfoValues values)
    {
        ArgumentNullException.ThrowIfNull(values);

        // Leading and trailing whitespace is trimmed so a blank author pre-fills as empty.
        return values.Get(ProjectInfoField.Author).Trim();
    }
}
