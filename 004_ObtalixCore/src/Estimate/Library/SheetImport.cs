namespace Obtalix.Core.Estimate.Library;

/// <summary>Records imported from a library sheet plus any problems met while parsing them.</summary>
public sealed record SheetImport<T>(IReadOnlyList<T> Items, IReadOnlyList<string> Problems);
