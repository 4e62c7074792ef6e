/*
 * Lists the project information fields. It also declares a library of saved ProjectInfoRecord
 * values, listed as a whole and found or deleted by their Guid identity.
 */
namespace Obtalix.Core.ProjectInfo;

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

public interface IProjectLibrary
{
    IReadOnlyList<ProjectInfoRecord> List();

    ProjectInfoRecord Find(Guid identity);

    void Save(ProjectInfoRecord record);

    void Delete(Guid identity);
}
