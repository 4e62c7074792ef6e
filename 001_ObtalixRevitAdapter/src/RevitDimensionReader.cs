using Autodesk.Revit.DB;
using Obtalix.Core.Dimensions;

namespace Obtalix.Revit.Adapter
{
    // The Revit-dependent half of the dimension dialog's input: the views, the dimension types,
    // and the grids read out of a document. Every use of the Revit API lives here; the dialog,
    // the placement and the geometry stay above the Revit line and can be tested on their own.
    public sealed partial class RevitDimensionReader
    {
        private readonly Document _document;

        public RevitDimensionReader(Document document)
        {
            _document = document ?? throw new ArgumentNullException(nameof(document));
        }

        // The views of the document that are not templates, each marked whether it is a plan.
        // A view with no identity cannot be remembered, so it is left out.
        public IReadOnlyList<DimensionView> Views()
        {
            return new FilteredElementCollector(_document)
                .OfClass(typeof(View))
                .Cast<View>()
                .Where(view => !view.IsTemplate)
                .Select(view => new { View = view, Id = TryGlobalId(view) })
                .Where(item => item.Id is not null)
                .Select(item => new DimensionView(
                    item.Id!,
                    item.View.Name,
                    item.View.ViewType is ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.EngineeringPlan,
                    item.View.GetPrimaryViewId() != ElementId.InvalidElementId,
                    item.View.Scale))
                .ToList();
        }

        // The linear dimension types, sorted by name, the document's default one marked.
        public IReadOnlyList<DimensionTypeOption> LinearTypes()
        {
            var defaultId = _document.GetDefaultElementTypeId(ElementTypeGroup.LinearDimensionType);

            return new FilteredElementCollector(_document)
                .OfClass(typeof(DimensionType))
                .Cast<DimensionType>()
                .Where(type => type.StyleType == DimensionStyleType.Linear)
                .Select(type => new { Type = type, Id = TryGlobalId(type) })
                .Where(item => item.Id is not null && !string.IsNullOrWhiteSpace(item.Type.Name))
                .OrderBy(item => item.Type.Name, StringComparer.CurrentCulture)
                .Select(item => new DimensionTypeOption(
                    item.Id!,
                    item.Type.Name,
                    item.Type.Id == defaultId))
                .ToList();
        }

        // What each view holds, read about it: its grids, this tool's own dimensions in it, and
        // its outer walls.
        public IReadOnlyList<GridDimensionViewContents> Contents(IEnumerable<DimensionView> views)
        {
            return views.Select(dimensionView =>
            {
                // A view the collector no longer finds by its identity still yields an entry, with
                // no grids and no dimensions, and walls left null rather than empty, so the result
                // keeps one entry per view asked for, in the same order.
                var view = FindView(dimensionView.GlobalId);
                return view is null
                    ? new GridDimensionViewContents(
                        dimensionView,
                        Array.Empty<GridLine>(),
                        Array.Empty<OurGridDimension>(),
                        null)
                    : new GridDimensionViewContents(
                        dimensionView,
                        GridsIn(view),
                        OursIn(view),
                        WallsIn(view));
            }).ToList();
        }

        // The outer walls a view shows: each by its outer face line, with the openings of the
        // doors and windows it hosts that the view shows, or by its location line where it is a
        // curtain wall or not straight.
        private IReadOnlyList<ExteriorWall> WallsIn(View view)
        {
            // The ids of the doors and windows this view shows, gathered once per view, so that
            // each wall's inserts are checked against a set rather than by a new collector per
            // wall.
            var shown = new FilteredElementCollector(_document, view.Id)
                .WherePasses(new ElementMulticategoryFilter(new List<BuiltInCategory>
                {
                    BuiltInCategory.OST_Doors,
                    BuiltInCategory.OST_Windows,
                }))
                .ToElementIds()
                .ToHashSet();

            var walls = new List<ExteriorWall>();
            foreach (var element in new FilteredElementCollector(_document, view.Id)
                .OfClass(typeof(Wall))
                .Cast<Wall>())
            {
                if (!ExteriorWallGeometry.IsExterior(element))
                {
                    continue;
                }

                if (element.Location is not LocationCurve location)
                {
                    continue;
                }

                var curve = location.Curve;
                var id = TryGlobalId(element);
                if (id is null)
                {
                    continue;
                }

                // The wall's orientation as a direction in the view: its dot products with the
                // right and up axes, without the origin offset, since a direction carries no
                // position.
                var thickness = new Point2(
                    element.Orientation.DotProduct(view.RightDirection),
                    element.Orientation.DotProduct(view.UpDirection));
                var curtain = element.WallType.Kind == WallKind.Curtain;
                // Only a straight, non-curtain wall goes on to its outer face line. The two flags
                // passed here record which of the two cases sent it this way.
                if (curtain || curve is not Line)
                {
                    // A curtain wall, or one whose location line is not straight (an arc, a
                    // spline), is read by its location line, without openings.
                    walls.Add(new ExteriorWall(
                        id, Project(view, curve.GetEndPoint(0)),
                        Project(view, curve.GetEndPoint(1)), thickness, null, curve is not Line, curtain));
                    continue;
                }

                var face = ExteriorWallGeometry.OuterFaceLine(element, view);
                // A wall whose outer face line cannot be found is dropped altogether, with no
                // fallback to its location line.
                if (face is not { } outer)
                {
                    continue;
                }

                walls.Add(new ExteriorWall(
                    id, outer.Item1, outer.Item2, thickness, OpeningsIn(element, view, shown),
                    false, false));
            }

            return walls;
        }

