/*
 * Builds procedural bruise decals. Frame turns a hit point, normal and seed into an oriented
 * square frame with a random spin and size. MarkFrame maps surface points into that frame as 0–1
 * UV, and Sample turns a UV and a variant into a bruise colour and alpha with an irregular soft
 * edge.
 */
using System;
using System.Numerics;

namespace Crimson.Core;

internal static class BruiseMark
{
    /// <summary>
    /// The reference axis switches to X when the normal is near vertical, so the cross product
    /// never vanishes. The low 16 seed bits spread the spin over a full turn, and the radius falls
    /// between 0.036 and 0.048.
    /// </summary>
    internal static MarkFrame Frame(Vector3 center, Vector3 normal, int seed)
    {
        normal = Vector3.Normalize(normal);
        var reference = MathF.Abs(normal.Y) < 0.9f ? Vector3.UnitY : Vector3.UnitX;
        var tangent = Vector3.Normalize(Vector3.Cross(reference, normal));
        var bitangent = Vector3.Cross(normal, tangent);
        var angle = (seed & 0xffff) * 0.0000958738f;
        var cos = MathF.Cos(angle);
        var sin = MathF.Sin(angle);
        var radius = 0.036f + ((uint)(seed >> 8) % 101u) * 0.00012f;
        return new MarkFrame(center, normal, tangent * cos + bitangent * sin, bitangent * cos - tangent * sin, radius);
    }

    internal static MarkPixel Sample(float u, float v, int variant)
    {
        var x = (u - 0.5f) * 2f;
        var y = (v - 0.5f) * 2f;
        var distance = MathF.Sqrt(x * x + y * y);
        var angle = MathF.Atan2(y, x);
        var boundary = 0.92f * StainShape.Radius(angle, variant * 6151 + 97);
        var rim = distance / boundary;
        // The edges are given in reverse, so the mask is full up to 72% of the boundary and fades
        // to zero at the boundary itself. For example, rim 0.86 gives 0.35.
        var mask = SmoothStep(1.0f, 0.72f, rim) * 0.7f;
        if (mask <= 0f) return default;

        var grain = BloodAppearance.Grain(u * 29f + variant * 13, v * 29f - variant * 7);
        var core = 1f - SmoothStep(0.12f, 0.9f, rim);
        // The low two bits of variant pick one of four tint pairs, one colour for the rim and one
        // for the centre.
        var shadow = (variant & 3) switch { 1 => new Vector3(0.44f, 0.13f, 0.25f), 2 => new Vector3(0.37f, 0.1f, 0.22f), 3 => new Vector3(0.42f, 0.12f, 0.21f), _ => new Vector3(0.4f, 0.12f, 0.23f) };
        var bruise = (variant & 3) switch { 1 => new Vector3(0.29f, 0.08f, 0.28f), 2 => new Vector3(0.25f, 0.07f, 0.24f), 3 => new Vector3(0.28f, 0.08f, 0.26f), _ => new Vector3(0.27f, 0.07f, 0.25f) };
        var colour = Vector3.Lerp(shadow, bruise, core * 0.7f + 0.12f * grain);
        var relief = 0.7f + 0.48f * grain + 0.12f * MathF.Sin(x * 19f + variant) * MathF.Sin(y * 23f - variant * 0.7f);
        var displayProfile = 0.92f + 0.08f * MathF.Sin(x * 8f + variant * 1.7f) * MathF.Sin(y * 11f - variant);
        return new MarkPixel(colour.X * relief * displayProfile, colour.Y * relief * displayProfile, colour.Z * relief * displayProfile, mask * (0.82f + 0.18f * grain));
    }

    private static float SmoothStep(float a, float b, float x)
    {
        var t = Math.Clamp((x - a) / (b - a), 0f, 1f);
        return t * t * (3 - 2 * t);
    }
}
internal readonly record struct MarkPixel(float Red, float Green, float Blue, float Alpha);
internal readonly record struct MarkFrame(Vector3 Center, Vector3 Normal, Vector3 U, Vector3 V, float Radius)
{
    internal Vector3 Local(Vector3 point)
    {
        var delta = point - Center;
        return new Vector3(Vector3.Dot(delta, U), Vector3.Dot(delta, V), Vector3.Dot(delta, Normal));
    }

    /// <summary>
    /// Drops the height along the normal. The centre maps to (0.5, 0.5), and a point one Radius
    /// along U maps to u = 1.
    /// </summary>
    internal Vector2 UV(Vector3 point)
    {
        var local = Local(point);
        return new Vector2(0.5f + local.X / (Radius * 2f), 0.5f + local.Y / (Radius * 2f));
    }
}
