/*
 * Geometry and texture for bullet holes. Frame orients and sizes a mark from a hit and a seed, and
 * Intersects picks the mesh triangles the mark should cover. Height gives a raised ring for
 * relief, and Sample paints a dark hole with a brighter rim, radial streaks and a soft irregular
 * edge. Exit wounds are larger throughout.
 */
using System;
using System.Numerics;

namespace Crimson.Core;

internal static class BulletMark
{
    internal const int TextureSize = 128;
    internal const int MaxMarks = 192;
    internal const int PerActor = 24;
    internal const int MaxTriangles = 512;

    internal static MarkFrame Frame(Vector3 center, Vector3 normal, int seed, bool exit)
    {
        normal = Vector3.Normalize(normal);
        var reference = MathF.Abs(normal.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
        var tangent = Vector3.Normalize(Vector3.Cross(reference, normal));
        var bitangent = Vector3.Cross(normal, tangent);
        var angle = (seed & 0xffff) * 0.0000958738f;
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        // The radius spans 0.016 to 0.02 and is widened by 1.35 for exit wounds, so it is at most
        // 0.027.
        var radius = (0.016f + ((uint)seed % 101u) * 0.00004f) * (exit ? 1.35f : 1f);
        return new MarkFrame(center, normal, tangent * cos + bitangent * sin, bitangent * cos - tangent * sin, radius);
    }

    internal static bool Intersects(FaceTriangle triangle, MarkFrame frame)
    {
        var a = frame.Local(triangle.A);
        var b = frame.Local(triangle.B);
        var c = frame.Local(triangle.C);
        var cross = Vector3.Cross(b - a, c - a);
        // Rejects degenerate triangles, and triangles whose face normal is more than about 72.5°
        // from the mark normal on either side (|cos| < 0.3).
        if (cross.LengthSquared() < 1e-14f || MathF.Abs(cross.Z) < cross.Length() * 0.3f) return false;
        var radius = frame.Radius;
        var depth = radius * 0.3f;
        // Tests overlap with a box in frame space that spans ±Radius across the surface and
        // ±0.3·Radius along the normal. For example, a 0.02 mark gives ±0.006 along the normal.
        return MathF.Min(a.X, MathF.Min(b.X, c.X)) <= radius && MathF.Max(a.X, MathF.Max(b.X, c.X)) >= -radius
            && MathF.Min(a.Y, MathF.Min(b.Y, c.Y)) <= radius && MathF.Max(a.Y, MathF.Max(b.Y, c.Y)) >= -radius
            && MathF.Min(a.Z, MathF.Min(b.Z, c.Z)) <= depth && MathF.Max(a.Z, MathF.Max(b.Z, c.Z)) >= -depth;
    }

    internal static float Height(Vector2 uv, bool exit)
    {
        var x = (uv.X - 0.5f) * 2f;
        var y = (uv.Y - 0.5f) * 2f;
        var angle = MathF.Atan2(y, x);
        var distance = MathF.Sqrt(x * x + y * y);
        // The ring's nominal radius is 0.28 for an entry wound and 0.37 for an exit, wobbling with
        // angle. Height peaks at 0.0012 on the ring and falls to 0 within 0.11 on either side; a
        // point 0.055 off the ring gets 0.0006.
        var radius = (exit ? 0.28f : 0.21f) * (1f + 0.13f * MathF.Sin(angle * 7f))
            + (exit ? 0.09f : 0.07f) * (1f + 0.12f * MathF.Sin(angle * 5f + 0.8f));
        var rim = Math.Clamp(1f - MathF.Abs(distance - radius) / 0.11f, 0f, 1f);
        rim = rim * rim * (3f - 2f * rim);
        return 0.0012f * rim;
    }

    internal static MarkPixel Sample(float u, float v, int variant, BloodKind kind, bool exit)
    {
        var sx = (u - 0.5f) * 2f;
        var sy = (v - 0.5f) * 2f;
        var distance = MathF.Sqrt(sx * sx + sy * sy);
        var angle = MathF.Atan2(sy, sx);
        var outer = MathF.Min(0.72f * StainShape.Radius(angle, variant * 7919 + 31), 0.93f);
        var mask = Math.Clamp((outer - distance) / 0.12f, 0f, 1f);
        // The dark hole uses only the first ring term, so its edge sits inside the Height ring.
        // The rim brightens over the next 0.12 outward.
        var radius = (exit ? 0.28f : 0.21f) * (1f + 0.13f * MathF.Sin(angle * 7f + variant));
        var rim = Math.Clamp((distance - radius) / 0.12f, 0f, 1f);
        var rgb = BloodPalette.Color(kind);
        var grain = BloodAppearance.Grain(u * 91f + variant * 17, v * 83f - variant * 3) * 0.30f + 0.70f;
        // Eleven narrow angular spikes, which strengthen over the 0.4 beyond the hole.
        var streaks = MathF.Pow(MathF.Max(0f, MathF.Sin(angle * 11f + variant * 0.71f)), 10f)
            * Math.Clamp((distance - radius) / 0.40f, 0f, 1f);
        var brightness = (0.22f + 0.58f * rim + 0.10f * streaks) * grain;
        return new MarkPixel(rgb.X * brightness, rgb.Y * brightness, rgb.Z * brightness,
            mask * (distance < radius + 0.12f ? 1f : 0.78f));
    }
}
