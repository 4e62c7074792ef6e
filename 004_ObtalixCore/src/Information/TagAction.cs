namespace Obtalix.Core.Information;

/// <summary>What the ⓘ card does for the current selection (see <see cref="InfoSelection.Decide"/>).</summary>
public enum TagAction
{
    /// <summary>Unsaved edits, and the card's own element is selected again: go on editing.</summary>
    Resume,
    /// <summary>Unsaved edits, and something else is selected: the card stays as it is.</summary>
    Keep,
    /// <summary>Nothing selected.</summary>
    Hide,
    /// <summary>One element selected: the card shows it.</summary>
    Show,
    /// <summary>Several elements selected: the card is cleared.</summary>
    Clear,
}
