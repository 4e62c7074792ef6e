using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;

namespace Obtalix.Ui;

/// <summary>Bundles shared state for the Permit Docs ViewModel
/// without inventing a 10-parameter constructor.</summary>
public sealed record PermitDocsContext(
    PermitData Data,
    ProjectInfoValues Project,
    string ProjectCode,
    IPeopleLibrary People,
    string AddinDirectory,
    string DefaultFolder = null,
    FilePermitLibrary Library = null);
