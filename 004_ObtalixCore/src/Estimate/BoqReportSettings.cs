namespace Obtalix.Core.Estimate;

/// <summary>Who the BOQ report is issued by: the company (none = not set) and the estimator.</summary>
public sealed record BoqReportSettings(Guid? CompanyId, string Estimator);
