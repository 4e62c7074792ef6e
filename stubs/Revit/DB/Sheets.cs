// Stand-in for Revit (the host), which can't be had here: sheets, the views and schedules placed
// on them, schedules' definitions, print settings and exports. Rendering a sheet is Revit's work:
// exports and prints write a blank page or picture of the sheet's size, so callers find their file.
using System.Collections;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Autodesk.Revit.DB;

public partial class ViewSheet : View
{
    private readonly List<ElementId> _additionalRevisions = new();

    public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
    {
        var sheet = document.AddOf(new ViewSheet { ViewType = ViewType.DrawingSheet, Scale = 1 }, BuiltInCategory.OST_Sheets);
        int n = 1;
        while (document.Elements.OfType<ViewSheet>().Any(s => s.SheetNumber == "A" + n)) n++;
        sheet.SheetNumber = "A" + n;
        sheet.Name = "Unnamed";
        if (titleBlockTypeId != ElementId.InvalidElementId)
        {
            if (document.GetElement(titleBlockTypeId) is not FamilySymbol titleBlock)
                throw new Autodesk.Revit.Exceptions.ArgumentException("titleBlockTypeId is not a title block type.");
            if (!titleBlock.IsActive) titleBlock.Activate();
            FamilyInstance.Place(document, titleBlock, new LocationPoint(XYZ.Zero), null, sheet, Structure.StructuralType.NonStructural);
        }
        return sheet;
    }

    public string SheetNumber { get; set; } = string.Empty;
    public bool IsPlaceholder { get; internal set; }

    // A sheet shows only what is placed on it.
    internal override bool Shows(Element element) => element.OwnerViewId == Id && IsShownHere(element);

    // The title block's sheet, from its insertion point and its width and height.
    public override BoundingBoxUV Outline
    {
        get
        {
            var block = Document.Elements.OfType<FamilyInstance>().FirstOrDefault(f => f.OwnerViewId == Id && f.Category?.BuiltInCategory == BuiltInCategory.OST_TitleBlocks);
            if (block?.Location is not LocationPoint at) return new BoundingBoxUV(0, 0, 0, 0);
            var w = block.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
            var h = block.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
            if (w <= 0 || h <= 0)
            {
                w = block.Symbol.get_Parameter(BuiltInParameter.SHEET_WIDTH)?.AsDouble() ?? 0;
                h = block.Symbol.get_Parameter(BuiltInParameter.SHEET_HEIGHT)?.AsDouble() ?? 0;
            }
            return new BoundingBoxUV(at.Point.X, at.Point.Y, at.Point.X + w, at.Point.Y + h);
        }
    }

    public ISet<ElementId> GetAllPlacedViews() =>
        Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.ViewId).ToHashSet();
    public ICollection<ElementId> GetAllViewports() =>
        Document.Elements.OfType<Viewport>().Where(v => v.SheetId == Id).Select(v => v.Id).ToList();

    public IList<ElementId> GetAdditionalRevisionIds() => _additionalRevisions.ToList();
    public void SetAdditionalRevisionIds(ICollection<ElementId> projectRevisionIds)
    {
        var old = _additionalRevisions.ToList();
        _additionalRevisions.Clear();
        _additionalRevisions.AddRange(projectRevisionIds);
        Document.Changed(() => { _additionalRevisions.Clear(); _additionalRevisions.AddRange(old); });
    }
    public IList<ElementId> GetAllRevisionIds() =>
        GetAllRevisionCloudIds().Select(Document.GetElement).OfType<RevisionCloud>().Select(c => c.RevisionId)
            .Concat(_additionalRevisions).Distinct().OrderBy(id => (Document.GetElement(id) as Revision)?.SequenceNumber ?? 0).ToList();
    public ElementId GetCurrentRevision() => GetAllRevisionIds().LastOrDefault() ?? ElementId.InvalidElementId;
    public string GetRevisionNumberOnSheet(ElementId revisionId) => (Document.GetElement(revisionId) as Revision)?.RevisionNumber ?? string.Empty;

    // Clouds on the sheet and on the views placed on it.
    public IList<ElementId> GetAllRevisionCloudIds()
    {
        var views = GetAllPlacedViews().Append(Id).ToHashSet();
        return Document.Elements.OfType<RevisionCloud>().Where(c => views.Contains(c.OwnerViewId)).Select(c => c.Id).ToList();
    }
}

