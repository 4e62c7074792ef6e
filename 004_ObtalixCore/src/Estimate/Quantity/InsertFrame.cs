namespace Obtalix.Core.Estimate.Quantity;

/// <summary>A family instance reduced to the wall's own axes: u along the wall, v up. One formula serves a door
/// standing on floor level and a window floating above it.</summary>
public sealed record InsertFrame(string Id, double U0, double V0, double U1, double V1);
