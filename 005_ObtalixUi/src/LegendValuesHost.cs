using Obtalix.Core.Families;

namespace Obtalix.Ui;

/// <summary>
/// What the legend tab needs from its host: the edits typed so far, how to
/// keep them, and how to save them.
/// </summary>
public sealed record LegendValuesHost(
    IReadOnlyList<FamilyEdit> Draft,
    Action<IReadOnlyList<FamilyEdit>> KeepDraft,
    Action<IReadOnlyList<FamilyEdit>, Action<bool>> Save);