// A view placed on a sheet: its box on the sheet is the view's paper extent around the box centre.
public partial class Viewport : Element
{
    private XYZ _centre = XYZ.Zero;

    public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId) =>
        document.GetElement(viewSheetId) is ViewSheet && document.GetElement(viewId) is View view
        && view is not ViewSheet and not ViewSchedule && !view.IsTemplate
        && (view.ViewType == ViewType.Legend || !document.Elements.OfType<Viewport>().Any(v => v.ViewId == viewId));

    public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
    {
        if (!CanAddViewToSheet(document, viewSheetId, viewId))
            throw new Autodesk.Revit.Exceptions.ArgumentException("The view can't be added to this sheet.");
        var viewport = document.AddIn(new Viewport { SheetId = viewSheetId, ViewId = viewId, _centre = point },
            (View)document.GetElement(viewSheetId)!, BuiltInCategory.OST_Viewports);
        return viewport;
    }

    public ElementId SheetId { get; private set; } = ElementId.InvalidElementId;
    public ElementId ViewId { get; private set; } = ElementId.InvalidElementId;
    public XYZ LabelOffset { get; set; } = XYZ.Zero;
    public XYZ GetBoxCenter() => _centre;
    public void SetBoxCenter(XYZ point) { var old = _centre; _centre = point; Document.Changed(() => _centre = old); }

    public Outline GetBoxOutline()
    {
        var paper = ((View)Document.GetElement(ViewId)!).PaperOutline();
        var half = paper.MaximumPoint.Subtract(paper.MinimumPoint).Multiply(0.5);
        return new Outline(_centre.Subtract(half), _centre.Add(half));
    }

    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || ViewId == id || SheetId == id;
    internal override IEnumerable<XYZ> ExtentPoints() { var o = GetBoxOutline(); return [o.MinimumPoint, o.MaximumPoint]; }
}

public partial class ScheduleSheetInstance : Element
{
    public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
    {
        if (document.GetElement(scheduleId) is not ViewSchedule)
            throw new Autodesk.Revit.Exceptions.ArgumentException("scheduleId is not a schedule.");
        return document.AddIn(new ScheduleSheetInstance { ScheduleId = scheduleId, Point = origin, Name = document.GetElement(scheduleId)!.Name },
            document.ViewOf(viewSheetId), BuiltInCategory.OST_ScheduleGraphics);
    }
    public ElementId ScheduleId { get; private set; } = ElementId.InvalidElementId;
    public XYZ Point { get; set; } = XYZ.Zero;
    public bool IsTitleblockRevisionSchedule { get; internal set; }
    internal override bool DependsOn(ElementId id) => base.DependsOn(id) || ScheduleId == id;
    internal override IEnumerable<XYZ> ExtentPoints() => [Point];
}

public partial class ViewSchedule : TableView
{
    public static ViewSchedule CreateSchedule(Document document, ElementId categoryId)
    {
        var schedule = document.Add(new ViewSchedule { ViewType = ViewType.Schedule });
        schedule.Definition = new ScheduleDefinition(document, categoryId);
        schedule.Name = View.UniqueName(document, (Category.GetCategory(document, categoryId)?.Name ?? "Multi-Category") + " Schedule");
        return schedule;
    }
    public ScheduleDefinition Definition { get; private set; } = null!;
    public bool IsTitleblockRevisionSchedule { get; internal set; }
    public ElementId TitleTextTypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId HeaderTextTypeId { get; set; } = ElementId.InvalidElementId;
    public ElementId BodyTextTypeId { get; set; } = ElementId.InvalidElementId;
    internal override bool Shows(Element element) => false;
}

public partial class ScheduleDefinition
{
    private readonly Document _document;
    private readonly List<ScheduleField> _fields = new();
    private readonly List<ScheduleSortGroupField> _sort = new();
    private readonly List<ScheduleFilter> _filters = new();
    internal ScheduleDefinition(Document document, ElementId categoryId) { _document = document; CategoryId = categoryId; }

    public ElementId CategoryId { get; }
    public bool ShowTitle { get; set; } = true;
    public bool ShowHeaders { get; set; } = true;
    public bool ShowGridLines { get; set; } = true;
    public bool ShowGrandTotal { get; set; }
    public bool ShowGrandTotalTitle { get; set; }
    public string GrandTotalTitle { get; set; } = "Grand total";
    public bool IsItemized { get; set; } = true;
    public bool IsKeySchedule { get; internal set; }

