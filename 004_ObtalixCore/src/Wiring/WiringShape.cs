/*
 * Names the three shapes a wiring run can take: linear, arc or chamfer.
 */
namespace Obtalix.Core.Wiring;

public enum WiringShape
{
    Linear,
    Arc,
    Chamfer
}
