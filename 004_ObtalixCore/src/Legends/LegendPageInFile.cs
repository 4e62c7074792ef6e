/*
 * Pairs a legend page key with its view's global id and name.
 */
namespace Obtalix.Core.Legends;

public sealed record LegendPageInFile(string Key, string ViewGlobalId, string Name);
