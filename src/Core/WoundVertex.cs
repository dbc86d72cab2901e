/*
 * Identifies a point on a mesh by three vertex indices and barycentric weights, so its position
 * and normal follow the vertices as they move. Normal prefers interpolated per-vertex normals and
 * falls back to the face normal, with its sign set by Facing.
 */
using System.Numerics;

namespace Crimson.Core;

/// <summary>A point on a source triangle, held as three vertex indices and barycentric weights.</summary>
internal readonly record struct WoundVertex(
    int A, int B, int C, Vector3 Weights, Vector2 UV, float Facing)
{
    internal Vector3 Position(ReadOnlySpan<Vector3> vertices) =>
        vertices[A] * Weights.X + vertices[B] * Weights.Y + vertices[C] * Weights.Z;

    /// <summary>Uses the deformed vertex normal, not a rest-pose triangle normal, when it exists.</summary>
    internal Vector3 Normal(ReadOnlySpan<Vector3> vertices, ReadOnlySpan<Vector3> normals)
    {
        if (normals.Length > C)
        {
            var interpolated = normals[A] * Weights.X + normals[B] * Weights.Y + normals[C] * Weights.Z;
            // If the interpolated normals cancel out, the face normal is used instead. A
            // degenerate face gives Vector3.Zero, which callers receive as is.
            if (interpolated.LengthSquared() > 1e-14f) return Vector3.Normalize(interpolated);
        }
        return Normal(vertices);
    }

    internal Vector3 Normal(ReadOnlySpan<Vector3> vertices)
    {
        var cross = Vector3.Cross(vertices[B] - vertices[A], vertices[C] - vertices[A]) * Facing;
        return cross.LengthSquared() > 1e-14f ? Vector3.Normalize(cross) : Vector3.Zero;
    }
}
