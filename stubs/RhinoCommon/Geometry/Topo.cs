// Stand-in for Rhino (RhinoCommon), which can't run here: helpers behind the planar-faced breps and
// meshes (vertex welding, edges, loop chaining and nesting, triangulation by NetTopologySuite).
// Curved geometry arrives here already faceted.
using System;
using System.Collections.Generic;
using System.Linq;
using NetTopologySuite.Triangulate.Polygon;
using NG = NetTopologySuite.Geometries;

namespace Rhino.Geometry;

// merges points within a tolerance onto the first one seen (grid hash, 27 cells searched)
internal sealed class Welder
{
    internal readonly double T;
    internal readonly List<Point3d> P = new();
    readonly Dictionary<(long, long, long), List<int>> cells = new();
    internal Welder(double tol) => T = Math.Max(tol, 1e-12);
    internal int Id(Point3d p)
    {
        long x = (long)Math.Floor(p.X / T), y = (long)Math.Floor(p.Y / T), z = (long)Math.Floor(p.Z / T);
        for (long i = x - 1; i <= x + 1; i++)
            for (long j = y - 1; j <= y + 1; j++)
                for (long k = z - 1; k <= z + 1; k++)
                    if (cells.TryGetValue((i, j, k), out var l))
                        foreach (var n in l) if (P[n].DistanceTo(p) <= T) return n;
        if (!cells.TryGetValue((x, y, z), out var c)) cells[(x, y, z)] = c = new();
        c.Add(P.Count);
        P.Add(p);
        return P.Count - 1;
    }
}

internal static class Topo
{
    internal static readonly NG.GeometryFactory GF = new();

    // twice the area vector of a loop (Newell), taken about its first point for precision
    internal static Vector3d Newell(IList<Point3d> l)
    {
        double x = 0, y = 0, z = 0;
        for (int i = 0; i < l.Count; i++)
        {
            Vector3d a = l[i] - l[0], b = l[(i + 1) % l.Count] - l[0];
            x += (a.Y - b.Y) * (a.Z + b.Z); y += (a.Z - b.Z) * (a.X + b.X); z += (a.X - b.X) * (a.Y + b.Y);
        }
        return new(x, y, z);
    }

    internal static Plane Fit(IList<Point3d> l)
    {
        var n = Newell(l);
        if (!n.Unitize()) return Plane.Unset;
        var c = Point3d.Origin;
        foreach (var p in l) c += p;
        return new Plane(c / l.Count, n);
    }

    internal static (double x, double y) To2(Plane pl, Point3d p) { var v = p - pl.Origin; return (v * pl.XAxis, v * pl.YAxis); }

    // relative size tolerance for topology questions on exact data
    internal static double Tiny(IEnumerable<Point3d> pts) => 1e-6 * new BoundingBox(pts).Diagonal.Length + 1e-12;

    // drops repeated points (within tol, at least Tiny) and the closing duplicate
    internal static List<Point3d> Clean(IEnumerable<Point3d> pts, double tol)
    {
        var l = new List<Point3d>();
        var all = pts.ToList();
        tol = Math.Max(tol, Tiny(all));
        foreach (var p in all) if (l.Count == 0 || l[^1].DistanceTo(p) > tol) l.Add(p);
        while (l.Count > 1 && l[0].DistanceTo(l[^1]) <= tol) l.RemoveAt(l.Count - 1);
        return l;
    }

    // drops vertices lying on the segment between their neighbours (T-junction points)
    internal static List<Point3d> Simplify(List<Point3d> l)
    {
        for (int i = 0; l.Count > 3 && i < l.Count;)
        {
            Point3d a = l[(i + l.Count - 1) % l.Count], p = l[i], c = l[(i + 1) % l.Count];
            var ac = c - a;
            if (Vector3d.CrossProduct(p - a, ac).Length <= 1e-9 * (ac * ac) && (p - a) * ac >= 0 && (c - p) * ac >= 0) { l.RemoveAt(i); i = 0; }
            else i++;
        }
        return l;
    }

    internal static double Volume(IEnumerable<BrepFace> faces) => faces.SelectMany(f => f.L).Sum(l => Newell(l) * (l[0] - Point3d.Origin)) / 6;

