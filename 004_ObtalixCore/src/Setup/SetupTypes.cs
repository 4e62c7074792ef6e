/*
 * Names the dimension roles and units and the four text roles used in setup.
 */
namespace Obtalix.Core.Setup;

public enum DimensionRole
{
    General,
    Grid
}

public enum DimensionUnit
{
    Metres,
    Millimetres
}

public enum TextRole
{
    Heading,
    Subheading,
    Detail,
    MinorDetail
}
