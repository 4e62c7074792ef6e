/*
 * Small nested classes that carry captured values for the lambdas and local functions of
 * RevitModelWriter. Most supply predicates for LINQ filters over views, sheets, viewports,
 * schedule instances, floor, edge and family types, and rebar; others build the plan, section and
 * 3D views placed on slab, stair and column sheets. The enclosing writer method fills each
 * object's fields before any of its methods run. The writer reference field (bsx, bto, buw, bwc)
 * gives the methods the document and the helpers NamedViewType and Facing. Lengths arrive in
 * millimetres and go through Units.ToFeet before being mapped by a Transform into model space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.FloorSlab;
using Obtalix.Core.Naming;
using Obtalix.Core.Rebar;
using Obtalix.Core.RoofStructure;
using Obtalix.Core.WallTies;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
    private sealed partial class fu
    {
        /// <summary>
        /// Tries both ways of pairing the segment ends with p and q, straight (p with Item1, q with
        /// Item2) or crossed, and keeps the smaller sum of aac values. For example, straight sums
        /// of 3 + 5 and crossed sums of 2 + 4 give 6.
        /// </summary>
        internal double bsc(System.ValueTuple<RsPt, RsPt> l)
        {
            return System.Math.Min(RevitModelWriter.aac(p, l.Item1) + RevitModelWriter.aac(q, l.Item2), RevitModelWriter.aac(p, l.Item2) + RevitModelWriter.aac(q, l.Item1));
        }
    }

    private sealed class fv
    {
        public View view;

        /// <summary>
        /// True for every view except the captured one, so a filter over views leaves that single
        /// view out.
        /// </summary>
        internal bool bsd(View v)
        {
            return v.Id != this.view.Id;
        }
    }

    private sealed class fw
    {
        public double z;

        /// <summary>
        /// Builds a CurveLoop from one ring of slab points at the shared elevation z, so a list of
        /// outlines becomes loops all on one level.
        /// </summary>
        internal CurveLoop bse(IReadOnlyList<SlabPoint> l)
        {
            return RevitModelWriter.Loop(l, this.z);
        }
    }

    private sealed class fy
    {
        public Autodesk.Revit.DB.XYZ a;

        public Autodesk.Revit.DB.XYZ b;

        /// <summary>
        /// A segment passes only when OnSide accepts both captured points; if either point fails,
        /// the segment is rejected.
        /// </summary>
        internal bool bsf(System.ValueTuple<SlabPoint, SlabPoint> s)
        {
            return RevitModelWriter.OnSide(s, this.a) && RevitModelWriter.OnSide(s, this.b);
        }
    }

    private sealed class fz
    {
        public string name;

        /// <summary>
        /// Matches through LorrivanNames.Is rather than ==, so its matching rules decide which
        /// floor type is found.
        /// </summary>
        internal bool bsg(FloorType t)
        {
            return LorrivanNames.Is(t.Name, this.name);
        }
    }

    private sealed class ga
    {
        public string name;

        public string family;

        internal bool bsh(SlabEdgeType t)
        {
            return LorrivanNames.Is(t.Name, this.name);
        }

        /// <summary>
        /// Matches the Family element by its own name, while bsj below matches symbols by the
        /// FamilyName they report; both compare against the same captured family string.
        /// </summary>
        internal bool bsi(Family f)
        {
            return LorrivanNames.Is(f.Name, this.family);
        }

        internal bool bsj(FamilySymbol s)
        {
            return LorrivanNames.Is(s.FamilyName, this.family);
        }
    }

    private sealed class gg
    {
        public string name;

        public double widthMm;

        public double depthMm;

        /// <summary>
        /// Exact, case-sensitive comparison with the captured symbol name.
        /// </summary>
        internal bool bso(FamilySymbol t)
        {
            return t.Name == this.name;
        }

        /// <summary>
        /// Fallback test against the name that TieNames.OldType builds from the captured width and
        /// depth, so symbols named in that form can still be found.
        /// </summary>
        internal bool bsp(FamilySymbol t)
        {
            return t.Name == TieNames.OldType(this.widthMm, this.depthMm);
        }
    }

    private sealed class gl
    {
        public RevitModelWriter bsx;

        /// <summary>
        /// Level the plan view is created on.
        /// </summary>
        public ElementId level;

        public Transform fx;

        /// <summary>
        /// Already in feet, because bta adds it to the point without conversion, unlike reach, maxY
        /// and depth, which are millimetres passed through bta.
        /// </summary>
        public double top;

        public double reach;

        public double maxY;

        public double depth;

        public Func<Autodesk.Revit.DB.XYZ, ViewSection> bsy;

        /// <summary>
        /// Floor plan on the captured level, using the view type named by
        /// SlabSheet.ViewType(SdPart.Plan).
        /// </summary>
        internal ViewPlan bsz()
        {
            return ViewPlan.Create(this.bsx._document, this.bsx.NamedViewType(Obtalix.Core.Rebar.SlabSheet.ViewType(SdPart.Plan), ViewFamily.FloorPlan), this.level);
        }

        /// <summary>
        /// Only x and y go through fx, with z fixed at 0, so the vertical offset is never rotated
        /// or shifted by the frame. Height is added afterwards as top plus z in feet; z = -depth /
        /// 2 gives a point half the depth below the top.
        /// </summary>
        internal Autodesk.Revit.DB.XYZ bta(double x, double y, double z)
        {
            return this.fx.OfPoint(new Autodesk.Revit.DB.XYZ(Units.ToFeet(x), Units.ToFeet(y), 0d)) + new Autodesk.Revit.DB.XYZ(0d, 0d, this.top + Units.ToFeet(z));
        }

        /// <summary>
        /// Passes btc to Facing together with the frame's X axis; the section itself is built by
        /// btc from the direction it receives.
        /// </summary>
        internal ViewSection btb()
        {
            return this.bsx.Facing(new Func<Autodesk.Revit.DB.XYZ, ViewSection>(this.btc), this.fx.BasisX);
        }

        internal ViewSection btc(Autodesk.Revit.DB.XYZ across)
        {
            // The box centre sits at half the reach, half of maxY and half the depth below the
            // top. The numeric arguments add 300 to half the reach, 400 to half the depth, and
            // give 100 twice.
            return ViewSection.CreateSection(this.bsx._document, this.bsx.NamedViewType(Obtalix.Core.Rebar.SlabSheet.ViewType(SdPart.Section), ViewFamily.Section), RevitModelWriter.Box(this.bta(this.reach / 2d, this.maxY / 2d, -this.depth / 2d), across, Autodesk.Revit.DB.XYZ.BasisZ, this.reach / 2d + 300d, this.depth / 2d + 400d, 100d, 100d));
        }
    }

    private sealed class gm
    {
        /// <summary>
        /// Sheet being laid out; the predicates below use its Id to tell this sheet apart from all
        /// others.
        /// </summary>
        public ViewSheet sheet;

        public double x0;

        public double y0;

        /// <summary>
        /// Views planned for this sheet; btg uses it to find viewports that show none of them.
        /// </summary>
        public IReadOnlyList<(SdPart Part, View View)> views;

        public ViewSchedule list;

        /// <summary>
        /// Ids already handled, which bti checks so an element is not processed twice.
        /// </summary>
        public List<ElementId> gone;

        internal bool btd(ViewSheet s)
        {
            return s.Id != this.sheet.Id;
        }

        /// <summary>
        /// Sheet point offset from x0, y0. x0 and y0 are feet and are added unconverted, while the
        /// offsets are millimetres.
        /// </summary>
        internal Autodesk.Revit.DB.XYZ bte(double xMm, double yMm)
        {
            return new Autodesk.Revit.DB.XYZ(this.x0 + Units.ToFeet(xMm), this.y0 + Units.ToFeet(yMm), 0d);
        }

        internal bool btf(Viewport v)
        {
            return v.SheetId == this.sheet.Id;
        }

        /// <summary>
        /// True when the viewport shows none of the planned views. With an empty list every
        /// viewport passes, because All is true on an empty sequence.
        /// </summary>
        internal bool btg(Viewport vp)
        {
            return Enumerable.All<(SdPart, View)>(this.views, ((SdPart Part, View View) v) => {
                return v.View.Id != vp.ViewId;
            });
        }

        internal bool bth(ScheduleSheetInstance s)
        {
            // Schedule instances other than the captured list, with title-block revision schedules
            // excluded so those always stay on the sheet.
            return s.ScheduleId != this.list.Id && !s.IsTitleblockRevisionSchedule;
        }

        internal bool bti(Viewport vp)
        {
            return !this.gone.Contains(vp.Id);
        }

        internal bool btj(ScheduleSheetInstance s)
        {
            // Finds instances of the captured list on the sheet.
            return s.ScheduleId == this.list.Id;
        }
    }

    private sealed class gq
    {
        public RevitModelWriter bto;

        public RevitStairRebar.Read stairs;

        public ElementId levelId;

        /// <summary>
        /// Selector kept for reuse; btq is the function that computes the pair.
        /// </summary>
        public Func<Autodesk.Revit.DB.Structure.Rebar, (string FamilyName, string MarkParameter)> btp;

        internal (string FamilyName, string MarkParameter) btq(Autodesk.Revit.DB.Structure.Rebar b)
        {
            // Pairs the bar's type name with a string parameter read from a built-in parameter
            // given by number. Each falls back to "" when the element or parameter is missing, so
            // callers never receive null.
            return (FamilyName: this.bto._document.GetElement(b.GetTypeId())?.Name ?? "", MarkParameter: b.get_Parameter((BuiltInParameter)(-1010106))?.AsString() ?? "");
        }

        internal double btr(Level l)
        {
            // Absolute gap, so levels 3 ft above and 3 ft below the stair base score the same; the
            // smallest value marks the closest level.
            return System.Math.Abs(l.Elevation - this.stairs.Stairs.BaseElevation);
        }

        internal ViewPlan bts()
        {
            // Landing plan on levelId, typed through StairSheet.ViewType(TdPart.Landing).
            return ViewPlan.Create(this.bto._document, this.bto.NamedViewType(Obtalix.Core.Rebar.StairSheet.ViewType(TdPart.Landing), ViewFamily.FloorPlan), this.levelId);
        }
    }

    private sealed class gr
    {
        public Transform fx;

        public double mid;

        /// <summary>
        /// Flight run in millimetres, compared with converted coordinates in bty.
        /// </summary>
        public double run;

        public double height;

        /// <summary>
        /// Transform used by bty to bring bar centres into flight coordinates before testing them.
        /// </summary>
        public Transform inverse;

        public StFlight f;

        public RevitModelWriter.gq btt;

        public Func<Autodesk.Revit.DB.XYZ, ViewSection> btu;

        internal Autodesk.Revit.DB.XYZ btv(double u, double z)
        {
            // Point at distance u along the flight and height z, taken at the captured mid-width.
            return RevitStairRebar.World(this.fx, u, this.mid, z);
        }

        internal ViewSection btw()
        {
            return this.btt.bto.Facing(new Func<Autodesk.Revit.DB.XYZ, ViewSection>(this.btx), this.fx.BasisX);
        }

        internal ViewSection btx(Autodesk.Revit.DB.XYZ across)
        {
            // Centre at half the run and half the height; the numeric arguments add 700 to each
            // half extent and give 150 for the remaining two.
            return ViewSection.CreateSection(this.btt.bto._document, this.btt.bto.NamedViewType(Obtalix.Core.Rebar.StairSheet.ViewType(TdPart.Section), ViewFamily.Section), RevitModelWriter.Box(this.btv(this.run / 2d, this.height / 2d), across, Autodesk.Revit.DB.XYZ.BasisZ, this.run / 2d + 700d, this.height / 2d + 700d, 150d, 150d));
        }

        /// <summary>
        /// Decides whether a bar belongs to this flight by where its bounding-box centre falls.
        /// </summary>
        internal bool bty(Autodesk.Revit.DB.Structure.Rebar b)
        {
            BoundingBoxXYZ box = b.get_BoundingBox(null);
            bool hasBox = box != null;
            bool inside;
            if (hasBox)
            {
                // Box midpoint taken into the flight frame through inverse, so the tests below are
                // in flight axes.
                Autodesk.Revit.DB.XYZ centre = this.inverse.OfPoint((box.Min + box.Max) / 2.0);
                // Strict bounds in millimetres: x from -1200 to run + 1200, y from -50 to width +
                // 50, z from -(waist + 800) to height + 600. With a run of 3000, x must lie
                // strictly between -1200 and 4200.
                inside = Units.ToMillimetres(centre.X) > -1200d && Units.ToMillimetres(centre.X) < this.run + 1200d && Units.ToMillimetres(centre.Y) > -50d && Units.ToMillimetres(centre.Y) < this.f.Width + 50d && Units.ToMillimetres(centre.Z) > -this.f.Waist - 800d && Units.ToMillimetres(centre.Z) < this.height + 600d;
            }
            else
            {
                // A bar with no bounding box is never treated as part of the flight.
                inside = false;
            }
            return inside;
        }
    }

    /// <summary>
    /// Same sheet-layout state and predicates as gm, applied to stair views keyed by part and
    /// flight number.
    /// </summary>
    private sealed class gs
    {
        public ViewSheet sheet;

        public double x0;

        public double y0;

        public IReadOnlyList<(TdPart Part, int Flight, View View)> views;

        public ViewSchedule list;

        public List<ElementId> gone;

        internal bool btz(ViewSheet s)
        {
            return s.Id != this.sheet.Id;
        }

        internal Autodesk.Revit.DB.XYZ bua(double xMm, double yMm)
        {
            return new Autodesk.Revit.DB.XYZ(this.x0 + Units.ToFeet(xMm), this.y0 + Units.ToFeet(yMm), 0d);
        }

        internal bool bub(Viewport v)
        {
            return v.SheetId == this.sheet.Id;
        }

        /// <summary>
        /// True when the viewport shows none of the planned stair views; an empty list lets every
        /// viewport pass.
        /// </summary>
        internal bool buc(Viewport vp)
        {
            return Enumerable.All<(TdPart, int, View)>(this.views, ((TdPart Part, int Flight, View View) v) => {
                return v.View.Id != vp.ViewId;
            });
        }

        /// <summary>
        /// Title-block revision schedules are kept; any other schedule instance is selected when it
        /// isn't the captured list.
        /// </summary>
        internal bool bud(ScheduleSheetInstance s)
        {
            return s.ScheduleId != this.list.Id && !s.IsTitleblockRevisionSchedule;
        }

        internal bool bue(Viewport vp)
        {
            return !this.gone.Contains(vp.Id);
        }

        internal bool buf(ScheduleSheetInstance s)
        {
            return s.ScheduleId == this.list.Id;
        }
    }

    /// <summary>
    /// Matches one view both as a viewport and as an entry in the planned stair view list; buh and
    /// buj apply the same test.
    /// </summary>
    private sealed class gu
    {
        public View view;

        internal bool buh(Viewport v)
        {
            return v.ViewId == this.view.Id;
        }

        internal bool bui((TdPart Part, int Flight, View View) v)
        {
            return v.View.Id == this.view.Id;
        }

        internal bool buj(Viewport v)
        {
            return v.ViewId == this.view.Id;
        }
    }

    /// <summary>
    /// Same layout pattern as gm for views keyed by BdPart and face text.
    /// </summary>
    private sealed class gv
    {
        public ViewSheet sheet;

        public double x0;

        public double y0;

        public IReadOnlyList<(BdPart Part, string Face, View View)> views;

        public ViewSchedule list;

        public List<ElementId> gone;

        internal bool buk(ViewSheet s)
        {
            return s.Id != this.sheet.Id;
        }

        internal Autodesk.Revit.DB.XYZ bul(double xMm, double yMm)
        {
            return new Autodesk.Revit.DB.XYZ(this.x0 + Units.ToFeet(xMm), this.y0 + Units.ToFeet(yMm), 0d);
        }

        internal bool bum(Viewport v)
        {
            return v.SheetId == this.sheet.Id;
        }

        /// <summary>
        /// Passes viewports whose view is in no planned entry; true for all viewports when the list
        /// is empty.
        /// </summary>
        internal bool bun(Viewport vp)
        {
            return Enumerable.All<(BdPart, string, View)>(this.views, ((BdPart Part, string Face, View View) v) => {
                return v.View.Id != vp.ViewId;
            });
        }

        internal bool buo(ScheduleSheetInstance s)
        {
            return s.ScheduleId != this.list.Id && !s.IsTitleblockRevisionSchedule;
        }

        internal bool bup(Viewport vp)
        {
            return !this.gone.Contains(vp.Id);
        }

        internal bool buq(ScheduleSheetInstance s)
        {
            return s.ScheduleId == this.list.Id;
        }
    }

    /// <summary>
    /// Finds one view in the planned list and among viewports; but and buu apply the same test.
    /// </summary>
    private sealed class gx
    {
        public View view;

        internal bool bus((BdPart Part, string Face, View View) v)
        {
            return v.View.Id == this.view.Id;
        }

        internal bool but(Viewport v)
        {
            return v.ViewId == this.view.Id;
        }

        internal bool buu(Viewport v)
        {
            return v.ViewId == this.view.Id;
        }
    }

    private sealed class gz
    {
        public Transform frame;

        public RevitModelWriter buw;

        /// <summary>
        /// low and high are heights in millimetres above the frame origin, matching what buz
        /// returns.
        /// </summary>
        public double low;

        public double high;

        public double B;

        public double H;

        /// <summary>
        /// Multiplier applied to x in bve, so its sign decides which side of the frame points land
        /// on.
        /// </summary>
        public double right;

        public Func<Autodesk.Revit.DB.XYZ, ViewSection> bux;

        internal Autodesk.Revit.DB.XYZ buy(double x, double y, double z)
        {
            // All three millimetre coordinates are converted and mapped through frame, unlike the
            // slab helper, which adds height separately.
            return this.frame.OfPoint(new Autodesk.Revit.DB.XYZ(Units.ToFeet(x), Units.ToFeet(y), Units.ToFeet(z)));
        }

        internal double buz(Autodesk.Revit.DB.XYZ p)
        {
            // Height of a point above the frame origin, in millimetres; sideways offsets are
            // ignored.
            return Units.ToMillimetres(p.Z - this.frame.Origin.Z);
        }

        internal (Autodesk.Revit.DB.Structure.Rebar Bar, double Bottom, double Top, string Words, bool Tie) bva(Autodesk.Revit.DB.Structure.Rebar b)
        {
            BoundingBoxXYZ box = b.get_BoundingBox(null);
            string text = RevitModelWriter.ColumnWords(b);
            // Bottom and top are box extremes measured from the frame origin, both 0 when the bar
            // has no box. Tie is set when the bar's text contains a fixed marker string, compared
            // ordinally.
            return (Bar: b, Bottom: (box != null) ? this.buz(box.Min) : 0d, Top: (box != null) ? this.buz(box.Max) : 0d, Words: text, Tie: text.Contains("ปลอก", System.StringComparison.Ordinal));
        }

        internal double bvb(RevitColumnRebar.Read c)
        {
            // Top of column c measured in this frame: its origin height plus its shape height.
            return this.buz(c.Frame.Origin) + c.Shape.Height;
        }

        internal ViewSection bvc()
        {
            return this.buw.Facing(new Func<Autodesk.Revit.DB.XYZ, ViewSection>(this.bvd), this.frame.BasisX);
        }

        internal ViewSection bvd(Autodesk.Revit.DB.XYZ across)
        {
            // Box centred midway between low and high. With low 0 and high 3000, the centre is at
            // 1500 and the vertical extent is 1500 + 800 = 2300; the other extents are B / 2 + 800
            // and H / 2 + 150 twice.
            return ViewSection.CreateSection(this.buw._document, this.buw.NamedViewType(Obtalix.Core.Rebar.ColumnSheet.ViewType(CdPart.Section), ViewFamily.Section), RevitModelWriter.Box(this.buy(0d, 0d, (this.low + this.high) / 2d), across, Autodesk.Revit.DB.XYZ.BasisZ, this.B / 2d + 800d, (this.high - this.low) / 2d + 800d, this.H / 2d + 150d, this.H / 2d + 150d));
        }

        internal Autodesk.Revit.DB.XYZ bve(double x, double z)
        {
            return this.buy(this.right * x, 0d, z);
        }

        internal View3D bvf()
        {
            // Isometric 3D view typed through ColumnSheet.ViewType(CdPart.View3D).
            return View3D.CreateIsometric(this.buw._document, this.buw.NamedViewType(Obtalix.Core.Rebar.ColumnSheet.ViewType(CdPart.View3D), ViewFamily.ThreeDimensional));
        }

        internal IEnumerable<double> bvg(double x)
        {
            // Ignores x and always yields the same two offsets, 300 beyond each face at ±H / 2.
            return [-this.H / 2d - 300d, this.H / 2d + 300d];
        }

        internal IEnumerable<double> bvh(aa<double, double> a)
        {
            // Ignores a and yields 200 below low and 200 above high.
            return [this.low - 200d, this.high + 200d];
        }

        internal Autodesk.Revit.DB.XYZ bvi(aa<double, double> a, double z)
        {
            // Uses a.x and a.y as frame-plane coordinates at height z.
            return this.buy(a.x, a.y, z);
        }
    }

    private sealed class ha
    {
        public CdCut cut;

        public RevitModelWriter.gz bvj;

        internal ViewSection bvk()
        {
            // Plan-like cut at cut.Z, built with the section view family using the frame's X and Y
            // axes; extents are B / 2 + 300 and H / 2 + 300, then 150 and 0.
            return ViewSection.CreateSection(this.bvj.buw._document, this.bvj.buw.NamedViewType(Obtalix.Core.Rebar.ColumnSheet.ViewType(CdPart.Plan), ViewFamily.Section), RevitModelWriter.Box(this.bvj.buy(0d, 0d, this.cut.Z), this.bvj.frame.BasisX, this.bvj.frame.BasisY, this.bvj.B / 2d + 300d, this.bvj.H / 2d + 300d, 150d, 0d));
        }

        internal Autodesk.Revit.DB.XYZ bvl(double x, double y, ref RevitModelWriter.hb a)
        {
            // Point at the cut height with x and y scaled by a.r and a.u.
            return this.bvj.buy(a.r * x, a.u * y, this.cut.Z);
        }

        internal bool bvm((Autodesk.Revit.DB.Structure.Rebar Bar, double Bottom, double Top, string Words, bool Tie) b)
        {
            // Non-tie bars whose height range covers the cut, ends included.
            return !b.Tie && b.Bottom <= this.cut.Z && b.Top >= this.cut.Z;
        }

        internal bool bvn((Autodesk.Revit.DB.Structure.Rebar Bar, double Bottom, double Top, string Words, bool Tie) b)
        {
            // Ties get 1 mm of slack on each side, so with the cut at 1500 a tie whose top is at
            // 1499.5 still counts.
            return b.Tie && b.Bottom <= this.cut.Z + 1d && b.Top >= this.cut.Z - 1d;
        }
    }

    /// <summary>
    /// Same sheet-layout pattern as gm for column views keyed by CdPart and legend text.
    /// </summary>
    private sealed class hd
    {
        public ViewSheet sheet;

        public double x0;

        public double y0;

        public IReadOnlyList<(CdPart Part, string Legend, View View)> views;

        public ViewSchedule list;

        public List<ElementId> gone;

        internal bool bvp(ViewSheet s)
        {
            return s.Id != this.sheet.Id;
        }

        internal Autodesk.Revit.DB.XYZ bvq(double xMm, double yMm)
        {
            return new Autodesk.Revit.DB.XYZ(this.x0 + Units.ToFeet(xMm), this.y0 + Units.ToFeet(yMm), 0d);
        }

        internal bool bvr(Viewport v)
        {
            return v.SheetId == this.sheet.Id;
        }

        /// <summary>
        /// True when the viewport shows none of the planned column views; an empty list lets all
        /// pass.
        /// </summary>
        internal bool bvs(Viewport vp)
        {
            return Enumerable.All<(CdPart, string, View)>(this.views, ((CdPart Part, string Legend, View View) v) => {
                return v.View.Id != vp.ViewId;
            });
        }

        internal bool bvt(ScheduleSheetInstance s)
        {
            return s.ScheduleId != this.list.Id && !s.IsTitleblockRevisionSchedule;
        }

        internal bool bvu(Viewport vp)
        {
            return !this.gone.Contains(vp.Id);
        }

        internal bool bvv(ScheduleSheetInstance s)
        {
            return s.ScheduleId == this.list.Id;
        }
    }

    private sealed class hf
    {
        public View view;

        /// <summary>
        /// bvx and bvz both match viewports of the captured view; bvy matches the planned entry for
        /// it.
        /// </summary>
        internal bool bvx(Viewport v)
        {
            return v.ViewId == this.view.Id;
        }

        internal bool bvy((CdPart Part, string Legend, View View) v)
        {
            return v.View.Id == this.view.Id;
        }

        internal bool bvz(Viewport v)
        {
            return v.ViewId == this.view.Id;
        }
    }

    private sealed class hh
    {
        public View view;

        internal bool bwb(View v)
        {
            return v.Id != this.view.Id;
        }
    }

    private sealed class hj
    {
        public RevitModelWriter bwc;

        public string name;

        /// <summary>
        /// Collects, on every call, all view family types of family f in the document.
        /// </summary>
        internal List<ViewFamilyType> bwd(ViewFamily f)
        {
            return Enumerable.ToList<ViewFamilyType>(Enumerable.Where<ViewFamilyType>(Enumerable.Cast<ViewFamilyType>(new FilteredElementCollector(this.bwc._document).OfClass(typeof(ViewFamilyType))), (ViewFamilyType t) => {
                return t.ViewFamily == f;
            }));
        }

        internal bool bwe(ViewFamilyType t)
        {
            return t.Name == this.name;
        }

        internal int bwf(ViewFamilyType t)
        {
            // Templates are excluded so only real views using type t are counted.
            return Enumerable.Count<View>(Enumerable.Cast<View>(new FilteredElementCollector(this.bwc._document).OfClass(typeof(View))), (View v) => {
                return !v.IsTemplate && v.GetTypeId() == t.Id;
            });
        }
    }

    private sealed class hm
    {
        public FrRun run;

        public Transform frame;

        public List<RebarHookType> hooks;

        internal bool bwi(RebarBarType t)
        {
            // Bar type found by case-insensitive name comparison with run.Bar.
            return string.Equals(t.Name, this.run.Bar, System.StringComparison.OrdinalIgnoreCase);
        }

        internal Autodesk.Revit.DB.XYZ bwj(FrPt p)
        {
            // Run points in millimetres mapped through frame into model space.
            return this.frame.OfPoint(new Autodesk.Revit.DB.XYZ(Units.ToFeet(p.X), Units.ToFeet(p.Y), Units.ToFeet(p.Z)));
        }

        /// <summary>
        /// A zero angle always means no hook. First a hook of the same style is matched by angle,
        /// within 0.001 rad. If none matches, a hook is looked up by its conventional name instead:
        /// the tie name for stirrups, otherwise "LORRIVAN_Hook &lt;angle&gt;°". Null comes back when
        /// neither is found.
        /// </summary>
        internal RebarHookType bwk(int angle, RebarStyle style)
        {
            RebarHookType hook = (angle == 0) ? null : Enumerable.FirstOrDefault<RebarHookType>(this.hooks, (RebarHookType h) => {
                // Converts degrees to radians for the comparison, so 90 becomes about 1.5708 and
                // must match within 0.001.
                return h.Style == style && System.Math.Abs(h.HookAngle - (double)angle * System.Math.PI / 180.0) < 0.001;
            });
            if (hook == null && angle != 0)
            {
                return Enumerable.FirstOrDefault<RebarHookType>(this.hooks, (RebarHookType h) => {
                    // The expected name is built inside the lambda, so it is worked out again for
                    // each hook checked.
                    return h.Name == ((style == RebarStyle.StirrupTie) ? RevitModelWriter.TieHookName(angle) : string.Format("{0} {1}°", "LORRIVAN_Hook", angle));
                });
            }
            return hook;
        }
    }

    private sealed partial class hs
    {
        public Autodesk.Revit.DB.Structure.Rebar @set;

        public Transform inv;

        /// <summary>
        /// Start side flag with its tangent and hook id sets; the end fields below mirror them.
        /// </summary>
        public bool hookStart;

        public ISet<ElementId> startTangent;

        public ISet<ElementId> startHook;

        public bool hookEnd;

        public ISet<ElementId> endTangent;

        public ISet<ElementId> endHook;

        public RevitModelWriter bwr;
    }
}
