using System;
using System.Collections.Generic;
using Crimson.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace Crimson;

public sealed class SurfaceBlood
{
	private readonly record struct Key(int Collider, int Nx, int Ny, int Nz, int Plane, int X, int Y);

	private sealed class Tile
	{
		public Key Key;
		public Collider Collider;
		public GameObject Go;
		public Mesh Mesh;
		public Material Material;
		public Texture2D Texture;
		public Texture2D WetMap;
		public Texture2D NormalMap;
		public BloodField Field;
		public int LastRefreshFrame = -1;
		public readonly BloodProjection Projection = new();
		public readonly Color32[] Pixels = new Color32[256 * 256];
		public readonly Color32[] WetPixels = new Color32[256 * 256];
		public readonly Color32[] NormalPixels = new Color32[256 * 256];
		public readonly float[] Grain = new float[256 * 256];
		public readonly float[] Heights = new float[256 * 256];
		public readonly System.Numerics.Vector3[] BaseVertices = new System.Numerics.Vector3[97 * 97];
		public readonly System.Numerics.Vector3[] Lift = new System.Numerics.Vector3[97 * 97];
		public readonly Vector3[] Vertices = new Vector3[97 * 97];
		public Vector3 Normal, U, V;
		public bool Queued, ShapeDirty, WasWet;
		public float NextRefresh;
		public Tile() { Array.Fill(Grain, -1f); }
		public void Dispose()
		{
			if (Go) UnityEngine.Object.Destroy(Go);
			if (Mesh) UnityEngine.Object.Destroy(Mesh);
			if (Material) UnityEngine.Object.Destroy(Material);
			if (Texture) UnityEngine.Object.Destroy(Texture);
			if (WetMap) UnityEngine.Object.Destroy(WetMap);
			if (NormalMap) UnityEngine.Object.Destroy(NormalMap);
		}
	}

	private readonly Dictionary<Key, Tile> _tiles = new();
	private readonly List<Tile> _order = [];
	private readonly Queue<Stamp> _pending = new();
	private readonly Queue<TileStamp> _tilePending = new();
	private readonly Queue<Tile> _dirty = new();
	private int _cursor;
	private int _projectionBudget;
	private static readonly Color32 FlatNormal = new(128, 128, 255, 255);
	private BloodField _scratchField;

	private readonly record struct Stamp(Collider Surface, Vector3 Point, Vector3 Normal, Vector3 Along,
		float Radius, float Length, float Amount, int Seed, BloodKind Kind, BloodStampStyle Style);

	private readonly record struct TileStamp(Key Key, Collider Surface, Vector3 Normal, Vector3 U, Vector3 V,
		float CenterX, float CenterY, float Major, float Minor, float Angle, float Amount, int Seed, BloodKind Kind, BloodStampStyle Style);

	internal int Count => _tiles.Count;
	internal int Queued => _pending.Count + _tilePending.Count;

	internal void Paint(RaycastHit hit, float radius, float amount, Vector3 along, float length = 1f,
		int seed = 0, BloodKind kind = BloodKind.Red, BloodStampStyle style = BloodStampStyle.Impact)
	{
		if (!hit.collider || _pending.Count >= 256 || radius <= 0f) return;
		Transform surface = hit.collider.transform;
		_pending.Enqueue(new(hit.collider, surface.InverseTransformPoint(hit.point),
			surface.InverseTransformDirection(hit.normal), surface.InverseTransformDirection(along),
			Mathf.Clamp(radius, 0.003f, 0.32f), Mathf.Clamp(length, 1f, 4f), amount, seed, kind, style));
	}

