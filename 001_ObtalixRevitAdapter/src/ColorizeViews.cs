using Autodesk.Revit.DB;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

using Obtalix.Core.Colorizer;
using Obtalix.Core.Views;

namespace Obtalix.Revit.Adapter;

/// <summary>A view's colourable elements, their current overrides, the colouring stored on the view and the id of the
/// solid fill pattern.</summary>
public sealed record ColorizeView(
  string GlobalId,
  string Name,
  IReadOnlyList<ColorizeItem> Items,
  IReadOnlyDictionary<string, SurfaceOverride> Overrides,
  ColorizeRecord Record,
  long SolidPattern);

/// <summary>Reads a view's colouring into plain data — the model's categories and types, the stored entries, and the
/// solid fill pattern.</summary>
public static partial class RevitColorizeReader
{
  /// <summary>Why a view cannot be coloured, or null when it can.</summary>
  public static string? WhyNot(View? view)
  {
    if (view == null)
      return "เปิดวิวที่ต้องการลงสีก่อน แล้วสั่งใหม่";
    if (view.IsTemplate)
      return "วิวนี้เป็น View Template — เปิดวิวจริงแล้วสั่งใหม่";
    switch (view.ViewType)
    {
      // The guard applies to the whole case, so every listed view type must also allow graphic
      // overrides.
      case ViewType.FloorPlan or ViewType.CeilingPlan or ViewType.Elevation or ViewType.ThreeD or
     ViewType.EngineeringPlan or ViewType.AreaPlan or ViewType.Section or ViewType.Detail when view.AreGraphicsOverridesAllowed():
        return null;
    }
    return $"ลงสีในวิว \"{view.Name}\" ไม่ได้ — ใช้ได้กับแปลน รูปตัด รูปด้าน และ 3D";
  }

  public static IReadOnlyList<ColorizeViewChoice> Views(Document document, View current)
  {
    // The current view always comes first and is marked as current even when it is not a 3D view;
    // the loop below skips it so it is never listed twice.
    var list = new List<ColorizeViewChoice> {
      new(GlobalIds.Of(document, current), current.Name, true, current is View3D,
          ColorizeStorage.Read(current).Entries.Count)
    };
    foreach (var view in new FilteredElementCollector(document).OfClass(typeof(View3D)).Cast<View3D>())
      if (view.Id != current.Id && !view.IsTemplate && view.AreGraphicsOverridesAllowed())
        list.Add(new ColorizeViewChoice(GlobalIds.Of(document, view), view.Name, false, true,
                                        ColorizeStorage.Read(view).Entries.Count));
    return list;
  }

  public static ColorizeView Read(Document document, View view, ICollection<ElementId> selected)
  {
    // Holds raw element id values, so the selected flag on each item is a set lookup rather than a
    // scan of the selection.
    var selectedIds = selected.Select(id => id.Value).ToHashSet();
    var kind = new Dictionary<long, Dictionary<string, string>>();
    var items = new List<ColorizeItem>();
    var overrides = new Dictionary<string, SurfaceOverride>(StringComparer.Ordinal);
    foreach (var element in new FilteredElementCollector(document, view.Id).WhereElementIsNotElementType())
    {
      if (!Colourable(element))
        continue;
      string id;
      // An element whose global id cannot be made is left out of both the items and the overrides.
      try
      {
        id = GlobalIds.Of(document, element);
      }
      catch (ApplicationException) { continue; }

      var type = element.GetTypeId();
      // Type values are read once per type id and shared by its instances; each element then works
      // on its own copy so instance values never leak into the cache.
      if (!kind.TryGetValue(type.Value, out var values))
        kind[type.Value] = values = TypeValues(document.GetElement(type));
      var values2 = new Dictionary<string, string>(values, StringComparer.Ordinal);
      InstanceValues(document, element, values2);

      var category = element.Category!;
      items.Add(new ColorizeItem(id, category.BuiltInCategory.ToString(), category.Name, values2, selectedIds.Contains(element.Id.Value)));
      // Keyed by global id, so a later element with the same id replaces the earlier snapshot.
      overrides[id] = Snapshot(view.GetElementOverrides(element.Id));
    }

    var record = ColorizeStorage.Read(view);
    // Stored entries on elements the view no longer draws still need their current overrides, so they are looked up
    // in the whole model.
    var gone = record.Entries.Select(e => e.ElementGlobalId).Where(id => !overrides.ContainsKey(id)).ToHashSet(StringComparer.Ordinal);
    // Only when something went: a view whose records all stand still costs nothing.
    if (gone.Count > 0)
      foreach (var element in new FilteredElementCollector(document).WhereElementIsNotElementType())
      {
        if (!Colourable(element)) continue;
        // As in the first pass, an element whose id cannot be made is skipped.
        string id;
        try
        {
          id = GlobalIds.Of(document, element);
        }
        catch (ApplicationException) { continue; }
        // Remove both tests membership and shrinks the set, so each orphan is matched once and the
        // count drives the early stop.
        if (!gone.Remove(id)) continue;
        overrides[id] = Snapshot(view.GetElementOverrides(element.Id));
        if (gone.Count == 0) break; // every orphan found — the rest of the model is left alone
      }

    return new ColorizeView(GlobalIds.Of(document, view), view.Name, items, overrides, record, SolidPattern(document));
  }

