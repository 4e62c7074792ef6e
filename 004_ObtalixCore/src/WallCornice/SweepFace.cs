namespace Obtalix.Core.WallCornice;

/// <summary>A wall face running from (X0, Y0) to (X1, Y1). It carries its normal (NX, NY) and the openings that sit on it.</summary>
public sealed record SweepFace(string Id, double X0, double Y0, double X1, double Y1, double NX, double NY, IReadOnlyList<CorniceOpening> Openings);
