using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using Rhino.Geometry;
using Xbim.Common;
using Xbim.Ifc4.MeasureResource;
using Xbim.Ifc4.Interfaces;

namespace RhinoIfcLoader.Geometry;

/// <summary>
/// Converts geometry representation items (tessellated meshes, profile extrusions, brep-ish
/// solids, boolean combinations and instanced mapped items) into Rhino Mesh/Brep geometry,
/// applying the IFC placement / local-origin transforms.
/// </summary>
internal static class SolidConverter
{
    /// <summary>Time spent building breps from faces, and the number of such builds.</summary>
    internal static double FaceBuildSeconds;
    /// <summary>
    /// Both counters are static and shared by all conversions; nothing here resets them.
    /// </summary>
    internal static int FaceBuildCalls;

    /// <summary>
    /// Converts one representation item and appends the converted geometry to
    /// <paramref name="result"/>.
    /// </summary>
    public static void ConvertItem(IIfcRepresentationItem item, Transform? extra,
        ProductGeometry result, ConversionContext ctx, StyleInfo inherited = null)
    {
        // the item's own styling wins; otherwise the inherited one (a mapping instance's
        // style flows into the mapped source's items)
        var style = ctx.StyleOf(item) ?? inherited;
        switch (item)
        {
            case IIfcMappedItem mi:
            {
                var source = GetMappedSource(mi, ctx, out var mapTransform);
                // Rhino transforms compose right to left: the mapping transform is applied first
                // and the caller's extra transform after it. Swapping the operands would place
                // instances in the wrong frame.
                var place = extra.HasValue ? extra.Value * mapTransform : mapTransform;
                for (int i = 0; i < source.Breps.Count; i++)
                {
                    // Duplicate before transforming; transforming the cached brep would move every
                    // later instance too.
                    var brep = source.Breps[i].DuplicateBrep();
                    brep.Transform(place);
                    // Cached source items were converted without an inherited style, so the
                    // instance's style only fills in for source items that carry none of their
                    // own.
                    result.AddBrep(brep, source.BrepStyleAt(i) ?? style);
                }
                for (int i = 0; i < source.Meshes.Count; i++)
                {
                    var mesh = (Mesh)source.Meshes[i].Duplicate();
                    mesh.Transform(place);
                    result.AddMesh(mesh, source.MeshStyleAt(i) ?? style);
                }
                if (source.Partial) result.Partial = true;
                // The source's skip count is added again for every instance that uses it, so one
                // bad source item counts once per instance.
                result.SkippedItems += source.SkippedItems;
                break;
            }
            case IIfcExtrudedAreaSolid extruded:
            {
                var (brep, why) = ExtrudedSolidToBrep(extruded, ctx);
                AddBrep(brep, why, extra, result, ctx, style);
                break;
            }
            case IIfcFacetedBrep fbrep:
            {
                var breps = FacetedBrepToBreps(fbrep.Outer, ctx);
                if (breps != null)
                {
                    foreach (var b in breps) AddBrep(b, null, extra, result, ctx, style);
                    break;
                }
                var mesh = MeshFromFaceSet(fbrep.Outer, ctx);
                if (mesh == null) { Fail("FacetedBrep: no faces", result, ctx); break; }
                // The mesh is turned into a brep only when the result is valid. Otherwise the
                // plain mesh is kept for display, and the item is not counted as skipped.
                var closed = Outward(Brep.CreateFromMesh(mesh, true));
                if (closed != null && closed.IsValid)
                    AddBrep(closed, null, extra, result, ctx, style);
                else
                    AddMesh(mesh, extra, result, style); // closedness unknown/failed: viewer fallback
                break;
            }
            case IIfcBooleanResult br:
            {
                bool sub = false;
                var breps = ConvertBooleanResult(br, ctx, ref sub);
                // A boolean that yields nothing counts as one skipped item; partial degradations
                // inside it do not.
                if (breps == null || breps.Count == 0) { Fail("Boolean conversion failed", result, ctx); break; }
                if (sub) result.Partial = true;
                // An unstyled boolean takes the first styled entity along its first-operand chain.
                style ??= OperandStyle(br, ctx);
                foreach (var b in breps)
                    AddBrep(b, null, extra, result, ctx, style);
                break;
            }
            case IIfcPolygonalFaceSet pfs:
                // an indexed colour map gives the set its most-used colour
                AddMesh(MeshFromPolygonalFaceSet(pfs, ctx), extra, result, style ?? ColourMapStyle(pfs),
                    "PolygonalFaceSet: no faces", ctx);
                break;
            case IIfcTriangulatedFaceSet tfs:
                AddMesh(MeshFromTriangulatedFaceSet(tfs), extra, result, style ?? ColourMapStyle(tfs),
                    "TriangulatedFaceSet: no faces", ctx);
                break;
            case IIfcFaceBasedSurfaceModel fbsm:
            {
                var shells = fbsm.FbsmFaces.OfType<IIfcConnectedFaceSet>().ToList();
                var pieces = SurfaceModelToBreps(shells, ctx);
                // Surface-model breps may be open; the mesh path runs only when no breps could be
                // built.
                if (pieces != null) foreach (var p in pieces) AddBrep(p, null, extra, result, ctx, style);
                else
                {
                    var mesh = new Mesh();
                    foreach (var shell in shells) AppendFaceSet(mesh, shell, ctx);
                    FinishMesh(mesh);
                    // An empty mesh is passed as null so it is counted as skipped with this
                    // reason.
                    AddMesh(mesh.Faces.Count > 0 ? mesh : null, extra, result, style, "FaceBasedSurfaceModel: no faces", ctx);
                }
                break;
            }
            case IIfcShellBasedSurfaceModel sbsm:
            {
                var shells = sbsm.SbsmBoundary.OfType<IIfcConnectedFaceSet>().ToList();
                var pieces = SurfaceModelToBreps(shells, ctx);
                if (pieces != null) foreach (var p in pieces) AddBrep(p, null, extra, result, ctx, style);
                else
                {
                    var mesh = new Mesh();
                    foreach (var shell in shells) AppendFaceSet(mesh, shell, ctx);
                    FinishMesh(mesh);
                    AddMesh(mesh.Faces.Count > 0 ? mesh : null, extra, result, style, "ShellBasedSurfaceModel: no faces", ctx);
                }
                break;
            }
            case IIfcCurveBoundedPlane cbp:
            {
                if (cbp.BasisSurface is not IIfcPlane plane)
                { Fail($"Unsupported CurveBoundedPlane surface: {cbp.BasisSurface.ExpressType.ExpressName}", result, ctx); break; }
                var outer = CurveConverter.FromIfc(cbp.OuterBoundary, true, ctx);
                if (outer == null)
                { Fail($"Unsupported CurveBoundedPlane boundary: {cbp.OuterBoundary.ExpressType.ExpressName}", result, ctx); break; }
                var curves = new List<Curve> { outer };
                foreach (var inner in cbp.InnerBoundaries)
                {
                    var c = CurveConverter.FromIfc(inner, true, ctx);
                    // Inner boundaries that can't be converted are dropped, and the plane keeps
                    // fewer holes.
                    if (c != null) curves.Add(c);
                }
                // The boundaries are in the plane's local coordinates and are placed before the
                // planar breps are built.
                var surfPlace = PlacementConverter.ToTransform(plane.Position);
                foreach (var c in curves) c.Transform(surfPlace);

                var breps = Brep.CreatePlanarBreps(curves, ctx.Tol);
                if (breps == null || breps.Length == 0)
                { Fail("CurveBoundedPlane: planar surface creation failed", result, ctx); break; }
                foreach (var b in breps) AddBrep(b, null, extra, result, ctx, style);
                break;
            }
            default:
                Fail($"Unsupported item: {item.ExpressType.ExpressName}", result, ctx);
                break;
        }
    }

