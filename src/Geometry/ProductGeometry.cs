using System.Collections.Generic;
using Rhino.Geometry;

namespace RhinoIfcLoader.Geometry;

/// <summary>
/// The converted body of one product (or one mapped source) in its own coordinates: breps and
/// meshes with a parallel style each, plus block instances of shared mapped sources.
/// </summary>
internal sealed class ProductGeometry
{
    public List<Brep> Breps { get; } = new List<Brep>();
    public List<StyleInfo> BrepStyles { get; } = new List<StyleInfo>();
    public List<Mesh> Meshes { get; } = new List<Mesh>();
    public List<StyleInfo> MeshStyles { get; } = new List<StyleInfo>();

    /// <summary>Mapping-source label and item transform of each shared (blocked) mapped item.</summary>
    public List<(int Label, Transform Xf)> Instances { get; } = new List<(int Label, Transform Xf)>();
    // What the instanced sources hold, so GeometryKind can tell without the cache.
    public bool InstanceBreps { get; set; }
    public bool InstanceMeshes { get; set; }

    public bool Partial { get; set; }
    public int SkippedItems { get; set; }

    public int Count => Breps.Count + Meshes.Count + Instances.Count;

    public void AddBrep(Brep brep, StyleInfo style) { Breps.Add(brep); BrepStyles.Add(style); }
    public void AddMesh(Mesh mesh, StyleInfo style) { Meshes.Add(mesh); MeshStyles.Add(style); }

    public StyleInfo BrepStyleAt(int i) => BrepStyles[i];
    public StyleInfo MeshStyleAt(int i) => MeshStyles[i];

    /// <summary>"brep", "mesh", "both" or "none": the IFC.Geometry user text.</summary>
    public string GeometryKind()
    {
        bool b = Breps.Count > 0 || InstanceBreps, m = Meshes.Count > 0 || InstanceMeshes;
        return b && m ? "both" : b ? "brep" : m ? "mesh" : "none";
    }
}
