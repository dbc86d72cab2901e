/*
 * Finds where a ray of a given length first meets a list of triangles, using the Möller–Trumbore
 * test. It reports the hit point, a normal facing back against the ray and the triangle's position
 * in the list.
 */
using System;
using System.Numerics;

namespace Crimson.Core
{
    internal readonly record struct FaceTriangle(Vector3 A, Vector3 B, Vector3 C);

    internal static class FaceSurface
    {
        internal static bool Raycast(System.Collections.Generic.IReadOnlyList<FaceTriangle> triangles, Vector3 origin,
            Vector3 direction, float length, out Vector3 point, out Vector3 normal, out int hitIndex)
        {
            // Outputs are reset first, so a false return leaves point and normal zero and hitIndex
            // -1.
            normal = point = default; hitIndex = -1;
            if (!Finite(origin) || !Finite(direction) || !float.IsFinite(length) || length <= 0 ||
                direction.LengthSquared() < 1e-12f)
                return false;
            direction = Vector3.Normalize(direction);
            var bestDistance = length;
            var index = -1;
            foreach (var triangle in triangles)
            {
                index++;
                var edgeOne = triangle.B - triangle.A;
                var edgeTwo = triangle.C - triangle.A;
                var p = Vector3.Cross(direction, edgeTwo);
                var determinant = Vector3.Dot(edgeOne, p);
                if (Math.Abs(determinant) < 1e-10f || !float.IsFinite(determinant)) continue;
                var inverse = 1 / determinant;
                var offset = origin - triangle.A;
                var u = Vector3.Dot(offset, p) * inverse;
                // The small margins past 0 and 1 stop a ray through an edge shared by two
                // neighbouring triangles from slipping between them.
                if (u < -1e-5f || u > 1.00001f) continue;
                var q = Vector3.Cross(offset, edgeOne);
                var v = Vector3.Dot(direction, q) * inverse;
                if (v < -1e-5f || u + v > 1.00001f) continue;
                var distance = Vector3.Dot(edgeTwo, q) * inverse;
                // Keeping only hits no farther than the best so far leaves the nearest one; on an
                // exact tie the later triangle wins.
                if (!float.IsFinite(distance) || distance < 0 || distance > bestDistance) continue;
                bestDistance = distance;
                normal = Vector3.Normalize(Vector3.Cross(edgeOne, edgeTwo));
                // Flipped to oppose the ray, so the normal does not depend on the triangle's
                // winding.
                if (Vector3.Dot(normal, direction) > 0) normal = -normal;
                point = origin + direction * distance;
                hitIndex = index;
            }
            return hitIndex >= 0;
        }

        internal static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
    }
}