  // Model categories that are never coloured.
  private static readonly HashSet<BuiltInCategory> Left = new() {
    BuiltInCategory.OST_Lines, BuiltInCategory.OST_SketchLines, BuiltInCategory.OST_Cameras,
    BuiltInCategory.OST_RvtLinks, BuiltInCategory.OST_IOSModelGroups, BuiltInCategory.OST_Viewers,
  };

  private static readonly HashSet<string> BasicNames =
    ColorizeFields.Basic.Select(b => b.Item2).Concat(new[] { "Type", "Family Name" })
                  .ToHashSet(StringComparer.OrdinalIgnoreCase);

  private static bool Colourable(Element element)
  {
    var category = element.Category;
    // Only top-level model categories qualify, so subcategories and annotation elements are never
    // coloured.
    return category != null && category.CategoryType == CategoryType.Model && category.Parent == null &&
           !Left.Contains(category.BuiltInCategory);
  }

  // A type's own parameter values, plus its family, type name, type mark and assembly code.
  private static Dictionary<string, string> TypeValues(Element? type)
  {
    var values = new Dictionary<string, string>(StringComparer.Ordinal);
    if (type == null)
      return values;
    foreach (Parameter parameter in type.Parameters)
      Add(values, parameter);
    var family = type is ElementType eType ? eType.FamilyName : string.Empty;
    values["Family"] = family;
    values["Type"] = type.Name;
    // With no family name the combined key falls back to the type name alone, e.g. "Wall 200"
    // rather than ": Wall 200".
    values["FamilyType"] = family.Length == 0 ? type.Name : $"{family}: {type.Name}";
    if (TypeParameters.TypeMark(type) is { } mark)
      values["TypeMark"] = mark.AsString() ?? string.Empty;
    if (type.get_Parameter(BuiltInParameter.UNIFORMAT_CODE) is { } assembly)
      values["AssemblyCode"] = assembly.AsString() ?? string.Empty;
    return values;
  }

  // The element's own parameter values over its type's, plus its level, mark and comments.
  private static void InstanceValues(Document document, Element element, Dictionary<string, string> values)
  {
    foreach (Parameter parameter in element.Parameters)
      Add(values, parameter);
    values["Level"] = document.GetElement(element.LevelId)?.Name ?? string.Empty;
    values["Mark"] = element.get_Parameter(BuiltInParameter.ALL_MODEL_MARK)?.AsString() ?? string.Empty;
    values["Comments"] = element.get_Parameter(BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS)?.AsString() ?? string.Empty;
  }

  private static void Add(Dictionary<string, string> values, Parameter parameter)
  {
    var name = parameter.Definition?.Name;
    // Names already carried as basic fields, blank names and parameters that hold no storage are
    // dropped, matched without regard to case.
    if (string.IsNullOrWhiteSpace(name) || BasicNames.Contains(name) || parameter.StorageType == StorageType.None)
      return;
    string? text;
    // Formatted text comes first, falling back to the raw string; a parameter with no value is
    // stored as empty text, and one that throws is skipped entirely.
    try { text = parameter.HasValue ? parameter.AsValueString() ?? parameter.AsString() : null; }
    catch (ApplicationException) { return; }
    // The "p:" prefix keeps parameter names from clashing with the fixed keys such as "Family" or
    // "TypeMark".
    values["p:" + name] = text ?? string.Empty;
  }

  internal static SurfaceOverride Snapshot(OverrideGraphicSettings settings) =>
    new(ColourOf(settings.SurfaceForegroundPatternColor), settings.SurfaceForegroundPatternId.Value,
        settings.IsSurfaceForegroundPatternVisible,
        ColourOf(settings.CutForegroundPatternColor), settings.CutForegroundPatternId.Value,
        settings.IsCutForegroundPatternVisible);

  /// <summary>
  /// An invalid colour means no override, shown as null rather than black.
  /// </summary>
  private static Rgb? ColourOf(Color colour) => colour.IsValid ? new Rgb(colour.Red, colour.Green, colour.Blue) : null;

  // The first solid drafting fill pattern, or -1 when the model has none.
  private static long SolidPattern(Document document) =>
    new FilteredElementCollector(document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
      .FirstOrDefault(pattern => pattern.GetFillPattern() is { IsSolidFill: true, Target: FillPatternTarget.Drafting })
      ?.Id.Value ?? -1L;
}
