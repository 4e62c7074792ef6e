namespace Obtalix.Core.Estimate;

/// <summary>
/// A BOQ value column the user can switch off. The grid, the Excel export and the PDF report leave
/// out the same set; each names the columns its own way, so the other names stand for the same
/// values.
/// </summary>
public enum BoqColumn
{
    Qty,
    Unit,
    MatRate,
    LabRate,
    MatTotal,
    LabTotal,
    Total,

    Primary = Qty,
    Mat = MatRate,
    MaterialUnit = MatRate,
    Lab = LabRate,
    LaborUnit = LabRate,
    MaterialTotal = MatTotal,
    LaborTotal = LabTotal,
}
