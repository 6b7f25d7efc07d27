// Stand-in for Rhino (RhinoCommon), which can't run here: the face, loop, vertex and normal lists of
// breps and meshes (views on their owner). Nothing curved here.
using System.Linq;

namespace Rhino.Geometry.Collections;

public class BrepFaceList
{
    readonly Brep b;
    internal BrepFaceList(Brep brep) => b = brep;
    public int Count => b.F.Count;
    public BrepFace this[int index] => b.F[index];
}

public class BrepLoopList
{
    readonly Brep b;
    internal BrepLoopList(Brep brep) => b = brep;
    public int Count => b.F.Sum(f => f.L.Count);
}

public class MeshVertexList
{
    readonly Mesh m;
    internal MeshVertexList(Mesh mesh) => m = mesh;
    public int Count => m.V.Count;
    public int Add(double x, double y, double z) { m.V.Add(new(x, y, z)); return m.V.Count - 1; }
    // welds coincident vertices (faces re-pointed; normals dropped)
    public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
    {
        var w = new Welder(0);
        var map = m.V.Select(w.Id).ToArray();
        foreach (var f in m.Fc) for (int k = 0; k < 3; k++) f[k] = map[f[k]];
        m.V = w.P;
        m.Nv.Clear();
        return true;
    }
}

public class MeshFaceList
{
    readonly Mesh m;
    internal MeshFaceList(Mesh mesh) => m = mesh;
    public int Count => m.Fc.Count;
    public int AddFace(int vertex1, int vertex2, int vertex3) { m.Fc.Add(new[] { vertex1, vertex2, vertex3 }); return m.Fc.Count - 1; }
    // removes faces Rhino would refuse (repeated or bad indices, zero area); returns how many
    public int CullDegenerateFaces() => m.Fc.RemoveAll(f => !m.Ok(f));
}

public class MeshVertexNormalList
{
    readonly Mesh m;
    internal MeshVertexNormalList(Mesh mesh) => m = mesh;
    // area-weighted vertex normals
    public bool ComputeNormals()
    {
        var n = new Vector3d[m.V.Count];
        foreach (var f in m.Fc.Where(m.Ok))
        {
            var c = Vector3d.CrossProduct(m.V[f[1]] - m.V[f[0]], m.V[f[2]] - m.V[f[0]]);
            foreach (var i in f) n[i] += c;
        }
        m.Nv = n.Select(v => { v.Unitize(); return v; }).ToList();
        return true;
    }
}