        // Where the openings cut a wall in this view, read off the doors and windows the wall
        // hosts and this view shows. Each sits on the wall by its location point and spans its
        // width along its hand orientation; one without left and right references is left out.
        private IReadOnlyList<WallOpening> OpeningsIn(Wall wall, View view, HashSet<ElementId> shown)
        {
            var openings = new List<WallOpening>();
            foreach (var id in wall.FindInserts(false, false, false, false))
            {
                if (!shown.Contains(id)
                    || _document.GetElement(id) is not FamilyInstance instance
                    || instance.Location is not LocationPoint locationPoint)
                {
                    continue;
                }

                var point = locationPoint.Point;
                // A door or window without both a left and a right reference gives the dimension
                // nothing to attach to, so it is skipped even where its width is known.
                if (instance.GetReferences(FamilyInstanceReferenceType.Left).Count == 0
                    || instance.GetReferences(FamilyInstanceReferenceType.Right).Count == 0)
                {
                    continue;
                }

                var width = Width(instance);
                var uid = TryGlobalId(instance);
                // A width of zero or less would give an opening of no span, or with its ends
                // swapped.
                if (width is null || width.Value <= 0 || uid is null)
                {
                    continue;
                }

                // The opening spans half the width on each side of the location point. For a width
                // of 3 feet, its ends sit 1.5 feet either way along the hand orientation.
                var halfOpening = instance.HandOrientation * (width.Value / 2);
                openings.Add(new WallOpening(
                    uid, Project(view, point - halfOpening), Project(view, point + halfOpening)));
            }

            return openings;
        }

        // The grids a view carries, as 2D segments: a straight one at its line in the view, a
        // curved one by its name only. A grid with no straight line is left out.
        private IReadOnlyList<GridLine> GridsIn(View view)
        {
            var grids = new List<GridLine>();
            foreach (var grid in new FilteredElementCollector(_document, view.Id)
                .OfClass(typeof(Grid))
                .Cast<Grid>())
            {
                var id = TryGlobalId(grid);
                if (id is null)
                {
                    continue;
                }

                if (grid.IsCurved)
                {
                    // A curved grid keeps its name, but both ends sit at the origin and the flag
                    // is set; whatever reads this list must check the flag before it uses the
                    // points.
                    grids.Add(new GridLine(id, grid.Name, new Point2(0, 0), new Point2(0, 0), true));
                    continue;
                }

                // The view-specific extent comes first, so the segment matches what the view
                // shows; the grid's model curve is the fallback when the view gives none or gives
                // one that is not a line.
                var curve = ViewCurve(grid, view) as Line ?? grid.Curve as Line;
                if (curve is null)
                {
                    continue;
                }

                grids.Add(new GridLine(
                    id,
                    grid.Name,
                    Project(view, curve.GetEndPoint(0)),
                    Project(view, curve.GetEndPoint(1)),
                    false));
            }

            return grids;
        }

        // The dimensions of this tool a view carries: its own, bearing the tool's purpose, so a
        // dimension placed by hand in the view is left out.
        private IReadOnlyList<OurGridDimension> OursIn(View view)
        {
            return new FilteredElementCollector(_document, view.Id)
                .OfClass(typeof(Dimension))
                .Cast<Dimension>()
                .Where(dimension => dimension.OwnerViewId == view.Id)
                .Select(dimension => new
                {
                    Dimension = dimension,
                    Record = ManagedElementStorage.Read(dimension),
                })
                .Where(item => item.Record is { Purpose: "grid-dimension" or "wall-dimension" }
                    && item.Record.IsOnItsOwnElement(item.Dimension.UniqueId))
                .Select(item => new OurGridDimension(
                    item.Record!.KhElementId,
                    DimensionSides.FromRecord(item.Record.Side),
                    item.Record.Purpose!))
                .ToList();
        }

        // The grid's line as this view shows it, or none where the view cannot give it.
        private static Curve? ViewCurve(Grid grid, View view)
        {
            try
            {
                // The view can throw for a view or grid that has no view-specific extent, and that
                // is read as no curve.
                return grid.GetCurvesInView(DatumExtentType.ViewSpecific, view).FirstOrDefault();
            }
            catch (Exception)
            {
                return null;
            }
        }

        // A point in the view's own axes, by its position along the view's right and up axes.
        internal static Point2 Project(View view, XYZ point)
        {
            // The view's origin is taken off before the dot products, so points come out relative
            // to the view. Unproject adds it back, and the pair reverse each other only in the
            // view's plane, since any depth along the view direction is lost.
            var offset = point - view.Origin;
            return new Point2(offset.DotProduct(view.RightDirection), offset.DotProduct(view.UpDirection));
        }

        // A point in the model axes, back off the view's own axes.
        internal static XYZ Unproject(View view, Point2 point)
        {
            return view.Origin + (view.RightDirection * point.X) + (view.UpDirection * point.Y);
        }

        private View? FindView(string globalId)
        {
            return new FilteredElementCollector(_document)
                .OfClass(typeof(View))
                .Cast<View>()
                .FirstOrDefault(view => !view.IsTemplate && TryGlobalId(view) == globalId);
        }

        // An opening's width in feet: the instance's own width parameter, else its type's; null
        // when neither carries one.
        internal static double? Width(FamilyInstance opening) =>
            new Element?[] { opening, opening.Symbol }
                .Select(e => e?.get_Parameter(BuiltInParameter.FAMILY_WIDTH_PARAM)
                    ?? e?.get_Parameter(BuiltInParameter.DOOR_WIDTH) ?? e?.get_Parameter(BuiltInParameter.WINDOW_WIDTH))
                .FirstOrDefault(p => p is { StorageType: StorageType.Double, HasValue: true })?.AsDouble();

        private string? TryGlobalId(Element element)
        {
            try
            {
                // Any failure to form an identity means the element has none, and the callers skip
                // it.
                return GlobalIds.Of(_document, element);
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
