namespace Obtalix.Core.ProjectInfo;

/// <summary>Save a project — adding it on first save.</summary>
/// <param name="Record">The project as the form left it.</param>
public sealed record SaveProjectInfoOperation(ProjectInfoRecord Record) : Obtalix.Core.Abstractions.ChangeOperation
{
    /// <inheritdoc />
    public override string Describe() => "บันทึกข้อมูลโครงการ";
}
