using System;
using System.Collections.Generic;
using System.Drawing;
using RhinoIfcLoader.Geometry;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;

namespace RhinoIfcLoader
{
    /// <summary>
    /// Writes <see cref="ProductGeometry"/> into the host document: IFC mapped items become Rhino instance
    /// definitions shared by all their items, the rest becomes document objects.
    /// </summary>
    internal sealed class DocumentWriter
    {
        private readonly RhinoDoc _doc;
        private readonly ConversionContext _ctx;
        public ImportSummary Summary { get; }

        // mapped item → Rhino instance definition index (-1 when the definition was rejected)
        private readonly Dictionary<int, int> _defIndexOf = new Dictionary<int, int>();
        // (sRGB argb, transparency in 1/1000) → render material, duplicates are shared in the document
        private readonly Dictionary<(int Argb, int Trans), RenderMaterial> _renderMaterialOf
            = new Dictionary<(int, int), RenderMaterial>();

        public BoundingBox Bounds = BoundingBox.Unset;

        public DocumentWriter(RhinoDoc doc, ImportSummary summary, ConversionContext ctx)
        {
            _doc = doc;
            _ctx = ctx;
            Summary = summary;
        }

        /// <summary>Writes one product; returns the number of objects added to the document (0 = nothing).</summary>
        public int Write(ProductGeometry geo, ObjectAttributes attrs, Transform worldXf, StyleInfo fallbackStyle = null)
        {
            int added = 0;

            // grouping lets the whole product be picked with one click
            if (geo.Count > 1)
            {
                int groupIndex = _doc.Groups.Add();
                if (groupIndex >= 0) attrs.AddToGroup(groupIndex);
            }
            ObjectAttributes selfAttrs = WithStyle(attrs, fallbackStyle);

            // 1) shared instances = blocks (definition shared, instances referenced)
            foreach (var (label, itemXf) in geo.Instances)
                added += WriteInstance(label, worldXf * itemXf, selfAttrs);

            // 2) independent geometry = direct document objects
            for (int i = 0; i < geo.Breps.Count; i++)
            {
                var brep = geo.Breps[i];
                // The transform is applied in place, so the same ProductGeometry must not be
                // written twice.
                brep.Transform(worldXf);
                Summary.Breps++;
                if (brep.IsSolid) Summary.ClosedSolids++;
                var style = geo.BrepStyleAt(i);
                var guid = _doc.Objects.AddBrep(brep, style != null ? WithStyle(attrs, style) : selfAttrs);
                if (guid == Guid.Empty) { Summary.AddFailures++; continue; }
                added++;
                // Bounds only grows for objects the document accepted; a failed add leaves it
                // unchanged.
                Bounds.Union(brep.GetBoundingBox(false));
            }
            for (int i = 0; i < geo.Meshes.Count; i++)
            {
                var mesh = geo.Meshes[i];
                mesh.Transform(worldXf);
                Summary.MeshCount++;
                var style = geo.MeshStyleAt(i);
                var useAttrs = style != null ? WithStyle(attrs, style) : selfAttrs;

                var guid = _doc.Objects.AddMesh(mesh, useAttrs);
                // An empty Guid means the document refused the mesh, often because of zero-area
                // faces; one cleaned retry is made before counting a failure.
                if (guid == Guid.Empty)
                {
                    // fallback: cull degenerate faces and retry
                    mesh.Faces.CullDegenerateFaces();
                    mesh.Compact();
                    // A mesh with no faces left after culling is not re-added and is counted as an
                    // add failure.
                    if (mesh.Faces.Count > 0)
                        guid = _doc.Objects.AddMesh(mesh, useAttrs);
                }
                if (guid == Guid.Empty) { Summary.AddFailures++; continue; }
                added++;
                Bounds.Union(mesh.GetBoundingBox(false));
            }
            return added;
        }

        /// <summary>
        /// Applies an IFC surface style to an attribute set: object color becomes the style color and,
        /// when a render material can be created, a per-object render material takes over so that color
        /// and transparency look right in the Rhino viewport.
        /// </summary>
        private ObjectAttributes WithStyle(ObjectAttributes baseAttrs, StyleInfo style)
        {
            if (style == null) return baseAttrs;       // no recoverable color → keep the identification
            var attrs = baseAttrs.Duplicate();
            attrs.ObjectColor = style.Color;
            attrs.ColorSource = ObjectColorSource.ColorFromObject;
            var material = RenderMaterialFor(style);
            if (material != null)
            {
                attrs.RenderMaterial = material;
                attrs.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            }
            return attrs;
        }

        private RenderMaterial RenderMaterialFor(StyleInfo style)
        {
            // Transparency is rounded to thousandths for the key, so 0.3004 and 0.2996 both map to
            // 300 and share one material.
            var key = (style.Color.ToArgb(), (int)Math.Round(style.Transparency * 1000.0));
            if (_renderMaterialOf.TryGetValue(key, out var cached)) return cached;

            var material = new Material
            {
                Name = style.Name ?? $"IFC {style.Color.R:X2}{style.Color.G:X2}{style.Color.B:X2}",
                DiffuseColor = style.Color,
                Transparency = style.Transparency,
            };
            var rm = RenderMaterial.CreateBasicMaterial(material, _doc);
            if (rm != null) { _doc.RenderMaterials.Add(rm); Summary.RenderMaterials++; }
            // A null result is cached as well, so a style the host rejects is tried only once, not
            // once per item.
            _renderMaterialOf[key] = rm;
            return rm;
        }

