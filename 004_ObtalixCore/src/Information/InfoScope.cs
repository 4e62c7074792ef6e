namespace Obtalix.Core.Information;

/// <summary>Where a field's parameter sits: on the element itself or on its type.</summary>
public enum InfoScope
{
    Instance,
    Type,
}
