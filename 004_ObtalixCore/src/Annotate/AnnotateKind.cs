namespace Obtalix.Core.Annotate;

/// <summary>
/// What a tag or label stands for. <see cref="TagSettings"/> holds one row per kind, in this order.
/// </summary>
public enum AnnotateKind
{
    Room,
    Wall,
    Door,
    Window,
    Floor,
    Spot,
    Dimension,
    SheetNumber,
    SheetName,
    Area,
    Number,
    Finish,
    Form,
}
