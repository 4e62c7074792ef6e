namespace Obtalix.Ui;

/// <summary>Edit-rebar settings: thickness, where tags go, tag type and reach.</summary>
/// <param name="Together">When true the rebar is one shape; when false each bar gets its own shape.</param>
public sealed record ToppingSettings(double ThicknessMm, bool SlabEdge, int TagType, double ReachMm, bool Together = true);
