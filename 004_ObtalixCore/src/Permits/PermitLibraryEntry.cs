using Obtalix.Core.ProjectInfo;

namespace Obtalix.Core.Permits;

/// <summary>
/// One project pinned in the cabinet: the ๑/๑ values, any written permit data, and when it last changed.
/// </summary>
public sealed record PermitLibraryEntry(
    string ProjectCode,
    Guid ProjectIdentity,
    ProjectInfoValues Values,
    PermitData Permit,
    DateTimeOffset UpdatedAt)
{
    /// <summary>Whether <paramref name="projectCode"/> can be held in the cabinet at all.</summary>
    /// <remarks>Without a code there is nothing to file the papers under.</remarks>
    public static bool CanKeep(string? projectCode) => Key(projectCode).Length > 0;

    /// <summary>The comparison key: project codes are identifiers, so case is not significant.</summary>
    internal static string Key(string? code) => (code ?? string.Empty).Trim().ToUpperInvariant();
}
