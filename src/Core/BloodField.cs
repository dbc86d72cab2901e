/*
 * One 0.8 m surface tile as a 256×256 stain field, indexed y * 256 + x with x along the tile's U.
 * Stamp paints an Impact splash (outline, tendrils and specks), a round Pool or a Smear stroke,
 * only over the texels it can reach inside the tile, and records which texels took fresh blood,
 * their colour, and which borders changed. The static helpers give drying and pool growth.
 */
using System;
using System.Numerics;

namespace Crimson.Core;

/// <summary>Offset in stain radii, size relative to the stain, stretch along Angle.</summary>
internal readonly record struct Satellite(float X, float Y, float Size, float Stretch, float Angle);

internal sealed class BloodField
{
    internal const int Side = 256;
    internal const float Extent = .8f, Texel = Extent / Side;
    internal readonly float[] Density = new float[Side * Side];
    internal readonly float[] FreshAt = new float[Side * Side];
    internal readonly Vector3[] Pigment = new Vector3[Side * Side];
    internal float LastPaint;
    internal bool Dirty { get; private set; }
    /// <summary>1 column x = 0, 2 column x = 255, 4 row y = 0, 8 row y = 255.</summary>
    internal int DirtyEdges { get; private set; }

    internal void Clean() { Dirty = false; DirtyEdges = 0; }

    /// <summary>
    /// The centre is in metres from the tile origin and may lie outside the tile. Impact and Smear
    /// add density up to 8; a Pool raises texels only to its own level, so repainting a growing
    /// pool never piles density up.
    /// </summary>
    internal void Stamp(float centerX, float centerY, float major, float minor, float angle, float amount, float time,
                        int seed, BloodKind kind, BloodStampStyle style)
    {
        if (!float.IsFinite(centerX + centerY + major + minor + angle + amount + time) || major <= 0 || minor <= 0 || amount <= 0) return;
        // Split reaches 2.3 radii for Impact and 1.5 otherwise. The bounds are clamped as floats, so
        // a far-off centre cannot overflow the int casts.
        var reach = major * (style == BloodStampStyle.Impact ? 2.3f : 1.5f);
        var left = (int)Math.Clamp(MathF.Floor((centerX - reach) / Texel - .5f), 0, Side);
        var right = (int)Math.Clamp(MathF.Ceiling((centerX + reach) / Texel - .5f), -1, Side - 1);
        var bottom = (int)Math.Clamp(MathF.Floor((centerY - reach) / Texel - .5f), 0, Side);
        var top = (int)Math.Clamp(MathF.Ceiling((centerY + reach) / Texel - .5f), -1, Side - 1);
        if (left > right || bottom > top) return;
        var colour = BloodPalette.Color(kind);
        var cos = MathF.Cos(angle); var sin = MathF.Sin(angle);
        // One texel in units of the minor radius: the width of the soft edge and the least size
        // of a satellite.
        var soft = Texel / minor;
        // Pools and smears keep a calmer outline than splashes.
        var wobble = style switch { BloodStampStyle.Impact => 1f, BloodStampStyle.Pool => .3f, _ => .5f };
        // The outline is sampled at 256 angles once per stamp and read back by interpolation.
        Span<float> outline = stackalloc float[257];
        var widest = 0f;
        for (var i = 0; i < 256; i++) widest = MathF.Max(widest, outline[i] = 1 + wobble * (StainShape.Radius(i * MathF.Tau / 256, seed) - 1));
        outline[256] = outline[0];
        Satellite[] satellites = style == BloodStampStyle.Impact ? [.. ImpactDetail.Tendrils(seed), .. ImpactDetail.Specks(seed)] : [];
        Span<float> aim = stackalloc float[satellites.Length * 2];
        for (var i = 0; i < satellites.Length; i++) { aim[i * 2] = MathF.Cos(satellites[i].Angle); aim[i * 2 + 1] = MathF.Sin(satellites[i].Angle); }
        for (var y = bottom; y <= top; y++) for (var x = left; x <= right; x++)
        {
            var dx = (x + .5f) * Texel - centerX; var dy = (y + .5f) * Texel - centerY;
            // u runs along the stain in major radii, v across it in minor radii.
            var u = (dx * cos + dy * sin) / major; var v = (dy * cos - dx * sin) / minor;
            var r = MathF.Sqrt(u * u + v * v);
            var deposit = 0f;
            if (r < widest + soft)
            {
                var turn = MathF.Atan2(v, u) * (256 / MathF.Tau);
                if (turn < 0) turn += 256;
                var knot = Math.Min((int)turn, 255);
                var radius = outline[knot] + (outline[knot + 1] - outline[knot]) * (turn - knot);
                var edge = Math.Clamp((radius - r) / soft + .5f, 0f, 1f);
                if (edge > 0) deposit = edge * ImpactDetail.Deposit(u / radius, v / radius, seed);
            }
            for (var i = 0; i < satellites.Length; i++)
            {
                var s = satellites[i];
                float du = u - s.X, dv = v - s.Y, length = MathF.Max(s.Size * s.Stretch, soft * .6f), width = MathF.Max(s.Size, soft * .6f);
                if (du * du + dv * dv >= length * length) continue;
                float a = (du * aim[i * 2] + dv * aim[i * 2 + 1]) / length, b = (dv * aim[i * 2] - du * aim[i * 2 + 1]) / width;
                deposit = MathF.Max(deposit, .9f * (1 - a * a - b * b));
            }
            if (deposit < .001f) continue;
            var index = y * Side + x;
            var old = Density[index];
            var added = deposit * amount * (style == BloodStampStyle.Pool ? 14f : 1f);
            Density[index] = style == BloodStampStyle.Pool ? MathF.Max(old, added) : MathF.Min(8f, old + added);
            Pigment[index] = old > 0 ? (Pigment[index] * old + colour * added) / (old + added) : colour;
            FreshAt[index] = time;
            Dirty = true;
            LastPaint = time;
            DirtyEdges |= (x == 0 ? 1 : 0) | (x == Side - 1 ? 2 : 0) | (y == 0 ? 4 : 0) | (y == Side - 1 ? 8 : 0);
        }
    }

    /// <summary>
    /// 1 when fresh, falling linearly to 0 over drySeconds; density 8 and above dries 1.5 times
    /// slower. Non-finite input counts as dry.
    /// </summary>
    internal static float Wetness(float now, float freshAt, float drySeconds, float density)
    {
        var span = MathF.Max(drySeconds, .001f) * (1 + Math.Clamp(density, 0f, 8f) / 16f);
        var wet = 1 - (now - freshAt) / span;
        return float.IsFinite(wet) ? Math.Clamp(wet, 0f, 1f) : 0f;
    }

    /// <summary>Exponential easing: the gap shrinks by e^(−rate·dt), so it never overshoots.</summary>
    internal static float Approach(float current, float target, float rate, float deltaTime)
    {
        if (!float.IsFinite(current)) return float.IsFinite(target) ? target : 0f;
        if (!float.IsFinite(target + rate + deltaTime) || rate <= 0 || deltaTime <= 0) return current;
        return target + (current - target) * MathF.Exp(-rate * deltaTime);
    }

    /// <summary>
    /// Grows as the square root of volume, capped at 32: 0.13 (one 0.01 droplet) gives about
    /// 0.02 m, 1 gives 0.055 m and 32 gives 0.311 m, inside Paint's 0.32.
    /// </summary>
    internal static float PoolRadius(float volume) => volume > 0 ? .055f * MathF.Sqrt(MathF.Min(volume, 32f)) : 0f;
}
