/*
 * Names the opening kinds, the tie kinds, and the action taken for each tie: create, skip,
 * replace, remove or keep users.
 */
namespace Obtalix.Core.WallTies;

public enum OpeningKind
{
    Door,
    Window
}

public enum TieActionKind
{
    Create,
    Skip,
    Replace,
    Remove,
    KeepUsers
}

public enum TieKind
{
    Column,
    Beam,
    Lintel,
    Sill
}
