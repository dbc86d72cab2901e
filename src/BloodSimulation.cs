/*
 * Simulates blood droplets and floor pools and draws the droplets. Spray, WoundSpray and Drip
 * queue droplets through Add. FixedUpdate moves each droplet under gravity and drag and traces its
 * path with Trace; a hit paints a stain through SurfaceBlood, may play a drip sound, and on
 * floor-like surfaces feeds Accumulate to grow a pool. Update repaints live pools, drops stale
 * ones and then calls DrawDrops, which writes every droplet into one shared mesh with one submesh
 * per BloodKind. Clear resets all state and destroys the Unity objects, which are rebuilt lazily
 * on the next draw.
 */
using Crimson.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Crimson;

public sealed class BloodSimulation
{
    /// <summary>
    /// Sets the size of the vertex and index buffers; the live droplet limit comes from
    /// Settings.MaxDrops instead.
    /// </summary>
    private const int MaxDrops = 360;

    private readonly List<Drop> _drops = new(MaxDrops);
    private readonly List<Pool> _pools = new(64);
    /// <summary>
    /// Shared hit buffer for RaycastNonAlloc, so a single cast reports at most 96 hits.
    /// </summary>
    private readonly Il2CppStructArray<RaycastHit> _hits = new(96);
    private readonly Material[] _materials = new Material[4];
    /// <summary>
    /// Room for every droplet's copy of DropletShape, laid out droplet by droplet.
    /// </summary>
    private readonly Vector3[] _vertices = new Vector3[MaxDrops * DropletShape.Vertices.Length];
    private readonly Vector3[] _normals = new Vector3[MaxDrops * DropletShape.Vertices.Length];
    private readonly int[] _indices = new int[MaxDrops * DropletShape.Indices.Length];
    /// <summary>
    /// Per-droplet scratch output of DropletShape.Transform, copied into the Unity-typed mesh
    /// arrays.
    /// </summary>
    private readonly System.Numerics.Vector3[] _dropVertices = new System.Numerics.Vector3[DropletShape.Vertices.Length];
    private readonly System.Numerics.Vector3[] _dropNormals = new System.Numerics.Vector3[DropletShape.Vertices.Length];
    private readonly SurfaceBlood _surface;
    private readonly AudioEffects _audio;
    private GameObject? _go;
    private Mesh? _mesh;
    /// <summary>
    /// Index data kept in the Il2Cpp array form that Mesh.SetTriangles takes, so it is built once
    /// and not every frame.
    /// </summary>
    private Il2CppStructArray<int>? _triangleBuffer;

    internal int DropCount => _drops.Count;
    internal int PoolCount => _pools.Count;
    /// <summary>
    /// These three counters report trace outcomes and are reset only by Clear.
    /// </summary>
    internal int IgnoredLayerHits { get; private set; }
    internal int UnlandedDrops { get; private set; }
    internal string LastTraceStatus { get; private set; } = "no droplet traces yet";

    internal BloodSimulation(SurfaceBlood surface, AudioEffects audio)
    {
        _surface = surface;
        _audio = audio;
    }

    /// <summary>
    /// Saves Unity's global random state and restores it afterwards, so a seeded spray always gives
    /// the same pattern without disturbing the random sequence used elsewhere. Without a seed, the
    /// global state simply carries on.
    /// </summary>
    internal void Spray(Vector3 point, Vector3 direction, Vector3 normal, float damage, int owner, int? seed = null, BloodKind kind = BloodKind.Red, float amountScale = 1f)
    {
        var original = Random.state;
        try
        {
            if (seed.HasValue) Random.InitState(seed.Value);
            SprayInternal(point, direction, normal, damage, owner, kind, amountScale);
        }
        finally
        {
            if (seed.HasValue) Random.state = original;
        }
    }

