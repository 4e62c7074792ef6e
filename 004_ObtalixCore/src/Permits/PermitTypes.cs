/*
 * Declares how a blank permit field is written, what kind of input a field takes and what kind a
 * slot is. It also holds the fixed choice keys a permit form uses.
 */
namespace Obtalix.Core.Permits;

public enum BlankAs
{
    Missing,
    Dash,
    Empty
}

public enum FieldInput
{
    Text,
    Date,
    Choice,
    SameAs
}

public enum SlotKind
{
    Text,
    Check
}

/// <summary>
/// Some member names differ from their strings, such as DesignAndCalc for design_calc and OtherDeed
/// for other, so refer to the constant rather than typing the text.
/// </summary>
public static class PermitChoices
{
    public const string Construct = "construct";
    public const string Modify = "modify";
    public const string Demolish = "demolish";
    public const string Move = "move";
    public const string Engineer = "engineer";
    public const string Architect = "architect";
    public const string DesignAndCalc = "design_calc";
    public const string DesignOnly = "design";
    public const string Chanote = "chanote";
    public const string Ns3 = "ns3";
    public const string Ns3K = "ns3k";
    public const string Sk1 = "sk1";
    public const string OtherDeed = "other";
    public const string Person = "person";
    public const string Juristic = "juristic";
}
