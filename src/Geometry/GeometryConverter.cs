using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Rhino.Geometry;
using Xbim.Ifc4.Interfaces;

namespace RhinoIfcLoader.Geometry;

internal sealed class GeometryConverter
{
    private readonly ConversionContext _ctx;
    private readonly ModelReader _reader;

    // Boolean-subtraction profiling: total/worst time spent subtracting openings,
    // exposed for the load timing log.
    public double SubtractSeconds { get; private set; }
    public int SubtractHosts { get; private set; }
    public double WorstSeconds { get; private set; }
    public string WorstHost { get; private set; }

    public GeometryConverter(ConversionContext ctx, ModelReader reader) { _ctx = ctx; _reader = reader; }

    public ProductGeometry Convert(IIfcProduct product)
    {
        // Hosts with openings are converted without instancing: their breps are subtracted
        // per item afterwards, in the host's own placement space. FeatureElementSubtractions
        // (openings themselves) never subtract.
        bool hasOpenings = product is not IIfcFeatureElementSubtraction && _reader.OpeningsOf(product) != null;
        // Opening-host bodies are built without instances because the Boolean pass rewrites
        // geo.Breps in place; instanced items would escape the cut.
        ProductGeometry geo = ConvertBody(product, !hasOpenings, product);
        // Checked again here because hasOpenings only gates instancing; SubtractOpenings re-reads
        // the openings list and returns early when it is null or empty.
        if (geo != null && product is not IIfcFeatureElementSubtraction) SubtractOpenings(product, geo);
        return geo;
    }

    /// <summary>
    /// Openings' own bodies go through here: their breps are transformed in place before use as
    /// cutters, so they must never be shared instance geometry.
    /// </summary>
    private ProductGeometry ConvertBody(IIfcProduct product)
        => ConvertBody(product, allowInstances: false, nameSource: null);

    // Composite geometry as body-local geometry. With allowInstances, each MappedItem whose
    // mapping source is shared by 2+ mapped items is emitted once and re-instanced per item —
    // same Rhino object data, one transform — instead of re-evaluating the source's
    // tessellation and baking a unique copy per occurrence. Calls for hosts with openings and
    // for the openings' own bodies run with instances off: their callers transform/intersect
    // per brep, which instancing would break by sharing one geometry across applications.
    private ProductGeometry ConvertBody(IIfcProduct product, bool allowInstances, IIfcProduct nameSource)
    {
        IIfcProductRepresentation pr = product.Representation;
        if (pr == null) return null;
        IIfcRepresentation body = null;
        foreach (IIfcRepresentation r in pr.Representations)
            if (r.RepresentationIdentifier == null || r.RepresentationIdentifier.ToString() == "Body") { body = r; break; }
        if (body == null) return null;

        ProductGeometry geo = new ProductGeometry();
        foreach (IIfcRepresentationItem item in body.Items)
        {
            if (allowInstances
                && item is IIfcMappedItem mi && _reader.MapUseCount(mi.MappingSource.EntityLabel) >= 2)
            {
                ProductGeometry src = SolidConverter.GetMappedSource(mi, _ctx, out Transform mXf);
                // An empty mapped source falls through to ordinary item conversion rather than
                // adding an instance with no geometry.
                if (src.Count > 0)
                {
                    int label = mi.MappingSource.EntityLabel;
                    geo.Instances.Add((label, mXf));
                    if (src.Breps.Count > 0) geo.InstanceBreps = true;
                    if (src.Meshes.Count > 0) geo.InstanceMeshes = true;
                    if (src.Partial) geo.Partial = true;
                    geo.SkippedItems += src.SkippedItems;
                    // The first product seen for a label names the shared definition; later users
                    // never overwrite it, and an empty name is stored as null.
                    if (!_ctx.MapNames.ContainsKey(label) && nameSource != null)
                    {
                        IIfcTypeObject ty = _reader.TypeOf(nameSource);
                        string nm = (ty?.Name ?? nameSource.Name)?.ToString();
                        _ctx.MapNames[label] = string.IsNullOrEmpty(nm) ? null : nm;
                    }
                    continue;
                }
            }
            SolidConverter.ConvertItem(item, null, geo, _ctx, null);
        }
        return geo;
    }

