namespace Obtalix.Ui
{
    /// <summary>Tool selected in the site-coordinates tool.</summary>
    public enum SiteTool
    {
        /// <summary>Stop placing points.</summary>
        None,
        /// <summary>Place project pins.</summary>
        Pins,
        /// <summary>Edit combined input rows.</summary>
        Edit
    }
}
