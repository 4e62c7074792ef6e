using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Obtalix.Core.Export;
using Obtalix.Core.ProjectInfo;

namespace Obtalix.Core.Permits;

/// <summary>
/// A folder of JSON files, one per project. Plain files so the whole folder can be copied or
/// backed up and a project reopens exactly as it was left.
/// </summary>
public sealed class FilePermitLibrary
{
    /// <summary>Roaming application data — one shared place per machine.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "OBTALIX", "Revit", "permits");

    private readonly string directory;

    /// <summary>
    /// One options instance is shared by writing and reading, so both sides use the same encoder
    /// and layout.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        // Thai has to read as Thai where a person opens the file to look
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    public FilePermitLibrary(string directory) => this.directory = directory;

    public IReadOnlyList<PermitLibraryEntry> List()
    {
        // A library that has never been saved to reads as empty rather than failing.
        if (!Directory.Exists(directory)) return Array.Empty<PermitLibraryEntry>();

        // Files that cannot be read or have no usable code are dropped, and the newest update
        // comes first.
        return Directory.EnumerateFiles(directory, "*.json")
            .Select(Read)
            .OfType<PermitLibraryEntry>()
            .OrderByDescending(e => e.UpdatedAt)
            .ToList();
    }

    public PermitLibraryEntry? Find(string projectCode)
    {
        // A code that reduces to an empty key matches nothing, so blank codes never find an entry.
        var key = PermitLibraryEntry.Key(projectCode);
        return key.Length == 0 ? null : List().FirstOrDefault(e => PermitLibraryEntry.Key(e.ProjectCode) == key);
    }

    /// <summary>
    /// Does keeping <paramref name="entry"/> replace an entry of another project? Yes when its
    /// code is already kept and belongs to a different project.
    /// </summary>
    public bool WouldReplaceAnother(PermitLibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The lookup goes by the file name itself, so two codes that Key or Sanitize fold together
        // collide here.
        var path = PathFor(entry.ProjectCode);
        var existing = List().FirstOrDefault(e => PathFor(e.ProjectCode) == path);
        return existing is not null && existing.ProjectIdentity != entry.ProjectIdentity;
    }

    public void Save(PermitLibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // The code names the file, so an entry without a keepable code has nowhere to go.
        if (!PermitLibraryEntry.CanKeep(entry.ProjectCode))
            throw new ArgumentException("โครงการต้องมีรหัสก่อนเก็บลงคลัง", nameof(entry));

        // Creating the folder first lets the first save work on a machine that has none yet.
        Directory.CreateDirectory(directory);
        // Saving overwrites whatever file the same key already named; call WouldReplaceAnother
        // first to warn before another project's file is lost.
        File.WriteAllText(PathFor(entry.ProjectCode), JsonSerializer.Serialize(new Dto
        {
            ProjectCode = entry.ProjectCode.Trim(),
            ProjectIdentity = entry.ProjectIdentity.ToString("D"),
            UpdatedAt = entry.UpdatedAt.ToString("o", CultureInfo.InvariantCulture),
            Values = ProjectInfoFields.All.ToDictionary(f => f.ToString(), f => entry.Values.Get(f)),
            Permit = entry.Permit.ToJson(),
        }, Options));
    }

    /// <summary>One file per project code.</summary>
    private string PathFor(string code)
    {
        // A key that sanitizes to nothing still gets a file name, "_.json", rather than a bare
        // ".json".
        var safe = ExportNaming.Sanitize(PermitLibraryEntry.Key(code));
        return Path.Combine(directory, (safe.Length == 0 ? "_" : safe) + ".json");
    }

    private static PermitLibraryEntry? Read(string path)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<Dto>(File.ReadAllText(path), Options);
            if (dto is null || !PermitLibraryEntry.CanKeep(dto.ProjectCode)) return null;

            // Only fields the program knows are taken back in; unknown names and null values in
            // the file are ignored.
            var values = ProjectInfoValues.Empty;
            foreach (var field in ProjectInfoFields.All)
                if (dto.Values is not null && dto.Values.TryGetValue(field.ToString(), out var v) && v is not null)
                    values = values.With(field, v);

            // A missing or malformed identity becomes Guid.Empty and a bad timestamp becomes the
            // default value, so such entries sort last instead of failing.
            Guid.TryParse(dto.ProjectIdentity, out var identity);
            DateTimeOffset.TryParse(dto.UpdatedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at);
            // A permit blob that does not parse starts over as empty data rather than dropping the
            // entry.
            return new PermitLibraryEntry(dto.ProjectCode, identity, values, PermitData.FromJson(dto.Permit) ?? PermitData.Empty, at);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null; // one unreadable file does not take the others down
        }
    }

    /// <summary>
    /// Dates and the identity are kept as strings so a hand-edited value fails softly in Read
    /// instead of throwing for the whole file.
    /// </summary>
    private sealed class Dto
    {
        public string? ProjectCode { get; set; }
        public string? ProjectIdentity { get; set; }
        public string? UpdatedAt { get; set; }
        public Dictionary<string, string?>? Values { get; set; }
        public string? Permit { get; set; }
    }
}
