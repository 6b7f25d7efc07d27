// Stand-in for Rhino (RhinoCommon), which can't run here: the document's tables (layers, groups,
// objects, block definitions, views). Adding copies the input, as Rhino does. Nothing curved here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects.Tables;

public sealed class LayerTable : IEnumerable<Layer>
{
    readonly List<Layer> l = new();
    internal LayerTable() { }
    public Layer this[int index] => l[index];
    public Layer FindId(Guid id) => l.FirstOrDefault(x => x.Id == id);
    public int FindByFullPath(string layerPath, int notFoundReturnValue)
    {
        int i = l.FindIndex(x => x.FullPath.Equals(layerPath, StringComparison.OrdinalIgnoreCase));
        return i < 0 ? notFoundReturnValue : i;
    }
    // -1 for a name Rhino refuses or one already under the same parent
    public int Add(Layer layer)
    {
        if (!Layer.ValidName(layer.Name) || l.Any(x => x.ParentLayerId == layer.ParentLayerId && x.Name.Equals(layer.Name, StringComparison.OrdinalIgnoreCase))) return -1;
        l.Add(layer.Copy(this));
        return l.Count - 1;
    }
    public IEnumerator<Layer> GetEnumerator() => l.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class GroupTable
{
    int count;
    internal GroupTable() { }
    /// <summary>
    /// Only counts: each call returns the next index from 0 and keeps no group object, whereas
    /// Rhino's GroupTable stores a new group.
    /// </summary>
    public int Add() => count++;
}

public sealed class ObjectTable : IEnumerable<RhinoObject>
{
    readonly RhinoDoc doc;
    readonly List<RhinoObject> l = new();
    internal ObjectTable(RhinoDoc doc) => this.doc = doc;
    Guid Add(GeometryBase g, ObjectAttributes a)
    {
        l.Add(new RhinoObject(g, a?.Duplicate() ?? new()));
        return l[^1].Id;
    }
    public Guid AddBrep(Brep brep, ObjectAttributes attributes) => brep.IsValid ? Add(brep.DuplicateBrep(), attributes) : Guid.Empty;
    // refused without faces or with a bad index or a zero-area face
    public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) =>
        mesh.Fc.Count > 0 && mesh.Fc.All(mesh.Ok) ? Add(mesh.Duplicate(), attributes) : Guid.Empty;
    public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes) =>
        doc.InstanceDefinitions.At(instanceDefinitionIndex) is { } d ? Add(new InstanceReferenceGeometry(d.Id, instanceXform), attributes) : Guid.Empty;
    public IEnumerator<RhinoObject> GetEnumerator() => l.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class InstanceDefinitionTable : IEnumerable<InstanceDefinition>
{
    readonly List<InstanceDefinition> l = new();
    internal InstanceDefinitionTable() { }
    internal InstanceDefinition At(int i) => i >= 0 && i < l.Count ? l[i] : null;
    // -1 for a taken or refused name, or empty or invalid geometry; the base point moves to the origin
    public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
    {
        var g = geometry.ToList();
        var a = attributes?.ToList() ?? new();
        if (!Layer.ValidName(name) || Find(name) != null || g.Count == 0 || g.Any(x => x == null || !x.IsValid)) return -1;
        var objects = g.Select((x, i) =>
        {
            var c = x.Duplicate();
            c.Translate(Point3d.Origin - basePoint);
            return new RhinoObject(c, (i < a.Count ? a[i]?.Duplicate() : null) ?? new());
        }).ToArray();
        l.Add(new InstanceDefinition(name, objects));
        return l.Count - 1;
    }
    public InstanceDefinition Find(string instanceDefinitionName) => l.FirstOrDefault(d => d.Name.Equals(instanceDefinitionName, StringComparison.OrdinalIgnoreCase));
    public IEnumerator<InstanceDefinition> GetEnumerator() => l.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class ViewTable : IEnumerable<RhinoView>
{
    internal ViewTable() { }
    public RhinoView ActiveView { get; } = new();
    /// <summary>
    /// Does nothing here, unlike Rhino, where it redraws the document's views.
    /// </summary>
    public void Redraw() { }
    public IEnumerator<RhinoView> GetEnumerator() { yield return ActiveView; }
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
