/*
 * Builds a unit sphere mesh once from a twelve-point icosahedron, splitting each of its twenty
 * faces into four, and shares the result through the static arrays. Transform then reshapes that
 * sphere into an ellipsoid drop stretched along its velocity. It writes one vertex and one normal
 * into the caller's spans for each entry of Vertices, so both spans must be at least that long.
 */
using System;
using System.Numerics;

namespace Crimson.Core
{
    internal static class DropletShape
    {
        internal static readonly Vector3[] Vertices;
        /// <summary>
        /// Three indices per triangle: 80 triangles, from one subdivision of the 20 seed faces.
        /// </summary>
        internal static readonly int[] Indices;

        static DropletShape()
        {
            var points = new System.Collections.Generic.List<Vector3>
            {
                new(-1, (1 + MathF.Sqrt(5)) / 2, 0), new(1, (1 + MathF.Sqrt(5)) / 2, 0),
                new(-1, -(1 + MathF.Sqrt(5)) / 2, 0), new(1, -(1 + MathF.Sqrt(5)) / 2, 0),
                new(0, -1, (1 + MathF.Sqrt(5)) / 2), new(0, 1, (1 + MathF.Sqrt(5)) / 2),
                new(0, -1, -(1 + MathF.Sqrt(5)) / 2), new(0, 1, -(1 + MathF.Sqrt(5)) / 2),
                new((1 + MathF.Sqrt(5)) / 2, 0, -1), new((1 + MathF.Sqrt(5)) / 2, 0, 1),
                new(-(1 + MathF.Sqrt(5)) / 2, 0, -1), new(-(1 + MathF.Sqrt(5)) / 2, 0, 1)
            };
            for (var i = 0; i < points.Count; i++) points[i] = Vector3.Normalize(points[i]);
            var seed = new[] { 0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6,
                7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };
            var edges = new System.Collections.Generic.Dictionary<(int, int), int>();
            var triangles = new System.Collections.Generic.List<int>();
            // Returns the midpoint index of edge a–b, keyed by the sorted pair so the two faces
            // sharing an edge reuse one vertex and leave no crack.
            int Midpoint(int a, int b)
            {
                var key = (Math.Min(a, b), Math.Max(a, b));
                if (edges.TryGetValue(key, out var index)) return index;
                index = points.Count; points.Add(Vector3.Normalize(points[a] + points[b])); edges.Add(key, index);
                return index;
            }
            for (var i = 0; i < seed.Length; i += 3)
            {
                var a = seed[i]; var b = seed[i + 1]; var c = seed[i + 2];
                var ab = Midpoint(a, b); var bc = Midpoint(b, c); var ca = Midpoint(c, a);
                // One corner triangle per original vertex plus a centre triangle of the three
                // midpoints, each keeping the seed face's winding.
                triangles.AddRange([a, ab, ca, b, bc, ab, c, ca, bc, ab, bc, ca]);
            }
            Vertices = points.ToArray(); Indices = triangles.ToArray();
        }

        internal static void Transform(Vector3 position, Vector3 velocity, float size, System.Span<Vector3> vertices, System.Span<Vector3> normals)
        {
            var speed = velocity.Length();
            var axis = speed > .001f ? velocity / speed : Vector3.UnitY;
            // Falls back to UnitX when the axis is near vertical, because crossing nearly parallel
            // vectors gives a near-zero side that cannot be normalized.
            var side = Vector3.Normalize(Vector3.Cross(MathF.Abs(axis.Y) < .9f ? Vector3.UnitY : Vector3.UnitX, axis));
            var forward = Vector3.Cross(side, axis);
            var width = Math.Max(.0001f, size * .35f);
            // Length grows with speed until speed reaches about 7.78. For size 1 at speed 10 it is
            // .38+.35=.73 against a width of .35, and at rest it is .38.
            var stretch = Math.Max(.0001f, size * (.38f + Math.Min(.35f, speed * .045f)));
            for (var i = 0; i < Vertices.Length; i++)
            {
                var local = Vertices[i];
                vertices[i] = position + side * (local.X * width) + axis * (local.Y * stretch) + forward * (local.Z * width);
                // Dividing by the scales gives the ellipsoid's surface normal, because its
                // gradient scales each axis by the inverse.
                normals[i] = Vector3.Normalize(side * (local.X / width) + axis * (local.Y / stretch) + forward * (local.Z / width));
            }
        }
    }
}
