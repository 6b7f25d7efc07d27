/*
 * Converts IFC placement and transformation entities into Rhino 4x4 transforms. Points and
 * directions are read with any missing coordinate treated as zero. Axis placements are built into
 * an orthonormal frame, local placements compose parent-first through their reference chain, and
 * cartesian operators keep their given axes with scaling. Every path ends in FromAxes, which
 * writes the axes and origin into one matrix.
 */
using Rhino.Geometry;
using Xbim.Ifc4.Interfaces;

namespace RhinoIfcLoader.Geometry;

internal static class PlacementConverter
{
    public static Point3d PointOf(IIfcCartesianPoint p)
        => new Point3d(p.Coordinates.Count > 0 ? p.Coordinates[0] : 0,
                       p.Coordinates.Count > 1 ? p.Coordinates[1] : 0,
                       p.Coordinates.Count > 2 ? p.Coordinates[2] : 0);

    public static Vector3d VectorOf(IIfcDirection d)
        => new Vector3d(d.DirectionRatios.Count > 0 ? d.DirectionRatios[0] : 0,
                        d.DirectionRatios.Count > 1 ? d.DirectionRatios[1] : 0,
                        d.DirectionRatios.Count > 2 ? d.DirectionRatios[2] : 0);

    // Local placements chain recursively through PlacementRelTo; each level applies its
    // relative axis placement. Other placement types map to identity.
    public static Transform ToTransform(IIfcObjectPlacement placement, ConversionContext ctx)
    {
        if (placement is IIfcLocalPlacement lp)
        {
            Transform local = AxisPlacementToTransform(lp.RelativePlacement);
            // The parent transform sits on the left, so the local placement is applied first and
            // the parent's after it. For example, a parent moving by (10,0,0) and a local moving
            // by (0,5,0) send the origin to (10,5,0).
            return lp.PlacementRelTo != null ? ToTransform(lp.PlacementRelTo, ctx) * local : local;
        }
        // A missing placement is silent; any other non-local placement type is reported.
        if (placement != null) ctx?.Skip("Unsupported placement: " + placement.ExpressType.ExpressName);
        return Transform.Identity;
    }

    // IfcAxis2Placement is an IfcSelect union; dispatch on the concrete placement interface.
    public static Transform AxisPlacementToTransform(object axisPlacement)
    {
        if (axisPlacement is IIfcAxis2Placement3D p3) return ToTransform(p3);
        if (axisPlacement is IIfcAxis2Placement2D p2) return ToTransform(p2);
        return Transform.Identity;
    }

    public static Transform ToTransform(IIfcAxis2Placement3D p)
    {
        Point3d o = PointOf(p.Location);
        Vector3d z = p.Axis != null ? VectorOf(p.Axis) : Vector3d.ZAxis;
        // A zero-length Axis cannot be unitized, so it falls back to world Z rather than giving a
        // degenerate frame.
        if (!z.Unitize()) z = Vector3d.ZAxis;
        Vector3d x = p.RefDirection != null ? VectorOf(p.RefDirection) : Vector3d.XAxis;
        // Subtracting x's component along unit z leaves x perpendicular to z. For example,
        // z=(0,0,1) and a ref direction of (1,0,1) give x=(1,0,0).
        x -= (x * z) * z;   // Gram-Schmidt
        if (!x.Unitize())
        {
            // Parallel ref direction (degenerate placement) -> arbitrary perpendicular.
            Plane basis = new Plane(Point3d.Origin, z);
            x = basis.XAxis;
        }
        // Because z and x are unit length and perpendicular, z×x is a unit y that completes a
        // right-handed frame.
        Vector3d y = Vector3d.CrossProduct(z, x);
        return FromAxes(o, x, y, z);
    }

    public static Transform ToTransform(IIfcAxis2Placement2D p)
    {
        Point3d o = PointOf(p.Location);
        Vector3d x = new Vector3d(1, 0, 0);
        if (p.RefDirection != null)
        {
            x = VectorOf(p.RefDirection);
            // The Z component is dropped so x lies in the XY plane. y is then x turned 90°
            // counterclockwise, so x=(0,1) gives y=(-1,0).
            x.Z = 0;
            if (!x.Unitize()) x = Vector3d.XAxis;
        }
        Vector3d y = new Vector3d(-x.Y, x.X, 0);
        return FromAxes(new Point3d(o.X, o.Y, 0), x, y, Vector3d.ZAxis);
    }

    // Cartesian transformation operator (e.g. an IfcMappedItem's target): axes are used as
    // given, scaled uniformly or per axis for the non-uniform variant.
    public static Transform ToTransform(IIfcCartesianTransformationOperator3D op)
    {
        Point3d o = op.LocalOrigin != null ? PointOf(op.LocalOrigin) : Point3d.Origin;
        Vector3d a1 = op.Axis1 != null ? VectorOf(op.Axis1) : Vector3d.XAxis;
        Vector3d a2 = op.Axis2 != null ? VectorOf(op.Axis2) : Vector3d.YAxis;
        Vector3d a3 = op.Axis3 != null ? VectorOf(op.Axis3) : Vector3d.ZAxis;
        // A missing Scale means 1. The non-uniform variant overrides axes 2 and 3 only when they
        // are given. Axes here are neither normalized nor orthogonalized.
        double s1 = op.Scale ?? 1.0, s2 = s1, s3 = s1;
        if (op is IIfcCartesianTransformationOperator3DnonUniform nu)
        {
            if (nu.Scale2.HasValue) s2 = nu.Scale2.Value;
            if (nu.Scale3.HasValue) s3 = nu.Scale3.Value;
        }
        return FromAxes(o, a1 * s1, a2 * s2, a3 * s3);
    }

    private static Transform FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z)
    {
        Transform t = Transform.Identity;
        // The x, y and z axes fill the first three columns and the origin fills the last, while
        // the bottom row keeps Identity's 0 0 0 1.
        t.M00 = x.X; t.M01 = y.X; t.M02 = z.X; t.M03 = o.X;
        t.M10 = x.Y; t.M11 = y.Y; t.M12 = z.Y; t.M13 = o.Y;
        t.M20 = x.Z; t.M21 = y.Z; t.M22 = z.Z; t.M23 = o.Z;
        return t;
    }
}
