namespace Obtalix.Ui
{
    /// <summary>Create mode for quick architectural helpers.</summary>
    public enum QuickMode
    {
        /// <summary>Pick enclosed wall faces to make a room.</summary>
        Room,
        /// <summary>Draw a rectangle and make four walls.</summary>
        Box,
        /// <summary>Describe the current plan view and 3D view.</summary>
        View
    }

    /// <summary>Tag and standalone detail-line tasks for architectural helpers.</summary>
    public enum QuickItem
    {
        /// <summary>
        /// The Tag members tag one element kind each; the Dim members add inside or outside
        /// dimensions.
        /// </summary>
        TagRoom,
        TagWall,
        TagDoor,
        TagWindow,
        TagFloor,
        DimInside,
        DimOutside,
        /// <summary>Mark one point with flags and text.</summary>
        Spot
    }
}
