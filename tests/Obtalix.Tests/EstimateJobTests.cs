/*
 * Runs the estimate jobs' readiness check and code suggestions against Revit documents with walls
 * and a library store opened in a new temp folder. RevitReadinessReader.Read turns the document
 * into the check's input, and ReadinessCheck.Run weighs it against the library's UniFormat catalog
 * and WBS. The tests then look at the report's types, issues and score. They also check how
 * Suggest.For reads a width-by-depth type name, and how AiClassify.Apply behaves when the catalog
 * lists one code twice.
 */
using Autodesk.Revit.DB;
using Obtalix.Core.Estimate.Library;
using Obtalix.Core.Estimate.Readiness;
using Obtalix.Revit.Adapter;
using Xunit;
using static Obtalix.Tests.StandInModel;

namespace Obtalix.Tests;

/// <summary>The estimate jobs, through the reader and the Core calls their App commands and windows make.</summary>
public sealed class EstimateJobTests
{
    /// <summary>
    /// A fixed moment handed to LibraryStore.Open, so every test opens its library at the same time
    /// whatever the clock says.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 1, 15, 9, 0, 0, TimeSpan.FromHours(7));

    static string TempFolder()
    {
        // A GUID in the folder name keeps each test's library file apart from every other run's.
        var dir = Path.Combine(Path.GetTempPath(), "obtalix-estimate-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    [Fact]
    public void Readiness_reads_the_model_and_flags_uncoded_types_and_demolished_elements()
    {
        var dir = TempFolder();
        using var library = LibraryStore.Open(LibraryStore.PathIn(dir), Now);
        var document = new Document();
        Wall kept, gone;
        using (var t = new Transaction(document, "walls"))
        {
            t.Start();
            kept = Wall(document, 0, 0, 4000, 0);
            gone = Wall(document, 0, 2000, 4000, 2000);
            // Setting the last phase as the wall's demolished phase makes the check report it as a
            // Demolished issue. Only the kept wall is left in the type's elements and quantity.
            gone.DemolishedPhaseId = document.Phases[document.Phases.Size - 1].Id;
            t.Commit();
        }

        var report = ReadinessCheck.Run(RevitReadinessReader.Read(document), library.UniFormats(), library.UniFormatWbs());

        var type = report.Categories.Single().Types.Single();
        // The wall type has no code, so the check can only offer a guess for it.
        Assert.Equal(TypeStatus.Guess, type.Status);
        Assert.Equal([kept.UniqueId], type.ElementIds);
        Assert.Equal(12, type.Quantity, 3); // 4 m of wall, 3 m high
        Assert.Equal([gone.UniqueId], report.Issues.Single(i => i.Kind == IssueKind.Demolished).ElementIds);
        Assert.Equal(0, report.Score);
    }

    [Fact]
    public void Suggest_reads_both_sizes_of_a_type_named_width_x_depth()
        => Assert.Equal("B1001004", Suggest.For("OST_StructuralColumns", "Column", "200x300", LibrarySeed.UniFormats())?.Code);

    [Fact]
    public void Ai_suggestions_apply_with_a_catalog_that_lists_a_code_twice()
    {
        var dir = TempFolder();
        using var library = LibraryStore.Open(LibraryStore.PathIn(dir), Now);
        var document = new Document();
        using (var t = new Transaction(document, "wall"))
        {
            t.Start();
            Wall(document, 0, 0, 4000, 0);
            t.Commit();
        }
        var catalog = library.UniFormats();
        var report = ReadinessCheck.Run(RevitReadinessReader.Read(document), catalog, library.UniFormatWbs());
        var type = report.Categories.Single().Types.Single();
        // A level-4 code other than the check's own suggestion is chosen, so the result can only
        // come from the AI answer.
        var leaf = catalog.First(c => c.Level == 4 && c.Code != type.Suggestion?.Code);

        // The catalog handed to Apply lists leaf twice, and the type must still end up with leaf's
        // code.
        var applied = AiClassify.Apply(report, new Dictionary<string, AiCode> { [AiClassify.KeyOf(type.Type)] = new(leaf.Code, leaf.NameTh, "high") },
            [.. catalog, leaf]);

        Assert.Equal(leaf.Code, applied.Categories.Single().Types.Single().Suggestion?.Code);
    }
}