    // The parameters the category's elements carry, and those bound to the category.
    public IList<SchedulableField> GetSchedulableFields()
    {
        // The fields come only from parameters on elements that already exist, so a category with
        // no elements gives just the type field. Revit lists a category's schedulable fields
        // whether or not any element of it exists.
        var elements = _document.Elements.Where(e => e.Category?.Id == CategoryId).ToList();
        var ids = elements.SelectMany(e => e.Parameters.Cast<Parameter>()).Select(p => p.Id)
            .Append(new ElementId(BuiltInParameter.ELEM_TYPE_PARAM)).Distinct().ToList();
        return ids.Select(id => new SchedulableField(id)).ToList();
    }
    public ScheduleField AddField(SchedulableField schedulableField)
    {
        var field = new ScheduleField(new ScheduleFieldId(_fields.Count), schedulableField.ParameterId);
        _fields.Add(field);
        return field;
    }
    public int GetFieldCount() => _fields.Count;
    public ScheduleField GetField(int index) => _fields[index];
    public void AddSortGroupField(ScheduleSortGroupField sortGroupField) => _sort.Add(sortGroupField);
    public IList<ScheduleSortGroupField> GetSortGroupFields() => _sort.ToList();
    public void ClearSortGroupFields() => _sort.Clear();
    public void AddFilter(ScheduleFilter filter) => _filters.Add(filter);
    public IList<ScheduleFilter> GetFilters() => _filters.ToList();
}

public partial class SchedulableField
{
    internal SchedulableField(ElementId parameterId) => ParameterId = parameterId;
    public ElementId ParameterId { get; }
}

public partial class ScheduleFieldId(int integerValue) : IEquatable<ScheduleFieldId>
{
    internal int IntegerValue { get; } = integerValue;
    public bool Equals(ScheduleFieldId? other) => other is not null && other.IntegerValue == IntegerValue;
    public override bool Equals(object? obj) => obj is ScheduleFieldId f && Equals(f);
    public override int GetHashCode() => IntegerValue;
}

public partial class ScheduleField
{
    private FormatOptions _format = new(UnitTypeId.Millimeters) { UseDefault = true };
    internal ScheduleField(ScheduleFieldId fieldId, ElementId parameterId) { FieldId = fieldId; ParameterId = parameterId; }
    public ScheduleFieldId FieldId { get; }
    public ElementId ParameterId { get; }
    public string GetName() => ColumnHeading.Length > 0 ? ColumnHeading : ParameterId.Value < 0 ? ((BuiltInParameter)(int)ParameterId.Value).ToString() : ParameterId.ToString();
    public string ColumnHeading { get; set; } = string.Empty;
    public double GridColumnWidth { get; set; }
    public bool IsHidden { get; set; }
    public ScheduleFieldDisplayType DisplayType { get; set; } = ScheduleFieldDisplayType.Standard;
    public ScheduleHorizontalAlignment HorizontalAlignment { get; set; } = ScheduleHorizontalAlignment.Left;
    public FormatOptions GetFormatOptions() => new(_format.UnitTypeId) { Accuracy = _format.Accuracy, UseDefault = _format.UseDefault };
    public void SetFormatOptions(FormatOptions formatOptions) => _format = formatOptions;
}

public partial class FormatOptions
{
    public void SetUnitTypeId(ForgeTypeId unitTypeId) => UnitTypeId = unitTypeId;
}

public partial class ScheduleSortGroupField(ScheduleFieldId fieldId)
{
    public ScheduleFieldId FieldId { get; } = fieldId;
}

public partial class ScheduleFilter
{
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, string value) { FieldId = fieldId; FilterType = filterType; Value = value; }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, double value) { FieldId = fieldId; FilterType = filterType; Value = value; }
    public ScheduleFilter(ScheduleFieldId fieldId, ScheduleFilterType filterType, int value) { FieldId = fieldId; FilterType = filterType; Value = value; }
    public ScheduleFieldId FieldId { get; }
    internal ScheduleFilterType FilterType { get; }
    internal object Value { get; }
}

