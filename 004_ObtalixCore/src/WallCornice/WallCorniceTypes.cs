/*
 * Names the opening kinds for a cornice and whether it goes around an opening or along its top
 * only.
 */
namespace Obtalix.Core.WallCornice;

public enum CorniceOpeningKind
{
    Window,
    Door
}

public enum CorniceSides
{
    Around,
    TopOnly
}
