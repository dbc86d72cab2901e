/*
 * Checks the blood-surface code through what it exposes. BloodField.Stamp paints into the Density,
 * Pigment and FreshAt arrays, which the tests read as a 256-texel-wide, row-major grid. Stamp also
 * sets Dirty, DirtyEdges and LastPaint, and Clean resets them. The static helpers Wetness,
 * Approach and PoolRadius are probed at their bounds and with NaN or infinite input.
 * BloodAppearance is tried at wet, dry and rim cases, and BloodPalette.TrySurface is tried with
 * barcode and name matching.
 */
using System.Numerics;
using Crimson.Core;
using Xunit;

namespace Crimson.Tests;

public class BloodFieldTests
{
    /// <summary>
    /// Every stamp here uses equal radii, 0 and .65 for the next two arguments, and time 3.
    /// LastPaint and FreshAt later read back that 3.
    /// </summary>
    static BloodField Stamped(float x, float y, float radius, BloodStampStyle style, BloodKind kind = BloodKind.Red, int seed = 7)
    {
        var field = new BloodField();
        field.Stamp(x, y, radius, radius, 0, .65f, 3, seed, kind, style);
        return field;
    }

    // Largest distance in metres from (x, y) of a texel holding blood.
    static float Farthest(BloodField field, float x, float y)
    {
        var far = 0f;
        // Texel i sits at column i % 256 and row i / 256. Its centre, half a texel in, is what
        // gets measured, so results carry up to half a texel of slack.
        for (var i = 0; i < field.Density.Length; i++)
            if (field.Density[i] > 0) far = MathF.Max(far, Vector2.Distance(new((i % 256 + .5f) * BloodField.Texel, (i / 256 + .5f) * BloodField.Texel), new(x, y)));
        return far;
    }

    [Fact]
    public void StampInsideMarksFieldAndClean()
    {
        var field = Stamped(.4f, .4f, .05f, BloodStampStyle.Impact, BloodKind.Green);
        // The texel the test expects to hold the stamp point (.4, .4), found with the same layout
        // Farthest uses.
        var centre = 128 * 256 + 128;
        Assert.True(field.Dirty);
        // A stamp wholly inside the field crosses no border, so no edge bit is set.
        Assert.Equal(0, field.DirtyEdges);
        Assert.Equal(3f, field.LastPaint);
        Assert.Equal(3f, field.FreshAt[centre]);
        Assert.True(field.Density[centre] > 0);
        Assert.Equal(BloodPalette.Color(BloodKind.Green), field.Pigment[centre]);
        // Texel 0, at the low corner, lies far outside a .05 m stamp at (.4, .4).
        Assert.Equal(0f, field.Density[0]);
        field.Clean();
        Assert.False(field.Dirty);
        // Red over green mixes the pigment.
        field.Stamp(.4f, .4f, .05f, .05f, 0, .65f, 4, 7, BloodKind.Red, BloodStampStyle.Impact);
        // The check only asks that green falls and red rises, so any partial blend passes, not
        // just an even mix.
        Assert.True(field.Pigment[centre].Y < BloodPalette.Color(BloodKind.Green).Y && field.Pigment[centre].X > BloodPalette.Color(BloodKind.Green).X);
    }

    /// <summary>
    /// DirtyEdges is a set of bits. A .05 stamp at x = .01 spills past the low-x border, which
    /// gives 1. At y = .79 it also crosses the border on the y side, which adds 8, so 9 = 1 | 8.
    /// </summary>
    [Theory]
    [InlineData(.01f, .4f, 1)]
    [InlineData(.01f, .79f, 9)]
    public void StampAcrossBorderSetsEdges(float x, float y, int edges)
    {
        var field = Stamped(x, y, .05f, BloodStampStyle.Pool);
        Assert.True(field.Dirty);
        Assert.Equal(edges, field.DirtyEdges);
        field.Clean();
        // Clean clears the edge bits as well as Dirty.
        Assert.Equal(0, field.DirtyEdges);
    }

