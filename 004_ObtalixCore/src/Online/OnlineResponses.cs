using System;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Online
{
    /// <summary>
    /// The portal's wire contract, parsed defensively. A body that cannot be read becomes a
    /// failure, mostly ApiError.Server, so the UI has one failure to render and one to log.
    /// Pure and stateless.
    /// </summary>
    public static partial class OnlineResponses
    {
        // ---- portal relink ---------------------------------------------------------------

        /// <summary>POST /api/v2/addin/web-login. A URL, or a failure when none is usable.</summary>
        public static ApiResult<string> WebLogin(int status, string body)
        {
            if (status != 200) return FailWith<string>(status, body);
            var url = Json.TextOrNull(ParseObject(body)?["url"]);
            return url is null ? ApiResult<string>.Failure(ApiError.Server)
                               : ApiResult<string>.Success(url);
        }

        // ---- your courses ----------------------------------------------------------------

        /// <summary>POST /api/v2/addin/feedback -&gt; the ticket number the host shows to the
        /// person. No number is a failure, never a success without one.</summary>
        public static ApiResult<string> Feedback(int status, string body)
        {
            // A 429 is answered before the generic failure path, so the person sees a fixed Thai
            // "too frequent" notice instead of whatever the portal's body says.
            if (status == 429) return ApiResult<string>.Failure(ApiError.Server, "ส่งถี่เกินไป — ลองใหม่ในอีกสักครู่");
            if (status is not (200 or 201)) return FailWith<string>(status, body);
            // GetValue<string> throws when "number" is present but is not a JSON string, such as a
            // bare number; only a missing field or an unparseable body falls through to the empty
            // text.
            var number = ParseObject(body)?["number"]?.GetValue<string>() ?? string.Empty;
            return number.Length > 0 ? ApiResult<string>.Success(number)
                                     : ApiResult<string>.Failure(ApiError.Server);
        }

        /// <summary>POST /api/v2/addin/license -&gt; the signed ticket, verbatim. Both the
        /// ticket and its signature must be present.</summary>
        public static ApiResult<SignedTicket> License(int status, string body)
        {
            if (status != 200) return FailWith<SignedTicket>(status, body);
            var o = ParseObject(body);
            var ticket = Json.TextOrNull(o?["ticket"]);
            var signature = Json.TextOrNull(o?["signature"]);
            return ticket is null || signature is null
                ? ApiResult<SignedTicket>.Failure(ApiError.Server)
                : ApiResult<SignedTicket>.Success(new SignedTicket(ticket, signature));
        }

        /// <summary>GET /api/v2/addin/courses. Rows the body cannot be made into are skipped —
        /// one odd row never empties the whole list.</summary>
        public static ApiResult<CourseList> Courses(int status, string body)
        {
            if (status != 200) return FailWith<CourseList>(status, body);
            var o = ParseObject(body);
            if (o?["courses"] is not JsonArray rows) return ApiResult<CourseList>.Failure(ApiError.Server);

            var courses = rows.OfType<JsonObject>()
                .Select(c =>
                {
                    var id = Json.Int(c["id"]);
                    var title = Json.Text(c["title"]);
                    var thumb = Json.TextOrNull(c["thumbnail_url"]);
                    // A percentage outside 0..100 is the portal's bug; the UI never shows it.
                    var progress = Math.Clamp(Json.Int(c["progress"]), 0, 100);
                    var done = Json.Int(c["lessons_completed"]);
                    var total = Json.Int(c["lessons_count"]);
                    var current = Json.TextOrNull(c["next_lesson"]);
                    // Only a real JSON true counts; a string "true", a number or a missing field
                    // all read as not finished.
                    var finished = (c["completed"] as JsonValue)?.TryGetValue<bool>(out var f) == true && f;
                    // An unreadable date is no date.
                    DateTimeOffset? last = DateTimeOffset.TryParse(Json.Text(c["last_activity_at"]),
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;
                    return new EnrolledCourse(id, title, thumb, progress, done, total, current, finished,
                        last, Json.Text(c["course_url"]), Json.Text(c["resume_url"]));
                })
                .Where(c => c.Id > 0) // a row without an identity is not a row
                .ToList();

            // This is reached only after o["courses"] proved to be an array, so o is non-null
            // here.
            return ApiResult<CourseList>.Success(
                new CourseList(courses, Json.TextOrNull(o["all_url"])));
        }

        /// <summary>
        /// The seat heartbeat: active on a 200 that says so; on a 409 either the seat is held by
        /// other devices or another device stopped this one. Anything else is unknown.
        /// </summary>
        public static SeatState Heartbeat(int status, string body)
        {
            var o = ParseObject(body);
            // A 200 whose "active" is missing or false falls through and ends as Unknown, not
            // Active.
            if (status == 200 && Flag(o?["active"])) return SeatState.Active;
            if (status != 409) return SeatState.Unknown;

            // Only a 409 gets this far; any reason other than the two known ones is Unknown.
            return Json.Text(o?["reason"]) switch
            {
                "in_use" => SeatState.InUse(
                    (o?["in_use"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .Select(h => new SeatHolder(Json.Int(h["device_id"]), Json.Text(h["name"]),
                            Json.TextOrNull(h["revit_version"]),
                            DateTimeOffset.TryParse(Json.Text(h["active_at"]), CultureInfo.InvariantCulture,
                                DateTimeStyles.None, out var at) ? at : null))
                        .ToList(),
                    Math.Max(1, Json.Int(o?["limit"]))),
                "stopped" => SeatState.Stopped(Json.TextOrNull(o?["stopped_by"]?["name"]),
                    Json.IntOrNull(o?["stopped_by"]?["device_id"])),
                _ => SeatState.Unknown,
            };
        }

        /// <summary>
        /// POST /api/v2/addin/takeover. 422 carries 'password', 429 carries the step-up
        /// lockout — both narrated in Thai.
        /// </summary>
        public static ApiResult<bool> Takeover(int status, string body)
        {
            if (status == 200) return ApiResult<bool>.Success(true);
            var o = ParseObject(body);
            // Only a 422 whose error code is "password" becomes ApiError.Password; any other 422
            // goes through the shared failure mapping.
            if (status == 422 && Json.Text(o?["error"]) == "password")
                return ApiResult<bool>.Failure(ApiError.Password,
                    Json.TextOrNull(o?["message"]) ?? "รหัสผ่านไม่ถูกต้อง");
            // A 429 here is the step-up lockout, so it carries a fixed Thai message instead of the
            // portal's own text.
            if (status == 429)
                return ApiResult<bool>.Failure(ApiError.Server, "ลองหลายครั้งเกินไป — รอสักครู่แล้วลองใหม่");
            return FailWith<bool>(status, body);
        }

        // Shared with the other parts of this class.
        internal static ApiResult<T> FailWith<T>(int status, string body) => Fail<T>(status, body);
        /// <summary>
        /// Parse only ever returns a JsonObject or null, so a body that is valid JSON but an array
        /// or a scalar also yields null.
        /// </summary>
        internal static JsonNode? ParseObject(string body) => Parse(body);

        /// <summary>
        /// A session token and the account it belongs to; both must be present. Login funnels
        /// here too.
        /// </summary>
        public static ApiResult<TokenGrant> Token(int status, string body, DateTimeOffset now)
        {
            // Any status other than 200, Login's included, is mapped through Fail, which reads the
            // portal's error code.
            if (status != 200) return Fail<TokenGrant>(status, body);
            var json = Parse(body);
            var token = Text(json?["token"]);
            var account = Account(json, now);
            // An empty token fails the same way as a missing one; the account must also have an
            // email, or Account returns null.
            return token.Length > 0 && account is not null
                ? ApiResult<TokenGrant>.Success(new TokenGrant(token, account))
                : ApiResult<TokenGrant>.Failure(ApiError.Server);
        }

        /// <summary>GET /api/v2/addin/me.</summary>
        public static ApiResult<OnlineAccount> Me(int status, string body, DateTimeOffset now)
        {
            if (status != 200) return Fail<OnlineAccount>(status, body);
            var account = Account(Parse(body), now);
            return account is not null
                ? ApiResult<OnlineAccount>.Success(account)
                : ApiResult<OnlineAccount>.Failure(ApiError.Server);
        }

        /// <summary>GET /api/v2/addin/family-library.</summary>
        public static ApiResult<FamilyCatalog> Families(int status, string body)
        {
            if (status != 200) return Fail<FamilyCatalog>(status, body);
            var catalog = FamilyCatalog.Parse(Parse(body));
            return catalog is not null
                ? ApiResult<FamilyCatalog>.Success(catalog)
                : ApiResult<FamilyCatalog>.Failure(ApiError.Server);
        }

        /// <summary>
        /// The known errors by the code they ship in, whatever the status is called; an unknown
        /// code is Unauthorized on 401 and Server otherwise. The portal's message travels along
        /// when it sent one.
        /// </summary>
        private static ApiResult<T> Fail<T>(int status, string body)
        {
            var json = Parse(body);
            var code = Text(json?["error"]);
            var message = Text(json?["message"]);
            // The code field decides the error before the status does, so a 403 carrying
            // "device_limit" still becomes DeviceLimit.
            var error = code switch
            {
                "invalid_grant" => ApiError.InvalidGrant,
                "device_limit" => ApiError.DeviceLimit,
                "disabled" => ApiError.Disabled,
                "credentials" => ApiError.Credentials,
                _ => status == 401 ? ApiError.Unauthorized : ApiError.Server,
            };
            // A message is passed on only when the body parsed and held non-empty text; otherwise
            // the failure carries null.
            return ApiResult<T>.Failure(error, json is null || message.Length == 0 ? null : message);
        }

        private static OnlineAccount? Account(JsonNode? json, DateTimeOffset now)
        {
            var user = json?["user"];
            var name = Text(user?["name"]);
            var email = Text(user?["email"]);
            // An account with no email is treated as no account, while a missing name just becomes
            // empty text.
            if (email.Length == 0) return null;
            var owns = json?["owns"];
            // Missing or non-integer counts read as 0. The time of this reading is passed in as
            // now rather than taken from the clock.
            return new OnlineAccount(name, email, Number(owns?["courses"]), Number(owns?["products"]), now);
        }

        private static JsonNode? Parse(string body)
        {
            // Only JsonException is caught, so a body that is not JSON becomes null instead of
            // throwing.
            try { return JsonNode.Parse(body) as JsonObject; }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Anything that is not a JSON string, null included, reads as empty text rather than being
        /// converted.
        /// </summary>
        private static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : string.Empty;

        private static int Number(JsonNode? node) => node is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;
        /// <summary>
        /// A 429 sign-in is answered before Token runs, with a fixed Thai "too many attempts"
        /// notice.
        /// </summary>
        public static ApiResult<TokenGrant> Login(int status, string body, DateTimeOffset now)
            => status == 429
                ? ApiResult<TokenGrant>.Failure(ApiError.Server, "ลองหลายครั้งเกินไป — รอสักครู่แล้วลองใหม่")
                : Token(status, body, now);

        /// <summary>GET /devices.</summary>
        public static ApiResult<LinkedDevices> Devices(int status, string body)
        {
            if (status != 200) return Fail<LinkedDevices>(status, body);
            if (Parse(body) is not JsonObject o) return ApiResult<LinkedDevices>.Failure(ApiError.Server);
            // A missing "devices" array still gives a success, with an empty device list and the
            // counts as sent.
            var rows = o["devices"] as JsonArray ?? new JsonArray();
            return ApiResult<LinkedDevices>.Success(new LinkedDevices(
                Json.Int(o["installed"]), Json.Int(o["max_devices"]), Json.Int(o["concurrent"]),
                rows.OfType<JsonObject>().Select(d => new LinkedDevice(
                    Json.Int(d["id"]), Json.Text(d["name"]), Json.TextOrNull(d["revit_version"]),
                    Json.TextOrNull(d["addin_version"]),
                    DateTimeOffset.TryParse(Json.Text(d["last_seen_at"]), CultureInfo.InvariantCulture,
                        DateTimeStyles.None, out var seen) ? seen : null,
                    Json.TextOrNull(d["status"]) ?? "idle",
                    (d["this"] as JsonValue)?.TryGetValue<bool>(out var self) == true && self))
                    .ToList()));
        }

        public static ApiResult<bool> RevokeDevice(int status, string body)
            => status == 200 ? ApiResult<bool>.Success(true) : Fail<bool>(status, body);
    }
}
