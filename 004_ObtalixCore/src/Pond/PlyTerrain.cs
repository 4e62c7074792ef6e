/*
 * Turns a PLY terrain model into a TerrainMesh from one stream in two stages. Header.Read consumes
 * the text header byte by byte up to end_header, collecting the format, the element layouts, the
 * texture name and the survey wording. An IValues reader then pulls each body value in exactly the
 * order those layouts declare. Vertex rows yield positions and optional per-vertex texture
 * coordinates, while face rows are fanned into triangles and may carry their own per-corner
 * coordinates. TerrainHeaderWords gathers flags over every header comment, and its SurveyReady
 * verdict is passed to the mesh.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Obtalix.Core.Pond;

/// <summary>
/// Reads a PLY terrain model: ASCII or binary, with per-vertex texture coordinates or per-corner
/// ones on the faces. The mesh is always read. Whether it is survey-ready comes from the header
/// comments alone: they have to say that the coordinates are in metres and that z is up, and
/// must not call the scale arbitrary. Nothing is guessed when they don't.
/// </summary>
public static class PlyTerrain
{
    public static TerrainMesh Read(string path)
    {
        // The header is read with single ReadByte calls and binary values in widths of one to
        // eight bytes, so a 1 << 20 (1,048,576 byte) buffer turns those small reads into large
        // ones.
        using var stream = new BufferedStream(File.OpenRead(path), 1 << 20);
        return Read(stream);
    }

    /// <summary>
    /// The companion image the header names, or <see langword="null"/> if it does not. The name
    /// is returned as written; the caller resolves a relative name next to the model.
    /// </summary>
    public static string? TextureOf(string path)
    {
        // Only the header is parsed before the stream is disposed; no body value is read.
        using var stream = File.OpenRead(path);
        return Header.Read(stream).Texture;
    }

    /// <summary>
    /// The file's element sizes come from the header (in whatever order the file declares them);
    /// this just repeats the element structure for each one.
    /// </summary>
    public static TerrainMesh Read(Stream stream)
    {
        // Header.Read stops right after the end_header newline without reading ahead, so the value
        // reader starts at the first body byte; this lets one stream serve a text header and a
        // binary body.
        var header = Header.Read(stream);
        IValues values = header.Format switch
        {
            "ascii" => new AsciiValues(stream),
            "binary_little_endian" => new BinaryValues(stream, little: true),
            "binary_big_endian" => new BinaryValues(stream, little: false),
            _ => throw new InvalidDataException($"PLY format {header.Format} is not read"),
        };

        var positions = new List<TerrainPoint>();
        var triangles = new List<(int, int, int)>();
        var uvs = new List<TerrainPoint>();
        var uvTriangles = new List<(int, int, int)>();
        var hasUvs = false;
        // Starts true and is only ever and-ed, so one face without a full set of pairs switches
        // per-corner texturing off for the whole mesh.
        var corners = true;
        // Both lists are reused for every face and cleared at its start, rather than allocated per
        // face.
        var indices = new List<int>(4);
        var corner = new List<double>(8);

        foreach (var element in header.Elements)
        {
            if (element.Name == "vertex")
            {
                // Index gives -1 for an absent name, and among aliases the property declared first
                // wins, so an element with both "u" and "s" uses whichever comes earlier.
                var x = Index(new[] { "x" });
                var y = Index(new[] { "y" });
                var z = Index(new[] { "z" });
                var u = Index(new[] { "s", "u", "texture_u" });
                var v = Index(new[] { "t", "v", "texture_v" });
                // With only one of u or v present, the vertices are read as untextured.
                hasUvs = u >= 0 && v >= 0;
                // One slot per declared property, reused for every vertex, so a property's
                // position indexes the row directly.
                var row = new double[element.Properties.Count];
                for (var i = 0; i < element.Count; i++)
                {
                    for (var p = 0; p < row.Length; p++)
                    {
                        var property = element.Properties[p];
                        // A list inside a vertex is consumed to keep the stream aligned, but its
                        // values are not kept.
                        if (property.ListCount is not null) Skip(values, property.ListCount, property.Type);
                        else row[p] = values.Next(property.Type);
                    }
                    positions.Add(new TerrainPoint(row[x], row[y], row[z]));
                    if (hasUvs) uvs.Add(new TerrainPoint(row[u], row[v], 0));
                }
            }
            else if (element.Name == "face")
            {
                for (var f = 0; f < element.Count; f++)
                {
                    indices.Clear();
                    corner.Clear();
                    foreach (var property in element.Properties)
                    {
                        // Scalar face properties are read only to advance past them.
                        if (property.ListCount is null) { values.Next(property.Type); continue; }
                        // The length uses the declared count type, e.g. uchar in "property list
                        // uchar int vertex_indices".
                        var length = (int)values.Next(property.ListCount);
                        // Index lists become the face's corners and a list named texcoord feeds
                        // the corner pairs; any other list is read and dropped.
                        var target = property.Name is "vertex_indices" or "vertex_index" ? indices : null;
                        for (var i = 0; i < length; i++)
                        {
                            var value = values.Next(property.Type);
                            if (target is not null) target.Add((int)value);
                            else if (property.Name == "texcoord") corner.Add(value);
                        }
                    }
                    // A face with n indices needs 2n texcoord values, one u,v pair per corner; a
                    // triangle needs 6, and a face with no texcoord list fails (0 != 6) unless it
                    // has no indices either.
                    corners &= corner.Count == indices.Count * 2;
                    // Marks where this face's corner coordinates begin in uvs, so its uv triangles
                    // can address them.
                    var at = uvs.Count;
                    if (corners && !hasUvs)
                        for (var i = 0; i < indices.Count; i++)
                            uvs.Add(new TerrainPoint(corner[2 * i], corner[2 * i + 1], 0));
                    // A fan over the outline. Per-corner texture coordinates are kept only while
                    // every face so far has carried one pair for each of its corners.
                    for (var i = 1; i + 1 < indices.Count; i++)
                    {
                        // Indices [4,7,9,2] give (4,7,9) and (4,9,2), and with at = 10 uv
                        // triangles (10,11,12) and (10,12,13); n corners yield n−2 triangles, and
                        // fewer than three yield none.
                        triangles.Add((indices[0], indices[i], indices[i + 1]));
                        if (corners && !hasUvs) uvTriangles.Add((at, at + i, at + i + 1));
                    }
                }
            }
            else
            {
                // Other elements are read value by value and discarded so that the elements after
                // them start at the right place.
                for (var e = 0; e < element.Count; e++)
                {
                    foreach (var property in element.Properties)
                    {
                        if (property.ListCount is not null) Skip(values, property.ListCount, property.Type);
                        else values.Next(property.Type);
                    }
                }
            }

            // The first of names the element declares, or -1.
            int Index(string[] names) => element.Properties.FindIndex(p => names.Contains(p.Name));
        }

        // Per-vertex coordinates parallel positions and so reuse the position triangles;
        // per-corner ones use their own. If a later face cleared corners, pairs already appended
        // stay in uvs but neither list is passed.
        var textured = hasUvs || (corners && uvTriangles.Count > 0);
        return new TerrainMesh(positions, triangles, header.Words.SurveyReady,
            textured ? uvs : null,
            textured ? (hasUvs ? triangles : uvTriangles) : null);
    }

    /// <summary>
    /// Type is the scalar or item type; ListCount is the type of a list's length prefix, null for a
    /// scalar.
    /// </summary>
    private sealed record Property(string Name, string Type, string? ListCount);
    private sealed record Element(string Name, int Count, List<Property> Properties);

    private sealed class Header
    {
        public string Format = "";
        /// <summary>
        /// When several comments name a texture, the last one wins.
        /// </summary>
        public string? Texture;
        public readonly List<Element> Elements = new();
        public readonly TerrainHeaderWords Words = new();

        public static Header Read(Stream stream)
        {
            var header = new Header();
            var line = new StringBuilder();
            var first = true;
            while (true)
            {
                var b = stream.ReadByte();
                // End of stream before end_header is an error; the body is never guessed at.
                if (b < 0) throw new InvalidDataException("PLY header has no end_header");
                if (b == '\n')
                {
                    // Trimming, together with dropping '\r' below, accepts CRLF endings and stray
                    // padding.
                    var text = line.ToString().Trim();
                    line.Clear();
                    if (first)
                    {
                        if (text != "ply") throw new InvalidDataException("not a PLY file");
                        first = false;
                        continue;
                    }
                    if (text == "end_header") return header;
                    var words = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0) continue;
                    switch (words[0])
                    {
                        case "format":
                            header.Format = words[1];
                            break;
                        case "comment":
                        case "obj_info":
                            // Keeps the text after the keyword, e.g. "comment TextureFile
                            // site.png" gives "TextureFile site.png".
                            var comment = text[words[0].Length..].Trim();
                            if (comment.StartsWith("TextureFile", StringComparison.OrdinalIgnoreCase))
                                header.Texture = comment[11..].Trim();
                            header.Words.Note(comment);
                            break;
                        case "element":
                            header.Elements.Add(new Element(words[1], int.Parse(words[2], CultureInfo.InvariantCulture), new List<Property>()));
                            break;
                        // A property line before any element line is ignored by this guard.
                        case "property" when header.Elements.Count > 0:
                            var properties = header.Elements[^1].Properties;
                            // For "property list uchar int vertex_indices", words[2] is the count
                            // type, words[3] the item type and words[4] the name; a scalar line is
                            // "property float x".
                            properties.Add(words[1] == "list"
                                ? new Property(words[4], words[3], words[2])
                                : new Property(words[2], words[1], null));
                            break;
                    }
                }
                else if (b != '\r') line.Append((char)b);
            }
        }
    }

    private interface IValues
    {
        /// <summary>
        /// Reads one value of the given PLY type widened to double; the ASCII reader ignores the
        /// type.
        /// </summary>
        double Next(string type);
    }

    /// <summary>
    /// Every value separated by whitespace, wherever the line breaks fall. Parsing line by
    /// line would treat the break as a delimiter, and names, counts and values can break
    /// anywhere. Invariant culture throughout.
    /// </summary>
    private sealed class AsciiValues : IValues
    {
        private readonly StreamReader _reader;
        private string[] _tokens;
        private int _at;

        public AsciiValues(Stream stream)
        {
            _reader = new StreamReader(stream, Encoding.ASCII);
            _tokens = Array.Empty<string>();
        }

        public double Next(string type)
        {
            // A loop rather than a single check, so blank lines are passed over and a value may
            // sit on any line.
            while (_at >= _tokens.Length)
            {
                var line = _reader.ReadLine() ?? throw new InvalidDataException("PLY ends early");
                _tokens = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                _at = 0;
            }
            // NumberStyles.Float accepts a sign, decimal point and exponent such as "-1.5e3";
            // counts and indices parse the same way and are cast by the caller.
            return double.Parse(_tokens[_at++], NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }

    private sealed class BinaryValues : IValues
    {
        private readonly Stream _stream;
        private readonly bool _little;
        private readonly byte[] _buffer;

        public BinaryValues(Stream stream, bool little)
        {
            _stream = stream;
            _little = little;
            _buffer = new byte[8];
        }

        public double Next(string type)
        {
            // The width is settled first, so an unknown type is rejected before any byte is
            // consumed.
            var width = type switch
            {
                "char" or "int8" or "uchar" or "uint8" => 1,
                "short" or "int16" or "ushort" or "uint16" => 2,
                "uint" or "int32" or "float" or "uint32" or "int" or "float32" => 4,
                "double" or "float64" => 8,
                _ => throw new InvalidDataException($"PLY type {type} is not read"),
            };
            // ReadExactly throws EndOfStreamException when fewer bytes remain.
            _stream.ReadExactly(_buffer, 0, width);
            var span = _buffer.AsSpan(0, width);
            // The default arm is reached only by double or float64, since other types were
            // rejected above; char is sign-extended, so byte 0xFF reads -1 where uchar reads 255.
            return type switch
            {
                "char" or "int8" => (sbyte)span[0],
                "uchar" or "uint8" => span[0],
                "short" or "int16" => _little ? BinaryPrimitives.ReadInt16LittleEndian(span) : BinaryPrimitives.ReadInt16BigEndian(span),
                "ushort" or "uint16" => _little ? BinaryPrimitives.ReadUInt16LittleEndian(span) : BinaryPrimitives.ReadUInt16BigEndian(span),
                "int32" or "int" => _little ? BinaryPrimitives.ReadInt32LittleEndian(span) : BinaryPrimitives.ReadInt32BigEndian(span),
                "uint" or "uint32" => _little ? BinaryPrimitives.ReadUInt32LittleEndian(span) : BinaryPrimitives.ReadUInt32BigEndian(span),
                "float" or "float32" => _little ? BinaryPrimitives.ReadSingleLittleEndian(span) : BinaryPrimitives.ReadSingleBigEndian(span),
                _ => _little ? BinaryPrimitives.ReadDoubleLittleEndian(span) : BinaryPrimitives.ReadDoubleBigEndian(span),
            };
        }
    }

    /// <summary>
    /// Consumes a list whose values are not needed: its length in countType, then that many items.
    /// </summary>
    private static void Skip(IValues values, string countType, string type)
    {
        var count = (int)values.Next(countType);
        for (var i = 0; i < count; i++) values.Next(type);
    }
}

/// <summary>
/// Whether a PLY file's comments say that its coordinates are in metres with z rising, and do
/// not call its scale arbitrary. A file that says neither is not survey-ready.
/// </summary>
internal sealed class TerrainHeaderWords
{
    /// <summary>
    /// The flags are never cleared, so comment order doesn't matter and one "arbitrary scale"
    /// anywhere outweighs any units or axis comment.
    /// </summary>
    private bool _metres;
    private bool _zUp;
    private bool _arbitrary;

    public bool SurveyReady => _metres && _zUp && !_arbitrary;

    public void Note(string comment)
    {
        // Lowercasing makes every match case-insensitive, e.g. "Units: M".
        var lower = comment.ToLowerInvariant();
        if (lower.Contains("arbitrary scale") || lower.Contains("not survey")) _arbitrary = true;
        // The word boundary lets "units: m" and "units: m." count as metres but not "units: mm".
        if (Regex.IsMatch(lower, @"units: m\b") || lower.Contains("units: metre") ||
            lower.Contains("units: meter")) _metres = true;
        if (lower.Contains("up: z") || lower.Contains("z-up") || lower.Contains("z up")) _zUp = true;
    }
}
