/*
 * Tests the wound rules on their own: fracture damage build-up and drive scaling, organ lookup
 * along a shot path, exit-point checks, spray count and interval limits, wound-patch building over
 * a mesh, and the nearest-hit raycast over triangles. Each test feeds in fixed numbers or geometry
 * and checks exact results, including NaN, zero and out-of-range input.
 */
using System.Numerics;
using Crimson.Core;
using Xunit;

namespace Crimson.Tests;

public class WoundTests
{
    /// <summary>
    /// Blunt damage counts in full, piercing at .75, stabbing at .2, slicing at .1 and Other not at
    /// all. One hit adds at most 500 (900 gives 500) and the total stops at 1000 (900 + 400). A NaN
    /// current value counts as 0, and a NaN damage adds nothing.
    /// </summary>
    [Theory]
    [InlineData(0f, 100f, nameof(FractureImpact.Blunt), 100f)]
    [InlineData(0f, 100f, nameof(FractureImpact.Piercing), 75f)]
    [InlineData(0f, 100f, nameof(FractureImpact.Slicing), 10f)]
    [InlineData(0f, 100f, nameof(FractureImpact.Stabbing), 20f)]
    [InlineData(4f, 100f, nameof(FractureImpact.Other), 4f)]
    [InlineData(0f, 900f, nameof(FractureImpact.Blunt), 500f)]
    [InlineData(900f, 400f, nameof(FractureImpact.Blunt), 1000f)]
    [InlineData(float.NaN, 10f, nameof(FractureImpact.Blunt), 10f)]
    [InlineData(5f, float.NaN, nameof(FractureImpact.Blunt), 5f)]
    public void FractureAccumulates(float current, float damage, string impact, float expected) =>
        Assert.Equal(expected, FractureRules.Accumulate(current, damage, Enum.Parse<FractureImpact>(impact)), 3);

    [Fact]
    public void FractureDriveScalesFiniteDrive()
    {
        // Drive scales by .18, so 10 gives 1.8, while negative and NaN input give 0.
        Assert.Equal(1.8f, FractureRules.Drive(10), 5);
        Assert.Equal(0f, FractureRules.Drive(-1));
        Assert.Equal(0f, FractureRules.Drive(float.NaN));
    }

    [Theory]
    [InlineData(-.18f, .62f, 0f, nameof(Organ.Heart))]   // straight through the heart
    [InlineData(-1f, .65f, .05f, nameof(Organ.Heart))]   // across both lungs and the heart: the stronger wins
    [InlineData(.36f, .36f, 0f, nameof(Organ.Liver))]    // liver beats the kidney behind it
    [InlineData(0f, .12f, 0f, nameof(Organ.Abdomen))]
    [InlineData(0f, -.5f, 0f, nameof(Organ.SoftTissue))]
    [InlineData(float.NaN, 0f, 0f, nameof(Organ.Unknown))]
    public void OrganAlongPath(float x, float y, float z, string organ)
    {
        // x = -1 runs the path along x at height y; otherwise it runs front to back through (x, y).
        var (entry, end) = x == -1 ? (new Vector3(-1, y, z), new Vector3(1, y, z)) : (new Vector3(x, y, -1), new Vector3(x, y, 1));
        Assert.Equal(Enum.Parse<Organ>(organ), HitBleeding.AlongPath(entry, end));
    }

    /// <summary>
    /// The hit is at the origin and the shot runs along +Z. The exit must lie deeper than .01 and
    /// within reach, and must sit on the shot line (.02 to the side already fails). Its normal must
    /// face along the shot, the direction must be non-zero and the reach finite.
    /// </summary>
    [Theory]
    [InlineData(0f, .2f, 1f, 1f, 1f, true)]
    [InlineData(0f, .01f, 1f, 1f, 1f, false)]   // too shallow
    [InlineData(0f, .2f, 1f, .1f, 1f, false)]   // beyond reach
    [InlineData(.02f, .2f, 1f, 1f, 1f, false)]  // off the shot line
    [InlineData(0f, .2f, -1f, 1f, 1f, false)]   // exit surface faces back
    [InlineData(0f, .2f, 1f, 1f, 0f, false)]    // no direction
    [InlineData(0f, .2f, 1f, float.NaN, 1f, false)]
    public void ExitMustLieAheadOnTheShotLine(float exitX, float exitZ, float normalZ, float reach, float directionZ, bool valid) =>
        Assert.Equal(valid, HitBleeding.ValidExit(Vector3.Zero, new(exitX, 0, exitZ), new(0, 0, directionZ), new(0, 0, normalZ), reach));

    [Fact]
    public void SprayCountAndIntervalAreBounded()
    {
        // A zero or NaN amount, or a zero second argument, gives no spray. 100 with ones gives 25,
        // a huge amount is capped at 48, and a tiny one still gives 2.
        Assert.Equal(0, HitBleeding.SprayCount(0, 1, 1));
        Assert.Equal(0, HitBleeding.SprayCount(float.NaN, 1, 1));
        Assert.Equal(0, HitBleeding.SprayCount(10, 0, 1));
        Assert.Equal(25, HitBleeding.SprayCount(100, 1, 1));
        Assert.Equal(48, HitBleeding.SprayCount(1e6f, 3, 3));
        Assert.Equal(2, HitBleeding.SprayCount(.01f, .2f, .25f));
        // With the default third argument, the heart interval for .28 is .1. Passing 0 instead
        // gives .28 / (2.8 * .15), about .667.
        Assert.Equal(.1f, HitBleeding.Interval(Organ.Heart, .28f), 5);
        Assert.Equal(.28f / (2.8f * .15f), HitBleeding.Interval(Organ.Heart, .28f, 0), 5);
    }

