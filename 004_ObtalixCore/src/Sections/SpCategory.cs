/*
 * Names four element categories: columns, framing, floors and foundations.
 */
namespace Obtalix.Core.Sections;

public enum SpCategory
{
    Columns,
    Framing,
    Floors,
    Foundations
}
