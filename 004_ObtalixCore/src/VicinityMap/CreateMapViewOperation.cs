using Obtalix.Core.Abstractions;

namespace Obtalix.Core.VicinityMap;

/// <summary>Adds a named map view over a working scale.</summary>
public sealed record CreateMapViewOperation(string Name, int Scale) : ChangeOperation
{
    /// <summary>
    /// The description is shown in Thai to match the Thai-language map, for example "สร้างวิว " +
    /// Name.
    /// </summary>
    public override string Describe() => "สร้างวิว " + Name;
}
