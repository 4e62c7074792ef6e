/*
 * Turns Quick members into drawable geometry. Box builds the eight corners of a rotated solid for
 * each member, and PlanOutline takes its bottom four as the plan shape. Section picks the
 * axis-aligned grid with the most members on it. It projects each of those members' boxes to a
 * rectangle in along-grid distance against Z, then adds dashed level lines spanning the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.QuickStructure;

/// <summary>
/// รูปจริงของชิ้น Quick — ฐาน/เสา/คาน ไม่ใช่ตัวเลข
/// (ดู <c>plan_quick.py</c> · <c>_refine_and_label_xz</c>)
/// </summary>
public sealed record QsShape(
    /// <summary>ประเภท — <c>null</c> เมื่อเป็นระดับ Z (ไม่ใช่องค์อาคาร)</summary>
    QsKind? Kind,
    /// <summary>มีอยู่เดิมหรือไม่ (ชิ้นที่ข้ามเพราะทับที่เดิม)</summary>
    bool Existing,
    /// <summary>จุดมุม หน่วยมม.</summary>
    IReadOnlyList<(double X, double Y)> Points,
    /// <summary>ปิดรูป (ชิ้นในรูปตัด) หรือเป็นเส้นเปิด (เส้นระดับ)</summary>
    bool Closed,
    /// <summary>เส้นประ — ใช้กับเส้นระดับ</summary>
    bool Dashed,
    /// <summary>ชื่อระดับ (เฉพาะเส้นระดับ Z)</summary>
    string? Label = null);

public static class QsShapes
{
    /// <summary>
    /// จุด 8 มุมของชิ้น 3 มิติ: ระดับล่าง 4 + ระดับบน 4
    /// (← <c>Shape.box</c>, คำนวณใหม่ทุกครั้งที่ต้องการ เพราะเก็บเป็น AABB
    /// ไม่ตรงกันเมื่อหมุน)
    /// </summary>
    public static IReadOnlyList<(double X, double Y, double Z)> Box(QsMember m)
    {
        double ax, ay; // ทิศตามแนวชิ้น
        double x1, y1, x2, y2, bot, top, halfW;

        // For a beam, the axis comes from its two ends, and the length is clamped to 1e-9 to avoid
        // dividing by zero. A zero-length beam then has ax = ay = 0, and all its corners collapse
        // onto its end point.
        if (m.Kind == QsKind.Beam)
        {
            var len = Math.Max(1e-9, Math.Sqrt(
                (m.X2 - m.X1) * (m.X2 - m.X1) + (m.Y2 - m.Y1) * (m.Y2 - m.Y1)));
            ax = (m.X2 - m.X1) / len;
            ay = (m.Y2 - m.Y1) / len;
            x1 = m.X1; y1 = m.Y1; x2 = m.X2; y2 = m.Y2;
            // A beam hangs below Z1 by its type height, and its width is split evenly on both
            // sides of the axis.
            bot = m.Z1 - m.Type.HeightMm;
            top = m.Z1;
            halfW = m.Type.WidthMm / 2.0;
        }
        else
        {
            // Other members take their axis from AngleRad. Width spans along that axis, centred on
            // X1,Y1, and the along value spans across it. For example, a 400×600 column at angle 0
            // on (0,0) covers X -200..200 and Y -300..300.
            ax = Math.Cos(m.AngleRad);
            ay = Math.Sin(m.AngleRad);
            // ด้านกว้าง (Width) คงที่เสมอ ส่วนยาว = Length ถ้ามี ไม่งั้นใช้ Width
            var along = m.Type.LengthMm > 0 ? m.Type.LengthMm : m.Type.WidthMm;
            x1 = m.X1 - ax * m.Type.WidthMm / 2.0;
            y1 = m.Y1 - ay * m.Type.WidthMm / 2.0;
            x2 = m.X1 + ax * m.Type.WidthMm / 2.0;
            y2 = m.Y1 + ay * m.Type.WidthMm / 2.0;
            halfW = along / 2.0;
            // Columns run from Z1 up to Z2, while a footing hangs below Z1 by its type height,
            // like a beam.
            if (m.Kind != QsKind.Footing)
            {
                bot = m.Z1;
                top = m.Z2;
            }
            else
            {
                bot = m.Z1 - m.Type.HeightMm;
                top = m.Z1;
            }
        }

        // ตั้งฉากกับแนว
        var px = -ay * halfW;
        // (px, py) is the unit axis turned 90° and scaled by halfW, which gives the offset to each
        // long edge.
        var py = ax * halfW;

        // The corners go around the rectangle in order, bottom ring first and then the same ring
        // at the top. PlanOutline relies on the first four being the bottom.
        return new[]
        {
            (x1 - px, y1 - py, bot),
            (x2 - px, y2 - py, bot),
            (x2 + px, y2 + py, bot),
            (x1 + px, y1 + py, bot),
            (x1 - px, y1 - py, top),
            (x2 - px, y2 - py, top),
            (x2 + px, y2 + py, top),
            (x1 + px, y1 + py, top),
        };
    }

    /// <summary>รูปบนแปลน — 4 มุมล่างของกล่อง</summary>
    public static IReadOnlyList<(double X, double Y)> PlanOutline(QsMember m)
        => Box(m).Take(4).Select(p => (p.X, p.Y)).ToList();

    /// <summary>
    /// รูปตัด: เลือก<b>ทิศหลัก</b> แล้วฉายชิ้นของกริดหลักลงระนาบนั้น
    /// ← <c>plan_quick._refine_and_label_xz</c>
    /// </summary>
    public static (string GridName, IReadOnlyList<QsShape> Shapes) Section(
        QsPlan plan, IReadOnlyList<QsGrid> grids)
    {
        // เลือกกริดจากจำนวนชิ้น ไม่ใช่พื้นที่
        QsGrid? grid = null;
        // This holds the best member list found so far. grid stays null until a grid with at least
        // one member wins.
        IReadOnlyList<QsMember> shapes = Array.Empty<QsMember>();
        bool alongX = true;
        foreach (var g in grids)
        {
            // A grid counts as along X when its Y ends differ by under 1 mm, and along Y when its
            // X ends do. Diagonal grids are skipped, and a grid that is both is treated as along
            // X.
            var alongX_ = Math.Abs(g.Y2 - g.Y1) < 1;
            var alongY = Math.Abs(g.X2 - g.X1) < 1;
            if (!alongX_ && !alongY) continue;

            // A point is on the grid when it lies within 1 mm of the grid's fixed coordinate.
            bool OnGrid(double x, double y) => alongX_
                ? Math.Abs(y - g.Y1) < 1
                : Math.Abs(x - g.X1) < 1;

            // A beam needs both ends on the line, while other members are tested only at X1,Y1.
            var inGrid = plan.Members
                .Where(m => m.Kind == QsKind.Beam
                    ? OnGrid(m.X1, m.Y1) && OnGrid(m.X2, m.Y2)
                    : OnGrid(m.X1, m.Y1))
                .ToList();

            // The comparison is strict, so on a tie the earlier grid stays chosen.
            if (inGrid.Count > shapes.Count)
            {
                grid = g;
                shapes = inGrid;
                alongX = alongX_;
            }
        }
        // With no aligned grid, or no members on any grid, an empty name and an empty list are
        // returned.
        if (grid is null || shapes.Count == 0)
            return (string.Empty, Array.Empty<QsShape>());

        var results = new List<QsShape>();
        foreach (var m in shapes)
        {
            // ขอบล่าง/บนต้องตรง z แม้เสาหรือคานหมุน
            var box = Box(m);
            // The horizontal coordinate is X for a grid along X and Y otherwise. Taking the
            // extents over all eight corners keeps the rectangle level even when the member is
            // rotated.
            double Along((double X, double Y, double Z) p) => alongX ? p.X : p.Y;

            var a0 = box.Min(Along);
            var a1 = box.Max(Along);
            var y0 = box.Min(p => p.Z);
            var y1 = box.Max(p => p.Z);

            // Skipped members are marked Existing in the section.
            results.Add(new QsShape(
                m.Kind, m.Skipped,
                new[] { (a0, y0), (a1, y0), (a1, y1), (a0, y1) },
                Closed: true, Dashed: false));
        }

        // เส้นระดับ
        var lo = results.Min(s => s.Points.Min(p => p.X)) - 600d;
        // Level lines reach 600 mm past the outermost member edges. results is non-empty here
        // because shapes had members.
        var hi = results.Max(s => s.Points.Max(p => p.X)) + 600d;
        // Inserting at index 0 puts the level lines ahead of the members, with the last level in
        // plan order ending up first.
        foreach (var lp in plan.Levels)
            results.Insert(0, new QsShape(
                null, false,
                new[] { (lo, lp.Level.ElevationMm), (hi, lp.Level.ElevationMm) },
                false, true, lp.Level.Name));

        // The name returned is that of the winning grid.
        return (grid.Name, results);
    }
}