    /// <summary>
    /// Converts a mapped source once per <see cref="ConversionContext"/> (instancing:
    /// thousands of bolts/masts become one conversion) and returns the cached definition;
    /// <paramref name="combined"/> is the mapping transform the caller duplicates-and-transforms with.
    /// </summary>
    public static ProductGeometry GetMappedSource(IIfcMappedItem mi, ConversionContext ctx, out Transform combined)
    {
        Transform target = mi.MappingTarget is IIfcCartesianTransformationOperator3D ato ? PlacementConverter.ToTransform(ato) : Transform.Identity;
        // Same right-to-left order: the mapping origin placement is applied first, then the target
        // operator. With no 3D target operator, only the origin placement is used.
        combined = target * PlacementConverter.AxisPlacementToTransform(mi.MappingSource.MappingOrigin);

        // The cache is keyed by the mapping source's entity label and lives in the context, so
        // every instance of the same source reuses one conversion. The cached breps and meshes are
        // shared, so callers must duplicate them before transforming them.
        int key = mi.MappingSource.EntityLabel;
        if (!ctx.MappedSourceCache.TryGetValue(key, out var geom))
        {
            geom = new ProductGeometry();
            foreach (var it in mi.MappingSource.MappedRepresentation.Items)
                ConvertItem(it, null, geom, ctx);
            ctx.MappedSourceCache[key] = geom;
        }
        return geom;
    }

    private static void AddBrep(Brep brep, string why, Transform? extra,
        ProductGeometry result, ConversionContext ctx, StyleInfo style)
    {
        // A null brep counts as one skipped item; the caller's reason is used when given.
        if (brep == null) { Fail(why ?? "Brep creation failed", result, ctx); return; }
        if (extra.HasValue) brep.Transform(extra.Value);
        result.AddBrep(brep, style);
    }

    /// <summary>Adds a non-empty mesh; an empty one is counted as skipped when a reason is given.</summary>
    private static void AddMesh(Mesh mesh, Transform? extra, ProductGeometry result, StyleInfo style,
        string emptyWhy = null, ConversionContext ctx = null)
    {
        if (mesh == null || mesh.Faces.Count == 0)
        {
            // An empty mesh is counted as skipped only when both a reason and a context are given.
            // Otherwise it is dropped silently.
            if (emptyWhy != null && ctx != null)
            {
                ctx.Skip(emptyWhy);
                result.SkippedItems++;
            }
            return;
        }
        if (extra.HasValue) mesh.Transform(extra.Value);
        result.AddMesh(mesh, style);
    }

    /// <summary>
    /// Colour source for a boolean result: the first styled entity along the first-operand
    /// chain (the chain terminates in the actual solid, possibly behind other results).
    /// </summary>
    private static StyleInfo OperandStyle(IIfcBooleanResult br, ConversionContext ctx)
    {
        // The walk goes down first operands only, through nested boolean results, and stops at the
        // first operand that is not one.
        object op = br.FirstOperand;
        while (op is IPersistEntity ent)
        {
            var own = ctx.StyleOf(ent);
            if (own != null) return own;
            if (op is not IIfcBooleanResult nested) break;
            op = nested.FirstOperand;
        }
        return null;
    }

