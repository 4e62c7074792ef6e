/*
 * Maps the status and body from each video endpoint to an ApiResult. A non-200 status goes to
 * FailWith. A body that is not a JSON object, or lacks its required array or positive id, becomes
 * ApiError.Server. Nested arrays (hits, chapters, files) that are missing or not arrays read as
 * empty, so they never fail the parent. No state is shared, so the methods can be called in any
 * order.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Online
{
    /// <summary>
    /// The video library wire contract: the catalogue's software terms, the search, and one
    /// video's chapters and files.
    /// </summary>
    public static partial class OnlineResponses
    {
        /// <summary>GET /videos/terms - the software the catalogue spans.</summary>
        public static ApiResult<IReadOnlyList<string>> VideoTerms(int status, string body)
        {
            // FailWith chooses the error from the body's "error" code and falls back on the
            // status, so 401 gives Unauthorized and anything else gives Server.
            if (status != 200) return FailWith<IReadOnlyList<string>>(status, body);
            // ParseObject yields null for unparseable or non-object JSON, so the null-conditional
            // access turns both a bad body and a missing "terms" array into one Server failure.
            if (ParseObject(body)?["terms"] is not JsonArray terms)
                return ApiResult<IReadOnlyList<string>>.Failure(ApiError.Server);
            // Entries that Json.Text reads as empty are dropped rather than listed as blanks.
            return ApiResult<IReadOnlyList<string>>.Success(
                terms.Select(t => Json.Text(t)).Where(t => t.Length > 0).ToList());
        }

        /// <summary>GET /videos/search. Rows the body cannot be made into are skipped,
        /// one odd row never empties the result.</summary>
        public static ApiResult<VideoSearchResult> VideoSearch(int status, string body)
        {
            if (status != 200) return FailWith<VideoSearchResult>(status, body);
            if (ParseObject(body) is not JsonObject o || o["videos"] is not JsonArray rows)
                return ApiResult<VideoSearchResult>.Failure(ApiError.Server);

            // Every row is built first, then any with a non-positive id is filtered out below.
            var videos = rows.OfType<JsonObject>().Select(v =>
            {
                var hits = (v["hits"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(h =>
                    new VideoHit(Json.Text(h["kind"]), Json.Int(h["seconds"]),
                        Json.Text(h["time"]), Json.Text(h["text"]), Json.Text(h["url"]))).ToList();
                return new VideoResult(Json.Int(v["id"]), Json.Text(v["title"]), Json.Text(v["software"]),
                    Json.TextOrNull(v["duration"]), Json.TextOrNull(v["thumbnail_url"]),
                    Json.Int(v["files_count"]), Json.Text(v["url"]), hits);
            }).Where(v => v.Id > 0).ToList();

            // A missing "all_url" gives null, not a failure.
            return ApiResult<VideoSearchResult>.Success(new VideoSearchResult(videos, Json.TextOrNull(o["all_url"])));
        }

        /// <summary>GET /videos/:id. Never a Success without an identity, so a bad body cannot
        /// become an empty player.</summary>
        public static ApiResult<VideoDetail> VideoDetail(int status, string body)
        {
            if (status != 200) return FailWith<VideoDetail>(status, body);
            // The id is checked before chapters or files are read. A body without a positive id,
            // such as {"id":0}, fails as Server.
            if (ParseObject(body) is not JsonObject o || Json.Int(o["id"]) <= 0)
                return ApiResult<VideoDetail>.Failure(ApiError.Server);

            var chapters = (o["chapters"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(c =>
                new VideoChapterInfo(Json.Text(c["title"]), Json.Int(c["seconds"]),
                    Json.Text(c["time"]), Json.Text(c["url"]))).ToList();
            // Only the id is checked here. Unlike the lesson Files reader, a file with an empty
            // file_name is kept. can_download counts only when it is a JSON true.
            var files = (o["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Select(f =>
                new VideoFileInfo(Json.Int(f["id"]), Json.Text(f["title"]), Json.Text(f["file_name"]),
                    Json.Text(f["size_label"]), (f["can_download"] as JsonValue)?.TryGetValue<bool>(out var g) == true && g))
                .Where(f => f.Id > 0).ToList();

            return ApiResult<VideoDetail>.Success(new VideoDetail(
                Json.Int(o["id"]), Json.Text(o["title"]), Json.TextOrNull(o["excerpt"]),
                Json.Text(o["software"]), Json.TextOrNull(o["duration"]),
                Json.TextOrNull(o["thumbnail_url"]), Json.Text(o["url"]),
                (o["can_watch"] as JsonValue)?.TryGetValue<bool>(out var w) == true && w,
                chapters, files, Json.TextOrNull(o["embed_url"])));
        }
    }
}
