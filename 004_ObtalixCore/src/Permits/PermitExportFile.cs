namespace Obtalix.Core.Permits;

/// <summary>The forms exported together and the name of the file they go into.</summary>
public sealed record PermitExportFile(IReadOnlyList<FormTemplate> Forms, string FileName);
