/*
 * Immutable record bundling the project identity fields and host callbacks for rescanning,
 * selecting in the model, readiness and reporting.
 */
using Obtalix.Core.Estimate.Readiness;

namespace Obtalix.Ui;

public sealed record BoqHost(string ProjectName, string ProjectCode, string ModelName, Action<Action<ScanResult>> Rescan, Action<IReadOnlyList<string>, Action<int>> SelectInModel, Action? OpenReadiness = null, string Client = "", string Address = "", string ReportFolder = "", string Organization = "", Action<Action<ReadinessReport>>? Readiness = null);
