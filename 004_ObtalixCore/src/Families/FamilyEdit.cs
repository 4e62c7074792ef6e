namespace Obtalix.Core.Families;

/// <summary>One pending cell edit from a type table: the type, the parameter key (or "type-name"), the new value.</summary>
public sealed record FamilyEdit(string TypeGlobalId, string Key, string Value);
