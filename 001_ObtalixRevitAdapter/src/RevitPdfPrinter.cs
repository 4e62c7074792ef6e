/*
 * Prints Revit sheets to vector PDF through the Microsoft Print to PDF driver, one file per sheet.
 * The constructor switches the document's print manager to that driver, remembers the previous
 * printer, and keeps only the known papers the driver offers. PaperFor measures a sheet's outline
 * in millimetres and lets PrintPaper.Fit pick a paper and orientation from those papers. Print
 * applies that choice inside a transaction it rolls back, submits the sheet while
 * PrintSaveDialog.Answer supplies the path, then polls until the file is complete. Dispose turns
 * off print-to-file and reselects the original driver.
 */
using System.IO;
using Autodesk.Revit.DB;
using Obtalix.Core.Export;
using Microsoft.Win32;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// พิมพ์ชีต <b>ตรง</b> ผ่าน PrintManager → PrintToPDFFile → printer
/// Microsoft Print to PDF: ชีต 1 ใบ = 1 PDF, ขนาดกระดาษ/การหมุน
/// คำนวณเองด้วย <see cref="PrintPaper.Fit"/> จาก Outline ของชีต
///
/// ไม่ใช้ ExportImage ของ Revit: ได้ PNG แบบ raster ไม่ใช่ vector
/// </summary>
public sealed class RevitPdfPrinter : IDisposable
{
    public const string PrinterName = "Microsoft Print to PDF";
    /// <summary>
    /// Sheet outlines are in feet, so a width of 1.378 ft becomes about 420 mm, the long side of
    /// A3.
    /// </summary>
    private const double MillimetresPerFoot = 304.8;

    private static readonly PrintPaper[] KnownPapers =
    [
        new("A5", 148, 210),
        new("A4", 210, 297),
        new("A3", 297, 420),
        new("B5 (JIS)", 182, 257),
        new("B4 (JIS)", 257, 364),
        new("Letter", 216, 279),
        new("Legal", 216, 356),
        new("Tabloid", 279, 432),
    ];

    private readonly Document _document;
    private readonly PrintManager _manager;
    /// <summary>
    /// Read before the driver is switched, so Dispose can reselect it.
    /// </summary>
    private readonly string _originalPrinter;
    private readonly IReadOnlyList<PrintPaper> _papers;
    /// <summary>
    /// Print looks papers up here by name, ignoring case; names from PaperFor always resolve
    /// because _papers is filtered to these keys.
    /// </summary>
    private readonly Dictionary<string, PaperSize> _paperSizes;

    public RevitPdfPrinter(Document document)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _manager = document.PrintManager;
        _originalPrinter = _manager.PrinterName;
        _manager.SelectNewPrintDriver(PrinterName);
        // The driver is selected and applied before PaperSizes is read, so the list comes from
        // this driver.
        _manager.Apply();

        // Paper size ที่ driver รองรับ (ชื่อซ้ำใช้ตัวแรก)
        // → เลือกเฉพาะกระดาษที่รู้จักและ driver มี
        _paperSizes = _manager.PaperSizes.Cast<PaperSize>()
            .GroupBy(size => size.Name, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

        // Keeps the order of KnownPapers; if the driver offers none of them, the list is empty and
        // Fit gets nothing to choose from.
        _papers = KnownPapers.Where(paper => _paperSizes.ContainsKey(paper.Name)).ToList();
    }

    /// <summary>Paper size ที่เหมาะสม</summary>
    public (PrintPaper Paper, bool Landscape)? PaperFor(ViewSheet sheet)
    {
        var outline = sheet.Outline; // หน่วยเป็นฟุต
        // Returns null when Fit finds no paper, and Print then has nothing to take.
        return PrintPaper.Fit(
            (outline.Max.U - outline.Min.U) * MillimetresPerFoot,
            (outline.Max.V - outline.Min.V) * MillimetresPerFoot,
            _papers);
    }

