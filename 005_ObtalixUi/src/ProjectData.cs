/*
 * Bundles project info values and permit data into one record.
 */
using Obtalix.Core.Permits;
using Obtalix.Core.ProjectInfo;

namespace Obtalix.Ui;

public sealed record ProjectData(ProjectInfoValues Values, PermitData Permit);
