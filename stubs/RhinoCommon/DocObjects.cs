// Stand-in for Rhino (RhinoCommon), which can't run here: object attributes, layers, materials,
// document objects and block definitions. Nothing curved here.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects;

public enum ObjectColorSource { ColorFromLayer = 0, ColorFromObject = 1, ColorFromMaterial = 2, ColorFromParent = 3 }
public enum ObjectMaterialSource { MaterialFromLayer = 0, MaterialFromObject = 1, MaterialFromParent = 3 }
public enum ObjectLinetypeSource { LinetypeFromLayer = 0, LinetypeFromObject = 1, LinetypeFromParent = 3 }

public class ObjectAttributes
{
    NameValueCollection strings = new();
    List<int> groups = new();
    public string Name { get; set; }
    public ObjectColorSource ColorSource { get; set; }
    public Color ObjectColor { get; set; } = Color.Black;
    public int LayerIndex { get; set; }
    public ObjectMaterialSource MaterialSource { get; set; }
    public ObjectLinetypeSource LinetypeSource { get; set; }
    // the getter is a stand-in extra (Rhino's is write-only): the material Rhino would show
    public RenderMaterial RenderMaterial { get; set; }
    public bool SetUserString(string key, string value)
    {
        if (value == null) strings.Remove(key); else strings[key] = value;
        return true;
    }
    public string GetUserString(string key) => strings[key];
    public NameValueCollection GetUserStrings() => new(strings);
    public void AddToGroup(int groupIndex) { if (!groups.Contains(groupIndex)) groups.Add(groupIndex); }
    public int[] GetGroupList() => groups.Count == 0 ? null : groups.ToArray();
    public ObjectAttributes Duplicate()
    {
        var a = (ObjectAttributes)MemberwiseClone();
        a.strings = new(strings);
        a.groups = new(groups);
        return a;
    }
}

public class Layer
{
    LayerTable table;
    bool persistentVisibility = true;
    public string Name { get; set; }
    public Guid ParentLayerId { get; set; }
    public Color Color { get; set; } = Color.Black;
    public Guid Id { get; set; }
    public int Index { get; private set; } = -1;
    public bool IsVisible { get; set; } = true;
    public string FullPath => table?.FindId(ParentLayerId) is { } p ? p.FullPath + "::" + Name : Name;
    public void SetPersistentVisibility(bool persistentVisibility) => this.persistentVisibility = persistentVisibility;
    public bool GetPersistentVisibility() => persistentVisibility;
    internal Layer Copy(LayerTable t, int index)
    {
        var c = (Layer)MemberwiseClone();
        c.table = t;
        c.Index = index;
        if (Id == Guid.Empty || t.FindId(Id) != null) c.Id = Guid.NewGuid();
        return c;
    }
    // names Rhino refuses (see MetadataMapper.Clean): empty, "::" (the path separator), blanks around, a leading "("
    internal static bool ValidName(string n) => !string.IsNullOrEmpty(n) && n == n.Trim() && !n.Contains("::") && !n.StartsWith('(');
}

public class Material
{
    public string Name { get; set; }
    public Color DiffuseColor { get; set; }
    public double Transparency { get; set; }
    internal Material Copy() => (Material)MemberwiseClone();
}

public class RhinoObject
{
    internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes) { Geometry = geometry; Attributes = attributes; }
    public Guid Id { get; } = Guid.NewGuid();
    public GeometryBase Geometry { get; }
    public ObjectAttributes Attributes { get; }
}

public class InstanceDefinition
{
    readonly RhinoObject[] objects;
    internal InstanceDefinition(string name, int index, RhinoObject[] objects) { Name = name; Index = index; this.objects = objects; }
    public string Name { get; }
    public Guid Id { get; } = Guid.NewGuid();
    public int Index { get; }
    public RhinoObject[] GetObjects() => (RhinoObject[])objects.Clone();
}
