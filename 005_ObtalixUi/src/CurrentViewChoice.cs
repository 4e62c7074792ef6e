namespace Obtalix.Ui;

/// The document's current view as a pickable option — its name and whether it can be
/// tagged.
public sealed record CurrentViewChoice(string GlobalId, string Name);
