using System.Reflection;
using System.Runtime.Loader;

using Obtalix.Core.RoofStructure;

using ElementId = Autodesk.Revit.DB.ElementId;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// ทำงานกับ Steel ของ Revit โดยตรง:
///
/// 1. <see cref="Make"/> ติดป้าย **SteelElementProperties** ให้ชิ้น Revit ที่ยังไม่มีป้ายก่อน
///    จึงจะหา Beam Steel ของชิ้นนั้นได้.
/// 2. ตัดมุม Miter → ใส่ <see cref="Autodesk.AdvanceSteel.Modelling.BeamShortening"/> บน Beam Steel
///    ที่เกิดจากชิ้น Revit นั้น ผ่าน <c>AddFeature</c>. ชิ้นที่หา Beam Steel ไม่เจอจะคืนกลับให้ผู้เรียก.
/// 3. สร้างเพลท LORRIVAN เป็น Plate **ใน transaction เดียวกัน** แล้วหา ElementId ของเพลทใน Revit หลัง Commit.
///
/// DLL ของ Steel อยู่ในโฟลเดอร์ Steel Connections ของ Revit จึงต้อง Hook
/// <c>AssemblyLoadContext.Default.Resolving</c> ให้หาใน "root" + "root/Extensions".
/// </summary>
public static class RevitSteel
{
    /// <summary>ข้อมูลเพลท LORRIVAN ที่จะให้ Steel สร้าง: จุดกลาง, กว้าง/ยาว/หนา (มม.) และมุมหมุน (rad).</summary>
    public sealed record SteelPlate(RsPt Centre, double WidthMm, double LengthMm, double ThickMm, double AngleRad);

    static string Folder => Path.Combine(Path.GetDirectoryName(typeof(Autodesk.Revit.DB.Document).Assembly.Location)!,
                                         "AddIns", "SteelConnections");

    /// <summary>true ถ้าโฟลเดอร์ Steel Connections ของ Revit มี ASObjectsMgd.dll.</summary>
    public static bool Available => File.Exists(Path.Combine(Folder, "ASObjectsMgd.dll"));

    static bool _hooked;

