namespace Obtalix.Core.Framing;

/// <summary>The member class of a framing member: studs, rails, the frame round the panel, or opening framing.</summary>
public enum FramingRole
{
    Vertical,
    Horizontal,
    Frame,
    Opening,
}
