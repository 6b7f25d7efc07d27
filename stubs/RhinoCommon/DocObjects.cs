// Stand-in for Rhino (RhinoCommon), which can't run here: object attributes, layers, materials,
// document objects and block definitions. Nothing curved here.
using System;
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
    // groups only matter to picking in Rhino's views, which a headless document has not
    public void AddToGroup(int groupIndex) { }
    public ObjectAttributes Duplicate()
    {
        var a = (ObjectAttributes)MemberwiseClone();
        a.strings = new(strings);
        return a;
    }
}

public class Layer
{
    LayerTable table;
    public string Name { get; set; }
    public Guid ParentLayerId { get; set; }
    public Color Color { get; set; } = Color.Black;
    public Guid Id { get; set; }
    public bool IsVisible { get; set; } = true;
    public string FullPath => table?.FindId(ParentLayerId) is { } p ? p.FullPath + "::" + Name : Name;
    // what a hidden layer keeps when its parent is turned on; nothing turns layers on here
    public void SetPersistentVisibility(bool persistentVisibility) { }
    internal Layer Copy(LayerTable t)
    {
        var c = (Layer)MemberwiseClone();
        c.table = t;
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
    internal InstanceDefinition(string name, RhinoObject[] objects) { Name = name; this.objects = objects; }
    public string Name { get; }
    public Guid Id { get; } = Guid.NewGuid();
    public RhinoObject[] GetObjects() => (RhinoObject[])objects.Clone();
}
