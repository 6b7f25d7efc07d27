// Stand-in for Rhino (RhinoCommon), which can't run here: triangle meshes (vertices, faces, vertex
// normals); brep faces are meshed with their holes by NetTopologySuite. Nothing curved here.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry;

public class MeshingParameters
{
    public bool SimplePlanes { get; set; }
}

public class Mesh : GeometryBase
{
    internal List<Point3d> V = new();
    internal List<int[]> Fc = new();
    internal List<Vector3d> Nv = new();
    internal override IEnumerable<List<Point3d>> Lists => new[] { V };
    public MeshVertexList Vertices => new(this);
    public MeshFaceList Faces => new(this);
    public MeshVertexNormalList Normals => new(this);

    // a face Rhino accepts: three distinct vertices in range around a non-zero area
    internal bool Ok(int[] f)
    {
        if (f.Any(i => i < 0 || i >= V.Count) || f[0] == f[1] || f[1] == f[2] || f[0] == f[2]) return false;
        Vector3d a = V[f[1]] - V[f[0]], b = V[f[2]] - V[f[0]];
        return Vector3d.CrossProduct(a, b).Length > 1e-12 * (a * a + b * b);
    }

    public override bool Transform(Transform xform)
    {
        base.Transform(xform);
        if (Nv.Count > 0) Normals.ComputeNormals();
        return true;
    }

    public override GeometryBase Duplicate() => new Mesh { V = new(V), Fc = Fc.Select(f => (int[])f.Clone()).ToList(), Nv = new(Nv) };

    // drops faces with bad indices and unreferenced vertices, keeping vertex order
    public bool Compact()
    {
        Fc.RemoveAll(f => f.Any(i => i < 0 || i >= V.Count));
        var used = new bool[V.Count];
        foreach (var f in Fc) foreach (var i in f) used[i] = true;
        var map = new int[V.Count];
        List<Point3d> v = new();
        List<Vector3d> nv = new();
        for (int i = 0; i < V.Count; i++)
        {
            if (!used[i]) continue;
            map[i] = v.Count;
            v.Add(V[i]);
            if (Nv.Count == V.Count) nv.Add(Nv[i]);
        }
        foreach (var f in Fc) for (int k = 0; k < 3; k++) f[k] = map[f[k]];
        V = v;
        Nv = nv;
        return true;
    }

    public void Append(Mesh other)
    {
        int o = V.Count;
        if (Nv.Count == V.Count && other.Nv.Count == other.V.Count) Nv.AddRange(other.Nv); else Nv.Clear();
        V.AddRange(other.V);
        Fc.AddRange(other.Fc.Select(f => f.Select(i => i + o).ToArray()));
    }

    // edges used by one face only, chained into closed and open polylines; null when there are none
    public Polyline[] GetNakedEdges()
    {
        var use = new Dictionary<(int, int), (int n, int a, int b)>();
        foreach (var f in Fc)
            for (int k = 0; k < 3; k++)
            {
                int a = f[k], b = f[(k + 1) % 3];
                var key = (Math.Min(a, b), Math.Max(a, b));
                use[key] = (use.GetValueOrDefault(key).n + 1, a, b);
            }
        var naked = use.Values.Where(x => x.n == 1).Select(x => (x.a, x.b)).ToList();
        return naked.Count == 0 ? null : Topo.Chain(naked).Select(c => new Polyline(c.Select(i => V[i]))).ToArray();
    }

    // one mesh a face, as Rhino does
    public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) =>
        brep.F.Select(f =>
        {
            var w = new Welder(0);
            var m = new Mesh { Fc = Topo.Triangles(f).Select(t => t.Select(w.Id).ToArray()).ToList(), V = w.P };
            m.Normals.ComputeNormals();
            return m;
        }).ToArray();
}