        private int WriteInstance(int label, Transform xf, ObjectAttributes attrs)
        {
            // An unknown label or an empty source contributes nothing and returns 0.
            if (!_ctx.MappedSourceCache.TryGetValue(label, out var src) || src.Count == 0) return 0;

            // populate the definition lazily the first time
            int defIndex = GetOrCreateDefinition(label, src);
            // Counts for the definition itself are added once in GetOrCreateDefinition; here only
            // the instance is counted.
            if (defIndex >= 0 && _doc.Objects.AddInstanceObject(defIndex, xf, attrs) != Guid.Empty)
            {
                Summary.BlockInstances++;
                // The box is taken from untransformed source geometry and then moved by the
                // instance transform, so it matches where the block lands.
                var b = DefinitionBox(src);
                b.Transform(xf);
                Bounds.Union(b);
                return 1;
            }

            // definition rejected or instancing failed → direct objects fallback
            var flat = new ProductGeometry();
            for (int i = 0; i < src.Breps.Count; i++)
                flat.AddBrep(src.Breps[i].DuplicateBrep(), src.BrepStyleAt(i));
            for (int i = 0; i < src.Meshes.Count; i++)
                flat.AddMesh((Mesh)src.Meshes[i].Duplicate(), src.MeshStyleAt(i));
            // No fallback style is passed, so pieces without their own style use the product
            // attributes as they are.
            return Write(flat, attrs, xf);
        }

        private int GetOrCreateDefinition(int label, ProductGeometry src)
        {
            // A stored -1 is returned as is, so a rejected definition is not attempted again and
            // every later item goes the flat route.
            if (_defIndexOf.TryGetValue(label, out var idx)) return idx;

            // each piece carries explicit attributes so that editing the block definition always works
            var geos = new List<GeometryBase>(src.Count);
            var atts = new List<ObjectAttributes>(src.Count);
            for (int i = 0; i < src.Breps.Count; i++)
            {
                geos.Add(src.Breps[i]);
                atts.Add(PieceAttributes(src.BrepStyleAt(i)));
            }
            for (int i = 0; i < src.Meshes.Count; i++)
            {
                geos.Add(src.Meshes[i]);
                atts.Add(PieceAttributes(src.MeshStyleAt(i)));
            }

            string name = UniqueDefName(label);
            // The base point is the origin, so instance transforms place the source coordinates
            // directly.
            int defIndex = _doc.InstanceDefinitions.Add(name, "IFC mapped item definition",
                                                        Point3d.Origin, geos, atts);
            if (defIndex >= 0)
            {
                Summary.BlockDefs++;
                Summary.Breps += src.Breps.Count;
                foreach (var b in src.Breps) if (b.IsSolid) Summary.ClosedSolids++;
                Summary.MeshCount += src.Meshes.Count;
            }
            // The index is stored even when negative, so a definition that fails is recorded and
            // not retried.
            _defIndexOf[label] = defIndex;
            return defIndex;
        }

        /// <summary>Per-piece attributes: by parent by default, with an explicit color/material when the
        /// mapped item carries a surface style.</summary>
        private ObjectAttributes PieceAttributes(StyleInfo style)
        {
            var a = new ObjectAttributes
            {
                ColorSource = ObjectColorSource.ColorFromParent,
                LinetypeSource = ObjectLinetypeSource.LinetypeFromParent,
                MaterialSource = ObjectMaterialSource.MaterialFromParent,
            };
            if (style == null) return a;
            a.ObjectColor = style.Color;
            a.ColorSource = ObjectColorSource.ColorFromObject;
            var material = RenderMaterialFor(style);
            if (material != null)
            {
                a.RenderMaterial = material;
                a.MaterialSource = ObjectMaterialSource.MaterialFromObject;
            }
            return a;
        }

        private string UniqueDefName(int label)
        {
            // Clean replaces "::" with "-", since "::" in a name would be read as a layer path
            // separator.
            string? baseName = _ctx.MapNames.TryGetValue(label, out var n) && !string.IsNullOrEmpty(n)
                ? MetadataMapper.Clean(n) : null;
            string name = baseName != null ? $"IFC {baseName} #{label}" : $"IFC #{label}";
            string candidate = name;
            int k = 2;
            // Numbering starts at 2: "IFC #12", then "IFC #12 (2)", "IFC #12 (3)" until a free
            // name turns up.
            while (_doc.InstanceDefinitions.Find(candidate) != null) { candidate = $"{name} ({k})"; k++; }
            return candidate;
        }

        private static BoundingBox DefinitionBox(ProductGeometry src)
        {
            var bb = BoundingBox.Unset;
            foreach (var b in src.Breps) bb.Union(b.GetBoundingBox(false));
            foreach (var m in src.Meshes) bb.Union(m.GetBoundingBox(false));
            return bb;
        }
    }
}
