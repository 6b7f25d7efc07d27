// Stand-in for Rhino (RhinoCommon), which can't run here: solid Booleans of planar-faced breps by a
// short BSP-tree pass (constructive solid geometry) on the faces' triangles; coplanar result pieces
// are merged back into polygon faces with holes.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Rhino.Geometry;

internal static class Csg
{
    internal enum Op { Difference, Union, Intersection }

    // convex polygon on the plane N·x = W
    sealed record Poly(List<Point3d> V, Vector3d N, double W)
    {
        internal Poly Flip() => new(Enumerable.Reverse(V).ToList(), -N, -W);
    }

    sealed class Node
    {
        Vector3d n;
        double w;
        bool set;
        Node front, back;
        List<Poly> polys = new();
        readonly double eps;
        internal Node(List<Poly> ps, double eps) { this.eps = eps; Build(ps); }

        internal void Invert()
        {
            polys = polys.Select(p => p.Flip()).ToList();
            n = -n; w = -w;
            (front, back) = (back, front);
            front?.Invert(); back?.Invert();
        }
        // the parts of ps outside this node's solid
        List<Poly> Clip(List<Poly> ps)
        {
            if (!set) return new(ps);
            List<Poly> f = new(), b = new();
            foreach (var p in ps) Split(p, f, b, f, b);
            f = front?.Clip(f) ?? f;
            b = back?.Clip(b) ?? new();
            return f.Concat(b).ToList();
        }
        internal void ClipTo(Node o) { polys = o.Clip(polys); front?.ClipTo(o); back?.ClipTo(o); }
        internal List<Poly> All() => polys.Concat(front?.All() ?? new()).Concat(back?.All() ?? new()).ToList();
        internal void Build(List<Poly> ps)
        {
            if (ps.Count == 0) return;
            if (!set) { n = ps[0].N; w = ps[0].W; set = true; }
            List<Poly> f = new(), b = new();
            foreach (var p in ps) Split(p, polys, polys, f, b);
            if (f.Count > 0) (front ??= new(new(), eps)).Build(f);
            if (b.Count > 0) (back ??= new(new(), eps)).Build(b);
        }
        double D(Point3d v) => n.X * v.X + n.Y * v.Y + n.Z * v.Z - w;
        void Split(Poly p, List<Poly> cf, List<Poly> cb, List<Poly> f, List<Poly> b)
        {
            // 1 front, 2 back, 0 on; a polygon whose own plane is this one is on it, whatever a slight
            // warp of its face says (and so every node takes at least the polygon that made it)
            bool on = Math.Abs(p.N * n) > 1 - 1e-9 && Math.Abs(p.W * (p.N * n) - w) <= eps;
            var t = p.V.Select(v => on ? 0 : D(v) < -eps ? 2 : D(v) > eps ? 1 : 0).ToArray();
            switch (t.Aggregate(0, (x, y) => x | y))
            {
                case 0: (n * p.N > 0 ? cf : cb).Add(p); break;
                case 1: f.Add(p); break;
                case 2: b.Add(p); break;
                default:
                    List<Point3d> fv = new(), bv = new();
                    for (int i = 0; i < p.V.Count; i++)
                    {
                        Point3d a = p.V[i], c = p.V[(i + 1) % p.V.Count];
                        if (t[i] != 2) fv.Add(a);
                        if (t[i] != 1) bv.Add(a);
                        if ((t[i] | t[(i + 1) % p.V.Count]) != 3) continue;
                        var x = a + D(a) / (D(a) - D(c)) * (c - a);
                        fv.Add(x); bv.Add(x);
                    }
                    if (fv.Count >= 3) f.Add(p with { V = fv });
                    if (bv.Count >= 3) b.Add(p with { V = bv });
                    break;
            }
        }
    }