    // A 4×4 grid of 0.01 quads over ±0.02 in the XY plane, plus one loose triangle inside the box.
    static (Vector3[] Vertices, int[] Indices) Grid()
    {
        var vertices = new List<Vector3>(); var indices = new List<int>();
        // Vertices 0 to 24 form a 5×5 lattice, with point (x, y) at index y * 5 + x.
        for (var y = 0; y <= 4; y++) for (var x = 0; x <= 4; x++) vertices.Add(new(-.02f + x * .01f, -.02f + y * .01f, 0));
        for (var y = 0; y < 4; y++) for (var x = 0; x < 4; x++)
        {
            var i = y * 5 + x;
            // Each quad gives two triangles, so quad (x, y) gives triangle 2 * (y * 4 + x) and the
            // one after it, 32 in all.
            indices.AddRange([i, i + 1, i + 5, i + 1, i + 6, i + 5]);
        }
        // The loose triangle, made of vertices 25 to 27 and counted as triangle 32, sits .001
        // above the plane inside the box but shares no vertex with the grid.
        vertices.AddRange([new(.001f, .001f, .001f), new(.004f, .001f, .001f), new(.001f, .004f, .001f)]);
        indices.AddRange([25, 26, 27]);
        return (vertices.ToArray(), indices.ToArray());
    }

    [Fact]
    public void WoundPatchCoversTheBoxFromTheHitSurfaceOnly()
    {
        var (vertices, indices) = Grid();
        // A square of half-size .012 centred on the origin and facing +Z, so the patch must cover
        // an area of .024 × .024.
        var frame = new MarkFrame(Vector3.Zero, Vector3.UnitZ, Vector3.UnitX, Vector3.UnitY, .012f);
        // Triangle 12 is the first half of quad (2, 1), made of vertices 7, 8 and 12, and spans x
        // from 0 to .01 and y from -.01 to 0.
        var patch = WoundPatch.Build(vertices, indices, 12, frame);
        Assert.Equal(0, patch.Length % 3);
        var area = 0f;
        for (var i = 0; i < patch.Length; i += 3)
            area += Vector3.Cross(patch[i + 1].Position(vertices) - patch[i].Position(vertices), patch[i + 2].Position(vertices) - patch[i].Position(vertices)).Length() / 2;
        Assert.Equal(.024f * .024f, area, 6);
        Assert.All(patch, v =>
        {
            // Only grid vertices appear, so the loose triangle is left out even though it lies in
            // the box. Each patch vertex blends its triangle's A, B and C by weights summing to 1,
            // with UVs running from 0 to 1 across the box.
            Assert.True(v.A < 25 && v.B < 25 && v.C < 25);
            Assert.Equal(1f, v.Weights.X + v.Weights.Y + v.Weights.Z, 4);
            Assert.InRange(v.UV.X, -1e-4f, 1.0001f); Assert.InRange(v.UV.Y, -1e-4f, 1.0001f);
            Assert.Equal(Vector3.UnitZ, v.Normal(vertices));
        });
        // Triangle indices -1 and 99 lie outside the 33 triangles and give an empty patch.
        Assert.Empty(WoundPatch.Build(vertices, indices, -1, frame));
        Assert.Empty(WoundPatch.Build(vertices, indices, 99, frame));
        // Far from every triangle: the hit triangle is clipped away.
        Assert.Empty(WoundPatch.Build(vertices, indices, 12, frame with { Center = new(1, 0, 0) }));
    }

    [Fact]
    public void RaycastReportsNearestTriangle()
    {
        // At(x, z) is a triangle in the plane at depth z, spanning y from -1 to 1 around x. The
        // one at x = 5 lies off the ray.
        FaceTriangle At(float x, float z) => new(new(x - 1, -1, z), new(x + 1, -1, z), new(x, 1, z));
        var faces = new[] { At(0, 2), At(5, 1), At(0, 1), At(0, 3) };
        // Within distance 5 the ray meets the triangles at depths 1, 2 and 3, and the nearest,
        // index 2, wins even though the direction is three units long. The reported normal is -Z,
        // facing back along the ray.
        Assert.True(FaceSurface.Raycast(faces, Vector3.Zero, Vector3.UnitZ * 3, 5, out var point, out var normal, out var triangle));
        Assert.Equal(2, triangle);
        Assert.Equal(new Vector3(0, 0, 1), point);
        Assert.Equal(-Vector3.UnitZ, normal);
        // A backwards ray, a reach of .5 that ends before the first triangle at 1, or a NaN origin
        // all miss and report triangle -1.
        Assert.False(FaceSurface.Raycast(faces, Vector3.Zero, -Vector3.UnitZ, 5, out _, out _, out triangle));
        Assert.Equal(-1, triangle);
        Assert.False(FaceSurface.Raycast(faces, Vector3.Zero, Vector3.UnitZ, .5f, out _, out _, out triangle));
        Assert.Equal(-1, triangle);
        Assert.False(FaceSurface.Raycast(faces, new(float.NaN, 0, 0), Vector3.UnitZ, 5, out _, out _, out triangle));
        Assert.Equal(-1, triangle);
    }
}
