namespace Obtalix.Core.ProjectInfo;

/// <summary>
/// Compares a value kept in the project library with the one in the model.
/// </summary>
public enum FieldSyncStatus
{
    InSync,
    OnlyInStorage,
    OnlyInModel,
    Conflict
}

public enum ProjectInfoField
{
    ProjectCode,
    ProjectName,
    ProjectStatus,
    ProjectIssueDate,
    ClientName,
    SiteAddress,
    BuildingName,
    OrganizationName,
    OrganizationDescription,
    Author
}

/// <summary>
/// Records are found by the project identity Guid.
/// </summary>
public interface IProjectLibrary
{
    IReadOnlyList<ProjectInfoRecord> List();

    ProjectInfoRecord Find(Guid identity);

    void Save(ProjectInfoRecord record);

    void Delete(Guid identity);
}
