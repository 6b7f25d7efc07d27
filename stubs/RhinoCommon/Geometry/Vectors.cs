// Stand-in for Rhino (RhinoCommon), which can't run here: the value types of Rhino.Geometry
// (points, vectors, transforms, planes, boxes, intervals). Plain double math, nothing curved.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Rhino.Geometry;

/// <summary>
/// Transform stores a row-major 4x4 matrix in an inline array of 16 doubles. It moves points with
/// their translation column and then divides by the fourth row, and it turns vectors by the upper
/// 3x3 block only. Plane keeps an origin and three axes and maps 2D coordinates back into space.
/// BoundingBox grows point by point from an unset box. Box.ToBrep shifts its base rectangle by z.T0
/// along the plane normal and extrudes it through Brep.Prism.
/// </summary>
public struct Point3d
{
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Point3d Origin => new(0, 0, 0);
    internal bool IsValid => double.IsFinite(X + Y + Z) && X != RhinoMath.UnsetValue;
    public void Transform(Transform xform) => this = xform.Apply(this);
    public double DistanceTo(Point3d other) => (this - other).Length;
    public double DistanceToSquared(Point3d other) { var d = this - other; return d * d; }
    public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Point3d operator +(Point3d a, Point3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Point3d operator +(Point3d p, Vector3d v) => new(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
    public static Point3d operator /(Point3d p, double t) => new(p.X / t, p.Y / t, p.Z / t);
}

public struct Vector3d
{
    public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X { get; set; }
    public double Y { get; set; }
    public double Z { get; set; }
    public static Vector3d XAxis => new(1, 0, 0);
    public static Vector3d YAxis => new(0, 1, 0);
    public static Vector3d ZAxis => new(0, 0, 1);
    public static Vector3d Zero => new(0, 0, 0);
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public bool IsZero => X == 0 && Y == 0 && Z == 0;
    public bool Unitize()
    {
        double l = Length;
        if (!(l > 0) || !double.IsFinite(l)) return false;
        X /= l; Y /= l; Z /= l;
        return true;
    }
    public static Vector3d CrossProduct(Vector3d a, Vector3d b) => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
    public void Transform(Transform transformation) => this = transformation.Apply(this);
    public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    public static Vector3d operator *(double t, Vector3d v) => new(t * v.X, t * v.Y, t * v.Z);
    public static Vector3d operator *(Vector3d v, double t) => t * v;
    public static Vector3d operator -(Vector3d a, Vector3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static Vector3d operator +(Vector3d a, Vector3d b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static Vector3d operator -(Vector3d v) => -1 * v;
}

[InlineArray(16)]
internal struct M16 { double e; }

// 4x4 row-major; a * b applies b first (standard matrix product).
public struct Transform
{
    M16 m;
    public static Transform Identity { get { var t = new Transform(); t.m[0] = t.m[5] = t.m[10] = t.m[15] = 1; return t; } }
    public double M00 { get => m[0]; set => m[0] = value; }
    public double M01 { get => m[1]; set => m[1] = value; }
    public double M02 { get => m[2]; set => m[2] = value; }
    public double M03 { get => m[3]; set => m[3] = value; }
    public double M10 { get => m[4]; set => m[4] = value; }
    public double M11 { get => m[5]; set => m[5] = value; }
    public double M12 { get => m[6]; set => m[6] = value; }
    public double M13 { get => m[7]; set => m[7] = value; }
    public double M20 { get => m[8]; set => m[8] = value; }
    public double M21 { get => m[9]; set => m[9] = value; }
    public double M22 { get => m[10]; set => m[10] = value; }
    public double M23 { get => m[11]; set => m[11] = value; }

    public static Transform Scale(Point3d anchor, double scaleFactor)
    {
        var t = Identity;
        t.m[0] = t.m[5] = t.m[10] = scaleFactor;
        t.m[3] = anchor.X * (1 - scaleFactor); t.m[7] = anchor.Y * (1 - scaleFactor); t.m[11] = anchor.Z * (1 - scaleFactor);
        return t;
    }
    internal static Transform Translation(Vector3d v) { var t = Identity; t.m[3] = v.X; t.m[7] = v.Y; t.m[11] = v.Z; return t; }

    public static Transform operator *(Transform a, Transform b)
    {
        var r = new Transform();
        for (int i = 0; i < 4; i++)
            for (int j = 0; j < 4; j++)
                for (int k = 0; k < 4; k++) r.m[i * 4 + j] += a.m[i * 4 + k] * b.m[k * 4 + j];
        return r;
    }

    public bool TryGetInverse(out Transform inverseTransform)
    {
        // Gauss-Jordan with partial pivoting on [M | I]
        var a = new double[4, 8];
        for (int i = 0; i < 4; i++) { for (int j = 0; j < 4; j++) a[i, j] = m[i * 4 + j]; a[i, i + 4] = 1; }
        inverseTransform = Identity;
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            for (int r = c + 1; r < 4; r++) if (Math.Abs(a[r, c]) > Math.Abs(a[p, c])) p = r;
            if (Math.Abs(a[p, c]) < 1e-12) return false;
            for (int j = 0; j < 8; j++) (a[c, j], a[p, j]) = (a[p, j], a[c, j]);
            double d = a[c, c];
            for (int j = 0; j < 8; j++) a[c, j] /= d;
            for (int r = 0; r < 4; r++)
                if (r != c) { double f = a[r, c]; for (int j = 0; j < 8; j++) a[r, j] -= f * a[c, j]; }
        }
        for (int i = 0; i < 16; i++) inverseTransform.m[i] = a[i / 4, i % 4 + 4];
        return true;
    }

    double Row(int i, double x, double y, double z, double w) => m[i] * x + m[i + 1] * y + m[i + 2] * z + m[i + 3] * w;
    internal Point3d Apply(Point3d p)
    {
        double w = Row(12, p.X, p.Y, p.Z, 1);
        return new(Row(0, p.X, p.Y, p.Z, 1) / w, Row(4, p.X, p.Y, p.Z, 1) / w, Row(8, p.X, p.Y, p.Z, 1) / w);
    }
    internal Vector3d Apply(Vector3d v) => new(Row(0, v.X, v.Y, v.Z, 0), Row(4, v.X, v.Y, v.Z, 0), Row(8, v.X, v.Y, v.Z, 0));
}

public struct Plane
{
    public Plane(Point3d origin, Vector3d normal)
    {
        normal.Unitize();
        // any X perpendicular to the normal; world X for a Z normal
        var x = Vector3d.CrossProduct(Math.Abs(normal.Z) >= 0.9 ? Vector3d.YAxis : Vector3d.ZAxis, normal);
        x.Unitize();
        Origin = origin; ZAxis = normal; XAxis = x; YAxis = Vector3d.CrossProduct(normal, x);
    }
    public Plane(Point3d origin, Vector3d xDirection, Vector3d yDirection)
    {
        xDirection.Unitize();
        var z = Vector3d.CrossProduct(xDirection, yDirection);
        z.Unitize();
        Origin = origin; XAxis = xDirection; ZAxis = z; YAxis = Vector3d.CrossProduct(z, xDirection);
    }
    public Point3d Origin { get; set; }
    public Vector3d XAxis { get; set; }
    public Vector3d YAxis { get; set; }
    public Vector3d ZAxis { get; set; }
    public static Plane WorldXY => new(Point3d.Origin, Vector3d.XAxis, Vector3d.YAxis);
    public static Plane Unset => new() { Origin = new(RhinoMath.UnsetValue, RhinoMath.UnsetValue, RhinoMath.UnsetValue) };
    /// <summary>
    /// This stub checks only the origin, the length of Z and the X·Z product. Rhino's check also
    /// requires the X and Y axes to be unit length and all three axes to be mutually perpendicular.
    /// </summary>
    public bool IsValid => Origin.IsValid && Math.Abs(ZAxis.Length - 1) < 1e-6 && Math.Abs(XAxis * ZAxis) < 1e-6;
    public double DistanceTo(Point3d testPoint) => (testPoint - Origin) * ZAxis;
    public Point3d ClosestPoint(Point3d testPoint) => testPoint + -DistanceTo(testPoint) * ZAxis;
    public bool Transform(Transform xform)
    {
        var o = xform.Apply(Origin);
        this = new Plane(o, xform.Apply(Origin + XAxis) - o, xform.Apply(Origin + YAxis) - o);
        return IsValid;
    }
    internal Point3d At(double x, double y) => Origin + x * XAxis + y * YAxis;
}

public struct BoundingBox
{
    public BoundingBox(Point3d min, Point3d max) { Min = min; Max = max; }
    public BoundingBox(IEnumerable<Point3d> points) : this(Unset.Min, Unset.Max) { foreach (var p in points) Union(p); }
    public Point3d Min { get; set; }
    public Point3d Max { get; set; }
    public static BoundingBox Unset => new(new(RhinoMath.UnsetValue, 0, 0), new(RhinoMath.UnsetValue, 0, 0));
    public bool IsValid => Min.IsValid && Max.IsValid && Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;
    public Vector3d Diagonal => Max - Min;
    public Point3d Center => (Min + Max) / 2;
    public void Union(BoundingBox other)
    {
        if (!other.IsValid) return;
        if (!IsValid) { this = other; return; }
        Union(other.Min); Union(other.Max);
    }
    internal void Union(Point3d p)
    {
        if (!IsValid) { Min = Max = p; return; }
        Min = new(Math.Min(Min.X, p.X), Math.Min(Min.Y, p.Y), Math.Min(Min.Z, p.Z));
        Max = new(Math.Max(Max.X, p.X), Math.Max(Max.Y, p.Y), Math.Max(Max.Z, p.Z));
    }
    public bool Transform(Transform xform)
    {
        if (!IsValid) return false;
        var b = Unset;
        for (int i = 0; i < 8; i++)
            b.Union(xform.Apply(new Point3d((i & 1) == 0 ? Min.X : Max.X, (i & 2) == 0 ? Min.Y : Max.Y, (i & 4) == 0 ? Min.Z : Max.Z)));
        this = b;
        return true;
    }
}

public struct Interval
{
    public Interval(double t0, double t1) { T0 = t0; T1 = t1; }
    public double T0 { get; set; }
    public double T1 { get; set; }
    public double Mid => (T0 + T1) / 2;
}

public struct Box
{
    readonly Plane pl;
    readonly Interval x, y, z;
    public Box(Plane basePlane, Interval xSize, Interval ySize, Interval zSize) { pl = basePlane; x = xSize; y = ySize; z = zSize; }
    public Brep ToBrep()
    {
        if (!pl.IsValid || x.T0 == x.T1 || y.T0 == y.T1 || z.T0 == z.T1) return null;
        var rect = new List<Point3d> { pl.At(x.T0, y.T0), pl.At(x.T1, y.T0), pl.At(x.T1, y.T1), pl.At(x.T0, y.T1) };
        for (int i = 0; i < 4; i++) rect[i] += z.T0 * pl.ZAxis;
        return Brep.Prism(new() { rect }, (z.T1 - z.T0) * pl.ZAxis, true);
    }
}
