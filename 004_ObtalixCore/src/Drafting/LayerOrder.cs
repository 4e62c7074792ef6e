namespace Obtalix.Core.Drafting;

/// <summary>Where newly drawn layer elements go in the view's draw order: as made, sent to back, or brought to front.</summary>
public enum LayerOrder { AsMade, Back, Front }
