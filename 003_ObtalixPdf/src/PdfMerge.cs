using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Obtalix.Pdf;

public static class PdfMerge
{
    /// <summary>
    /// Merge the given PDFs, in order, into one file at <paramref name="output"/>.
    /// </summary>
    public static void Merge(IEnumerable<string> inputs, string output)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        using PdfDocument merged = new PdfDocument();

        foreach (string path in inputs)
        {
            using PdfDocument document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
            foreach (PdfPage page in document.Pages)
                merged.AddPage(page);
        }

        merged.Save(output);
    }

    /// <summary>
    /// Build a new PDF from individual pages in the given order. Pages may repeat
    /// across or within sources; rotation is added on top of any existing rotation.
    /// </summary>
    public static void Compose(IEnumerable<(string Source, int Page, int Rotation)> pages, string output)
    {
        ArgumentNullException.ThrowIfNull(pages);
        // Sources are opened once and reused; keys ignore case, so paths differing only in case
        // share one open document.
        var cache = new Dictionary<string, PdfDocument>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using PdfDocument merged = new PdfDocument();
            foreach ((string source, int page, int rotation) in pages)
            {
                if (!cache.TryGetValue(source, out PdfDocument? document))
                    cache[source] = document = PdfReader.Open(source, PdfDocumentOpenMode.Import);

                // Page is zero-based here; an index outside the source throws before anything is
                // saved.
                PdfPage copied = merged.AddPage(document.Pages[page]);
                if (rotation != 0)
                    copied.Rotate = ((copied.Rotate + rotation) % 360 + 360) % 360;
            }
            merged.Save(output);
        }
        finally
        {
            // Cached sources stay open until the merged file is saved, then all are disposed even
            // if a page failed.
            foreach (PdfDocument document in cache.Values)
                document.Dispose();
        }
    }
}
