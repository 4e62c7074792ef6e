/*
 * Turns roof faces given as 3D outlines into planes and classifies each outline segment as eave,
 * verge, ridge, hip or valley. Edges first fits a plane to each face through PlaneOf and drops
 * faces that are steep, unreadable, warped or flat, adding a note for each one it drops. Only the
 * faces that remain contribute segments. Segments from different faces that coincide within TolMm,
 * in either direction, are paired. Whether a segment is level and whether it is paired decide its
 * kind, and the neighbour's centroid settles hip against valley.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.RoofStructure;

/// <summary>
/// อ่านผืนหลังคาเป็นระนาบ และจำแนกขอบหลังคาจากขอบที่ผืนใช้ร่วมกัน.
/// </summary>
public static class RoofAnalyzer
{
    /// <summary>
    /// Tolerance in the outline's length units, used for matching endpoints, dropping short
    /// segments and deciding whether a segment is level.
    /// </summary>
    public const double TolMm = 5;

    /// <summary>ระนาบผืน คำนวณด้วย Newell จากขอบผืน (นอร์มอลหันขึ้นเสมอ);
    /// null ถ้าจุดไม่ถึง 3 จุด หรือผืนตั้งชันเกินไป.</summary>
    public static RsPlane? PlaneOf(RsFace face)
    {
        var v = face.Outline;
        if (v.Count < 3) return null;
        double nx = 0, ny = 0, nz = 0;
        for (var i = 0; i < v.Count; i++)          // Newell — robust against colinear runs
        {
            var a = v[i]; var b = v[(i + 1) % v.Count];
            nx += (a.Y - b.Y) * (a.Z + b.Z);
            ny += (a.Z - b.Z) * (a.X + b.X);
            nz += (a.X - b.X) * (a.Y + b.Y);
        }
        var len = Math.Sqrt(nx * nx + ny * ny + nz * nz);
        // A zero-length normal means the outline encloses no area, for example when all its points
        // lie on one line.
        if (len < 1e-9) return null;
        nx /= len; ny /= len; nz /= len;
        // Flipping the normal upward gives the same plane for clockwise and counterclockwise
        // outlines.
        if (nz < 0) { nx = -nx; ny = -ny; nz = -nz; }
        if (nz < 0.05) return null;                // ตั้งชัน (>87°)

        var p = v[0];                              // z(x,y) = a + bx + cy through the first corner
        // Solving nx(x-x0)+ny(y-y0)+nz(z-z0)=0 for z gives these slopes. For example, normal (0,
        // -0.6, 0.8) gives slopeY 0.75, so z rises 0.75 per unit of y.
        var slopeX = -nx / nz; var slopeY = -ny / nz;
        return new RsPlane(p.Z - slopeX * p.X - slopeY * p.Y, slopeX, slopeY, new RsPt(nx, ny, nz));
    }

    /// <summary>ขอบหลังคา: ขอบที่ผืน 2 ผืนใช้ร่วมกัน = สัน (ระดับเดียวกัน) / ตะเฆ่สัน / ตะเฆ่ราง;
    /// ขอบลำพัง ระดับเดียวกัน = ชายคา, ต่างระดับ = ขอบผืน.</summary>
    public static IReadOnlyList<RsEdge> Edges(IReadOnlyList<RsFace> faces, out List<RsNote> notes)
    {
        notes = [];
        var planes = new Dictionary<string, RsPlane>();
        foreach (var f in faces)
        {
            if (PlaneOf(f) is not { } pl) { notes.Add(new(true, $"ผืน {f.Id} ตั้งชันเกินไปหรืออ่านไม่ได้ — รุ่นแรกรองรับผืนลาดระนาบเท่านั้น")); continue; }
            // Every corner must lie within 20 units of the fitted plane. The plane passes through
            // the first corner, so any warp shows at the other corners.
            if (f.Outline.Any(p => Math.Abs(pl.ZAt(p.X, p.Y) - p.Z) > 20))
                notes.Add(new(true, $"ผืน {f.Id} ไม่เป็นระนาบ (ผิวโค้ง/บิด) — รุ่นแรกรองรับผืนลาดระนาบเท่านั้น ไม่สร้างแบบเดา"));
            else if (pl.SlopeRad < 0.001) notes.Add(new(true, $"ผืน {f.Id} เป็นพื้นราบ ไม่มีความลาด — ใช้ไม่ได้กับโครงจันทัน/แป"));
            else planes[f.Id] = pl;
        }

        // เทียบขอบคู่กันข้ามผืน โดยยอมคลาดได้ TolMm
        var segs = new List<(string Face, RsPt A, RsPt B)>();
        foreach (var f in faces.Where(f => planes.ContainsKey(f.Id)))
            for (var i = 0; i < f.Outline.Count; i++)
            {
                var a = f.Outline[i]; var b = f.Outline[(i + 1) % f.Outline.Count];
                // Segments no longer than TolMm are skipped, so duplicated or nearly coincident
                // corners do not create edges.
                if ((b - a).Length > TolMm) segs.Add((f.Id, a, b));
            }

        var used = new bool[segs.Count];
        var edges = new List<RsEdge>();
        for (var i = 0; i < segs.Count; i++)
        {
            if (used[i]) continue; used[i] = true;
            var (fa, a, b) = segs[i];
            var mate = -1;
            // Matching is greedy: the first later unused segment from another face that matches
            // within TolMm is taken, so each segment joins at most one pair.
            for (var j = i + 1; j < segs.Count && mate < 0; j++)
                if (!used[j] && segs[j].Face != fa && Same(segs[j].A, segs[j].B, a, b)) mate = j;
            // Whether the segment is level is judged from its own endpoints only, so a paired
            // segment can also be a ridge.
            bool level = Math.Abs(b.Z - a.Z) <= TolMm;
            if (mate < 0) { edges.Add(new(level ? RsEdgeKind.Eave : RsEdgeKind.Verge, a, b, [fa])); continue; }

            used[mate] = true;
            var (fb, _, _) = segs[mate];
            if (level) { edges.Add(new(RsEdgeKind.Ridge, a, b, [fa, fb])); continue; }

            // ระดับต่างกัน — จุดกลางของผืนคู่อยู่ใต้ระนาบของผืนนี้ ⇒ ตะเฆ่สัน,
            // ไม่อยู่ใต้ ⇒ ตะเฆ่ราง.
            var inside = Centroid(faces.First(f => f.Id == fb).Outline);
            // The centroid is the plain average of the neighbour's corners. If it lies below this
            // face's extended plane, the faces fold down away from the edge and the edge is a hip;
            // otherwise they fold up and it is a valley.
            bool fbIsHigh = inside.Z < planes[fa].ZAt(inside.X, inside.Y);
            edges.Add(new(fbIsHigh ? RsEdgeKind.Hip : RsEdgeKind.Valley, a, b, [fa, fb]));
        }
        return edges;
    }

    /// <summary>
    /// Segments match regardless of direction, since neighbouring faces can run along a shared edge
    /// in opposite order.
    /// </summary>
    private static bool Same(RsPt a1, RsPt b1, RsPt a2, RsPt b2) =>
        ((a1 - a2).Length <= TolMm && (b1 - b2).Length <= TolMm) ||
        ((a1 - b2).Length <= TolMm && (b1 - a2).Length <= TolMm);

    private static RsPt Centroid(IReadOnlyList<RsPt> pts) =>
        new(pts.Average(p => p.X), pts.Average(p => p.Y), pts.Average(p => p.Z));
}
