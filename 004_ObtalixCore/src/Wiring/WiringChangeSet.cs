/*
 * Builds the change sets for 2D auto wiring in one view, keyed by its global id. Each builder
 * lists a ClearWiringPreviewOperation for that view first. Preview then draws the route's pieces
 * in PreviewStyle, Create draws them in the style the caller passes, and Clear adds nothing after
 * the clear.
 */
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;

namespace Obtalix.Core.Wiring;

public sealed record DrawWiringOperation(
    string ViewGlobalId,
    IReadOnlyList<WiringPiece> Pieces,
    string LineStyle) : ChangeOperation
{
    /// <summary>
    /// The text embeds the style and the piece count, so a three-piece route in KH_Wiring names
    /// both.
    /// </summary>
    public override string Describe() => $"วาดเส้น {LineStyle} {Pieces.Count} ช่วง";
}

public sealed record ClearWiringPreviewOperation(string ViewGlobalId) : ChangeOperation
{
    public override string Describe() => "ลบเส้นตัวอย่างเดิม";
}

public static class WiringChangeSet
{
    public const string DefaultStyle = "KH_Wiring";
    public const string PreviewStyle = "KH_Wiring Preview";

    public static ChangeSet Preview(string viewGlobalId, WiringRoute route)
        => new(
            description: "ดูเส้นทาง Auto Wiring 2D",
            operations:
            [
                new ClearWiringPreviewOperation(viewGlobalId),
                new DrawWiringOperation(viewGlobalId, route.Pieces, PreviewStyle),
            ]);

    public static ChangeSet Create(string viewGlobalId, WiringRoute route, string lineStyle)
        => new(
            description: "Auto Wiring 2D",
            operations:
            [
                new ClearWiringPreviewOperation(viewGlobalId),
                new DrawWiringOperation(viewGlobalId, route.Pieces, lineStyle),
            ]);

    public static ChangeSet Clear(string viewGlobalId)
        => new(
            description: "ลบเส้นตัวอย่าง Auto Wiring 2D",
            operations: [new ClearWiringPreviewOperation(viewGlobalId)]);
}
