/*
 * Places a roof plan's members in the Revit document in one pass, then finishes the joints and
 * checks the result. Each member becomes one of three things: a queued steel plate, a point-placed
 * post, or one or two framing rods whose facing and roll are corrected after placement. Every
 * element placed in the loop gets its role's material comment and a managed record. Non-ended cuts
 * and the queued plates go to RevitSteel.Make. The cuts it hands back, plus the ended ones, are
 * trimmed square and joined at the cut end, and the static counters and GutterWings are set along
 * the way for the report.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.RoofStructure;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// วางโครงหลังคาตาม ToMake: เสาวางพร้อมหมุน, เพลทหัวเสาสร้างเป็น solid,
/// แนวโครงวางเป็น framing family; แล้วตัดมุม miter ด้วย Steel ของ Revit
/// </summary>
public sealed partial class RevitModelWriter
{
    /// <summary>What the last roof placement turned, cut and trimmed, for the report.</summary>
    public static int RollsFlipped { get; private set; }
    public static int FacingsFlipped { get; private set; }
    /// <summary>
    /// Counts valley-gutter rods whose web, after the quarter-turn correction, still points more
    /// than about 26° (dot below 0.9) away from its target side.
    /// </summary>
    public static int PostsAskew { get; private set; }
    public static int MitresCut { get; private set; }
    public static int EndsSquare { get; private set; }
    /// <summary>
    /// Counts trimmed ends that sit at end 0 of their rod; joins at end 1 are not included.
    /// </summary>
    public static int EndsMitredByJoin { get; private set; }

    public void PlaceRoofStructure(RsPlan plan, Level level, IReadOnlyDictionary<string,
        FamilySymbol> symbols, RsSettings settings, IProgress<Obtalix.Core.Changes.ChangeProgress>?
        progress = null, CancellationToken cancel = default)
    {
        // One comment per enabled role; ToDictionary throws if two enabled choices share a role.
        var roleMaterial = settings.Choices.Where(c => c.On)
            .ToDictionary(c => c.Role, RsPlanner.Comment);

        // Plan points are in millimetres and are converted to feet for Revit.
        XYZ At(RsPt ewj) => new(Units.ToFeet(ewj.X), Units.ToFeet(ewj.Y), Units.ToFeet(ewj.Z));
        // The loaded, active type chosen for the member's section.
        FamilySymbol SymbolFor(RsMember member) => symbols[member.Type.Id];

        RollsFlipped = 0;
        FacingsFlipped = 0;
        GutterWings.Clear();
        PostsAskew = 0;
        var roofSolid = new List<(RsMember Member, RevitSteel.SteelPlate Plate)>();
        var roofByMember = new List<(RsMember Member, IReadOnlyList<ElementId> Ids)>();
        var toMake = plan.ToMake.ToList();
        // The two extra steps are the cut-and-plate pass and the final check, so done reaches
        // total at the last Report.
        int total = toMake.Count + 2;
        int done = 0;

        void Report(string step)
        {
            // Cancellation is checked once per member and once per later step, before progress
            // advances.
            cancel.ThrowIfCancellationRequested();
            progress?.Report(new Obtalix.Core.Changes.ChangeProgress(++done, total, step));
        }

        foreach (var m in toMake)
        {
            Report($"{RsPlanner.Name(m.Role)} · {m.Type.Name}");
            var ids = new List<ElementId>();

            // A type length of zero or less makes the plate square, width by width. Such members
            // get no ids, material or record here; those are added after RevitSteel.Make returns
            // their solids.
            if (m.Role == RsRole.Plate && m.Type.IsOwnPlate)
            {
                // เพลท = เหล็กแบน ไม่ใช่ family — สร้างทีหลังเป็น solid
                roofSolid.Add((m, new RevitSteel.SteelPlate(m.A, m.WidthMm, m.Type.LengthMm > 0
                    ? m.Type.LengthMm : m.WidthMm, m.Type.DepthMm, m.RollRad)));
                continue;
            }

            if (m.Role == RsRole.Plate) // ไม่เป็นเพลท: ตั้งเป็น family เสาปกติ
            {
                var symbol = SymbolFor(m);
                // The post is placed at the level's elevation, then raised by setting the instance
                // elevation to A.Z minus that elevation. For example, A.Z of 3000 mm on a level at
                // 0 gives an offset of 3000 mm in feet.
                var post = _document.Create.NewFamilyInstance(
                    new XYZ(Units.ToFeet(m.A.X), Units.ToFeet(m.A.Y), level.ProjectElevation),
                    symbol, level, StructuralType.NonStructural);
                post.get_Parameter(BuiltInParameter.INSTANCE_ELEVATION_PARAM)?.Set(Units.ToFeet(m.A.Z) - level.ProjectElevation);
                // Each of these names that exists as a writable length is set to the member width,
                // so both plan sizes of the post come out equal.
                foreach (var name in new[] { "Width", "Length", "b", "h" })
                {
                    var param = post.LookupParameter(name);
                    if (param != null && !param.IsReadOnly && param.StorageType == StorageType.Double)
                        param.Set(Units.ToFeet(m.WidthMm));
                }
                // Roll turns the post about a vertical axis through its insertion point.
                if (Math.Abs(m.RollRad) > 1e-9 && post.Location is LocationPoint)
                    ((LocationPoint)post.Location).Rotate(
                        Line.CreateBound(((LocationPoint)post.Location).Point,
                                         ((LocationPoint)post.Location).Point + XYZ.BasisZ), m.RollRad);
                ids.Add(post.Id);
            }
            else // แนวโครง: วางเป็น framing family
            {
                var symbol = SymbolFor(m);
                // A paired member makes two rods, and the second is drawn from the other end.
                var flips = m.Paired ? new[] { false, true } : new[] { false };
                if (m.Role == RsRole.ValleyGutter && m.Paired)
                {
                    // Gutter rods are shifted half a width to either side along the facing,
                    // flattened to plan; with no facing the shift runs along X.
                    var facing = m.Facing is { } f ? new XYZ(f.X, f.Y, 0).Normalize() : XYZ.BasisX;
                    foreach (var side in new[] { 1.0, -1.0 })
                    {
                        var shift = Units.ToFeet((side) * m.Type.WidthMm / 2);
                        var o  = facing * shift;
                        var rod = Framing(m, symbol, level, At(m.A) + o, At(m.B) + o);
                        rod.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(1);
                        rod.get_Parameter(BuiltInParameter.Z_OFFSET_VALUE)?.Set(0.0);
                        rod.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);
                        rod.get_Parameter(BuiltInParameter.Y_OFFSET_VALUE)?.Set(0.0);
                        var open = WebSide(rod);
                        if (open != null)
                        {
                            var target = facing * side;
                            // This is the signed plan angle from the current web side to the
                            // target, rounded to a quarter turn. An 80° angle becomes 90°, while
                            // 30° becomes 0 and causes no rotation.
                            var angle = Math.Atan2(open.CrossProduct(target).Z, open.DotProduct(target));
                            angle = Math.Round(angle / (Math.PI / 2)) * (Math.PI / 2);
                            if (Math.Abs(angle) > 1e-6)
                            {
                                var rodCurve = (Line)((LocationCurve)rod.Location).Curve;
                                // The axis always runs from the rod's lower end to its higher end,
                                // so it does not depend on which end was drawn first.
                                ElementTransformUtils.RotateElement(_document, rod.Id,
                                    rodCurve.GetEndPoint(0).Z < rodCurve.GetEndPoint(1).Z
                                        ? rodCurve : (Line)rodCurve.CreateReversed(), angle);
                                FacingsFlipped++;
                            }
                            // The web side is read again after rotation so that rods still off
                            // target are counted.
                            var verified = WebSide(rod);
                            if (verified != null && verified.DotProduct(target) < 0.9) PostsAskew++;
                        }
                        ids.Add(rod.Id);
                    }
                    // Both gutter rods are already made; clearing flips skips the centre-line
                    // loop.
                    flips = [];
                }
                var centre = m.Centre;
                foreach (var flip in flips)
                {
                    var (p, q) = centre;
                    // The flipped copy runs from q to p, so its roll is negated and its left and
                    // right wings are swapped below.
                    var (a, b) = flip ? (At(q), At(p)) : (At(p), At(q));
                    var rod = Framing(m, symbol, level, a, b);
                    rod.get_Parameter(BuiltInParameter.Z_JUSTIFICATION)?.Set(1);
                    rod.get_Parameter(BuiltInParameter.Z_OFFSET_VALUE)?.Set(0.0);
                    rod.get_Parameter(BuiltInParameter.Y_JUSTIFICATION)?.Set(1);
                    // Paired rods sit half of the width plus the gap off the path, with PairSide
                    // giving the sign. For example, 50 mm wide with a 10 mm gap gives 30 mm.
                    rod.get_Parameter(BuiltInParameter.Y_OFFSET_VALUE)?.Set(m.Paired
                        ? Units.ToFeet(PairSide * (m.Type.WidthMm + m.PairGapMm) / 2) : 0);
                    var roll = flip ? -m.RollRad : m.RollRad;
                    if (Math.Abs(roll) > 1e-9) SetRoll(rod, roll, m);
                    // Only single rods are turned to face. The rod is redrawn from b to a, and the
                    // roll is set again negated for the new direction.
                    if (!m.Paired && m.Facing != null && OpensWrong(rod, m))
                    {
                        ((LocationCurve)rod.Location).Curve = Line.CreateBound(b, a);
                        if (Math.Abs(roll) > 1e-9) SetRoll(rod, -roll, m);
                        FacingsFlipped++;
                    }

                    // splayed becomes true once at least one wing angle parameter has been
                    // written.
                    bool splayed = false;
                    foreach (var (pName, clearance) in new[]
                    {
                        ("Wing Angle Left",  flip ? m.WingRightRad : m.WingLeftRad),
                        ("Wing Angle Right", flip ? m.WingLeftRad  : m.WingRightRad),
                    })
                        if (clearance is { } radians)
                        {
                            var prm = rod.LookupParameter(pName);
                            if (prm != null && !prm.IsReadOnly && prm.StorageType == StorageType.Double)
                                { prm.Set(radians); splayed = true; }
                        }
                    // Adds one report line per rod of a member that has a left wing angle, in
                    // degrees, or notes that the family has none.
                    if (m.WingLeftRad is { } wing)
                        GutterWings.Add(m.Key + (!splayed ? " family has no wing angles"
                            : $" L {m.WingLeftRad * 180 / Math.PI:0.0}° R {m.WingRightRad * 180 / Math.PI:0.0}°"));
                    // Recentring applies only to single, unsplayed rods that have no box section
                    // from RsBoxes and are not valley gutters.
                    if (!m.Paired && !splayed)
                    {
                        var section = RsBoxes.Section(m.Type);
                        if (section is null && m.Role != RsRole.ValleyGutter)
                            Recentre(rod);
                    }
                    ids.Add(rod.Id);
                }
            }

            // The role's material text goes into each element's instance comments.
            var texture = roleMaterial.GetValueOrDefault(m.Role);
            if (texture != null)
                foreach (var id in ids)
                    _document.GetElement(id).get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.Set(texture);
            // Every element gets its own record with a fresh id, tagged roof-structure and with
            // the role.
            foreach (var id in ids)
                ManagedElementStorage.Write(_document.GetElement(id), new ManagedElementRecord(
                    KhElementIds.New(), _document.GetElement(id).UniqueId, "roof-structure",
                    null, m.Role.ToString(), null));
            roofByMember.Add((m, ids));
        }

        // ตัดมุม miter และเพลทหัวเสา = เหล็ก solid ของ Revit เอง (ไม่ใช่ family)
        Report("ตัดมุม · เพลทหัวเสา (Steel ของ Revit)");
        // Regenerating first makes the new rods' locations and geometry current before cutting.
        _document.Regenerate();
        // Each cut of a member applies to every rod of that member, so a paired member with two
        // cuts gives four entries.
        var throated = roofByMember
            .SelectMany(x => new[] { x.Member.CutA, x.Member.CutB }.OfType<RsCut>()
                .SelectMany(cut => x.Ids.Select(id => (Id: id, Cut: cut))))
            .ToList();
        var ownSolid = throated.Select(c => c.Id).Distinct().Where(_endedSquare.Add).ToHashSet();
        // Non-ended cuts and the queued plates go to RevitSteel.Make, and held are the cuts it
        // hands back. The loop near the end reads solids[k] as the plate of roofSolid[k].
        var (mitres, solids, held) = RevitSteel.Make(_document, throated
                .Where(t => !t.Cut.Ended).ToList(),
            roofSolid.Select(x => x.Plate).ToList());
        MitresCut = mitres;
        _endedSquare.Clear();
        var endJoins = new List<(FamilyInstance, int)>();
        // Held and ended cuts are trimmed square at a vertical plane through cut.At with the plan
        // normal (NX, NY).
        foreach (var (id, cut) in held.Concat(throated.Where(t => t.Cut.Ended)))
        {
            if (_document.GetElement(id)?.Location is not LocationCurve lc || lc.Curve is not Line rod) continue;
            var p = rod.GetEndPoint(0); var q = rod.GetEndPoint(1);
            var A = new XYZ(Units.ToFeet(cut.At.X), Units.ToFeet(cut.At.Y), 0);
            var n = new XYZ(cut.NX, cut.NY, 0);
            var d = new XYZ(q.X - p.X, q.Y - p.Y, q.Z - p.Z);
            // den is the rod's plan direction against the plane normal; near zero means the rod
            // runs along the plane.
            var den = d.X * n.X + d.Y * n.Y;
            if (Math.Abs(den) < 1e-9) continue; // ขนาน — ไม่บน path
            // This solves for the t where p + d·t lies on the plane in plan. With p (0,0), q
            // (10,0), At (4,0) and normal (1,0), den is 10, t is 0.4 and hit is (4,0); hit's Z
            // follows the rod's slope.
            var dir = ((A.X - p.X) * n.X + (A.Y - p.Y) * n.Y) / den;
            var hit = p + d * dir;
            // The nearer end is the one cut back. In the example, hit is 4 from p and 6 from q, so
            // end 0 moves to hit.
            bool end = (hit - p).GetLength() < (hit - q).GetLength();
            if (_document.GetElement(id) is FamilyInstance rodFam)
            {
                // Joining is allowed at the trimmed end now, and extension is turned on for that
                // end after the next regenerate.
                StructuralFramingUtils.AllowJoinAtEnd(rodFam, end ? 0 : 1);
                endJoins.Add((rodFam, end ? 0 : 1));
            }
            lc.Curve = end ? Line.CreateBound(hit, q) : Line.CreateBound(p, hit);
            _endedSquare.Add(id);
        }
        _document.Regenerate();
        foreach (var (rodFam, e) in endJoins)
        {
            // Revit may refuse extension for an end; that refusal is ignored so the remaining ends
            // still go through.
            try
            { if (rodFam.ExtensionUtility is { } ext && !ext.get_Extended(e))
                    ext.set_Extended(e, true); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { }
        }
        _document.Regenerate();
        // Counts the distinct rods trimmed at least once.
        EndsSquare = _endedSquare.Count;
        EndsMitredByJoin = endJoins.Count(e => e.Item2 == 0);
        // Plate solids get their records now and join roofByMember so the final check covers them
        // too.
        for (int k = 0; k < roofSolid.Count; k++)
        {
            var solidElement = _document.GetElement(solids[k]);
            ManagedElementStorage.Write(solidElement, new ManagedElementRecord(
                KhElementIds.New(), solidElement.UniqueId, "roof-structure", null,
                RsRole.Plate.ToString(), null));
            roofByMember.Add((roofSolid[k].Member, new[] { solids[k] })); // เพลท = solid เดียว
        }
        Report("ตรวจหลังสร้าง");
        _document.Regenerate();
        // This is set before the check, so it holds the made list even when the check throws.
        LastRoofMade = roofByMember;
        var failures = CheckRoof(roofByMember);
        // The message lists at most four failing members.
        if (failures.Count > 0)
            throw new InvalidOperationException($"ตรวจหลังสร้างไม่ผ่าน {failures.Count} ข้อ" +
                " — ย้อนทั้งชุด: " + string.Join(" · ", failures.Take(4)));
    }

    /// <summary>A framing member of the roof from a to b; a king post stands upright, so it is made as a brace.</summary>
    private FamilyInstance Framing(RsMember m, FamilySymbol symbol, Level level, XYZ a, XYZ b) =>
        _document.Create.NewFamilyInstance(Line.CreateBound(a, b), symbol, level,
            m.Role == RsRole.KingPost ? StructuralType.Brace : StructuralType.Beam);

    /// <summary>The way the member's section opens, in plan: the family's own Y as placed; null
    /// when that has no plan direction.</summary>
    private static XYZ? WebSide(FamilyInstance rod)
    {
        // The instance's Y axis is flattened to plan, and null is returned when Y is nearly
        // vertical.
        var y = rod.GetTransform().BasisY;
        var flat = new XYZ(y.X, y.Y, 0);
        return flat.GetLength() < 1e-9 ? null : flat.Normalize();
    }

    /// <summary>The rod opens away from the way the member should face.</summary>
    private static bool OpensWrong(FamilyInstance rod, RsMember m) =>
        WebSide(rod) is { } open && m.Facing is { } f && open.DotProduct(new XYZ(f.X, f.Y, 0)) < 0;

    /// <summary>Moves the rod across its own line so the middle of its geometry lies on the path.</summary>
    private void Recentre(FamilyInstance rod)
    {
        if (rod.Location is not LocationCurve { Curve: Line line } || rod.get_BoundingBox(null) is not { } box) return;
        // This is the bounding-box centre minus the line midpoint. Its part along the line is
        // dropped, so only the sideways and vertical error is moved back. For example, a centre
        // off by (0.1, 0.05, 0.02) on a line along X moves the rod by (0, -0.05, -0.02).
        var offset = (box.Min + box.Max) / 2 - line.Evaluate(0.5, true);
        var across = offset - line.Direction * offset.DotProduct(line.Direction);
        if (across.GetLength() > 1e-6) ElementTransformUtils.MoveElement(_document, rod.Id, -across);
    }

    /// <summary>The members that did not come out in the model: none of their elements, or one
    /// that is gone again.</summary>
    private List<string> CheckRoof(IReadOnlyList<(RsMember Member, IReadOnlyList<ElementId> Ids)> made) =>
        made.Where(x => x.Ids.Count == 0 || x.Ids.Any(id => _document.GetElement(id) is null))
            .Select(x => $"{RsPlanner.Name(x.Member.Role)} {x.Member.Key}").ToList();

    /// <summary>
    /// Sets the bend direction angle, then uses the member's own A-to-B frame to check which of two
    /// mirrored rolls the rod's Z axis lies nearer. If it took the mirror, the parameter is
    /// negated, and each such flip is counted in RollsFlipped.
    /// </summary>
    private void SetRoll(FamilyInstance instance, double roll, RsMember m)
    {
        var param = instance.get_Parameter(BuiltInParameter.STRUCTURAL_BEND_DIR_ANGLE);
        if (param == null || param.IsReadOnly)
            return;
        param.Set(roll);
        _document.Regenerate();
        var b = m.B - m.A;
        var runT = new XYZ(b.X, b.Y, b.Z).Normalize();
        // hoist is horizontal and square to the run, and web is square to both. For example, a run
        // along X gives hoist (0,-1,0) and web (0,0,1).
        var hoistT = runT.CrossProduct(XYZ.BasisZ).Normalize();
        var webT = hoistT.CrossProduct(runT).Normalize();
        // up and mU are web turned by RollRad toward and away from hoist, so they differ only in
        // the sign of the roll. This uses m.RollRad, not the roll argument.
        var up  = (webT * Math.Cos(m.RollRad) + hoistT * Math.Sin(m.RollRad)).Normalize();
        var mU = (webT * Math.Cos(m.RollRad) - hoistT * Math.Sin(m.RollRad)).Normalize();
        var zT = instance.GetTransform().BasisZ;
        // The tolerance keeps a near tie from causing a flip.
        if (zT.DotProduct(mU) > zT.DotProduct(up) + 1e-6)
            { param.Set(-roll); _document.Regenerate(); RollsFlipped++; }
    }
}
