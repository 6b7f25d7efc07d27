/*
 * Turns an IFC profile definition into Rhino curves that lie on the Z=0 plane of the profile's
 * local frame. TryGetCurves switches on the profile's interface type. Parameterized shapes are
 * built as rectangles, circles or closed polylines centred on the origin and then moved by the
 * profile's Position transform. Arbitrary profiles are handed to CurveConverter.FromIfc together
 * with the shared ConversionContext. When a profile can't be converted, the method returns false
 * and puts a readable reason in why.
 */
using System.Collections.Generic;
using Rhino.Geometry;
using Xbim.Ifc4.Interfaces;

namespace RhinoIfcLoader.Geometry
{
    internal static class ProfileConverter
    {
        /// <summary>
        /// Resolves an IFC profile into a profile (outer) curve and zero or more inner (hole)
        /// curves, in the profile's local frame (Position applied), on the Z=0 plane.
        /// </summary>
        public static bool TryGetCurves(IIfcProfileDef profile, ConversionContext ctx,
            out Curve outer, out List<Curve> inners, out string why)
        {
            // The out values are set first, so a failed call leaves outer null and inners empty
            // but never null.
            outer = null;
            inners = new List<Curve>();
            why = null;

            // Identity is kept for non-parameterized (arbitrary) profiles and for a missing
            // Position, so arbitrary curves are returned exactly as CurveConverter builds them.
            Transform xf = Transform.Identity;
            if (profile is IIfcParameterizedProfileDef pd && pd.Position != null)
                xf = PlacementConverter.ToTransform(pd.Position);

            // The switch takes the first matching case, and in IFC the hollow and rounded
            // rectangle types derive from the rectangle profile, the hollow circle from the
            // circle, and the with-voids profile from the closed profile. Each subtype must
            // therefore come before its base case, or it would be converted as the base shape.
            switch (profile)
            {
                case IIfcRectangleHollowProfileDef rh:
                    // The r values are half-dimensions, and the inner rectangle is inset by the
                    // wall on every side: XDim 200, YDim 100, t 10 gives an outer ±100×±50 and an
                    // inner ±90×±40.
                    double rx = (double)rh.XDim / 2, ry = (double)rh.YDim / 2, t = (double)rh.WallThickness;
                    outer = RectCurve(rx, ry, xf);
                    inners.Add(RectCurve(rx - t, ry - t, xf));
                    return true;

                // Rounded rectangles are rejected here so they don't fall through to the plain
                // rectangle case below.
                case IIfcRoundedRectangleProfileDef _:
                    why = "Unsupported profile: " + profile.ExpressType.ExpressName;
                    return false;

                case IIfcRectangleProfileDef r:
                    outer = RectCurve((double)r.XDim / 2, (double)r.YDim / 2, xf);
                    return true;

                case IIfcCircleHollowProfileDef ch:
                    outer = CircleCurve((double)ch.Radius, xf);
                    // The hole radius is Radius minus WallThickness, so radius 50 and wall 5 give
                    // a hole of radius 45.
                    inners.Add(CircleCurve((double)ch.Radius - (double)ch.WallThickness, xf));
                    return true;

                case IIfcCircleProfileDef c:
                    outer = CircleCurve((double)c.Radius, xf);
                    return true;

                case IIfcIShapeProfileDef i:
                {
                    // w2, d2 and wt are half-values, while ft is the full flange thickness. With
                    // width 200, depth 300, web 10 and flange 15, the bottom flange spans y −150
                    // to −135 and the web spans x ±5.
                    double w2 = (double)i.OverallWidth / 2, d2 = (double)i.OverallDepth / 2;
                    double wt = (double)i.WebThickness / 2, ft = (double)i.FlangeThickness;
                    var pts = new (double x, double z)[]
                    {
                        (-w2, -d2), (w2, -d2), (w2, -d2 + ft), (wt, -d2 + ft),
                        (wt, d2 - ft), (w2, d2 - ft), (w2, d2), (-w2, d2),
                        (-w2, d2 - ft), (-wt, d2 - ft), (-wt, -d2 + ft),
                        (-w2, -d2 + ft), (-w2, -d2)
                    };
                    var list = new List<Point3d>();
                    // Each tuple's z component becomes the Y coordinate. The array already repeats
                    // its first point, so the polyline is closed without the PolyProfile helper.
                    foreach (var p in pts) list.Add(new Point3d(p.x, p.z, 0));
                    var poly = new PolylineCurve(list);
                    poly.Transform(xf);
                    outer = poly;
                    return true;
                }

                case IIfcArbitraryProfileDefWithVoids av:
                    outer = CurveConverter.FromIfc(av.OuterCurve, true, ctx);
                    if (outer == null) { why = "Unsupported profile outer curve: " + av.OuterCurve.ExpressType.ExpressName; return false; }
                    // One unsupported inner curve fails the whole profile, but the holes converted
                    // before it remain in inners.
                    foreach (var ic in av.InnerCurves)
                    {
                        var c = CurveConverter.FromIfc(ic, true, ctx);
                        if (c == null) { why = "Unsupported profile inner curve: " + ic.ExpressType.ExpressName; return false; }
                        inners.Add(c);
                    }
                    return true;

                case IIfcArbitraryClosedProfileDef ac:
                    outer = CurveConverter.FromIfc(ac.OuterCurve, true, ctx);
                    if (outer == null) { why = "Unsupported profile outer curve: " + ac.OuterCurve.ExpressType.ExpressName; return false; }
                    return true;

                case IIfcLShapeProfileDef l:
                {
                    // Width is optional and falls back to Depth, giving equal legs. With depth 100
                    // and thickness 10, the outline runs
                    // (−50,−50)→(50,−50)→(50,−40)→(−40,−40)→(−40,50)→(−50,50).
                    double dl = (double)l.Depth, wl = l.Width.HasValue ? (double)l.Width.Value : dl, tl = (double)l.Thickness;
                    outer = PolyProfile(new[]
                    {
                        (-wl / 2, -dl / 2), (wl / 2, -dl / 2), (wl / 2, -dl / 2 + tl), (-wl / 2 + tl, -dl / 2 + tl),
                        (-wl / 2 + tl, dl / 2), (-wl / 2, dl / 2)
                    }, xf);
                    return true;
                }

                case IIfcUShapeProfileDef u:
                {
                    // The web lies against the left edge x = −bf/2, and both flanges reach right
                    // to x = +bf/2.
                    double d = (double)u.Depth, bf = (double)u.FlangeWidth, wu = (double)u.WebThickness, ft = (double)u.FlangeThickness;
                    outer = PolyProfile(new[]
                    {
                        (-bf / 2, -d / 2), (bf / 2, -d / 2), (bf / 2, -d / 2 + ft), (-bf / 2 + wu, -d / 2 + ft),
                        (-bf / 2 + wu, d / 2 - ft), (bf / 2, d / 2 - ft), (bf / 2, d / 2), (-bf / 2, d / 2)
                    }, xf);
                    return true;
                }

                case IIfcTShapeProfileDef tt:
                {
                    // The web is centred on x = 0, and a single flange of thickness ft spans the
                    // top.
                    double d = (double)tt.Depth, bf = (double)tt.FlangeWidth, wu = (double)tt.WebThickness, ft = (double)tt.FlangeThickness;
                    outer = PolyProfile(new[]
                    {
                        (-wu / 2, -d / 2), (wu / 2, -d / 2), (wu / 2, d / 2 - ft), (bf / 2, d / 2 - ft),
                        (bf / 2, d / 2), (-bf / 2, d / 2), (-bf / 2, d / 2 - ft), (-wu / 2, d / 2 - ft)
                    }, xf);
                    return true;
                }

                case IIfcZShapeProfileDef z:
                {
                    // The web is centred on x = 0, the bottom flange extends left and the top
                    // flange extends right. With bf 100 and wz 10, the bottom flange runs from x
                    // −95 to 5.
                    double d = (double)z.Depth, bf = (double)z.FlangeWidth, wz = (double)z.WebThickness, ft = (double)z.FlangeThickness;
                    outer = PolyProfile(new[]
                    {
                        (-(bf - wz / 2), -d / 2), (wz / 2, -d / 2), (wz / 2, d / 2 - ft),
                        (bf - wz / 2, d / 2 - ft), (bf - wz / 2, d / 2), (-wz / 2, d / 2),
                        (-wz / 2, -d / 2 + ft), (-(bf - wz / 2), -d / 2 + ft)
                    }, xf);
                    return true;
                }

                case IIfcCShapeProfileDef cs:
                {
                    // The lips sit on the right side, with height Girth at top and bottom. The
                    // polyline traces the outer edge first and then steps inward by WallThickness.
                    double d = (double)cs.Depth, w = (double)cs.Width, tc = (double)cs.WallThickness, gr = (double)cs.Girth;
                    outer = PolyProfile(new[]
                    {
                        (-w / 2, -d / 2), (w / 2, -d / 2), (w / 2, -d / 2 + gr), (w / 2 - tc, -d / 2 + gr),
                        (w / 2 - tc, -d / 2 + tc), (-w / 2 + tc, -d / 2 + tc), (-w / 2 + tc, d / 2 - tc),
                        (w / 2 - tc, d / 2 - tc), (w / 2 - tc, d / 2 - gr), (w / 2, d / 2 - gr),
                        (w / 2, d / 2), (-w / 2, d / 2)
                    }, xf);
                    return true;
                }

                default:
                    why = "Unsupported profile: " + profile.ExpressType.ExpressName;
                    return false;
            }
        }

        /// <summary>Close an N-vertex polygon and transform it.</summary>
        private static Curve PolyProfile((double x, double y)[] pts, Transform xf)
        {
            // Capacity includes the repeated closing point.
            var list = new List<Point3d>(pts.Length + 1);
            foreach (var p in pts) list.Add(new Point3d(p.x, p.y, 0));
            // Repeating the first vertex makes the polyline closed.
            list.Add(list[0]);
            var c = new PolylineCurve(list);
            c.Transform(xf);
            return c;
        }

        private static Curve RectCurve(double hx, double hy, Transform xf)
        {
            // The rectangle is centred on the origin of WorldXY and converted to NURBS before
            // being moved into the profile frame.
            var rect = new Rectangle3d(Plane.WorldXY, new Interval(-hx, hx), new Interval(-hy, hy));
            var c = rect.ToNurbsCurve();
            c.Transform(xf);
            return c;
        }

        private static Curve CircleCurve(double radius, Transform xf)
        {
            // The circle is built at the world origin and then transformed, just like the
            // rectangle.
            var c = new Circle(Plane.WorldXY, radius).ToNurbsCurve();
            c.Transform(xf);
            return c;
        }
    }
}