	internal void Update()
	{
		_projectionBudget = 512;
		float now = UnityEngine.Time.time;

		for (int i = _order.Count - 1; i >= 0; i--)
		{
			Tile t = _order[i];
			if (!t.Collider || !t.Go || !t.Collider.gameObject.activeInHierarchy || (now - t.Field.LastPaint) >= Settings.Lifetime.Value)
				Remove(t);
		}

		for (int i = 0; i < 24 && _pending.Count > 0 && _tilePending.Count < 256; i++)
		{
			Stamp s = _pending.Dequeue();
			if (s.Surface && s.Surface.gameObject.activeInHierarchy) Split(s);
		}

		const int maxMaterialisedTilesPerFrame = 1, maxPendingTileStampsPerFrame = 48;
		int tilesCreatedThisFrame = 0;
		for (int n = 0; n < maxPendingTileStampsPerFrame && _tilePending.Count > 0; n++)
		{
			TileStamp s = _tilePending.Peek();
			if (!s.Surface || !s.Surface.gameObject.activeInHierarchy) { _tilePending.Dequeue(); continue; }
			if (!_tiles.TryGetValue(s.Key, out Tile tile))
			{
				if (_order.Count >= Settings.MaxTiles.Value) { _tilePending.Dequeue(); continue; }
				if (tilesCreatedThisFrame >= maxMaterialisedTilesPerFrame) break;

				_scratchField ??= new();
				_scratchField.Stamp(s.CenterX, s.CenterY, s.Major, s.Minor, s.Angle, s.Amount, UnityEngine.Time.time, s.Seed, s.Kind, s.Style);
				if (!_scratchField.Dirty) { _tilePending.Dequeue(); continue; }

				tile = Create(s, _scratchField);
				_scratchField = null;
				_tiles.Add(s.Key, tile);
				_order.Add(tile);
				tilesCreatedThisFrame++;
			}
			else tile.Field.Stamp(s.CenterX, s.CenterY, s.Major, s.Minor, s.Angle, s.Amount, UnityEngine.Time.time, s.Seed, s.Kind, s.Style);

			if (tile.Field.Dirty)
			{
				Queue(tile);
				int dirty = tile.Field.DirtyEdges;
				if (dirty != 0) for (int y = -1; y <= 1; y++) for (int x = -1; x <= 1; x++)
				{
					if (x == 0 && y == 0 || x == -1 && (dirty & 1) == 0 || x == 1 && (dirty & 2) == 0 ||
						y == -1 && (dirty & 4) == 0 || y == 1 && (dirty & 8) == 0) continue;
					if (_tiles.TryGetValue(tile.Key with { X = tile.Key.X + x, Y = tile.Key.Y + y }, out Tile neighbour))
					{
						neighbour.ShapeDirty = true;
						Queue(neighbour);
					}
				}
			}
			_tilePending.Dequeue();
		}

		const int maxRefreshesPerFrame = 1;
		int refreshesThisFrame = 0;
		while (_dirty.Count > 0 && refreshesThisFrame < maxRefreshesPerFrame)
		{
			Tile tile = _dirty.Dequeue();
			tile.Queued = false;
			if (!_tiles.TryGetValue(tile.Key, out Tile current) || !ReferenceEquals(tile, current) ||
				!current.Go || !current.Collider || !(tile.Field.Dirty || tile.ShapeDirty) || !current.Collider.gameObject.activeInHierarchy) continue;
			Refresh(tile);
			refreshesThisFrame++;
		}

		int scanned = 0;
		while (_order.Count > 0 && scanned++ < _order.Count && refreshesThisFrame < maxRefreshesPerFrame * 2)
		{
			_cursor %= _order.Count;
			Tile tile = _order[_cursor++];
			if (tile.LastRefreshFrame == UnityEngine.Time.frameCount) continue;
			if (!tile.Collider || !tile.Go || !tile.Collider.gameObject.activeInHierarchy || (now - tile.Field.LastPaint) > Settings.Lifetime.Value)
			{ Remove(tile); continue; }
			if (tile.Field.Dirty || tile.ShapeDirty || now >= tile.NextRefresh) { Refresh(tile); refreshesThisFrame++; }
		}
	}

