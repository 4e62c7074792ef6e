namespace Obtalix.Core.Cleanup;

/// <summary>
/// Id fields are strings compared ordinally throughout the cleanup.
/// </summary>
public sealed record CleanupView(string Id, string Name, string TypeName, CleanupGroup Group)
{
    public bool OnSheet { get; init; }
    public string? PrimaryId { get; init; }
    public string? TemplateId { get; init; }
    /// <summary>
    /// List fields default to empty rather than null, so callers can enumerate them without checks.
    /// </summary>
    public IReadOnlyList<string> FilterIds { get; init; } = System.Array.Empty<string>();
    public IReadOnlyList<string> ReferencedViewIds { get; init; } = System.Array.Empty<string>();
    public bool HasMarker { get; init; }
    public bool IsOpen { get; init; }

    /// <summary>The kind name of the board family that owns this view, or null.</summary>
    public string? OwnedBy { get; init; }

    /// <summary>Why a keep exists, as the user reads it, or null.</summary>
    public string? KeepReason { get; init; }

    /// <summary>The views this one takes along when it is deleted.</summary>
    public IReadOnlyList<string> CascadeIds { get; init; } = System.Array.Empty<string>();

    /// <summary>
    /// What the cascade would also erase: a count, and whether it reaches
    /// model content.
    /// </summary>
    public int CascadeCount { get; init; }
    /// <summary>
    /// True where the cascade reaches model content as well as views.
    /// </summary>
    public bool CascadeHitsModel { get; init; }
}

public sealed record CleanupTemplate(string Id, string Name)
{
    /// <summary>
    /// Empty by default, like the view lists.
    /// </summary>
    public IReadOnlyList<string> FilterIds { get; init; } = System.Array.Empty<string>();
    public bool IsDefault { get; init; }

    /// <summary>Shown on the same row as every keep.</summary>
    public string? OwnedBy { get; init; }
}
