/*
 * Builds the Revit side of a footing drawing and adjusts placed rebar. Small helper objects hold
 * captured state (a rebar set, a transform, view boxes) and expose single-purpose methods that
 * other parts of RevitModelWriter call. HookExtender measures and lengthens hooked bars, and
 * HookReachProbe measures how far a bar's end curves reach. FootingSheetScope creates the plan,
 * section, detail and isometric views for one footing and draws the section annotation. Several
 * helpers convert between millimetre local coordinates and Revit's internal feet through a frame
 * transform.
 */
namespace Obtalix.Revit.Adapter;

using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Rebar;

public sealed partial class RevitModelWriter : IModelWriter
{
    /// <summary>Lengthens the straight legs next to a bar's hooks.</summary>
    private sealed partial class HookExtender
    {
        public Rebar set = null!;
        /// <summary>
        /// Maps model points into the bar's local frame, so Rise measures height along the local Z
        /// axis.
        /// </summary>
        public Transform inv = null!;
        public bool hookStart;
        public bool hookEnd;
        /// <summary>
        /// These sets hold parameter ids on the rebar set. A tangent set is used instead of its
        /// hook set whenever it is non-empty.
        /// </summary>
        public ISet<ElementId> startHook = null!;
        public ISet<ElementId> startTangent = null!;
        public ISet<ElementId> endHook = null!;
        public ISet<ElementId> endTangent = null!;
        public RevitModelWriter writer = null!;

        /// <summary>Height range of the bar's centreline in the local frame, in millimetres.</summary>
        internal double Rise()
        {
            // The centreline is tessellated, and each point's local Z is converted from feet to
            // millimetres (304.8 mm per foot). For example, local Z values of 0 and 0.5 ft give a
            // rise of 152.4 mm.
            List<double> zs = set.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeOnlyPlanarCurves, 0)
                .SelectMany(c => c.Tessellate())
                .Select(p => inv.OfPoint(p).Z * 304.8)
                .ToList();
            // With no curves or no tessellated points there is nothing to measure, so the rise is
            // 0 rather than letting Max throw on an empty list.
            if (zs.Count != 0)
                return zs.Max() - zs.Min();
            return 0d;
        }

        internal void Lengthen(ISet<ElementId> ids, double mm)
        {
            foreach (ElementId id in ids)
            {
                // Parameters are matched by id. Ids with no matching parameter, read-only
                // parameters and non-double parameters are skipped silently.
                Parameter? p = set.Parameters.Cast<Parameter>().FirstOrDefault(x => x.Id == id);
                if (p is not null && !p.IsReadOnly && p.StorageType == StorageType.Double)
                    p.Set(p.AsDouble() + Units.ToFeet(mm));
            }
        }

