using Obtalix.Core.Export;
using Obtalix.Ui;
using Xunit;

namespace Obtalix.Tests;

public class PdfHistoryTests
{
    // The store keeps its file under the user's local data, which here follows XDG_DATA_HOME; it
    // is set before the store's folder is first read, and made first, as .NET reads a missing
    // local data folder as none and the tests running beside this one would lose theirs.
    public PdfHistoryTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME",
        Directory.CreateTempSubdirectory("obtalix-history-").FullName);

    [Fact]
    public void StoreKeepsExportsAcrossUpdateAndLoadAndReadsAnUnreadableFileAsEmpty()
    {
        var entry = new PdfHistoryEntry(PdfHistoryStore.NewId(), "/plans/Tower_A101.pdf", "Tower", "Tower.rvt",
            new DateTime(2025, 3, 1, 9, 30, 0), ["A101 Plan"]);

        PdfHistoryStore.Update(history => history.Add(entry));
        var kept = Assert.Single(PdfHistoryStore.Load().Entries);

        Assert.Equal(entry with { PageLabels = kept.PageLabels }, kept);
        Assert.Equal(entry.PageLabels, kept.PageLabels);
        File.WriteAllText(Path.Combine(PdfHistoryStore.Folder, "history.json"), "{ not a history");
        Assert.Empty(PdfHistoryStore.Load().Entries);
    }
}