public partial class ViewSet : IEnumerable
{
    private readonly List<View> _items = new();
    public int Size => _items.Count;
    public bool IsEmpty => _items.Count == 0;
    public bool Insert(View item) { if (_items.Contains(item)) return false; _items.Add(item); return true; }
    public bool Contains(View item) => _items.Contains(item);
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class ViewSheetSet : Element
{
    private List<View> _order = new();
    public ViewSet Views { get { var set = new ViewSet(); _order.ForEach(v => set.Insert(v)); return set; } set => Order(value.Cast<View>().ToList()); }
    public IList<View> OrderedViewList { get => _order.ToList(); set => Order(value.ToList()); }
    private void Order(List<View> order) { var old = _order; _order = order; Document?.Changed(() => _order = old); }
    public bool IsAutomatic { get; set; }
    internal ViewSheetSet Copy() => new() { _order = _order.ToList(), IsAutomatic = IsAutomatic };
}

// The print manager's sheet-set setting: an in-session set, and named sets saved in the document.
public partial class ViewSheetSetting
{
    private readonly Document _document;
    internal ViewSheetSetting(Document document) { _document = document; CurrentViewSheetSet = InSession; }
    public ViewSheetSet InSession { get; } = new() { Name = "<In-session>" };
    public ViewSheetSet CurrentViewSheetSet { get; set; }

    public bool SaveAs(string newName)
    {
        if (_document.Elements.OfType<ViewSheetSet>().Any(s => s.Name == newName))
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("A sheet set with this name already exists.");
        var saved = _document.Add(CurrentViewSheetSet.Copy());
        saved.Name = newName;
        return true;
    }
    public bool Save()
    {
        if (CurrentViewSheetSet == InSession)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session set can't be saved; use SaveAs.");
        return true;
    }
    public bool Rename(string newName)
    {
        if (CurrentViewSheetSet == InSession) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session set can't be renamed.");
        CurrentViewSheetSet.Name = newName;
        return true;
    }
    public bool Delete()
    {
        if (CurrentViewSheetSet == InSession) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The in-session set can't be deleted.");
        _document.Delete(CurrentViewSheetSet.Id);
        CurrentViewSheetSet = InSession;
        return true;
    }
}

public partial class PaperSize
{
    internal PaperSize(string name, double widthMm, double heightMm) { Name = name; WidthMm = widthMm; HeightMm = heightMm; }
    public string Name { get; }
    internal double WidthMm { get; }
    internal double HeightMm { get; }
}

public partial class PaperSizeSet : IEnumerable
{
    private readonly List<PaperSize> _items;
    internal PaperSizeSet(List<PaperSize> items) => _items = items;
    public int Size => _items.Count;
    public IEnumerator GetEnumerator() => _items.GetEnumerator();
}

public partial class PrintParameters
{
    public PaperSize? PaperSize { get; set; }
    public PageOrientationType PageOrientation { get; set; } = PageOrientationType.Portrait;
    public PaperPlacementType PaperPlacement { get; set; } = PaperPlacementType.Center;
    public ZoomType ZoomType { get; set; } = ZoomType.Zoom;
    public int Zoom { get; set; } = 100;
    public HiddenLineViewsType HiddenLineViews { get; set; } = HiddenLineViewsType.VectorProcessing;
    public ColorDepthType ColorDepth { get; set; } = ColorDepthType.Color;
    public RasterQualityType RasterQuality { get; set; } = RasterQualityType.High;
    public bool HideCropBoundaries { get; set; }
    public bool HideScopeBoxes { get; set; }
    public bool HideReforWorkPlanes { get; set; }
    public bool HideUnreferencedViewTags { get; set; }
    public bool ViewLinksinBlue { get; set; }
    internal PrintParameters Copy() => (PrintParameters)MemberwiseClone();
}

public partial class PrintSetting
{
    public string Name { get; internal set; } = "<In-session>";
    public PrintParameters PrintParameters { get; internal set; } = new();
}

public partial class PrintSetup
{
    private readonly Document _document;
    internal PrintSetup(Document document) { _document = document; CurrentPrintSetting = InSession; }
    public PrintSetting InSession { get; } = new();
    public PrintSetting CurrentPrintSetting { get; set; }
    internal List<PrintSetting> Saved { get; } = new();

