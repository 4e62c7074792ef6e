namespace Obtalix.Core.Online;

/// <summary>A course document outline with its displayed portal number.</summary>
public sealed record NumberedDoc(string Number, CourseDoc Doc, int Depth);

/// <summary>Where course-document file bytes live on the portal.</summary>
public sealed record DocFileSource(string Address, bool WithToken, string FileName);

/// <summary>
/// The course-documents portal page: the outline (these are the portal's own numbers) and
/// one document file, told apart when its link points at the portal.
/// </summary>
public static partial class CourseDocs
{
    /// <summary>
    /// Flattens an outline depth-first, numbering 1, 1.1, 1.1.1, 1.2, 2 — the numbers the
    /// portal shows today.
    /// </summary>
    public static IReadOnlyList<NumberedDoc> Numbered(IReadOnlyList<CourseDoc> docs)
    {
        List<NumberedDoc> flat = [];

        void Walk(IReadOnlyList<CourseDoc> nodes, string prefix, int depth)
        {
            for (var i = 0; i < nodes.Count; i++)
            {
                // Invariant culture keeps the digits plain ASCII whatever the learner's culture,
                // so the numbers match the portal's.
                var number = prefix + (i + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
                flat.Add(new NumberedDoc(number, nodes[i], depth));
                // Depth-first: children are added right after their parent, before the next
                // sibling, so the flat list reads in outline order.
                Walk(nodes[i].Children, number + ".", depth + 1);
            }
        }

        // The outer prefix is empty, so top-level numbers carry no leading dot; each child's
        // prefix is its parent's number plus "." (third child of 2 is "2.3").
        Walk(docs, string.Empty, 0);
        return flat;
    }

    /// <summary>A document's page — the source of its description and the file link.</summary>
    public static string Page(string docsUrl, string topicId) =>
        docsUrl + (docsUrl.Contains('?') ? "&" : "?") + "topic=" + Uri.EscapeDataString(topicId);

    /// <summary>
    /// How a document's bytes are fetched. A token file is fetched through the course's
    /// docs-files address; any other file on the site by its absolute address. A link that
    /// does not point at the site gives null.
    /// </summary>
    public static DocFileSource? FileSource(Uri website, string url)
    {
        // Only absolute http or https links on the website's own host are fetched; a relative
        // link, another scheme or another host gives null.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || !string.Equals(uri.Host, website.Host, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // A non-empty "n" query value names the file ahead of the name taken from the path.
        var name = QueryName(uri.Query);
        // A match means a token file; group 1 is the course segment and group 2 the stored file
        // name, both reused in the docs-files address.
        var token = Protected().Match(uri.AbsolutePath);
        return token.Success
            ? new DocFileSource(
                $"courses/{token.Groups[1].Value}/docs-files/{token.Groups[2].Value}{uri.Query}",
                WithToken: true,
                FileName: name ?? token.Groups[2].Value)
            : new DocFileSource(
                uri.AbsoluteUri,
                WithToken: false,
                FileName: name ?? Last(uri.AbsolutePath));
    }

    /// <summary>The document's title, from the link's name query (the site's own saveas).</summary>
    private static string? QueryName(string query)
    {
        foreach (var pair in query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Splitting at the first "=" only keeps any "=" inside the value.
            var pieces = pair.Split('=', 2);
            if (pieces.Length == 2 && pieces[0] == "n")
            {
                // "+" becomes a space before unescaping, so an escaped "%2B" still comes out as a
                // literal plus.
                var value = Uri.UnescapeDataString(pieces[1].Replace('+', ' '));
                // An empty "n" is skipped, and a later "n" in the query can still supply the name.
                if (value.Length > 0)
                {
                    return value;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// A path ending in "/" has an empty last segment and falls back to "file".
    /// </summary>
    private static string Last(string path) =>
        Uri.UnescapeDataString(path.Split('/').LastOrDefault() ?? string.Empty) is { Length: > 0 } name
            ? name
            : "file";

    /// <summary>
    /// The pattern is anchored at both ends: exactly two segments, and the file name must be
    /// fourteen digits, a dash, eight lowercase letters or digits, and a 2-5 character extension.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(
        @"^/course-docs-file/([A-Za-z0-9_-]+)/([0-9]{14}-[a-z0-9]{8}\.[a-z0-9]{2,5})$")]
    private static partial System.Text.RegularExpressions.Regex Protected();
}
