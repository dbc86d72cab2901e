using System;
using System.Collections.Generic;
using BoneLib;
using Crimson.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using UnityEngine.Rendering;

namespace Crimson;

public sealed class BloodSimulation
{
    readonly List<Drop> _drops = new(360);
    readonly List<Pool> _pools = new(64);
    readonly SurfaceBlood _surface;
    readonly AudioEffects _audio;
    readonly Il2CppStructArray<RaycastHit> _hits = new(24);
    readonly Material[] _materials = new Material[4];
    readonly Vector3[] _vertices = new Vector3[360 * DropletShape.Vertices.Length];
    readonly Vector3[] _normals = new Vector3[360 * DropletShape.Vertices.Length];
    readonly int[] _indices = new int[360 * DropletShape.Indices.Length];
    readonly System.Numerics.Vector3[] _dropVertices = new System.Numerics.Vector3[DropletShape.Vertices.Length];
    readonly System.Numerics.Vector3[] _dropNormals = new System.Numerics.Vector3[DropletShape.Vertices.Length];
    GameObject? _go;
    Mesh? _mesh;
    Il2CppStructArray<int>? _triangleBuffer;
    internal int DropCount => _drops.Count;
    internal int PoolCount => _pools.Count;

    internal BloodSimulation(SurfaceBlood surface, AudioEffects audio) { _surface = surface; _audio = audio; }

    internal void Spray(Vector3 point, Vector3 direction, Vector3 normal, float damage, int owner, int? seed = null, BloodKind kind = BloodKind.Red, float amountScale = 1f)
    {
        var saved = UnityEngine.Random.state;
        try { if (seed is int s) UnityEngine.Random.InitState(s); SprayInternal(point, direction, normal, damage, owner, kind, amountScale); }
        finally { if (seed is not null) UnityEngine.Random.state = saved; }
    }

    void SprayInternal(Vector3 point, Vector3 direction, Vector3 normal, float damage,
        int owner, BloodKind kind, float amountScale)
    {
        if (!Settings.Blood.Value) return;
        if (direction.sqrMagnitude < .001f) direction = -normal;
        direction.Normalize();
        var count = HitBleeding.SprayCount(damage, Settings.Amount.Value, amountScale);
        var spray = UnityEngine.Random.Range(.14f, .38f);
        var pressure = UnityEngine.Random.Range(.9f, 1.15f);
        for (var i = 0; i < count; i++)
        {
            var baseDir = i % 5 == 0 ? normal : direction;
            var velocity = (baseDir + UnityEngine.Random.insideUnitSphere * spray).normalized * UnityEngine.Random.Range(1.6f, 7.2f) * pressure;
            var size = Mathf.Lerp(.004f, .023f, UnityEngine.Random.value * UnityEngine.Random.value);
            Add(point + baseDir * .025f, velocity, size, owner, kind, .7f);
        }
    }

    internal void Drip(Vector3 point, int owner, bool small = false, BloodKind kind = BloodKind.Red)
        => Add(point, UnityEngine.Random.insideUnitSphere * .08f + Vector3.down * .1f, small ? .006f : UnityEngine.Random.Range(.009f, .016f), owner, kind);

    internal void WoundSpray(Vector3 entry, Vector3? exit, Vector3 direction, Vector3 normal, float damage, int owner, int seed, BloodKind kind, Organ organ)
    {
        var amount = HitBleeding.Profile(organ).Spray;
        Spray(entry, -direction, normal, damage, owner, seed, kind, amount);
        if (exit is not null) Spray(exit.Value - direction * .003f, direction, direction, damage, owner, seed ^ 0x51A7, kind, amount);
    }

    void Add(Vector3 point, Vector3 velocity, float size, int owner, BloodKind kind, float visualScale = 1f)
    {
        if (!Settings.Blood.Value || _drops.Count >= Settings.MaxDrops.Value) return;
        _drops.Add(new Drop {
            Position = point,
            Velocity = velocity,
            Size = size,
            VisualSize = size * visualScale,
            Owner = owner,
            Kind = kind
        });
    }

