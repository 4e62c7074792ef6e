/*
 * Shows a modal form for the place, the paper, the orientation, the scale and seven layer
 * switches, and returns a Result only when one of its two buttons succeeds. Both buttons first go
 * through Frame, which parses the place and builds the frame and the projection. The frame-only
 * button returns no features. Import posts one Overpass query for the grown frame, sorts each
 * returned element into a road, bridge, river or place by its tags and the chosen layers, and
 * projects it into model coordinates. Network, timeout and JSON failures keep the window open,
 * show the message and re-enable the buttons.
 */
using System.Globalization;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using Obtalix.Core.VicinityMap;
using Obtalix.Core.Wiring;
using Obtalix.Ui.Theme;

namespace Obtalix.Ui;

/// <summary>
/// แผนที่ — นำเข้าจาก OpenStreetMap: where the project is, the paper and the scale the map is
/// printed at, and which layers to bring; the roads, rivers, bridges and places inside the frame
/// are read from OpenStreetMap and projected around the map's origin.
/// </summary>
public static class VicinityMapImport
{
    /// <summary>What the import gives the map: its frame, the features, the origin they are placed around, and a picture when one came.</summary>
    public sealed record Result(MapFrame Frame, IReadOnlyList<OsmFeature> Features, LatLon? Origin, string? PicturePath);

    /// <summary>The public OpenStreetMap query service.</summary>
    private static readonly Uri Overpass = new("https://overpass-api.de/api/interpreter");

