using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.Annotate;

/// The engine's per-band <i>defaults</i> on disk.
/// One row per <see cref="AnnotateKind"/>; <see cref="For"/> and
/// <see cref="With"/> cover every kind.
public sealed class TagSettings
{
    /// Every kind must have a row — a config missing a kind is healed at load:
    /// the gaps fall back to <see cref="Fallback"/>'s defaults.
    private readonly IReadOnlyDictionary<AnnotateKind, TagSetting> _rows;

    /// <summary>
    /// Rows are looked up by kind, so a duplicate kind keeps only its first row and rows for kinds
    /// not in the enum are dropped. A null or empty source yields all fallbacks.
    /// </summary>
    private TagSettings(IEnumerable<TagSetting> rows) =>
        _rows = System.Enum.GetValues<AnnotateKind>().ToDictionary(k => k,
            k => rows.FirstOrDefault(r => r.Kind == k) ?? Fallback(k));

    /// <summary>
    /// Listed in enum declaration order, so the JSON and any UI stay in a stable order regardless
    /// of how rows arrived.
    /// </summary>
    public IReadOnlyList<TagSetting> All =>
        System.Enum.GetValues<AnnotateKind>().Select(k => _rows[k]).ToList();

    /// <summary>
    /// Never throws for a declared kind, since the constructor fills every enum value.
    /// </summary>
    public TagSetting For(AnnotateKind kind) => _rows[kind];

    /// A copy with one row swapped in.
    public TagSettings With(TagSetting row) =>
        new(All.Select(r => r.Kind == row.Kind ? row : r));

    /// Fills in missing type picks — and any other stale names — from the type
    /// names at hand: a row whose pick is empty or invalid gets the first listed
    /// name. Kinds with no names at hand have their pick cleared.
    public TagSettings Fill(IReadOnlyDictionary<AnnotateKind, IReadOnlyList<string>> types) =>
        new(All.Select(r => types.TryGetValue(r.Kind, out var names) && names.Count > 0
            ? r with { Type = r.Type is not null && names.Contains(r.Type) ? r.Type : names[0] }
            : r with { Type = null }));

    /// Each kind's placement, spelled out in pickers and tooltips.
    public static string Where(AnnotateKind kind) => kind switch
    {
        AnnotateKind.Room => "กลางห้อง",
        AnnotateKind.Wall => "กลางผนัง ห่างเข้าห้อง",
        AnnotateKind.Door => "กลางประตู ห่างเข้าห้อง",
        AnnotateKind.Window => "กลางหน้าต่าง ห่างเข้าห้อง",
        AnnotateKind.Floor => "ห่างจากกลางห้อง",
        AnnotateKind.Spot => "ใต้ Tag ห้อง",
        AnnotateKind.Dimension => "ห่างผนังเข้าห้อง",
        _ => "",
    };

    /// Each kind's display name.
    public static string Name(AnnotateKind kind) => kind switch
    {
        AnnotateKind.Room => "ห้อง (Room)",
        AnnotateKind.Wall => "ผนัง (Wall)",
        AnnotateKind.Door => "ประตู (Door)",
        AnnotateKind.Window => "หน้าต่าง (Window)",
        AnnotateKind.Floor => "พื้น (Floor)",
        AnnotateKind.Spot => "ระดับพื้น (Spot Elevation)",
        AnnotateKind.Dimension => "Dimension Style",
        _ => kind.ToString(),
    };

    /// Built-in defaults: most kinds sit 300 mm off; floor labels sit 900 mm off
    /// centre; spots and dimensions start at 600 mm.
    /// Only reached for kinds with no row at all.
    private static TagSetting Fallback(AnnotateKind kind) => kind switch
    {
        AnnotateKind.Room =>
            new(kind, Enabled: true, Type: null, Leader: false, TagTurn.Horizontal, 0),
        AnnotateKind.Floor =>
            new(kind, Enabled: true, Type: null, Leader: true, TagTurn.Horizontal, 900),
        AnnotateKind.Spot =>
            new(kind, Enabled: true, Type: null, Leader: false, TagTurn.Horizontal, 600),
        AnnotateKind.Dimension =>
            new(kind, Enabled: true, Type: null, Leader: false, TagTurn.Horizontal, 600),
        _ =>
            new(kind, Enabled: true, Type: null, Leader: false, TagTurn.Horizontal, 300),
    };

    /// <summary>
    /// Enums are written as their names, so reordering or renumbering AnnotateKind or TagTurn keeps
    /// saved files readable; renaming a member does not.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { Converters = { new JsonStringEnumConverter() } };

    public string ToJson() => JsonSerializer.Serialize(All, Json);

    public static TagSettings FromJson(string? json)
    {
        // Null, empty or whitespace-only text means nothing has been saved yet, not a fault.
        if (string.IsNullOrWhiteSpace(json)) return Default;
        try
        {
            // A literal JSON null deserializes to null and is treated as an empty list, giving all
            // defaults.
            return new TagSettings(
                JsonSerializer.Deserialize<List<TagSetting>>(json, Json) ?? []);
        }
        catch (JsonException)
        {
            // Malformed JSON drops the whole saved config rather than keeping its readable rows.
            return Default;
        }
    }

    /// Every kind at its <see cref="Fallback"/>.
    public static TagSettings Default { get; } = new(Array.Empty<TagSetting>());
}
