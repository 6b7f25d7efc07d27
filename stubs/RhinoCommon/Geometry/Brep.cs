// Stand-in for Rhino (RhinoCommon), which can't run here: a Brep is a list of planar polygon faces,
// each an outer loop (counter-clockwise about the face normal) with hole loops turning against it;
// surfaces and extrusions are breps inside. Curved input arrives faceted (see Curves.cs).
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;
using Xf = Rhino.Geometry.Transform;

namespace Rhino.Geometry;

public enum BrepSolidOrientation { Inward = -1, None = 0, Outward = 1, Unknown = 2 }

public abstract class Surface : GeometryBase
{
    public static Surface CreateExtrusion(Curve profile, Vector3d direction) =>
        profile.P.Count < 2 || direction.IsZero ? null : new Extrusion(Brep.Prism(new() { Topo.Clean(profile.P, 0) }, direction, false, profile.IsClosed));
    public abstract Brep ToBrep();
    /// <summary>
    /// Every surface gives a zero normal here unless a subclass overrides this, whereas Rhino
    /// evaluates the real surface normal at (u, v).
    /// </summary>
    public virtual Vector3d NormalAt(double u, double v) => Vector3d.Zero;
    /// <summary>
    /// The domain is always 0 to 1 in this stub, whereas Rhino returns the surface's actual
    /// parameter interval.
    /// </summary>
    public virtual Interval Domain(int direction) => new(0, 1);
}

public abstract class SurfaceProxy : Surface { }

public class Extrusion : Surface
{
    readonly Brep b;
    internal Extrusion(Brep brep) => b = brep;
    internal override IEnumerable<List<Point3d>> Lists => b.Lists;
    // height > 0 extrudes towards the normal of the curve's plane (counter-clockwise curves: up)
    public static Extrusion Create(Curve planarCurve, double height, bool cap)
    {
        var l = Topo.Clean(planarCurve.P, 0);
        var pl = Topo.Fit(l);
        if (height == 0 || !pl.IsValid || cap && !planarCurve.IsClosed || l.Any(p => System.Math.Abs(pl.DistanceTo(p)) > Topo.Tiny(l) * 10)) return null;
        return new(Brep.Prism(new() { l }, height * pl.ZAxis, cap, planarCurve.IsClosed));
    }
    /// <summary>
    /// splitKinkyFaces is ignored here, and the same faces are returned either way.
    /// </summary>
    public Brep ToBrep(bool splitKinkyFaces) => b.DuplicateBrep();
    public override Brep ToBrep() => b.DuplicateBrep();
    public override GeometryBase Duplicate() => new Extrusion(b.DuplicateBrep());
}

public class BrepFace : SurfaceProxy
{
    internal List<List<Point3d>> L;
    internal BrepFace(List<List<Point3d>> loops) => L = loops;
    internal override IEnumerable<List<Point3d>> Lists => L;
    internal Vector3d N { get { var n = Topo.Newell(L[0]); n.Unitize(); return n; } }
    internal void Flip() { foreach (var l in L) l.Reverse(); }
    public override Vector3d NormalAt(double u, double v) => N;
    public override Brep ToBrep() => new() { F = { (BrepFace)Duplicate() } };
    public override GeometryBase Duplicate() => new BrepFace(L.Select(l => new List<Point3d>(l)).ToList());
}

public class Brep : GeometryBase
{
    internal List<BrepFace> F = new();
    internal override IEnumerable<List<Point3d>> Lists => F.SelectMany(f => f.L);
    public BrepFaceList Faces => new(this);
    public BrepLoopList Loops => new(this);
    // faces non-degenerate, finite
    public override bool IsValid => F.Count > 0 && F.All(f => f.L.All(l => l.Count >= 3 && l.All(p => p.IsValid))
        && f.GetBoundingBox(false).Diagonal is var d && Topo.Newell(f.L[0]).Length > 1e-12 * (d * d));
    public bool IsSolid => Topo.Closed(Topo.Edges(F, new Welder(Topo.Tiny(Lists.SelectMany(l => l)))));
    public BrepSolidOrientation SolidOrientation =>
        !IsSolid ? BrepSolidOrientation.None : Topo.Volume(F) > 0 ? BrepSolidOrientation.Outward : BrepSolidOrientation.Inward;
    public void Flip() { foreach (var f in F) f.Flip(); }
    public Brep DuplicateBrep() => (Brep)Duplicate();
    public override GeometryBase Duplicate() => new Brep { F = F.Select(f => (BrepFace)f.Duplicate()).ToList() };
    // snaps vertices within tolerance and makes face turns agree
    public bool Repair(double tolerance) { F = Topo.Join(F, tolerance, true).SelectMany(b => b.F).ToList(); return true; }

