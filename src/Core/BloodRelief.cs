using System;
using System.Numerics;

namespace Crimson.Core
{
    internal static class BloodRelief
    {
        internal const int ProjectionCells = 24, Subdivisions = 4, Cells = 96, Side = 97;
        internal const int VertexCount = Side * Side;
        internal const float MaximumHeight = .006f;

        internal static float Height(float density, float wet)
        {
            if (!float.IsFinite(density) || !float.IsFinite(wet) || density <= 0f) return 0f;
            var coverage = 1f - MathF.Exp(-Math.Clamp(density, 0f, 8f) * .45f);
            return coverage * (.00035f + .00565f * Math.Clamp(wet, 0f, 1f));
        }

        internal static float Sample(float u, float v, Func<int, int, float> texel)
        {
            var x = u * 256f - .5f; var y = v * 256f - .5f;
            int x0 = (int)System.MathF.Floor(x), y0 = (int)System.MathF.Floor(y);
            var tx = x - x0; var ty = y - y0;
            var a = texel(x0, y0) * (1 - tx) + texel(x0 + 1, y0) * tx;
            var b = texel(x0, y0 + 1) * (1 - tx) + texel(x0 + 1, y0 + 1) * tx;
            return a * (1 - ty) + b * ty;
        }

        internal static Vector3 Project(System.ReadOnlySpan<Vector3> coarse, int x, int y)
        {
            var cx = Math.Min(x / Subdivisions, ProjectionCells - 1); var cy = Math.Min(y / Subdivisions, ProjectionCells - 1);
            var tx = (x - cx * Subdivisions) / (float)Subdivisions; var ty = (y - cy * Subdivisions) / (float)Subdivisions;
            var side = ProjectionCells + 1;
            var a = cy * side + cx; var b = a + 1; var c = a + side; var d = c + 1;
            return tx + ty <= 1f ? coarse[a] * (1f - tx - ty) + coarse[b] * tx + coarse[c] * ty
                : coarse[b] * (1f - ty) + coarse[c] * (1f - tx) + coarse[d] * (tx + ty - 1f);
        }

        internal static void Triangles(System.ReadOnlySpan<float> density, System.ReadOnlySpan<bool> projectedTriangles, System.Collections.Generic.List<int> result)
        {
            result.Clear();
            for (var y = 0; y < Cells; y++)
                for (var x = 0; x < Cells; x++)
                {
                    if (!Covered(density, x, y)) continue;
                    var coarse = (y / Subdivisions * ProjectionCells + x / Subdivisions) * 2;
                    var local = x % 4 + y % 4;
                    var i = y * Side + x; var right = i + 1; var up = i + Side; var upRight = up + 1;
                    if (projectedTriangles.IsEmpty || projectedTriangles[coarse + (local < 4 ? 0 : 1)])
                    {
                        result.Add(i); result.Add(right); result.Add(up);
                    }
                    if (!projectedTriangles.IsEmpty && !projectedTriangles[coarse + (local < 3 ? 0 : 1)]) continue;
                    result.Add(right); result.Add(upRight); result.Add(up);
                }
        }

        static bool Covered(System.ReadOnlySpan<float> density, int x, int y)
        {
            var minTexel = Math.Max(0, (int)MathF.Floor(x * 256 / (float)Cells - .5f));
            var maxTexel = Math.Min(255, (int)MathF.Ceiling((x + 1) * 256 / (float)Cells - .5f));
            var minY = Math.Max(0, (int)MathF.Floor(y * 256 / (float)Cells - .5f));
            var maxY = Math.Min(255, (int)MathF.Ceiling((y + 1) * 256 / (float)Cells - .5f));
            for (var yy = minY; yy <= maxY; yy++)
                for (var xx = minTexel; xx <= maxTexel; xx++)
                    if (density[yy * 256 + xx] > 0f) return true;
            return false;
        }
    }
}
