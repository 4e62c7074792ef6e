/*
 * Names the roof covering parts, the host a panel sits on, and the kinds of roof line.
 */
namespace Obtalix.Core.RoofCovering;

public enum CoverPart
{
    Ridge,
    HipEnd,
    RidgeEnd,
    Junction3,
    Junction4
}

public enum PanelHost
{
    Roof,
    Floor,
    Wall
}

public enum RoofLineKind
{
    Ridge,
    Hip,
    Rake
}
