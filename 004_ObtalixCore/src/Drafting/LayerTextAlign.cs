namespace Obtalix.Core.Drafting;

/// <summary>How a layer text lines up on its point.</summary>
public enum LayerTextAlign { Left, Centre, Right }
