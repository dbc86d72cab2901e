/*
 * While the mod is enabled and suppression is on, Harmony prefixes stop the game's blood impacts,
 * wounds, decals and blood-named pooled effects from spawning, and count each blocked call. Update
 * disables stock blood that is already present, once, and Clear lets the next Update sweep again.
 * A separate prefix hands each attack on an impact surface to the running mod's blood handling
 * before the game's method runs.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

namespace Crimson;

/// <summary>Holds back the game's own blood while Crimson draws its own, and counts what it held back.</summary>
internal static class VanillaBlood
{
    /// <summary>
    /// The counters only grow; nothing here resets them.
    /// </summary>
    internal static int ImpactsSuppressed, WoundsSuppressed, DecalsSuppressed, PooledEffectsSuppressed;
    private static bool _swept;

    internal static bool Suppressing => CrimsonMod.Instance != null && Settings.Enabled.Value && Settings.SuppressVanillaBlood.Value;

    internal static bool IsBlood(ImpactProperties impact) => NpcBlood.TryImpact(impact, out _);

    /// <summary>Returns false (skip the game's method) and counts it while suppressing.</summary>
    internal static bool Allow(ref int counter)
    {
        if (!Suppressing) return true;
        counter++;
        return false;
    }

    /// <summary>Stock blood spawned before suppression was switched on is turned off once per level.</summary>
    internal static void Update()
    {
        // Switching suppression off rearms the sweep, so switching it on again also disables stock
        // blood spawned in between.
        if (!Settings.SuppressVanillaBlood.Value) { _swept = false; return; }
        if (_swept) return;
        _swept = true;
        foreach (var stock in UnityEngine.Object.FindObjectsOfType<StockBlood>()) if (stock) stock.gameObject.SetActive(false);
    }

    internal static void Clear() => _swept = false;
}

[HarmonyPatch(typeof(ImpactProperties), nameof(ImpactProperties.ReceiveAttack))]
static class BloodSurfacePatch
{
    [HarmonyPriority(Priority.First)]
    static void Prefix(ImpactProperties __instance, Attack attack) => CrimsonMod.Instance?.BloodImpact(__instance, attack);
}

[HarmonyPatch(typeof(ImpactProperties), nameof(ImpactProperties.SpawnBloodImpact))]
static class StockImpactPatch { static bool Prefix() => VanillaBlood.Allow(ref VanillaBlood.ImpactsSuppressed); }
[HarmonyPatch(typeof(ImpactProperties), nameof(ImpactProperties.ApplyWound))]
static class StockWoundPatch { static bool Prefix() => VanillaBlood.Allow(ref VanillaBlood.WoundsSuppressed); }
[HarmonyPatch(typeof(BloodDecals), nameof(BloodDecals.Spawn))]
static class StockDecalPatch { static bool Prefix() => VanillaBlood.Allow(ref VanillaBlood.DecalsSuppressed); }
[HarmonyPatch(typeof(EffectPool), nameof(EffectPool.Spawn))]
static class StockPoolPatch
{
    /// <summary>
    /// Names without "Blood" in any case, and a null name, pass straight through uncounted; "Blood
    /// spray" goes on to Allow.
    /// </summary>
    static bool Prefix(string name) => name?.Contains("Blood", StringComparison.OrdinalIgnoreCase) != true || VanillaBlood.Allow(ref VanillaBlood.PooledEffectsSuppressed);
}