	private void Split(Stamp s)
	{
		Transform transform = s.Surface.transform;
		Vector3 worldP = transform.TransformPoint(s.Point);
		Vector3 local = Quaternion.Inverse(transform.rotation) * (worldP - transform.position);
		Vector3 worldN = s.Normal.normalized;

		int snx = Mathf.RoundToInt(worldN.x * 32f), sny = Mathf.RoundToInt(worldN.y * 32f), snz = Mathf.RoundToInt(worldN.z * 32f);
		worldN = new Vector3(snx, sny, snz).normalized;
		Vector3 seed = Mathf.Abs(worldN.y) < 0.9f ? Vector3.up : Vector3.right;
		Vector3 u = Vector3.Cross(seed, worldN).normalized;
		Vector3 v = Vector3.Cross(worldN, u);
		int plane = Mathf.RoundToInt(Vector3.Dot(local, worldN) * 40f);
		float worldU = Vector3.Dot(local, u), worldV = Vector3.Dot(local, v);

		float baseRadius = s.Radius, drawRadius = Mathf.Min(0.39f, baseRadius * s.Length);
		Vector3 dir = s.Along;
		float lu = Vector3.Dot(dir, u), lv = Vector3.Dot(dir, v);
		float angle = lu * lu + lv * lv > 0.0001f ? Mathf.Atan2(lv, lu) : (s.Seed & 0xffff) * (Mathf.PI * 2f / 65536f);
		float halo = drawRadius * (s.Style == 0 ? 2.3f : 1.5f);
		int minTileX = Mathf.FloorToInt((worldU - halo) / 0.8f);
		int maxTileX = Mathf.FloorToInt((worldU + halo) / 0.8f);
		int minTileY = Mathf.FloorToInt((worldV - halo) / 0.8f);
		int maxTileY = Mathf.FloorToInt((worldV + halo) / 0.8f);
		for (int tileY = minTileY; tileY <= maxTileY; tileY++) for (int tileX = minTileX; tileX <= maxTileX; tileX++)
		{
			Key key = new(s.Surface.GetInstanceID(), snx, sny, snz, plane, tileX, tileY);
			if (_tilePending.Count < 288)
				_tilePending.Enqueue(new(key, s.Surface, worldN, u, v,
					worldU - tileX * 0.8f, worldV - tileY * 0.8f, drawRadius,
					baseRadius, angle, s.Amount, s.Seed, s.Kind, s.Style));
		}
	}

	private static Tile Create(TileStamp stamp, BloodField field)
	{
		Tile tile = new()
		{
			Key = stamp.Key, Collider = stamp.Surface, Field = field,
			Normal = stamp.Normal, U = stamp.U, V = stamp.V
		};
		tile.Go = new GameObject("Crimson surface");
		tile.Go.layer = 2;
		tile.Go.transform.SetParent(stamp.Surface.transform, false);

		var uv = new Vector2[97 * 97];
		for (int y = 0; y < 97; y++) for (int x = 0; x < 97; x++) uv[y * 97 + x] = new(x / 96f, y / 96f);

		tile.Mesh = new() { name = "Crimson raised liquid surface" };
		tile.Mesh.MarkDynamic();
		tile.Mesh.vertices = tile.Vertices;
		tile.Mesh.uv = uv;
		tile.Mesh.triangles = Array.Empty<int>();

		tile.Texture = new(256, 256, TextureFormat.RGBA32, true)
		{ name = "Crimson detailed density field", wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Trilinear, anisoLevel = 2 };
		tile.Texture.SetPixels32(tile.Pixels);
		tile.Texture.Apply(true, false);
		tile.Material = BloodMaterial.Create(tile.Texture, false);
		tile.WetMap = new(256, 256, TextureFormat.RGBA32, true, true);
		tile.NormalMap = new(256, 256, TextureFormat.RGBA32, true, true);
		tile.WetMap.wrapMode = tile.NormalMap.wrapMode = TextureWrapMode.Clamp;
		tile.WetMap.filterMode = tile.NormalMap.filterMode = FilterMode.Trilinear;
		if (tile.Material.HasProperty("_MetallicGlossMap")) { tile.Material.SetTexture("_MetallicGlossMap", tile.WetMap); tile.Material.EnableKeyword("_METALLICSPECGLOSSMAP"); }
		if (tile.Material.HasProperty("_BumpMap")) { tile.Material.SetTexture("_BumpMap", tile.NormalMap); tile.Material.EnableKeyword("_NORMALMAP"); BloodMaterial.Set(tile.Material, "_BumpScale", 0.25f); }

		tile.Go.AddComponent<MeshFilter>().sharedMesh = tile.Mesh;
		MeshRenderer renderer = tile.Go.AddComponent<MeshRenderer>();
		renderer.sharedMaterial = tile.Material;
		renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		renderer.receiveShadows = true;
		return tile;
	}

