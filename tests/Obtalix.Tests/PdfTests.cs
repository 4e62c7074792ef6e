using Obtalix.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace Obtalix.Tests;

public class PdfTests
{
    // Two PDFs, pages told apart by their widths: the first holds 200 and 300pt, the second 400pt.
    private static string Merged()
    {
        var dir = Directory.CreateTempSubdirectory("obtalix-pdf-").FullName;
        string Write(string name, params double[] widths)
        {
            using var doc = new PdfDocument();
            foreach (var w in widths) doc.AddPage().Width = XUnit.FromPoint(w);
            var path = Path.Combine(dir, name);
            doc.Save(path);
            return path;
        }
        var output = Path.Combine(dir, "merged.pdf");
        PdfMerge.Merge([Write("a.pdf", 200, 300), Write("b.pdf", 400)], output);
        return output;
    }

    [Fact]
    public void MergeJoinsAllPagesInOrder()
    {
        using var merged = PdfReader.Open(Merged(), PdfDocumentOpenMode.Import);

        Assert.Equal([200.0, 300.0, 400.0], merged.Pages.Cast<PdfPage>().Select(p => Math.Round(p.Width.Point)));
    }

    [Fact]
    public void CountReadsThePagesOfTheMergedFile() => Assert.Equal(3, Obtalix.Pdf.PdfPages.Count(Merged()));
}
