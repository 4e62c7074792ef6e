/*
 * Reads the Project Information element's built-in parameters into ProjectInfoValues, one field at
 * a time, and returns the record kept in the document's storage separately from those live values.
 */
using System;
using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.ProjectInfo;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Reads the project's Project Information parameters into
/// <see cref="ProjectInfoValues"/>.
/// </summary>
public sealed class RevitModelReader : IModelReader
{
    private readonly Document _document;

    /// <summary>
    /// A null document throws here, so the other members use _document without checks.
    /// </summary>
    public RevitModelReader(Document document) => _document = document ?? throw new ArgumentNullException(nameof(document));

    /// <summary>The Project Information element's global id.</summary>
    public string ProjectInfoGlobalId => GlobalIds.Of(_document, _document.ProjectInformation);

    public ProjectInfoValues ReadProjectInfoFromModel()
    {
        ProjectInfo projectInfo = _document.ProjectInformation;
        ProjectInfoValues values = ProjectInfoValues.Empty;
        foreach (ProjectInfoField field in ProjectInfoFields.All)
        {
            // A missing parameter and a null string both become "", so every field in All gets a
            // value.
            string raw = BuiltInParameters.Find(projectInfo, ProjectInfoFields.RevitBuiltInParameter(field))?.AsString() ?? "";
            // Each pass keeps the value With returns, starting from Empty.
            values = values.With(field, raw);
        }
        return values;
    }

    public ProjectInfoRecord ReadStoredProjectInfo() => ProjectInfoStorage.Read(_document);
}
