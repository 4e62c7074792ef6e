using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Pond;

/// <summary>
/// Ground from a point cloud: remove whatever sits ABOVE the earth — trees, hedges, farm buildings — leaving
/// the terrain in place.
/// <para>
/// Morphological opening over an exponentially growing window (Perko, Roth &amp; Schmalstieg 2005, arXiv
/// cs/0507018): erode the surface, then dilate it back.  Whatever ends up above the opening by more than the
/// threshold is object.  The height threshold grows with the window too, as in the paper.
/// </para>
/// </summary>
public static class GroundFilter
{
    /// <summary>
    /// Cuts every object found, grows the cut by the safety margin and fills the holes from the ground
    /// around them.
    /// </summary>
    public static HeightGrid Apply(HeightGrid grid, GroundFilterSettings settings)
    {
        int nx = grid.Nx, ny = grid.Ny;
        var z = grid.Z;
        var opened = (double[])z.Clone();
        var cut = new bool[z.Length];
        // Window radius in cells covering the search size; doubled up to it each step.
        int rMax = Math.Max(1, (int)Math.Ceiling(settings.MaxObject / 2 / grid.Cell));
        // The radius runs 1, 2, 4, … and is clamped to rMax, so the last pass always uses rMax
        // exactly; with rMax 5 the steps are 1, 2, 4, 5.
        for (int r = 1; ; r = Math.Min(rMax, r * 2))
        {
            // Each step opens the previous opening, not the raw grid, so the openings can only
            // fall as the window widens.
            var eroded = Erode(opened, nx, ny, r);
            var o = Dilate(eroded, nx, ny, r);
            // The height threshold rises with the window, as in the paper (Perko et al. 2005).
            double threshold = settings.Height + settings.Slope * r * grid.Cell;
            for (int k = 0; k < z.Length; k++)
                if (!double.IsNaN(z[k]) && z[k] - o[k] > threshold) cut[k] = true;
            opened = o;
            if (r == rMax) break;
        }
        // The 1e-9 keeps an exact multiple from rounding up a cell: a margin of 1.0 on 0.5 cells
        // gives 2, not 3.
        cut = Grow(cut, nx, ny, (int)Math.Ceiling(settings.Margin / grid.Cell - 1e-9));
        var ground = new double[z.Length];
        for (int k = 0; k < ground.Length; k++)
            ground[k] = cut[k] ? double.NaN : z[k];
        var result = new HeightGrid(grid.X0, grid.Y0, grid.Cell, nx, ny, ground);
        Fill(result, cut);
        return result;
    }

    /// <summary>Widens a mask by <paramref name="r"/> cells in each direction (a square window).</summary>
    static bool[] Grow(bool[] mask, int nx, int ny, int r)
    {
        // A zero or negative margin returns the same array, not a copy.
        if (r <= 0) return mask;
        // Growing is a max filter on 0/1 values, reusing the dilation pass.
        var values = mask.Select(m => m ? 1d : 0d).ToArray();
        return Pass(Pass(values, nx, ny, r, true, false), nx, ny, r, false, false)
            .Select(v => v > 0.5)
            .ToArray();
    }

    /// <summary>
    /// Fills the holes ring by ring from their known neighbours (diagonals weighted 1/sqrt 2).  Holes with no
    /// known neighbour wait for the next ring; the fill stops when a ring makes no progress.
    /// </summary>
    static void Fill(HeightGrid g, bool[] holes)
    {
        var pending = new List<int>();
        for (int k = 0; k < holes.Length; k++)
            if (holes[k]) pending.Add(k);
        while (pending.Count > 0)
        {
            var next = new List<int>();
            var filled = new List<(int Index, double Value)>();
            foreach (int k in pending)
            {
                // Row-major index: k = j * Nx + i, matching the grid indexer.
                int i = k % g.Nx, j = k / g.Nx;
                double sum = 0, weight = 0;
                for (int dj = -1; dj <= 1; dj++)
                for (int di = -1; di <= 1; di++)
                {
                    if (di == 0 && dj == 0) continue;
                    int i2 = i + di, j2 = j + dj;
                    if (i2 < 0 || j2 < 0 || i2 >= g.Nx || j2 >= g.Ny) continue;
                    double v = g[i2, j2];
                    if (double.IsNaN(v)) continue;
                    // Roughly 1/sqrt 2, so diagonal neighbours count less than edge neighbours.
                    double w = di == 0 || dj == 0 ? 1 : 0.7071;
                    sum += w * v;
                    weight += w;
                }
                if (weight > 0) filled.Add((k, sum / weight));
                else next.Add(k);
            }
            // No hole in this ring touched known ground, so the rest are cut off and stay NaN.
            if (filled.Count == 0) break;
            // Values are written only after the whole ring is computed, so a ring never feeds on
            // its own fills.
            foreach (var (index, value) in filled)
                g.Z[index] = value;
            pending = next;
        }
    }

    static double[] Erode(double[] z, int nx, int ny, int r) =>
        Pass(Pass(z, nx, ny, r, true, true), nx, ny, r, false, true);

    static double[] Dilate(double[] z, int nx, int ny, int r) =>
        Pass(Pass(z, nx, ny, r, true, false), nx, ny, r, false, false);

    /// <summary>
    /// Running minimum or maximum over a window of <c>2r + 1</c> cells along rows or columns, with a monotonic
    /// queue so the cost does not depend on <paramref name="r"/>.  NaN cells are skipped; a window holding
    /// nothing but NaN gives NaN.
    /// </summary>
    static double[] Pass(double[] z, int nx, int ny, int r, bool alongX, bool min)
    {
        var result = new double[z.Length];
        int length = alongX ? nx : ny;
        int lines = alongX ? ny : nx;
        var queue = new int[length];
        for (int line = 0; line < lines; line++)
        {
            // Maps a position along the current line to the flat row-major index, for rows or
            // columns.
            int Idx(int p) => alongX ? line * nx + p : p * nx + line;
            int head = 0, tail = 0, next = 0;
            for (int k = 0; k < length; k++)
            {
                // Cells enter the queue as the window's leading edge reaches them, at most once
                // per line.
                for (; next <= Math.Min(length - 1, k + r); next++)
                {
                    double v = z[Idx(next)];
                    if (double.IsNaN(v)) continue;
                    // Entries no better than the new value can never be the window's extreme
                    // again; dropping them keeps the front as the answer.
                    while (tail > head && (min ? z[Idx(queue[tail - 1])] >= v : z[Idx(queue[tail - 1])] <= v))
                        tail--;
                    queue[tail++] = next;
                }
                while (tail > head && queue[head] < k - r) head++;
                result[Idx(k)] = tail > head ? z[Idx(queue[head])] : double.NaN;
            }
        }
        return result;
    }
}