    private void SprayInternal(Vector3 point, Vector3 direction, Vector3 normal, float damage, int owner, BloodKind kind, float amountScale)
    {
        if (!Settings.Blood.Value) return;
        // A near-zero direction falls back to pointing into the surface, which keeps Normalize
        // away from a zero vector.
        if (direction.sqrMagnitude < 0.001f) direction = -normal;
        direction.Normalize();

        // Droplet count comes from the damage, the Amount setting and the organ scale. Spread and
        // speed factor are drawn once per spray, so all of its droplets share them.
        var count = HitBleeding.SprayCount(damage, Settings.Amount.Value, amountScale);
        var spread = Random.Range(0.18f, 0.5f);
        var speedScale = Random.Range(0.9f, 1.15f);
        for (var i = 0; i < count; i++)
        {
            // Every fifth droplet (i = 0, 5, 10, …) leaves along the surface normal rather than
            // the spray direction, which widens the spray.
            var line = i % 5 == 0 ? normal : direction;
            var velocity = (line + (Random.insideUnitSphere * spread)).normalized * Random.Range(1.6f, 7.2f) * speedScale;
            // Multiplying two uniform values biases sizes toward the small end: a product of 0.25
            // gives about 0.0088.
            var size = Mathf.Lerp(0.004f, 0.023f, Random.value * Random.value);
            // Starting 2.5 cm out along the launch line keeps a droplet from tracing straight into
            // the surface it came from. The 0.7 visual scale draws it smaller than the stain it
            // leaves.
            Add(point + (line * 0.025f), velocity, size, owner, kind, 0.7f);
        }
        EmitSplashFlecks(point, direction, normal, count, owner, kind);
    }

    private void EmitSplashFlecks(Vector3 point, Vector3 direction, Vector3 normal, int count, int owner, BloodKind kind)
    {
        var outward = normal.sqrMagnitude > 0.001f ? normal.normalized : -direction;
        // Crossing with a reference axis nearly parallel to outward would give a near-zero
        // tangent, so Vector3.right is used when outward is within about 26° of vertical.
        var reference = Mathf.Abs(Vector3.Dot(outward, Vector3.up)) < 0.9f ? Vector3.up : Vector3.right;
        var tangent = Vector3.Cross(outward, reference).normalized;
        var bitangent = Vector3.Cross(outward, tangent).normalized;
        // Count 10 gives 10 flecks; count 40 gives 5 + 20 = 25, clamped to 24.
        var flecks = Mathf.Clamp(5 + (count / 2), 5, 24);
        for (var i = 0; i < flecks; i++)
        {
            var angle = Random.Range(0f, MathF.PI * 2f);
            var radial = (tangent * Mathf.Cos(angle)) + (bitangent * Mathf.Sin(angle));
            // Taking the square root of a uniform value spreads the start points evenly over the
            // disc's area instead of bunching them at the centre.
            var start = point + (radial * Mathf.Lerp(0.004f, 0.028f, Mathf.Sqrt(Random.value))) + (outward * Random.Range(0.004f, 0.016f));
            var velocity = (radial * Random.Range(0.45f, 2.2f)) + (outward * Random.Range(1.2f, 4.8f));
            // Every fourth fleck also gets a push along the hit direction.
            if (i % 4 == 0) velocity += direction * Random.Range(0.15f, 0.65f);
            var size = Mathf.Lerp(0.003f, 0.010f, Random.value * Random.value);
            Add(start, velocity, size, owner, kind, 0.85f);
        }
    }

    /// <summary>
    /// A slow, mostly downward droplet with slight jitter; a small drip is fixed at 6 mm.
    /// </summary>
    internal void Drip(Vector3 point, int owner, bool small = false, BloodKind kind = BloodKind.Red) =>
        Add(point, (Random.insideUnitSphere * 0.08f) + (Vector3.down * 0.1f), small ? 0.006f : Random.Range(0.009f, 0.016f), owner, kind);

    internal void WoundSpray(Vector3 entry, Vector3? exit, Vector3 direction, Vector3 normal, float damage, int owner, int seed, BloodKind kind, Organ organ)
    {
        // The entry spray goes back against the shot. The exit spray starts 3 mm back inside the
        // exit point, goes along the shot and uses a seed changed by XOR so its pattern differs
        // from the entry's.
        var scale = HitBleeding.Profile(organ).Spray;
        Spray(entry, -direction, normal, damage, owner, seed, kind, scale);
        if (exit.HasValue) Spray(exit.Value - (direction * 0.003f), direction, direction, damage, owner, seed ^ 0x51A7, kind, scale);
    }

    private void Add(Vector3 point, Vector3 velocity, float size, int owner, BloodKind kind, float visualScale = 1f)
    {
        // New droplets are discarded silently while blood is off or the live count is at the
        // setting's limit.
        if (!Settings.Blood.Value || _drops.Count >= Settings.MaxDrops.Value) return;
        _drops.Add(new Drop { Position = point, Velocity = velocity, Size = size, VisualSize = size * visualScale, Owner = owner, Kind = kind });
    }

