/*
 * Names the roof edge kinds, the inks lines are drawn in, the member roles, the two spacing rules,
 * and whether a support is a beam or a wall.
 */
namespace Obtalix.Core.RoofStructure;

public enum RsEdgeKind
{
    Eave,
    Verge,
    Ridge,
    Hip,
    Valley
}

public enum RsInk
{
    Edge,
    Thin,
    Hidden,
    Centre
}

public enum RsRole
{
    Plate,
    RingBeam,
    KingPost,
    RidgeBeam,
    HipRafter,
    ValleyRafter,
    ValleyGutter,
    Rafter,
    Purlin,
    RafterSupport
}

public enum RsSpacing
{
    EqualAtMost,
    FixedWithRest
}

public enum RsSupportKind
{
    Beam,
    Wall
}
