/*
 * Queues surface impacts and turns them into blood patches that stay attached to colliders. Paint
 * stores each hit in collider-local space. Update then, under fixed per-frame limits, splits
 * queued hits into 0.8-unit grid cells on a quantized surface plane and stamps each cell's
 * BloodField. It creates at most one new tile a frame and refreshes at most two tiles. A refresh
 * rebuilds the colour, smoothness and normal textures from the field's density. It then drapes a
 * 97×97 vertex mesh over the collider by projection and lifts it by the liquid height. Tiles are
 * disposed when their collider goes away, their lifetime runs out, or Clear is called.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Crimson.Core;

namespace Crimson;

public sealed class SurfaceBlood
{
    /// <summary>
    /// Tiles looked up by collider, quantized normal, plane slice and grid cell. Stamps that land
    /// in the same cell add to one BloodField instead of stacking meshes.
    /// </summary>
    private readonly Dictionary<Key, Tile> _tiles = [];
    /// <summary>
    /// The same tiles in creation order. Expiry walks it backwards, and the refresh pass walks it
    /// round-robin through _cursor.
    /// </summary>
    private readonly List<Tile> _order = [];
    /// <summary>
    /// Hits waiting to be split. Paint keeps this queue at 256 or fewer.
    /// </summary>
    private readonly Queue<Stamp> _pending = [];
    private readonly Queue<TileStamp> _tilePending = [];
    /// <summary>
    /// Tiles waiting for an early refresh. Tile.Queued keeps each tile in here at most once.
    /// </summary>
    private readonly Queue<Tile> _dirty = [];
    /// <summary>
    /// Tangent-space normal (0,0,1), used for texels with no blood.
    /// </summary>
    private static readonly Color32 FlatNormal = new(128, 128, 255, 255);
    /// <summary>
    /// _projectionBudget is reset to 512 each Update and shared by every RaiseSurface call in that
    /// frame, so projection work is spread over frames.
    /// </summary>
    private int _cursor, _projectionBudget;
    /// <summary>
    /// A field that was stamped but missed its cell is kept here and reused, so a miss allocates
    /// nothing. It becomes null once a new tile adopts it.
    /// </summary>
    private BloodField? _scratchField;
    internal string LastSurfaceStatus { get; private set; } = "no surface hits yet";
    internal int Count => _tiles.Count;
    internal int Queued => _pending.Count + _tilePending.Count;
    internal int QueueDrops { get; private set; }
    internal int TileCapacityDrops { get; private set; }
    internal int ProjectionMisses { get; private set; }
    internal int EmptyTiles { get; private set; }
    internal int FlatFallbackPatches { get; private set; }

    /// <summary>
    /// Only validates and queues the hit; all surface work happens later in Update. Point, normal
    /// and direction are stored relative to the collider, so the stain follows a collider that
    /// moves before the stamp is processed.
    /// </summary>
    internal void Paint(RaycastHit hit, float radius, float amount, Vector3 along, float length = 1, int seed = 0,
                        BloodKind kind = BloodKind.Red, BloodStampStyle style = BloodStampStyle.Impact)
    {
        if (!hit.collider) { LastSurfaceStatus = "impact had no collider"; return; }
        if (_pending.Count >= 256) { ++QueueDrops; LastSurfaceStatus = "surface impact queue full"; return; }
        // Adding the three values means a NaN or infinity in any of them rejects the stamp.
        if (radius <= 0 || amount <= 0 || !float.IsFinite(radius + amount + length)) { LastSurfaceStatus = "invalid surface stamp"; return; }
        var transform = hit.collider.transform;
        // Radius is clamped to 0.003–0.32 and length to 1–4. For example, radius 0.5 becomes 0.32.
        _pending.Enqueue(new Stamp(hit.collider, transform.InverseTransformPoint(hit.point),
                                   transform.InverseTransformDirection(hit.normal),
                                   transform.InverseTransformDirection(along),
                                   Mathf.Clamp(radius, 0.003f, .32f),
                                   Mathf.Clamp(length, 1, 4), amount, seed, kind, style));
        LastSurfaceStatus = "surface impact queued";
    }

    internal void Update()
    {
        // Expiry runs first, then splitting, then per-tile stamping, then at most one refresh from
        // the dirty queue and at most two refreshes in total.
        _projectionBudget = BloodProjection.RaysPerFrame;
        // Walks backwards because Remove deletes from _order.
        for (int i = _order.Count - 1; i >= 0; --i)
        {
            var tile = _order[i];
            if (!tile.Collider || !tile.Go || !tile.Collider.gameObject.activeInHierarchy || Time.time - tile.Field.LastPaint >= Settings.Lifetime.Value) Remove(tile);
        }
        // At most 24 hits a frame. Splitting stops once 256 tile stamps wait, leaving room below
        // the 288 cap that Split enforces.
        for (int i = 0; i < 24 && _pending.Count > 0 && _tilePending.Count < 256; ++i)
        {
            var stamp = _pending.Dequeue();
            if (stamp.Surface && stamp.Surface.gameObject.activeInHierarchy) Split(stamp);
        }
        var created = 0;
        // Peek is used before Dequeue so that the break below leaves the stamp at the head. It is
        // retried next frame, which limits new tiles to one a frame.
        for (var work = 0; work < 48 && _tilePending.Count > 0; ++work)
        {
            var paint = _tilePending.Peek();
            if (!paint.Surface || !paint.Surface.gameObject.activeInHierarchy) { _tilePending.Dequeue(); continue; }
            if (!_tiles.TryGetValue(paint.Key, out var tile))
            {
                if (_order.Count >= Settings.MaxTiles.Value) { ++TileCapacityDrops; LastSurfaceStatus = "surface tile limit reached"; _tilePending.Dequeue(); continue; }
                if (created >= 1) break;
                // The field is stamped before a tile exists, so a stamp that misses this cell
                // costs no GameObject, mesh or textures.
                var field = _scratchField ??= new BloodField();
                field.Stamp(paint.CenterX, paint.CenterY, paint.Major, paint.Minor, paint.Angle, paint.Amount,
                            Time.time, paint.Seed, paint.Kind, paint.Style);
                if (!field.Dirty) { ++EmptyTiles; LastSurfaceStatus = "stamp missed this surface tile"; _tilePending.Dequeue(); continue; }
                tile = Create(paint, field);
                _scratchField = null;
                _tiles.Add(paint.Key, tile);
                _order.Add(tile);
                ++created;
            }
            else tile.Field.Stamp(paint.CenterX, paint.CenterY, paint.Major, paint.Minor, paint.Angle, paint.Amount,
                                  Time.time, paint.Seed, paint.Kind, paint.Style);
            if (tile.Field.Dirty)
            {
                Queue(tile);
                // Bits 1 and 2 gate the neighbours at key X−1 and X+1, and bits 4 and 8 gate Y−1
                // and Y+1. A diagonal neighbour needs both of its bits. Those neighbours are
                // reshaped because their mesh samples heights across the shared edge.
                var edges = tile.Field.DirtyEdges;
                if (edges != 0) for (var dy = -1; dy <= 1; ++dy) for (var dx = -1; dx <= 1; ++dx)
                    {
                        if (dx == 0 && dy == 0) continue;
                        if (dx < 0 && (edges & 1) == 0 || dx > 0 && (edges & 2) == 0 || dy < 0 && (edges & 4) == 0 || dy > 0 && (edges & 8) == 0) continue;
                        if (_tiles.TryGetValue(tile.Key with { X = tile.Key.X + dx, Y = tile.Key.Y + dy }, out var near))
                        { near.ShapeDirty = true; Queue(near); }
                    }
            }
            _tilePending.Dequeue();
        }
        var refreshed = 0;
        while (_dirty.Count > 0 && refreshed < 1)
        {
            var tile = _dirty.Dequeue(); tile.Queued = false;
            // The key lookup and ReferenceEquals skip tiles that were removed after being queued,
            // including when a new tile has since taken the same key.
            if (_tiles.TryGetValue(tile.Key, out var current) && ReferenceEquals(tile, current) && tile.Go && tile.Collider &&
                (tile.Field.Dirty || tile.ShapeDirty) && tile.Collider.gameObject.activeInHierarchy)
            { Refresh(tile); ++refreshed; }
        }
        // Round-robin pass that shares the two-refresh limit with the loop above. It also
        // refreshes clean tiles every 0.65 s, so drying and fading keep advancing.
        for (var examined = 0; _order.Count > 0 && examined < _order.Count && refreshed < 2; ++examined)
        {
            _cursor %= _order.Count;
            var tile = _order[_cursor++];
            // Skips the tile refreshed from the dirty queue this frame.
            if (tile.LastRefreshFrame == Time.frameCount) continue;
            if (!tile.Collider || !tile.Go || !tile.Collider.gameObject.activeInHierarchy || Time.time - tile.Field.LastPaint > Settings.Lifetime.Value) Remove(tile);
            else if (tile.Field.Dirty || tile.ShapeDirty || Time.time >= tile.NextRefresh) { Refresh(tile); ++refreshed; }
        }
    }

    private void Split(Stamp s)
    {
        var transform = s.Surface.transform;
        // Rebuilds the point as an offset in the collider's rotated frame without its scale. Cells
        // are therefore 0.8 world units on scaled colliders too.
        var point = Quaternion.Inverse(transform.rotation) * (transform.TransformPoint(s.Point) - transform.position);
        var normal = s.Normal.normalized;
        const float Quantum = 1 / 32f;
        // Normal steps of 1/32 make nearby hits on one face share a key. For example,
        // (0.7071,0.7071,0) becomes (23,23,0) and is then renormalized.
        int sx = Mathf.RoundToInt(normal.x / Quantum), sy = Mathf.RoundToInt(normal.y / Quantum), sz = Mathf.RoundToInt(normal.z / Quantum);
        normal = new Vector3(sx, sy, sz).normalized;
        // Vector3.up would be almost parallel to a near-vertical normal and give a degenerate
        // cross product, so right is used there instead.
        var up = Mathf.Abs(normal.y) < .9f ? Vector3.up : Vector3.right;
        var u = Vector3.Cross(up, normal).normalized;
        var v = Vector3.Cross(normal, u);
        // Slices the plane offset into steps of 1/40 unit, so parallel faces at different depths
        // get separate tiles.
        int plane = Mathf.RoundToInt(Vector3.Dot(point, normal) * 40f);
        var x = Vector3.Dot(point, u); var y = Vector3.Dot(point, v);
        var minor = s.Radius;
        var major = Mathf.Min(.39f, minor * s.Length);
        var along = s.Along; var alongX = Vector3.Dot(along, u); var alongY = Vector3.Dot(along, v);
        // With no usable direction on the plane, the low 16 seed bits times 9.58738e-5 give a
        // repeatable angle between 0 and about 2π.
        var angle = alongX * alongX + alongY * alongY > 1e-4f ? Mathf.Atan2(alongY, alongX) : (s.Seed & 0xffff) * 9.58738e-5f;
        var style = s.Style;
        // Worked example: x = 0.1, major = 0.2, Impact style, so reach = 0.46. minX =
        // floor(−0.36/0.8) = −1 and maxX = floor(0.56/0.8) = 0, so two columns are stamped.
        var reach = major * (style == BloodStampStyle.Impact ? 2.3f : 1.5f);
        var minX = Mathf.FloorToInt((x - reach) / BloodField.Extent); var maxX = Mathf.FloorToInt((x + reach) / BloodField.Extent);
        var minY = Mathf.FloorToInt((y - reach) / BloodField.Extent); var maxY = Mathf.FloorToInt((y + reach) / BloodField.Extent);
        for (var ty = minY; ty <= maxY; ++ty) for (var tx = minX; tx <= maxX; ++tx)
        {
            // Cells past the cap are counted and dropped one by one, so a large splash can be
            // partly lost.
            if (_tilePending.Count >= 288) { ++QueueDrops; LastSurfaceStatus = "surface tile queue full"; continue; }
            var key = new Key(s.Surface.GetInstanceID(), sx, sy, sz, plane, tx, ty);
            // CenterX/CenterY are the stamp centre relative to this cell's origin.
            _tilePending.Enqueue(new TileStamp(key, s.Surface, normal, u, v, Vector3.Dot(point, normal),
                                               x - tx * BloodField.Extent, y - ty * BloodField.Extent, major, minor,
                                               angle, s.Amount, s.Seed, s.Kind, style));
        }
    }

    private static Tile Create(TileStamp stamp, BloodField field)
    {
        var tile = new Tile { Key = stamp.Key, Collider = stamp.Surface, Field = field,
                              Normal = stamp.Normal, U = stamp.U, V = stamp.V, PlaneDistance = stamp.PlaneDistance };
        tile.Go = new GameObject("Crimson surface");
        // Layer 2 is Unity's Ignore Raycast layer, which keeps stain meshes out of default
        // raycasts.
        tile.Go.layer = 2;
        tile.Go.transform.SetParent(stamp.Surface.transform, false);
        // One UV per vertex of the 97×97 grid, spanning 0–1 across the tile.
        var uvs = new UnityEngine.Vector2[BloodRelief.VertexCount];
        for (var y = 0; y < BloodRelief.Side; ++y) for (var x = 0; x < BloodRelief.Side; ++x)
                uvs[y * BloodRelief.Side + x] = new UnityEngine.Vector2(x / (float)BloodRelief.Cells, y / (float)BloodRelief.Cells);
        tile.Mesh = new Mesh { name = "Crimson raised liquid surface" };
        tile.Mesh.MarkDynamic();
        tile.Mesh.vertices = tile.Vertices;
        tile.Mesh.uv = uvs;
        // No triangles until a projection pass has fitted the surface.
        tile.Mesh.triangles = Array.Empty<int>();
        tile.Texture = new Texture2D(BloodField.Side, BloodField.Side, TextureFormat.RGBA32, true)
        {
            name = "Crimson detailed density field",
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
            anisoLevel = 2
        };
        tile.Texture.SetPixels32(tile.Pixels);
        tile.Texture.Apply(true, false);
        tile.Material = BloodMaterial.Create(tile.Texture, false);
        // Both maps are created as linear, so their channels are read as data rather than colour.
        tile.WetMap = new Texture2D(BloodField.Side, BloodField.Side, TextureFormat.RGBA32, true, true);
        tile.NormalMap = new Texture2D(BloodField.Side, BloodField.Side, TextureFormat.RGBA32, true, true);
        tile.WetMap.wrapMode = tile.NormalMap.wrapMode = TextureWrapMode.Clamp;
        tile.WetMap.filterMode = tile.NormalMap.filterMode = FilterMode.Trilinear;
        // The wet map's alpha supplies smoothness through the metallic-gloss slot. The map is only
        // bound if the shader has that property.
        if (tile.Material.HasProperty("_MetallicGlossMap")) { tile.Material.SetTexture("_MetallicGlossMap", tile.WetMap); tile.Material.EnableKeyword("_METALLICSPECGLOSSMAP"); }
        if (tile.Material.HasProperty("_BumpMap")) { tile.Material.SetTexture("_BumpMap", tile.NormalMap); tile.Material.EnableKeyword("_NORMALMAP"); BloodMaterial.Set(tile.Material, "_BumpScale", .42f); }
        tile.Go.AddComponent<MeshFilter>().sharedMesh = tile.Mesh;
        var renderer = tile.Go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = tile.Material;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        renderer.receiveShadows = true;
        return tile;
    }

    private void Refresh(Tile tile)
    {
        var now = Time.time;
        // Alpha fades out over the last 8 s of lifetime. For example, with Lifetime 60 and age 56,
        // fade = (60−56)/8 = 0.5.
        var fade = Mathf.Clamp01((Settings.Lifetime.Value - (now - tile.Field.LastPaint)) / 8f);
        var densityChanged = tile.Field.Dirty;
        // Height depends on wetness, so a tile that was wet on the last pass still needs its mesh
        // re-lifted even with no new density.
        var shapeChanged = densityChanged || tile.ShapeDirty || tile.WasWet;
        // New density restarts projection, because the covered area may have changed.
        if (densityChanged) tile.Projection.Begin(tile.Field.Density);
        tile.WasWet = false;
        for (var i = 0; i < tile.Field.Density.Length; ++i)
        {
            var density = tile.Field.Density[i];
            if (density <= 0)
            {
                tile.Pixels[i] = default;
                tile.WetPixels[i] = default;
                tile.NormalPixels[i] = FlatNormal;
                tile.Heights[i] = 0;
                continue;
            }
            var wet = BloodField.Wetness(now, tile.Field.FreshAt[i], Settings.DrySeconds.Value, density);
            tile.WasWet |= wet > 0;
            int cy = i / BloodField.Side, cx = i % BloodField.Side;
            // Grain coordinates run continuously across neighbouring tiles, so the grain pattern
            // has no seam at cell edges.
            var wx = (tile.Key.X * BloodField.Side + cx) * 128f / BloodField.Side;
            var wy = (tile.Key.Y * BloodField.Side + cy) * 128f / BloodField.Side;
            // Neighbours are clamped at the tile border, so edge texels compare against
            // themselves.
            var left = tile.Field.Density[cy * BloodField.Side + Math.Max(0, cx - 1)];
            var right = tile.Field.Density[cy * BloodField.Side + Math.Min(BloodField.Side - 1, cx + 1)];
            var below = tile.Field.Density[Math.Max(0, cy - 1) * BloodField.Side + cx];
            var above = tile.Field.Density[Math.Min(BloodField.Side - 1, cy + 1) * BloodField.Side + cx];
            var rim = BloodAppearance.DryingRim(density, left, right, below, above);
            var grain = tile.Grain[i];
            // A negative value means not yet computed. Grain depends only on position, so it is
            // cached per texel.
            if (grain < 0) tile.Grain[i] = grain = BloodAppearance.Grain(wx, wy);
            var texture = .25f + 1.5f * grain;
            var sample = BloodAppearance.Sample(density, wet, texture, tile.Field.Pigment[i], rim);
            var drying = (1 - wet) * rim * .00045f;
            // Grain varies height by ±10%, and drying rims add a small raise as wetness falls.
            tile.Heights[i] = BloodRelief.Height(density, wet) * (.9f + .2f * grain) + drying;
            tile.Pixels[i] = new Color32(ToSrgb8(sample.Red), ToSrgb8(sample.Green), ToSrgb8(sample.Blue),
                                          (byte)(255 * sample.Alpha * fade));
            tile.WetPixels[i] = new Color32(0, 0, 0, (byte)(255 * Mathf.Clamp01(sample.Smoothness * (.65f + .7f * grain))));
        }
        // Normals come from central differences of Heights scaled by 90. They are rebuilt only
        // when density changed.
        if (densityChanged)
            for (var i = 0; i < tile.Field.Density.Length; ++i)
            {
                if (tile.Field.Density[i] <= 0) { tile.NormalPixels[i] = FlatNormal; continue; }
                int y = i / BloodField.Side, x = i % BloodField.Side;
                var gx = tile.Heights[y * BloodField.Side + Math.Min(x + 1, BloodField.Side - 1)] - tile.Heights[y * BloodField.Side + Math.Max(0, x - 1)];
                var gy = tile.Heights[Math.Min(y + 1, BloodField.Side - 1) * BloodField.Side + x] - tile.Heights[Math.Max(0, y - 1) * BloodField.Side + x];
                var nx = -gx * 90f;
                var ny = -gy * 90f;
                var inv = 1 / MathF.Sqrt(nx * nx + ny * ny + 1);
                // Maps each component from −1..1 to 0..255. A flat texel gives (127,127,255).
                tile.NormalPixels[i] = new Color32((byte)(127.5f * (nx * inv + 1)), (byte)(127.5f * (ny * inv + 1)), (byte)(127.5f * (inv + 1)), 255);
            }
        tile.Texture.SetPixels32(tile.Pixels);
        tile.Texture.Apply(true, false);
        tile.WetMap.SetPixels32(tile.WetPixels);
        tile.WetMap.Apply(true, false);
        if (densityChanged)
        {
            tile.NormalMap.SetPixels32(tile.NormalPixels);
            tile.NormalMap.Apply(true, false);
        }
        // When the shape is unchanged, no mesh work is done and the tile counts as raised.
        var raised = !shapeChanged || RaiseSurface(tile, now);
        if (shapeChanged && raised)
        {
            if (tile.Projection.Triangles.Count == 0)
            {
                if (!tile.EmptyReported) ++EmptyTiles;
                tile.EmptyReported = true;
                LastSurfaceStatus = "surface projection found no connected patch";
            }
            else
            {
                tile.EmptyReported = false;
                if (!tile.FlatFallbackReported) LastSurfaceStatus = "surface blood fitted and visible";
            }
        }
        BloodMaterial.Set(tile.Material, "_Smoothness", 1f);
        BloodMaterial.Set(tile.Material, "_Glossiness", 1f);
        tile.NextRefresh = now + .65f;
        // A tile whose projection is still pending stays shape-dirty and is queued again, so it
        // resumes next frame.
        tile.ShapeDirty = !raised;
        tile.Field.Clean();
        tile.LastRefreshFrame = Time.frameCount;
        if (!raised) Queue(tile);
    }

    private void Queue(Tile tile)
    {
        if (tile.Queued) return;
        _dirty.Enqueue(tile);
        tile.Queued = true;
    }

    /// <summary>
    /// Clamps a linear value to 0–1 and converts it to an 8-bit sRGB channel.
    /// </summary>
    static byte ToSrgb8(float linear) => (byte)(255 * Mathf.LinearToGammaSpace(Mathf.Clamp01(linear)));


    /// <summary>
    /// Maps mesh grid point (x,y) from 0–96 onto the collider. It fills BaseVertices and Lift, or
    /// returns null on a miss.
    /// </summary>
    private Core.SurfacePoint? Project(Tile tile, int x, int y)
    {
        var transform = tile.Collider.transform;
        // The tile's point on the quantized plane, in the collider's rotated, unscaled frame.
        var local = tile.Normal * tile.PlaneDistance + tile.U * ((tile.Key.X + x / (float)BloodRelief.Cells) * BloodField.Extent) + tile.V * ((tile.Key.Y + y / (float)BloodRelief.Cells) * BloodField.Extent);
        var rotation = transform.rotation;
        var position = transform.position;
        var world = position + rotation * local;
        var normal = rotation * tile.Normal;
        Vector3 exact = default, bestNormal = default;
        var bestDistance = float.MaxValue;
        for (var side = 0; side < 2; ++side)
        {
            var sign = side == 0 ? 1 : -1;
            // Casts from 0.12 above and below the plane, over 0.24, so surfaces within 0.12 on
            // either side are found. Hits whose normal is more than about 81° off the plane normal
            // are ignored.
            if (tile.Collider.Raycast(new Ray(world + normal * (.12f * sign), -normal * sign), out var hit, .24f) &&
                Mathf.Abs(Vector3.Dot(hit.normal, normal)) >= .16f)
            {
                var candidate = (hit.point - world).sqrMagnitude;
                if (candidate < bestDistance)
                {
                    bestDistance = candidate;
                    exact = hit.point;
                    // The normal is flipped to face the plane normal's side, so lift always points
                    // the same way.
                    bestNormal = Vector3.Dot(hit.normal, normal) < 0 ? -hit.normal : hit.normal;
                }
            }
        }
        // Fallback: the closest collider point to a spot 0.22 above the plane. It is used only
        // when the gap is 0.005–0.26 and points along the normal.
        if (bestDistance == float.MaxValue)
        {
            var bridged = world + normal * .22f;
            var closest = tile.Collider.ClosestPoint(bridged);
            var delta = bridged - closest;
            var gap = delta.magnitude;
            // Reject raw nearest-points that would derive an in-plane normal. Accept only clearances
            // with a real gap and a usable landing along `normal`.
            if (gap < 5e-3f || gap > .26f || Mathf.Abs(Vector3.Dot(delta / gap, normal)) < .16f)
            {
                ++ProjectionMisses;
                return null;
            }
            exact = closest;
            bestNormal = delta / gap;
            if (Vector3.Dot(bestNormal, normal) < 0) bestNormal = -bestNormal;
        }
        int index = y * BloodRelief.Side + x;
        // Lifts the base vertex 0.002 off the surface so the stain does not z-fight with it.
        tile.BaseVertices[index] = NetworkEffects.ToNumerics(transform.InverseTransformPoint(exact + bestNormal * BloodProjection.Clearance));
        tile.Lift[index] = NetworkEffects.ToNumerics(transform.InverseTransformVector(bestNormal));
        var inverse = Quaternion.Inverse(rotation);
        return new Core.SurfacePoint(NetworkEffects.ToNumerics(inverse * (exact - position)), NetworkEffects.ToNumerics(inverse * bestNormal));
    }

    /// <summary>
    /// Same layout as Project, but it places vertices straight on the quantized plane without
    /// touching the collider.
    /// </summary>
    private static Core.SurfacePoint? ProjectPlanar(Tile tile, int x, int y)
    {
        var transform = tile.Collider.transform;
        var local = tile.Normal * tile.PlaneDistance + tile.U * ((tile.Key.X + x / (float)BloodRelief.Cells) * BloodField.Extent) + tile.V * ((tile.Key.Y + y / (float)BloodRelief.Cells) * BloodField.Extent);
        var rotation = transform.rotation;
        var position = transform.position;
        var world = position + rotation * local;
        var normal = rotation * tile.Normal;
        int index = y * BloodRelief.Side + x;
        tile.BaseVertices[index] = NetworkEffects.ToNumerics(transform.InverseTransformPoint(world + normal * BloodProjection.Clearance));
        tile.Lift[index] = NetworkEffects.ToNumerics(transform.InverseTransformVector(normal));
        var inverse = Quaternion.Inverse(rotation);
        return new Core.SurfacePoint(NetworkEffects.ToNumerics(inverse * (world - position)), NetworkEffects.ToNumerics(inverse * normal));
    }

    private bool RaiseSurface(Tile tile, float now)
    {
        // Records whether projection was already in progress. If it was, the triangle list may
        // have changed and must be re-uploaded.
        var advanced = tile.Projection.Pending;
        // Advance draws on the frame-wide budget and reports how much it used.
        _projectionBudget -= tile.Projection.Advance(_projectionBudget, (x, y) => Project(tile, x, y));
        if (tile.Projection.Pending) return false;
        if (tile.Projection.Triangles.Count == 0 && tile.Projection.UsePlanarFallback(tile.Field.Density,
                (x, y) => ProjectPlanar(tile, x, y)))
        {
            advanced = true;
            // Each tile is counted once, the first time it falls back.
            if (!tile.FlatFallbackReported) { ++FlatFallbackPatches; tile.FlatFallbackReported = true; }
            LastSurfaceStatus = "map patch used impact-plane fallback";
        }
        var triangles = tile.Projection.Triangles;
        // Vertices outside the projection collapse onto the first triangle's first vertex, leaving
        // zero-area triangles.
        var o = triangles.Count > 0 ? tile.BaseVertices[triangles[0]] : default;
        // Heights for the relief sampler. Reads beyond the tile use the neighbour tile's density,
        // with height computed from wetness only and no grain or rim. A missing neighbour gives 0.
        var heightAt = new Func<int, int, float>((x, y) =>
        {
            if (x >= 0 && x < BloodField.Side && y >= 0 && y < BloodField.Side) return tile.Heights[y * BloodField.Side + x];
            int nx = x < 0 ? -1 : x < BloodField.Side ? 0 : 1, ny = y < 0 ? -1 : y < BloodField.Side ? 0 : 1;
            if (!_tiles.TryGetValue(tile.Key with { X = tile.Key.X + nx, Y = tile.Key.Y + ny }, out var neighbor)) return 0;
            // Example: x = 256, y = 10 gives nx = 1, ny = 0 and index 10×256 + 0, the neighbour's
            // first column.
            var i = (y - ny * BloodField.Side) * BloodField.Side + x - nx * BloodField.Side;
            var d = neighbor.Field.Density[i];
            return BloodRelief.Height(d, BloodField.Wetness(now, neighbor.Field.FreshAt[i], Settings.DrySeconds.Value, d));
        });
        for (var y = 0; y < BloodRelief.Side; ++y) for (var x = 0; x < BloodRelief.Side; ++x)
            {
                var i = y * BloodRelief.Side + x;
                if (!tile.Projection.Valid(i)) { tile.Vertices[i] = new UnityEngine.Vector3(o.X, o.Y, o.Z); continue; }
                var height = BloodRelief.Sample(x / (float)BloodRelief.Cells, y / (float)BloodRelief.Cells, heightAt);
                var lift = tile.BaseVertices[i] + tile.Lift[i] * height;
                tile.Vertices[i] = new UnityEngine.Vector3(lift.X, lift.Y, lift.Z);
            }
        tile.Mesh.vertices = tile.Vertices;
        // Triangles are uploaded only when projection changed. Otherwise only vertex positions
        // move.
        if (advanced) tile.Mesh.triangles = triangles.ToArray();
        if (triangles.Count > 0) { tile.Mesh.RecalculateNormals(); tile.Mesh.RecalculateTangents(); }
        tile.Mesh.RecalculateBounds();
        return true;
    }

    /// <summary>
    /// Removes, then reshapes the neighbours, because their edge heights sampled this tile. The
    /// centre lookup finds nothing, since the key was just removed.
    /// </summary>
    private void Remove(Tile tile)
    {
        _tiles.Remove(tile.Key);
        _order.Remove(tile);
        tile.Dispose();
        for (var dy = -1; dy <= 1; ++dy)
            for (var dx = -1; dx <= 1; ++dx)
                if (_tiles.TryGetValue(tile.Key with { X = tile.Key.X + dx, Y = tile.Key.Y + dy }, out var near)) { near.ShapeDirty = true; Queue(near); }
    }

    /// <summary>
    /// Disposes every tile and resets all queues, counters and status, for example between levels.
    /// </summary>
    internal void Clear()
    {
        foreach (var tile in _order) tile.Dispose();
        _tiles.Clear();
        _order.Clear();
        _pending.Clear();
        _tilePending.Clear();
        _dirty.Clear();
        _scratchField = null;
        _cursor = 0;
        QueueDrops = TileCapacityDrops = ProjectionMisses = EmptyTiles = FlatFallbackPatches = 0;
        LastSurfaceStatus = "no surface hits yet";
    }

    /// <summary>
    /// One grid cell's render state. The 65536-long arrays are per texel of 256×256, and the
    /// 9409-long ones are per vertex of 97×97.
    /// </summary>
    private sealed class Tile
    {
        internal Key Key; internal Collider Collider = null!; internal GameObject Go = null!; internal Mesh Mesh = null!;
        internal Material Material = null!; internal Texture2D Texture = null!; internal Texture2D WetMap = null!; internal Texture2D NormalMap = null!;
        internal BloodField Field = null!; internal Vector3 Normal, U, V; internal float PlaneDistance;
        internal bool Queued, ShapeDirty; internal bool WasWet, EmptyReported, FlatFallbackReported;
        internal float NextRefresh;
        internal readonly BloodProjection Projection = new();
        internal readonly Color32[] Pixels = new Color32[BloodField.Side * BloodField.Side];
        internal readonly Color32[] WetPixels = new Color32[BloodField.Side * BloodField.Side];
        internal readonly Color32[] NormalPixels = new Color32[BloodField.Side * BloodField.Side];
        internal readonly float[] Grain = new float[BloodField.Side * BloodField.Side];
        internal readonly float[] Heights = new float[BloodField.Side * BloodField.Side];
        /// <summary>
        /// BaseVertices holds surface points in collider-local space. Lift holds the local
        /// direction to raise them by height.
        /// </summary>
        internal readonly System.Numerics.Vector3[] BaseVertices = new System.Numerics.Vector3[BloodRelief.VertexCount], Lift = new System.Numerics.Vector3[BloodRelief.VertexCount];
        internal readonly Vector3[] Vertices = new Vector3[BloodRelief.VertexCount];
        internal int LastRefreshFrame = -1;

        /// <summary>
        /// −1 marks grain as not yet computed.
        /// </summary>
        internal Tile() => Array.Fill(Grain, -1f);

        internal void Dispose()
        {
            if (Go) UnityEngine.Object.Destroy(Go);
            if (Mesh) UnityEngine.Object.Destroy(Mesh);
            if (Material) UnityEngine.Object.Destroy(Material);
            if (Texture) UnityEngine.Object.Destroy(Texture);
            if (WetMap) UnityEngine.Object.Destroy(WetMap);
            if (NormalMap) UnityEngine.Object.Destroy(NormalMap);
        }
    }

    public SurfaceBlood() { }

    /// <summary>
    /// Record equality makes this the dictionary key. Collider is an instance ID, Nx/Ny/Nz the
    /// quantized normal, Plane the 1/40 slice, and X/Y the 0.8-unit cell.
    /// </summary>
    private readonly record struct Key(int Collider, int Nx, int Ny, int Nz, int Plane, int X, int Y);

    /// <summary>
    /// A raw hit in the collider's local space, as queued by Paint.
    /// </summary>
    private readonly record struct Stamp(Collider Surface, Vector3 Point, Vector3 Normal, Vector3 Along,
                                        float Radius, float Length, float Amount, int Seed,
                                        BloodKind Kind, BloodStampStyle Style);

    /// <summary>
    /// One hit's share for a single cell, with its centre relative to the cell origin.
    /// </summary>
    private readonly record struct TileStamp(Key Key, Collider Surface, Vector3 Normal, Vector3 U, Vector3 V,
                                            float PlaneDistance, float CenterX, float CenterY,
                                            float Major, float Minor, float Angle, float Amount, int Seed,
                                            BloodKind Kind, BloodStampStyle Style);
}
