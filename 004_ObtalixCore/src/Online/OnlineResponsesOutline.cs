using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Online
{
    /// <summary>
    /// The player's wire contract, parsed defensively like the rest — a malformed body becomes
    /// a Failure, never a crash, and rows the contract cannot be made into are skipped, not zeroed.
    /// </summary>
    public static partial class OnlineResponses
    {
        public static ApiResult<CourseOutline> CourseOutline(int status, string body)
        {
            if (status != 200) return FailWith<CourseOutline>(status, body);
            if (ParseObject(body) is not JsonObject o) return ApiResult<CourseOutline>.Failure(ApiError.Server);
            // Both the course object and the sections array are required; a body missing either
            // one is a failure rather than an empty outline.
            if (o["course"] is not JsonObject c || o["sections"] is not JsonArray secs)
                return ApiResult<CourseOutline>.Failure(ApiError.Server);

            // A section with no lessons array becomes an empty section, and the outline filter
            // below then drops it.
            var section = new Func<JsonObject, PlayerSection>(s =>
            {
                if (s["lessons"] is not JsonArray lessons)
                    return new PlayerSection(Json.Text(s["title"]), []);
                return new PlayerSection(Json.Text(s["title"]),
                    lessons.OfType<JsonObject>()
                        .Select(l => new PlayerLesson(Json.Int(l["id"]), Json.Text(l["title"]),
                            Json.TextOrNull(l["duration"]), Flag(l["completed"]), Flag(l["can_watch"]),
                            Json.Text(l["embed_url"]))
                            { Files = Files(l["files"] as JsonArray) })
                        .Where(l => l.Id > 0)
                        .ToList());
            });

            // A resume id of zero or less, which is what a missing one reads as, is passed on as
            // null, meaning nothing to resume.
            var resumeId = Json.Int(o["resume_lesson_id"]);
            var docsUrl = Json.TextOrNull(o["docs_url"]);
            return ApiResult<CourseOutline>.Success(new CourseOutline(
                Json.Int(c["id"]), Json.Text(c["title"]), Json.TextOrNull(c["url"]),
                Json.Int(o["lessons_count"]), Json.Int(o["lessons_completed"]), resumeId > 0 ? resumeId : null,
                secs.OfType<JsonObject>().Select(section).Where(s => s.Lessons.Count > 0).ToList())
            { Docs = Docs(o["docs"] as JsonArray), DocsUrl = docsUrl });
        }

        /// <summary>
        /// The course's reference documentation, nested as the portal sends it; a row without an
        /// id is skipped.
        /// </summary>
        private static IReadOnlyList<CourseDoc> Docs(JsonArray? nodes) => (nodes ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(n => new CourseDoc(Json.Text(n["id"]), Json.Text(n["title"]),
                Docs(n["children"] as JsonArray)))
            .Where(d => d.Id.Length > 0)
            .ToList();

        /// <summary>Whether the portal accepted the lesson as complete.</summary>
        public static ApiResult<bool> LessonComplete(int status, string body) =>
            status == 200 ? ApiResult<bool>.Success(true) : FailWith<bool>(status, body);

        // The files behind one lesson; a file without an id or a name is skipped.
        private static List<VideoFileInfo> Files(JsonArray? arr) => (arr ?? new JsonArray())
            .OfType<JsonObject>()
            .Select(f => new VideoFileInfo(Json.Int(f["id"]), Json.Text(f["title"]),
                Json.Text(f["file_name"]),
                Json.Text(f["size_label"]), Flag(f["can_download"])))
            .Where(f => f.Id > 0 && f.FileName.Length > 0)
            .ToList();

        /// <summary>
        /// Only a real JSON true is true; strings, numbers and missing values are all false.
        /// </summary>
        private static bool Flag(JsonNode? node) =>
            node is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    }
}
