/*
 * An immutable record of four pond settings, compared by value as records are.
 */
namespace Obtalix.Ui;

public sealed record PondSettings(double Cell, double Spacing, double MaxObject, bool SharedCoordinates);
