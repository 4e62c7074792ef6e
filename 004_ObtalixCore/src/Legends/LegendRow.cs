namespace Obtalix.Core.Legends;

/// <summary>One row of the door/window legend table. <see cref="ParameterKey"/> is a
/// parameter key, or the built-in <c>kh:size</c>.</summary>
public sealed record LegendRow(string Label, string ParameterKey);
