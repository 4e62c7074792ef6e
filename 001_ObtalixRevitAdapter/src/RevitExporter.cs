using Autodesk.Revit.DB;
using Obtalix.Core.Abstractions;
using Obtalix.Core.Changes;
using Obtalix.Core.Export;

namespace Obtalix.Revit.Adapter;

/// <summary>
/// Writes sets through the <i>user's</i> Revit install, one job per call. A job
/// that fails is the one that throws, and any file an earlier job already wrote
/// stays on disk.
/// </summary>
public sealed class RevitExporter : IExporter, IDisposable
{
    private readonly Document _document;
    private readonly string _folder;
    private readonly string? _dwgSetup;
    private readonly bool _mergeViews;
    private readonly PdfEngine _pdfEngine;
    private readonly Action<IReadOnlyList<string>, string>? _mergePdf;
    private readonly IProgress<ChangeProgress>? _sheetProgress;
    private Dictionary<string, ViewSheet>? _sheets;
    private RevitPdfPrinter? _printer;
    private readonly List<string> _notes = [];

    /// <param name="sheetProgress">
    /// What is doing the work <i>inside</i> the current job, for the jobs that
    /// have an inside — the per-sheet PDF printing.
    /// </param>
    ///
    /// <param name="mergePdf">
    /// How the per-sheet PDFs become one job file. Optional: when it is absent,
    /// building a job of more than one page is an explicit error.
    /// </param>
    ///
    /// <param name="pdfEngine">
    /// How PDF is produced. <c>MicrosoftPrintToPdf</c> prints sheet by sheet through
    /// <see cref="RevitPdfPrinter"/>; any other engine uses Revit's own PDF exporter.
    /// </param>
    public RevitExporter(
        Document document,
        string folder,
        string? dwgSetup,
        bool mergeViews = false,
        PdfEngine pdfEngine = PdfEngine.RevitExport,
        Action<IReadOnlyList<string>, string>? mergePdf = null,
        IProgress<ChangeProgress>? sheetProgress = null)
    {
        _document = document ?? throw new ArgumentNullException(nameof(document));
        _folder = folder ?? throw new ArgumentNullException(nameof(folder));
        _dwgSetup = dwgSetup;
        _mergeViews = mergeViews;
        _pdfEngine = pdfEngine;
        _mergePdf = mergePdf;
        _sheetProgress = sheetProgress;
    }

    /// <summary>
    /// Everything notable the engine had to do along the way — the oversized
    /// fallback, chiefly — for the caller to pass to the user. Empty when nothing was.
    /// </summary>
    public IReadOnlyList<string> Notes => _notes;

    public void Export(ExportJob job)
    {
        ArgumentNullException.ThrowIfNull(job);

        // MicrosoftPrintToPdf is PDF-only. Every other case goes to Revit's own exporter.
        if (job.Format == ExportFormat.Pdf && _pdfEngine == PdfEngine.MicrosoftPrintToPdf)
        {
            PrintPdf(job);
            return;
        }

        // `Resolve` matches on the GlobalId — the same value `ExportSet.SheetIds`
        // holds — not on the element id and not on the number.
        var ids = job.Sheets.Select(sheet => Resolve(sheet).Id).ToList();
        // Revit appends its own extension to the name it is given, so the extension is stripped
        // here and the full file name is checked afterwards.
        var baseName = Path.GetFileNameWithoutExtension(job.FileName);

        bool ok;
        switch (job.Format)
        {
            case ExportFormat.Pdf:
                // Combine makes one file for the whole set; without it each sheet would be written
                // separately and the existence check on the job file name would fail.
                ok = _document.Export(_folder, ids, new PDFExportOptions
                {
                    FileName = baseName,
                    Combine = true,
                });
                break;

            case ExportFormat.Dwg:
                ok = _document.Export(_folder, baseName, ids, DwgOptions());
                break;

            default:
                throw new NotSupportedException($"ยังไม่รองรับการส่งออกแบบ {job.Format}");
        }

        // Revit reports a failed export through the return value rather than an exception, so
        // false has to be turned into an error here.
        if (!ok)
        {
            throw new InvalidOperationException(
                $"Revit ส่งออก {job.FileName} ไม่สำเร็จ — ตรวจว่าชีตมีวิวอยู่และโฟลเดอร์เขียนได้");
        }

        // Success from Revit is not taken on trust: the file itself is checked.
        if (!File.Exists(Path.Combine(_folder, job.FileName)))
        {
            throw new InvalidOperationException(
                $"Revit บอกว่าส่งออกแล้ว แต่ไม่พบไฟล์ {job.FileName} ในโฟลเดอร์ที่เลือก");
        }
    }

