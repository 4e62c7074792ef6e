using System;
using Obtalix.Core.Provenance;

namespace Obtalix.Core.ProjectInfo;

/// <summary>
/// This family's own record — the 10 fields plus two synthetic keys (a
/// <see cref="ProjectIdentity"/> project badge + an explicit schema version), and an optional
/// <see cref="UpdatedAt"/> stamp.
/// <para>
/// Equality is structural over every member (standard <see cref="IEquatable{T}"/> via
/// <see langword="record"/>).
/// </para>
/// </summary>
public sealed record ProjectInfoRecord(
  SchemaVersion SchemaVersion,
  Guid ProjectIdentity,
  ProjectInfoValues Values,
  DateTimeOffset? UpdatedAt = null)
{
  /// <summary>
  /// Whether this record's schema version is one this code knows how to read.
  /// </summary>
  public bool IsReadable => SchemaVersion.IsSupported;

  /// <summary>
  /// The record a command writes next: <see cref="SchemaVersion.Current"/>,
  /// the existing <see cref="ProjectIdentity"/> when present (same project — edit in place,
  /// never a new badge) or <paramref name="identityIfNew"/> (the first write mints the badge).
  /// </summary>
  public static ProjectInfoRecord Next(
    ProjectInfoRecord? existing,
    ProjectInfoValues values,
    Guid identityIfNew,
    DateTimeOffset? updatedAt = null)
  {
    ArgumentNullException.ThrowIfNull(values);
    // An existing record always wins, so identityIfNew is ignored on every write after the first.
    var identity = existing?.ProjectIdentity ?? identityIfNew;
    // The empty-guid check covers both sources: a fresh write given Guid.Empty, and an existing
    // record built directly with an empty identity.
    if (identity == Guid.Empty)
    {
      throw new ArgumentException("โครงการต้องมีรหัสประจำตัว", nameof(identityIfNew));
    }

    return new ProjectInfoRecord(SchemaVersion.Current, identity, values, updatedAt);
  }

  /// <summary>
  /// The same project, re-saved for <em>this</em> file (copying the project means one project,
  /// not two). Carries <paramref name="source"/>'s values under <paramref name="source"/>'s
  /// project identity at the current schema version, stamped with <paramref name="updatedAt"/>.
  /// </summary>
  public static ProjectInfoRecord AdoptedFrom(ProjectInfoRecord source, DateTimeOffset? updatedAt = null)
  {
    ArgumentNullException.ThrowIfNull(source);
    // UpdatedAt comes from the argument, not from source, so an adopted record never inherits the
    // source's stamp.
    return new ProjectInfoRecord(
      SchemaVersion.Current,
      source.ProjectIdentity,
      source.Values,
      updatedAt);
  }
}
