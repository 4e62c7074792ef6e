using System.Text.Json;
using System.Text.Json.Serialization;
using Obtalix.Core.Provenance;

namespace Obtalix.Core.Dimensions;

/// <summary>
/// One OBTALIX-managed element's identity record, stored as JSON in the element's shared
/// string parameter. The element's own unique id is the durable link, with the KhElementId
/// alongside for diagnostics.
/// </summary>
public sealed record ManagedElementRecord(
    string KhElementId,
    string RevitUniqueId,
    string Purpose,
    string? Side = null,
    string? Source = null,
    string? Detail = null)
{
   // Purpose values are the persistence contract.
   public const string GridDimension = "grid-dimension";
   /// <summary>
   /// These strings are stored in documents, so renaming one orphans every record already written
   /// with the old value.
   /// </summary>
   public const string WallDimension = "wall-dimension";
   public const string GridDimensionType = "grid-dimension-type";
   public const string SiteAreaLabel = "site-area-label";
   public const string SiteSideLabel = "site-side-label";
   public const string DoorWindowLegend = "door-window-legend";
   public const string LegendTextType = "legend-text-type";
   public const string LegendPicture = "legend-picture";
   public const string StandardTextType = "standard-text-type";
   public const string StandardDimensionType = "standard-dimension-type";
   public const string Standards = "obtalix-standards";
   public const string VicinityMapView = "vicinity-map-view";
   public const string RoofDetailView = "roof-detail-view";
   public const string FootingRebar = "footing-rebar";
   public const string FootingSheetPart = "footing-sheet-part";
   public const string BeamRebar = "beam-rebar";
   public const string SlabRebar = "slab-rebar";
   public const string StairRebar = "stair-rebar";
   public const string WallRebar = "wall-rebar";
   public const string FootingBars = "footing-bars";
   public const string DetailDimensionType = "detail-dimension-type";
   public const string BeamSheetPart = "beam-sheet-part";
   public const string VicinityMap = "vicinity-map";
   public const string BendingDraft = "bending-draft";
   public const string RebarBom = "rebar-bom";
   public const string ColumnSheetPart = "column-sheet-part";
   public const string SlabSheetPart = "slab-sheet-part";
   public const string StairSheetPart = "stair-sheet-part";

   /// <summary>
   /// Nulls are left out when writing, so an absent optional field and a blank one both read back
   /// as null.
   /// </summary>
   private static readonly JsonSerializerOptions Options = new()
   {
      WriteIndented = false,
      DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
   };

   /// <summary>
   /// Serialized form written into the element's shared parameter.
   /// </summary>
   public string ToJson() =>
       JsonSerializer.Serialize(new Dto(1, KhElementId, RevitUniqueId, Purpose, Side, Source, Detail), Options);

   /// <summary>
   /// Record from a stored value, or null when the value is not a supported OBTALIX record.
   /// Blank optional fields come back as null.
   /// </summary>
   public static ManagedElementRecord? Parse(string? json)
   {
      // A blank or empty parameter means the element holds no record, not a fault.
      if (string.IsNullOrWhiteSpace(json))
      {
         return null;
      }

      Dto? dto;
      try
      {
         dto = JsonSerializer.Deserialize<Dto>(json, Options);
      }
      catch (JsonException)
      {
         // Malformed text in the parameter yields no record instead of an exception, so one bad
         // element cannot stop a whole scan.
         return null;
      }

      // The three identity fields must be non-blank. Without RevitUniqueId, IsOnItsOwnElement
      // could not tell an original from a copy.
      if (dto is null
          || !new SchemaVersion(dto.SchemaVersion).IsSupported
          || string.IsNullOrWhiteSpace(dto.KhElementId)
          || string.IsNullOrWhiteSpace(dto.RevitUniqueId)
          || string.IsNullOrWhiteSpace(dto.Purpose))
      {
         return null;
      }

      return new(
          dto.KhElementId,
          dto.RevitUniqueId,
          dto.Purpose,
          string.IsNullOrWhiteSpace(dto.Side) ? null : dto.Side,
          string.IsNullOrWhiteSpace(dto.Source) ? null : dto.Source,
          string.IsNullOrWhiteSpace(dto.Detail) ? null : dto.Detail);
   }

   /// <summary>
   /// True when this record belongs to the element identified by <paramref name="uniqueId"/>.
   /// A review doc or export can duplicate a record onto another element; those copies must
   /// never be acted on as the original element.
   /// </summary>
   public bool IsOnItsOwnElement(string uniqueId) =>
       string.Equals(RevitUniqueId, uniqueId, StringComparison.Ordinal);

   /// <summary>
   /// The JSON property names are the stored format, so changing any of them leaves existing
   /// records unreadable.
   /// </summary>
   private sealed record Dto(
       [property: JsonPropertyName("schema_version")] int SchemaVersion,
       [property: JsonPropertyName("kh_element_id")] string KhElementId,
       [property: JsonPropertyName("revit_unique_id")] string RevitUniqueId,
       [property: JsonPropertyName("purpose")] string Purpose,
       [property: JsonPropertyName("side")] string? Side = null,
       [property: JsonPropertyName("source")] string? Source = null,
       [property: JsonPropertyName("detail")] string? Detail = null);
}
