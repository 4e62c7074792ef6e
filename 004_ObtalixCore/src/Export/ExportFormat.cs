namespace Obtalix.Core.Export;

/// <summary>The kind of file an export job writes.</summary>
public enum ExportFormat { Pdf, Dwg }
