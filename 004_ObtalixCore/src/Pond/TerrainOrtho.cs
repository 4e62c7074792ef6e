using System.Globalization;

namespace Obtalix.Core.Pond;

// The texture as a flat map rendered from the same geometry as the surface,
// so the ortho and the model cannot disagree.
public static class TerrainOrtho
{
    /// <summary>
    /// Returns null when the mesh has no texture coordinates or no faces; the texture triangles are
    /// indexed in step with the geometry triangles.
    /// </summary>
    public static TerrainOrthoPhoto Bake(TerrainMesh mesh, TerrainAtlas atlas, int maxSide)
    {
        if (mesh.TexCoords is null || mesh.TexTriangles is null || mesh.Triangles.Count == 0)
            return null;

        var (minX, minY, maxX, maxY) = mesh.Bounds;
        // The longer side gets maxSide pixels. Example: a 120 by 80 extent at maxSide 600 gives a
        // pitch of 0.2 and an image of 600 by 400.
        var pitch = Math.Max(maxX - minX, maxY - minY) / maxSide;
        // A zero or flat extent, or a non-positive maxSide, gives no usable pitch.
        if (pitch <= 0) return null;

        // The small subtraction keeps an exact multiple from rounding up to one extra column
        // through float error.
        var width = Math.Max(1, (int)Math.Ceiling((maxX - minX) / pitch - 1e-9));
        var height = Math.Max(1, (int)Math.Ceiling((maxY - minY) / pitch - 1e-9));

        var pixels = new byte[width * height * 3];
        var top = new float[width * height];
        // Negative infinity marks a pixel no face has reached yet; any real height beats it.
        Array.Fill(top, float.NegativeInfinity);

        var vertices = mesh.Vertices;
        var uvs = mesh.TexCoords;

        for (var t = 0; t < mesh.Triangles.Count; t++)
        {
            var (a, b, c) = mesh.Triangles[t];
            var (ta, tb, tc) = mesh.TexTriangles[t];

            // Image y grows downward from the top of the picture, where the
            // northing is greatest.
            var ax = (vertices[a].X - minX) / pitch; var ay = (maxY - vertices[a].Y) / pitch;
            var bx = (vertices[b].X - minX) / pitch; var by = (maxY - vertices[b].Y) / pitch;
            var cx = (vertices[c].X - minX) / pitch; var cy = (maxY - vertices[c].Y) / pitch;

            var area = (bx - ax) * (cy - ay) - (cx - ax) * (by - ay);
            // A face seen edge-on from above covers no pixels and would divide by zero below.
            if (Math.Abs(area) < 1e-12) continue;

            // The box is clamped to the image, since a vertex on the max edge maps to exactly
            // width or height.
            var x0 = Math.Max(0, (int)Math.Floor(Math.Min(ax, Math.Min(bx, cx))));
            var x1 = Math.Min(width - 1, (int)Math.Ceiling(Math.Max(ax, Math.Max(bx, cx))));
            var y0 = Math.Max(0, (int)Math.Floor(Math.Min(ay, Math.Min(by, cy))));
            var y1 = Math.Min(height - 1, (int)Math.Ceiling(Math.Max(ay, Math.Max(by, cy))));

            for (var py = y0; py <= y1; py++)
                for (var px = x0; px <= x1; px++)
                {
                    // Coverage is tested at pixel centres.
                    var sx = px + 0.5;
                    var sy = py + 0.5;
                    var wa = ((bx - sx) * (cy - sy) - (cx - sx) * (by - sy)) / area;
                    var wb = ((cx - sx) * (ay - sy) - (ax - sx) * (cy - sy)) / area;
                    var wc = 1 - wa - wb;
                    // The small tolerance lets pixels on a shared edge count for both faces,
                    // leaving no cracks.
                    if (wa < -1e-9 || wb < -1e-9 || wc < -1e-9) continue;

                    // Where faces overlap, the pixel shows the upper one:
                    // the interpolated height decides.
                    var z = (float)(wa * vertices[a].Z + wb * vertices[b].Z + wc * vertices[c].Z);
                    var index = py * width + px;
                    if (z <= top[index]) continue;
                    top[index] = z;

                    var u = wa * uvs[ta].X + wb * uvs[tb].X + wc * uvs[tc].X;
                    var v = wa * uvs[ta].Y + wb * uvs[tb].Y + wc * uvs[tc].Y;
                    var sampleX = Math.Clamp((int)(u * atlas.Width), 0, atlas.Width - 1);
                    // Texture v counts up from the bottom of the atlas, image rows down from the
                    // top; both are clamped so u or v of exactly 1 stays inside.
                    var sampleY = Math.Clamp((int)((1 - v) * atlas.Height), 0, atlas.Height - 1);

                    Buffer.BlockCopy(atlas.Pixels, (sampleY * atlas.Width + sampleX) * 3, pixels, index * 3, 3);
                }
        }

        // Filling runs after all faces, so only pixels no face covered are touched.
        Fill(pixels, top, width, height);

        // Pixel centres sit half a pitch inside the corner, top row north.
        return new TerrainOrthoPhoto(width, height, pixels, new WorldFile(
            pitch,
            -pitch,
            minX + pitch / 2,
            maxY - pitch / 2));
    }

    // Pixels no face covers are filled from the nearest covered pixel, on the
    // rows and again on the columns so a patch in the corner of both is still
    // reached.
    private static void Fill(byte[] pixels, float[] top, int width, int height)
    {
        var known = new bool[top.Length];
        for (var i = 0; i < top.Length; i++) known[i] = !float.IsNegativeInfinity(top[i]);

        // Rows first; the column pass then also reads pixels the row pass filled.
        for (var row = 0; row < height; row++) Line(pixels, known, row * width, 1, width);
        for (var column = 0; column < width; column++) Line(pixels, known, column, width, height);
    }

    private static void Line(byte[] pixels, bool[] known, int start, int step, int count)
    {
        // For each position, the index of the nearest covered pixel at or before it, or -1.
        var previous = new int[count];
        var last = -1;
        for (var i = 0; i < count; i++)
        {
            if (known[start + i * step]) last = i;
            previous[i] = last;
        }

        var next = -1;
        var missed = false;
        for (var i = count - 1; i >= 0; i--)
        {
            var index = start + i * step;
            if (known[index]) { next = i; missed = true; continue; }

            // The closer neighbour wins, the earlier one on a tie; with only one side covered,
            // that side is used.
            var source = previous[i] < 0 ? next : next < 0 || i - previous[i] <= next - i ? previous[i] : next;
            if (source < 0) continue;

            Buffer.BlockCopy(pixels, (start + source * step) * 3, pixels, index * 3, 3);
        }

        // A line without any covered pixel had nothing to copy from; its
        // pixels stay open for the other direction.
        if (!missed) return;

        // Once a line has been filled, all its pixels count as known for the column pass.
        for (var i = 0; i < count; i++) known[start + i * step] = true;
    }

    /// <summary>
    /// Six lines in world-file order, with both rotation terms zero; "R" writes each value so it
    /// parses back exactly.
    /// </summary>
    public static string WorldText(WorldFile w) =>
        string.Join("\n", new[] { w.PixelX, 0, 0, w.PixelY, w.X, w.Y }
            .Select(n => n.ToString("R", CultureInfo.InvariantCulture))) + "\n";
}
