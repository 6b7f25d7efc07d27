using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;
using Xbim.Ifc4.GeometryResource;
using Xbim.Ifc4.Interfaces;
using Xbim.Ifc4.MeasureResource;

namespace RhinoIfcLoader.Geometry;

/// <summary>
/// IFC curves (profile outlines, plane boundaries, half-space boundaries) → Rhino curves in the
/// item's own coordinates. null = a curve kind or shape that isn't handled; the callers report it.
/// </summary>
internal static class CurveConverter
{
    public static Curve FromIfc(IIfcCurve curve, bool closed, ConversionContext ctx)
    {
        var c = Convert(curve, ctx);
        // Outlines must be closed: a gap within the join tolerance is closed, a wider one refused.
        if (c != null && closed && !c.IsClosed && !c.MakeClosed(ctx.JoinTol)) return null;
        return c;
    }

    private static Curve Convert(IIfcCurve curve, ConversionContext ctx)
    {
        switch (curve)
        {
            case IIfcPolyline pl:
                return pl.Points.Count < 2 ? null : new PolylineCurve(pl.Points.Select(PlacementConverter.PointOf));
            case IIfcIndexedPolyCurve ipc:
                return IndexedPolyCurve(ipc);
            case IIfcCompositeCurve cc:
                return Composite(cc, ctx);
            case IIfcTrimmedCurve tc:
                return Trimmed(tc, ctx);
            case IIfcCircle ci:
                return new ArcCurve(CircleOf(ci));
            default:
                return null;
        }
    }

    private static Curve IndexedPolyCurve(IIfcIndexedPolyCurve ipc)
    {
        List<Point3d> pts = ipc.Points switch
        {
            IIfcCartesianPointList2D l2 => l2.CoordList.Select(c => new Point3d((double)c[0], (double)c[1], 0)).ToList(),
            IIfcCartesianPointList3D l3 => l3.CoordList.Select(c => new Point3d((double)c[0], (double)c[1], (double)c[2])).ToList(),
            _ => null
        };
        if (pts == null || pts.Count < 2) return null;
        // Without segments the points form one polyline in list order.
        if (!ipc.Segments.Any()) return new PolylineCurve(pts);

        var poly = new PolyCurve();
        foreach (var seg in ipc.Segments)
        {
            switch (seg)
            {
                case IfcLineIndex line:
                    poly.Append(new PolylineCurve(Indices(line.Value).Select(i => pts[i])));
                    break;
                case IfcArcIndex arcIndex:
                    var a = Indices(arcIndex.Value);
                    // start, a point on the arc, end
                    var arc = new Arc(pts[a[0]], pts[a[1]], pts[a[2]]);
                    if (!arc.IsValid) return null;
                    poly.Append(new ArcCurve(arc));
                    break;
                default:
                    return null;
            }
        }
        return poly;
    }

    /// <summary>1-based point-list indices → 0-based.</summary>
    private static List<int> Indices(object value)
        => ((IEnumerable<IfcPositiveInteger>)value).Select(v => (int)(long)v.Value - 1).ToList();

    private static Curve Composite(IIfcCompositeCurve cc, ConversionContext ctx)
    {
        var poly = new PolyCurve();
        int count = 0;
        foreach (var seg in cc.Segments)
        {
            var c = Convert(seg.ParentCurve, ctx);
            if (c == null) return null;
            // A segment against the sense of its parent curve runs from the parent's end to its start.
            if (!(bool)seg.SameSense) c.Reverse();
            poly.Append(c);
            count++;
        }
        return count > 0 ? poly : null;
    }

    /// <summary>
    /// Trimmed line or circle, from Trim1 to Trim2. On a circle the sense picks the arc:
    /// counter-clockwise from Trim1 when it agrees with the circle, clockwise otherwise.
    /// </summary>
    private static Curve Trimmed(IIfcTrimmedCurve tc, ConversionContext ctx)
    {
        var (p1, t1) = TrimOf(tc.Trim1, tc.MasterRepresentation);
        var (p2, t2) = TrimOf(tc.Trim2, tc.MasterRepresentation);
        if ((p1 == null && t1 == null) || (p2 == null && t2 == null)) return null;

        switch (tc.BasisCurve)
        {
            case IIfcLine line:
            {
                var origin = PlacementConverter.PointOf(line.Pnt);
                // The line's parameter runs along its direction scaled by the vector's magnitude.
                var dir = PlacementConverter.VectorOf(line.Dir.Orientation);
                dir.Unitize();
                dir = dir * (double)line.Dir.Magnitude;
                return new LineCurve(p1 ?? origin + dir * t1.Value, p2 ?? origin + dir * t2.Value);
            }
            case IIfcCircle ci:
            {
                var circle = CircleOf(ci);
                // Parameters are angles in the model's plane-angle unit; points are projected.
                double a1 = t1.HasValue ? t1.Value * ctx.AngleToRadians : AngleOn(circle, p1.Value);
                double a2 = t2.HasValue ? t2.Value * ctx.AngleToRadians : AngleOn(circle, p2.Value);
                if ((bool)tc.SenseAgreement)
                {
                    while (a2 <= a1) a2 += 2 * Math.PI;
                    return new ArcCurve(new Arc(circle, new Interval(a1, a2)));
                }
                // Clockwise from a1 to a2 is the counter-clockwise arc from a2 to a1, reversed.
                while (a1 <= a2) a1 += 2 * Math.PI;
                var cw = new ArcCurve(new Arc(circle, new Interval(a2, a1)));
                cw.Reverse();
                return cw;
            }
            default:
                return null;
        }
    }

    /// <summary>A trim's point or parameter; where it gives both, the master representation picks one.</summary>
    private static (Point3d? Point, double? Param) TrimOf(IEnumerable<IIfcTrimmingSelect> trim, IfcTrimmingPreference master)
    {
        Point3d? p = null;
        double? t = null;
        foreach (var s in trim)
        {
            if (s is IIfcCartesianPoint cp) p = PlacementConverter.PointOf(cp);
            else if (s is IfcParameterValue pv) t = (double)pv;
        }
        if (p.HasValue && t.HasValue)
        {
            if (master == IfcTrimmingPreference.PARAMETER) p = null;
            else t = null;
        }
        return (p, t);
    }

    private static double AngleOn(Circle circle, Point3d p)
    {
        circle.ClosestParameter(p, out double t);
        return t;
    }

    private static Circle CircleOf(IIfcCircle c)
    {
        var plane = Plane.WorldXY;
        plane.Transform(PlacementConverter.AxisPlacementToTransform(c.Position));
        return new Circle(plane, (double)c.Radius);
    }
}