    /// <summary>
    /// Finds the nearest hit along the ray, skipping colliders that sit under a RigManager,
    /// MuscleCollisionBroadcaster or PuppetMaster. Default layers are tried first, and all layers
    /// only when they give nothing, which is counted in IgnoredLayerHits. The owner argument is not
    /// read.
    /// </summary>
    internal bool Trace(Vector3 from, Vector3 direction, float distance, int owner, out RaycastHit nearest)
    {
        nearest = default;
        RaycastHit candidate = default;
        var closest = float.MaxValue;

        bool Scan(int mask)
        {
            var count = Physics.RaycastNonAlloc(from, direction, _hits, distance, mask, QueryTriggerInteraction.Ignore);
            for (var i = 0; i < count; i++)
            {
                var hit = _hits[i];
                var collider = hit.collider;
                // Comparing with closest keeps only the nearest valid hit. The second scan runs
                // only after the first found nothing, so closest is still MaxValue then.
                if (!collider || hit.distance >= closest) continue;
                if (collider.GetComponentInParent<RigManager>() ||
                    collider.GetComponentInParent<MuscleCollisionBroadcaster>() ||
                    collider.GetComponentInParent<PuppetMaster>()) continue;
                candidate = hit;
                closest = hit.distance;
            }
            return closest < float.MaxValue;
        }

        var hasSurface = Scan(Physics.DefaultRaycastLayers);
        if (!hasSurface)
        {
            hasSurface = Scan(Physics.AllLayers);
            if (hasSurface)
            {
                IgnoredLayerHits++;
                LastTraceStatus = "ignored-layer surface collider found";
            }
            else LastTraceStatus = "no surface collider";
        }
        else LastTraceStatus = "surface collider found";
        if (hasSurface) nearest = candidate;
        return hasSurface;
    }

    /// <summary>
    /// Callers keep previous and hasContact between calls. Each call traces 16 cm down from 2.5 cm
    /// above the point and paints a trail from the last contact to this one; losing the surface
    /// clears hasContact, so the next trail starts fresh.
    /// </summary>
    internal void Smear(Vector3 point, int owner, float remaining, ref RaycastHit previous, ref bool hasContact, BloodKind kind = BloodKind.Red)
    {
        if (!Trace(point + Vector3.up * 0.025f, Vector3.down, 0.16f, owner, out var current))
        {
            hasContact = false;
            return;
        }

        // Smears only along one collider, with the normals within about 16° of each other (cosine
        // above 0.96).
        if (hasContact && previous.collider == current.collider && Vector3.Dot(current.normal, previous.normal) > 0.96f)
        {
            var offset = current.point - previous.point;
            var distance = offset.magnitude;
            if (distance is > 0.012f and < 0.6f)
            {
                var friction = Mathf.Clamp01(current.collider.sharedMaterial ? current.collider.sharedMaterial.dynamicFriction : 0.6f);
                // Stamps go about every 2.5 cm, including both ends: a 0.1 m move gives 4 steps
                // and 5 stamps, at 0, 0.25, 0.5, 0.75 and 1.
                var steps = Mathf.Clamp(Mathf.CeilToInt(distance / 0.025f), 1, 16);
                for (var step = 0; step <= steps; step++)
                {
                    var interpolated = Vector3.Lerp(previous.point, current.point, step / (float)steps);
                    // Perlin noise leaves gaps whose share grows with friction: friction 0.6 skips
                    // stamps where the noise is below 0.21.
                    if (Mathf.PerlinNoise(interpolated.x * 41f, interpolated.z * 41f) < friction * 0.35f) continue;
                    // A short cast against this collider alone, from 4 cm above the stamp, gives
                    // an exact surface point for the stamp. With remaining 1 and friction 0.6, its
                    // size is 0.045 × 0.76 ≈ 0.034.
                    if (current.collider.Raycast(new Ray(interpolated + (current.normal * 0.04f), -current.normal), out var exact, 0.08f))
                        _surface.Paint(exact, Mathf.Lerp(0.012f, 0.045f, remaining) * (1f - 0.4f * friction), 0.22f * remaining, offset, 1.9f, owner, kind, BloodStampStyle.Smear);
                }
            }
        }

        previous = current;
        hasContact = true;
    }

