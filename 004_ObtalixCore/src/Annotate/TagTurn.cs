namespace Obtalix.Core.Annotate;

/// <summary>Which way a tag's leader break is drawn.</summary>
public enum TagTurn { Horizontal, Vertical }
