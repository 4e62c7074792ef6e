namespace Obtalix.Core.RoofStructure;

/// <summary>
/// An element already present in the opening. It carries no computed section
/// of its own; it exists by id, with the endpoints given in the input.
/// </summary>
public sealed record RsExisting(RsRole? Role, string Id, RsPt A, RsPt B);