    // a ∪ b on outward polygons; a − b = ¬(¬a ∪ b), a ∩ b = ¬(¬a ∪ ¬b)
    static List<Poly> Combine(List<Poly> pa, List<Poly> pb, bool notA, bool notB, double eps)
    {
        var a = new Node(notA ? pa.Select(p => p.Flip()).ToList() : pa, eps);
        var b = new Node(notB ? pb.Select(p => p.Flip()).ToList() : pb, eps);
        a.ClipTo(b); b.ClipTo(a); b.Invert(); b.ClipTo(a); b.Invert();
        a.Build(b.All());
        if (notA) a.Invert();
        return a.All();
    }

    static List<Poly> Polys(Brep x)
    {
        bool flip = Topo.Volume(x.F) < 0;
        var res = new List<Poly>();
        foreach (var f in x.F)
        {
            // one plane a face (through its centroid), so its triangles stay coplanar when it is warped a little
            var pl = Topo.Fit(f.L[0]);
            var n = flip ? -pl.ZAxis : pl.ZAxis;
            foreach (var t in Topo.Triangles(f)) res.Add(new(flip ? t.Reverse().ToList() : t.ToList(), n, n * (pl.Origin - Point3d.Origin)));
        }
        return res;
    }

    static bool Overlap(Brep x, Brep y)
    {
        BoundingBox p = x.GetBoundingBox(false), q = y.GetBoundingBox(false);
        return p.Min.X <= q.Max.X && q.Min.X <= p.Max.X && p.Min.Y <= q.Max.Y && q.Min.Y <= p.Max.Y && p.Min.Z <= q.Max.Z && q.Min.Z <= p.Max.Z;
    }

    internal static Brep[] Run(IEnumerable<Brep> first, IEnumerable<Brep> second, Op op, double tol)
    {
        var a = first.ToList();
        var b = second?.ToList() ?? new();
        if (a.Count == 0 || a.Concat(b).Any(x => x == null || !x.IsSolid)) return null;
        double eps = Math.Max(tol * 0.1, 1e-12);
        var res = new List<Brep>();
        if (op == Op.Union)
            res.AddRange(Rebuild(a.Skip(1).Aggregate(Polys(a[0]), (u, x) => Combine(u, Polys(x), false, false, eps)), tol));
        else
            foreach (var x in a)
                if (op == Op.Difference)
                    res.AddRange(Rebuild(b.Where(y => Overlap(x, y)).Aggregate(Polys(x), (d, y) => Combine(d, Polys(y), true, false, eps)), tol));
                else
                    foreach (var y in b.Where(y => Overlap(x, y)))
                        res.AddRange(Rebuild(Combine(Polys(x), Polys(y), true, true, eps), tol));
        // a result that didn't come out closed is a failure, as in Rhino
        return res.All(x => x.IsSolid) ? res.ToArray() : null;
    }

    // coplanar pieces → polygon faces with holes: inside a plane, piece edges met by an opposite edge
    // cancel (after splitting at T-junctions); the rest chains into outer loops and holes. Then the
    // faces split into shells → breps.
    static Brep[] Rebuild(List<Poly> ps, double tol)
    {
        var w = new Welder(Math.Min(tol, 10 * Topo.Tiny(ps.SelectMany(p => p.V))));
        var groups = new List<List<Poly>>();
        foreach (var p in ps)
        {
            var grp = groups.FirstOrDefault(q => q[0].N * p.N > 1 - 1e-9 && Math.Abs(q[0].W - p.W) <= w.T);
            if (grp == null) groups.Add(grp = new());
            grp.Add(p);
        }
        var faces = new List<BrepFace>();
        foreach (var grp in groups)
        {
            var e = Topo.Edges(grp.Select(p => new BrepFace(new() { p.V })).ToList(), w);
            var set = e.Select(x => (x.a, x.b)).ToHashSet();
            var loops = Topo.Chain(e.Where(x => !set.Contains((x.b, x.a))).Select(x => (x.a, x.b)).ToList())
                .Where(c => c[0] == c[^1]).Select(c => Topo.Simplify(c.Skip(1).Select(i => w.P[i]).ToList())).ToList();
            faces.AddRange(Topo.PlanarFaces(loops, double.PositiveInfinity, new Plane(Point3d.Origin + grp[0].W * grp[0].N, grp[0].N)));
        }
        return Topo.Join(faces, w.T, false);
    }
}
