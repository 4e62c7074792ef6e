namespace Obtalix.Core.Online;

/// <summary>
/// Where the add-in points at the OBTALIX server, resolved where it can be unit-tested
/// rather than inside the git-ignored Revit projects.
/// </summary>
public static class OnlineEndpoint
{
    /// <summary>The official server — what a normal install talks to, unconfigured.</summary>
    public static readonly Uri Default = new("https://addin-portal.example/");

    /// <summary>
    /// What the loader uses — the root of <paramref name="configured"/>, ending in /, when it
    /// is an acceptable absolute address, otherwise <see cref="Default"/>.
    /// </summary>
    /// <remarks>
    /// Only https is accepted, or plain http to this machine for a local test server; anything
    /// else falls back to the official address. Only scheme, host and port are kept.
    /// </remarks>
    public static Uri Resolve(string? configured)
    {
        // A blank or relative value, or one that does not parse as an absolute address, leaves the
        // official server in place; surrounding spaces are trimmed first.
        if (string.IsNullOrWhiteSpace(configured)
            || !Uri.TryCreate(configured.Trim(), UriKind.Absolute, out var uri))
            return Default;
        if (uri.Scheme != Uri.UriSchemeHttps && !(uri.Scheme == Uri.UriSchemeHttp && IsThisMachine(uri)))
            return Default;
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + "/");
    }

    /// <summary>A local test server, the only plain-http server allowed — nothing leaves the
    /// machine there.</summary>
    public static bool IsThisMachine(Uri uri) => uri.IsLoopback;
}
