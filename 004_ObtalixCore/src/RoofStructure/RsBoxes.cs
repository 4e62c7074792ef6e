/*
 * Builds eight-corner boxes for roof members. Corners gives one solid box per member. Parts splits
 * a member whose type name Section can parse into separate boxes for the web, flanges, lips or
 * tube walls, then trims the box ends through Mitred. Sloped members use one corner order, with
 * indices 0, 3, 4 and 7 at end A and 1, 2, 5 and 6 at end B, which Mitred relies on. Their section
 * hangs below the A–B line, oriented by a horizontal side axis and an up axis that RollRad can
 * rotate.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Obtalix.Core.RoofStructure;

public static class RsBoxes
{
    public static RsPt[] Corners(RsMember m)
    {
        // แผ่นรอง = กล่องตั้งที่จุด A หมุนรอบแกนดิ่งตาม RollRad, สูงเท่าความลึกหน้าตัด.
        if (m.Role is RsRole.Plate)
        {
            // These are the half-width across and half-length along the plate. A type without a
            // positive LengthMm gives a square, so width 100 gives a 100 by 100 footprint.
            var s = m.WidthMm / 2; var h = (m.Type.LengthMm > 0 ? m.Type.LengthMm : m.WidthMm) / 2;
            var c = Math.Cos(m.RollRad); var k = Math.Sin(m.RollRad);
            RsPt P(double x, double y, double z) => new(m.A.X + x * c - y * k, m.A.Y + x * k + y * c, m.A.Z + z);
            return [P(-s, -h, 0), P(s, -h, 0), P(s, h, 0), P(-s, h, 0), P(-s, -h, m.Type.DepthMm), P(s, -h, m.Type.DepthMm), P(s, h, m.Type.DepthMm), P(-s, h, m.Type.DepthMm)];
        }
        var d = Unit(m.B - m.A);
        // This branch takes members within about 2.6 degrees of vertical. Corners 0 to 3 sit at A
        // and 4 to 7 at B, in an unrolled square around the axis.
        if (m.Role == RsRole.KingPost || Math.Abs(d.Z) > 0.999)       // แนวดิ่ง / เสาตุ๊กตา = กล่องจัตุรัสรอบแกน
        {
            var t = m.WidthMm / 2;
            RsPt Q(RsPt a, double x, double y) => new(a.X + x, a.Y + y, a.Z);
            return [Q(m.A, -t, -t), Q(m.A, t, -t), Q(m.A, t, t), Q(m.A, -t, t), Q(m.B, -t, -t), Q(m.B, t, -t), Q(m.B, t, t), Q(m.B, -t, t)];
        }
        // Vertical members are handled first because this cross product would vanish for them.
        var side = Unit(Cross(d, new RsPt(0, 0, 1)));         // ด้านข้าง แนวราบ
        var up = Unit(Cross(side, d));                 // ด้านบน ตั้งฉากกับแกนชิ้น
        if (Math.Abs(m.RollRad) > 1e-9)                // หมุนหน้าตัดรอบแกนชิ้นตาม RollRad
        { var (cc, ss) = (Math.Cos(m.RollRad), Math.Sin(m.RollRad)); var s2 = side * cc - up * ss; up = up * cc + side * ss; side = s2; }
        // The top four corners lie on the A–B line, and the bottom four lie DepthMm below it along
        // up.
        var half = side * (m.WidthMm / 2); var drop = up * -m.Type.DepthMm;   // ความลึกหน้าตัด วัดลงจากเส้นแกน
        return [m.A - half + drop, m.B - half + drop, m.B + half + drop, m.A + half + drop, m.A - half, m.B - half, m.B + half, m.A + half];
    }

    /// <summary>ชิ้นส่วนจริงของชิ้น — แผ่นของหน้าตัดที่อ่านชื่อได้ หรือกล่องตันกล่องเดียว,
    /// แล้วตัดปลายตาม CutA/CutB.</summary>
    public static IEnumerable<RsPt[]> Parts(RsMember m) => PartsUncut(m).Select(box => Mitred(box, m));

    /// <summary>ตัดปลายกล่องตาม CutA/CutB ในแนวราบ: มุมที่อยู่หลังระนาบตัดถูกเลื่อนตามแกนชิ้นมาถึงระนาบ;
    /// ระนาบตัดที่ขนานกับแกนชิ้นไม่ตัด.</summary>
    private static RsPt[] Mitred(RsPt[] box, RsMember m)
    {
        // A member without cuts gets back the same array. Otherwise a clone is changed, so the
        // input box stays as it was.
        if (m.CutA is null && m.CutB is null) return box;
        var t = Unit(m.B - m.A);
        var r = (RsPt[])box.Clone();
        // dn is the axis component along the horizontal cut normal. A corner at signed distance
        // dist behind the plane moves -dist/dn along the axis and lands on it. For example, dist
        // -30 with dn 0.5 moves it 60. Corners in front of the plane stay where they are.
        void Cut(RsCut? cut, int[] ends) { if (cut is null) return; var dn = t.X * cut.NX + t.Y * cut.NY; if (Math.Abs(dn) < 1e-9) return; foreach (var i in ends) { var dist = (r[i].X - cut.At.X) * cut.NX + (r[i].Y - cut.At.Y) * cut.NY; if (dist < 0) r[i] = r[i] + t * (-dist / dn); } }
        Cut(m.CutA, [0, 3, 4, 7]);   // ปลาย A = index ล่าง บน(+4)
        Cut(m.CutB, [1, 2, 5, 6]);   // ปลาย B
        return r;
    }

    private static IEnumerable<RsPt[]> PartsUncut(RsMember m)
    {
        var section = Section(m.Type);
        // แผ่นรอง หรือหน้าตัดที่อ่านชื่อไม่ได้ = กล่องตันกล่องเดียว
        if (m.Role is RsRole.Plate || section is null) { yield return Corners(m); yield break; }

        var a = m.A; var b = m.B;
        var d = Unit(b - a);
        var vertical = m.Role == RsRole.KingPost || Math.Abs(d.Z) > 0.999;
        RsPt side, up;
        if (vertical)
        { side = new(1, 0, 0); up = new(0, 1, 0); }
        else
        {
            side = Unit(Cross(d, new(0, 0, 1))); up = Unit(Cross(side, d));
            if (Math.Abs(m.RollRad) > 1e-9) { var (c, s) = (Math.Cos(m.RollRad), Math.Sin(m.RollRad)); (side, up) = (side * c - up * s, up * c + side * s); }
        }
        var (kind, h, w, _, _, _) = section.Value;
        // For vertical members, side and up are both horizontal, so the section spans -h/2 to h/2.
        // Sloped members run from the axis down to depth h.
        var y0 = vertical ? h / 2 : 0.0;          // แนวดิ่ง: หน้าตัดอยู่กลางแกน; แนวลาด: ลึกลงจากเส้นแกน

        RsPt At(RsPt o, double x, double y) => o + side * x + up * (y + y0);
        // The corner order matches Corners for sloped members, so Mitred cuts both the same way.
        RsPt[] Rect(double x0, double x1, double ya, double yb) =>
            [At(a, x0, ya), At(b, x0, ya), At(b, x1, ya), At(a, x1, ya), At(a, x0, yb), At(b, x0, yb), At(b, x1, yb), At(a, x1, yb)];
        IEnumerable<RsPt[]> Flange(double web0, double dir)
        {
            var (_, _, _, web, tf, lip) = section.Value;
            // The web has thickness Web and spans the full height from web0 toward dir. The
            // flanges reach the full width w with thickness Tf.
            yield return Rect(web0, web0 + dir * web, -h, 0);          // เอว
            yield return Rect(web0, web0 + dir * w, -tf, 0);           // ปีกบน
            yield return Rect(web0, web0 + dir * w, -h, -h + tf);      // ปีกล่าง
            if (lip > 0)
            {
                // The lips sit at the flange tips, Tf wide and Lip deep, one at the top and one at
                // the bottom.
                yield return Rect(web0 + dir * (w - tf), web0 + dir * w, -lip, 0);
                yield return Rect(web0 + dir * (w - tf), web0 + dir * w, -h, -h + lip);
            }
        }

        if (kind == 'C')
        {
            // One channel spans -w to 0 and the other spans w to 0, with their webs on the
            // outside, so together they form a closed box 2w wide.
            if (m.Paired)
            { foreach (var box in Flange(-w, 1)) yield return box; foreach (var box in Flange(w, -1)) yield return box; }     // C คู่ หันปีกเข้าหากันเป็นกล่อง
            else
            { foreach (var box in Flange(-w / 2, 1)) yield return box; }               // C เดี่ยว
            yield break;
        }

        var t = section.Value.Web;                     // กล่องกลวง: ผนัง 4 ด้าน
        yield return Rect(-w / 2, w / 2, -t, 0);
        yield return Rect(-w / 2, w / 2, -h, -h + t);
        yield return Rect(-w / 2, -w / 2 + t, -h, 0);
        yield return Rect(w / 2 - t, w / 2, -h, 0);
    }

    /// <summary>หน้าตัดจากชื่อชนิด "X-h-w-..." : C = เหล็กรางน้ำ (มีลิปถ้าตระกูลมี LIP),
    /// S/R = กล่องกลวง ('T'); ไม่รู้จัก = null.</summary>
    public static (char Kind, double H, double W, double Web, double Tf, double Lip)? Section(RsSection type)
    {
        var label = type.Name.Trim();
        // A label needs a letter and then a hyphen. Any other label gives null, which leads to a
        // single solid box.
        if (label.Length < 3 || label[1] != '-') return null;
        var parts = System.Text.RegularExpressions.Regex.Matches(label[2..], @"\d+(\.\d+)?").Select(x => double.Parse(x.Value, CultureInfo.InvariantCulture)).ToList();
        return char.ToUpperInvariant(label[0]) switch
        {
            'C' when parts.Count >= 4 && type.Family.Contains("LIP", StringComparison.OrdinalIgnoreCase) => ('C', parts[0], parts[1], parts[3], parts[3], parts[2]),
            'C' when parts.Count >= 4 => ('C', parts[0], parts[1], Math.Min(parts[2], parts[3]), Math.Max(parts[2], parts[3]), 0),
            'S' when parts.Count >= 3 => ('T', parts[0], parts[1], parts[2], parts[2], 0),
            'R' when parts.Count >= 3 => ('T', parts[0], parts[1], parts[2], parts[2], 0),
            _ => null,
        };
    }

    private static RsPt Cross(RsPt u, RsPt v) => new(u.Y * v.Z - u.Z * v.Y, u.Z * v.X - u.X * v.Z, u.X * v.Y - u.Y * v.X);
    /// <summary>
    /// A near-zero vector falls back to the x axis instead of dividing by zero.
    /// </summary>
    private static RsPt Unit(RsPt v) { var len = v.Length; return len < 1e-12 ? new(1, 0, 0) : v * (1 / len); }
}
