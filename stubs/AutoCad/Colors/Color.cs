// Stand-in for AutoCAD (the host of the Obtalix.AutoCad plug-in), which can't be had here:
// an entity's colour, held as the way it is given (by layer, the default, or by block).
namespace Autodesk.AutoCAD.Colors;

public enum ColorMethod
{
    ByLayer,
    ByBlock,
}

public sealed class Color
{
    internal Color(ColorMethod method) => ColorMethod = method;

    internal static Color ByLayer { get; } = new(ColorMethod.ByLayer);

    public ColorMethod ColorMethod { get; }
    public bool IsByBlock => ColorMethod == ColorMethod.ByBlock;
}