    public void Print(ViewSheet sheet, (PrintPaper Paper, bool Landscape) fit, string path)
    {
        // Removes an earlier file so WaitForFile cannot mistake it for the new one.
        if (File.Exists(path)) File.Delete(path);

        using var transaction = new Transaction(_document, "OBTALIX print PDF");
        transaction.Start();
        try
        {
            var setup = _manager.PrintSetup;
            setup.CurrentPrintSetting = setup.InSession;
            var parameters = setup.CurrentPrintSetting.PrintParameters;
            parameters.PaperSize = _paperSizes[fit.Paper.Name];
            parameters.PageOrientation = fit.Landscape
                ? PageOrientationType.Landscape
                : PageOrientationType.Portrait;
            parameters.PaperPlacement = PaperPlacementType.Center; // ไม่ต้อง offset
            parameters.ZoomType = ZoomType.Zoom;
            parameters.Zoom = 100;
            parameters.HiddenLineViews = HiddenLineViewsType.VectorProcessing;
            parameters.ColorDepth = ColorDepthType.Color;
            parameters.RasterQuality = RasterQualityType.High; // 300 DPI
            parameters.HideCropBoundaries = true;
            parameters.HideScopeBoxes = true;
            parameters.HideReforWorkPlanes = true;
            parameters.HideUnreferencedViewTags = true;
            parameters.ViewLinksinBlue = false;

            // The name takes the first 20 characters of "OBTALIX_PDF_" plus a 32-hex GUID, e.g.
            // "OBTALIX_PDF_3f9a1c2b", so each print saves under a fresh name.
            setup.SaveAs($"OBTALIX_PDF_{Guid.NewGuid():N}"[..20]);
            // Current range with SubmitPrint(sheet) prints only this sheet, and CombinedFile
            // writes it to the single file at path.
            _manager.PrintRange = PrintRange.Current;
            _manager.PrintToFile = true;
            _manager.CombinedFile = true;
            _manager.PrintToFileName = path;
            _manager.Apply();

            bool printed;
            // The handle from Answer stays alive only around SubmitPrint.
            using (PrintSaveDialog.Answer(path))
            {
                printed = _manager.SubmitPrint(sheet);
            }
            if (!printed) throw new InvalidOperationException($"{PrinterName} พิมพ์ชีต {sheet.SheetNumber} ไม่สำเร็จ");
        }
        finally
        {
            transaction.RollBack(); // printing does not change the model
        }
        // Runs after the rollback, so the transaction is closed while the driver finishes writing.
        WaitForFile(path, sheet.SheetNumber);
    }

    private static void WaitForFile(string path, string sheetNumber)
    {
        // Polls every 300 ms for up to 90 seconds, then throws.
        var deadline = DateTime.UtcNow.AddSeconds(90);
        long last = -1;
        while (DateTime.UtcNow < deadline)
        {
            if (File.Exists(path))
            {
                var now = new FileInfo(path).Length;
                // Needs two checks in a row with the same nonzero size; sizes 0, 5120, 5120 return
                // on the third check if the file also opens.
                if (now > 0 && now == last && CanOpen(path)) return; // ขนาดคงที่และเปิดได้ = พิมพ์จบ
                last = now;
            }
            Thread.Sleep(300);
        }
        throw new InvalidOperationException($"รอไฟล์ PDF ของชีต {sheetNumber} จาก {PrinterName} นานเกินไป");
    }

    private static bool CanOpen(string path)
    {
        // เปิดแบบ FileShare.None ได้ = ไม่มีใครเขียนไฟล์อยู่แล้ว
        try
        {
            // Fails with IOException while the driver still holds the file open.
            using var _ = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None);
            return true;
        }
        catch (IOException) { return false; }
    }

    public void Dispose()
    {
        try
        {
            // Any error here is swallowed so Dispose itself never throws.
            _manager.PrintToFile = false;
            _manager.SelectNewPrintDriver(_originalPrinter);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// เช็กว่ามี printer Microsoft Print to PDF —
    /// อ่าน registry (HKCU\…\Windows NT\CurrentVersion\Devices) แทน
    /// PrinterSettings เพราะไม่อยากต้องอ้าง System.Drawing.Common ทั้งตัว
    /// </summary>
    public static bool IsInstalled()
    {
        try
        {
            using var devices = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows NT\CurrentVersion\Devices");
            // Value names under Devices are installed printer names; a missing key counts as not
            // installed.
            return devices is not null && devices.GetValueNames()
                .Any(name => string.Equals(name, PrinterName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception) { return false; }
    }
}
