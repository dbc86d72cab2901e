/*
 * Works out which kind of blood a puppet bleeds by matching the surface data on its
 * ImpactProperties against BloodPalette. Resolve tries the struck collider, then the muscle's
 * colliders, then a cache, then a scan of the whole puppet.
 */
using System.Collections.Generic;
using Crimson.Core;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Crimson
{
    internal static class NpcBlood
    {
        /// <summary>
        /// Keyed by instance ID. The stored puppet reference is compared on lookup, and only
        /// recognised scan results are stored.
        /// </summary>
        private static readonly Dictionary<int, (PuppetMaster Puppet, bool Known, BloodKind Kind)> Cache = new();

        internal static bool TryImpact(ImpactProperties impact, out BloodKind kind)
        {
            kind = BloodKind.Red;
            if (!impact) return false;
            // Falls back to the cached surface data when surfaceData is unset.
            var surface = impact.surfaceData ? impact.surfaceData : impact._cachedSurfaceData;
            return BloodPalette.TrySurface(impact.SurfaceDataCard?.Barcode?.ID, surface ? surface.name : null, out kind);
        }

        internal static bool Resolve(PuppetMaster puppet, Muscle muscle, Collider collider, out BloodKind kind)
        {
            // Needs a non-null puppet and muscle. The struck collider counts only when it lies
            // under the puppet's own transform.
            if (collider && collider.transform.IsChildOf(puppet.transform) && TryImpact(collider.GetComponentInParent<ImpactProperties>(), out kind)) return true;
            if (muscle.colliders != null)
                foreach (var sibling in muscle.colliders)
                    if (sibling && TryImpact(sibling.GetComponentInParent<ImpactProperties>(), out kind)) return true;

            int id = puppet.GetInstanceID();
            if (Cache.TryGetValue(id, out var cached) && cached.Puppet == puppet) { kind = cached.Kind; return cached.Known; }
            bool known = false;
            kind = BloodKind.Red;
            // Includes inactive children, and the first non-Red match wins. Example: matches Red,
            // Red, then another kind return that kind. No match returns Red with false and is not
            // cached, so the next call scans again.
            foreach (var impact in puppet.GetComponentsInChildren<ImpactProperties>(true))
            {
                if (!TryImpact(impact, out var candidate)) continue;
                known = true;
                kind = candidate;
                if (candidate != BloodKind.Red) break;
            }
            // Clears the whole cache at 128 entries.
            if (Cache.Count >= 128) Cache.Clear();
            if (known) Cache[id] = (puppet, true, kind);
            return known;
        }

        internal static void Reset(PuppetMaster puppet) { if (puppet) Cache.Remove(puppet.GetInstanceID()); }
        internal static void Clear() => Cache.Clear();
    }
}
