using System;
using System.Collections.Generic;
using Rhino.Geometry;

namespace RhinoIfcLoader.Geometry;

// Triangulation of boundary rings by ear clipping in the ring's best-fit plane (Newell
// normal). Consecutive near-duplicate vertices are merged, so the result can use fewer
// vertices than the input. Convex rings are fanned directly. Returns
// (origIndexA, origIndexB, origIndexC) per triangle; null if the ring is degenerate or
// unclippable.
internal static class PolygonTriangulator
{
    public static List<(int, int, int)> Triangulate(IReadOnlyList<Point3d> pts)
    {
        int n = pts.Count;
        if (n < 3) return null;
        // A triangle is returned as is, without the degeneracy checks below.
        if (n == 3) return new List<(int, int, int)> { (0, 1, 2) };

        Vector3d normal = NewellNormal(pts);
        if (!normal.Unitize()) return null;
        // The helper axis must not be near-parallel to the normal, so Z is swapped for X once the
        // normal is within about 26° of Z.
        Vector3d e1 = Math.Abs(normal.Z) < 0.9 ? Vector3d.CrossProduct(Vector3d.ZAxis, normal)
                                               : Vector3d.CrossProduct(Vector3d.XAxis, normal);
        e1.Unitize();
        Vector3d e2 = Vector3d.CrossProduct(normal, e1);

        var xs = new List<double>(n);
        var ys = new List<double>(n);
        var orig = new List<int>(n);
        Point3d origin0 = pts[0];
        for (int i = 0; i < n; i++)
        {
            Vector3d v = pts[i] - origin0;
            double x = v * e1, y = v * e2;
            // merge consecutive near-duplicates so the ring has no zero-length edges
            int m = xs.Count;
            if (m > 0 && Math.Abs(x - xs[m - 1]) < 1e-9 && Math.Abs(y - ys[m - 1]) < 1e-9) continue;
            xs.Add(x); ys.Add(y); orig.Add(i);
        }
        int count = xs.Count;
        // Drops an explicit closing vertex that repeats the first, so closed and open rings give
        // the same result.
        if (count > 1 && Math.Abs(xs[count - 1] - xs[0]) < 1e-9 && Math.Abs(ys[count - 1] - ys[0]) < 1e-9)
        {
            xs.RemoveAt(count - 1); ys.RemoveAt(count - 1); orig.RemoveAt(count - 1); count--;
        }
        if (count < 3) return null;

        // bbox-relative tolerance: scale-invariant across mm/m/ft models
        double minX = xs[0], maxX = xs[0], minY = ys[0], maxY = ys[0];
        for (int i = 1; i < count; i++)
        {
            if (xs[i] < minX) minX = xs[i]; else if (xs[i] > maxX) maxX = xs[i];
            if (ys[i] < minY) minY = ys[i]; else if (ys[i] > maxY) maxY = ys[i];
        }
        double dx = maxX - minX, dy = maxY - minY;
        // E.g. a 10 × 10 bbox gives eps = 2e-10, which stays proportionate in mm or ft models.
        double eps = (dx * dx + dy * dy) * 1e-12;   // ~1e-6 of bbox extent (squared: cross products are area-like)
        // Zero extent means every merged vertex coincides.
        if (eps <= 0) return null;

        // Shoelace ~0 = ring with no area in its own plane: it cannot make a face at all.
        double cross2(int a, int b, int c) => (xs[b] - xs[a]) * (ys[c] - ys[a]) - (ys[b] - ys[a]) * (xs[c] - xs[a]);
        double shoelace = 0;
        for (int i = 0; i < count; i++)
        {
            int j = (i + 1) % count;
            shoelace += xs[i] * ys[j] - xs[j] * ys[i];
        }
        if (Math.Abs(shoelace) < eps) return null;   // collinear ring: nothing to cap

        if (shoelace < 0)
            for (int i = 0; i < count; i++) ys[i] = -ys[i];   // reflect Y to make it CCW

        // Convex ring: CCW cross products never go negative beyond eps, so the whole ring
        // is a fan rooted at its first vertex.
        bool convex = true;
        for (int i = 0; i < count && convex; i++)
            if (cross2(i, (i + 1) % count, (i + 2) % count) < -eps) convex = false;
        var result = new List<(int, int, int)>(count - 2);
        if (convex)
        {
            // A convex ring of n vertices fans into n - 2 triangles from orig[0], less the flat ones
            // at a collinear corner beside it.
            for (int i = 1; i < count - 1; i++) if (cross2(0, i, i + 1) > eps) result.Add((orig[0], orig[i], orig[i + 1]));
            return result;
        }

        int[] next = new int[count], prev = new int[count];
        for (int i = 0; i < count; i++)
        {
            next[i] = (i + 1) % count;
            prev[i] = (i + count - 1) % count;
        }

        bool PointInTri(int a, int b, int c, int point)
        {
            // boundary counts as inside: a reflex vertex sitting ON a candidate ear's edge (or
            // exactly on its corner) must block that ear, or we emit a zero-area triangle even
            // on a non-degenerate ring.
            return cross2(a, b, point) >= -eps && cross2(b, c, point) >= -eps && cross2(c, a, point) >= -eps;
        }

        int remain = count, i0 = 0, steps = 0;
        while (remain > 3)
        {
            int pIdx = prev[i0], nIdx = next[i0];
            double cross = cross2(pIdx, i0, nIdx);
            bool isEar = false, emit = false;
            if (cross > eps)
            {
                // strictly convex corner: an ear unless a reflex vertex lies inside it
                isEar = emit = true;
                int q = next[nIdx];
                while (q != pIdx)
                {
                    // Only reflex or flat vertices can lie inside a convex corner's triangle, so
                    // convex ones are skipped in the check.
                    if (cross2(prev[q], q, next[q]) < eps && PointInTri(pIdx, i0, nIdx, q)) { isEar = emit = false; break; }
                    q = next[q];
                }
            }
            else if (cross > -eps)
            {
                // collinear or ~zero-area corner: drop the vertex without a triangle so the ring
                // keeps shrinking
                isEar = true;
            }
            if (isEar)
            {
                if (emit) result.Add((orig[pIdx], orig[i0], orig[nIdx]));
                next[pIdx] = nIdx;
                prev[nIdx] = pIdx;
                remain--;
                i0 = nIdx;
                // Clipping an ear resets the counter, since the ring changed and earlier rejected
                // corners may now be ears.
                steps = 0;
                continue;
            }
            i0 = nIdx;
            // No ear after a full rotation: the ring cannot be clipped.
            if (++steps > remain) return null;
        }

        // last triangle
        int a0 = i0, b0 = next[a0], c0 = next[b0];
        result.Add((orig[a0], orig[b0], orig[c0]));
        return result;
    }

    private static Vector3d NewellNormal(IReadOnlyList<Point3d> pts)
    {
        Vector3d n = Vector3d.Zero;
        int c = pts.Count;
        for (int i = 0; i < c; i++)
        {
            Point3d a = pts[i], b = pts[(i + 1) % c];
            // Each component sums edge-projected areas, so the result is twice the area-weighted
            // normal and stays usable for non-planar rings.
            n.X += (a.Y - b.Y) * (a.Z + b.Z);
            n.Y += (a.Z - b.Z) * (a.X + b.X);
            n.Z += (a.X - b.X) * (a.Y + b.Y);
        }
        return n;
    }
}