    // Boolean subtraction of opening bodies. Each opening is brought into the host's
    // body-LOCAL space by transform = inv(hostPlacement) × openingPlacement, so relative
    // fill placements subtract in their host's frame, as their IfcLocalPlacement semantics say.
    // Single Boolean cutter set so each host pays ONE difference pass.
    // Fails soft (original shape kept, diagnostic) on invalid results.
    private void SubtractOpenings(IIfcProduct product, ProductGeometry geo)
    {
        IReadOnlyList<IIfcFeatureElementSubtraction> openings = _reader.OpeningsOf(product);
        if (openings == null || openings.Count == 0) return;

        // Time spent subtracting openings, aggregated for the load timing log.
        Stopwatch subSw = Stopwatch.StartNew();
        // The finally block records timing even when the subtraction throws, so the totals count
        // every host that had openings.
        try { SubtractOpeningsCore(product, geo, openings); }
        finally
        {
            subSw.Stop();
            SubtractSeconds += subSw.Elapsed.TotalSeconds;
            SubtractHosts++;
            if (subSw.Elapsed.TotalSeconds > WorstSeconds)
            {
                WorstSeconds = subSw.Elapsed.TotalSeconds;
                // Only the slowest host is kept, e.g. a 2.5 s wall replaces an earlier 1.1 s slab.
                WorstHost = product.ExpressType.ExpressName + " '" + product.Name + "' (" + openings.Count + " openings)";
            }
        }
    }

    private void SubtractOpeningsCore(IIfcProduct product, ProductGeometry geo, IReadOnlyList<IIfcFeatureElementSubtraction> openings)
    {
        if (geo.Breps.Count == 0)
        {
            // Openings against a mesh host can't Boolean-subtract; keep the shape and
            // say so, rather than dropping the opening silently.
            if (geo.Meshes.Count > 0)
            {
                _ctx.Skip("Opening subtraction not supported (mesh host)");
                geo.Partial = true;
            }
            return;
        }
        Transform hostPlacement = PlacementConverter.ToTransform(product.ObjectPlacement, _ctx);
        // A singular host placement cannot map openings into local space, so the host is left
        // uncut with no diagnostic.
        if (!hostPlacement.TryGetInverse(out Transform invHost)) return;

        var cutter = new List<Brep>();
        foreach (IIfcFeatureElementSubtraction opening in openings)
        {
            ProductGeometry og = ConvertBody(opening);
            if (og == null || og.Breps.Count == 0) continue;
            Transform t = invHost * PlacementConverter.ToTransform(opening.ObjectPlacement, _ctx);
            foreach (Brep b in og.Breps)
            {
                // Transforming mutates the opening's freshly converted breps; this is only correct
                // because ConvertBody built them uninstanced for this call.
                b.Transform(t);
                cutter.Add(b);
            }
        }
        if (cutter.Count == 0) return;

        // One difference call with all cutters together, so a host with ten openings costs one
        // pass, not ten.
        Brep[] results = Brep.CreateBooleanDifference(geo.Breps, cutter, _ctx.Tol);
        // Any null or invalid piece discards the whole result; a partial cut is never kept.
        if (results == null || results.Length == 0 || results.Any(b => b == null || !b.IsValid))
        {
            _ctx.Skip("Opening subtraction failed (original shape kept)");
            geo.Partial = true;
            return;
        }
        // Result breps no longer map one-to-one to input breps, so every piece takes the first
        // non-null style of the host.
        StyleInfo keptStyle = geo.BrepStyles.FirstOrDefault(s => s != null);
        geo.Breps.Clear();
        geo.BrepStyles.Clear();
        foreach (Brep b in results) geo.AddBrep(b, keptStyle);
    }
}
