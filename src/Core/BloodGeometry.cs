/*
 * Turns a 256×256 stain density map into a mesh that follows a surface. BloodRelief keeps the fine
 * grid cells whose density footprint is positive and emits their triangles as vertex indices.
 * BloodProjection projects those vertices through a caller's callback, either spread over frames
 * (Begin, then Advance until Pending is false) or all at once (UsePlanarFallback). Only triangles
 * whose three vertices hit and pass SurfacePatch.Connected reach Triangles.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace Crimson.Core;

internal readonly record struct SurfacePoint(Vector3 Point, Vector3 Normal);

internal sealed class BloodProjection
{
    internal const float Clearance = 0.002f;
    internal const int RaysPerFrame = 512;
    /// <summary>
    /// Per-vertex status: 0 untraced, 1 hit stored in _points, 2 missed or rejected. Begin does not
    /// clear it, so Advance does not trace again a vertex that an earlier pass already resolved.
    /// </summary>
    private readonly byte[] _state = new byte[BloodRelief.VertexCount];
    private readonly SurfacePoint[] _points = new SurfacePoint[BloodRelief.VertexCount];
    private readonly List<int> _candidates = new();
    internal readonly List<int> Triangles = new();
    private int _cursor;
    internal bool Pending { get; private set; }

    internal bool Valid(int vertex) => _state[vertex] == 1;

    internal void Begin(ReadOnlySpan<float> density)
    {
        BloodRelief.Triangles(density, ReadOnlySpan<bool>.Empty, _candidates);
        _cursor = 0;
        Pending = true;
    }

    /// <summary>
    /// Traces at most budget untraced vertices, resuming at _cursor, and returns how many it
    /// traced. Triangles is rebuilt only after the last candidate is passed. For example, 1,500
    /// fresh vertices with a budget of 512 take three calls, tracing 512, 512 and 476.
    /// </summary>
    internal int Advance(int budget, Func<int, int, SurfacePoint?> project)
    {
        if (!Pending) return 0;
        var traced = 0;
        for (; _cursor < _candidates.Count; _cursor++)
        {
            var index = _candidates[_cursor];
            if (_state[index] != 0) continue;
            // This test comes after the state test, so repeated and already resolved vertices cost
            // no budget. Returning here leaves _cursor on the untraced vertex, where the next call
            // resumes.
            if (traced >= budget) return traced;
            var point = project(index % BloodRelief.Side, index / BloodRelief.Side);
            traced++;
            // A hit is accepted only if all six components are finite and the normal is longer
            // than 0.5.
            if (point is { } hit && float.IsFinite(hit.Point.X + hit.Point.Y + hit.Point.Z + hit.Normal.X + hit.Normal.Y + hit.Normal.Z)
                && hit.Normal.LengthSquared() > 0.25f)
            {
                _points[index] = hit;
                _state[index] = 1;
            }
            else
            {
                _state[index] = 2;
            }
        }
        Triangles.Clear();
        for (var i = 0; i < _candidates.Count; i += 3)
        {
            var a = _candidates[i]; var b = _candidates[i + 1]; var c = _candidates[i + 2];
            if (!Valid(a) || !Valid(b) || !Valid(c)) continue;
            var pa = _points[a]; var pb = _points[b]; var pc = _points[c];
            if (!SurfacePatch.Connected(pa.Point, pb.Point, pc.Point, pa.Normal, pb.Normal, pc.Normal, BloodField.Extent / BloodRelief.Cells)) continue;
            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
        }
        Pending = false;
        return traced;
    }

    /// <summary>
    /// Ignores the budget and earlier results and projects every candidate in one call, then
    /// filters triangles the same way as Advance. Returns true only if at least one triangle
    /// survives.
    /// </summary>
    internal bool UsePlanarFallback(ReadOnlySpan<float> density, Func<int, int, SurfacePoint?> project)
    {
        BloodRelief.Triangles(density, ReadOnlySpan<bool>.Empty, _candidates);
        foreach (var index in _candidates)
        {
            if (_state[index] == 3) continue;
            _state[index] = 3;
            var point = project(index % BloodRelief.Side, index / BloodRelief.Side);
            if (point is { } hit && float.IsFinite(hit.Point.X + hit.Point.Y + hit.Point.Z + hit.Normal.X + hit.Normal.Y + hit.Normal.Z) && hit.Normal.LengthSquared() > 0.25f)
            {
                _points[index] = hit;
                _state[index] = 1;
            }
            else
            {
                _state[index] = 2;
            }
        }
        Triangles.Clear();
        for (var i = 0; i < _candidates.Count; i += 3)
        {
            var a = _candidates[i]; var b = _candidates[i + 1]; var c = _candidates[i + 2];
            if (!Valid(a) || !Valid(b) || !Valid(c)) continue;
            var pa = _points[a]; var pb = _points[b]; var pc = _points[c];
            if (!SurfacePatch.Connected(pa.Point, pb.Point, pc.Point, pa.Normal, pb.Normal, pc.Normal, BloodField.Extent / BloodRelief.Cells)) continue;
            Triangles.Add(a);
            Triangles.Add(b);
            Triangles.Add(c);
        }
        Pending = false;
        return Triangles.Count > 0;
    }
}

internal static class BloodRelief
{
    /// <summary>
    /// The 24 projection cells, each split 4 ways, give 96 fine cells and 97 vertices per side,
    /// indexed as row * Side + column.
    /// </summary>
    internal const int ProjectionCells = 24;
    internal const int Subdivisions = 4;
    internal const int Cells = ProjectionCells * Subdivisions;
    internal const int Side = Cells + 1;
    internal const int VertexCount = Side * Side;
    internal const float MaximumHeight = 0.006f;

    /// <summary>
    /// Density saturates through 1 − e^(−0.45·d), with d clamped to 8, and wetness scales the
    /// result between 0.00035 and 0.006. For example, d = 8 and wet = 1 give 0.973 × 0.006 ≈
    /// 0.0058, just under MaximumHeight. Non-finite input or zero density gives 0.
    /// </summary>
    internal static float Height(float density, float wet)
    {
        if (!float.IsFinite(density) || !float.IsFinite(wet) || density <= 0f) return 0f;
        var volume = 1f - MathF.Exp(-Math.Clamp(density, 0f, 8f) * 0.45f);
        return volume * (0.00035f + 0.00565f * Math.Clamp(wet, 0f, 1f));
    }

    /// <summary>
    /// Bilinear lookup with texel centres at half-integers: u = 0.5 gives x = 127.5, which mixes
    /// texels 127 and 128 equally. Samples at the edges pass −1 or 256 to texel.
    /// </summary>
    internal static float Sample(float u, float v, Func<int, int, float> texel)
    {
        var x = u * BloodField.Side - 0.5f; var y = v * BloodField.Side - 0.5f;
        var x0 = (int)MathF.Floor(x); var y0 = (int)MathF.Floor(y);
        var fx = x - x0; var fy = y - y0;
        var a = texel(x0, y0) * (1f - fx) + texel(x0 + 1, y0) * fx;
        var b = texel(x0, y0 + 1) * (1f - fx) + texel(x0 + 1, y0 + 1) * fx;
        return a * (1f - fy) + b * fy;
    }

    /// <summary>
    /// Interpolates the 25×25 coarse points inside whichever half of the coarse cell holds the
    /// vertex; each coarse cell is split along its topRight–bottomLeft diagonal. The cell index is
    /// capped at 23, so x = 96 lands in cell 23 with u = 1.
    /// </summary>
    internal static Vector3 Project(ReadOnlySpan<Vector3> coarse, int x, int y)
    {
        var cellX = Math.Min(x / Subdivisions, ProjectionCells - 1);
        var cellY = Math.Min(y / Subdivisions, ProjectionCells - 1);
        var u = (x - cellX * Subdivisions) / (float)Subdivisions;
        var v = (y - cellY * Subdivisions) / (float)Subdivisions;
        var topLeft = cellY * (ProjectionCells + 1) + cellX;
        var topRight = topLeft + 1;
        var bottomLeft = topLeft + ProjectionCells + 1;
        var bottomRight = bottomLeft + 1;
        return u + v <= 1f
            ? coarse[topLeft] * (1f - u - v) + coarse[topRight] * u + coarse[bottomLeft] * v
            : coarse[topRight] * (1f - v) + coarse[bottomLeft] * (1f - u) + coarse[bottomRight] * (u + v - 1f);
    }

    /// <summary>
    /// Emits two triangles per covered fine cell, split on the same diagonal as the coarse cells. A
    /// non-empty projectedTriangles holds an upper-left flag and a lower-right flag for each coarse
    /// cell. The value diagonal is the cell's x + y offset inside its coarse cell: the upper fine
    /// triangle lies in the upper coarse half when diagonal is below 4, and the lower fine triangle
    /// when it is below 3.
    /// </summary>
    internal static void Triangles(ReadOnlySpan<float> density, ReadOnlySpan<bool> projectedTriangles, List<int> result)
    {
        result.Clear();
        for (var y = 0; y < Cells; y++) for (var x = 0; x < Cells; x++)
        {
            if (!Covered(density, x, y)) continue;
            var cell = (y / Subdivisions * ProjectionCells + x / Subdivisions) * 2;
            var diagonal = x % Subdivisions + y % Subdivisions;
            var topLeft = y * Side + x; var topRight = topLeft + 1; var bottomLeft = topLeft + Side; var bottomRight = bottomLeft + 1;
            if (projectedTriangles.IsEmpty || projectedTriangles[cell + (diagonal < 4 ? 0 : 1)])
            {
                result.Add(topLeft); result.Add(topRight); result.Add(bottomLeft);
            }
            if (!projectedTriangles.IsEmpty && !projectedTriangles[cell + (diagonal < 3 ? 0 : 1)]) continue;
            result.Add(topRight); result.Add(bottomRight); result.Add(bottomLeft);
        }
    }

    /// <summary>
    /// Checks every texel whose bilinear footprint reaches the fine cell, which is about 2.67
    /// texels wide. For example, x = 0 scans texels 0 to 3, because −1 is clamped to 0 and
    /// ceil(2.17) = 3.
    /// </summary>
    private static bool Covered(ReadOnlySpan<float> density, int x, int y)
    {
        var left = Math.Max(0, (int)MathF.Floor(x * BloodField.Side / (float)Cells - 0.5f));
        var right = Math.Min(BloodField.Side - 1, (int)MathF.Ceiling((x + 1) * BloodField.Side / (float)Cells - 0.5f));
        var top = Math.Max(0, (int)MathF.Floor(y * BloodField.Side / (float)Cells - 0.5f));
        var bottom = Math.Min(BloodField.Side - 1, (int)MathF.Ceiling((y + 1) * BloodField.Side / (float)Cells - 0.5f));
        for (var sy = top; sy <= bottom; sy++) for (var sx = left; sx <= right; sx++) if (density[sy * BloodField.Side + sx] > 0f) return true;
        return false;
    }
}
