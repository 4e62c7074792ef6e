using Obtalix.Core.Abstractions;

namespace Obtalix.Core.Colorizer;

/// <summary>Sets one element's surface and cut override in one view.</summary>
public sealed record SetSurfaceOverrideOperation(
    string ViewGlobalId,
    string ViewName,
    string ElementGlobalId,
    SurfaceOverride Override) : ChangeOperation
{
    public override string Describe() => "ลงสีในวิว " + ViewName;
}
