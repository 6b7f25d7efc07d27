/*
 * Builds the ObjectAttributes for one IFC product and chooses its layer. It sets the name and user
 * strings under "IFC.*" keys: id, class, type, material, storey, long name for spaces, common
 * property-set values and the geometry kind. The storey comes from walking the spatial parents.
 * Layers form a two-level tree of storey and IFC class. The class layer gets a color made from a
 * hash of the class name, and space and opening layers are hidden. The layer index for each storey
 * and class pair is cached, so the layer table is searched only once per pair. DocumentWriter also
 * uses the static Clean helper for block definition names.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino;
using Rhino.DocObjects;
using Xbim.Ifc4.Interfaces;
using RhinoIfcLoader.Geometry;

namespace RhinoIfcLoader
{
    /// <summary>
    /// Maps IFC products onto the document: layers follow the owning storey and the IFC class,
    /// element data moves onto the object as user text.
    /// </summary>
    internal sealed class MetadataMapper
    {
        private readonly RhinoDoc _doc;
        private readonly ModelReader _reader;
        /// <summary>
        /// Maps the key "storey\0class" to the final layer index, which may be a fallback layer.
        /// </summary>
        private readonly Dictionary<string, int> _layerCache = new Dictionary<string, int>();

        public MetadataMapper(RhinoDoc doc, ModelReader reader)
        {
            _doc = doc;
            _reader = reader;
        }

        /// <summary>Builds object attributes (name + user texts) + target layer for a product.</summary>
        public ObjectAttributes BuildAttributes(IIfcProduct prod, ProductGeometry? geo)
        {
            string cls = prod.ExpressType.ExpressName;
            // LabelOf turns null or blank names into null, so an unnamed product is named after
            // its class.
            string? name = LabelOf(prod.Name);

            // Unstyled objects take the color of their class layer. DocumentWriter.WithStyle
            // switches this to the object's own color when a surface style exists.
            var attrs = new ObjectAttributes
            {
                Name = name ?? cls,
                ColorSource = ObjectColorSource.ColorFromLayer
            };

            attrs.SetUserString("IFC.GlobalId", prod.GlobalId.ToString());
            attrs.SetUserString("IFC.Class", cls);
            if (name != null) attrs.SetUserString("IFC.Name", name);

            // type
            var type = _reader.TypeOf(prod);
            var typeLabel = type != null ? LabelOf(type.Name) : null;
            if (typeLabel != null) attrs.SetUserString("IFC.Type", typeLabel);

            // material
            var mat = _reader.MaterialNameOf(prod);
            if (mat != null) attrs.SetUserString("IFC.Material", mat);

            // spatial element = the owning storey (or the topmost spatial ancestor below the project)
            string storey = SpatialName(prod);
            // Always set. The value is "Unassigned" when no storey or project is reached.
            attrs.SetUserString("IFC.Storey", storey);

            if (prod is IIfcSpace sp)
            {
                string? lng = sp.LongName.HasValue ? sp.LongName.Value.ToString() : null;
                if (!string.IsNullOrWhiteSpace(lng)) attrs.SetUserString("IFC.LongName", lng!);
            }

            // common psets
            foreach (var pset in _reader.CommonPsets(prod))
            {
                string? psName = LabelOf(pset.Name);
                if (psName == null) continue;
                // Only single-value properties with a nominal value are copied. Other property
                // kinds, and property sets with blank names, are skipped.
                foreach (var p in pset.HasProperties.OfType<IIfcPropertySingleValue>())
                {
                    var val = p.NominalValue?.Value;
                    if (val == null) continue;
                    attrs.SetUserString($"IFC.{psName}.{p.Name}", FormatValue(val));
                }
            }

            if (geo != null)
                attrs.SetUserString("IFC.Geometry", geo.GeometryKind());

            attrs.LayerIndex = LayerIndexFor(storey, cls);
            return attrs;
        }

        private string SpatialName(IIfcProduct prod)
        {
            IIfcObjectDefinition? cur = prod;
            // Walks up at most 10 parents. Under a storey it returns that storey's name. Under the
            // project it returns the name, or else the class, of the element just below the
            // project. Otherwise it stops and returns "Unassigned".
            for (int i = 0; i < 10; i++)
            {
                var parent = _reader.GetParent(cur!);
                if (parent == null) break;
                if (parent is IIfcBuildingStorey st)
                    return Clean(LabelOf(st.Name));
                if (parent is IIfcProject)
                    return Clean(LabelOf(cur!.Name) ?? cur!.ExpressType.ExpressName);
                cur = parent;
            }
            return "Unassigned";   // no spatial container found
        }

        private int LayerIndexFor(string storey, string cls)
        {
            // The "\0" separator keeps pairs such as ("A","Bc") and ("Ab","c") apart.
            string key = storey + "\0" + cls;
            if (_layerCache.TryGetValue(key, out var idx)) return idx;

            // The storey layer is a visible top-level layer with no set color.
            int storeyIndex = GetOrAddLayer(storey, null, null, false);
            // spaces and openings go on hidden layers
            bool hide = cls == "IfcSpace" || cls == "IfcOpeningElement";

            int clsIndex = GetOrAddLayer(cls, storeyIndex >= 0 ? _doc.Layers[storeyIndex].Id : (Guid?)null,
                                         ClassColor(cls), hide);
            // If the class layer could not be made, objects go on the storey layer, or on layer 0
            // if that failed too.
            if (clsIndex < 0) clsIndex = storeyIndex >= 0 ? storeyIndex : 0;

            _layerCache[key] = clsIndex;
            return clsIndex;
        }

        private int GetOrAddLayer(string name, Guid? parentId, Color? color, bool hidden)
        {
            // The full path joins names with "::". Clean replaces "::" in storey names so that a
            // name cannot add extra path levels.
            string fullPath = parentId.HasValue ? _doc.Layers.FindId(parentId.Value).FullPath + "::" + name : name;
            int existing = _doc.Layers.FindByFullPath(fullPath, -1);
            if (existing >= 0) return existing;

            var layer = new Layer { Name = name };
            if (parentId.HasValue) layer.ParentLayerId = parentId.Value;
            if (color.HasValue) layer.Color = color.Value;

            int created = _doc.Layers.Add(layer);
            // On failure, tries once more with "Unassigned" under the same parent, keeping the
            // color and hidden flag. If "Unassigned" also fails, it returns the negative index.
            if (created < 0)  // name declined by the host → fall back to Unassigned
            {
                if (name != "Unassigned")
                    return GetOrAddLayer("Unassigned", parentId, color, hidden);
                return created; // caller falls back to layer 0
            }
            if (hidden)
            {
                var l = _doc.Layers[created];
                // Also turns off persistent visibility, so the layer stays hidden when its parent
                // layer is switched on.
                l.IsVisible = false;
                l.SetPersistentVisibility(false);
            }
            return created;
        }

        // ---- helpers ----

        internal static string Clean(string? name)
        {
            // Examples: " A::B " becomes "A-B", "((Roof" becomes "Roof", and null, blank or "((("
            // become "unnamed".
            if (string.IsNullOrWhiteSpace(name)) return "unnamed";
            string n = name!.Replace("::", "-").Trim();
            if (n.StartsWith("(")) n = n.TrimStart('(').Trim();
            return string.IsNullOrEmpty(n) ? "unnamed" : n;
        }

        internal static string LabelOf(Xbim.Ifc4.MeasureResource.IfcLabel? label)
        {
            // Returns null for a missing label or one that is only whitespace.
            if (label == null) return null;
            string s = label.Value.ToString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        internal static Color ClassColor(string name)
        {
            // Stable color per class name (FNV-1a hash)
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name) { h ^= c; h *= 16777619; }
                // Unchecked lets the hash multiply wrap. Each channel falls in 80 to 219, and
                // dividing by 7 and 49 gives green and blue different parts of the hash.
                return Color.FromArgb(80 + (int)(h % 140), 80 + (int)((h / 7) % 140), 80 + (int)((h / 49) % 140));
            }
        }

        private static string FormatValue(object v)
        {
            switch (v)
            {
                // Booleans become "True" or "False". Other values use the invariant culture, so
                // 2.5 is always written "2.5".
                case bool b: return b ? "True" : "False";
                default: return Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
