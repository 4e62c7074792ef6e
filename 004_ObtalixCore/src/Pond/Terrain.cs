using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Obtalix.Core.Pond;

public readonly record struct TerrainPoint(double X, double Y, double Z);

/// <summary>
/// A triangulated terrain surface, with texture coordinates when every face carries them.
/// <para>
/// Face normals are intentionally not carried.
/// </para>
/// </summary>
public sealed record TerrainMesh(
    IReadOnlyList<TerrainPoint> Vertices,
    IReadOnlyList<(int A, int B, int C)> Triangles,
    bool SurveyReady,
    IReadOnlyList<TerrainPoint>? TexCoords = null,
    IReadOnlyList<(int A, int B, int C)>? TexTriangles = null)
{
    public (double MinX, double MinY, double MaxX, double MaxY) Bounds
    {
        get
        {
            // An empty mesh returns MaxValue and MinValue as the bounds.
            var minX = double.MaxValue; var minY = double.MaxValue;
            var maxX = double.MinValue; var maxY = double.MinValue;
            foreach (var p in Vertices)
            {
                minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y);
                maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y);
            }
            return (minX, minY, maxX, maxY);
        }
    }
}

/// <summary>
/// The smallest OBJ this app needs: v, vt, f.
/// <para>
/// Comment lines are handed to the header reader, which decides <see cref="TerrainMesh.SurveyReady"/>.
/// </para>
/// </summary>
public static class ObjTerrain
{
    public static TerrainMesh Read(string path)
    {
        using var reader = new StreamReader(path);
        return Read(reader);
    }

    public static TerrainMesh Read(TextReader reader)
    {
        var verts = new List<TerrainPoint>();
        var tris = new List<(int, int, int)>();
        var uvs = new List<TerrainPoint>();
        var uvTris = new List<(int, int, int)>();
        bool complete = true;
        var note = new TerrainHeaderWords();
        // Buffers reused across all f-lines (a large OBJ has ~O(faces) of them).
        var refs = new List<int>(4);
        var uvRefs = new List<int>(4);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            var t = line.AsSpan().Trim();
            if (t.Length == 0) continue;
            // Comments go to the header reader in file order, with the full trimmed line.
            if (t[0] == '#') { note.Note(t.ToString()); continue; }
            if (t.StartsWith("v ") || t.StartsWith("v\t"))
            {
                var p = Split(t[2..]);
                verts.Add(new TerrainPoint(Num(p[0]), Num(p[1]), Num(p[2])));
            }
            else if (t.StartsWith("vt ") || t.StartsWith("vt\t"))
            {
                var p = Split(t[3..]);
                // Only u and v are kept; a missing v becomes 0.
                uvs.Add(new TerrainPoint(Num(p[0]), p.Length > 1 ? Num(p[1]) : 0, 0));
            }
            else if (t.StartsWith("f ") || t.StartsWith("f\t"))
            {
                refs.Clear(); uvRefs.Clear();
                foreach (var w in Split(t[2..]))
                {
                    var p = w.Split('/');
                    static int At(string s, int count)
                    {
                        int i = int.Parse(s, CultureInfo.InvariantCulture);
                        // A 1-based index becomes 0-based; a negative one counts back from the
                        // items read so far, so -1 is the last vertex.
                        return i < 0 ? count + i : i - 1;   // OBJ allows negative (relative) indices
                    }
                    refs.Add(At(p[0], verts.Count));
                    if (p.Length > 1 && p[1].Length > 0) uvRefs.Add(At(p[1], uvs.Count));
                }
                // A single face without texture indices turns texture coordinates off for the
                // whole mesh from then on.
                complete &= uvRefs.Count == refs.Count;
                // Faces with fewer than three vertices add no triangles.
                for (int i = 1; i + 1 < refs.Count; i++)   // fan-triangulate convex faces
                {
                    tris.Add((refs[0], refs[i], refs[i + 1]));
                    if (complete) uvTris.Add((uvRefs[0], uvRefs[i], uvRefs[i + 1]));
                }
            }
        }
        complete &= uvTris.Count > 0;   // no faces ⇒ no UVs either, even if `vt` lines were listed
        return new TerrainMesh(verts, tris, note.SurveyReady, complete ? uvs : null, complete ? uvTris : null);
    }

    static string[] Split(ReadOnlySpan<char> s) =>
        s.ToString().Split((char[])[' ', '\t'], StringSplitOptions.RemoveEmptyEntries);

    static double Num(string s) => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
}