    /// <summary>
    /// Prints a set as one combined PDF, one page per sheet, through
    /// <see cref="RevitPdfPrinter"/>. A sheet it has no paper for goes through
    /// Revit's own PDF exporter instead. Then the pages are assembled in set order
    /// into <c>job.FileName</c>.
    /// </summary>
    private void PrintPdf(ExportJob job)
    {
        // The printer is created once, on the first PDF job, and reused by every later job;
        // Dispose releases it.
        _printer ??= new RevitPdfPrinter(_document);

        // Each job gets its own temporary folder under a fresh GUID, so page files from two jobs
        // never collide and the whole folder can be deleted afterwards.
        var work = Path.Combine(Path.GetTempPath(), "OBTALIX", "print", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(work);

        try
        {
            var pages = new List<string>();

            // Reported per sheet, so the bar moves inside a job and not only
            // once it is finished.
            foreach (var sheet in job.Sheets)
            {
                // The count reported is the number of pages already finished, so the first sheet
                // reports 0 of N and the label shows 1/N.
                _sheetProgress?.Report(new ChangeProgress(
                    pages.Count, job.Sheets.Count,
                    $"พิมพ์ {sheet.Number} ({pages.Count + 1}/{job.Sheets.Count}) · {job.FileName}"));

                var viewSheet = Resolve(sheet);
                // Pages are named by their position with four digits, for example 0000.pdf and
                // 0001.pdf, so the files sort in set order.
                var pageFile = Path.Combine(work, $"{pages.Count:D4}.pdf");

                // A null paper means no paper the printer has fits the sheet; the sheet then goes
                // through the exporter below rather than failing.
                var paper = _printer.PaperFor(viewSheet);

                if (paper is null)
                {
                    _notes.Add(
                        $"{sheet.Number} ใหญ่กว่า A3 — ใช้ตัวส่งออก PDF ของ Revit " +
                        "แทน");
                    // The fallback writes into the same work folder under the page's stem, so it
                    // lands exactly where pageFile points and the merge sees no difference.
                    if (!_document.Export(work, [viewSheet.Id], new PDFExportOptions
                        {
                            FileName = Path.GetFileNameWithoutExtension(pageFile),
                            Combine = true,
                        }))
                    {
                        throw new InvalidOperationException($"Revit ส่งออกชีต {sheet.Number} ไม่สำเร็จ");
                    }
                }
                else
                {
                    _printer.Print(viewSheet, paper.Value, pageFile);
                }

                // The page is added only after it has been written, so pages.Count is both the
                // index of the next sheet and the progress count.
                pages.Add(pageFile);
            }

            var target = Path.Combine(_folder, job.FileName);
            // A single page needs no merge and is simply copied, so a one-sheet job works even
            // without a merge callback.
            if (pages.Count == 1)
            {
                // An existing target file makes this copy throw instead of silently replacing it.
                File.Copy(pages[0], target, overwrite: false);
            }
            else if (_mergePdf is not null)
            {
                _mergePdf(pages, target);
            }
            else
            {
                throw new InvalidOperationException("รวม PDF หลายแผ่นไม่ได้ในคำสั่งนี้");
            }
        }
        finally
        {
            // A cleanup failure is swallowed so it can never hide the exception from the job
            // itself.
            try { Directory.Delete(work, recursive: true); } catch (Exception) { /* orphan temp is harmless */ }
        }
    }

    public void Dispose() => _printer?.Dispose();

    private DWGExportOptions DwgOptions()
    {
        // A named setup is resolved by name against the document. A miss means
        // the setup is no longer there, and the honest answer is to say so, not
        // to export with some other setup.
        if (_dwgSetup is not null)
        {
            // The lookup happens on every DWG job, so a setup deleted between jobs is reported on
            // the next job rather than being used from stale options.
            var options = (new FilteredElementCollector(_document)
                .OfClass(typeof(ExportDWGSettings))
                .Cast<ExportDWGSettings>()
                .FirstOrDefault(setup => setup.Name == _dwgSetup)
                ?? throw new InvalidOperationException(
                    $"ไม่พบ DWG export setup \"{_dwgSetup}\" ในไฟล์นี้แล้ว — เลือก setup ใหม่แล้วลองอีกครั้ง"))
                .GetDWGExportOptions();

            // Merged views are forced on when asked for; otherwise the setup's own
            // choice stands.
            if (_mergeViews)
            {
                // When merging is not requested the setup's own value is left as it is, not forced
                // off.
                options.MergedViews = true;
            }

            return options;
        }

        // Without a named setup, the defaults with merged views.
        return new DWGExportOptions { MergedViews = true };
    }

    ViewSheet Resolve(ExportSheet sheet)
    {
        // The sheet map is built once per exporter and then reused; a sheet added after the first
        // job is not seen, and a deleted sheet surfaces as an error on the first job that asks for
        // it.
        _sheets ??= new FilteredElementCollector(_document)
            .OfClass(typeof(ViewSheet))
            .Cast<ViewSheet>()
            .Select(candidate => new { Id = TryGlobalId(candidate), Sheet = candidate })
            .Where(candidate => candidate.Id is not null)
            .ToDictionary(candidate => candidate.Id!, candidate => candidate.Sheet, StringComparer.Ordinal);

        // GlobalIds are compared ordinally, so a different letter case counts as a different
        // sheet.
        if (!_sheets.TryGetValue(sheet.GlobalId, out var resolved))
        {
            throw new InvalidOperationException(
                $"ไม่พบชีต {sheet.Number} ในไฟล์นี้แล้ว — อาจถูกลบระหว่างที่หน้าต่างเปิดอยู่");
        }

        return resolved;
    }

    // A sheet whose GlobalId cannot be read is left out of the lookup.
    string? TryGlobalId(Element element)
    {
        try
        {
            // Any failure here only drops this one sheet from the map; it cannot break the lookup
            // of the others.
            return GlobalIds.Of(_document, element);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