    [Fact]
    public void StampOutsideOrInvalidLeavesFieldClean()
    {
        // A point left of the field, one right of it, NaN, a zero radius and a far 1e30 coordinate
        // must each leave the field untouched, LastPaint included.
        foreach (var (x, radius) in new[] { (-.5f, .05f), (1.2f, .05f), (float.NaN, .05f), (.4f, 0f), (1e30f, .05f) })
        {
            var field = Stamped(x, .4f, radius, BloodStampStyle.Impact);
            Assert.False(field.Dirty);
            Assert.Equal(0, field.DirtyEdges);
            Assert.Equal(0f, field.LastPaint);
            Assert.All(field.Density, d => Assert.Equal(0f, d));
        }
    }

    [Fact]
    public void ImpactThrowsPastOutlineWhilePoolStaysBounded()
    {
        var outline = 0f;
        // 720 steps of half a degree sample the seed-7 outline through a full turn. Its largest
        // radius, scaled by the .05 stamp radius and padded by one texel, bounds any stain that
        // stays inside its outline.
        for (var a = 0; a < 720; a++) outline = MathF.Max(outline, StainShape.Radius(a * MathF.PI / 360, 7));
        var limit = outline * .05f + BloodField.Texel;
        // Impact stamps throw some blood past that bound, while Smear stamps stay within it.
        Assert.True(Farthest(Stamped(.4f, .4f, .05f, BloodStampStyle.Impact), .4f, .4f) > limit);
        Assert.True(Farthest(Stamped(.4f, .4f, .05f, BloodStampStyle.Smear), .4f, .4f) <= limit);
        var pool = Stamped(.4f, .4f, .05f, BloodStampStyle.Pool);
        var once = pool.Density.Max();
        // Forty more pool stamps at later times leave the peak density unchanged, so restamping
        // does not build a pool up.
        for (var i = 0; i < 40; i++) pool.Stamp(.4f, .4f, .05f, .05f, 0, .65f, 4 + i, 7, BloodKind.Red, BloodStampStyle.Pool);
        Assert.Equal(once, pool.Density.Max());
        var impact = Stamped(.4f, .4f, .05f, BloodStampStyle.Impact);
        // Repeated impacts at the same spot and time pile up, but the peak stops at 8.
        for (var i = 0; i < 40; i++) impact.Stamp(.4f, .4f, .05f, .05f, 0, .65f, 4, 7, BloodKind.Red, BloodStampStyle.Impact);
        Assert.Equal(8f, impact.Density.Max());
    }

