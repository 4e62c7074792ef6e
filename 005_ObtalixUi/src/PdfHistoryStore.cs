using System;
using System.IO;
using System.Text;
using Obtalix.Core.Export;

namespace Obtalix.Ui;

/// <summary>
/// Where the exports are remembered between days, next to the other local user data. The format
/// lives in Obtalix.Core; this file is only the disk.
/// </summary>
public static class PdfHistoryStore
{
    public static string Folder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "OBTALIX", "Revit", "export-history");

    /// <summary>
    /// Derived from Folder on each access, so it always points inside the same directory.
    /// </summary>
    private static string FilePath => Path.Combine(Folder, "history.json");

    private static readonly object Gate = new();

    public static PdfHistory Load()
    {
        lock (Gate)
        {
            try
            {
                return File.Exists(FilePath)
                    ? PdfHistory.Parse(File.ReadAllText(FilePath, Encoding.UTF8))
                    : PdfHistory.Empty;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // An unreadable history is an empty history; the next save writes a fresh list
                // rather than failing to remember one.
                return PdfHistory.Empty;
            }
        }
    }

    /// <summary>
    /// The read, the change and the write happen under one lock, so two overlapping saves cannot
    /// read a list the other has already replaced. A failed write costs that history, not the
    /// export, and the caller gets the list the change produced whether or not it could be kept.
    /// </summary>
    public static PdfHistory Update(Func<PdfHistory, PdfHistory> change)
    {
        ArgumentNullException.ThrowIfNull(change);

        lock (Gate)
        {
            // Load takes the same lock again, which a Monitor allows on the same thread.
            var updated = change(Load());
            try
            {
                Directory.CreateDirectory(Folder);
                var pending = FilePath + ".tmp";
                // Writing beside the file and then moving it over means a failed write leaves the
                // previous history whole instead of a half-written one.
                File.WriteAllText(pending, updated.ToJson(), Encoding.UTF8);
                File.Move(pending, FilePath, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }

            return updated;
        }
    }

    /// <summary>The stamp the next export remembers itself by; 32 hex digits, without the braces a
    /// <c>Guid</c> carries in its other shapes.</summary>
    public static string NewId() => Guid.NewGuid().ToString("N");
}
