namespace Obtalix.Core.Estimate.Library;

/// <summary>
/// Own and Inherited keep links set on this code apart from links that come from ancestors.
/// </summary>
public sealed record LinkRow(UniFormatCode Code, IReadOnlyList<string> Own,
  IReadOnlyList<string> Inherited, LinkSource Source, IReadOnlyList<WbsCode> Suggestions);

/// Link-view filter: a text query plus optional showInherited/onlyUnlinked
/// switches and an optional set of codes in use.
public sealed record LinkFilter(string Query, bool ShowInherited = false, bool OnlyUnlinked = false,
  IReadOnlySet<string>? UsedCodes = null);
