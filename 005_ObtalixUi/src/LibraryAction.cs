namespace Obtalix.Ui
{
    /// <summary>Action chosen from the material library.</summary>
    public enum LibraryAction
    {
        /// <summary>
        /// Zero is Cancel, so a default or unset value means nothing was chosen.
        /// </summary>
        Cancel = 0,
        /// <summary>Use one selected entry without saving the material.</summary>
        UseInThisFile = 1,
        /// <summary>Edit and save the current material.</summary>
        Edit = 2,
        /// <summary>Delete the selected entry.</summary>
        Delete = 3
    }
}