    internal bool Trace(Vector3 from, Vector3 direction, float distance, int owner, out RaycastHit nearest)
    {
        nearest = default;
        var nearestDistance = float.MaxValue;
        var count = Physics.RaycastNonAlloc(from, direction, _hits, distance, -5, QueryTriggerInteraction.Ignore);
        for (var i = 0; i < count; i++)
        {
            var hit = _hits[i];
            var collider = hit.collider;
            if (!collider || hit.distance >= nearestDistance) continue;
            if (collider.GetComponentInParent<RigManager>() ||
                collider.GetComponentInParent<MuscleCollisionBroadcaster>() ||
                collider.GetComponentInParent<PuppetMaster>()) continue;
            nearest = hit;
            nearestDistance = hit.distance;
        }
        return nearestDistance < float.MaxValue;
    }

    internal void Smear(Vector3 point, int owner, float remaining, ref RaycastHit previous, ref bool hasContact, BloodKind kind = BloodKind.Red)
    {
        if (!Trace(point + Vector3.up * .025f, Vector3.down, .16f, owner, out var hit)) { hasContact = false; return; }
        if (hasContact && hit.collider == previous.collider && Vector3.Dot(hit.normal, previous.normal) > .96f)
        {
            var delta = hit.point - previous.point;
            var length = delta.magnitude;
            if (length > .012f && length < .6f)
            {
                var texture = (bool)hit.collider.sharedMaterial ? Mathf.Clamp01(hit.collider.sharedMaterial.dynamicFriction) : .6f;
                var stamps = Mathf.Clamp(Mathf.CeilToInt(length / .025f), 1, 16);
                for (var i = 0; i <= stamps; i++)
                {
                    var p = Vector3.Lerp(previous.point, hit.point, i / (float)stamps);
                    if (Mathf.PerlinNoise(p.x * 41f, p.z * 41f) < texture * .35f) continue;
                    if (!hit.collider.Raycast(new Ray(p + hit.normal * .04f, -hit.normal), out var carrier, .08f)) continue;
                    _surface.Paint(carrier, Mathf.Lerp(.012f, .045f, remaining) * (1f - .4f * texture), .22f * remaining,
                        delta, 1.9f, owner, kind, BloodStampStyle.Smear);
                }
            }
        }
        previous = hit; hasContact = true;
    }

    internal void FixedUpdate()
    {
        var dt = Mathf.Min(Time.fixedDeltaTime, .04f);
        for (var i = _drops.Count - 1; i >= 0; i--)
        {
            var drop = _drops[i];
            drop.Age += dt;
            drop.Velocity += Physics.gravity * dt;
            drop.Velocity *= 1f - .15f * dt;
            var step = drop.Velocity * dt;
            if (Trace(drop.Position, step.normalized, step.magnitude, drop.Owner, out var hit))
            {
                _surface.Paint(hit, drop.Size * UnityEngine.Random.Range(1.2f, 2.7f), .65f, Vector3.ProjectOnPlane(drop.Velocity, hit.normal),
                    StainShape.ImpactStretch(Vector3.Dot(drop.Velocity.normalized, hit.normal)), UnityEngine.Random.Range(0, 9000), drop.Kind, BloodStampStyle.Impact);
                if (UnityEngine.Random.value < .35f) _audio.Drip(hit.point);
                if (Settings.Pools.Value && Vector3.Dot(hit.normal, Vector3.up) > .72f) Accumulate(hit, drop.Size * 13f, drop.Kind);
                _drops.RemoveAt(i);
            }
            else
            {
                drop.Position += step;
                if (drop.Age > 3f || i >= Settings.MaxDrops.Value) _drops.RemoveAt(i);
                else _drops[i] = drop;
            }
        }
    }

    void Accumulate(RaycastHit hit, float amount, BloodKind kind)
    {
        var collider = hit.collider;
        var local = collider.transform.InverseTransformPoint(hit.point);
        Pool? existing = null;
        foreach (var pool in _pools)
        {
            if (pool.Kind == kind && pool.Collider == collider &&
                (collider.transform.TransformPoint(pool.LocalPoint) - hit.point).sqrMagnitude < .025f)
            { existing = pool; break; }
        }
        if (existing == null)
        {
            if (_pools.Count >= 64) _pools.RemoveAt(0);
            existing = new Pool { Collider = collider, LocalPoint = local, LocalNormal = collider.transform.InverseTransformDirection(hit.normal),
                Seed = UnityEngine.Random.Range(0, 9000), Kind = kind };
            _pools.Add(existing);
        }
        existing.Volume = Mathf.Min(32f, existing.Volume + amount);
        existing.Touched = Time.time;
    }