    // directed loop edges on welded vertices; an edge without its reverse is split at the ends of the
    // other such edges lying on it, since Boolean results have T-junctions
    internal static List<(int a, int b, int f)> Edges(IList<BrepFace> faces, Welder w)
    {
        var raw = new List<(int a, int b, int f)>();
        for (int f = 0; f < faces.Count; f++)
            foreach (var l in faces[f].L)
                for (int i = 0; i < l.Count; i++)
                {
                    int a = w.Id(l[i]), b = w.Id(l[(i + 1) % l.Count]);
                    if (a != b) raw.Add((a, b, f));
                }
        var set = raw.Select(e => (e.a, e.b)).ToHashSet();
        var res = raw.Where(e => set.Contains((e.b, e.a))).ToList();
        var open = raw.Where(e => !set.Contains((e.b, e.a))).ToList();
        var cand = open.SelectMany(e => new[] { e.a, e.b }).Distinct().ToList();
        foreach (var (a, b, f) in open)
        {
            Point3d pa = w.P[a];
            var d = w.P[b] - pa;
            var cut = new List<(double t, int v)>();
            foreach (var v in cand)
            {
                double t = (w.P[v] - pa) * d / (d * d);
                if (t > 0 && t < 1 && (pa + t * d).DistanceTo(w.P[v]) <= w.T) cut.Add((t, v));
            }
            cut.Sort();
            int prev = a;
            foreach (var (_, v) in cut) { res.Add((prev, v, f)); prev = v; }
            res.Add((prev, b, f));
        }
        return res;
    }

    // closed: every directed edge once, and its reverse once
    internal static bool Closed(List<(int a, int b, int f)> e)
    {
        var c = new Dictionary<(int, int), int>();
        foreach (var x in e) c[(x.a, x.b)] = c.GetValueOrDefault((x.a, x.b)) + 1;
        return e.Count > 0 && c.All(kv => kv.Value == 1 && c.GetValueOrDefault((kv.Key.Item2, kv.Key.Item1)) == 1);
    }

    // snaps vertices within tol together and splits the faces into connected shells (breps);
    // with orient, faces are flipped to agree with the first face of their shell
    internal static Brep[] Join(IEnumerable<BrepFace> input, double tol, bool orient)
    {
        var w = new Welder(tol);
        var faces = new List<BrepFace>();
        foreach (var f in input)
        {
            var ls = f.L.Select(l => Clean(l.Select(p => w.P[w.Id(p)]), 0)).ToList();
            if (ls[0].Count < 3) continue;
            f.L = ls.Where(l => l.Count >= 3).ToList();
            faces.Add(f);
        }
        var adj = faces.Select(_ => new List<(int o, bool same)>()).ToArray();
        foreach (var g in Edges(faces, w).GroupBy(x => (Math.Min(x.a, x.b), Math.Max(x.a, x.b))))
            foreach (var x in g)
                foreach (var y in g)
                    if (x.f != y.f) adj[x.f].Add((y.f, x.a == y.a));
        var flip = new bool[faces.Count];
        var seen = new bool[faces.Count];
        var res = new List<Brep>();
        for (int s = 0; s < faces.Count; s++)
        {
            if (seen[s]) continue;
            var b = new Brep();
            var q = new Queue<int>();
            q.Enqueue(s);
            seen[s] = true;
            while (q.Count > 0)
            {
                int f = q.Dequeue();
                if (orient && flip[f]) faces[f].Flip();
                b.F.Add(faces[f]);
                foreach (var (o, same) in adj[f])
                    if (!seen[o]) { seen[o] = true; flip[o] = flip[f] ^ same; q.Enqueue(o); }
            }
            res.Add(b);
        }
        return res.ToArray();
    }

    // chains edges into polylines (vertex ids, closed ones end on their start), open chains from their ends
    internal static List<List<int>> Chain(List<(int a, int b)> e)
    {
        var adj = new Dictionary<int, List<int>>();
        for (int i = 0; i < e.Count; i++)
            foreach (var v in new[] { e[i].a, e[i].b })
            {
                if (!adj.TryGetValue(v, out var l)) adj[v] = l = new();
                l.Add(i);
            }
        var used = new bool[e.Count];
        var res = new List<List<int>>();
        foreach (var s in adj.Keys.OrderBy(v => adj[v].Count % 2 == 1 ? 0 : 1).ToList())
            while (true)
            {
                var c = new List<int> { s };
                for (int v = s; ;)
                {
                    int k = -1;
                    foreach (var i in adj[v]) if (!used[i] && (k < 0 || e[i].a == v)) k = i;   // forward edges first
                    if (k < 0) break;
                    used[k] = true;
                    v = e[k].a == v ? e[k].b : e[k].a;
                    c.Add(v);
                    if (v == s) break;
                }
                if (c.Count == 1) break;
                res.Add(c);
            }
        return res;
    }

