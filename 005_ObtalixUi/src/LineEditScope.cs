namespace Obtalix.Ui;

/// <summary>Where a product-line edit is kept: for this estimate only, or in the shared library.</summary>
public enum LineEditScope { Project, Library }