    /// <summary>ให้ Runtime หา dll ของ Steel ในโฟลเดอร์ Steel Connections และ Extensions.</summary>
    static void Hook()
    {
        // The flag keeps the Resolving handler from being added more than once across repeated
        // Make calls.
        if (_hooked) return;
        _hooked = true;
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            foreach (var dir in new[] { Folder, Path.Combine(Folder, "Extensions") })
            {
                var path = Path.Combine(dir, name.Name + ".dll");
                // Returning null lets other resolvers or the default failure run, so names not
                // found in either folder are not loaded from here.
                if (File.Exists(path)) return context.LoadFromAssemblyPath(path);
            }
            return null;
        };
    }

    /// <summary>ตัดมุม Miter บน Beam Steel และสร้างเพลท ภายใน FabricationTransaction เดียว;
    /// คืนจำนวนที่ตัดได้, ElementId ของเพลท และรายการที่ Steel ตัดให้ไม่ได้.</summary>
    public static (int cut, IReadOnlyList<ElementId> plateIds, IReadOnlyList<(ElementId, RsCut)> leftover)
        Make(Autodesk.Revit.DB.Document document,
             IReadOnlyList<(ElementId Id, RsCut Cut)> cuts,
             IReadOnlyList<SteelPlate> plates)
    {
        // With nothing to do, return early so that a Revit without Steel Connections does not
        // throw.
        if (cuts.Count == 0 && plates.Count == 0) return (0, Array.Empty<ElementId>(), Array.Empty<(ElementId, RsCut)>());
        if (!Available)
            throw new InvalidOperationException("Revit นี้ไม่มีเครื่องมือ Steel (Steel Connections) — ตัดมุม Miter / สร้างเพลทไม่ได้");
        // Hook must run before WithSteel is called. WithSteel is marked NoInlining so that the JIT
        // does not resolve the Steel types until the resolver is in place.
        Hook();
        return WithSteel(document, cuts, plates);
    }

    /// <summary>แยกเมธอดเพื่อให้ CLR โหลด type ของ Steel หลัง Hook แล้วเท่านั้น.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    static (int cut, IReadOnlyList<ElementId> plateIds, IReadOnlyList<(ElementId, RsCut)> leftover)
        WithSteel(Autodesk.Revit.DB.Document document,
                  IReadOnlyList<(ElementId Id, RsCut Cut)> cuts,
                  IReadOnlyList<SteelPlate> plates)
    {
        // 1) ติดป้าย Steel ให้ element Revit ที่ยังไม่มี.
        foreach (var id in cuts.Select(c => c.Id).Distinct()
                               .Where(id => Autodesk.Revit.DB.Steel.SteelElementProperties
                                   .GetSteelElementProperties(document.GetElement(id)) == null))
            try { Autodesk.Revit.DB.Steel.SteelElementProperties.AddFabricationInformationForRevitElements(document, new List<ElementId> { id }); }
            catch (Autodesk.Revit.Exceptions.ApplicationException) { /* ชิ้นที่ติดป้ายไม่ได้ — ข้าม */ }

        var leftover = new List<(ElementId, RsCut)>();
        var cut = 0;
        // Steel API calls below run inside this one fabrication transaction, so the plates and the
        // beam shortenings are committed together at line 129 or not at all.
        using var transaction = new Autodesk.SteelConnectionsDB.FabricationTransaction(document, false, "LORRIVAN Miter", true);

        {
            // 2) ตัดมุม: BeamShortening บน Beam Steel ของชิ้นนั้น (เลือกปลายที่ใกล้จุดตัด).
            var db = Autodesk.AdvanceSteel.DocumentManagement.DocumentManager.GetCurrentDocument()?.CurrentDatabase
                ?? throw new InvalidOperationException("เปิดฐานข้อมูล Steel ของไฟล์นี้ไม่ได้ — ตัดมุม Miter ไม่ได้");
            foreach (var (id, c) in cuts)
            {
                Autodesk.AdvanceSteel.Modelling.Beam? beam = null;
                try
                {
                    // Elements that could not be tagged in step 1 have no steel properties, so
                    // they go to leftover without trying a lookup.
                    if (Autodesk.Revit.DB.Steel.SteelElementProperties.GetSteelElementProperties(document.GetElement(id)) != null)
                    {
                        var fab = Autodesk.Revit.DB.Steel.SteelElementProperties.GetFabricationUniqueID(document, new Autodesk.Revit.DB.Reference(document.GetElement(id)));
                        beam = Autodesk.AdvanceSteel.CADAccess.FilerObject.GetFilerObjectByHandle(db.getUidDictionary().GetHandle(fab))
                               as Autodesk.AdvanceSteel.Modelling.Beam;
                    }
                }
                catch (Exception) { beam = null; /* หา Beam Steel ไม่เจอ — คืนให้ผู้เรียกตัดเอง */ }
                // Leftover keeps the original cut, so the caller can make that cut itself.
                if (beam is null) { leftover.Add((id, c)); continue; }
                var at = new Autodesk.AdvanceSteel.Geometry.Point3d(c.At.X, c.At.Y, c.At.Z);
                // The shortening goes on whichever end is nearer the cut point. On a tie the start
                // end is used.
                var end = beam.GetPointAtStart().DistanceTo(at) <= beam.GetPointAtEnd().DistanceTo(at)
                    ? Autodesk.AdvanceSteel.Modelling.Beam.eEnd.kStart : Autodesk.AdvanceSteel.Modelling.Beam.eEnd.kEnd;
                // The shortening is created with zero length, added to the beam, and only then
                // given its real plane by Set.
                var sh = new Autodesk.AdvanceSteel.Modelling.BeamShortening(end, 0.0);
                beam.AddFeature(sh);
                // The cut plane normal is the horizontal part of the cut normal, reversed. Its Z
                // component is always zero, so every cut plane is vertical.
                sh.Set(at, new Autodesk.AdvanceSteel.Geometry.Vector3d(-c.NX, -c.NY, 0), end);
                cut++;
            }

            // 3) สร้างเพลท LORRIVAN ใน transaction เดียวกัน.
            var uids = new List<System.Guid>();
            foreach (var p in plates)
            {
                var origin = new Autodesk.AdvanceSteel.Geometry.Point3d(p.Centre.X, p.Centre.Y, p.Centre.Z);
                // For AngleRad = 0 the plane axes are (1,0,0) and (0,1,0), so the plate lies flat
                // in XY. Other angles rotate it about Z.
                var (s, co) = (Math.Sin(p.AngleRad), Math.Cos(p.AngleRad));
                var plate = new Autodesk.AdvanceSteel.Modelling.Plate(
                    new Autodesk.AdvanceSteel.Geometry.Plane(origin,
                        new Autodesk.AdvanceSteel.Geometry.Vector3d(co, s, 0),
                        new Autodesk.AdvanceSteel.Geometry.Vector3d(-s, co, 0)),
                    origin, p.WidthMm, p.LengthMm) { Thickness = p.ThickMm };
                ((Autodesk.AdvanceSteel.CADAccess.FilerObject)plate).WriteToDb();
                // The unique id is read after WriteToDb. It is mapped to a Revit ElementId only
                // after Commit.
                uids.Add(((Autodesk.AdvanceSteel.CADAccess.FilerObject)plate).GetUniqueId());
            }

            // Commit must come before GetReference. The Revit elements for the new plates are
            // looked up only after it.
            transaction.Commit();

            // 4) หา ElementId ของเพลทใหม่ใน Revit.
            var plateIds = uids.Select(id =>
                Autodesk.Revit.DB.Steel.SteelElementProperties.GetReference(document, id)?.ElementId
                ?? throw new InvalidOperationException("สร้างเพลท Steel แล้วหาชิ้นใน Revit ไม่พบ")).ToList();
            // If any plate has no Revit reference, the code throws instead of returning, so
            // plateIds always matches plates in count and order.
            return (cut, plateIds, leftover);
        }
    }
}
