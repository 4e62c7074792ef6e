using System;
using System.Collections.Generic;
using Obtalix.Core.Rebar;

namespace Obtalix.Core.Truss
{
    public sealed record TrussWorldPiece(
        int Truss,
        TrussPiece Piece,
        FrPt A,
        FrPt B,
        FrPt CutA,
        FrPt CutB,
        FrPt Out,      // faceplate out direction
        FrPt Across,   // unit axis across the chord (outward × chord)
        double CutAtA,
        double CutAtB,
        FrPt? M = null,                              // internal middle-chord joint point
        IReadOnlyList<(FrPt, FrPt)>? Path = null)    // straight runs of the piece, if it has more than one
    {
        /// <summary>
        /// The result is unit length only when outward is unit and perpendicular to the chord,
        /// because the cross product is not renormalized.
        /// </summary>
        public static FrPt AcrossOf(FrPt a, FrPt b, FrPt outward)
        {
            double dx = b.X - a.X, dy = b.Y - a.Y; double dz = b.Z - a.Z;
            double n = Math.Sqrt(dx*dx + dy*dy + dz*dz);
            // A chord shorter than 1e-9 has no direction, so +Z is returned instead of dividing by
            // a near-zero length.
            if (n < 1e-9) return new FrPt(0, 0, 1);
            // Normalizing the chord first makes the result's length depend on outward alone.
            dx/=n; dy/=n; dz/=n;
            // across = outward × chord
            return new FrPt(
                outward.Y*dz - outward.Z*dy, outward.Z*dx - outward.X*dz, outward.X*dy - outward.Y*dx);
        }
        /// <summary>Straight runs of the piece.  Mid-truss pieces are two straight runs meeting at M.  Otherwise the single cut chord stands in for a one-run list so callers use one path.</summary>
        public IReadOnlyList<(FrPt, FrPt)> Runs =>
            Path ?? [(CutA, CutB)];
    }
}
