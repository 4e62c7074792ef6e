/*
 * Names the eleven landmark kinds a vicinity map can show.
 */
namespace Obtalix.Core.VicinityMap;

public enum Landmark
{
    Temple,
    Hospital,
    School,
    Government,
    Fuel,
    Residence,
    Convenience,
    Hotel,
    Mall,
    Monument,
    Police
}
