// Stand-in for Revit (the host), which can't be had here: only what the parts call.
namespace Autodesk.Revit.Attributes;

public enum TransactionMode { Manual, ReadOnly }

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed partial class TransactionAttribute(TransactionMode mode) : Attribute
{
    public TransactionMode Mode { get; } = mode;
}

public enum RegenerationOption { Manual }

[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed partial class RegenerationAttribute(RegenerationOption option) : Attribute
{
    public RegenerationOption Option { get; } = option;
}
