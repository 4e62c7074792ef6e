namespace Obtalix.Core.Rebar;

/// <summary>The footing-template store path, and the helpers that read, merge and write the
/// office store.</summary>
public static class FootingTemplateStore {
    /// <summary><c>%APPDATA%\OBTALIX\Revit\rebar\footing-templates.json</c>.</summary>
    public static string DefaultPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     "OBTALIX", "Revit", "rebar", "footing-templates.json");

    /// <summary>The shipped templates with the office store applied: an office row with the same
    /// id replaces the shipped one in place; a new id is appended. Order: shipped first, so a new
    /// row lands below the shipped rows.</summary>
    public static IReadOnlyList<FtTemplate> Merge(IReadOnlyList<FtTemplate> shipped,
                                                  IReadOnlyList<FtTemplate> office) {
        // ToDictionary throws on a duplicate office id, so the office list must hold each id only
        // once.
        var byId = office.ToDictionary(t => t.Id, StringComparer.Ordinal);
        var merged = shipped.Select(t => byId.TryGetValue(t.Id, out var o) ? o : t).ToList();
        // Office rows with new ids keep their office order and always come after every shipped
        // row.
        merged.AddRange(office.Where(o => shipped.All(s => s.Id != o.Id)));
        return merged;
    }

    /// <summary>Whether <paramref name="office"/> holds a template equal to
    /// <paramref name="template"/> (record value equality).</summary>
    public static bool IsOffice(FtTemplate template, IReadOnlyList<FtTemplate> office)
        => office.Any(o => o == template);

    /// <summary><paramref name="office"/> with <paramref name="template"/> stored under its own
    /// Id: any entry with that Id is removed and the template is appended as the newest entry.</summary>
    public static IReadOnlyList<FtTemplate> Put(IReadOnlyList<FtTemplate> office, FtTemplate template) {
        // Removing first and then appending moves a re-saved template to the end, so the newest
        // edit always appears last in the store.
        var rest = office.Where(t => t.Id != template.Id).ToList();
        rest.Add(template);
        return rest;
    }

    /// <summary>Office entries only; an absent or unreadable file yields none.</summary>
    public static IReadOnlyList<FtTemplate> Load(string path) {
        if (!File.Exists(path)) return [];                              // fresh install: no office store
        // Parse errors are not caught here, so a malformed store file reaches the caller; only I/O
        // and access failures give an empty list.
        try { return FootingTemplates.Parse(File.ReadAllText(path)); }
        catch (IOException) { return []; }                              // file locked / unreadable
        catch (UnauthorizedAccessException) { return []; }              // access denied
    }

    public static void Save(string path, IReadOnlyList<FtTemplate> office) {
        // The whole office list is written on every save, so the caller must pass the full store
        // and not just the changed rows.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);        // first save creates the folder itself
        File.WriteAllText(path, FootingTemplates.Serialize(office));
    }
}
