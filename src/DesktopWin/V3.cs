/*
 * The 3D kit's value types: V3, a point or direction in model millimetres with the vector
 * arithmetic the viewers use, and N3Error, the error a 3D message that can't be read throws.
 */
namespace DesktopWin;

public readonly struct V3
{
    public readonly double X, Y, Z;
    public V3(double x, double y, double z) { X = x; Y = y; Z = z; }

    public static readonly V3 Inf = new(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
    public static readonly V3 NegInf = new(double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);

    public double this[int i] => i == 0 ? X : i == 1 ? Y : Z;
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    /// <summary>The unit vector; a zero vector stays zero.</summary>
    public V3 Norm() { var l = Length; return l > 0 ? new V3(X / l, Y / l, Z / l) : this; }
    public V3 Abs() => new(Math.Abs(X), Math.Abs(Y), Math.Abs(Z));

    public static V3 operator +(V3 a, V3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static V3 operator -(V3 a, V3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static V3 operator -(V3 a) => new(-a.X, -a.Y, -a.Z);
    public static V3 operator *(V3 a, double k) => new(a.X * k, a.Y * k, a.Z * k);
    public static V3 operator *(double k, V3 a) => new(a.X * k, a.Y * k, a.Z * k);
    public static V3 operator /(V3 a, double k) => new(a.X / k, a.Y / k, a.Z / k);
    public static bool operator ==(V3 a, V3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
    public static bool operator !=(V3 a, V3 b) => !(a == b);
    public override bool Equals(object? o) => o is V3 v && v == this;
    public override int GetHashCode() => (X, Y, Z).GetHashCode();
    public override string ToString() => $"({X}, {Y}, {Z})";

    public static double Dot(V3 a, V3 b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static V3 Cross(V3 a, V3 b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public static V3 Min(V3 a, V3 b) => new(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
    public static V3 Max(V3 a, V3 b) => new(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
}

/// <summary>A 3D message or model piece that can't be read; its message is shown to the user.</summary>
public sealed class N3Error(string message) : Exception(message);