    internal void FixedUpdate()
    {
        const float Drag = 0.15f;
        // dt is capped at 0.04 s so a long physics step cannot move a droplet far in one jump.
        var dt = Mathf.Min(Time.fixedDeltaTime, 0.04f);
        // Loops backwards so RemoveAt does not skip the next droplet.
        for (var i = _drops.Count - 1; i >= 0; i--)
        {
            var drop = _drops[i];
            drop.Age += dt;
            drop.Velocity += Physics.gravity * dt;
            // Linear drag: at dt 0.02, speed keeps 1 − 0.003 = 0.997 of its value each step.
            drop.Velocity *= 1f - (Drag * dt);
            var step = drop.Velocity * dt;
            if (Trace(drop.Position, step.normalized, step.magnitude, drop.Owner, out var hit))
            {
                _surface.Paint(hit, drop.Size * Random.Range(1.2f, 2.7f), 0.65f, Vector3.ProjectOnPlane(drop.Velocity, hit.normal), StainShape.ImpactStretch(Vector3.Dot(drop.Velocity.normalized, hit.normal)), Random.Range(0, 9000), drop.Kind, BloodStampStyle.Impact);
                if (Random.value < 0.35f) _audio.Drip(hit.point);
                // Only surfaces facing up within about 44° gather pools. A 0.01 droplet adds 0.13
                // volume.
                if (Settings.Pools.Value && Vector3.Dot(hit.normal, Vector3.up) > 0.72f) Accumulate(hit, drop.Size * 13f, drop.Kind);
                _drops.RemoveAt(i);
            }
            else
            {
                drop.Position += step;
                if (drop.Age > 3f)
                {
                    UnlandedDrops++;
                    LastTraceStatus = "droplet expired without hitting a collider";
                }
                // Drops whose index is at or past the current setting are also removed, which
                // trims the list when the limit is lowered. Drop is a struct, so survivors must be
                // written back.
                if (drop.Age > 3f || i >= Settings.MaxDrops.Value) _drops.RemoveAt(i);
                else _drops[i] = drop;
            }
        }
    }

    private void Accumulate(RaycastHit hit, float amount, BloodKind kind)
    {
        var collider = hit.collider;
        // Pool points are stored in the collider's local space so pools follow moving colliders.
        var localPoint = collider.transform.InverseTransformPoint(hit.point);
        Pool? pool = null;
        foreach (var candidate in _pools)
        {
            if (candidate.Kind != kind || candidate.Collider != collider) continue;
            var candidatePoint = collider.transform.TransformPoint(candidate.LocalPoint);
            // Merges into a pool of the same kind on the same collider when it lies within about
            // 0.158 m (the square root of 0.025).
            if ((candidatePoint - hit.point).sqrMagnitude >= 0.025f) continue;
            pool = candidate;
            break;
        }
        if (pool == null)
        {
            // At 64 pools the oldest-added pool is dropped.
            if (_pools.Count >= 64) _pools.RemoveAt(0);
            pool = new Pool
            {
                Collider = collider,
                LocalPoint = localPoint,
                LocalNormal = collider.transform.InverseTransformDirection(hit.normal),
                Seed = Random.Range(0, 9000),
                Kind = kind
            };
            _pools.Add(pool);
        }
        // Volume is capped at 32; Touched resets the 12-second expiry in Update.
        pool.Volume = Mathf.Min(32f, pool.Volume + amount);
        pool.Touched = Time.time;
    }

    internal void Update()
    {
        for (var i = _pools.Count - 1; i >= 0; i--)
        {
            var pool = _pools[i];
            // A pool goes when its collider is destroyed or inactive, when nothing has fed it for
            // 12 s, or when pools are switched off.
            if (!pool.Collider || !pool.Collider.gameObject.activeInHierarchy || Time.time - pool.Touched > 12f || !Settings.Pools.Value)
            {
                _pools.RemoveAt(i);
                continue;
            }
            // Radius eases toward the size matching the current volume instead of jumping to it.
            pool.Radius = BloodField.Approach(pool.Radius, BloodField.PoolRadius(pool.Volume), 0.5f, Time.deltaTime);
            // Each pool repaints at most every 0.3 s, with a short cast back onto its collider
            // from 5 cm above the surface.
            if (Time.time < pool.Next) continue;
            pool.Next = Time.time + 0.3f;
            var worldNormal = pool.Collider.transform.TransformDirection(pool.LocalNormal);
            var worldPoint = pool.Collider.transform.TransformPoint(pool.LocalPoint);
            if (pool.Collider.Raycast(new Ray(worldPoint + (worldNormal * 0.05f), -worldNormal), out var hit, 0.1f))
                _surface.Paint(hit, pool.Radius, 0.12f, Vector3.right, 1f, pool.Seed, pool.Kind, BloodStampStyle.Pool);
        }
        DrawDrops();
    }

