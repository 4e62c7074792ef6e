/*
 * Defines an immutable 3D point with componentwise add, subtract, scale and Euclidean length, plus
 * a roof line record holding a kind, two endpoints, a covered flag and an optional up direction.
 */
namespace Obtalix.Core.RoofCovering;

/// <summary>จุดสามมิติ</summary>
public sealed record P3(double X, double Y, double Z)
{
    public static P3 operator +(P3 a, P3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static P3 operator -(P3 a, P3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static P3 operator *(P3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
}

/// <summary>เส้นหนึ่งเส้นของหลังคา: ชนิด ปลายสองข้าง และทิศขึ้น (ถ้ามี)</summary>
public sealed record RoofLine(RoofLineKind Kind, P3 A, P3 B, bool Covered = false, P3 Up = null);