    // A named print setting is kept in the document, so it goes when the transaction rolls back.
    public bool SaveAs(string newName)
    {
        if (_document.OpenTransaction is null)
            throw new Autodesk.Revit.Exceptions.InvalidOperationException("Saving a print setting needs an open transaction.");
        var setting = new PrintSetting { Name = newName, PrintParameters = CurrentPrintSetting.PrintParameters.Copy() };
        Saved.Add(setting);
        _document.Changed(() => Saved.Remove(setting));
        return true;
    }
}

public partial class PrintManager
{
    private readonly Document _document;
    private string _printer = "Microsoft Print to PDF";
    internal PrintManager(Document document)
    {
        _document = document;
        PrintSetup = new PrintSetup(document);
        ViewSheetSetting = new ViewSheetSetting(document);
    }
    public string PrinterName => _printer;
    public PrintSetup PrintSetup { get; }
    public ViewSheetSetting ViewSheetSetting { get; }
    public PrintRange PrintRange { get; set; } = PrintRange.Current;
    public bool PrintToFile { get; set; }
    public bool CombinedFile { get; set; }
    public string PrintToFileName { get; set; } = string.Empty;
    public void SelectNewPrintDriver(string printerName) => _printer = printerName;
    /// <summary>
    /// Revit's Apply commits the pending print settings to the print manager; this stub does
    /// nothing, and the properties here take effect as soon as they are set.
    /// </summary>
    public void Apply() { }

    // The sizes a PDF print driver offers, in millimetres.
    public PaperSizeSet PaperSizes => new(
    [
        new("A0", 841, 1189), new("A1", 594, 841), new("A2", 420, 594), new("A3", 297, 420), new("A4", 210, 297), new("A5", 148, 210),
        new("Letter", 215.9, 279.4), new("Legal", 215.9, 355.6), new("Tabloid", 279.4, 431.8),
    ]);

    // Prints the view to the file: one blank page of the chosen paper.
    public bool SubmitPrint(View view)
    {
        // With PrintToFile off, this stub prints nothing and returns false, where Revit sends the
        // view to the printer. PrintRange and CombinedFile are ignored here as well.
        if (!PrintToFile || string.IsNullOrEmpty(PrintToFileName)) return false;
        var parameters = PrintSetup.CurrentPrintSetting.PrintParameters;
        var (w, h) = parameters.PaperSize is { } paper ? (paper.WidthMm, paper.HeightMm) : (210.0, 297.0);
        if (parameters.PageOrientation == PageOrientationType.Landscape) (w, h) = (h, w);
        Output.WritePdf(PrintToFileName, [(w / 25.4 * 72, h / 25.4 * 72)]);
        return true;
    }
}

public partial class PDFExportOptions
{
    public string FileName { get; set; } = string.Empty;
    public bool Combine { get; set; }
}

public partial class DWGExportOptions
{
    public bool MergedViews { get; set; }
}

public partial class ExportDWGSettings : Element
{
    private DWGExportOptions _options = new();
    public DWGExportOptions GetDWGExportOptions() => new() { MergedViews = _options.MergedViews };
}

public partial class ImageExportOptions
{
    private readonly List<ElementId> _views = new();
    public ExportRange ExportRange { get; set; } = ExportRange.SetOfViews;
    public string FilePath { get; set; } = string.Empty;
    public ZoomFitType ZoomType { get; set; } = ZoomFitType.FitToPage;
    public int PixelSize { get; set; } = 512;
    public FitDirectionType FitDirection { get; set; } = FitDirectionType.Horizontal;
    public ImageFileType HLRandWFViewsFileType { get; set; } = ImageFileType.PNG;
    public ImageFileType ShadowViewsFileType { get; set; } = ImageFileType.PNG;
    public ImageResolution ImageResolution { get; set; } = ImageResolution.DPI_72;
    public void SetViewsAndSheets(IList<ElementId> viewsAndSheets) { _views.Clear(); _views.AddRange(viewsAndSheets); }
    internal IList<ElementId> Views => _views;
}

public partial class Document
{
    private PrintManager? _printManager;
    public PrintManager PrintManager => _printManager ??= new PrintManager(this);

    // One page per sheet, sized to the sheet.
    public bool Export(string folder, ICollection<ElementId> viewIds, PDFExportOptions options)
    {
        var sheets = viewIds.Select(GetElement).OfType<View>().ToList();
        if (sheets.Count == 0 || !Directory.Exists(folder)) return false;
        var pages = sheets.Select(PageOf).ToList();
        if (options.Combine)
            Output.WritePdf(Path.Combine(folder, (options.FileName.Length > 0 ? options.FileName : Title) + ".pdf"), pages);
        else
            for (int i = 0; i < sheets.Count; i++)
                Output.WritePdf(Path.Combine(folder, $"{Title} - {sheets[i].Name}.pdf"), [pages[i]]);
        return true;
    }

