/*
 * Round-trips a member's key, kind, end node keys and offset through JSON, and Parse returns null
 * for blank or malformed text instead of throwing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Obtalix.Core.QuickStructure;

/// <summary>บันทึกลง Entity Schema</summary>
public sealed record QsRecord(
    string Key, QsKind Kind,
    string StartNode, string EndNode,
    // เยื้องเป็นมิลลิเมตร
    double OffsetMm)
{
    public const string Purpose = "quick-structure";

    public string ToJson() => JsonSerializer.Serialize(this);
    public static QsRecord? Parse(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        try { return JsonSerializer.Deserialize<QsRecord>(json); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Copies only these five fields from the member.
    /// </summary>
    public static QsRecord Of(QsMember m) => new(m.Key, m.Kind, m.StartNode, m.EndNode, m.OffsetMm);
}
