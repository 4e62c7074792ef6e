/*
 * Names the three member kinds quick structure works with: footing, column and beam.
 */
namespace Obtalix.Core.QuickStructure;

public enum QsKind
{
    Footing,
    Column,
    Beam
}