    /// <returns>The import, or null when the window closes without one.</returns>
    public static Result? Show(nint owner, MapData map, LatLon? place)
    {
        var glass = new GlassWindow("นำเข้าแผนที่", "ถนน แม่น้ำ สะพาน และสถานที่สำคัญรอบโครงการ จาก OpenStreetMap — แก้ต่อได้ทุกเส้น",
            "M4 6l5-2 6 2 5-2v14l-5 2-6-2-5 2z M9 4v14 M15 6v14", 640, 560, owner);
        // A known place is written as "lat, lon" in invariant culture, so the numbers use a dot
        // whatever the system locale.
        var location = Kit.Field(place is { } p ? $"{p.Lat.ToString(CultureInfo.InvariantCulture)}, {p.Lon.ToString(CultureInfo.InvariantCulture)}" : string.Empty, 380);
        location.ToolTip = "พิกัด \"lat, lon\" หรือวางลิงก์แผนที่";
        // The existing frame's paper is selected only when it is one of the listed names;
        // otherwise, or when there is no frame, A3 is selected.
        var paper = Kit.Dropdown(MapPaper.Names, map.Frame?.Paper.Name is { } name && MapPaper.Names.Contains(name) ? name : "A3", 90);
        var landscape = Kit.Check("แนวนอน", true);
        // The scale comes from the existing frame, or 5000 when there is none.
        var scale = Kit.Dropdown(MapPaper.Scales, map.Frame?.Scale ?? 5000, 110);
        // MapLayers is built from these boxes by position, so moving one changes which layer it
        // switches.
        var layers = new[]
        {
            Kit.Check("ถนนหลัก", true), Kit.Check("ถนน/ซอย", true), Kit.Check("แม่น้ำ", true),
            Kit.Check("สะพาน", true), Kit.Check("วัด", true), Kit.Check("สถานที่", true), Kit.Check("ถนนเล็ก", false),
        };
        var form = new StackPanel();
        form.Children.Add(Kit.Inline("ที่ตั้ง", location, 60));
        var sheet = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 8) };
        sheet.Children.Add(Kit.Inline("กระดาษ", paper, 60));
        landscape.Margin = new Thickness(8, 0, 8, 0);
        landscape.VerticalAlignment = VerticalAlignment.Center;
        sheet.Children.Add(landscape);
        sheet.Children.Add(Kit.Inline("1 :", scale, 30));
        form.Children.Add(sheet);
        var layerRow = new WrapPanel();
        foreach (var layer in layers)
        {
            layer.Margin = new Thickness(0, 2, 12, 2);
            layerRow.Children.Add(layer);
        }
        form.Children.Add(Kit.Group("ชั้นข้อมูล", layerRow));
        glass.Body = form;

        // Stays null unless a button sets it just before closing, so closing the window any other
        // way returns null.
        Result? result = null;
        var note = GlassWindow.Note(string.Empty);
        var frameOnly = GlassWindow.SecondaryButton("ตั้งกรอบอย่างเดียว");
        var import = GlassWindow.PrimaryButton("นำเข้า");

        (MapFrame Frame, GeoProjection Projection, LatLon Origin)? Frame()
        {
            // When the place does not parse, Frame writes the reason into the note and returns
            // null; both callers then return, and the window stays open.
            if (MapLocation.Parse(location.Text) is not { } at) { note.Text = "อ่านพิกัดไม่ได้ — ใส่ \"lat, lon\" หรือวางลิงก์แผนที่"; return null; }
            // A map already placed keeps its origin, so what is added lines up with what is there.
            var origin = map.GeoOrigin ?? at;
            var projection = new GeoProjection(origin.Lat, origin.Lon);
            // The first argument is the typed place in model coordinates. On a map with no origin
            // yet, that place is the origin itself.
            var frame = new MapFrame(projection.ToModel(at.Lat, at.Lon),
                MapPaper.Of((string)paper.SelectedItem, landscape.IsChecked == true), (int)scale.SelectedItem);
            return (frame, projection, origin);
        }

        frameOnly.Click += (_, _) =>
        {
            if (Frame() is not { } chosen) return;
            // The origin is returned even with no features, so the frame can be placed without an
            // import.
            result = new Result(chosen.Frame, [], chosen.Origin, null);
            glass.Window.Close();
        };
        import.Click += async (_, _) =>
        {
            // The fields are read again at each click, so edits made after a failed try are used.
            // Both buttons are then disabled while the request runs.
            if (Frame() is not { } chosen) return;
            import.IsEnabled = frameOnly.IsEnabled = false;
            note.Text = "กำลังอ่านจาก OpenStreetMap…";
            try
            {
                var on = new MapLayers(layers[0].IsChecked == true, layers[1].IsChecked == true, layers[2].IsChecked == true,
                    layers[3].IsChecked == true, layers[4].IsChecked == true, layers[5].IsChecked == true, layers[6].IsChecked == true);
                // The await resumes on the window's dispatcher context, so result, Close and the
                // note are all touched on the UI thread.
                var features = await Features(chosen.Frame, chosen.Projection, on);
                result = new Result(chosen.Frame, features, chosen.Origin, null);
                glass.Window.Close();
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException or System.Text.Json.JsonException)
            {
                // Only network, timeout and JSON errors are caught; any other exception leaves the
                // handler. The buttons come back so the person can retry or take the frame alone.
                note.Text = "อ่านจาก OpenStreetMap ไม่ได้ — " + e.Message;
                import.IsEnabled = frameOnly.IsEnabled = true;
            }
        };
        glass.SetFooter(note, [frameOnly, import]);
        // ShowDialog blocks until the window closes, so result holds whatever a button set, or
        // null.
        glass.Window.ShowDialog();
        return result;
    }

    /// <summary>The features inside the frame (grown a little, as the drawing reaches past it), in the map's own coordinates.</summary>
    private static async Task<IReadOnlyList<OsmFeature>> Features(MapFrame frame, GeoProjection projection, MapLayers layers)
    {
        // The corners of the frame as grown with 0.15 are read as south-west (min) and north-east
        // (max) to form the query box.
        var (min, max) = frame.Grown(0.15);
        var (south, west) = projection.ToLatLon(min);
        var (north, east) = projection.ToLatLon(max);
        // Invariant culture keeps the dot in each number, as the query text needs.
        var box = string.Create(CultureInfo.InvariantCulture, $"{south},{west},{north},{east}");
        // One query asks for every highway way, every river or canal way, and nodes, ways and
        // relations tagged amenity, shop, tourism, historic or government office. "geom" returns
        // each way's points, and "center" returns a point for ways and relations. The layer
        // switches are not in the query; they are applied to the answer below.
        var query = $"[out:json][timeout:60];(way[highway]({box});way[waterway~\"river|canal\"]({box});" +
                    $"nwr[amenity]({box});nwr[shop]({box});nwr[tourism]({box});nwr[historic]({box});nwr[office=government]({box}););out tags geom center;";
        // The client waits 90 seconds, more than the 60 the query allows the server.
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(90) };
        using var response = await http.PostAsync(Overpass, new FormUrlEncodedContent([new("data", query)]));
        // A non-success status throws HttpRequestException, which the import click catches.
        response.EnsureSuccessStatusCode();
        // A reply whose elements field is missing or is not an array gives an empty loop, so the
        // import returns no features.
        var elements = JsonNode.Parse(await response.Content.ReadAsStringAsync())?["elements"] as JsonArray ?? [];

        var features = new List<OsmFeature>();
        foreach (var element in elements.OfType<JsonObject>())
        {
            var tags = element["tags"] as JsonObject;
            // A missing tags object or a missing key gives null, not an error.
            string? Tag(string key) => tags?[key]?.GetValue<string>();
            // The Thai name is preferred, then the plain name, else an empty string.
            var named = Tag("name:th") ?? Tag("name") ?? string.Empty;
            // Only a highway element with a geometry array counts as a road; a highway-tagged
            // element without one falls through to the later tests.
            if (Tag("highway") is { } highway && element["geometry"] is JsonArray road)
            {
                // Tried in order. A bridge tag wins when the bridge layer is on; otherwise the
                // highway class picks main, local or small roads, each of which can be off. Small
                // roads are also drawn as LocalRoad. With bridges off, a bridge on a primary road
                // becomes a MainRoad when main roads are on.
                var kind = Tag("bridge") == "yes" && layers.Bridges ? MapKind.Bridge
                    : highway is "motorway" or "trunk" or "primary" or "secondary" ? (layers.MainRoads ? MapKind.MainRoad : (MapKind?)null)
                    : highway is "tertiary" or "unclassified" or "residential" ? (layers.LocalRoads ? MapKind.LocalRoad : null)
                    : layers.SmallRoads ? MapKind.LocalRoad : null;
                // A null kind means the layer is off, and the way is dropped.
                if (kind is { } k) features.AddRange(Lines(road, k, named, frame, projection));
            }
            else if (Tag("waterway") is not null && element["geometry"] is JsonArray river && layers.Rivers)
            {
                features.AddRange(Lines(river, MapKind.River, named, frame, projection));
            }
            else if (Landmarks.FromOsm(Tag) is { } landmark)
            {
                // Ways and relations carry a center object; nodes hold lat and lon on the element
                // itself, which is used when center is absent.
                var at = element["center"] ?? element;
                // Skips a place with no latitude, a temple when temples are off, and any other
                // landmark when places are off.
                if (at["lat"] is null || (landmark == Landmark.Temple ? !layers.Temples : !layers.Places)) continue;
                var point = projection.ToModel(at["lat"]!.GetValue<double>(), at["lon"]!.GetValue<double>());
                // A place is kept only when its point lies inside the grown frame; lines are cut
                // to that frame in Lines instead.
                if (point.X < min.X || point.X > max.X || point.Y < min.Y || point.Y > max.Y) continue;
                features.Add(new OsmFeature(MapKind.Place, named, [point], landmark));
            }
        }
        return features;
    }

    /// <summary>A way's line, cut to the grown frame; each piece inside becomes one feature.</summary>
    private static IEnumerable<OsmFeature> Lines(JsonArray geometry, MapKind kind, string name, MapFrame frame, GeoProjection projection)
    {
        var line = geometry.OfType<JsonObject>().Select(p => projection.ToModel(p["lat"]!.GetValue<double>(), p["lon"]!.GetValue<double>())).ToList();
        var (min, max) = frame.Grown(0.15);
        // One way can leave and re-enter the frame, so it can give several pieces. Pieces with
        // fewer than two points draw no line and are dropped.
        return OsmImport.Clip(line, min, max).Where(piece => piece.Count >= 2).Select(piece => new OsmFeature(kind, name, piece));
    }
}
