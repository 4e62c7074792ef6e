namespace Obtalix.Core.Online;

/// <summary>One catalog family to load into the model, from the file kept on this machine.</summary>
public sealed record FamilyLoad(CatalogFamily Family, string Path);
