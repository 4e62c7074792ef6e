namespace Obtalix.Core.Information;

/// <summary>Which editor a field takes: free text, a length in millimetres, or a material.</summary>
public enum InfoKind
{
    Text,
    Length,
    Material,
}
