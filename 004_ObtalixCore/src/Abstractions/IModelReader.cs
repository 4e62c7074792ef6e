using Obtalix.Core.ProjectInfo;

namespace Obtalix.Core.Abstractions;

/// <summary>Reads the project's information from the model and from what the add-in stored in it.</summary>
public interface IModelReader
{
    /// <summary>The Project Information element's global id.</summary>
    string ProjectInfoGlobalId { get; }

    ProjectInfoValues ReadProjectInfoFromModel();

    /// <summary>The record stored in the model; null when none was stored yet.</summary>
    ProjectInfoRecord? ReadStoredProjectInfo();
}
