using Clipper2Lib;

namespace Obtalix.Core.Pond;

/// <summary>Settings for taking the trees and buildings off a survey before cutting.</summary>
/// <param name="MaxObject">Widest, in feet, an object on top of the ground may be. A pond is far wider than that.</param>
/// <param name="Slope">Steepest slope, as a rise over a run, that is still ground.</param>
/// <param name="Height">Smallest rise, in feet, that counts as an object above the ground.</param>
/// <param name="Margin">How far beyond a detected object the filter keeps looking, in feet.</param>
public sealed record GroundFilterSettings(double MaxObject = 20, double Slope = 0.3, double Height = 0.3, double Margin = 1);
