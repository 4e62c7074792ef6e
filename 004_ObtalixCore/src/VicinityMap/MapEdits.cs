/*
 * Each edit builds a new MapData through record copies, keeping the item order, and returns it in
 * place of the map it was given. Add, SetLandmark and NextName share one rule: Temple becomes
 * Place with Landmark.Temple. Automatic names are numbered separately for each base name by
 * scanning the existing items. Edits by id go through Update, and point edits then call
 * MapLabels.Follow so that the label moves with the item.
 */
using Obtalix.Core.Wiring;

namespace Obtalix.Core.VicinityMap;

/// <summary>
/// การแก้แผนผังแบบสร้างใหม่ — คงลำดับรายการไว้เดิม. "วัด" คือ สถานที่ + <see cref="Landmark.Temple"/>;
/// <c>Temple</c> ถูกเปลี่ยนเป็น สถานที่ เสมอ (+วัด).
/// </summary>
public static class MapEdits
{
    public static MapData Add(MapData map, MapKind kind, string name, IReadOnlyList<Pt> points, string id,
        Landmark? landmark = null)
    {
        // A map holds only one Project. Adding another moves the existing one's points, and the
        // given id, name and landmark are ignored.
        if (kind == MapKind.Project)
        {
            var existing = map.Items.FirstOrDefault(i => i.Kind == MapKind.Project);
            if (existing is not null)
            {
                // ที่ตั้งโครงการมีได้ที่เดียว — วาดซ้ำ = ย้ายของเดิม ไม่เพิ่มใหม่
                return Replace(map, existing with { Points = points.ToArray() });
            }
        }

        // The kind is folded before naming, so the new item's Kind is Place, never Temple.
        if (kind == MapKind.Temple)
        {
            landmark = Landmark.Temple;
            kind = MapKind.Place;
        }

        if (kind == MapKind.Place) landmark ??= Landmark.Residence;
        var item = new MapItem(id, kind, string.IsNullOrWhiteSpace(name) ? NextName(map, kind, landmark) : name.Trim(),
            points.ToArray(), MapDefaults.WidthMm(kind), Landmark: landmark);
        return map with { Items = [.. map.Items, item] };
    }

    /// <summary>เปลี่ยนประเภทสถานที่ — ชื่ออัตโนมัติเปลี่ยนตาม.</summary>
    public static MapData SetLandmark(MapData map, string id, Landmark landmark)
        => Update(map, id, i =>
        {
            var preset = Landmarks.Name(Landmarks.Of(i));
            // A name counts as generated when it is the old preset, a space and an integer, such
            // as "สถานที่ 3". Such a name is renumbered under the new landmark, while a typed name
            // is kept.
            var wasGenerated = i.Name.StartsWith(preset + " ", StringComparison.Ordinal)
                               && int.TryParse(i.Name.AsSpan(preset.Length + 1), out _);
            var changed = i with { Kind = MapKind.Place, Landmark = landmark };
            return wasGenerated ? changed with { Name = NextName(map, MapKind.Place, landmark) } : changed;
        });

    /// <summary>ชื่อถัดไป — แต่ละชื่อตั้งต้นนับเลขของตัวเอง เช่น "วัด 2" แยกจาก "สถานที่ 2".</summary>
    public static string NextName(MapData map, MapKind kind, Landmark? landmark = null)
    {
        if (kind == MapKind.Temple)
        {
            landmark = Landmark.Temple;
            kind = MapKind.Place;
        }

        var baseName = kind == MapKind.Place ? Landmarks.Name(landmark ?? Landmark.Residence) : MapDefaults.BaseName(kind);
        // A Project takes its base name without a number, since there is only one.
        if (kind == MapKind.Project) return baseName;
        var max = 0;
        // A Place scans every symbol except the Project, whatever its landmark, but only names
        // with its own prefix match. With "วัด 1" and "วัด 3" present, the result is "วัด 4", so
        // gaps are never reused.
        foreach (var i in map.Items.Where(i => kind == MapKind.Place ? i.IsSymbol && i.Kind != MapKind.Project : i.Kind == kind))
        {
            if (!i.Name.StartsWith(baseName + " ", StringComparison.Ordinal)) continue;
            // NumberStyles.None rejects signs and spaces, so "วัด -2" is not counted.
            if (int.TryParse(i.Name.AsSpan(baseName.Length + 1), System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var n))
                max = Math.Max(max, n);
        }

        return $"{baseName} {max + 1}";
    }

    public static MapData Move(MapData map, string id, double dx, double dy)
        => Update(map, id, i =>
        {
            var moved = i with { Points = i.Points.Select(p => new Pt(p.X + dx, p.Y + dy)).ToArray() };
            // ป้ายเลื่อนตามหมุด
            return MapLabels.Follow(moved);
        });

    public static MapData SetPoint(MapData map, string id, int index, Pt point)
        => Update(map, id, i =>
        {
            // Only the point at index changes, and an index out of range leaves every point as it
            // was.
            var moved = i with
            {
                Points = i.Points.Select((p, n) => n == index ? point : p).ToArray(),
            };
            return MapLabels.Follow(moved);
        });

    public static MapData Rename(MapData map, string id, string name)
        => Update(map, id, i => i with { Name = string.IsNullOrWhiteSpace(name) ? i.Name : name.Trim() });

    public static MapData SetWidth(MapData map, string id, double widthMm)
        => Update(map, id, i => i with { WidthMm = widthMm });

    public static MapData Remove(MapData map, string id)
        => map with { Items = [.. map.Items.Where(i => i.Id != id)] };

    /// <summary>แทนรายการที่มี Id ตรงกัน (สำหรับ "เอาคืน" การลบ).</summary>
    public static MapData Replace(MapData map, MapItem item)
        => map with { Items = [.. map.Items.Select(i => i.Id == item.Id ? item : i)] };

    /// <summary>
    /// Every item whose Id matches is changed. An unknown id returns a copy with no changes.
    /// </summary>
    private static MapData Update(MapData map, string id, Func<MapItem, MapItem> change)
        => map with { Items = [.. map.Items.Select(i => i.Id == id ? change(i) : i)] };
}
