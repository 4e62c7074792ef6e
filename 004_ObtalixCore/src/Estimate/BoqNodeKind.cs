namespace Obtalix.Core.Estimate;

/// <summary>What a row of the BOQ tree is.</summary>
public enum BoqNodeKind
{
    /// <summary>A WBS heading (or a heading above it).</summary>
    Wbs,
    /// <summary>One storey's share of a heading.</summary>
    Level,
    /// <summary>The heading's manually entered lines.</summary>
    Manual,
    /// <summary>The folder of codes with fewer than four segments.</summary>
    Partial,
    /// <summary>An assembly code with its product lines and types.</summary>
    Code,
    /// <summary>A product line of an assembly.</summary>
    Line,
    /// <summary>A part of a product line (a cut length).</summary>
    Part,
    /// <summary>A Revit type of an assembly.</summary>
    Type,
    /// <summary>One element of a type.</summary>
    Element,
}
