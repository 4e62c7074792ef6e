using System;
using System.Collections.Generic;
using Obtalix.Core.Estimate;
using Obtalix.Core.Estimate.Library;
using PDFsharp = PdfSharp;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;

namespace Obtalix.Pdf;

/// <summary>
/// Input for the print-ready Bill of Quantities report: project header, the
/// quantity breakdown, WBS codes, totals and optional presentation settings.
/// </summary>
public sealed record BoqReportInput(
    string ProjectName, string ProjectCode, string Client, string Address,
    DateTimeOffset Date, ModelBoq Boq, IReadOnlyList<WbsCode> Wbs, EstimateTotals Totals,
    Company? Company = null, string? LogoPath = null, string Estimator = "", Func<string, string>? ImageOf = null,
    string Revision = "", IReadOnlySet<BoqColumn>? Hidden = null);
