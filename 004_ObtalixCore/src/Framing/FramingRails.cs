namespace Obtalix.Core.Framing;

/// <summary>
/// How rails meet the studs: broken between the studs, run through them, or (Auto) broken only
/// where both sit in the same depth.
/// </summary>
public enum FramingRails
{
    Auto,
    Between,
    Through,
}
