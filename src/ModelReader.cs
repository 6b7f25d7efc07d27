/*
 * Opens an IFC model with xBIM, records its schema name and unit factors, then walks the
 * relationship entities once to fill lookup tables keyed by EntityLabel. Open must run the steps
 * in this order: header, units, index, product list. If any step throws, it disposes the store
 * before rethrowing. After that, every query (parent, type, openings, mapped-item use, property
 * sets, materials, surface styles) is a dictionary lookup against those tables. StyleInfo holds a
 * resolved surface colour, its transparency and an optional style name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc4.Interfaces;

namespace RhinoIfcLoader;

/// <summary>
/// Immutable result of style resolution, produced by ResolveSurfaceStyle and handed out through
/// StyleOfItem and MaterialStyleOf.
/// </summary>
internal sealed class StyleInfo
{
    public System.Drawing.Color Color { get; }
    public double Transparency { get; }   // 0=实心 1=透明
    public string Name { get; }           // Style 名
    public StyleInfo(System.Drawing.Color color, double transparency = 0, string name = null)
    { Color = color; Transparency = transparency; Name = name; }

    /// <summary>
    /// Channels come in as 0..1. Each is scaled by 255, rounded and clamped, so 0.5 gives 127.5,
    /// which Math.Round's default to-even rounding makes 128. Likewise 1.2 clamps to 255 and -0.1
    /// to 0.
    /// </summary>
    public static System.Drawing.Color ColorFrom(double r, double g, double b)
    {
        int Ch(double v) => Math.Max(0, Math.Min(255, (int)Math.Round(v * 255)));
        return System.Drawing.Color.FromArgb(Ch(r), Ch(g), Ch(b));
    }
}

internal sealed class ModelReader : IDisposable
{
    public IfcStore Store { get; private set; } = null!;
    public string SchemaString { get; private set; } = "";
    /// <summary>
    /// Stays 1.0 unless the model reports a positive OneMetre. A millimetre model (OneMetre = 1000)
    /// gives 0.001 here and UnitsPerMilliMetre = 1.
    /// </summary>
    public double MetersPerUnit { get; private set; } = 1.0;
    public double UnitsPerMilliMetre { get; private set; } = 1.0;
    public double AngleToRadians { get; private set; } = 1.0;
    public List<IIfcProduct> Products { get; private set; } = new();

    public IReadOnlyDictionary<int, StyleInfo> StyleOfItem => _styleOfItem;

    /// <summary>
    /// These maps are keyed by the child's EntityLabel. When several relationships name the same
    /// child, the last one enumerated wins.
    /// </summary>
    private readonly Dictionary<int, IIfcObjectDefinition> _containerOf = new();
    private readonly Dictionary<int, IIfcObjectDefinition> _voidsHostOf = new();
    private readonly Dictionary<int, List<IIfcFeatureElementSubtraction>> _openingsOf = new();
    private readonly Dictionary<int, IIfcObjectDefinition> _aggParentOf = new();
    /// <summary>
    /// Maps each mapping-source label to the number of IIfcMappedItem instances that reference it.
    /// </summary>
    private readonly Dictionary<int, int> _mapUseCount = new();
    private readonly Dictionary<int, IIfcTypeObject> _typeOf = new();
    private readonly Dictionary<int, List<IIfcPropertySet>> _psetsOf = new();
    /// <summary>
    /// Keyed by the label of the styled representation item, not the product.
    /// </summary>
    private readonly Dictionary<int, StyleInfo> _styleOfItem = new();
    private readonly Dictionary<int, StyleInfo> _styleOfMaterial = new();
    /// <summary>
    /// Keys can be instance labels or type-object labels. MaterialsFor tries the instance key
    /// before the type key.
    /// </summary>
    private readonly Dictionary<int, List<IIfcMaterial>> _materialsOf = new();

    public static ModelReader Open(string path)
    {
        // Store is assigned before the try block so that the catch can dispose it through Dispose.
        var r = new ModelReader { Store = IfcStore.Open(path) };
        try
        {
            r.ReadHeader();
            r.ReadUnits();
            r.BuildIndex();
            r.Products = r.Store.Instances.OfType<IIfcProduct>().ToList();
            return r;
        }
        catch { r.Dispose(); throw; }   // no reader reaches the caller, so the store is released here
    }

    private void ReadHeader()
    {
        // An Ifc4 schema value yields "IFC4". Ifc2X3 yields "IFC2X3".
        SchemaString = Store.SchemaVersion.ToString().ToUpperInvariant();
    }

    private void ReadUnits()
    {
        // Any exception while reading model factors leaves the 1.0 defaults, meaning metres and
        // radians.
        try
        {
            if (Store.ModelFactors is { } f)
            {
                // Both length factors are set together, and only when OneMetre is positive. A zero
                // factor therefore cannot cause a division by zero.
                if (f.OneMetre > 0) { MetersPerUnit = 1.0 / f.OneMetre; UnitsPerMilliMetre = f.OneMilliMetre; }
                if (f.AngleToRadiansConversionFactor > 0) AngleToRadians = f.AngleToRadiansConversionFactor;
            }
        }
        catch { /* 单位缺失视为米 */ }
    }

    /// <summary> 从关系实体派生索引。 </summary>
    private void BuildIndex()
    {
        // An element in several containment relationships keeps only the last structure.
        foreach (var rel in Store.Instances.OfType<IIfcRelContainedInSpatialStructure>())
            foreach (var p in rel.RelatedElements)
                _containerOf[p.EntityLabel] = rel.RelatingStructure;

        foreach (var rel in Store.Instances.OfType<IIfcRelVoidsElement>())
        {
            // Each void relationship fills two directions: opening to host for GetParent, and host
            // to its list of openings for OpeningsOf.
            _voidsHostOf[rel.RelatedOpeningElement.EntityLabel] = rel.RelatingBuildingElement;
            var host = rel.RelatingBuildingElement.EntityLabel;
            if (!_openingsOf.TryGetValue(host, out var list))
                _openingsOf[host] = list = new List<IIfcFeatureElementSubtraction>();
            list.Add(rel.RelatedOpeningElement);
        }

        foreach (var rel in Store.Instances.OfType<IIfcRelAggregates>())
            foreach (var o in rel.RelatedObjects)
                _aggParentOf[o.EntityLabel] = rel.RelatingObject;

        // Counts how many times each mapping source is reused. A source referenced by three mapped
        // items ends at 3.
        foreach (var m in Store.Instances.OfType<IIfcMappedItem>())
        {
            var key = m.MappingSource.EntityLabel;
            _mapUseCount.TryGetValue(key, out var n);
            _mapUseCount[key] = n + 1;
        }

        foreach (var rel in Store.Instances.OfType<IIfcRelDefinesByType>())
            foreach (var o in rel.RelatedObjects)
                _typeOf[o.EntityLabel] = rel.RelatingType;

        // 外观。三条链：显式样式 / 材料→样式(定义级 RMD) / 材料名(实例级)。
        foreach (var s in Store.Instances.OfType<IIfcStyledItem>())
            if (s.Item != null)
            {
                // Items whose styles resolve to no surface colour get no entry. A later styled
                // item for the same geometry item overwrites an earlier one.
                var info = ResolveSurfaceStyle(s);
                if (info != null) _styleOfItem[s.Item.EntityLabel] = info;
            }
        // 材料定义级样式
        foreach (var rmd in Store.Instances.OfType<IIfcMaterialDefinitionRepresentation>())
        {
            var mat = rmd.RepresentedMaterial;
            // Only the first representation seen for a material is used; later ones are skipped.
            if (mat == null || _styleOfMaterial.ContainsKey(mat.EntityLabel)) continue;
            // Takes the first styled item across all of the material's representations that
            // resolves to a colour.
            var info = rmd.Representations.SelectMany(r => r.Items.OfType<IIfcStyledItem>())
                .Select(ResolveSurfaceStyle).FirstOrDefault(x => x != null);
            if (info != null) _styleOfMaterial[mat.EntityLabel] = info;
        }
        // 材料名（实例级扩散；类型不覆盖实例）
        foreach (var rel in Store.Instances.OfType<IIfcRelAssociatesMaterial>())
        {
            // Each related object stores the same list instance. Associations that expand to no
            // materials are skipped, so they cannot overwrite an earlier non-empty entry.
            var mats = MaterialsOf(rel.RelatingMaterial).ToList();
            if (mats.Count == 0) continue;
            foreach (var o in rel.RelatedObjects)
                if (o != null) _materialsOf[o.EntityLabel] = mats;
        }
        // 实例级属性集
        foreach (var rel in Store.Instances.OfType<IIfcRelDefinesByProperties>())
        {
            // Property sets are appended, not replaced. An object named in several relationships
            // accumulates the sets from all of them.
            var psets = ExtractPsets(rel.RelatingPropertyDefinition).ToList();
            if (psets.Count == 0) continue;
            foreach (var o in rel.RelatedObjects)
            {
                if (!_psetsOf.TryGetValue(o.EntityLabel, out var list))
                    _psetsOf[o.EntityLabel] = list = new List<IIfcPropertySet>();
                list.AddRange(psets);
            }
        }
    }

    /// <summary>
    /// The definition may be a single property set or a collection of definitions. Entries that are
    /// not property sets (quantity sets, for example) are skipped.
    /// </summary>
    private static IEnumerable<IIfcPropertySet> ExtractPsets(object definitionSelect)
    {
        if (definitionSelect is IIfcPropertySet ps) yield return ps;
        else if (definitionSelect is System.Collections.IEnumerable set)
            foreach (var o in set)
                if (o is IIfcPropertySet p2) yield return p2;
    }

    /// <summary>
    /// Order of precedence: spatial container first, then the host element for an opening, then the
    /// aggregation parent. Null means none of the three applies.
    /// </summary>
    public IIfcObjectDefinition? GetParent(IIfcObjectDefinition e)
    {
        if (_containerOf.TryGetValue(e.EntityLabel, out var c)) return c;
        if (_voidsHostOf.TryGetValue(e.EntityLabel, out var v)) return v;
        if (_aggParentOf.TryGetValue(e.EntityLabel, out var a)) return a;
        return null;
    }

    public IIfcTypeObject? TypeOf(IIfcProduct p)
        => _typeOf.TryGetValue(p.EntityLabel, out var t) ? t : null;

    public IReadOnlyList<IIfcFeatureElementSubtraction>? OpeningsOf(IIfcProduct p)
        => _openingsOf.TryGetValue(p.EntityLabel, out var l) ? l : null;

    /// <summary>
    /// Labels never used as a mapping source return 0.
    /// </summary>
    public int MapUseCount(int mapLabel)
        => _mapUseCount.TryGetValue(mapLabel, out var n) ? n : 0;

    /// <summary>
    /// Type-level sets are yielded before instance-level ones. Both are returned, so a set with the
    /// same name can appear twice.
    /// </summary>
    public IEnumerable<IIfcPropertySet> CommonPsets(IIfcProduct p)
    {
        if (TypeOf(p) is { } typ)
            foreach (var ps in typ.HasPropertySets.OfType<IIfcPropertySet>())
                if (IsCommon(ps)) yield return ps;
        if (_psetsOf.TryGetValue(p.EntityLabel, out var own))
            foreach (var ps in own)
                if (IsCommon(ps)) yield return ps;
    }

    /// <summary> 样式链。 </summary>
    private static StyleInfo? ResolveSurfaceStyle(IIfcStyledItem si)
    {
        // Returns the first surface style, in declaration order, that has shading with a surface
        // colour. Missing transparency becomes 0 and a blank name becomes null.
        foreach (var sel in si.Styles)
            foreach (var ps in ExpandStyles(sel))
                if (ps is IIfcSurfaceStyle ss)
                {
                    var sh = ss.Styles.OfType<IIfcSurfaceStyleShading>().FirstOrDefault();
                    if (sh?.SurfaceColour is { } c)
                    {
                        var name = ss.Name.HasValue ? ss.Name.Value.ToString() : null;
                        return new StyleInfo(StyleInfo.ColorFrom((double)c.Red, (double)c.Green, (double)c.Blue),
                            sh.Transparency.HasValue ? (double)sh.Transparency.Value : 0.0,
                            string.IsNullOrWhiteSpace(name) ? null : name);
                    }
                }
        return null;
    }

    private static IEnumerable<IIfcPresentationStyle> ExpandStyles(IIfcStyleAssignmentSelect sel)
    {
        // Flattens assignment wrappers so that the caller only sees presentation styles.
        if (sel is IIfcPresentationStyle d) yield return d;
        else if (sel is IIfcPresentationStyleAssignment psa)
            foreach (var s in psa.Styles)
                if (s is IIfcPresentationStyle d2) yield return d2;
    }

    public string? MaterialNameOf(IIfcProduct p)
    {
        var ms = MaterialsFor(p); if (ms == null) return null;
        // Blank names are dropped and duplicates removed with ordinal equality. Layers Concrete,
        // Insulation, Concrete give "Concrete; Insulation".
        var names = ms.Select(m => m.Name.Value is null ? null : m.Name.Value.ToString())
            .Where(s => !string.IsNullOrWhiteSpace(s)).Distinct().ToList();
        return names.Count > 0 ? string.Join("; ", names) : null;
    }

    public StyleInfo? MaterialStyleOf(IIfcProduct p)
    {
        var ms = MaterialsFor(p); if (ms == null) return null;
        // The first material in list order that has a definition-level style decides the result.
        foreach (var m in ms)
            if (_styleOfMaterial.TryGetValue(m.EntityLabel, out var s)) return s;
        return null;
    }

    private List<IIfcMaterial>? MaterialsFor(IIfcProduct p)
    {
        // An instance's own association takes precedence over its type's. The type is consulted
        // only when the instance has no entry.
        if (_materialsOf.TryGetValue(p.EntityLabel, out var own)) return own;
        if (TypeOf(p) is { } typ && _materialsOf.TryGetValue(typ.EntityLabel, out var t)) return t;
        return null;
    }

    /// <summary> 材料选择 → 组成材料（IfcMaterial/List/LayerSet/LayerSetUsage/
    /// ProfileSet(Usage)/ConstituentSet）。 </summary>
    private static IEnumerable<IIfcMaterial> MaterialsOf(IIfcMaterialSelect sel)
    {
        // Select kinds not listed here yield nothing, which makes BuildIndex skip the association.
        // Layers, profiles and constituents without a material are dropped.
        switch (sel)
        {
            case IIfcMaterial m: yield return m; break;
            case IIfcMaterialList l:
                foreach (var m in l.Materials) yield return m; break;
            case IIfcMaterialLayerSetUsage u:
                foreach (var m in LayerMaterials(u.ForLayerSet)) yield return m; break;
            case IIfcMaterialLayerSet s:
                foreach (var m in LayerMaterials(s)) yield return m; break;
            case IIfcMaterialLayer la:
                if (la.Material != null) yield return la.Material; break;
            case IIfcMaterialProfileSetUsage u:
                foreach (var m in ProfileMaterials(u.ForProfileSet)) yield return m; break;
            case IIfcMaterialProfileSet ps:
                foreach (var m in ProfileMaterials(ps)) yield return m; break;
            case IIfcMaterialConstituentSet cs:
                foreach (var m in cs.MaterialConstituents.Select(c => c.Material).Where(m => m != null))
                    yield return m; break;
        }
    }

    private static IEnumerable<IIfcMaterial> LayerMaterials(IIfcMaterialLayerSet? ls)
        => ls == null ? Enumerable.Empty<IIfcMaterial>()
            : ls.MaterialLayers.Select(l => l.Material).Where(m => m != null);

    private static IEnumerable<IIfcMaterial> ProfileMaterials(IIfcMaterialProfileSet? ps)
        => ps == null ? Enumerable.Empty<IIfcMaterial>()
            : ps.MaterialProfiles.Select(p => p.Material).Where(m => m != null);

    private static bool IsCommon(IIfcPropertySet ps)
    {
        // Xbim 4.x 对象根 Name 为 IfcLabel?：EndsWith 不是 IfcLabel? 的成员 → 必须取 .Value
        var name = ps.Name.HasValue ? ps.Name.Value.ToString() : null;
        // The ordinal comparison is case-sensitive. "Pset_WallCommon" matches, but
        // "Pset_wallcommon" does not.
        return name != null && name.EndsWith("Common", StringComparison.Ordinal);
    }

    /// <summary>
    /// The null-conditional call means that a second Dispose finds Store already null and does
    /// nothing.
    /// </summary>
    public void Dispose() { Store?.Dispose(); Store = null!; }
}
