using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;

namespace Obtalix.Core.Online
{
    /// <summary>
    /// The products portion of the wire contract — purchases, their downloads, the release
    /// notes — parsed defensively like the rest. Rows the contract cannot be made into are
    /// skipped, not zeroed.
    /// </summary>
    public static partial class OnlineResponses
    {
        public static ApiResult<IReadOnlyList<PurchasedProduct>> Purchases(int status, string body)
        {
            // Refusals go through the shared failure mapping; a 200 without a "products" array is
            // a server failure rather than an empty list.
            if (status != 200) return FailWith<IReadOnlyList<PurchasedProduct>>(status, body);
            if (ParseObject(body)?["products"] is not JsonArray items)
                return ApiResult<IReadOnlyList<PurchasedProduct>>.Failure(ApiError.Server);

            // Anything that is neither a family nor a model counts as a template.
            static PurchaseKind KindOf(string raw) => raw switch
            {
                "revit_family" => PurchaseKind.Family,
                "model" => PurchaseKind.Model,
                _ => PurchaseKind.Template,
            };

            // A product without any readable file is skipped, never given a fabricated file.
            return ApiResult<IReadOnlyList<PurchasedProduct>>.Success(
                items.OfType<JsonObject>()
                    .Select(p => new { p, id = Json.Int(p["id"]), title = Json.Text(p["title"]), kind = Json.Text(p["kind"]) })
                    .Select(x => new PurchasedProduct(x.id, x.title, KindOf(x.kind),
                        Json.TextOrNull(x.p["thumbnail_url"]),
                        (x.p["files"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .Select(f => new PurchasedFile(Json.Int(f["id"]),
                            Json.Text(f["title"]), Json.SafeFileName(Json.Text(f["file_name"]), $"file-{Json.Int(f["id"])}"),
                            Json.Long(f["file_size"]),
                            Json.TextOrNull(f["version"]),
                            Json.TextOrNull(f["sha256"]),
                            Json.IntOrNull(f["max_downloads"]),
                            Json.Int(f["used"]),
                            Json.IntOrNull(f["remaining"])))
                        .Where(f => f.Id > 0)
                        .ToList()))
                    .Where(p => p.Id > 0 && p.Files.Count > 0)
                    .ToList());
        }

        /// <summary>GET /releases/latest.</summary>
        public static ApiResult<ReleaseInfo?> Release(int status, string body)
        {
            if (status != 200) return FailWith<ReleaseInfo?>(status, body);
            if (ParseObject(body) is not JsonObject o) return ApiResult<ReleaseInfo?>.Failure(ApiError.Server);
            // A release object without a readable version counts as no release: a success carrying
            // null, not a failure.
            if (o["release"] is not JsonObject r || Json.TextOrNull(r["version"]) is not { } version)
                return ApiResult<ReleaseInfo?>.Success(null);

            return ApiResult<ReleaseInfo?>.Success(new ReleaseInfo(
                version,
                DateTimeOffset.TryParse(Json.Text(r["released_at"]), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var at) ? at : null,
                Json.TextOrNull(r["min_revit"]),
                (r["notes"] as JsonArray ?? new JsonArray()).Select(n => Json.Text(n).Trim()).Where(n => n.Length > 0).ToList(),
                Json.TextOrNull(r["page_url"]))
            { PackageUrl = Json.TextOrNull(r["package_url"]), Sha256 = Json.TextOrNull(r["sha256"]),
                Signature = Json.TextOrNull(r["signature"]), Size = Json.Long(r["size"]) });
        }

        /// <summary>The reason the portal refused a write, in its own words.</summary>
        public static string RefusalMessage(int status, string body) =>
            FailWith<bool>(status, body).Message;
    }
}
