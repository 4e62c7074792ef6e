namespace Obtalix.Core.Online;

/// <summary>
/// One of the user's own folders.
/// </summary>

public sealed record AssetFolder(int Id, string Name, int Count);
