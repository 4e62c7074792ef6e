namespace Obtalix.Core.WallTies;

/// <summary>
/// แปลง "ชิ้นเอ็นกึ่ง-ญาติ" (<see cref="TieMember"/>) เป็นพิกัดจริงบนกำแพง — ระยะตามแนวผนังตามแกนผนัง
/// + ค้างขึ้นจาก Z พื้น. "เสา" วางแนวตั้งที่จุดกลาง; ชิ้นอื่น (เช่น "คาน" <see cref="TieKind.Beam"/>) วางเป็น
/// แนวนอน.
/// </summary>
public static class WallTiePlacement
{
    /// <summary>
    /// วางโปรไฟล์ของผนังหนึ่งชิ้น → <see cref="TiePlacement"/> ต่อ <see cref="TieMember"/> (เสา = จุดกลางแนว, ความสูง BottomMm..TopMm
    /// ตามปลาย Z; คาน = แนวนอน ยาว = span ระหว่างปลาย ลึก = <paramref name="depthMm"/>).
    /// </summary>
    public static TiePlacement Place(TieWall wall, TieMember member, double depthMm)
    {
        var frame = wall.Frame ?? throw new InvalidOperationException("ผนังไม่มีตำแหน่งในโมเดล");
        var dx = frame.EndX - frame.StartX;
        var dy = frame.EndY - frame.StartY;
        var length = Math.Sqrt((dx * dx) + (dy * dy));
        // A zero-length wall falls back to the unit direction (1, 0), which gives angle 0 instead
        // of a division by zero.
        var ux = length > 0 ? dx / length : 1.0;
        var uy = length > 0 ? dy / length : 0.0;
        var angle = Math.Atan2(uy, ux);

        (double X, double Y) Pt(double along) => (frame.StartX + (ux * along), frame.StartY + (uy * along));

        if (member.Kind == TieKind.Column)
        {
            // A post sits at the middle of its span. For example, StartMm 1000 and EndMm 1400 put
            // it 1200 along the wall axis.
            var (x, y) = Pt((member.StartMm + member.EndMm) / 2);
            return new TiePlacement(member, wall.Id, x, y, frame.BaseZ + member.BottomMm, x, y, frame.BaseZ + member.TopMm, wall.CoreWidthMm, depthMm, angle);
        }

        // คาน (แนวนอน) — ระหว่าง member.StartMm ถึง .EndMm ตามแนวผนัง; Z = พื้น + TopMm ทั้งสองปลาย.
        var (sx, sy) = Pt(member.StartMm);
        var (ex, ey) = Pt(member.EndMm);
        var z = frame.BaseZ + member.TopMm;
        return new TiePlacement(member, wall.Id, sx, sy, z, ex, ey, z, wall.CoreWidthMm, depthMm, angle);
    }

    /// <summary>วาง "ชิ้นเอ็น" ของหลายผนัง ต่อ <see cref="TieMember"/> (order ตาม wall → member; skip เสาที่ชนเสาของผนังอื่น พร้อม note).</summary>
    /// <param name="walls">คู่ (ผนัง, โปรไฟล์) ที่วาง.</param>
    /// <param name="notes">note รวม — mutable ให้นำไปต่อกับผลตรวจแผน [TieNote].</param>
    public static IReadOnlyList<TiePlacement> PlaceAll(IEnumerable<(TieWall Wall, TieProfile Profile)> walls, out List<TieNote> notes)
        => PlaceAll(walls, Array.Empty<TiePlacement>(), out notes);

    /// <summary>
    /// เคารพเสาข้ามผนัง: <paramref name="occupied"/> = เสาที่มีอยู่แล้วจากผนังอื่น. เสาของผนังชุดนี้ที่ชนเสาเหล่านี้
    /// หรือเสาที่วางแล้วของผนังอื่นในชุดเดียวกัน (ระยะกึ่งกลาง &lt; ความลึกที่มากกว่า ที่ Z เดียวกัน) จะถูก skip พร้อม note
    /// — เช่น มุมที่ ก-5 &amp; ก-8 ต่อกัน ฝั่ง ก-8 จะใช้เสาที่วางที่ ก-5 แทน.
    /// </summary>
    public static IReadOnlyList<TiePlacement> PlaceAll(IEnumerable<(TieWall Wall, TieProfile Profile)> walls, IEnumerable<TiePlacement> occupied, out List<TieNote> notes)
    {
        notes = new List<TieNote>();
        var list = walls.ToList();
        var mine = list.Select(w => w.Wall.Id).ToHashSet();
        // Occupied posts from walls in this batch are dropped because those walls are planned
        // again below. Only other walls' posts can block.
        var others = occupied.Where(o => o.Member.Kind == TieKind.Column && !mine.Contains(o.WallId)).ToList();

        var all = new List<TiePlacement>();
        // Walls are processed in order, so at a shared joint the earlier wall keeps its post and
        // later walls skip theirs.
        foreach (var (wall, profile) in list)
        {
            var plan = WallTiePlanner.Plan(wall, profile);
            notes.AddRange(plan.Notes);
            // เสาที่ชนเสาของผนังอื่น (ทั้งที่วางแล้วในชุดนี้และที่มีอยู่เดิม) ไม่เพิ่ม — ใช้เสาร่วมกัน.
            foreach (var member in plan.Members)
            {
                var p = Place(wall, member, profile.DepthMm);
                // A post clashes when its base Z is within 1.0 of another wall's post and the plan
                // distance is less than the larger depth. For example, depths of 0.5 and 0.8 mean
                // any centre closer than 0.8 is skipped. Posts on the same wall never block each
                // other.
                if (member.Kind == TieKind.Column
                    && all.Concat(others).Any(o => o.Member.Kind == TieKind.Column
                                                   && o.WallId != wall.Id
                                                   && Math.Abs(o.StartZ - p.StartZ) < 1.0
                                                   && Distance(o, p) < Math.Max(o.DepthMm, p.DepthMm)))
                {
                    // The skipped post still gets a note so the shared use is visible. It is
                    // not marked a problem because nothing needs to be done by hand.
                    notes.Add(new TieNote(wall.Id, "ใช้เสาเอ็นร่วมกับผนังที่ต่อกัน", IsProblem: false));
                    continue;
                }
                all.Add(p);
            }
        }
        return all;
    }

    /// <summary>
    /// The distance is measured only in plan (XY) from the start points. Height is compared
    /// separately.
    /// </summary>
    private static double Distance(TiePlacement a, TiePlacement b)
    {
        var dx = a.StartX - b.StartX;
        var dy = a.StartY - b.StartY;
        return Math.Sqrt((dx * dx) + (dy * dy));
    }
}
