/*
 * Declares the host-side writes that change operations turn into, grouped by tool, with elements
 * named by string global ids, lengths in whole or fractional millimetres, and ids the add-in
 * assigns itself. The aliases pin OpeningKind to the legend type and Pt to the wiring point type
 * throughout this file. Some writes refer to what an earlier write in the same set made by its
 * caller-given key, sheet number or layer name, so the order of operations in a change set
 * matters.
 */
using Obtalix.Core.Colorizer;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Drafting;
using Obtalix.Core.GridLevels;
using Obtalix.Core.Legends;
using Obtalix.Core.ProjectInfo;
using Obtalix.Core.QuickStructure;
using Obtalix.Core.Setup;
using Obtalix.Core.SitePlan;
using Obtalix.Core.Sheets;
using Obtalix.Core.Tags;
using Obtalix.Core.WallTies;
using Obtalix.Core.Wiring;
using OpeningKind = Obtalix.Core.Legends.OpeningKind;
using Pt = Obtalix.Core.Wiring.Pt;

namespace Obtalix.Core.Abstractions;

/// <summary>
/// The host-side writes the change operations ask for, one method per operation kind;
/// <c>ChangeSetApplier</c> passes each operation's fields through unchanged. A write that
/// cannot be made throws, and the applier records it as that operation's failure.
/// </summary>
public interface IModelWriter
{
    // Project information
    void SetParameter(string globalId, string builtInParameter, string value);
    /// <summary>
    /// Writes the add-in's own record into the model, which IModelReader.ReadStoredProjectInfo
    /// later returns.
    /// </summary>
    void SaveProjectInfo(ProjectInfoRecord record);

    // Sheets
    void CreateSheet(string number, string name, string titleblockGlobalId);
    /// <summary>
    /// The sheet is found by its number, the same string CreateSheet takes, so a sheet made earlier
    /// in the set can be used before its global id is known.
    /// </summary>
    void PlaceView(string sheetNumber, string viewGlobalId, LayoutFrame frame);
    void SetViewScale(string viewGlobalId, int scale);

    // Revisions
    void CreateRevision(string key, string date, string description, string issuedBy);
    /// <summary>
    /// The revision is named by the key given to CreateRevision rather than a global id, unlike
    /// MarkRevisionIssued.
    /// </summary>
    void AddRevisionToSheet(string sheetGlobalId, string revisionKey);
    void MarkRevisionIssued(string revisionGlobalId);

    // Tags and dimensions
    void CreateTag(string viewGlobalId, string elementGlobalId, TagCategory category, string tagTypeGlobalId);
    /// <summary>
    /// Removal goes by the add-in's own id, the same kind of khElementId the dimension writes below
    /// receive.
    /// </summary>
    void RemoveManagedElement(string viewGlobalId, string khElementId);
    /// <summary>
    /// The targets are measured along the line from start to end, and side records which side of
    /// the wall the dimension belongs to.
    /// </summary>
    void CreateWallDimension(string viewGlobalId, IReadOnlyList<DimensionTarget> targets, Point2 start, Point2 end,
        string dimensionTypeGlobalId, string khElementId, DimensionSide side);
    void CreateGridDimension(string viewGlobalId, IReadOnlyList<string> gridGlobalIds, Point2 start, Point2 end,
        string dimensionTypeGlobalId, string khElementId, DimensionSide side);

    // Grids and levels
    void CreateLevel(string name, int elevationMm);
    /// <summary>
    /// Elevations are whole millimetres, so sub-millimetre moves cannot be expressed.
    /// </summary>
    void MoveLevel(string levelGlobalId, int elevationMm);
    void CreateGrid(string name, PointMm start, PointMm end);
    void MoveGrid(string gridGlobalId, PointMm start, PointMm end);

    // Family types
    void SetTypeText(string typeGlobalId, string parameterKey, string value);
    void RenameType(string typeGlobalId, string newName);

    // Legends
    void PrepareLegendPage(string key, string name, int scale);
    /// <summary>
    /// The page is named by the key given to PrepareLegendPage, and later legend writes reuse that
    /// key.
    /// </summary>
    void UseOpenLegend(string viewGlobalId, double originX, double originY);
    void ClearLegendPage(string viewGlobalId);
    void DrawLegendSheets(string pageKey, IReadOnlyList<Rect> frames);
    void EnsureLegendParameters(IReadOnlyList<SharedParameterSpec> parameters);
    void DrawLegendLines(string pageKey, IReadOnlyList<Segment> lines);
    void PlaceLegendDrawings(string pageKey, string typeGlobalId, PagePoint elevationBase, PagePoint planCentre,
        int widthMm, int heightMm, OpeningKind kind, int sillMm);
    void PlaceLegendTexts(string pageKey, IReadOnlyList<LegendText> texts);
    void PlaceLegendPicture(string pageKey, string imagePath, Rect area);

    // Setup
    void ApplyStandards(ObtalixStandards standards);

    // Families
    void LoadOnlineFamily(string path, int catalogId, int version);
    void LoadFamilyFile(string path);

    // Colorizer
    void SetSurfaceOverride(string viewGlobalId, string elementGlobalId, SurfaceOverride value);
    void SaveColorizeRecord(string viewGlobalId, ColorizeRecord record);

    // Wall ties, quick structure, wiring
    void RemoveWallTies(IReadOnlyList<string> elementGlobalIds);
    void PlaceWallTies(IReadOnlyList<TiePlacement> ties);
    void PlaceQuickStructure(QsPlan plan);
    void DrawWiring(string viewGlobalId, IReadOnlyList<WiringPiece> pieces, string lineStyle);
    void ClearWiringPreview(string viewGlobalId);

    // Drafting layers (site plan, vicinity map)
    void CreateMapView(string name, int scale);
    /// <summary>
    /// Clears the layer's content from each named source, while each draw or place call below adds
    /// content under a single source.
    /// </summary>
    void ClearLayer(string layer, string viewId, IReadOnlyList<string> sources);
    void DrawLayerLines(string layer, string viewId, string source,
        IReadOnlyList<IReadOnlyList<Pt>> lines, LayerLineStyle style, bool smooth, LayerOrder order);
    void DrawLayerArea(string layer, string viewId, string source,
        IReadOnlyList<IReadOnlyList<Pt>> loops, LayerFill fill, LayerLineStyle edge, LayerOrder order);
    void PlaceLayerSymbol(string layer, string viewId, string source, string familyName, Pt at);
    void PlaceLayerText(string layer, string viewId, string source, FormattedLabel text,
        Pt at, double angleDeg, LayerTextAlign align, TextRole role);
    void PlaceLayerImage(string layer, string viewId, string path, Pt centre, double widthMm);
    void ReloadLayerImage(string layer, string viewId, string path);
    void ScaleLayerImage(string layer, string viewId, Pt centre, double factor);
    void MoveLayerImage(string layer, string viewId, double dx, double dy);
    void SaveLayer(string layer, string viewId, string json);
    void UngroupLayer(string layer, string viewId);
    void GroupLayer(string layer, string viewId, string name);
    /// <summary>
    /// Keeps only the listed entries and drops the rest of the layer's record in the view.
    /// </summary>
    void ForgetLayer(string layer, string viewId, IReadOnlyList<string> keep);
    void SetTrueNorth(string viewId, double angleDeg);
    /// <summary>
    /// Fits the view to the box from min to max at the given scale, and crop sets whether the view
    /// is cropped to it.
    /// </summary>
    void FrameView(string viewId, int scale, Pt min, Pt max, bool crop);
}