    /// <summary>
    /// Indexed colour map styling (IfcIndexedColourMap over a tessellated face set):
    /// ONE style per set, its most-used palette colour.
    /// </summary>
    private static StyleInfo ColourMapStyle(IIfcTessellatedFaceSet tf)
    {
        var map = tf.HasColours?.FirstOrDefault();
        var list = map?.Colours?.ColourList;
        if (list == null || list.Count == 0) return null;

        // pick the most-used colour (IfcColourRgbList → ONE style per mesh)
        int idx = 1;
        if (map.ColourIndex != null && map.ColourIndex.Count > 0)
        {
            var counts = new Dictionary<int, int>();
            foreach (var v in map.ColourIndex)
            {
                // Colour indices are 1-based palette positions, one per face; each one is counted
                // here.
                int i = (int)(long)v.Value;
                counts.TryGetValue(i, out int c);
                counts[i] = c + 1;
            }
            // OrderByDescending is stable, so a tie goes to the index seen first. For example, the
            // indices 2, 2, 1 give idx 2, which reads list[1].
            idx = counts.OrderByDescending(kv => kv.Value).First().Key;
        }
        // An index outside the palette falls back to the first colour instead of throwing.
        if (idx < 1 || idx > list.Count) idx = 1;

        var rgb = list[idx - 1];
        // Entries with fewer than three components give no style at all.
        if (rgb.Count < 3) return null;
        return new StyleInfo(StyleInfo.ColorFrom(rgb[0], rgb[1], rgb[2]));
    }

    private static void Fail(string why, ProductGeometry result, ConversionContext ctx)
    {
        ctx.Skip(why);
        result.SkippedItems++;
    }

    // ------------------------------------------------------------------
    // Faceted breps / boolean operands
    // ------------------------------------------------------------------

    /// <summary>
    /// Adds brep pieces for every face of a face set (outer bound first, holes from the
    /// remaining bounds). false when a face's pieces can't be built.
    /// </summary>
    private static bool AddFaceSetPieces(List<Brep> parts, IIfcConnectedFaceSet cfs, ConversionContext ctx)
    {
        foreach (var face in cfs.CfsFaces)
        {
            var bounds = face.Bounds;
            if (bounds.Count == 0) continue;

            // The bound flagged as the outer bound is used, otherwise the first bound. The
            // remaining bounds are treated as holes.
            var outerBound = bounds.OfType<IIfcFaceOuterBound>().FirstOrDefault() ?? bounds[0];
            var outer = LoopPoints(outerBound);
            if (outer == null || outer.Count < 3) continue;

            List<List<Point3d>> holes = null;
            if (bounds.Count > 1)
            {
                // Holes that are not poly loops, or that have fewer than 3 points, are dropped
                // without a message.
                holes = bounds.Where(b => b != outerBound)
                    .Select(LoopPoints).Where(h => h != null && h.Count >= 3).ToList();
            }

            // One face that can't be built fails the whole face set, so the caller falls back to a
            // mesh.
            if (!AddFacePieces(parts, outer, holes, ctx)) return false;
        }
        return true;
    }

    private static Brep FacetedBrepToBrep(IIfcConnectedFaceSet cfs, ConversionContext ctx)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var parts = new List<Brep>();
            if (!AddFaceSetPieces(parts, cfs, ctx) || parts.Count == 0) return null;

            Brep[] joined = Brep.JoinBreps(parts, ctx.JoinTol);
            // A boolean operand must join into exactly one valid closed brep; anything else sends
            // the caller to the mesh fallback.
            if (joined == null || joined.Length != 1) return null;

