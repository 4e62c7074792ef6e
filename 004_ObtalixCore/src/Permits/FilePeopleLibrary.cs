/*
 * Keeps a library of professional records as one indented JSON file per person, named by the
 * record's GUID, in a directory given to the constructor. Save creates the directory if needed and
 * overwrites that person's file. Delete removes the file. List reads every *.json file through the
 * same private Dto that Save writes, drops files that cannot be read and sorts the rest newest
 * first. Empty values and the timestamp are handled as text in the Dto, so blank fields are never
 * written.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Obtalix.Core.Permits;

/// <summary>
/// คลัง ว.1 ฉบับไฟล์ = <c>people/{guid}.json</c> คนละไฟล์
/// <para>
/// คลังคนเป็น "รายการ" เพิ่มได้ ลบได้ — จึงแยกเป็นไฟล์ละคน
/// </para>
/// </summary>
public sealed class FilePeopleLibrary : IPeopleLibrary
{
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // ภาษาไทยต้องอ่านในไฟล์ได้ตรงๆ ไม่ถูก escape
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly string _dir;

    public FilePeopleLibrary(string directory) => _dir = directory;

    /// <summary>%AppData%\OBTALIX\Revit\people</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "people");

    public IReadOnlyList<Professional> List()
    {
        // A missing directory reads as an empty library. Listing never creates it; only Save does.
        if (!Directory.Exists(_dir)) return Array.Empty<Professional>();
        // Read returns null for any bad file and OfType drops those. Records without UpdatedAt
        // count as MinValue, so they sort last.
        return Directory.EnumerateFiles(_dir, "*.json")
            .Select(Read)
            .OfType<Professional>()
            .OrderByDescending(p => p.UpdatedAt ?? DateTimeOffset.MinValue)
            .ToList();
    }

    public void Save(Professional person)
    {
        ArgumentNullException.ThrowIfNull(person);
        Directory.CreateDirectory(_dir);
        // ช่องว่างไม่ลงไฟล์ = ไฟล์เล็ก ดู diff ง่าย
        var dto = new Dto
        {
            Id = person.Id.ToString("D"),
            UpdatedAt = person.UpdatedAt?.ToString("o"),
            Values = person.Values.Where(kv => !string.IsNullOrEmpty(kv.Value))
                                  .ToDictionary(kv => kv.Key, kv => kv.Value),
        };
        // The file name comes only from Id, so saving the same Id again replaces the earlier file.
        File.WriteAllText(PathFor(person.Id), JsonSerializer.Serialize(dto, Options));
    }

    public void Delete(Guid id)
    {
        var path = PathFor(id);
        // Deleting an Id that has no file does nothing and does not throw.
        if (File.Exists(path)) File.Delete(path);
    }

    /// <summary>
    /// Format "D" is the hyphenated form without braces, the same text that Save writes into the Id
    /// field.
    /// </summary>
    private string PathFor(Guid id) => Path.Combine(_dir, id.ToString("D") + ".json");

    private static Professional? Read(string path)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(path), Options);
            // Both an unparsable Id and Guid.Empty are rejected. The Id inside the file is
            // trusted, and it is not checked against the file name.
            if (dto is null || !Guid.TryParse(dto.Id, out var id) || id == Guid.Empty)
                return null;
            // An unparsable UpdatedAt becomes null instead of failing the read, so that record
            // sorts last in List.
            return new Professional(id,
                dto.Values ?? new Dictionary<string, string>(),
                DateTimeOffset.TryParse(dto.UpdatedAt, out var at) ? at : null);
        }
        // ไฟล์เดียวเสียต้องไม่พังทั้งคลัง
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    private sealed class Dto
    {
        public string? Id { get; set; }
        public string? UpdatedAt { get; set; }
        public Dictionary<string, string>? Values { get; set; }
    }
}
