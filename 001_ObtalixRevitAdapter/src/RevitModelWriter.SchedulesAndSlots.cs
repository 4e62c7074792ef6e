/*
 * Looks up or creates the Revit elements behind footing sheets: filled region types, per-partition
 * rebar cut-list schedules and titled viewport types. It also works out sheet slot layouts, paper
 * sizes and how parts placed on sheets fit their viewports. CutList finds its schedule by the
 * purpose and source key stored through ManagedElementStorage and creates and tags one only when
 * none matches. Both found and new schedules pass through Grouped. TitledViewport depends on
 * ViewTitleSymbol, which may load the title family and records load failures in SheetNotes.
 * FootingSheetSet, PartsOn and Measure find sheets and viewports by the partition prefix of their
 * stored source keys.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Dimensions;
using Obtalix.Core.Drafting;
using Obtalix.Core.Rebar;

namespace Obtalix.Revit.Adapter;

public sealed partial class RevitModelWriter : IModelWriter
{
  /// <summary>A filled region type by name — made from the first type with a drafting pattern whose name holds one of the words, or a plain layer fill when none does.</summary>
  private ElementId Fill(string name, params string[] words)
  {
    var regionTypes = new FilteredElementCollector(_document).OfClass(typeof(FilledRegionType)).Cast<FilledRegionType>().ToList();
    // A type that already has the requested name wins before any pattern search, so later calls
    // reuse the duplicate made on the first call instead of making another.
    var exact = regionTypes.FirstOrDefault(t => t.Name == name);
    if (exact != null)
      return exact.Id;

    // Only drafting-target, non-solid patterns count, and the first whose name contains any of
    // words, ignoring case, is taken; with an empty words array no pattern matches.
    var pattern = new FilteredElementCollector(_document).OfClass(typeof(FillPatternElement)).Cast<FillPatternElement>()
      .Where(p => p.GetFillPattern().Target == FillPatternTarget.Drafting && !p.GetFillPattern().IsSolidFill)
      .FirstOrDefault(p => words.Any(w => p.Name.Contains(w, StringComparison.OrdinalIgnoreCase)));
    if (pattern == null)
      return LayerFillOf(new LayerFill(name, 225, 225, 225));

    // Duplicates the first existing region type, so at least one must exist; First throws
    // InvalidOperationException on a document with none.
    var filled = (FilledRegionType)regionTypes.First().Duplicate(name);
    filled.ForegroundPatternId = pattern.Id;
    filled.ForegroundPatternColor = new Color(110, 110, 110);
    // With no background pattern, only the grey foreground hatch draws.
    filled.BackgroundPatternId = ElementId.InvalidElementId;

    return filled.Id;
  }

  /// <summary>The cut list — one schedule per footing partition, grouped by partition and bar type, totalled in metres and kilograms.</summary>
  private ViewSchedule CutList(string partition, string purpose = "footing-sheet-part", string name = null)
  {
    // Source key in "partition|part" form, e.g. partition "F1" gives "F1|CutList", the same form
    // PartsOn parses back into a part.
    string key = $"{partition}|{FrSheetPart.CutList}";
    // Both purpose and source must match, so a schedule with the same key but another purpose is
    // not reused.
    var schedule = new FilteredElementCollector(_document).OfClass(typeof(ViewSchedule)).Cast<ViewSchedule>()
      .FirstOrDefault(s => ManagedElementStorage.Read(s)?.Purpose == purpose && ManagedElementStorage.Read(s)?.Source == key);
    if (schedule != null)
      return Grouped(schedule);

    schedule = ViewSchedule.CreateSchedule(_document, new ElementId(BuiltInCategory.OST_Rebar));
    // Tagging straight after creation is what lets the lookup above find this schedule on the next
    // call rather than creating a second one.
    ManagedElementStorage.Write(schedule,
      new ManagedElementRecord(KhElementIds.New(), schedule.UniqueId, purpose, null, key, null));
    schedule.Name = name ?? FrSheet.ViewName(partition, FrSheetPart.CutList);

    var definition = schedule.Definition;
    var available = definition.GetSchedulableFields();
    // Returns null when no schedulable field matches, so a parameter the document lacks just drops
    // its column. Totals replaces Standard for summed columns, and metre columns get three
    // decimals through the 0.001 accuracy.
    ScheduleField Field(Func<SchedulableField, bool> match, string heading, double width, bool total, bool metres)
    {
      var source = available.FirstOrDefault(match);
      if (source == null)
        return null;
      var field = definition.AddField(source);
      field.ColumnHeading = heading;
      field.GridColumnWidth = width;
      field.DisplayType = ScheduleFieldDisplayType.Standard;
      if (total) field.DisplayType = ScheduleFieldDisplayType.Totals;
      if (metres)
      {
        var format = field.GetFormatOptions();
        format.UseDefault = false;
        format.SetUnitTypeId(UnitTypeId.Meters);
        format.Accuracy = 0.001;
        field.SetFormatOptions(format);
      }
      return field;
    }
    bool IsName(SchedulableField s) => IsParameter(s, BuiltInParameter.ELEM_TYPE_PARAM);
    bool IsBendDetail(SchedulableField s) => s.ParameterId == new ElementId(BuiltInParameter.REBAR_SHAPE);
    bool IsQuantity(SchedulableField s) => IsParameter(s, BuiltInParameter.REBAR_ELEM_QUANTITY_OF_BARS);
    bool IsBarLength(SchedulableField s) => IsParameter(s, BuiltInParameter.REBAR_ELEM_LENGTH);
    bool IsTotalLength(SchedulableField s) => IsParameter(s, BuiltInParameter.REBAR_ELEM_TOTAL_LENGTH);

    // The partition field is kept because the filter and the first grouping below need its
    // FieldId.
    var partitionField = Field(s => IsParameter(s, BuiltInParameter.NUMBER_PARTITION_PARAM), "Partition", 20, total: false, false);
    Field(IsName, "Type", 24, total: false, false);
    Field(IsBendDetail, "Bending Detail", 28, total: false, false);
    Field(IsQuantity, "Quantity", 17, total: true, false);
    Field(IsBarLength, "Bar Length (m.)", 18, total: false, true);
    Field(IsTotalLength, "Total Length (m.)", 19, total: true, true);
    Field(IsTotalWeight, "Total Weight (kg.)", 19, total: true, false);
    // When the partition field is missing, no filter is added, so the schedule is not narrowed to
    // this partition.
    if (partitionField != null)
    {
      partitionField.IsHidden = true;
      // The hidden column still drives an Equal filter on the partition string and becomes the
      // first sort/group field, ahead of those Grouped adds.
      definition.AddFilter(new ScheduleFilter(partitionField.FieldId, ScheduleFilterType.Equal, partition));
      definition.AddSortGroupField(new ScheduleSortGroupField(partitionField.FieldId));
    }
    // The grand total row, titled TOTAL, sums the columns set to Totals.
    definition.ShowGrandTotal = true;
    definition.ShowGrandTotalTitle = true;
    definition.GrandTotalTitle = "TOTAL";

    return Grouped(schedule);
  }

  /// <summary>Groups a rebar schedule by type, diameter and bar length, keeps the diameter as a hidden sort field when it is not shown, and turns itemizing off.</summary>
  private ViewSchedule Grouped(ViewSchedule schedule)
  {
    var definition = schedule.Definition;
    // Snapshot of the current fields, taken before any are added here.
    var fields = Enumerable.Range(0, definition.GetFieldCount()).Select(definition.GetField).ToList();
    // Sort/group ids already present, so a second call on the same schedule adds no duplicates.
    var grouped = definition.GetSortGroupFields().Select(f => f.FieldId).ToHashSet();
    // Type, diameter and bar length are each added once, after any existing sort fields. In
    // CutList, partition therefore still sorts first.
    foreach (var field in fields.Where(f => IsParameter(f, BuiltInParameter.ELEM_TYPE_PARAM) || IsParameter(f, BuiltInParameter.REBAR_BAR_DIAMETER) || IsParameter(f, BuiltInParameter.REBAR_ELEM_LENGTH)))
      if (!grouped.Contains(field.FieldId))
        definition.AddSortGroupField(new ScheduleSortGroupField(field.FieldId));
    // The hidden diameter field is added only when diameter is not already a column and the
    // document offers it as a schedulable field.
    if (fields.FirstOrDefault(f => IsParameter(f, BuiltInParameter.REBAR_BAR_DIAMETER)) is null
      && definition.GetSchedulableFields().FirstOrDefault(s => s.ParameterId == new ElementId(BuiltInParameter.REBAR_BAR_DIAMETER)) is { } diameter)
    {
      var added = definition.AddField(diameter);
      added.IsHidden = true;
      definition.AddSortGroupField(new ScheduleSortGroupField(added.FieldId));
    }
    // With itemizing off, rows that share every sort/group value collapse into one row, and Totals
    // columns sum within it.
    definition.IsItemized = false;
    return schedule;
  }

  /// <summary>The viewport type of the same family named for the view title, made when missing, with the title symbol set, the title shown and the extension line hidden.</summary>
  private ElementId TitledViewport(Viewport vp)
  {
    // Returns null when the viewport's type is not an ElementType.
    if (_document.GetElement(vp.GetTypeId()) is not ElementType own)
      return null;

    // Matching the family name as well keeps the duplicate in the viewport's own family.
    var titled = new FilteredElementCollector(_document).OfClass(typeof(ElementType)).Cast<ElementType>()
      .FirstOrDefault(t => t.Name == ViewTitleFamily && t.FamilyName == own.FamilyName);
    if (titled == null)
      titled = own.Duplicate(ViewTitleFamily);

    // May be null when the family cannot be loaded; the title parameter is then left as it is.
    var symbol = ViewTitleSymbol();
    if (symbol != null)
    {
      var title = TitleParameter(titled);
      // Sets the parameter only when it differs, so reruns make no change.
      if (title != null && title.AsElementId() != symbol)
        title.Set(symbol);
    }

    var showTitle = titled.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_LABEL);
    // Missing or read-only parameters are skipped; 1 shows the title and 0 hides the extension
    // line.
    if (showTitle != null && !showTitle.IsReadOnly)
      showTitle.Set(1);
    var extensionLine = titled.get_Parameter(BuiltInParameter.VIEWPORT_ATTR_SHOW_EXTENSION_LINE);
    if (extensionLine != null && !extensionLine.IsReadOnly)
      extensionLine.Set(0);

    return titled.Id;
  }

  /// <summary>The viewport type's writable title symbol parameter, under its English or Thai name.</summary>
  private static Parameter TitleParameter(ElementType viewportType) =>
    viewportType.Parameters.Cast<Parameter>()
      .FirstOrDefault(p => !p.IsReadOnly && p.StorageType == StorageType.ElementId && (p.Definition.Name == "Title" || p.Definition.Name == "ชื่อเรื่อง"));

  /// <summary>The first type of the view title family in the document, or null.</summary>
  private FamilySymbol? FindViewTitleSymbol() =>
    new FilteredElementCollector(_document).OfClass(typeof(FamilySymbol)).Cast<FamilySymbol>()
      .FirstOrDefault(s => s.FamilyName == ViewTitleFamily);

  /// <summary>The view title symbol, loading its family first when the document lacks it.</summary>
  private ElementId ViewTitleSymbol()
  {
    var symbol = FindViewTitleSymbol();
    if (symbol != null)
      return symbol.Id;

    try
    {
      // Only InvalidOperationException is caught, and its message goes to SheetNotes; other
      // exceptions propagate. The second lookup then returns null if the family is still absent.
      LoadAddinFamily(ViewTitleFamily);
    }
    catch (InvalidOperationException e)
    {
      SheetNotes.Add(e.Message);
    }
    return FindViewTitleSymbol()?.Id;
  }

  /// <summary>The sheet's slots — from the kept layouts, else from the footing sheet's paper, else from the given paper.</summary>
  private IReadOnlyDictionary<FrSheetPart, FrSlot> SheetSlots(string partition, FrPaper paper)
  {
    // Kept layouts take precedence over any sheet geometry.
    var layouts = _footingSet;
    if (layouts != null)
      return FrSheet.FromLayouts(layouts);

    var sheet = FootingSheetOf(partition);
    if (sheet != null)
    {
      // Paper gives sizes in internal feet, converted to millimetres below.
      var (_, _, width, height) = Paper(sheet);
      if (width > 0)
      {
        double widthMm = Units.ToMillimetres(width);
        double heightMm = Units.ToMillimetres(height);
        // A non-blank sheet passes 15% of its width as the third argument, e.g. 841 mm wide gives
        // 126.15; blank paper passes 0.
        return FrSheet.Layout(widthMm, heightMm, IsBlankPaper(sheet) ? 0 : widthMm * 0.15);
      }
    }
    // Reached when no footing sheet exists or its width is not positive.
    return FrSheet.Layout(paper.WidthMm, paper.HeightMm, 0);
  }

  /// <summary>The paper's origin and size — from the title block when it has them, else from the sheet's outline.</summary>
  private (double X, double Y, double Width, double Height) Paper(ViewSheet sheet)
  {
    // The title block is used only when width and height are both positive and it has a point
    // location; otherwise the sheet outline's U/V bounds are used.
    if (new FilteredElementCollector(_document, sheet.Id).OfCategory(BuiltInCategory.OST_TitleBlocks).WhereElementIsNotElementType().FirstElement() is FamilyInstance titleBlock
      && titleBlock.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() is double width && width > 0
      && titleBlock.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() is double height && height > 0
      && titleBlock.Location is LocationPoint location)
      return (location.Point.X, location.Point.Y, width, height);

    var outline = sheet.Outline;
    return (outline.Min.U, outline.Min.V, outline.Max.U - outline.Min.U, outline.Max.V - outline.Min.V);
  }

  /// <summary>
  /// Each slot is replaced by FdFit.Usable of it, keeping the same part keys.
  /// </summary>
  public IReadOnlyDictionary<FrSheetPart, FrSlot> Rooms(string partition, FrPaper paper) =>
    SheetSlots(partition, paper).ToDictionary(s => s.Key, s => FdFit.Usable(s.Value));

  /// <summary>The partition's footing sheets, by sheet number, with their stored state.</summary>
  public IReadOnlyList<(int Index, ViewSheet Sheet, FdSheetState State)> FootingSheetSet(string partition) =>
    new FilteredElementCollector(_document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
      .Select(v => (Sheet: v, Record: ManagedElementStorage.Read(v)))
      .Where(x => x.Record != null && x.Record.Purpose == "footing-sheet-part" && x.Record.Source is { } source
        && FrSheet.SheetOfKey(source)?.Item1 == partition)
      .Select(x => (FrSheet.SheetOfKey(x.Record.Source).Value.Item2, x.Sheet, FdSheetState.Parse(x.Record.Detail)))
      .OrderBy(x => x.Item1)
      .ToList();

  /// <summary>The partition's parts placed on the sheet or on any of its footing sheets, with their views and viewports.</summary>
  private IReadOnlyList<(FrSheetPart Part, View View, Viewport Viewport)> PartsOn(ViewSheet sheet, string partition) =>
    new FilteredElementCollector(_document).OfClass(typeof(Viewport)).Cast<Viewport>()
      .Where(v => v.SheetId == sheet.Id || FootingSheetSet(partition).Any(s => s.Item2.Id == v.SheetId))
      .Select(vp => (Viewport: vp, View: _document.GetElement(vp.ViewId) as View))
      .Select(x => (x.Viewport, x.View, Source: x.View == null ? null : ManagedElementStorage.Read(x.View)?.Source))
      .Where(x => x.View != null && x.Source is { } source && source.StartsWith(partition + "|", StringComparison.Ordinal)
        && Enum.TryParse<FrSheetPart>(source.Substring(partition.Length + 1), out _))
      .Select(x => (Enum.Parse<FrSheetPart>(x.Source.Substring(partition.Length + 1)), x.View, x.Viewport))
      .ToList();

  /// <summary>
  /// ToDictionary throws ArgumentException if one part appears in more than one viewport on the
  /// sheet or its footing sheets. PartsOn re-reads FootingSheetSet for each viewport it checks.
  /// </summary>
  public IReadOnlyDictionary<FrSheetPart, int> ScalesOn(ViewSheet sheet, string partition) =>
    PartsOn(sheet, partition).ToDictionary(p => p.Part, p => p.View.Scale);

  /// <summary>Each part's model extent and the spare room its viewport box leaves, in millimetres.</summary>
  public IReadOnlyDictionary<FrSheetPart, FdExtent> Measure(ViewSheet sheet, string partition)
  {
    var extents = new Dictionary<FrSheetPart, FdExtent>();
    // Regenerates first so viewport box outlines reflect recent edits.
    _document.Regenerate();
    foreach (var (part, view, viewport) in PartsOn(sheet, partition))
    {
      var box = viewport.GetBoxOutline();
      double boxWidth = Units.ToMillimetres(box.MaximumPoint.X - box.MinimumPoint.X);
      double boxHeight = Units.ToMillimetres(box.MaximumPoint.Y - box.MinimumPoint.Y);
      var crop = view.CropBox;
      double cropWidth = Units.ToMillimetres(crop.Max.X - crop.Min.X);
      double cropHeight = Units.ToMillimetres(crop.Max.Y - crop.Min.Y);
      // Crop size is in model millimetres, and dividing by scale gives its paper size. If cropping
      // is off, or the crop exceeds the box by more than 0.5 mm on paper, the extent becomes the
      // box times scale. For example, a 5000 mm crop at 1:50 is 100 mm on paper; against a 95 mm
      // box it becomes 4750 mm.
      if (!view.CropBoxActive || cropWidth / view.Scale > boxWidth + 0.5 || cropHeight / view.Scale > boxHeight + 0.5)
      {
        cropWidth = boxWidth * view.Scale;
        cropHeight = boxHeight * view.Scale;
      }
      // Spare room is box minus crop on paper, e.g. a 4000 mm crop at 1:50 is 80 mm, so a 95 mm
      // box leaves 15 mm; after the fallback above it is 0.
      extents[part] = new FdExtent(cropWidth, cropHeight, boxWidth - cropWidth / view.Scale, boxHeight - cropHeight / view.Scale);
    }
    // A part seen twice keeps the values from its last viewport, since the indexer overwrites.
    return extents;
  }
}
