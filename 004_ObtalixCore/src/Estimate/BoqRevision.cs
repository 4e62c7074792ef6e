using System.Text.Json.Serialization;

namespace Obtalix.Core.Estimate;

/// <summary>
/// One issued BOQ, kept as it was sent: the project header, the schedule, the finance inputs, who
/// issued it, and the PDF written for it (null until one is).
/// </summary>
public sealed record BoqRevision(
    int Number,
    DateTimeOffset IssuedAt,
    string ProjectName,
    string ProjectCode,
    string Client,
    string Address,
    IReadOnlyList<BoqHeading> Headings,
    EstimateFinance Finance,
    bool ByLevel,
    Company? Company,
    string Estimator,
    string? PdfPath)
{
    [JsonIgnore]
    public ModelBoq Boq => ModelBoq.From(Headings);

    [JsonIgnore]
    public EstimateTotals Totals => Boq.Totals(Finance);

    [JsonIgnore]
    public string Label => BoqRevisions.Label(Number);
}

/// <summary>An issued BOQ as the list shows it.</summary>
public sealed record BoqRevisionInfo(int Number, DateTimeOffset IssuedAt, decimal GrandTotal, string? PdfPath)
{
    public string Label => BoqRevisions.Label(Number);
}

/// <summary>How issued BOQs are named.</summary>
public static class BoqRevisions
{
    /// <summary>"Rev.01" for the first.</summary>
    public static string Label(int number) => $"Rev.{number:00}";

    /// <summary>The PDF's file name: the model's name, BOQ and the revision, without characters a file name cannot hold.</summary>
    public static string FileName(string modelName, int number)
    {
        var name = $"{modelName} BOQ {Label(number)}.pdf";
        return new string(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()).Trim();
    }
}
