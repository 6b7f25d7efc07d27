// Stand-in for Rhino (RhinoCommon), which can't run here: basic render materials and their table.
// Nothing curved here.
using System.Collections;
using System.Collections.Generic;
using Rhino.DocObjects;

namespace Rhino.Render;

public abstract class RenderTexture
{
    public enum TextureGeneration { Allow = 1, Disallow = 2, Skip = 3 }
}

public class RenderMaterial
{
    Material m;
    RenderMaterial() { }
    public string Name { get; set; }
    public static RenderMaterial CreateBasicMaterial(Material material, RhinoDoc doc) => material == null ? null : new() { m = material.Copy(), Name = material.Name };
    // the simulated material: name, diffuse colour and transparency read back
    public Material ToMaterial(RenderTexture.TextureGeneration tg) { var c = m.Copy(); c.Name = Name; return c; }
}

public sealed class RenderMaterialTable : IEnumerable<RenderMaterial>
{
    readonly List<RenderMaterial> l = new();
    internal RenderMaterialTable() { }
    public bool Add(RenderMaterial c) { l.Add(c); return true; }
    public IEnumerator<RenderMaterial> GetEnumerator() => l.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
