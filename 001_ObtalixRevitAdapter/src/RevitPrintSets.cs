using System.Text;
using Autodesk.Revit.DB;
using Obtalix.Core.Sheets;

namespace Obtalix.Revit.Adapter;

/// <summary>Reads and writes the project's sheet sets, and keeps sheet thumbnails, through the API.</summary>
public static class RevitPrintSets
{
    /// <summary>Every sheet for the picker, templates and placeholders left out.</summary>
    public static IReadOnlyList<SoSheet> Sheets(Document document) => new FilteredElementCollector(document)
        .OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Where(s => !s.IsTemplate && !s.IsPlaceholder)
        .Select(s => new SoSheet(s.UniqueId, s.SheetNumber, s.Name, true)).ToList();

    public static IReadOnlyList<string> Names(Document document) => new FilteredElementCollector(document)
        .OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().Select(s => s.Name).OrderBy(n => n, StringComparer.CurrentCulture).ToList();

    /// <summary>The name of the sheet set actually in force, without changing which is, or null when there isn't one.</summary>
    public static string? Current(Document document)
    {
        var printing = document.PrintManager;
        // A set is in force only while the print range is Select; with any other range the current
        // set is ignored and null is returned.
        return printing.PrintRange == PrintRange.Select && printing.ViewSheetSetting.CurrentViewSheetSet is ViewSheetSet current ? current.Name : null;
    }

    private static ViewSheetSet? Find(Document document, string name) => new FilteredElementCollector(document)
        .OfClass(typeof(ViewSheetSet)).Cast<ViewSheetSet>().FirstOrDefault(s => s.Name == name);

    /// <summary>The saved set's sheets in its own saved order, by Revit id, or null when there is no such set.</summary>
    public static IReadOnlyList<string>? Order(Document document, string name) =>
        Find(document, name) is { } set ? set.OrderedViewList.OfType<ViewSheet>().Select(s => s.UniqueId).ToList() : null;

    /// <summary>
    /// Saves a sheet set to exactly this list, creating it when it isn't there yet, and leaves it selected so a
    /// PDF/DWF print taken right after is this set's.
    /// </summary>
    /// <remarks>
    /// An existing set is rewritten only when its saved order differs from the list; when saving it still fails
    /// while the set already holds this order, the save counts as done.
    /// </remarks>
    public static void Save(Document document, string name, IReadOnlyList<string> sheetIds)
    {
        var sheets = new FilteredElementCollector(document).OfClass(typeof(ViewSheet)).Cast<ViewSheet>()
            .ToDictionary(s => s.UniqueId, s => s);
        // Ids without a matching sheet are dropped silently, so the saved set may be shorter than
        // the list passed in.
        var views = sheetIds.Select(id => sheets.GetValueOrDefault(id)).OfType<View>().ToList();
        var collection = new ViewSet();
        foreach (var view in views) collection.Insert(view);

        var printing = document.PrintManager;
        // The Select range must be set before the sheet-set setting is touched, or the current set
        // cannot be switched.
        printing.PrintRange = PrintRange.Select;
        var setting = printing.ViewSheetSetting;
        var saved = Find(document, name);
        // A new set is built in the in-session set and then saved under the name; an existing one
        // is edited in place.
        setting.CurrentViewSheetSet = saved ?? setting.InSession;
        var target = setting.CurrentViewSheetSet;
        // Rewriting an unchanged set is skipped because saving an identical set can throw.
        if (saved is null || !SameOrder())
        {
            target.Views = collection;
            target.IsAutomatic = false;
            // Views fixes membership and OrderedViewList the order; IsAutomatic is cleared so the
            // manual order is kept.
            target.OrderedViewList = views;
            if (saved is null) setting.SaveAs(name);
            else
                try { setting.Save(); }
                catch (Autodesk.Revit.Exceptions.InvalidOperationException) when (SameOrder())
                {
                    // The set already holds this order: nothing left to save.
                }
        }
        // After SaveAs the in-session set is still current, so the newly named set is looked up
        // and selected for the next print.
        if (saved is null)
        {
            var created = Find(document, name);
            if (created is not null) printing.ViewSheetSetting.CurrentViewSheetSet = created;
        }
        // Apply commits the print range and set selection to the print manager.
        printing.Apply();

        // Compares by element id against the set as it now stands in the document, so it reflects
        // a save that just happened.
        bool SameOrder() => Find(document, name) is { } current && current.OrderedViewList.Select(v => v.Id)
            .SequenceEqual(views.Select(v => v.Id));
    }

