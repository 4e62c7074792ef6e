/*
 * Turns a course's syllabus JSON into an outline of titled sections and lessons, dropping untitled
 * lessons and sections left empty. It returns null when nothing remains, the root is not an object
 * with a sections array, or the JSON is malformed. A lesson keeps its link only if it is unlocked,
 * absolute http or https, and on the website's host.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Online;

/// <summary>A course's outline: overall progress and its sections.</summary>
public sealed record OutlineOf(int Progress, IReadOnlyList<OutlineSection> Sections);

/// <summary>The course's syllabus, read from its JSON. Anything unreadable or empty gives null.</summary>
public static class LessonOutline
{
    public static OutlineOf FromJson(string json, Uri website)
    {
        try
        {
            // A null json is parsed as the JSON literal null, so it returns null like any other
            // unusable root.
            if (JsonNode.Parse(json ?? "null") is not JsonObject root || root["sections"] is not JsonArray sections)
                return null;
            var parsed = sections.OfType<JsonObject>().Select(section =>
            {
                var title = Json.Text(section["title"]);
                // A missing lessons array gives no lessons, so the section is dropped below.
                var rows = section["lessons"] as JsonArray ?? new JsonArray();
                return new OutlineSection(title, rows.OfType<JsonObject>().Select(lesson =>
                {
                    var locked = Flag(lesson["locked"]);
                    Uri href = null;
                    // Locked lessons never get a page, even with a valid href.
                    var ok = !locked && Uri.TryCreate(Json.Text(lesson["href"]), UriKind.Absolute, out href)
                        && href.Scheme is "http" or "https";
                    // Only links on the course's own site are kept.
                    var page = ok && string.Equals(href.Host, website.Host, StringComparison.OrdinalIgnoreCase) ? href : null;
                    return new OutlineLesson(
                        Json.Text(lesson["title"]).Trim(), Json.Text(lesson["dur"]).Trim(), page,
                        Flag(lesson["done"]), Flag(lesson["active"]), locked);
                }).Where(lesson => lesson.Title.Length > 0).ToList());
            }).Where(section => section.Lessons.Count > 0).ToList();
            // pct is clamped, so 140 gives 100 and -5 gives 0.
            return parsed.Count == 0 ? null : new OutlineOf(Math.Clamp(Json.Int(root["pct"]), 0, 100), parsed);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Only a JSON boolean true counts, so a string or number here gives false.
    /// </summary>
    private static bool Flag(JsonNode node) => node is JsonValue value && value.TryGetValue(out bool flag) && flag;
}