    internal void Update()
    {
        for (var i = _pools.Count - 1; i >= 0; i--)
        {
            var pool = _pools[i];
            if (!pool.Collider || !pool.Collider.gameObject.activeInHierarchy || Time.time - pool.Touched > 12f || !Settings.Pools.Value)
            { _pools.RemoveAt(i); continue; }
            pool.Radius = BloodField.Approach(pool.Radius, BloodField.PoolRadius(pool.Volume), .5f, Time.deltaTime);
            if (Time.time < pool.Next) continue;
            pool.Next = Time.time + .3f;
            var normal = pool.Collider.transform.TransformDirection(pool.LocalNormal);
            var point = pool.Collider.transform.TransformPoint(pool.LocalPoint);
            if (pool.Collider.Raycast(new Ray(point + normal * .05f, -normal), out var hit, .1f))
                _surface.Paint(hit, pool.Radius, .12f, Vector3.right, 1f, pool.Seed, pool.Kind, BloodStampStyle.Pool);
        }
        DrawDrops();
    }

    void EnsureMesh()
    {
        if (_go) return;
        _go = new GameObject("Crimson airborne blood") { layer = 2 };
        _mesh = new Mesh { name = "Crimson batched solid droplets" };
        _mesh.MarkDynamic();
        for (var i = 0; i < _materials.Length; i++)
        {
            _materials[i] = BloodMaterial.SolidDroplet();
            var shade = BloodAppearance.Sample(1f, 1f, 1f, BloodPalette.Color((BloodKind)(byte)i));
            BloodMaterial.Tint(_materials[i], new Color(shade.Red, shade.Green, shade.Blue));
        }
        _go.AddComponent<MeshFilter>().sharedMesh = _mesh;
        var renderer = _go.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = _materials;
        renderer.shadowCastingMode = ShadowCastingMode.Off;
        for (var drop = 0; drop < 360; drop++)
        {
            var vertexBase = drop * DropletShape.Vertices.Length;
            var indexBase = drop * DropletShape.Indices.Length;
            for (var index = 0; index < DropletShape.Indices.Length; index++)
                _indices[indexBase + index] = vertexBase + DropletShape.Indices[index];
        }
        _triangleBuffer = _indices;
        _mesh.vertices = _vertices;
        _mesh.subMeshCount = _materials.Length;
    }

    void DrawDrops()
    {
        if (_drops.Count == 0) { if (_go) _go.SetActive(false); return; }
        EnsureMesh();
        _go!.SetActive(true);
        Array.Fill(_vertices, _drops[0].Position);
        var writtenDrops = 0;
        for (var kind = 0; kind < _materials.Length; kind++)
        {
            var firstDrop = writtenDrops;
            foreach (var drop in _drops)
            {
                if ((byte)drop.Kind != kind) continue;
                DropletShape.Transform(NetworkEffects.N(drop.Position), NetworkEffects.N(drop.Velocity), drop.VisualSize, _dropVertices, _dropNormals);
                var vertexBase = writtenDrops++ * DropletShape.Vertices.Length;
                for (var vertex = 0; vertex < DropletShape.Vertices.Length; vertex++)
                {
                    var position = _dropVertices[vertex];
                    var normal = _dropNormals[vertex];
                    _vertices[vertexBase + vertex] = new Vector3(position.X, position.Y, position.Z);
                    _normals[vertexBase + vertex] = new Vector3(normal.X, normal.Y, normal.Z);
                }
            }
            _mesh!.SetTriangles(_triangleBuffer!, firstDrop * DropletShape.Indices.Length,
                (writtenDrops - firstDrop) * DropletShape.Indices.Length, kind, false, 0);
        }
        _mesh!.vertices = _vertices;
        _mesh.normals = _normals;
        _mesh.RecalculateBounds();
    }

    internal void Clear()
    {
        _drops.Clear(); _pools.Clear();
        if (_go) UnityEngine.Object.Destroy(_go);
        if (_mesh) UnityEngine.Object.Destroy(_mesh);
        for (var i = 0; i < _materials.Length; i++) if (_materials[i]) UnityEngine.Object.Destroy(_materials[i]);
        _go = null; _mesh = null; _triangleBuffer = null;
        for (var i = 0; i < _materials.Length; i++) _materials[i] = null!;
    }

    struct Drop { internal Vector3 Position, Velocity; internal float Size, VisualSize, Age; internal int Owner; internal BloodKind Kind; }
    sealed class Pool { internal Collider Collider = null!; internal Vector3 LocalPoint, LocalNormal; internal float Volume, Radius, Touched, Next; internal int Seed; internal BloodKind Kind; }
}
