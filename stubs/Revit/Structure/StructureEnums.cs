// Stand-in for Revit (the host), which can't be had here: the structural enumerations the parts name.
namespace Autodesk.Revit.DB.Structure;

public enum StructuralType { NonStructural = 0, Beam = 1, Brace = 2, Column = 3, Footing = 4, UnknownFraming = 5 }
public enum RebarStyle { Standard = 0, StirrupTie = 1 }
public enum RebarHookOrientation { Right = -1, Left = 1 }
public enum MultiplanarOption { IncludeOnlyPlanarCurves = 0, IncludeAllMultiplanarCurves = 1 }
public enum RebarLayoutRule { Single = 0, FixedNumber = 1, MaximumSpacing = 2, NumberWithSpacing = 3, MinimumClearSpacing = 4 }
public enum RebarDeformationType { Deformed = 0, Plain = 1 }
public enum BendingDetailDisplayMode { Schematic = 0, Realistic = 1 }
public enum FabricLocation { TopOrExterior = 0, BottomOrInterior = 1 }
public enum RebarHandleType { RebarPlane = 0, StartOfBar = 1, EndOfBar = 2, Edge = 3, OutOfPlaneExtent = 4 }
