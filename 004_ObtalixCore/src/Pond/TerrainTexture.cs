using System.Globalization;

namespace Obtalix.Core.Pond;

// A world file's pixel size and the position of the top-left pixel centre.
public readonly record struct WorldFile(double PixelX, double PixelY, double X, double Y);

// One texture: its picture, and the world file that places it.
public sealed record TerrainTexture(string Image, WorldFile World)
{
    // The world file extensions looked for next to the picture.
    static readonly string[] WorldExtensions =
        ".jgw .jpgw .pgw .pngw .tfw .tifw .wld".Split(' ');

    // The picture a shell names, with the world file that places it — or
    // nothing, when either is missing or unreadable. The name is never
    // guessed: a picture that is not where the shell says it is is not used.
    public static TerrainTexture Find(string objPath)
    {
        try
        {
            var image = ImageOf(objPath);
            if (image is null) return null;

            // The first extension whose file exists and parses wins; one that fails to parse lets
            // the search go on.
            foreach (var extension in WorldExtensions)
            {
                // ChangeExtension replaces the picture's extension, so photo.jpg is paired with
                // photo.jgw and the others in this list.
                var worldPath = Path.ChangeExtension(image, extension);
                if (!File.Exists(worldPath)) continue;

                var world = ReadWorld(File.ReadAllText(worldPath));
                if (world is { } w) return new TerrainTexture(image, w);
            }

            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or InvalidDataException)
        {
            return null;
        }
    }

    // The picture itself, whether or not a world file accompanies it: the
    // texture a .ply header names, or the diffuse-map line of the material
    // library an .obj points at.
    public static string ImageOf(string objPath)
    {
        try
        {
            var folder = Path.GetDirectoryName(objPath) ?? ".";
            if (objPath.EndsWith(".ply", StringComparison.OrdinalIgnoreCase))
            {
                var named = PlyTerrain.TextureOf(objPath);
                return named is not null && File.Exists(Path.Combine(folder, named))
                    ? Path.Combine(folder, named)
                    : null;
            }

            // An mtllib name that doesn't exist next to the .obj falls back to the .obj's own name
            // with .mtl.
            var materialName = MtlOf(objPath);
            var library = materialName is not null && File.Exists(Path.Combine(folder, materialName))
                ? Path.Combine(folder, materialName)
                : Path.ChangeExtension(objPath, ".mtl");
            if (!File.Exists(library)) return null;

            var mapped = MapFrom(File.ReadAllText(library));
            if (mapped is null) return null;

            // A relative map path is taken from the .obj's folder, not the library's.
            var image = Path.IsPathRooted(mapped) ? mapped : Path.Combine(folder, mapped);
            return File.Exists(image) ? image : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException or InvalidDataException)
        {
            return null;
        }
    }

    // The material library an .obj points at, from its own header — the block
    // where vertices and faces have not begun.
    static string MtlOf(string objPath)
    {
        using var reader = new StreamReader(objPath);
        // Only the first 200 lines are read, so a large .obj with no mtllib is not scanned
        // through.
        for (var line = 0; line < 200; line++)
        {
            var text = reader.ReadLine();
            if (text is null) break;

            var entry = text.Trim();
            if (entry.StartsWith("mtllib ", StringComparison.Ordinal))
                return entry[7..].Trim();

            if (entry.StartsWith("v ", StringComparison.Ordinal)
                || entry.StartsWith("f ", StringComparison.Ordinal))
                break;
        }

        return null;
    }

    // The diffuse map a material library names: its last token, which is the
    // path — the options before it are not read.
    public static string MapFrom(string mtl)
    {
        foreach (var raw in mtl.Split('\n'))
        {
            var line = raw.Trim();
            if (!line.StartsWith("map_Kd", StringComparison.OrdinalIgnoreCase)) continue;

            var tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // Only the first map_Kd line counts, even when it has no path.
            return tokens.Length > 1 ? tokens[^1] : null;
        }

        return null;
    }

    public static WorldFile? ReadWorld(string text)
    {
        var lines = text.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
        if (lines.Length < 6) return null;

        var values = new double[6];
        for (var i = 0; i < 6; i++)
            if (!double.TryParse(lines[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                return null;

        // Rotated or skewed files, and those whose rows don't run north to south, are refused,
        // since Extent and the ortho assume an axis-aligned grid.
        if (Math.Abs(values[1]) > 1e-9 || Math.Abs(values[2]) > 1e-9 || values[0] <= 0 || values[3] >= 0)
            return null;

        return new WorldFile(values[0], values[3], values[4], values[5]);
    }

    // The ground footprint the world file implies, as (left, bottom, width,
    // height).
    public static (double X, double Y, double Width, double Height) Extent(
        WorldFile w, int widthPx, int heightPx)
    {
        // The world file places pixel centres, so the edge lies half a pixel outward. PixelY is
        // negative, so top lies above Y.
        var left = w.X - w.PixelX / 2;
        var top = w.Y - w.PixelY / 2;
        var width = widthPx * w.PixelX;
        // Example: 400 rows at -0.2 gives a height of 80.
        var height = -heightPx * w.PixelY;
        return (left, top - height, width, height);
    }
}
