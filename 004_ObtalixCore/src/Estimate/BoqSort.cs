namespace Obtalix.Core.Estimate;

/// <summary>How the assemblies of a heading are listed: by code, or by name.</summary>
public enum BoqSort
{
    Code,
    Name,
}