    [Fact]
    public void WetnessApproachAndPoolRadiusStayInBounds()
    {
        // The first two arguments act as the current time and the paint time. At or before the
        // paint time wetness is 1, and 30 later, with 60 as the third argument, it is .5.
        Assert.Equal(1f, BloodField.Wetness(10, 10, 60, 1));
        Assert.Equal(1f, BloodField.Wetness(5, 10, 60, 1));
        Assert.Equal(.5f, BloodField.Wetness(40, 10, 60, 0), 4);
        Assert.Equal(0f, BloodField.Wetness(1000, 10, 60, 8));
        // A larger fourth argument does not lower wetness here. Non-finite third or fourth values
        // still keep the result within 0..1.
        Assert.True(BloodField.Wetness(40, 10, 60, 8) >= BloodField.Wetness(40, 10, 60, 0));
        Assert.InRange(BloodField.Wetness(40, 10, float.NaN, 1), 0f, 1f);
        Assert.InRange(BloodField.Wetness(40, 10, 0, float.PositiveInfinity), 0f, 1f);

        float up = 0, down = .5f;
        // From both sides, each Approach step moves towards .3 without passing it, and after 200
        // steps of .1 the value is within .01 of it.
        for (var i = 0; i < 200; i++)
        {
            var nextUp = BloodField.Approach(up, .3f, .5f, .1f); var nextDown = BloodField.Approach(down, .3f, .5f, .1f);
            Assert.InRange(nextUp, up, .3f); Assert.InRange(nextDown, .3f, down);
            up = nextUp; down = nextDown;
        }
        Assert.True(up > .29f && down < .31f);
        // A huge step lands exactly on the target, and a NaN start snaps to it.
        Assert.Equal(.3f, BloodField.Approach(0, .3f, .5f, 1e6f), 5);
        Assert.Equal(.3f, BloodField.Approach(float.NaN, .3f, .5f, .1f));

        Assert.True(BloodField.PoolRadius(.13f) > 0);
        // Four times the input gives twice the radius, which is square-root growth. Inputs from 32
        // up give the same capped radius of at most .32, and negative or NaN input gives 0.
        Assert.Equal(2 * BloodField.PoolRadius(1), BloodField.PoolRadius(4), 5);
        Assert.Equal(BloodField.PoolRadius(32), BloodField.PoolRadius(1000));
        Assert.True(BloodField.PoolRadius(32) <= .32f);
        Assert.Equal(0f, BloodField.PoolRadius(-1));
        Assert.Equal(0f, BloodField.PoolRadius(float.NaN));
    }

    [Fact]
    public void AppearanceDarkensWhenDryAndAtRims()
    {
        // Grain depends only on its two coordinates and stays within 0..1.
        Assert.Equal(BloodAppearance.Grain(3.7f, -8.2f), BloodAppearance.Grain(3.7f, -8.2f));
        for (var i = 0; i < 500; i++) Assert.InRange(BloodAppearance.Grain(i * .37f, i * -1.13f), 0f, 1f);
        // All-ones input gives no rim. A 0 second argument gives some rim, and a 0 third argument
        // as well gives more.
        Assert.Equal(0f, BloodAppearance.DryingRim(1, 1, 1, 1, 1));
        Assert.True(BloodAppearance.DryingRim(1, 0, 1, 1, 1) > 0 && BloodAppearance.DryingRim(1, 0, 0, 1, 1) > BloodAppearance.DryingRim(1, 0, 1, 1, 1));
        var colour = BloodPalette.Color(BloodKind.Red);
        // Each sample changes one argument at a time. A second argument of 0 gives less red and
        // less smoothness, a fifth argument of 1 gives less red still, and a first argument of .2
        // gives less alpha.
        var wet = BloodAppearance.Sample(1, 1, 1, colour, 0);
        var dry = BloodAppearance.Sample(1, 0, 1, colour, 0);
        Assert.True(dry.Red < wet.Red && dry.Smoothness < wet.Smoothness);
        Assert.True(BloodAppearance.Sample(1, 0, 1, colour, 1).Red < dry.Red);
        Assert.True(BloodAppearance.Sample(.2f, 1, 1, colour, 0).Alpha < wet.Alpha);
    }

    [Theory]
    [InlineData("Surface.BloodGreen", null, true, BloodKind.Green)]
    [InlineData(null, "Blood", true, BloodKind.Red)]
    [InlineData("Surface.Metal", "purple BLOOD", true, BloodKind.Purple)]
    [InlineData("Orange.Blood", "Blood", true, BloodKind.Orange)]
    [InlineData(null, "Concrete", false, BloodKind.Red)]
    public void TrySurfaceMatchesBloodOnly(string? barcode, string? name, bool found, BloodKind kind)
    {
        // The barcode is checked first, so "Orange.Blood" wins over a name of "Blood". A barcode
        // without blood falls back to the name, which matches regardless of case, and the colour
        // word picks the kind. With no match the method returns false and the kind comes back Red.
        Assert.Equal(found, BloodPalette.TrySurface(barcode, name, out var actual));
        Assert.Equal(kind, actual);
    }
}