    // DWG is Autodesk's own format: the stand-in writes a DXF text of the views' names in its place.
    public bool Export(string folder, string name, ICollection<ElementId> views, DWGExportOptions options)
    {
        var list = views.Select(GetElement).OfType<View>().ToList();
        if (list.Count == 0 || !Directory.Exists(folder)) return false;
        var text = new StringBuilder("0\nSECTION\n2\nENTITIES\n");
        foreach (var v in list) text.Append("0\nTEXT\n8\n0\n10\n0\n20\n0\n40\n1\n1\n").Append(v.Name).Append('\n');
        text.Append("0\nENDSEC\n0\nEOF\n");
        if (options.MergedViews || list.Count == 1)
            File.WriteAllText(Path.Combine(folder, name + ".dwg"), text.ToString());
        else
            foreach (var v in list) File.WriteAllText(Path.Combine(folder, $"{name}-{v.Name}.dwg"), text.ToString());
        return true;
    }

    // One blank picture per view, PixelSize wide, with the view's proportions.
    public void ExportImage(ImageExportOptions options)
    {
        // ExportRange, ZoomType, FitDirection, ImageResolution and the file-type settings are
        // ignored: each listed view is written as a PNG. Revit honours these settings, for example
        // exporting only the active view for ExportRange.CurrentView, or writing JPEG when asked.
        foreach (var view in options.Views.Select(GetElement).OfType<View>())
        {
            var (w, h) = PageOf(view);
            int width = Math.Max(1, options.PixelSize);
            int height = Math.Max(1, (int)Math.Round(width * (w > 0 ? h / w : 1)));
            var suffix = options.Views.Count > 1 ? $" - {view.ViewType} - {view.Name}" : string.Empty;
            Output.WritePng(options.FilePath + suffix + ".png", width, height);
        }
    }

    // The page size in points: a sheet's outline, or a view's extent on paper.
    private (double w, double h) PageOf(View view)
    {
        double w, h;
        if (view is ViewSheet sheet) { var o = sheet.Outline; (w, h) = (o.Max.U - o.Min.U, o.Max.V - o.Min.V); }
        else { var o = view.PaperOutline(); (w, h) = (o.MaximumPoint.X - o.MinimumPoint.X, o.MaximumPoint.Y - o.MinimumPoint.Y); }
        if (w <= 0 || h <= 0) (w, h) = (420 / 304.8, 297 / 304.8);
        return (w * 12 * 72, h * 12 * 72);
    }
}

// Blank PDF pages and PNG pictures, written byte for byte.
internal static partial class Output
{
    internal static void WritePdf(string path, IList<(double w, double h)> pages)
    {
        var objects = new List<string> { "<< /Type /Catalog /Pages 2 0 R >>", "" };
        var kids = new List<string>();
        foreach (var (w, h) in pages)
        {
            kids.Add($"{objects.Count + 1} 0 R");
            objects.Add(FormattableString.Invariant($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {w:0.##} {h:0.##}] >>"));
        }
        objects[1] = $"<< /Type /Pages /Kids [{string.Join(' ', kids)}] /Count {pages.Count} >>";
        var body = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            offsets.Add(Encoding.ASCII.GetByteCount(body.ToString()));
            body.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.ASCII.GetByteCount(body.ToString());
        body.Append($"xref\n0 {objects.Count + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) body.Append($"{o:D10} 00000 n \n");
        body.Append($"trailer\n<< /Size {objects.Count + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        File.WriteAllText(path, body.ToString(), Encoding.ASCII);
    }

    internal static void WritePng(string path, int width, int height)
    {
        using var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, leaveOpen: true))
        {
            var row = new byte[1 + width * 3];
            Array.Fill(row, (byte)255);
            row[0] = 0;
            for (int y = 0; y < height; y++) z.Write(row);
        }
        using var file = File.Create(path);
        file.Write([0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A]);
        var header = new byte[13];
        BigEndian(header, 0, width); BigEndian(header, 4, height);
        header[8] = 8; header[9] = 2;
        Chunk(file, "IHDR", header);
        Chunk(file, "IDAT", raw.ToArray());
        Chunk(file, "IEND", []);
    }

    private static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var len = new byte[4]; BigEndian(len, 0, data.Length);
        s.Write(len);
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        s.Write(typed);
        var crc = new byte[4]; BigEndian(crc, 0, (int)Crc(typed));
        s.Write(crc);
    }

    private static uint Crc(byte[] data)
    {
        uint c = 0xFFFFFFFF;
        foreach (var b in data)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return c ^ 0xFFFFFFFF;
    }
}