	private void Refresh(Tile tile)
	{
		float now = UnityEngine.Time.time;
		float fade = Mathf.Clamp01((Settings.Lifetime.Value - (now - tile.Field.LastPaint)) / 8f);
		bool fullTexture = tile.Field.Dirty, updateShape = fullTexture || tile.ShapeDirty || tile.WasWet;
		if (fullTexture) tile.Projection.Begin(tile.Field.Density);
		tile.WasWet = false;

		for (int i = 0; i < tile.Field.Density.Length; i++)
		{
			float density = tile.Field.Density[i];
			if (density <= 0f)
			{
				tile.Pixels[i] = tile.WetPixels[i] = new(); tile.NormalPixels[i] = FlatNormal; tile.Heights[i] = 0f; continue;
			}
			float wet = BloodField.Wetness(now, tile.Field.FreshAt[i], Settings.DrySeconds.Value, density);
			tile.Heights[i] = BloodRelief.Height(density, wet);
			tile.WasWet |= wet > 0f;
			int py = i / 256, px = i % 256;
			ref float grain = ref tile.Grain[i];
			float worldGrain = (tile.Key.X * 256 + px) * 128f / 256f;
			float worldGrain2 = (tile.Key.Y * 256 + py) * 128f / 256f;
			if (grain < 0f) grain = BloodAppearance.Grain(worldGrain, worldGrain2);
			float tonalVariation = 0.88f + 0.16f * grain;
			BloodSample sample = BloodAppearance.Sample(density, wet, tonalVariation, tile.Field.Pigment[i]);
			tile.Pixels[i] = new((byte)(255f * sample.Red), (byte)(255f * sample.Green), (byte)(255f * sample.Blue), (byte)(255f * sample.Alpha * fade));
			tile.WetPixels[i] = new(0, 0, 0, (byte)(255f * sample.Smoothness * (0.88f + 0.12f * grain)));
			// Normals depend only on density, so they are rebuilt only when the field changed.
			if (fullTexture)
			{
				float left = BloodAppearance.Thickness(tile.Field.Density[py * 256 + Math.Min(px + 1, 255)]) -
					BloodAppearance.Thickness(tile.Field.Density[py * 256 + Math.Max(0, px - 1)]);
				float down = BloodAppearance.Thickness(tile.Field.Density[Math.Min(py + 1, 255) * 256 + px]) -
					BloodAppearance.Thickness(tile.Field.Density[Math.Max(0, py - 1) * 256 + px]);
				float nx = -left * 0.08f, ny = -down * 0.08f;
				float invLength = 1f / MathF.Sqrt(nx * nx + ny * ny + 1f);
				tile.NormalPixels[i] = new((byte)(127.5f * (nx * invLength + 1f)), (byte)(127.5f * (ny * invLength + 1f)), (byte)(127.5f * (invLength + 1f)), 255);
			}
		}

		tile.Texture.SetPixels32(tile.Pixels);
		tile.Texture.Apply(true, false);
		tile.WetMap.SetPixels32(tile.WetPixels);
		tile.WetMap.Apply(true, false);
		if (fullTexture) { tile.NormalMap.SetPixels32(tile.NormalPixels); tile.NormalMap.Apply(true, false); }
		bool raised = !updateShape || RaiseSurface(tile, now);
		BloodMaterial.Set(tile.Material, "_Smoothness", 1f);
		BloodMaterial.Set(tile.Material, "_Glossiness", 1f);
		tile.NextRefresh = now + 0.65f;
		tile.ShapeDirty = !raised;
		tile.Field.Clean();
		tile.LastRefreshFrame = UnityEngine.Time.frameCount;
		if (!raised) Queue(tile);
	}

	private void Queue(Tile tile) { if (!tile.Queued) { _dirty.Enqueue(tile); tile.Queued = true; } }

