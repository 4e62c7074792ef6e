using System.Globalization;
using System.Text.RegularExpressions;

namespace Obtalix.Core.VicinityMap;

/// <summary>
/// A coordinate pair in degrees.
/// </summary>
public readonly record struct LatLon(double Lat, double Lon);

/// <summary>
/// The map panel's location intake. Map URLs carry <c>@lat,lon,zoom</c> (the map centre), share links
/// carry <c>!3d{lat}!4d{lon}</c> (the pin; the pin wins when both appear), query strings carry
/// <c>q=</c>/<c>query=</c>/<c>ll=</c> pairs, and a bare "lat, lon" is accepted too. Zoom is ignored.
/// </summary>
public static partial class MapLocation
{
    // up to three integer digits with an optional fraction
    private const string Number = @"-?\d{1,3}(?:\.\d+)?";

    /// <summary>The coordinates a typed line or a pasted URL designates — null when the text carries
    /// no valid pair.</summary>
    public static LatLon? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // percent-encoded pastes are decoded before matching
        string unescaped = Uri.UnescapeDataString(text.Trim());
        // Order gives precedence: the pin comes before the @ centre, then the query pair, then
        // bare text. A pattern whose numbers fall out of range does not stop the later ones from
        // being tried.
        foreach (var pattern in new[] { Pin(), At(), Query(), Plain() })
        {
            var match = pattern.Match(unescaped);
            if (match.Success && Valid(match.Groups["lat"].Value, match.Groups["lon"].Value) is { } pair)
                return pair;
        }
        return null;
    }

    private static LatLon? Valid(string lat, string lon)
    {
        if (!double.TryParse(lat, NumberStyles.Float, CultureInfo.InvariantCulture, out var Lat) ||
            !double.TryParse(lon, NumberStyles.Float, CultureInfo.InvariantCulture, out var Lon) ||
            Lat is < -90 or > 90 || Lon is < -180 or > 180)
            return null;
        return new LatLon(Lat, Lon);
    }

    [GeneratedRegex(@"!3d(?<lat>" + Number + @")!4d(?<lon>" + Number + @")")]
    private static partial Regex Pin();

    [GeneratedRegex(@"@(?<lat>" + Number + @"),(?<lon>" + Number + @")")]
    private static partial Regex At();

    [GeneratedRegex(@"[?&](?:q|query|ll)=(?<lat>" + Number + @")\s*,\s*(?<lon>" + Number + @")")]
    private static partial Regex Query();

    /// <summary>
    /// Anchored at both ends, so a bare pair is accepted only when the line holds nothing else.
    /// Comma or whitespace separates the pair.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<lat>" + Number + @")\s*[,\s]\s*(?<lon>" + Number + @")\s*$")]
    private static partial Regex Plain();
}
