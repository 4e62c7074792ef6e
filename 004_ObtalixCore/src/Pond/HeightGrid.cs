using System;
using System.Collections.Generic;
using System.Linq;

namespace Obtalix.Core.Pond;

public readonly record struct PondPoint(double X, double Y);

/// <summary>
/// A regular grid of heights, cell (i, j) covering <c>[X0 + i * Cell, X0 + (i + 1) * Cell)</c> and the same
/// along Y.  NaN marks a cell without ground.
/// </summary>
public sealed class HeightGrid
{
    public double X0 { get; }
    public double Y0 { get; }
    public double Cell { get; }
    public int Nx { get; }
    public int Ny { get; }
    internal double[] Z { get; }

    public HeightGrid(double x0, double y0, double cell, int nx, int ny, double[]? z = null)
    {
        X0 = x0;
        Y0 = y0;
        Cell = cell;
        Nx = nx;
        Ny = ny;
        // Without heights, every cell starts as NaN, meaning no ground.
        Z = z ?? Enumerable.Repeat(double.NaN, nx * ny).ToArray();
    }

    public double this[int i, int j]
    {
        // Row-major layout: i is the column along X, j the row along Y.
        get => Z[j * Nx + i];
        set => Z[j * Nx + i] = value;
    }

    public double CentreX(int i) => X0 + (i + 0.5) * Cell;

    public double CentreY(int j) => Y0 + (j + 0.5) * Cell;

    /// <summary>Number of cells that hold a height.</summary>
    public int Count => Z.Count(z => !double.IsNaN(z));

    /// <summary>
    /// Height at a point: bilinear between the four surrounding cell centres, or the containing cell's own
    /// height when one of them is NaN.  Null outside the grid or on a NaN cell.
    /// </summary>
    public double? At(double x, double y)
    {
        int i = (int)Math.Floor((x - X0) / Cell);
        int j = (int)Math.Floor((y - Y0) / Cell);
        if (i < 0 || j < 0 || i >= Nx || j >= Ny) return null;
        double own = this[i, j];
        if (double.IsNaN(own)) return null;
        // A single row or column has no four-cell square to interpolate over.
        if (Nx < 2 || Ny < 2) return own;
        // Coordinates in cell-centre units, so an integer u lies on a centre.
        double u = (x - X0) / Cell - 0.5;
        double v = (y - Y0) / Cell - 0.5;
        // Clamping keeps the square inside the grid; near the edges fx or fy is clamped to 0 or 1,
        // so the value extends flat.
        int i0 = Math.Clamp((int)Math.Floor(u), 0, Nx - 2);
        int j0 = Math.Clamp((int)Math.Floor(v), 0, Ny - 2);
        double fx = Math.Clamp(u - i0, 0, 1);
        double fy = Math.Clamp(v - j0, 0, 1);
        double z00 = this[i0, j0];
        double z10 = this[i0 + 1, j0];
        double z01 = this[i0, j0 + 1];
        double z11 = this[i0 + 1, j0 + 1];
        // One missing corner falls back to the containing cell rather than blending with NaN.
        if (double.IsNaN(z00) || double.IsNaN(z10) || double.IsNaN(z01) || double.IsNaN(z11)) return own;
        return (z00 * (1 - fx) + z10 * fx) * (1 - fy) + (z01 * (1 - fx) + z11 * fx) * fy;
    }

    public HeightGrid Copy() => new(X0, Y0, Cell, Nx, Ny, (double[])Z.Clone());

    public HeightGrid Shift(double dx, double dy) => new(X0 + dx, Y0 + dy, Cell, Nx, Ny, (double[])Z.Clone());

    /// <summary>A copy with every cell whose centre lies outside <paramref name="boundary"/> set to NaN.</summary>
    public HeightGrid Clip(IReadOnlyList<PondPoint> boundary)
    {
        var clipped = Copy();
        for (int j = 0; j < Ny; j++)
        for (int i = 0; i < Nx; i++)
            if (!Inside(boundary, CentreX(i), CentreY(j)))
                clipped[i, j] = double.NaN;
        return clipped;
    }