	private SurfacePoint? Project(Tile tile, int x, int y)
	{
		Transform transform = tile.Collider.transform;
		Vector3 localBase = tile.Normal * (tile.Key.Plane / 40f) +
			tile.U * ((tile.Key.X + x / 96f) * 0.8f) +
			tile.V * ((tile.Key.Y + y / 96f) * 0.8f);
		Quaternion rotation = transform.rotation;
		Vector3 origin = transform.position;
		Vector3 worldBase = origin + rotation * localBase;
		Vector3 worldRayNormal = rotation * tile.Normal;
		Vector3 rayStart = worldBase + worldRayNormal * 0.12f;
		Vector3 rayDirection = -worldRayNormal;
		// Cast from just above the paint plane back through it to find the actual collider face.
		if (!tile.Collider.Raycast(new(rayStart, rayDirection), out RaycastHit hit, 0.24f) ||
			Vector3.Dot(hit.normal, worldRayNormal) <= 0.5f) return null;

		int index = y * 97 + x;
		tile.BaseVertices[index] = NetworkEffects.N(transform.InverseTransformPoint(hit.point + hit.normal * 0.002f));
		tile.Lift[index] = NetworkEffects.N(transform.InverseTransformVector(hit.normal));
		Quaternion invRotation = Quaternion.Inverse(rotation);
		return new(NetworkEffects.N(invRotation * (hit.point - origin)), NetworkEffects.N(invRotation * hit.normal));
	}

	private bool RaiseSurface(Tile tile, float now)
	{
		bool projecting = tile.Projection.Pending;
		_projectionBudget -= tile.Projection.Advance(_projectionBudget, (x, y) => Project(tile, x, y));
		if (tile.Projection.Pending) return false;

		List<int> mask = tile.Projection.Triangles;
		System.Numerics.Vector3 firstBase = mask.Count > 0 ? tile.BaseVertices[mask[0]] : new();
		Func<int, int, float> height = (x, y) =>
		{
			if (x >= 0 && x < 256 && y >= 0 && y < 256) return tile.Heights[y * 256 + x];

			// Samples outside this tile read the neighbouring tile's density.
			int dx = x < 0 ? -1 : x >= 256 ? 1 : 0, dy = y < 0 ? -1 : y >= 256 ? 1 : 0;
			if (!_tiles.TryGetValue(tile.Key with { X = tile.Key.X + dx, Y = tile.Key.Y + dy }, out Tile contributor)) return 0f;
			int index = (y - dy * 256) * 256 + x - dx * 256;
			float density = contributor.Field.Density[index];
			return BloodRelief.Height(density, BloodField.Wetness(now, contributor.Field.FreshAt[index], Settings.DrySeconds.Value, density));
		};
		for (int y = 0; y < 97; y++) for (int x = 0; x < 97; x++)
		{
			int i = y * 97 + x;
			if (!tile.Projection.Valid(i)) { tile.Vertices[i] = new(firstBase.X, firstBase.Y, firstBase.Z); continue; }
			var shell = tile.BaseVertices[i];
			float u = x / 96f, v = y / 96f;
			float h = BloodRelief.Sample(u, v, height);
			var vtx = shell + tile.Lift[i] * h;
			tile.Vertices[i] = new(vtx.X, vtx.Y, vtx.Z);
		}
		tile.Mesh.vertices = tile.Vertices;
		if (projecting) tile.Mesh.triangles = mask.ToArray();
		if (mask.Count > 0) { tile.Mesh.RecalculateNormals(); tile.Mesh.RecalculateTangents(); }
		tile.Mesh.RecalculateBounds();
		return true;
	}

	private void Remove(Tile tile)
	{
		_tiles.Remove(tile.Key);
		_order.Remove(tile);
		tile.Dispose();
		// Neighbours sampled this tile's heights along their edges, so reshape them.
		for (int y = -1; y <= 1; y++) for (int x = -1; x <= 1; x++)
			if (_tiles.TryGetValue(tile.Key with { X = tile.Key.X + x, Y = tile.Key.Y + y }, out Tile contributor))
			{ contributor.ShapeDirty = true; Queue(contributor); }
	}

	internal void Clear()
	{
		foreach (Tile tile in _order)
		{
			tile.Dispose();
		}
		_tiles.Clear();
		_order.Clear();
		_pending.Clear();
		_tilePending.Clear();
		_dirty.Clear();
		_scratchField = null;
		_cursor = 0;
	}
}
