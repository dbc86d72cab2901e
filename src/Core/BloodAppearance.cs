/*
 * How stained texels look. Grain is repeatable value noise, DryingRim finds where a stain thins
 * out, and Sample turns density, wetness and pigment into a linear colour, alpha and smoothness.
 * BloodPalette holds the blood colours and recognises the blood surfaces that choose them.
 */
using System;
using System.Numerics;

namespace Crimson.Core;

internal readonly record struct BloodSample(float Red, float Green, float Blue, float Alpha, float Smoothness);

internal static class BloodAppearance
{
    /// <summary>Value noise in 0–1 on a unit lattice with smoothstep blending; non-finite input gives 0.5.</summary>
    internal static float Grain(float x, float y)
    {
        if (!float.IsFinite(x + y)) return .5f;
        float fx = MathF.Floor(x), fy = MathF.Floor(y);
        int ix = (int)fx, iy = (int)fy;
        float tx = x - fx, ty = y - fy;
        tx *= tx * (3 - 2 * tx); ty *= ty * (3 - 2 * ty);
        var a = Hash(ix, iy) + (Hash(ix + 1, iy) - Hash(ix, iy)) * tx;
        var b = Hash(ix, iy + 1) + (Hash(ix + 1, iy + 1) - Hash(ix, iy + 1)) * tx;
        return a + (b - a) * ty;
    }

    private static float Hash(int x, int y)
    {
        var h = unchecked((uint)x * 0x8da6b343u ^ (uint)y * 0xd8163841u);
        h = unchecked((h ^ (h >> 15)) * 0x2c1b3c6du);
        h = unchecked((h ^ (h >> 12)) * 0x297a2d39u);
        // The low 24 bits map to [0, 1].
        return ((h ^ (h >> 15)) & 0xffffff) / 16777215f;
    }

    /// <summary>
    /// 0–1: how much thinner the four neighbours are, as a share of this texel's density. Inside a
    /// flat stain it is 0; a texel with four bare neighbours gives 1.
    /// </summary>
    internal static float DryingRim(float density, float left, float right, float below, float above)
    {
        if (!(density > 0) || !float.IsFinite(density)) return 0f;
        return (Thinner(density, left) + Thinner(density, right) + Thinner(density, below) + Thinner(density, above)) / (4 * density);
    }

    private static float Thinner(float density, float neighbour) => float.IsFinite(neighbour) ? Math.Clamp(density - neighbour, 0f, density) : 0f;

    /// <summary>
    /// Thick blood is up to 40% darker, dry blood up to 55%, and the rim up to 35% more. Alpha
    /// rises with density (texture 0–2 thins or thickens it), and smoothness falls from wet to dry.
    /// </summary>
    internal static BloodSample Sample(float density, float wet, float texture, Vector3 pigment, float rim)
    {
        density = float.IsFinite(density) ? MathF.Max(density, 0f) : 0f;
        wet = float.IsFinite(wet) ? Math.Clamp(wet, 0f, 1f) : 0f;
        texture = float.IsFinite(texture) ? Math.Clamp(texture, 0f, 2f) : 1f;
        rim = float.IsFinite(rim) ? Math.Clamp(rim, 0f, 1f) : 0f;
        var thick = 1 - MathF.Exp(-.6f * density);
        var shade = (1 - .4f * thick) * (1 - .55f * (1 - wet)) * (1 - .35f * rim) * (.9f + .1f * texture);
        var colour = Vector3.Clamp(pigment * shade, Vector3.Zero, Vector3.One);
        var alpha = 1 - MathF.Exp(-2.5f * density * (.5f + .5f * texture));
        return new BloodSample(colour.X, colour.Y, colour.Z, alpha, .15f + .8f * wet * (.6f + .4f * thick));
    }
}

internal static class BloodPalette
{
    /// <summary>Linear RGB.</summary>
    internal static Vector3 Color(BloodKind kind) => kind switch
    {
        BloodKind.Orange => new Vector3(.62f, .2f, .02f),
        BloodKind.Green => new Vector3(.12f, .34f, .04f),
        BloodKind.Purple => new Vector3(.22f, .03f, .3f),
        _ => new Vector3(.34f, .012f, .01f)
    };

    /// <summary>
    /// True when the barcode or else the surface name contains "blood" (any case); its colour word
    /// picks Orange, Green or Purple, otherwise Red.
    /// </summary>
    internal static bool TrySurface(string? barcodeId, string? surfaceName, out BloodKind kind)
    {
        var name = IsBlood(barcodeId) ? barcodeId : IsBlood(surfaceName) ? surfaceName : null;
        kind = name == null ? BloodKind.Red
            : name.Contains("orange", StringComparison.OrdinalIgnoreCase) ? BloodKind.Orange
            : name.Contains("green", StringComparison.OrdinalIgnoreCase) ? BloodKind.Green
            : name.Contains("purple", StringComparison.OrdinalIgnoreCase) ? BloodKind.Purple : BloodKind.Red;
        return name != null;
    }

    private static bool IsBlood(string? name) => name != null && name.Contains("blood", StringComparison.OrdinalIgnoreCase);
}
