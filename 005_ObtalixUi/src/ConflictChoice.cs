namespace Obtalix.Ui
{
    /// <summary>What to do when a new row's material differs from a linked old one.</summary>
    public enum ConflictChoice
    {
        Cancel,
        /// <summary>
        /// The choice applies when a new row's material conflicts with one that is already linked.
        /// </summary>
        UseStored,   // keep the material already saved in Revit
        UseModel     // this app's calculation wins
    }
}
