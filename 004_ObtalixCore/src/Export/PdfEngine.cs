namespace Obtalix.Core.Export;

/// <summary>
/// How a PDF is made: printed sheet by sheet through Microsoft Print to PDF (papers up to A3),
/// or by Revit's own PDF exporter (any paper size).
/// </summary>
public enum PdfEngine { MicrosoftPrintToPdf, RevitExport }
