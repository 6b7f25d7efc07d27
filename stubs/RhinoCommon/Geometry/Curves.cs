// Stand-in for Rhino (RhinoCommon), which can't run here: geometry base class, curves, circles,
// arcs, rectangles, polylines, block references. Every curve is a polyline inside; circles and
// arcs are faceted at 32 segments a full turn.
using System;
using System.Collections.Generic;
using System.Linq;
using Xf = Rhino.Geometry.Transform;

namespace Rhino.Geometry;

/// <summary>
/// Each curve keeps its shape as one point list P, and GeometryBase moves and measures geometry
/// only through the point lists a class exposes in Lists. A block reference exposes none, so its
/// Transform override composes the new transform into Xform instead.
/// </summary>
public abstract class GeometryBase
{
    // the point lists Transform and GetBoundingBox work on
    internal abstract IEnumerable<List<Point3d>> Lists { get; }
    /// <summary>
    /// Always true in this stub, unlike Rhino, which reports invalid geometry, such as a line whose
    /// two ends coincide, as not valid.
    /// </summary>
    public virtual bool IsValid => true;
    public virtual bool Transform(Transform xform)
    {
        foreach (var l in Lists)
            for (int i = 0; i < l.Count; i++) l[i] = xform.Apply(l[i]);
        return true;
    }
    public bool Translate(Vector3d translationVector) => Transform(Xf.Translation(translationVector));
    /// <summary>
    /// The accurate argument is ignored here: the box is always the tight box of the stored points.
    /// Rhino may return a looser estimate when accurate is false.
    /// </summary>
    public BoundingBox GetBoundingBox(bool accurate) => new(Lists.SelectMany(l => l));
    public abstract GeometryBase Duplicate();
}

public enum CurveOrientation { Clockwise = -1, Undefined = 0, CounterClockwise = 1 }

public abstract class Curve : GeometryBase
{
    internal List<Point3d> P = new();
    internal override IEnumerable<List<Point3d>> Lists => new[] { P };
    public Point3d PointAtStart => P[0];
    public Point3d PointAtEnd => P[^1];
    public bool IsClosed => P.Count > 3 && P[0].DistanceTo(P[^1]) <= 1e-9;
    public bool MakeClosed(double tolerance)
    {
        if (IsClosed) return true;
        // a line or a two-segment polyline is too small to close
        if (P.Count < 4 || tolerance > 0 && P[0].DistanceTo(P[^1]) > tolerance) return false;
        P[^1] = P[0];
        return true;
    }
    public bool Reverse() { P.Reverse(); return true; }
    public Curve DuplicateCurve() => (Curve)Duplicate();
    public override GeometryBase Duplicate() { var c = (Curve)MemberwiseClone(); c.P = new(P); return c; }
    public CurveOrientation ClosedCurveOrientation(Plane plane)
    {
        double a = IsClosed ? Topo.Newell(P) * plane.ZAxis : 0;
        return a > 0 ? CurveOrientation.CounterClockwise : a < 0 ? CurveOrientation.Clockwise : CurveOrientation.Undefined;
    }
}

public class PolylineCurve : Curve
{
    public PolylineCurve(IEnumerable<Point3d> points) => P.AddRange(points);
}

public class NurbsCurve : Curve
{
    internal NurbsCurve(IEnumerable<Point3d> points) => P.AddRange(points);
}

public class LineCurve : Curve
{
    public LineCurve(Point3d from, Point3d to) { P.Add(from); P.Add(to); }
}

public class ArcCurve : Curve
{
    public ArcCurve(Arc arc) => P.AddRange(arc.Points());
    public ArcCurve(Circle circle) : this(new Arc(circle, new Interval(0, 2 * Math.PI))) { }
}

public class PolyCurve : Curve
{
    public bool Append(Curve curve)
    {
        if (curve == null || curve.P.Count < 2 || P.Count > 0 && (IsClosed || curve.IsClosed)) return false;
        // the new segment's start is matched to the current end
        P.AddRange(P.Count == 0 ? curve.P : curve.P.Skip(1));
        return true;
    }
}

public struct Circle
{
    public Circle(Plane plane, double radius) { Plane = plane; Radius = radius; }
    public Plane Plane { get; set; }
    public double Radius { get; set; }
    public bool ClosestParameter(Point3d testPoint, out double t)
    {
        var v = testPoint - Plane.Origin;
        t = Math.Atan2(v * Plane.YAxis, v * Plane.XAxis);
        if (t < 0) t += 2 * Math.PI;
        return true;
    }
    public NurbsCurve ToNurbsCurve() => new(new Arc(this, new Interval(0, 2 * Math.PI)).Points());
}

public struct Arc
{
    Plane pl;
    double r;
    Interval a;
    public Arc(Point3d startPoint, Point3d pointOnInterior, Point3d endPoint)
    {
        pl = default; r = 0; a = default;
        Vector3d u = pointOnInterior - startPoint, v = endPoint - startPoint, w = Vector3d.CrossProduct(u, v);
        if (!(w * w > 1e-24 * (u * u) * (v * v))) return;   // collinear: stays invalid
        var c = startPoint + Vector3d.CrossProduct((u * u) * v - (v * v) * u, w) * (0.5 / (w * w));
        // X towards the start, Z so that start → interior → end runs counter-clockwise
        pl = new Plane(c, startPoint - c, Vector3d.CrossProduct(w, startPoint - c));
        r = startPoint.DistanceTo(c);
        var e = endPoint - c;
        double t = Math.Atan2(e * pl.YAxis, e * pl.XAxis);
        a = new Interval(0, t <= 0 ? t + 2 * Math.PI : t);
    }
    public Arc(Circle circle, Interval angleIntervalRadians) { pl = circle.Plane; r = circle.Radius; a = angleIntervalRadians; }
    public bool IsValid => r > 0 && pl.IsValid && a.T1 > a.T0 && a.T1 - a.T0 <= 2 * Math.PI + 1e-9;
    internal List<Point3d> Points()
    {
        double span = a.T1 - a.T0;
        int n = Math.Max(1, (int)Math.Ceiling(32 * span / (2 * Math.PI) - 1e-9));
        var pts = new List<Point3d>();
        for (int i = 0; i <= n; i++) { double t = a.T0 + span * i / n; pts.Add(pl.At(r * Math.Cos(t), r * Math.Sin(t))); }
        if (Math.Abs(span - 2 * Math.PI) < 1e-9) pts[^1] = pts[0];
        return pts;
    }
}

public struct Rectangle3d
{
    readonly Plane pl;
    readonly Interval x, y;
    public Rectangle3d(Plane plane, Interval width, Interval height) { pl = plane; x = width; y = height; }
    public NurbsCurve ToNurbsCurve() =>
        new(new[] { pl.At(x.T0, y.T0), pl.At(x.T1, y.T0), pl.At(x.T1, y.T1), pl.At(x.T0, y.T1), pl.At(x.T0, y.T0) });
}

public class Polyline : List<Point3d>
{
    public Polyline() { }
    public Polyline(IEnumerable<Point3d> collection) : base(collection) { }
    public bool IsClosed => Count > 3 && this[0].DistanceTo(this[^1]) <= 1e-9;
}

public class InstanceReferenceGeometry : GeometryBase
{
    public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform) { ParentIdefId = instanceDefinitionId; Xform = transform; }
    public Guid ParentIdefId { get; }
    public Transform Xform { get; private set; }
    internal override IEnumerable<List<Point3d>> Lists => [];
    public override bool Transform(Transform xform) { Xform = xform * Xform; return true; }
    public override GeometryBase Duplicate() => (GeometryBase)MemberwiseClone();
}
