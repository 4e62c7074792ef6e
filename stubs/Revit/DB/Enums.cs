// Stand-in for Revit (the host), which can't be had here: Revit's enumerations, with the values the parts use.
namespace Autodesk.Revit.DB;

public enum GraphicsStyleType { Projection, Cut }
public enum HorizontalTextAlignment { Center, Left, Right }
public enum VerticalTextAlignment { Bottom, Middle, Top }
public enum WallKind { Basic, Curtain, Stacked }
/// <summary>
/// Only PNG is defined here, while Revit's ImageFileType also has other image formats such as BMP
/// and TIFF, so numeric casts of this enum need not match Revit's values.
/// </summary>
public enum ImageFileType { PNG }
public enum ShellLayerType { Exterior, Interior }
public enum LinePatternSegmentType { Dash, Dot, Space }
public enum FillPatternTarget { Drafting, Model }
public enum TextNoteLeaderTypes { TNLT_ARC_L, TNLT_ARC_R, TNLT_STRAIGHT_L }
public enum TagOrientation { Horizontal, Vertical }
public enum PrintRange { Current, Select }
public enum ZoomFitType { FitToPage }
public enum ImageResolution { DPI_150, DPI_72 }
public enum FamilyPlacementType { Adaptive, CurveDrivenStructural, OneLevelBased }
public enum FamilyInstanceReferenceType { Left, Right }
public enum ExportRange { SetOfViews }
public enum DimensionStyleType { Linear, SpotElevation }
public enum ScheduleHorizontalAlignment { Left, Right }
public enum ScheduleFieldDisplayType { Standard, Totals }
public enum PageOrientationType { Landscape, Portrait }
public enum FitDirectionType { Horizontal }
public enum PaperPlacementType { Center }
public enum RasterQualityType { High }
public enum ColorDepthType { Color }
public enum HiddenLineViewsType { VectorProcessing }
public enum ZoomType { Zoom }
public enum WallLocationLine { WallCenterline, CoreCenterline }
public enum WallFunction { Exterior }
public enum ElementTypeGroup { FilledRegionType, LinearDimensionType, TextNoteType, ViewTypeFloorPlan, ViewTypeStructuralPlan }
public enum ScheduleFilterType { Equal }
public enum ImageTypeSource { Import }
public enum DuplicateTypeAction { UseDestinationTypes }
public enum LeaderEndCondition { Attached, Free }
public enum EndCapCondition { Both, None }
public enum ProfilePlaneLocation { Start }
public enum MaterialFunctionAssignment { Finish1, Structure }
public enum DetachFromCentralOption { DetachAndPreserveWorksets }
public enum DatumEnds { End0, End1 }
public enum DatumExtentType { Model, ViewSpecific }
public enum CurveElementType { ModelCurve, DetailCurve }
public enum BoxPlacement { Center }
public enum DrawLayer { Background, Foreground }
public enum FirstPieceType { None, Tag, DotUnfilled }