    private void EnsureMesh()
    {
        // Builds once. Clear resets _go so the next draw rebuilds everything.
        if (_go) return;
        // Layer 2 is Unity's built-in Ignore Raycast layer.
        _go = new GameObject("Crimson airborne blood") { layer = 2 };
        _mesh = new Mesh { name = "Crimson batched solid droplets" };
        _mesh.MarkDynamic();
        for (var kind = 0; kind < _materials.Length; kind++)
        {
            // One material per BloodKind value 0 to 3; the material index is also the submesh
            // index used in DrawDrops.
            _materials[kind] = BloodMaterial.SolidDroplet();
            var appearance = BloodAppearance.Sample(1f, 1f, 1f, BloodPalette.Color((BloodKind)kind), 0f);
            BloodMaterial.Tint(_materials[kind], new Color(appearance.Red, appearance.Green, appearance.Blue));
        }
        _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var renderer = _go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = _materials;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        for (var drop = 0; drop < MaxDrops; drop++)
        {
            var vertexBase = drop * DropletShape.Vertices.Length;
            var indexBase = drop * DropletShape.Indices.Length;
            // Every droplet slot gets DropletShape's indices shifted by its vertex base, so a run
            // of slots maps straight onto a contiguous run of indices.
            for (var i = 0; i < DropletShape.Indices.Length; i++) _indices[indexBase + i] = vertexBase + DropletShape.Indices[i];
        }
        _triangleBuffer = _indices;
        // Vertices are assigned at full size before any SetTriangles call, so every prebuilt index
        // is in range.
        _mesh.vertices = _vertices;
        _mesh.subMeshCount = _materials.Length;
    }

    private void DrawDrops()
    {
        if (_drops.Count == 0)
        {
            if (_go) _go.SetActive(false);
            return;
        }
        EnsureMesh();
        _go!.SetActive(true);
        // Unused vertex slots collapse onto a live droplet's position, so RecalculateBounds covers
        // only live droplets.
        Array.Fill(_vertices, _drops[0].Position);
        var written = 0;
        // Droplets are written grouped by kind, so each kind's triangles are one contiguous index
        // range. Example: 3 kind-0 and 2 kind-1 droplets give kind 0 slots 0–2 and kind 1 slots
        // 3–4; a kind with no droplets gets an empty submesh.
        for (var kind = 0; kind < _materials.Length; kind++)
        {
            // written counts droplet slots, not triangles; multiplying by the index count per
            // droplet gives the index offset.
            var firstTriangle = written;
            foreach (var drop in _drops)
            {
                if ((byte)drop.Kind != kind) continue;
                DropletShape.Transform(NetworkEffects.ToNumerics(drop.Position), NetworkEffects.ToNumerics(drop.Velocity), drop.VisualSize, _dropVertices, _dropNormals);
                var vertexBase = written++ * DropletShape.Vertices.Length;
            for (var i = 0; i < DropletShape.Vertices.Length; i++)
            {
                var vertex = _dropVertices[i];
                var normal = _dropNormals[i];
                _vertices[vertexBase + i] = new Vector3(vertex.X, vertex.Y, vertex.Z);
                _normals[vertexBase + i] = new Vector3(normal.X, normal.Y, normal.Z);
            }
            }
            _mesh!.SetTriangles(_triangleBuffer, firstTriangle * DropletShape.Indices.Length, (written - firstTriangle) * DropletShape.Indices.Length, kind, false, 0);
        }
        _mesh!.vertices = _vertices;
        _mesh.normals = _normals;
        _mesh.RecalculateBounds();
    }

    internal void Clear()
    {
        // Also destroys the GameObject, mesh and materials, and nulls them so EnsureMesh builds
        // new ones.
        _drops.Clear();
        _pools.Clear();
        IgnoredLayerHits = UnlandedDrops = 0;
        LastTraceStatus = "no droplet traces yet";
        if (_go) Object.Destroy(_go);
        if (_mesh) Object.Destroy(_mesh);
        for (var i = 0; i < _materials.Length; i++)
        {
            if (_materials[i]) Object.Destroy(_materials[i]);
            _materials[i] = null!;
        }
        _go = null;
        _mesh = null;
        _triangleBuffer = null;
    }

    /// <summary>
    /// Touched is the time of the last droplet that fed this pool; Next is the earliest time it may
    /// repaint.
    /// </summary>
    private sealed class Pool
    {
        internal Collider Collider = null!;
        internal Vector3 LocalPoint;
        internal Vector3 LocalNormal;
        internal float Volume;
        internal float Radius;
        internal float Touched;
        internal float Next;
        internal int Seed;
        internal BloodKind Kind;
    }
    /// <summary>
    /// Size drives stains and pool volume, and VisualSize drives the drawn droplet.
    /// </summary>
    private struct Drop { internal Vector3 Position; internal Vector3 Velocity; internal float Size; internal float VisualSize; internal float Age; internal int Owner; internal BloodKind Kind; }
}