        internal void ExtendHooks(double mm)
        {
            if (hookStart)
                Lengthen(startTangent.Count > 0 ? startTangent : startHook, mm);
            if (hookEnd)
                Lengthen(endTangent.Count > 0 ? endTangent : endHook, mm);
            // Regenerate makes the new parameter values take effect in the model before later
            // geometry reads such as Rise or Reach.
            writer._document.Regenerate();
        }
    }

    private sealed class HookReachProbe
    {
        public List<FrPt> body = null!;
        public IReadOnlyList<FrPt> bar = null!;
        public FrRun run = null!;
        public Func<FrPt, XYZ> w = null!;
        public Rebar set = null!;

        /// <summary>Farthest reach of the bar's end curves along the hook direction, in feet.</summary>
        internal double Reach(int end)
        {
            FrPt from, to;
            if (end != 0)
            {
                // At the far end the direction runs from the last body point to the bar point that
                // is Hooked.Item2 places from the end. For example, with 10 bar points and Item2 =
                // 2 it uses bar[8].
                from = body[body.Count - 1];
                to = bar[bar.Count - run.Hooked.Item2];
            }
            else
            {
                from = body[0];
                // At the start, Hooked.Item1 counts points from the front. With Item1 = 2 the
                // target is bar[1], so Item1 must be at least 1.
                to = bar[run.Hooked.Item1 - 1];
            }
            XYZ want = (w(to) - w(from)).Normalize();
            IList<Curve> curves = set.GetCenterlineCurves(false, false, false, MultiplanarOption.IncludeAllMultiplanarCurves, 0);
            // Only the first two or last two centreline curves are examined. Math.Max keeps Skip
            // non-negative when the bar has fewer than two curves.
            return (end == 0 ? curves.Take(2) : curves.Skip(Math.Max(0, curves.Count - 2)))
                .SelectMany(c => c.Tessellate())
                .Select(p => (p - w(from)).DotProduct(want))
                .OrderBy(v => Math.Abs(v))
                .Last();
        }
    }

    private sealed class FramePoints
    {
        public Transform frame = null!;

        /// <summary>
        /// Point coordinates are treated as millimetres and converted before transforming.
        /// Direction below passes raw components through OfVector, so the frame's translation does
        /// not apply.
        /// </summary>
        internal XYZ Point(FrPt p) =>
            frame.OfPoint(new XYZ(Units.ToFeet(p.X), Units.ToFeet(p.Y), Units.ToFeet(p.Z)));

        internal XYZ Direction(FrPt p) =>
            frame.OfVector(new XYZ(p.X, p.Y, p.Z)).Normalize();
    }

    private sealed class RunRounding
    {
        public FrRun run = null!;

        internal IEnumerable<FrPt> Rounded(IReadOnlyList<FrPt> b) =>
            FrSolid.Rounded(b, run.Radius, run.Closed, 6);
    }

    private sealed class LoopEdges
    {
        public List<XYZ> first = null!;

        /// <summary>
        /// The edge joins point p to the next point of the loop, wrapping at the end. With 4 points
        /// and i = 3 the edge ends at first[0].
        /// </summary>
        internal Curve Edge(XYZ p, int i) => Line.CreateBound(p, first[(i + 1) % first.Count]);
    }

    private sealed class LocalBounds
    {
        public Transform inv = null!;
        public double x0;
        public double x1;
        public double y0;
        public double y1;

        internal XYZ Local(XYZ p) => inv.OfPoint(p);

        /// <summary>
        /// Bounds are padded by 2 units on every side. With x0 = 0 and x1 = 100, x = 101.5 is
        /// inside and x = 102.5 is outside.
        /// </summary>
        internal bool Outside((double x, double y) p) =>
            p.x < x0 - 2d || p.x > x1 + 2d || p.y < y0 - 2d || p.y > y1 + 2d;
    }

    private sealed class BarPositions
    {
        public XYZ along = null!;
        public bool placed;
        public Rebar set = null!;

        /// <summary>
        /// Projects a local point in feet onto the along axis and returns millimetres.
        /// </summary>
        internal double AlongMm(XYZ local) => local.DotProduct(along) * 304.8;

        internal Curve Positioned(Curve c, int i)
        {
            // Unplaced bars get the shape-driven position transform for bar index i applied. When
            // placed is true the curve is returned unchanged.
            if (!placed)
                return c.CreateTransformed(set.GetShapeDrivenAccessor().GetBarPositionTransform(i));
            return c;
        }

        /// <summary>
        /// Average throws on an empty point list.
        /// </summary>
        internal double MeanAlong(IReadOnlyList<FrPt> b) => b.Average(Along);

        /// <summary>
        /// The dot product uses the FrPt coordinates as given, with no unit conversion, unlike
        /// AlongMm.
        /// </summary>
        internal double Along(FrPt p) => p.X * along.X + p.Y * along.Y + p.Z * along.Z;
    }

    private sealed class BarPositionAt
    {
        /// <summary>
        /// Fixes a bar index so that positioning can be passed around as a one-argument curve
        /// function.
        /// </summary>
        public int i;
        public BarPositions owner = null!;

        internal Curve Place(Curve c) => owner.Positioned(c, i);

        internal Curve PlaceAgain(Curve c) => owner.Positioned(c, i);
    }

    private sealed class FootingSheetScope
    {
        public Transform frame = null!;
        public RevitModelWriter writer = null!;
        public Level level = null!;
        public IReadOnlyList<Rebar> bars = null!;
        public double L;
        public double W;
        public double margin;
        public double T;
        public double groundAboveMm;
        public string partition = null!;
        public int scale;
        public FamilyInstance footing = null!;
        public double footingTopMm;
        public ElementId text = null!;
        public DimensionType dim = null!;
        public IReadOnlyList<FdLabel> labels = null!;
        public BoundingBoxXYZ box = null!;
        public Func<double, double, XYZ> S = null!;

        /// <summary>
        /// Absolute vertical distance between a level and the frame origin.
        /// </summary>
        internal double LevelGap(Level l) => Math.Abs(l.Elevation - frame.Origin.Z);

        internal ViewPlan CreatePlan() =>
            ViewPlan.Create(writer._document,
                writer.ViewTypeFor(FrSheetPart.Plan, new[] { ViewFamily.StructuralPlan, ViewFamily.FloorPlan }),
                level.Id);

        internal XYZ PlanPoint(double x, double y)
        {
            XYZ p = frame.OfPoint(new XYZ(Feet(x), Feet(y), 0d));
            // The transformed point's Z is replaced by the level elevation so the point lies on
            // the plan's level.
            return new XYZ(p.X, p.Y, level.Elevation);
        }

        /// <summary>The bar of a run, when no other bar shares its side.</summary>
        internal Rebar? SingleBar(FrRun run)
        {
            // Bars whose stored data reads as null are compared with the run's side as a null
            // side. With zero or one bar on that side the run's bar is returned, otherwise null.
            if (bars.Count(b => ManagedElementStorage.Read(b)?.Side == Side(run)) <= 1)
                return BarOf(bars, run);
            return null;
        }

        internal (ViewSection, BoundingBoxXYZ, Func<double, double, XYZ>) Section(FrSheetPart part, bool alongLength)
        {
            // b is the footing extent across the view and c is the extent along the view depth.
            // Cutting along the length swaps them, so b = L and c = W.
            double b, c;
            if (!alongLength)
            {
                b = W;
                c = L;
            }
            else
            {
                b = L;
                c = W;
            }
            // The origin is the footing's plan centre at local height 0, and all at(u, v) offsets
            // are measured from it.
            XYZ origin = frame.OfPoint(new XYZ(Feet(W / 2d), Feet(L / 2d), 0d));
            XYZ up = frame.BasisZ;
            XYZ across = alongLength ? frame.BasisY : frame.BasisX;
            // Vertically the box spans from 600 below the base to 300 above ground. In depth it
            // reaches half the footing plus 50.
            var sectionBox = new BoundingBoxXYZ
            {
                Transform = SectionTransform(origin, across, up),
                Min = new XYZ(-Feet(b / 2d + margin), -Feet(600d), 0d),
                Max = new XYZ(Feet(b / 2d + margin), Feet(T + groundAboveMm + 300d), Feet(c / 2d + 50d)),
            };
            // The factory builds a new section from sectionBox, and the predicate tests a view
            // against the same box.
            ViewSection view = writer.Part<ViewSection>(partition, part,
                () => ViewSection.CreateSection(writer._document, writer.ViewTypeFor(part, new[] { ViewFamily.Section }), sectionBox),
                v => Cuts(v, sectionBox));
            writer.Setup(view, partition, part, scale);
            // The padding is read only after Setup has configured the view, because it scales with
            // view.Scale. At scale 50, pad is 500 and the box widens to b/2 + 500.
            double pad = 10d * view.Scale;
            sectionBox.Min = new XYZ(-Feet(b / 2d + pad), sectionBox.Min.Y, sectionBox.Min.Z);
            sectionBox.Max = new XYZ(Feet(b / 2d + pad), sectionBox.Max.Y, sectionBox.Max.Z);
            // The eight corners of the widened box, in model coordinates, define the crop.
            List<XYZ> corners = (from x in new[] { sectionBox.Min.X, sectionBox.Max.X }
                                 from yy in new[] { sectionBox.Min.Y, sectionBox.Max.Y }
                                 from z in new[] { sectionBox.Min.Z, sectionBox.Max.Z }
                                 select sectionBox.Transform.OfPoint(new XYZ(x, yy, z))).ToList();
            CropTo(view, corners, false);
            writer.HideDatums(view, false);
            foreach (Rebar bar in bars)
                bar.SetUnobscuredInView(view, true);
            // The flip makes positive u run toward the view's right side even if the across axis
            // points left in the view.
            double flip = view.RightDirection.DotProduct(across) >= 0d ? 1d : -1d;
            Func<double, double, XYZ> at = (u, v) => origin + across * (flip * Feet(u)) + up * Feet(v);

            double? column = writer.ColumnWidth(footing, frame, W, L, alongLength);
            double ground = T + groundAboveMm;
            double reach = b / 2d + pad * 0.8;
            int viewScale = view.Scale;
            // Both offsets grow with scale. At scale 50 the dimension chain sits 200 and the level
            // tails 400 outside the left face.
            double chainAt = -b / 2d - 4d * viewScale;
            double tail = -b / 2d - 8d * viewScale;

            (double from, double to)[] spans = column.HasValue
                ? new[] { (-reach, -column.Value / 2d), (column.Value / 2d, reach) }
                : new[] { (-reach, reach) };
            foreach ((double from, double to) in spans)
                writer.SheetRegion(view, [at(from, ground - 200d), at(to, ground - 200d), at(to, ground), at(from, ground)],
                    writer.Fill("แบบขยาย_ดิน", new[] { "earth", "ดิน", "soil" }));

            Level? groundLevel = writer.LevelAt(footingTopMm + groundAboveMm);
            // The top level is looked up only when ground stands more than 1 above the footing
            // top, because otherwise the two coincide.
            Level? topLevel = groundAboveMm > 1d ? writer.LevelAt(footingTopMm) : null;
            writer.ShowLevels(view, [.. new[] { groundLevel, topLevel }.OfType<Level>()]);

            Reference groundRef, topRef;
            // A found level is shown in the view and referenced directly. Without one, a detail
            // line stands in as the dimension reference and a text mark is added.
            if (groundLevel is not null)
            {
                writer.LevelInView(view, groundLevel, at(tail, ground), at(reach, ground));
                groundRef = new Reference(groundLevel);
            }
            else
            {
                groundRef = writer.SheetLine(view, at(tail, ground), at(reach, ground), "แบบขยาย_เส้นบาง").GeometryCurve.Reference;
                writer.LevelMark(view, at(tail, ground),
                    "(" + FdQuick.LevelText(footingTopMm + groundAboveMm) + " m) ระดับพื้นดินเดิม", text, viewScale, true);
            }
            if (topLevel is not null)
            {
                writer.LevelInView(view, topLevel, at(tail, T), at(-b / 2d, T));
                topRef = new Reference(topLevel);
            }
            else
            {
                topRef = writer.SheetLine(view, at(tail, T), at(-b / 2d, T), "แบบขยาย_เส้นบาง").GeometryCurve.Reference;
                if (groundAboveMm > 1d)
                    writer.LevelMark(view, at(tail, T),
                        "(" + FdQuick.LevelText(footingTopMm) + " m) ระดับฐานราก", text, viewScale, true);
            }

            // Two 50-thick layers are drawn under the base: the upper one from 0 to -50 and the
            // lower one from -50 to -100.
            writer.SheetRegion(view, [at(-b / 2d, -50d), at(b / 2d, -50d), at(b / 2d, 0d), at(-b / 2d, 0d)],
                writer.Fill("แบบขยาย_คอนกรีตหยาบ", new[] { "concrete", "คอนกรีต" }));
            writer.SheetRegion(view, [at(-b / 2d, -100d), at(b / 2d, -100d), at(b / 2d, -50d), at(-b / 2d, -50d)],
                writer.Fill("แบบขยาย_ทรายหยาบ", new[] { "sand", "ทราย" }));
            writer.DimLine(view, at(-b / 2d, 0d), at(b / 2d, 0d), -view.UpDirection * Feet(view.Scale * 14), dim);

            DetailCurve baseLine = writer.SheetLine(view, at(tail, 0d), at(-b / 2d, 0d), "แบบขยาย_เส้นบาง");
            IReadOnlyList<Reference> chain;
            // The ground reference is added to the chain only when ground sits above the footing
            // top, mirroring the level logic above.
            if (groundAboveMm > 1d)
                chain = [baseLine.GeometryCurve.Reference, topRef, groundRef];
            else
                chain = [baseLine.GeometryCurve.Reference, topRef];
            writer.DimChain(view, chain, at(chainAt, 0d), at(chainAt, Math.Max(T, ground)), dim);

            var marks = new List<Mark>();
            if (column.HasValue)
                marks.Add(new Mark(at(column.Value / 2d, T + groundAboveMm * 0.45), 0, "เสาโครงสร้างดูแบบขยาย", null));
            foreach (FdLabel label in labels)
            {
                // Each label is tied to its run's middle bar. With 5 bars that is index 2.
                IReadOnlyList<FrPt> middle = label.Run.Bars[label.Run.Bars.Count / 2];
                // Dowels use their first point. Runs with a role use the second point, or the
                // first if only one exists. Otherwise a 180-degree start hook selects point 2, any
                // other non-zero angle selects point 1, and no hook selects point 0.
                FrPt pick = label.Run.Set == FrSet.Dowel
                    ? middle[0]
                    : label.Run.Role != null
                        ? middle[Math.Min(1, middle.Count - 1)]
                        : middle[label.Run.HookStart.Angle == 180 ? 2 : label.Run.HookStart.Angle != 0 ? 1 : 0];
                // The footing coordinate is mirrored about the face so that it measures from the
                // view's centre.
                double cx = alongLength ? b / 2d - pick.Y : b / 2d - pick.X;
                // Only dowel marks sit at their bar's horizontal position. Other labels are
                // stacked at a fixed 0.3·b.
                marks.Add(new Mark(label.Run.Set == FrSet.Dowel ? at(cx, pick.Z) : at(b * 0.3, pick.Z), 0,
                    label.Text, SingleBar(label.Run)));
            }
            marks.Add(new Mark(at(b / 2d - 60d, -25d), 1, FdLeaders.LeanConcrete(50d), null));
            marks.Add(new Mark(at(b / 2d - 120d, -75d), 1, FdLeaders.Sand(50d), null));
            List<Element>? piles = writer.Piles(footing, frame, W, L);
            if (piles != null && piles.Count > 0)
                marks.Add(new Mark(at(0d, -400d), 1, $"เสาเข็ม {piles[0].Name} จำนวน {piles.Count} ต้น/ฐาน", null));
            writer.Leaders(view, marks, at(b / 2d, T / 2d), scale);
            return (view, sectionBox, at);
        }

        internal ViewSection CreateDetail() =>
            ViewSection.CreateSection(writer._document, writer.ViewTypeFor(FrSheetPart.Section, new[] { ViewFamily.Section }), box);

        internal bool DetailCuts(ViewSection v) => Cuts(v, box);

        internal Rebar? BarFor(FrRun r) => BarOf(bars, r);

        internal View3D CreateIsometric() =>
            View3D.CreateIsometric(writer._document, writer.ViewTypeFor(FrSheetPart.Iso, new[] { ViewFamily.ThreeDimensional }));

        /// <summary>
        /// Returns fixed ends 100 beyond each footing end, whatever x is.
        /// </summary>
        internal IEnumerable<double> LengthEnds(double x) => new[] { -100d, L + 100d };

        /// <summary>
        /// The height range matches the section box's lower bound, with 300 above T.
        /// </summary>
        internal IEnumerable<double> HeightEnds((double x, double yy) a) => new[] { -600d, T + 300d };

        internal XYZ Corner((double x, double yy) a, double z) =>
            frame.OfPoint(new XYZ(Feet(a.x), Feet(a.yy), Feet(z)));
    }

    private sealed class ShapeSection
    {
        public ViewSection shapes = null!;
        public FootingSheetScope sheet = null!;

        /// <summary>
        /// Both methods project a point onto the shape view's up direction.
        /// </summary>
        internal double HeightOf(XYZ p) => p.DotProduct(shapes.UpDirection);

        internal double LevelOf(XYZ p) => p.DotProduct(shapes.UpDirection);
    }

    private sealed class DetailCorners
    {
        public double u;
        public double v;
        public BoundingBoxXYZ detailBox = null!;
        public ShapeSection section = null!;

        internal IEnumerable<double> Ys(double x) => new[] { detailBox.Min.Y, detailBox.Max.Y };

        internal IEnumerable<double> Zs((double x, double y) a) => new[] { detailBox.Min.Z, detailBox.Max.Z };

        /// <summary>
        /// Transforms a detail-box corner to model coordinates, then offsets it by the sheet point
        /// S(u, v).
        /// </summary>
        internal XYZ Corner((double x, double y) a, double z) =>
            detailBox.Transform.OfPoint(new XYZ(a.x, a.y, z)) - section.sheet.S(u, v);
    }
}
