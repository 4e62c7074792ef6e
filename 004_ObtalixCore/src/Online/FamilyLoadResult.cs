namespace Obtalix.Core.Online;

/// <summary>What loading families into the model gave: how many loaded, and why the others did not.</summary>
public sealed record FamilyLoadResult(int Loaded, IReadOnlyList<string> Failures);
