/*
 * Immutable record describing one scan category: its English and Thai names, discipline, shape,
 * code, length/area/volume flags, measure and groups.
 */
using System.Collections.Generic;
using Obtalix.Core.Estimate.Readiness;

namespace Obtalix.Core.Estimate.Scan;

public sealed record ScanCategoryInfo(
    ScanCategory Key,
    string BuiltIn,
    string NameEn,
    string NameTh,
    ScanDiscipline Discipline,
    ScanShape Shape,
    string Code,
    bool Length,
    bool Area,
    bool Volume,
    Measure Measure,
    IReadOnlyList<string> Groups)
{
    /// <summary>
    /// Joins both names for display, e.g. NameEn "Beam" and NameTh "B" give "Beam (B)".
    /// </summary>
    public string Label => NameEn + " (" + NameTh + ")";
}
