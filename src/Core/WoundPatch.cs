/*
 * Cuts a wound patch out of a triangle mesh around an impact frame. Build keeps each triangle that
 * faces along the frame normal and overlaps a local box, half-width Radius and half-depth 0.4
 * Radius, and clips it to that box. It then grows outward from the hit triangle through triangles
 * that share rounded vertex positions, so clipped pieces not connected to the hit surface are
 * dropped. Each surviving piece becomes vertices carrying source indices, barycentric weights and
 * box-mapped UVs.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Crimson.Core;
internal static class WoundPatch {
    /// <summary>
    /// Weights start as unit axes per corner and are interpolated with Point, so they stay
    /// barycentric weights of the source triangle.
    /// </summary>
    private readonly record struct ClipPoint(Vector3 Point, Vector3 Weights);
    private readonly record struct PositionKey(int X, int Y, int Z);
    /// <summary>
    /// Snaps positions to a 1e-5 grid so split vertices at one spot share a key; 0.123456 becomes
    /// 12346.
    /// </summary>
    static PositionKey Key(Vector3 v) => new((int)MathF.Round(v.X * 100000f), (int)MathF.Round(v.Y * 100000f), (int)MathF.Round(v.Z * 100000f));
    internal static WoundVertex[] Build(Vector3[] vertices, int[] indices, int hitTriangle, MarkFrame frame) {
        if (hitTriangle < 0 || hitTriangle * 3 + 2 >= indices.Length)
            return Array.Empty<WoundVertex>();
        int hit = hitTriangle * 3;
        // Multiplying every normal by this sign makes the mesh's winding order irrelevant; a
        // degenerate or edge-on hit triangle gives zero and no patch.
        float hitSign = MathF.Sign(Vector3.Dot(Vector3.Cross(vertices[indices[hit + 1]] - vertices[indices[hit]], vertices[indices[hit + 2]] - vertices[indices[hit]]), frame.Normal));
        if (hitSign == 0f)
            return Array.Empty<WoundVertex>();
        Dictionary<int, List<ClipPoint>> patch = new();
        Dictionary<PositionKey, List<int>> adjacent = new();
        for (int t = 0; t < indices.Length / 3; t++) {
            int a = indices[t * 3];
            int b = indices[t * 3 + 1];
            int c = indices[t * 3 + 2];
            Vector3 outward = Vector3.Cross(vertices[b] - vertices[a], vertices[c] - vertices[a]) * hitSign;
            // Drops degenerate triangles and those more than about 75 degrees off the frame normal
            // (cosine below 0.25).
            if (outward.LengthSquared() < 1e-14f || Vector3.Dot(outward, frame.Normal) < outward.Length() * 0.25f)
                continue;
            FaceTriangle local = new(frame.Local(vertices[a]), frame.Local(vertices[b]), frame.Local(vertices[c]));
            float radius = frame.Radius;
            float depth = radius * 0.4f;
            // Bounding-box reject before the costlier clipping.
            if (MathF.Min(local.A.X, MathF.Min(local.B.X, local.C.X)) > radius || MathF.Max(local.A.X, MathF.Max(local.B.X, local.C.X)) < -radius || MathF.Min(local.A.Y, MathF.Min(local.B.Y, local.C.Y)) > radius || MathF.Max(local.A.Y, MathF.Max(local.B.Y, local.C.Y)) < -radius || MathF.Min(local.A.Z, MathF.Min(local.B.Z, local.C.Z)) > depth || MathF.Max(local.A.Z, MathF.Max(local.B.Z, local.C.Z)) < -depth)
                continue;
            List<ClipPoint> poly = new() { new ClipPoint(local.A, Vector3.UnitX), new ClipPoint(local.B, Vector3.UnitY), new ClipPoint(local.C, Vector3.UnitZ) };
            foreach (Vector3 plane in new[] { Vector3.UnitX, -Vector3.UnitX, Vector3.UnitY, -Vector3.UnitY, Vector3.UnitZ, -Vector3.UnitZ }) {
                // The four side planes sit at Radius, the two Z planes at the shallower depth.
                float limit = plane.Z == 0 ? radius : depth;
                List<ClipPoint> next = new();
                if (poly.Count == 0)
                    break;
                ClipPoint previous = poly[^1];
                float previousD = Vector3.Dot(previous.Point, plane) - limit;
                foreach (ClipPoint current in poly) {
                    float d = Vector3.Dot(current.Point, plane) - limit;
                    if (d <= 0 != previousD <= 0) {
                        // Fraction along the edge where signed distance crosses zero; previousD 2
                        // and d -1 give 2/3.
                        float v = previousD / (previousD - d);
                        next.Add(new ClipPoint(Vector3.Lerp(previous.Point, current.Point, v), Vector3.Lerp(previous.Weights, current.Weights, v)));
                    }
                    if (d <= 0)
                        next.Add(current);
                    previous = current;
                    previousD = d;
                }
                poly = next;
            }
            if (poly.Count < 3)
                continue;
            // Past 512 clipped triangles the whole mark is abandoned rather than truncated.
            if (patch.Count >= BulletMark.MaxTriangles)
                return Array.Empty<WoundVertex>();
            patch.Add(t, poly);
            foreach (int idx in new[] { a, b, c }) {
                PositionKey key = Key(vertices[idx]);
                if (!adjacent.TryGetValue(key, out List<int>? neighbors))
                    adjacent.Add(key, neighbors = new());
                neighbors.Add(t);
            }
        }
        // A culled or fully clipped hit triangle leaves nothing to grow from.
        if (!patch.ContainsKey(hitTriangle))
            return Array.Empty<WoundVertex>();
        Queue<int> queue = new();
        HashSet<int> visited = new();
        List<WoundVertex> result = new();
        queue.Enqueue(hitTriangle);
        visited.Add(hitTriangle);
        while (queue.Count > 0) {
            int t = queue.Dequeue();
            List<ClipPoint> poly = patch[t];
            int a = indices[t * 3];
            int b = indices[t * 3 + 1];
            int c = indices[t * 3 + 2];
            // Fan-splits the convex clipped polygon from poly[0], skipping near-zero-area slivers.
            for (int i = 1; i < poly.Count - 1; i++) {
                if (Vector3.Cross(poly[i].Point - poly[0].Point, poly[i + 1].Point - poly[0].Point).LengthSquared() < 1e-14f)
                    continue;
                foreach (ClipPoint point in new[] { poly[0], poly[i], poly[i + 1] })
                    result.Add(new WoundVertex(a, b, c, point.Weights, new Vector2(0.5f + point.Point.X / (2f * frame.Radius), 0.5f + point.Point.Y / (2f * frame.Radius)), hitSign));
            }
            foreach (int idx in new[] { a, b, c })
                foreach (int next in adjacent[Key(vertices[idx])])
                    if (visited.Add(next))
                        queue.Enqueue(next);
        }
        return result.ToArray();
    }
}
