using System.Text.Json;

namespace Obtalix.Core.Legends;

/// <summary>printed legend sheet --- a paper layout plus the legend's own scale, durable across launches.</summary>
public sealed record LegendPageSetup(
    string Paper = "A3",
    bool Landscape = true,

    /// <summary>used only when <see cref="Paper"/> isn't a standard size.</summary>
    double CustomWidthMm = 420,
    double CustomHeightMm = 297,

    int Rows = 2,
    int Columns = 4,
    int Scale = 50,
    double MarginTop = 15,
    double MarginBottom = 15,
    double MarginLeft = 15,
    double MarginRight = 15)
{
    /// <summary>the counts the dialog offers.</summary>
    public static IReadOnlyList<int> Counts { get; } = [1, 2, 3, 4, 6, 8, 10];

    /// <summary>paper width and height in mm, after orientation.</summary>
    public (double Width, double Height) Sheet
    {
        get
        {
            // Compared by exact, case-sensitive name, so "a3" does not find A3.
            var paper = LegendPapers.Standard.FirstOrDefault(paper => paper.Name == Paper);
            // A name not in the standard list takes the custom size as given, and orientation is
            // not applied to it.
            if (paper == null) return (CustomWidthMm, CustomHeightMm);

            // Portrait swaps the standard size's two sides; landscape keeps them as listed, so a
            // listed 420 by 297 prints 420 wide.
            return Landscape ? (paper.WidthMm, paper.HeightMm) : (paper.HeightMm, paper.WidthMm);
        }
    }

    /// <summary>the printable width and height, margins removed.</summary>
    public (double Width, double Height) Area =>
        (Math.Max(0, Sheet.Width - MarginLeft - MarginRight),
         Math.Max(0, Sheet.Height - MarginTop - MarginBottom));

    /// <summary>the top-left corner the margins measure from.</summary>
    public (double Left, double Top) Origin => (MarginLeft, MarginTop);
}

/// <summary>opens and saves <see cref="LegendPageSetup"/> as one small JSON file.</summary>
public static class LegendPageSetups
{
    public static string File => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "door-window-legend-page.json");

    /// <summary>
    /// The same options must be used here and when reading, since both sides match properties by
    /// name.
    /// </summary>
    public static string Serialize(LegendPageSetup setup) => JsonSerializer.Serialize(setup, new JsonSerializerOptions { WriteIndented = true });

    /// <summary>reads a stored setup, falling back to the defaults for anything missing or out of range.</summary>
    public static LegendPageSetup Parse(string json)
    {
        var defaults = new LegendPageSetup();
        try
        {
            // A null input is read as an empty string, which throws a JsonException and so returns
            // the defaults.
            var setup = JsonSerializer.Deserialize<LegendPageSetup>(json ?? "");
            if (setup == null) return defaults;

            // Each field is checked on its own, so one bad value falls back alone while the rest
            // are kept.
            return setup with
            {
                Paper = LegendPapers.Names.Contains(setup.Paper) ? setup.Paper : defaults.Paper,
                CustomWidthMm = setup.CustomWidthMm > 0 ? setup.CustomWidthMm : defaults.CustomWidthMm,
                CustomHeightMm = setup.CustomHeightMm > 0 ? setup.CustomHeightMm : defaults.CustomHeightMm,

                // a count outside the offered ones keeps the default rather than printing nothing
                Rows = LegendPageSetup.Counts.Contains(setup.Rows) ? setup.Rows : defaults.Rows,
                Columns = LegendPageSetup.Counts.Contains(setup.Columns) ? setup.Columns : defaults.Columns,
                Scale = setup.Scale >= 1 ? setup.Scale : defaults.Scale,
                MarginTop = setup.MarginTop >= 0 ? setup.MarginTop : defaults.MarginTop,
                MarginBottom = setup.MarginBottom >= 0 ? setup.MarginBottom : defaults.MarginBottom,
                MarginLeft = setup.MarginLeft >= 0 ? setup.MarginLeft : defaults.MarginLeft,
                MarginRight = setup.MarginRight >= 0 ? setup.MarginRight : defaults.MarginRight,
            };
        }
        catch (JsonException)
        {
            // Only malformed JSON is caught here; other exception types still reach the caller.
            return defaults;
        }
    }

    public static LegendPageSetup Load()
    {
        try
        {
            // A missing file is the normal first launch and gives the defaults without parsing.
            return System.IO.File.Exists(File) ? Parse(System.IO.File.ReadAllText(File)) : new LegendPageSetup();
        }
        catch (IOException)
        {
            // A file that exists but can't be read also yields the defaults.
            return new LegendPageSetup();
        }
    }

    /// <summary>best-effort --- a failure just means defaults next time.</summary>
    public static void Save(LegendPageSetup setup)
    {
        try
        {
            // Creates every missing folder on the path first; without this the write fails on
            // first save.
            Directory.CreateDirectory(Path.GetDirectoryName(File)!);
            // Overwrites the whole file, so a save always replaces the earlier setup rather than
            // merging with it.
            System.IO.File.WriteAllText(File, Serialize(setup));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
