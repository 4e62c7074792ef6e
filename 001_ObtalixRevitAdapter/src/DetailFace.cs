using Autodesk.Revit.DB;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// The face a detail view is drawn on: a section through a point, up and view direction given,
/// reaching over the whole area asked for; the sheet crops it afterwards.
/// </summary>
internal static class DetailFace
{
    /// <summary>A section at <paramref name="origin"/> with <paramref name="up"/> up, whose view
    /// direction (toward the viewer) is <paramref name="direction"/>, in the section type named
    /// <paramref name="viewType"/> when the file has it; named <paramref name="name"/> when that
    /// name is free.</summary>
    public static ViewSection NewSection(Document document, XYZ origin, XYZ up, XYZ direction,
        BoundingBoxXYZ area, string name, string? viewType)
    {
        XYZ u = up.Normalize(), z = direction.Normalize();
        var transform = Transform.Identity;
        transform.Origin = origin;
        transform.BasisX = u.CrossProduct(z);
        transform.BasisY = u;
        transform.BasisZ = z;
        // Half the area's diagonal, and never under 10 ft, reaches every part of the area from any
        // point inside it.
        double reach = Math.Max(10, area.Max.DistanceTo(area.Min) / 2);
        var box = new BoundingBoxXYZ
        {
            Transform = transform,
            Min = new XYZ(-reach, -reach, -reach),
            Max = new XYZ(reach, reach, reach),
        };
        var types = new FilteredElementCollector(document).OfClass(typeof(ViewFamilyType)).Cast<ViewFamilyType>()
            .Where(t => t.ViewFamily == ViewFamily.Section).ToList();
        var type = types.FirstOrDefault(t => t.Name == viewType) ?? types.FirstOrDefault()
            ?? throw new InvalidOperationException($"ไฟล์นี้ไม่มีชนิดวิว {ViewFamily.Section}");
        var view = ViewSection.CreateSection(document, type.Id, box);
        if (!new FilteredElementCollector(document).OfClass(typeof(View)).Cast<View>().Any(v => v.Name == name))
            view.Name = name;
        return view;
    }
}