    public static void Rename(Document document, string name, string newName)
    {
        if (Find(document, name) is not { } saved) return;
        var printing = document.PrintManager;
        printing.PrintRange = PrintRange.Select;
        var setting = printing.ViewSheetSetting;
        setting.CurrentViewSheetSet = saved;
        // Rename and Delete act on the current set, so the named set is made current first.
        setting.Rename(newName);
    }

    public static void Delete(Document document, string name)
    {
        if (Find(document, name) is not { } saved) return;
        var printing = document.PrintManager;
        printing.PrintRange = PrintRange.Select;
        var setting = printing.ViewSheetSetting;
        setting.CurrentViewSheetSet = saved;
        setting.Delete();
    }

    /// <summary>This project's thumbnail cache: one per project so the machine never carries another job's sheets.</summary>
    private static string Folder(Document document) =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit", "sheet-thumbs",
            System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(
                    Encoding.UTF8.GetBytes(document.PathName.Length > 0 ? document.PathName : document.Title)))
                .Substring(0, 12));

    /// <summary>Everything a sheet's picture is drawn from: its own revision and every view placed on it, in order.</summary>
    private static string Stamp(ViewSheet sheet)
    {
        var parts = new List<string> { sheet.VersionGuid.ToString() };
        // Placed views are sorted so their order on the sheet does not change the stamp; a view
        // that cannot be found adds an empty part.
        parts.AddRange(sheet.GetAllPlacedViews().Select(id => sheet.Document.GetElement(id)?.VersionGuid.ToString() ?? "")
            .OrderBy(x => x, StringComparer.Ordinal));
        // Ten hex characters of SHA-1 form the stamp; any edit to the sheet or a placed view
        // changes a version GUID and so the file name, leaving the old picture unused.
        return System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(Encoding.UTF8.GetBytes(string.Join("|", parts)))).Substring(0, 10);
    }

    /// <summary>The sheet's current picture, or null when it hasn't been taken anywhere yet: reads only, never draws.</summary>
    public static string? Kept(Document document, string sheetId)
    {
        if (document.GetElement(sheetId) is not ViewSheet sheet) return null;
        var image = Path.Combine(Folder(document), $"{sheetId}-{Stamp(sheet)}.png");
        return File.Exists(image) ? image : null;
    }

    /// <summary>
    /// The sheet's current picture, exporting it once if it isn't there. Every old picture of this sheet goes
    /// first; the exporter names its file itself, so the newest file under the export prefix is taken.
    /// </summary>
    public static string? Make(Document document, string sheetId)
    {
        if (document.GetElement(sheetId) is not ViewSheet sheet) return null;
        var directory = Folder(document);
        Directory.CreateDirectory(directory);
        var stamp = Stamp(sheet);
        var image = Path.Combine(directory, $"{sheetId}-{stamp}.png");
        // A file already under the current stamp is reused without exporting again.
        if (File.Exists(image)) return image;

        // Older stamps of this sheet are removed so the folder keeps one picture per sheet.
        foreach (var stale in Directory.EnumerateFiles(directory, $"{sheetId}-*.png"))
        {
            try { File.Delete(stale); }
            catch (IOException) { /* locked right now: left behind */ }
        }
        // The underscore prefix keeps export output from matching the stale-file pattern or the
        // final name until it is moved.
        var stem = Path.Combine(directory, $"_{sheetId}-{stamp}");
        var options = new ImageExportOptions
        {
            ExportRange = ExportRange.SetOfViews, FilePath = stem,
            // PNG for every kind of view, fitted to 360 px
            HLRandWFViewsFileType = ImageFileType.PNG, ShadowViewsFileType = ImageFileType.PNG,
            ImageResolution = ImageResolution.DPI_72, ZoomType = ZoomFitType.FitToPage,
            FitDirection = FitDirectionType.Horizontal, PixelSize = 360,
        };
        options.SetViewsAndSheets(new List<ElementId> { sheet.Id });
        document.ExportImage(options);

        // The exporter appends its own suffix to the stem, so files are matched by prefix and the
        // latest written is taken.
        var written = Directory.EnumerateFiles(directory, $"_{sheetId}-{stamp}*.png")
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        if (written is null) return null;
        // Overwrite covers a final file left by an earlier export under the same stamp.
        File.Move(written, image, overwrite: true);
        return image;
    }
}