            var b = joined[0];
            if (!b.IsValid || !b.IsSolid) return null;
            return Outward(b);
        }
        finally { sw.Stop(); FaceBuildSeconds += sw.Elapsed.TotalSeconds; FaceBuildCalls++; }
    }

    /// <summary>
    /// Joins the face pieces of a shell into breps, outer boundary outward; joined pieces that
    /// are not closed get a repair attempt on a copy. null = can't build breps — caller falls
    /// back to a mesh.
    /// </summary>
    private static List<Brep> FacetedBrepToBreps(IIfcConnectedFaceSet cfs, ConversionContext ctx)
    {
        var sw = Stopwatch.StartNew();
        try
        {
            var parts = new List<Brep>();
            if (!AddFaceSetPieces(parts, cfs, ctx) || parts.Count == 0) return null;

            Brep[] joined = Brep.JoinBreps(parts, ctx.JoinTol);
            // Unlike the single-brep variant, several joined pieces are accepted, and each becomes
            // its own brep.
            if (joined == null || joined.Length == 0) return null;

            var list = new List<Brep>(joined.Length);
            foreach (var raw in joined)
            {
                var j = raw;
                if (!j.IsValid) return null;
                if (!j.IsSolid)
                {
                    // the repaired copy is used only when it comes out valid and closed
                    var repaired = j.DuplicateBrep();
                    try
                    {
                        if (repaired.Repair(ctx.JoinTol) && repaired.IsValid && repaired.IsSolid)
                            j = repaired;
                    }
                    catch { /* keep the original */ }
                }
                // Pieces that stay open are still added, so the result may contain open breps.
                list.Add(Outward(j));
            }
            return list;
        }
        finally { sw.Stop(); FaceBuildSeconds += sw.Elapsed.TotalSeconds; FaceBuildCalls++; }
    }

    /// <summary>Surface models above this face count keep the plane-cap path only.</summary>
    private const int SurfaceModelJoinFaceLimit = 200;

    /// <summary>
    /// Surface-model shells (FBSM/SBSM): fully coplanar models are capped from their naked
    /// edges; otherwise small models have their face pieces joined. null = mesh fallback.
    /// </summary>
    private static List<Brep> SurfaceModelToBreps(List<IIfcConnectedFaceSet> shells, ConversionContext ctx)
    {
        int faceCount = shells.Sum(s => s.CfsFaces.Count);
        // A model with no faces goes straight to the mesh path, which then reports it as empty.
        if (faceCount == 0) return null;

        var sw = Stopwatch.StartNew();
        try
        {
            // Coplanar models are tried first; capping their outline avoids joining every face
            // piece.
            var capped = CoplanarShellsToBreps(shells, ctx);
            if (capped != null) return capped;

            // joining cost grows with face count: big non-coplanar models stay meshes
            if (faceCount > SurfaceModelJoinFaceLimit) return null;

            var parts = new List<Brep>();
            foreach (var shell in shells)
                if (!AddFaceSetPieces(parts, shell, ctx)) return null;
            if (parts.Count == 0) return null;

            Brep[] joined = Brep.JoinBreps(parts, ctx.JoinTol);
            if (joined == null || joined.Length == 0) return null;

            var list = new List<Brep>(joined.Length);
            foreach (var j in joined)
            {
                if (!j.IsValid) return null;
                // open shells are kept as open breps
                list.Add(Outward(j));
            }
            return list;
        }
        finally { sw.Stop(); FaceBuildSeconds += sw.Elapsed.TotalSeconds; FaceBuildCalls++; }
    }

    private static List<Brep> CoplanarShellsToBreps(List<IIfcConnectedFaceSet> shells, ConversionContext ctx)
    {
        // one plane for the whole model, fitted from the first usable loop
        var plane = Plane.Unset;
        foreach (var shell in shells)
        foreach (var face in shell.CfsFaces)
        foreach (var bound in face.Bounds)
        {
            var pts = LoopPoints(bound);
            if (pts == null) continue;
            if (!plane.IsValid)
            {
                if (pts.Count < 3) continue;
                plane = FitPlane(pts);
                if (!plane.IsValid) return null;
            }
            foreach (var p in pts)
                if (Math.Abs(plane.DistanceTo(p)) > ctx.JoinTol) return null; // not coplanar
        }
        if (!plane.IsValid) return null;

        // gather all vertices, cap the naked EDGES (interior edges say nothing)
        var viewerMesh = new Mesh();
        foreach (var shell in shells) AppendFaceSet(viewerMesh, shell, ctx);
        if (viewerMesh.Faces.Count == 0) return null;
        // Welding identical vertices makes the edges shared by adjacent faces interior. Without
        // it, every face edge would be naked and every face would be capped separately.
        viewerMesh.Vertices.CombineIdentical(true, true);
        viewerMesh.Compact();

        var naked = viewerMesh.GetNakedEdges();
        // A closed, fully welded surface has no naked edges and can't be capped this way.
        if (naked == null || naked.Length == 0) return null;

        var curves = new List<Curve>(naked.Length);
        foreach (var pl in naked)
        {
            // The outline can be capped only when every naked edge chain closes into a loop.
            if (!pl.IsClosed) return null; // open holes: can't cap
            curves.Add(new PolylineCurve(pl));
        }

        // Capping the naked loops together lets the inner loops become holes in the outer one.
        Brep[] capped = Brep.CreatePlanarBreps(curves, ctx.JoinTol);
        if (capped == null || capped.Length == 0) return null;

        var list = new List<Brep>(capped.Length);
        foreach (var b in capped) { if (!b.IsValid) return null; list.Add(b); }
        return list;
    }

    /// <summary>
    /// Adds brep pieces for one face: 3 points → corner-point brep; planar → convex quad
    /// corner-point brep or one planar brep with its holes; non-planar without holes →
    /// corner-point triangles of its triangulation. false when the face can't be built.
    /// </summary>
    private static bool AddFacePieces(List<Brep> parts, List<Point3d> outer, List<List<Point3d>> holes, ConversionContext ctx)
    {
        var pts = DedupLoop(outer);
        // A loop with fewer than 3 distinct points is dropped as a degenerate face and does not
        // count as a failure.
        if (pts.Count < 3) return true;
        int holeCount = holes?.Count ?? 0;

        // A triangle is always planar, so it skips the plane test.
        if (pts.Count == 3 && holeCount == 0)
        {
            var tri = Brep.CreateFromCornerPoints(pts[0], pts[1], pts[2], ctx.Tol);
            if (tri == null) return false;
            parts.Add(tri);
            return true;
        }

        if (IsPlanar(pts, holes, ctx.JoinTol))
        {
            // convex quads go straight to a corner-point brep; everything else is capped
            if (holeCount == 0 && pts.Count == 4 && IsConvexQuad(pts))
            {
                var quad = Brep.CreateFromCornerPoints(pts[0], pts[1], pts[2], pts[3], ctx.Tol);
                if (quad != null) { parts.Add(quad); return true; }
            }

            var curves = new List<Curve>(holeCount + 1) { ClosedPolylineOf(pts) };
            if (holes != null)
                foreach (var hole in holes)
                {
                    var h = DedupLoop(hole);
                    if (h.Count >= 3) curves.Add(ClosedPolylineOf(h));
                }

            Brep[] capped = Brep.CreatePlanarBreps(curves, ctx.JoinTol);
            // Exactly one planar brep is required. Several pieces mean the loops did not form one
            // face with holes.
            if (capped == null || capped.Length != 1) return false;
            parts.Add(capped[0]);
            return true;
        }

        // not planar: holed faces can't be built, the rest is triangulated
        if (holeCount > 0)
            return false;

        var triangles = PolygonTriangulator.Triangulate(pts);
        if (triangles == null) return false;
        foreach (var (a, b, c) in triangles)
        {
            var triangle = Brep.CreateFromCornerPoints(pts[a], pts[b], pts[c], ctx.Tol);
            // Triangles whose corner-point brep can't be built are left out without failing the
            // face; the join then sees a gap there.
            if (triangle != null) parts.Add(triangle);
        }
        return true;
    }

    /// <summary>Drops repeated/closing duplicate points from a loop.</summary>
    private static List<Point3d> DedupLoop(List<Point3d> pts)
    {
        var list = new List<Point3d>(pts.Count);
        foreach (var p in pts)
            if (list.Count == 0 || list[list.Count - 1].DistanceToSquared(p) > 1e-12)
                list.Add(p);
        // Closing points that repeat the first point are removed, so the loop is stored open.
        while (list.Count > 1 && list[list.Count - 1].DistanceToSquared(list[0]) <= 1e-12)
            list.RemoveAt(list.Count - 1);
        return list;
    }

    /// <summary>All loop points (holes included) within tolerance of the fitted plane?</summary>
    private static bool IsPlanar(List<Point3d> pts, List<List<Point3d>> holes, double tol)
    {
        var plane = FitPlane(pts);
        if (!plane.IsValid) return false;
        foreach (var p in pts)
            if (Math.Abs(plane.DistanceTo(p)) > tol) return false;
        if (holes != null)
            foreach (var h in holes)
                foreach (var p in h)
                    if (Math.Abs(plane.DistanceTo(p)) > tol) return false;
        return true;
    }

    /// <summary>Newell plane: vertex-average origin, Newell normal.</summary>
    private static Plane FitPlane(List<Point3d> pts)
    {
        var n = Vector3d.Zero;
        var c = Point3d.Origin;
        for (int i = 0; i < pts.Count; i++)
        {
            var p = pts[i];
            var q = pts[(i + 1) % pts.Count];
            // These are Newell's sums. For the unit square (0,0,0), (1,0,0), (1,1,0), (0,1,0)
            // taken counter-clockwise, they give n = (0,0,2), which unitizes to +Z.
            n.X += (p.Y - q.Y) * (p.Z + q.Z);
            n.Y += (p.Z - q.Z) * (p.X + q.X);
            n.Z += (p.X - q.X) * (p.Y + q.Y);
            c += p;
        }
        // Collinear or coincident points give a zero normal, and the plane is Unset.
        if (!n.Unitize()) return Plane.Unset;
        return new Plane(c / pts.Count, n);
    }

    /// <summary>Convexity of a (deduped) coplanar quad, every corner turning the same way as the first.</summary>
    private static bool IsConvexQuad(List<Point3d> pts)
    {
        var n = Vector3d.CrossProduct(pts[1] - pts[0], pts[2] - pts[0]); // normal at the first corner
        for (int i = 0; i < 4; i++)
        {
            var t = Vector3d.CrossProduct(pts[(i + 1) % 4] - pts[i], pts[(i + 2) % 4] - pts[(i + 1) % 4]);
            // Every corner's turn must point the same way as the first corner's normal; a zero
            // product, from collinear corners, counts as not convex.
            if (t * n <= 0) return false;
        }
        return true;
    }

    /// <summary>Flips a closed brep whose normals point inward.</summary>
    private static Brep Outward(Brep b)
    {
        // Only closed breps have a defined orientation; open breps are returned unflipped.
        if (b != null && b.IsSolid && b.SolidOrientation == BrepSolidOrientation.Inward)
            b.Flip();
        return b;
    }

    // ------------------------------------------------------------------
    // Extrusions
    // ------------------------------------------------------------------

    /// <summary>
    /// Profile extrusion: vertical ones extrude the profile (holed profiles are offset from
    /// their planar face), oblique ones sweep the outer curve and cap it. Returns the brep
    /// placed by the solid's position, or null and the reason.
    /// </summary>
    private static (Brep, string) ExtrudedSolidToBrep(IIfcExtrudedAreaSolid solid, ConversionContext ctx)
    {
        var dir = PlacementConverter.VectorOf(solid.ExtrudedDirection);
        if (dir.IsZero) return (null, "Invalid extrusion direction");
        double depth = (double)solid.Depth;
        if (depth <= 0) return (null, "Invalid extrusion depth");

        if (!ProfileConverter.TryGetCurves(solid.SweptArea, ctx, out var outer, out var inner, out var why))
            return (null, why);

        Brep brep = null;
        // The extrusion counts as vertical when the X and Y parts of the direction are both within
        // 1e-6. Only then is the profile extruded along Z with a sign taken from the direction's
        // Z.
        if (!(Math.Abs(dir.X) > 1e-6 || Math.Abs(dir.Y) > 1e-6))
        {
            double sign = dir.Z > 0 ? 1 : -1;
            if (inner.Count == 0)
            {
                // The profile is turned counter-clockwise in WorldXY before extruding. The profile
                // curves are taken to lie in their own XY plane.
                if (outer.ClosedCurveOrientation(Plane.WorldXY) == CurveOrientation.Clockwise)
                    outer.Reverse();
                var extrusion = Extrusion.Create(outer, sign * depth, true);
                if (extrusion != null) brep = extrusion.ToBrep(true);
            }
            else
            {
                var curves = new List<Curve> { outer };
                curves.AddRange(inner);
                var planar = Brep.CreatePlanarBreps(curves, ctx.Tol);
                if (planar != null && planar.Length >= 1)
                {
                    var face = planar[0].Faces[0];
                    var normal = face.NormalAt(face.Domain(0).Mid, face.Domain(1).Mid);
                    // The planar face's normal may point up or down, so the offset sign is
                    // corrected to follow the extrusion. For example, depth 3, direction Z -1 and
                    // a face normal with positive Z give an offset of -3.
                    double offset = sign * depth * (normal.Z > 0 ? 1 : -1);
                    brep = Brep.CreateFromOffsetFace(face, offset, ctx.Tol, false, true);
                }
            }
        }
        else
        {
            // The oblique path sweeps only the outer curve, so profiles with holes are rejected
            // here rather than filled.
            if (inner.Count > 0) return (null, "Tapered extrusion with holes not supported");
            dir.Unitize();
            var surface = Surface.CreateExtrusion(outer, dir * depth);
            if (surface != null)
                brep = surface.ToBrep().CapPlanarHoles(ctx.Tol) ?? surface.ToBrep();
        }

        if (brep == null || !brep.IsValid) return (null, "Brep creation failed");
        // The brep is built in profile coordinates and then placed by the solid's position; a null
        // position leaves it as built.
        if (solid.Position != null)
            brep.Transform(PlacementConverter.ToTransform(solid.Position));
        return (Outward(brep), null);
    }

    // ------------------------------------------------------------------
    // Meshes
    // ------------------------------------------------------------------

    /// <summary>
    /// Appends every face of a face set to the mesh; faces with holes are meshed through a
    /// planar brep, and fall back to their outer boundary when that fails.
    /// </summary>
    private static void AppendFaceSet(Mesh mesh, IIfcConnectedFaceSet cfs, ConversionContext ctx)
    {
        foreach (var face in cfs.CfsFaces)
        {
            var bounds = face.Bounds;
            if (bounds.Count == 0) continue;

            var outerBound = bounds.OfType<IIfcFaceOuterBound>().FirstOrDefault() ?? bounds[0];
            var outer = LoopPoints(outerBound);
            if (outer == null || outer.Count < 3) continue;

            if (bounds.Count > 1)
            {
                var holes = bounds.Where(b => b != outerBound)
                    .Select(LoopPoints).Where(h => h != null && h.Count >= 3).ToList();
                // A face whose holes can't be meshed is drawn from its outer boundary only. This
                // is logged, but it is not counted in SkippedItems.
                if (holes.Count > 0 && AppendPolygonWithHoles(mesh, outer, holes, ctx)) continue;
                ctx.Skip("Face with holes (outer boundary only)");
            }

            // Each face appends its own vertices without welding, so neighbouring faces share no
            // vertices until a later weld.
            int start = mesh.Vertices.Count;
            foreach (var p in outer) mesh.Vertices.Add(p.X, p.Y, p.Z);
            var idx = new List<int>(outer.Count);
            for (int i = 0; i < outer.Count; i++) idx.Add(start + i);
            AddPolygonFaces(mesh, idx, outer);
        }
    }

    /// <summary>Points of a poly-loop bound; null for other bound kinds.</summary>
    private static List<Point3d> LoopPoints(IIfcFaceBound bound)
    {
        if (bound?.Bound is not IIfcPolyLoop loop) return null;
        var pts = new List<Point3d>(loop.Polygon.Count);
        foreach (var p in loop.Polygon)
            pts.Add(PlacementConverter.PointOf(p));
        return pts;
    }

    /// <summary>Triangulates a polygon into mesh faces; a fan when triangulation fails.</summary>
    private static void AddPolygonFaces(Mesh mesh, IReadOnlyList<int> idx, IReadOnlyList<Point3d> pts)
    {
        var triangles = PolygonTriangulator.Triangulate(pts);
        if (triangles != null)
        {
            foreach (var (a, b, c) in triangles)
                mesh.Faces.AddFace(idx[a], idx[b], idx[c]);
            return;
        }
        // The fan fallback is exact only for convex polygons.
        for (int i = 1; i < idx.Count - 1; i++)
            mesh.Faces.AddFace(idx[0], idx[i], idx[i + 1]);
    }

    /// <summary>Meshes a planar polygon with holes through a planar brep; false when the brep doesn't keep every loop.</summary>
    private static bool AppendPolygonWithHoles(Mesh mesh, List<Point3d> outer, List<List<Point3d>> holes, ConversionContext ctx)
    {
        var curves = new List<Curve>(holes.Count + 1) { ClosedPolylineOf(outer) };
        foreach (var hole in holes)
            curves.Add(ClosedPolylineOf(hole));

        var planar = Brep.CreatePlanarBreps(curves, ctx.JoinTol);
        // The loop count must equal holes + 1, which ensures no hole was lost or merged while
        // building the planar brep.
        if (planar == null || planar.Length != 1 || planar[0].Loops.Count != holes.Count + 1) return false;

        var meshes = Mesh.CreateFromBrep(planar[0], new MeshingParameters { SimplePlanes = true });
        if (meshes == null || meshes.Length == 0) return false;
        foreach (var m in meshes) mesh.Append(m);
        return true;
    }

    private static PolylineCurve ClosedPolylineOf(List<Point3d> pts)
    {
        var closed = new List<Point3d>(pts.Count + 1);
        closed.AddRange(pts);
        closed.Add(pts[0]);
        return new PolylineCurve(closed);
    }

    private static Mesh MeshFromFaceSet(IIfcConnectedFaceSet cfs, ConversionContext ctx)
    {
        var mesh = new Mesh();
        AppendFaceSet(mesh, cfs, ctx);
        if (mesh.Faces.Count == 0) return null;
        FinishMesh(mesh);
        return mesh;
    }

    private static Mesh MeshFromPolygonalFaceSet(IIfcPolygonalFaceSet pf, ConversionContext ctx)
    {
        var mesh = new Mesh();
        var pts = PointsOf(pf.Coordinates);
        int[] pn = pf.PnIndex != null && pf.PnIndex.Count > 0
            ? pf.PnIndex.Select(v => (int)(long)v.Value).ToArray()
            : null;
        // All coordinates are added in list order, so mapped indices address vertices directly.
        // Compact in FinishMesh then drops the unreferenced ones.
        foreach (var p in pts) mesh.Vertices.Add(p.X, p.Y, p.Z);

        foreach (var face in pf.Faces)
        {
            var idx = face.CoordIndex.Select(v => MapIndex(v, pn)).ToList();
            if (idx.Count < 3) continue;
            var loop = idx.Select(i => pts[i]).ToList();

            if (face is IIfcIndexedPolygonalFaceWithVoids withVoids && withVoids.InnerCoordIndices.Count > 0)
            {
                var holes = withVoids.InnerCoordIndices
                    .Select(inner => inner.Select(v => pts[MapIndex(v, pn)]).ToList())
                    .Where(h => h.Count >= 3).ToList();
                if (holes.Count > 0 && AppendPolygonWithHoles(mesh, loop, holes, ctx)) continue;
                ctx.Skip("Face with holes (outer boundary only)");
            }
            AddPolygonFaces(mesh, idx, loop);
        }
        FinishMesh(mesh);
        return mesh;
    }

    private static Mesh MeshFromTriangulatedFaceSet(IIfcTriangulatedFaceSet tf)
    {
        var mesh = new Mesh();
        var pts = PointsOf(tf.Coordinates);
        int[] pn = tf.PnIndex != null && tf.PnIndex.Count > 0
            ? tf.PnIndex.Select(v => (int)(long)v.Value).ToArray()
            : null;
        foreach (var p in pts) mesh.Vertices.Add(p.X, p.Y, p.Z);

        foreach (var tri in tf.CoordIndex)
        {
            var idx = tri.Select(v => MapIndex(v, pn)).ToList();
            // Only the first three indices of each entry are used.
            if (idx.Count >= 3) mesh.Faces.AddFace(idx[0], idx[1], idx[2]);
        }
        FinishMesh(mesh);
        return mesh;
    }

    private static List<Point3d> PointsOf(IIfcCartesianPointList3D list)
    {
        var pts = new List<Point3d>();
        foreach (var c in list.CoordList)
            pts.Add(new Point3d((double)c[0], (double)c[1], c.Count > 2 ? (double)c[2] : 0));
        return pts;
    }

    /// <summary>1-based coordinate index (through PnIndex when present) → 0-based vertex index.</summary>
    private static int MapIndex(IfcPositiveInteger v, int[] pn)
    {
        int i = (int)(long)v.Value;
        // With PnIndex present, the 1-based index is looked up through it. For example, CoordIndex
        // 2 with PnIndex [5, 7] gives 7 and then vertex 6. An index outside PnIndex's range is
        // used directly.
        if (pn != null && i >= 1 && i <= pn.Length) i = pn[i - 1];
        return i - 1;
    }

    private static void FinishMesh(Mesh mesh)
    {
        mesh.Normals.ComputeNormals();
        mesh.Compact();
    }

    // ------------------------------------------------------------------
    // Boolean results
    // ------------------------------------------------------------------

    /// <summary>
    /// Boolean result over converted operands. A half space second operand of a difference
    /// clips the first operand's breps; other half space operators and failed second operands
    /// or operations keep the first operand and mark the result partial.
    /// </summary>
    private static List<Brep> ConvertBooleanResult(IIfcBooleanResult br, ConversionContext ctx, ref bool partial)
    {
        // partial is passed down by reference, so a degradation anywhere in a nested chain of
        // results reaches the top-level item.
        var first = ConvertOperand(br.FirstOperand, ctx, ref partial);
        if (first == null || first.Count == 0) return null;

        switch (br.SecondOperand)
        {
            // Only a half space used in a difference is clipped; each first-operand brep is
            // clipped on its own.
            case IIfcHalfSpaceSolid hs when br.Operator == IfcBooleanOperator.DIFFERENCE:
                var clipped = new List<Brep>();
                foreach (var b in first)
                {
                    var cut = ClipWithHalfSpace(b, hs, ctx);
                    // A failed clip keeps that brep unclipped and marks the result partial, so the
                    // item is still shown.
                    if (cut == null) { ctx.Skip("Boolean clip failed (pre-clip shape kept)"); partial = true; clipped.Add(b); }
                    else clipped.AddRange(cut);
                }
                return clipped;
            // Union or intersection with a half space is not built; the first operand is returned
            // unchanged.
            case IIfcHalfSpaceSolid _:
                ctx.Skip($"Unsupported Boolean operator (HalfSpace): {br.Operator}");
                partial = true;
                return first;
        }

        // second operand that can't be converted: first operand kept as-is
        bool sub = false;
        var second = ConvertOperand(br.SecondOperand, ctx, ref sub);
        if (second == null || second.Count == 0)
        {
            ctx.Skip("Boolean operand conversion failed (first operand kept)");
            partial = true;
            return first;
        }

        Brep[] result;
        switch (br.Operator)
        {
            case IfcBooleanOperator.DIFFERENCE: result = Brep.CreateBooleanDifference(first, second, ctx.Tol); break;
            case IfcBooleanOperator.UNION:      result = Brep.CreateBooleanUnion(first.Concat(second), ctx.Tol); break;
            case IfcBooleanOperator.INTERSECTION: result = Brep.CreateBooleanIntersection(first, second, ctx.Tol); break;
            default: result = null; break;
        }
        // One null or invalid piece rejects the whole result, and the first operand is kept
        // instead.
        if (result == null || result.Length == 0 || result.Any(b => b == null || !b.IsValid))
        {
            ctx.Skip("Boolean operation failed (pre-operation shape kept)");
            partial = true;
            return first;
        }
        if (sub) partial = true;
        return result.ToList();
    }

    private static List<Brep> ConvertOperand(object operand, ConversionContext ctx, ref bool partial)
    {
        switch (operand)
        {
            case IIfcBooleanResult br:
                return ConvertBooleanResult(br, ctx, ref partial);
            case IIfcExtrudedAreaSolid extruded:
            {
                var (ext, why) = ExtrudedSolidToBrep(extruded, ctx);
                if (ext == null) { ctx.Skip(why); return null; }
                return new List<Brep> { ext };
            }
            case IIfcFacetedBrep fbrep:
            {
                var b = FacetedBrepToBrep(fbrep.Outer, ctx);
                if (b == null)
                {
                    // fall back to a brep made from the face set's mesh
                    var mesh = MeshFromFaceSet(fbrep.Outer, ctx);
                    // The operand still needs a brep, so the mesh is converted. A null mesh or a
                    // failed conversion makes the operand unconvertible.
                    b = mesh != null ? Outward(Brep.CreateFromMesh(mesh, true)) : null;
                }
                if (b == null) { ctx.Skip("Boolean operand conversion failed: IfcFacetedBrep"); return null; }
                return new List<Brep> { b };
            }
            default:
                // The name is empty when the operand is not a persisted entity.
                ctx.Skip($"Unsupported Boolean operand: {(operand as IPersistEntity)?.ExpressType.ExpressName}");
                return null;
        }
    }

    // ------------------------------------------------------------------
    // IfcHalfSpaceSolid clipping
    // ------------------------------------------------------------------

    /// <summary>
    /// Subtracts a half space from a brep: the half space is a box on the material side of
    /// its plane, sized well beyond the target (for polygonal bounded half spaces, limited to
    /// the boundary extruded through it). null = can't clip: caller keeps the pre-clip shape.
    /// </summary>
    private static Brep[] ClipWithHalfSpace(Brep target, IIfcHalfSpaceSolid hs, ConversionContext ctx)
    {
        if (hs.BaseSurface is not IIfcPlane plane)
        {
            ctx.Skip($"Unsupported HalfSpace surface: {hs.BaseSurface.ExpressType.ExpressName}");
            return null;
        }

        var pl = Plane.WorldXY;
        pl.Transform(PlacementConverter.ToTransform(plane.Position));

        // the cutter box is centred on the target's projection onto the plane and twice
        // the target's diagonal wide; the agreement flag picks its side of the plane
        var tBox = target.GetBoundingBox(false);
        // The cutter must overhang the target on every side. For example, a target diagonal of 5
        // gives m = 10 + JoinTol, so the box is about 20 wide in X and Y and 10 deep. The
        // tolerance term keeps m positive when the target box is a point.
        double m = tBox.Diagonal.Length * 2 + ctx.JoinTol;
        if (m <= 0) return null;
        // The box is centred on the target's projection onto the plane, so it covers the target
        // however far the plane's own origin is from it.
        var origin = pl.ClosestPoint(tBox.Center);
        var cuttingPlane = new Plane(origin, pl.XAxis, pl.YAxis);
        // The agreement flag picks which side of the plane the cutter box occupies. When it is
        // true the box spans local Z from -m to 0, otherwise from 0 to m, measured along the
        // placed plane's normal.
        var depth = (bool)hs.AgreementFlag.Value ? new Interval(-m, 0) : new Interval(0, m);
        var cutter = new Box(cuttingPlane, new Interval(-m, m), new Interval(-m, m), depth).ToBrep();
        if (cutter == null) return null;

        if (hs is IIfcPolygonalBoundedHalfSpace poly)
        {
            var pos = PlacementConverter.ToTransform(poly.Position);
            var boundary = CurveConverter.FromIfc(poly.PolygonalBoundary, true, ctx);
            if (boundary == null)
            {
                ctx.Skip($"Unsupported HalfSpace boundary curve: {poly.PolygonalBoundary.ExpressType.ExpressName}");
                return null;
            }
            boundary.Transform(pos);
            var extrusionDir = Vector3d.ZAxis;
            extrusionDir.Transform(pos);
            extrusionDir.Unitize();

            var lifted = boundary.DuplicateCurve();
            // The boundary is shifted back m along its extrusion axis and swept 2m forward. The
            // prism then spans ±m around the boundary plane, which is as deep as the cutter box.
            lifted.Translate(-m * extrusionDir);
            var prism = Outward(Surface.CreateExtrusion(lifted, 2 * m * extrusionDir)?.ToBrep().CapPlanarHoles(ctx.Tol));
            if (prism == null) return null;

            // Intersecting the prism with the cutter removes only the part of the half space that
            // lies inside the polygonal boundary.
            var inRange = Brep.CreateBooleanIntersection(new[] { prism }, new[] { cutter }, ctx.Tol);
            if (inRange == null || inRange.Length == 0) return null;
            return ValidOrNull(Brep.CreateBooleanDifference(new[] { target }, inRange, ctx.Tol));
        }

        return ValidOrNull(Brep.CreateBooleanDifference(new[] { target }, new[] { cutter }, ctx.Tol));
    }

    private static Brep[] ValidOrNull(Brep[] breps)
    {
        if (breps == null || breps.Length == 0) return null;
        foreach (var b in breps) { if (b == null || !b.IsValid) return null; }
        return breps;
    }
}
