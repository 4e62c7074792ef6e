namespace Obtalix.Core.Drafting;

/// <summary>A layer line's pattern; Dashed with a dash and gap length draws that measured dash.</summary>
public enum LayerDash { Solid, Dashed, Hidden, Centre }