    // caps each closed planar loop of naked edges (inner loops become holes); null when one can't be capped
    public Brep CapPlanarHoles(double tolerance)
    {
        var w = new Welder(Topo.Tiny(Lists.SelectMany(l => l)));
        var e = Topo.Edges(F, w);
        var set = e.Select(x => (x.a, x.b)).ToHashSet();
        var naked = e.Where(x => !set.Contains((x.b, x.a))).Select(x => (x.a, x.b)).ToList();
        var loops = new List<List<Point3d>>();
        foreach (var c in Topo.Chain(naked))
        {
            if (c[0] != c[^1]) return null;
            if (naked.Contains((c[0], c[1]))) c.Reverse();   // the cap runs against its naked edges
            loops.Add(c.Skip(1).Select(i => w.P[i]).ToList());
        }
        var caps = loops.Count == 0 ? null : Topo.PlanarFaces(loops, tolerance);
        if (caps == null) return null;
        var r = DuplicateBrep();
        r.F.AddRange(caps);
        return r;
    }

    // side faces of the loops swept along d, with caps; turned outward when closed
    internal static Brep Prism(List<List<Point3d>> loops, Vector3d d, bool cap, bool closed = true)
    {
        var b = new Brep();
        var t = Xf.Translation(d);
        foreach (var l in loops)
            for (int i = 0; i < (closed ? l.Count : l.Count - 1); i++)
            {
                Point3d p = l[i], q = l[(i + 1) % l.Count];
                b.F.Add(new BrepFace(new() { new() { p, q, t.Apply(q), t.Apply(p) } }));
            }
        if (cap && closed)
        {
            var bottom = new BrepFace(loops.Select(l => new List<Point3d>(l)).ToList());
            var top = (BrepFace)bottom.Duplicate();
            top.Transform(t);
            bottom.Flip();
            b.F.Add(bottom);
            b.F.Add(top);
        }
        if (b.SolidOrientation == BrepSolidOrientation.Inward) b.Flip();
        return b;
    }

    static Brep Corners(double tol, params Point3d[] p)
    {
        var b = new Brep { F = { new BrepFace(new() { Topo.Clean(p, tol) }) } };
        return b.IsValid ? b : null;
    }
    public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, double tolerance) =>
        Corners(tolerance, corner1, corner2, corner3);
    public static Brep CreateFromCornerPoints(Point3d corner1, Point3d corner2, Point3d corner3, Point3d corner4, double tolerance) =>
        Corners(tolerance, corner1, corner2, corner3, corner4);

    // one brep per outer loop; null on an open or non-planar loop
    public static Brep[] CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
    {
        var loops = new List<List<Point3d>>();
        foreach (var c in inputLoops)
        {
            if (c.P.Count < 4 || c.PointAtStart.DistanceTo(c.PointAtEnd) > tolerance) return null;
            loops.Add(Topo.Clean(c.P, tolerance));
        }
        var faces = Topo.PlanarFaces(loops, tolerance);
        return faces == null || faces.Count == 0 ? null : faces.Select(f => new Brep { F = { f } }).ToArray();
    }

    // faces sharing edges within tolerance → one brep per connected set
    public static Brep[] JoinBreps(IEnumerable<Brep> brepsToJoin, double tolerance)
    {
        var r = Topo.Join(brepsToJoin.SelectMany(b => b.F).Select(f => (BrepFace)f.Duplicate()), tolerance, true);
        return r.Length == 0 ? null : r;
    }

    /// <summary>
    /// trimmedTriangles is ignored; each valid mesh triangle becomes one planar face.
    /// </summary>
    public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
    {
        var b = new Brep { F = mesh.Fc.Where(mesh.Ok).Select(t => new BrepFace(new() { t.Select(i => mesh.V[i]).ToList() })).ToList() };
        return b.F.Count == 0 ? null : b;
    }

    // prism of the planar face with its holes, swept along its normal
    public static Brep CreateFromOffsetFace(BrepFace face, double offsetDistance, double offsetTolerance, bool bothSides, bool createSolid)
    {
        // offsetTolerance is not used in this stub, and only the face's first-loop normal sets the
        // offset direction.
        var f = (BrepFace)face.Duplicate();
        var d = offsetDistance * face.N;
        if (bothSides) f.Transform(Xf.Translation(-1 * d));
        if (!createSolid) { f.Transform(Xf.Translation(bothSides ? 2 * d : d)); return f.ToBrep(); }
        return offsetDistance == 0 ? null : Prism(f.L, bothSides ? 2 * d : d, true);
    }

    public static Brep[] CreateBooleanDifference(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) =>
        Csg.Run(firstSet, secondSet, Csg.Op.Difference, tolerance);
    public static Brep[] CreateBooleanUnion(IEnumerable<Brep> breps, double tolerance) =>
        Csg.Run(breps, null, Csg.Op.Union, tolerance);
    public static Brep[] CreateBooleanIntersection(IEnumerable<Brep> firstSet, IEnumerable<Brep> secondSet, double tolerance) =>
        Csg.Run(firstSet, secondSet, Csg.Op.Intersection, tolerance);
}
