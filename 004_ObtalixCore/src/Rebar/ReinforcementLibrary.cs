using System.Globalization;

namespace Obtalix.Core.Rebar;

/// <summary>
/// The company's reinforcement templates: one JSON file per portrait, a picture beside it, and
/// the navigation that creates, saves and removes them.
/// </summary>
/// <remarks>
/// Kept apart from <see cref="FootingTemplates"/> on purpose. That class is how one file is
/// written and read; this one is where those files live and what a portrait's identity is. A
/// "template" the user saves gets a number past those of the portraits already there.
/// </remarks>
public static class ReinforcementLibrary
{
    /// <summary>
    /// The prefix every portrait the office authors carries in its <see cref="FtTemplate.Id"/>,
    /// and the prefix a new one's number takes over from.
    /// </summary>
    public const string OfficePrefix = "OF";

    /// <summary>
    /// The folder under <paramref name="libraryRoot"/> the templates live in — or, when there
    /// is no catalogue root at all, the one folder the machine falls back on.
    /// </summary>
    public static string Folder(string? libraryRoot)
    {
        // A blank or whitespace root counts as no root at all.
        if (!string.IsNullOrWhiteSpace(libraryRoot))
            return Path.Combine(libraryRoot, "Reinforcement");

        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "OBTALIX", "Revit",
            "rebar");
    }

    /// <summary>
    /// Every template on disk, in file and then template order, one per id.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A file that cannot be read is skipped rather than thrown over, so one locked file does
    /// not remove the templates that were fine.
    /// </para>
    /// <para>
    /// Where two files carry the same id, the one written most recently is kept, at the
    /// position the id was first seen.
    /// </para>
    /// <para>
    /// The pictures are deliberately not read here; listing the templates does not need them.
    /// </para>
    /// </remarks>
    public static IReadOnlyList<FtTemplate> Load(string folder)
    {
        if (!Directory.Exists(folder))
            return Array.Empty<FtTemplate>();

        // Oldest file first, so that where several carry an id the one written last is the
        // one kept.
        Dictionary<string, FtTemplate> byId = new(StringComparer.Ordinal);
        List<string> order = [];

        // Ordering by write time makes the later assignment below win; files written in the same
        // tick keep whatever order the sort leaves them in.
        foreach (FileInfo file in new DirectoryInfo(folder).GetFiles("*.json")
                                                           .OrderBy(f => f.LastWriteTimeUtc))
        {
            string json;
            // The file may vanish or lock between listing and reading; it is skipped rather than
            // ending the load.
            try { json = File.ReadAllText(file.FullName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue; // not readable now — skipped
            }

            foreach (FtTemplate template in FootingTemplates.Parse(json))
            {
                if (!byId.ContainsKey(template.Id))
                    order.Add(template.Id);

                byId[template.Id] = template;
            }
        }

        // The surviving template of each id sits at the place its id first appeared, not where its
        // newest file put it.
        return order.Select(id => byId[id]).ToList();
    }

    /// <summary>
    /// Writes <paramref name="template"/> under <paramref name="folder"/> and returns the path.
    /// </summary>
    /// <remarks>
    /// Any file that already carries this id forgets it first; the picture of the id is kept.
    /// </remarks>
    public static string Save(string folder, FtTemplate template)
    {
        Directory.CreateDirectory(folder);
        // Removing the id from every file first keeps one copy per id; the picture is kept so a
        // re-save does not lose it.
        Forget(folder, template.Id, keepPicture: true);

        // Ids that differ only in invalid characters map to the same file, so saving one
        // overwrites the other's file.
        string path = Path.Combine(folder, FileName(template.Id) + ".json");
        File.WriteAllText(path, FootingTemplates.Serialize([template]));
        return path;
    }

    /// <summary>
    /// Deletes the template and its picture; other templates in the same file are kept.
    /// </summary>
    public static void Delete(string folder, string id) => Forget(folder, id, keepPicture: false);

    /// <summary>
    /// The picture that belongs to <paramref name="id"/> — whether or not it exists.
    /// </summary>
    public static string PicturePath(string folder, string id) => Path.Combine(folder, FileName(id) + ".png");

    /// <summary>
    /// The next id the office would author: one past the highest office number among
    /// <paramref name="taken"/>.
    /// </summary>
    public static string NewId(IEnumerable<FtTemplate> taken)
    {
        int next = taken
                   .Select(t => t.Id)
                   .Where(id => id.StartsWith(OfficePrefix, StringComparison.Ordinal))
                   .Select(id => int.TryParse(id[OfficePrefix.Length..], NumberStyles.None,
                       CultureInfo.InvariantCulture, out int n) ? n : 0)
                   .DefaultIfEmpty()
                   .Max() + 1;

        return OfficePrefix + next.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whether a template describes a footing of <paramref name="piles"/> set out as a
    /// <paramref name="triangular"/> grid.
    /// </summary>
    public static bool Fits(FtTemplate template, int piles, bool triangular) =>
        template.Piles.Contains(piles) && (template.Plan == FtPlan.Triangle) == triangular;

    private static void Forget(string folder, string id, bool keepPicture)
    {
        if (!Directory.Exists(folder))
            return;

        foreach (string path in Directory.GetFiles(folder, "*.json"))
        {
            IReadOnlyList<FtTemplate> templates;
            // Unlike Load, only IOException is skipped here; other read failures propagate to the
            // caller.
            try { templates = FootingTemplates.Parse(File.ReadAllText(path)); }
            catch (IOException) { continue; }

            // Files without the id are left untouched.
            if (templates.All(t => t.Id != id))
                continue;

            // Other templates sharing the file are written back, so deleting one never drops its
            // neighbours.
            List<FtTemplate> left = templates.Where(t => t.Id != id).ToList();
            if (left.Count == 0)
                File.Delete(path);
            else
                File.WriteAllText(path, FootingTemplates.Serialize(left));
        }

        // PicturePath uses the same underscore mapping as the data file, so the picture follows
        // the id's file name.
        if (!keepPicture && File.Exists(PicturePath(folder, id)))
            File.Delete(PicturePath(folder, id));
    }

    /// <summary>
    /// The base name an id is stored under: every character a file name does not take
    /// becomes an underscore.
    /// </summary>
    private static string FileName(string id) =>
        new(id.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
}
