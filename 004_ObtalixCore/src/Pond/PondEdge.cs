/*
 * Names the two edges of a pond: the bottom and the rim.
 */
namespace Obtalix.Core.Pond;

public enum PondEdge
{
    Bottom,
    Rim
}