    static double Area(List<(double x, double y)> l) => l.Select((p, i) => p.x * l[(i + 1) % l.Count].y - l[(i + 1) % l.Count].x * p.y).Sum() / 2;

    static bool Inside(List<(double x, double y)> l, (double x, double y) p)
    {
        bool r = false;
        for (int i = 0, j = l.Count - 1; i < l.Count; j = i++)
            if ((l[i].y > p.y) != (l[j].y > p.y) && p.x < l[j].x + (l[i].x - l[j].x) * (p.y - l[j].y) / (l[i].y - l[j].y)) r = !r;
        return r;
    }

    // closed loops (open point lists) → planar faces: a loop inside another becomes its hole, a loop
    // inside a hole a new face; outer loops keep their turn, holes turn against them. null: not planar.
    internal static List<BrepFace> PlanarFaces(List<List<Point3d>> loops, double tol, Plane? plane = null)
    {
        var res = new List<BrepFace>();
        var left = loops.Where(l => l.Count >= 3).ToList();
        while (left.Count > 0)
        {
            var pl = plane ?? Fit(left[0]);
            var grp = left.Where(l => pl.IsValid && l.All(p => Math.Abs(pl.DistanceTo(p)) <= tol)).ToList();
            if (!grp.Contains(left[0])) return null;
            left.RemoveAll(grp.Contains);
            var d2 = grp.Select(l => l.Select(p => To2(pl, p)).ToList()).ToList();
            var order = Enumerable.Range(0, grp.Count).OrderByDescending(i => Math.Abs(Area(d2[i]))).ToList();
            var face = new BrepFace[grp.Count];
            var depth = new int[grp.Count];
            for (int k = 0; k < order.Count; k++)
            {
                int i = order[k], parent = -1;
                for (int m = k - 1; m >= 0 && parent < 0; m--) if (Inside(d2[order[m]], d2[i][0])) parent = order[m];
                depth[i] = parent < 0 ? 0 : depth[parent] + 1;
                var l = new List<Point3d>(grp[i]);
                if (depth[i] % 2 == 0) { res.Add(face[i] = new BrepFace(new() { l })); continue; }
                face[i] = face[parent];
                if (Newell(l) * Newell(face[i].L[0]) > 0) l.Reverse();
                face[i].L.Add(l);
            }
        }
        return res;
    }

    // triangles of a planar face with its holes (constrained Delaunay), turned like the face
    internal static List<Point3d[]> Triangles(BrepFace f)
    {
        var n = f.N;
        var pl = new Plane(f.L[0][0], n);
        var back = new Dictionary<(double, double), Point3d>();
        NG.LinearRing Ring(List<Point3d> l)
        {
            var cs = l.Select(p => { var q = To2(pl, p); back[q] = p; return new NG.Coordinate(q.x, q.y); }).ToList();
            cs.Add(cs[0]);
            return GF.CreateLinearRing(cs.ToArray());
        }
        var res = new List<Point3d[]>();
        try
        {
            var tris = ConstrainedDelaunayTriangulator.Triangulate(GF.CreatePolygon(Ring(f.L[0]), f.L.Skip(1).Select(Ring).ToArray()));
            for (int i = 0; i < tris.NumGeometries; i++)
                res.Add(tris.GetGeometryN(i).Coordinates.Take(3).Select(c => back.TryGetValue((c.X, c.Y), out var p) ? p : pl.At(c.X, c.Y)).ToArray());
        }
        catch (Exception)
        {
            // a face NetTopologySuite can't take (self-touching loops): fan of its outer loop
            res.Clear();
            for (int i = 1; i + 1 < f.L[0].Count; i++) res.Add(new[] { f.L[0][0], f.L[0][i], f.L[0][i + 1] });
        }
        foreach (var t in res)
            if (Vector3d.CrossProduct(t[1] - t[0], t[2] - t[0]) * n < 0) (t[1], t[2]) = (t[2], t[1]);
        return res;
    }
}
