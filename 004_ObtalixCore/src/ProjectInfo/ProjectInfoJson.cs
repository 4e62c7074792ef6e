using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using Obtalix.Core.Provenance;

namespace Obtalix.Core.ProjectInfo;

/// <summary>
/// Serialises/deserialises a <see cref="ProjectInfoRecord"/> to/from its JSON envelope. Shape:
///
/// <code>
/// {
///   "schema_version": 1,
///   "project_identity": "8d3f6c2e-6c2c-4b5e-9f2a-1a2b3c4d5e6f",
///   "updated_at": "2026-…",
///   "values": { "ProjectCode": "…", …the rest of the 10 fields… }
/// }
/// </code>
/// </summary>
public static class ProjectInfoJson
{
  /// <summary>
  /// The shape every reader here must agree on — indented, with relaxed escaping so non-ASCII
  /// text stays readable, and null members left out. Not public — handed to
  /// <see cref="JsonSerializer"/> directly.
  /// </summary>
  private static readonly JsonSerializerOptions Options = new()
  {
    WriteIndented = true,
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
  };

  /// <summary>Render <paramref name="record"/> as the envelope above.</summary>
  public static string Write(ProjectInfoRecord record)
  {
    // A null record throws here rather than rendering an empty envelope.
    ArgumentNullException.ThrowIfNull(record);
    var dto = new Dto
    {
      SchemaVersion = record.SchemaVersion.Value,
      ProjectIdentity = record.ProjectIdentity.ToString("D"),
      UpdatedAt = record.UpdatedAt?.ToString("o"),
      Values = ProjectInfoFields.All.ToDictionary(
        static field => field.ToString(),
        field => record.Values.Get(field)),
    };
    return JsonSerializer.Serialize(dto, Options);
  }

  /// <summary>
  /// Parse <paramref name="json"/>; <c>null</c> when it is not recognisable as this family's
  /// envelope at all (<c>null</c>/malformed, or the project's <c>project_identity</c> missing or
  /// unparseable — without a valid project identity there is no project to read). Unknown
  /// <c>values</c> keys are skipped; known keys the envelope left out simply stay at their
  /// <see cref="ProjectInfoValues.Empty"/> default.
  /// </summary>
  public static ProjectInfoRecord? TryRead(string? json)
  {
    if (string.IsNullOrWhiteSpace(json))
    {
      return null;
    }

    Dto? dto;
    try
    {
      // Malformed JSON surfaces as JsonException and is folded into the same null result as a
      // blank input.
      dto = JsonSerializer.Deserialize<Dto>(json, Options);
    }
    catch (JsonException)
    {
      return null;
    }

    // A missing, unparseable or all-zero identity rejects the whole envelope, so no record ever
    // leaves this method without a real project badge.
    if (dto is null || !Guid.TryParse(dto.ProjectIdentity, out var projectIdentity) || projectIdentity == Guid.Empty)
    {
      return null;
    }

    // Starting from Empty means any field the envelope omits, or sends as null, keeps its default
    // instead of failing the read.
    var values = ProjectInfoValues.Empty;
    foreach (var field in ProjectInfoFields.All)
    {
      // Only keys matching a field name exactly are read; unknown keys never reach the record, and
      // a null "values" object reads as all-empty.
      if (dto.Values?.TryGetValue(field.ToString(), out var raw) == true && raw is not null)
      {
        values = values.With(field, raw);
      }
    }

    // A missing or unparseable stamp becomes null rather than rejecting the record; the stamp is
    // optional.
    DateTimeOffset? updatedAt = DateTimeOffset.TryParse(dto.UpdatedAt, out var parsed)
      ? parsed
      : null;
    // The schema version is carried as read, even when unsupported; callers check IsReadable
    // before trusting the values.
    return new ProjectInfoRecord(
      new SchemaVersion(dto.SchemaVersion),
      projectIdentity,
      values,
      updatedAt);
  }

  /// <summary>The raw serialisation shape — string identity, snake_case keys, no rich types.</summary>
  private sealed class Dto
  {
    [JsonPropertyName("schema_version")]
    public int SchemaVersion { get; set; }

    [JsonPropertyName("project_identity")]
    public string? ProjectIdentity { get; set; }

    [JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; set; }

    [JsonPropertyName("values")]
    public Dictionary<string, string>? Values { get; set; }
  }
}