    /// <summary>Lowest and highest height, or NaN for both when the grid holds none.</summary>
    public (double Min, double Max) Range()
    {
        // With no valid heights lo stays above hi, which signals the empty case.
        double lo = double.MaxValue, hi = double.MinValue;
        foreach (double z in Z)
        {
            if (double.IsNaN(z)) continue;
            lo = Math.Min(lo, z);
            hi = Math.Max(hi, z);
        }
        return lo > hi ? (double.NaN, double.NaN) : (lo, hi);
    }

    /// <summary>
    /// Rasterises a mesh: each cell centre takes the height of the triangles above it, the lowest where
    /// several overlap.
    /// </summary>
    public static HeightGrid FromMesh(TerrainMesh mesh, double cell)
    {
        var (minX, minY, maxX, maxY) = mesh.Bounds;
        // The 1e-9 stops a width that is an exact multiple of the cell size from gaining an extra
        // column; an empty extent still gets one cell.
        int nx = Math.Max(1, (int)Math.Ceiling((maxX - minX) / cell - 1e-9));
        int ny = Math.Max(1, (int)Math.Ceiling((maxY - minY) / cell - 1e-9));
        var grid = new HeightGrid(minX, minY, cell, nx, ny);
        var verts = mesh.Vertices;
        foreach (var (ia, ib, ic) in mesh.Triangles)
        {
            var a = verts[ia];
            var b = verts[ib];
            var c = verts[ic];
            // Twice the signed triangle area in plan; near zero means a vertical or degenerate
            // face, which would divide by zero.
            double det = (b.Y - c.Y) * (a.X - c.X) + (c.X - b.X) * (a.Y - c.Y);
            if (Math.Abs(det) < 1e-12) continue;
            // The bounds are taken over cell centres, hence the -0.5, then clamped to the grid.
            int i0 = Math.Max(0, (int)Math.Floor((Math.Min(a.X, Math.Min(b.X, c.X)) - minX) / cell - 0.5));
            int i1 = Math.Min(nx - 1, (int)Math.Ceiling((Math.Max(a.X, Math.Max(b.X, c.X)) - minX) / cell - 0.5));
            int j0 = Math.Max(0, (int)Math.Floor((Math.Min(a.Y, Math.Min(b.Y, c.Y)) - minY) / cell - 0.5));
            int j1 = Math.Min(ny - 1, (int)Math.Ceiling((Math.Max(a.Y, Math.Max(b.Y, c.Y)) - minY) / cell - 0.5));
            for (int j = j0; j <= j1; j++)
            {
                double y = minY + (j + 0.5) * cell;
                for (int i = i0; i <= i1; i++)
                {
                    double x = minX + (i + 0.5) * cell;
                    double wa = ((b.Y - c.Y) * (x - c.X) + (c.X - b.X) * (y - c.Y)) / det;
                    double wb = ((c.Y - a.Y) * (x - c.X) + (a.X - c.X) * (y - c.Y)) / det;
                    double wc = 1 - wa - wb;
                    // The small tolerance counts centres on a shared edge as inside both
                    // triangles.
                    if (wa < -1e-9 || wb < -1e-9 || wc < -1e-9) continue;
                    double z = wa * a.Z + wb * b.Z + wc * c.Z;
                    int k = j * nx + i;
                    // Where triangles overlap, such as an overhang or roof, the lowest surface
                    // wins.
                    if (double.IsNaN(grid.Z[k]) || z < grid.Z[k])
                        grid.Z[k] = z;
                }
            }
        }
        return grid;
    }

    /// <summary>Even-odd point-in-polygon test.</summary>
    public static bool Inside(IReadOnlyList<PondPoint> poly, double x, double y)
    {
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var p = poly[i];
            var q = poly[j];
            // The strict comparisons count a vertex exactly at height y for one edge only, and
            // skip horizontal edges, so no division by zero happens.
            if (p.Y > y != q.Y > y && x < (q.X - p.X) * (y - p.Y) / (q.Y - p.Y) + p.X)
                inside = !inside;
        }
        return inside;
    }
}
