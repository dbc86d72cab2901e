/*
 * Harmony hooks that forward game events into the running CrimsonMod instance: damage taken by NPC
 * health, attacks received by ragdoll muscles, puppet spawn, disable and resurrect, muscle joint
 * drive, explosions and the audio low-pass cutoff. Most hooks do nothing while CrimsonMod.Instance
 * is null. The explosion hooks and other mods both go through NotifyExplosion, which screens its
 * input before passing it to NetworkEffects.LocalBlast.
 */
using Crimson.Core;
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Crimson;

/// <summary>Optional integration point for other mods to report richer local explosions.</summary>
public static class CrimsonApi
{
    /// <summary>Notifies Crimson of a local damaging explosion.</summary>
    public static void NotifyExplosion(Vector3 position, float blastRadius = 8f)
    {
        // Adding the components means one NaN or infinity anywhere, or a sum that overflows, fails
        // a single finiteness check; a zero or negative radius is also dropped.
        if (!float.IsFinite(position.x + position.y + position.z + blastRadius) || blastRadius <= 0f) return;
        // Failures are logged through Report, which logs each context string only once.
        try { NetworkEffects.LocalBlast(position, blastRadius); }
        catch (Exception error) { CrimsonMod.Report("explosion hook", error); }
    }
}

/// <summary>
/// Priority.First runs this prefix ahead of other mods' prefixes on the same method.
/// </summary>
[HarmonyPatch(typeof(SubBehaviourHealth), nameof(SubBehaviourHealth.TakeDamage))]
static class DamagePatch
{
    [HarmonyPriority(Priority.First)]
    static void Prefix(SubBehaviourHealth __instance, int m, Attack attack)
    {
        if (CrimsonMod.Instance == null) return;
        // Counts every damage call, including ones Hit later rejects; Diagnostics prints this
        // count.
        CrimsonMod.Instance.HealthEvents++;
        CrimsonMod.Instance.Hit(__instance, m, attack);
    }
}

[HarmonyPatch(typeof(MuscleCollisionBroadcaster), nameof(MuscleCollisionBroadcaster.ReceiveAttack))]
static class NpcContactPatch
{
    [HarmonyPriority(Priority.First)]
    static void Prefix(MuscleCollisionBroadcaster __instance, Attack attack) => CrimsonMod.Instance?.Contact(__instance, attack);
}

[HarmonyPatch(typeof(PuppetMaster), nameof(PuppetMaster.OnPoolSpawn))]
static class RespawnPatch { static void Prefix(PuppetMaster __instance) => CrimsonMod.Instance?.Npcs.Reset(__instance); }
[HarmonyPatch(typeof(PuppetMaster), nameof(PuppetMaster.OnDisable))]
static class DespawnPatch { static void Prefix(PuppetMaster __instance) => CrimsonMod.Instance?.Npcs.Reset(__instance); }
[HarmonyPatch(typeof(BehaviourBaseNav), nameof(BehaviourBaseNav.Resurrect))]
static class ResurrectPatch { static void Prefix(BehaviourBaseNav __instance) { if (__instance.puppetMaster) CrimsonMod.Instance?.Npcs.Reset(__instance.puppetMaster); } }

[HarmonyPatch(typeof(Muscle), nameof(Muscle.MusclePdDrive))]
static class JointDrivePatch
{
    static void Prefix(Muscle __instance, ref float muscleWeightMaster)
    {
        // With no instance the null-conditional yields null, which is not true, so the prefix
        // returns; only muscles recorded as broken, with both settings on, are changed.
        if (CrimsonMod.Instance?.Npcs.BrokenMuscles.Contains(__instance.Pointer) != true
            || !Settings.Enabled.Value || !Settings.Breaks.Value)
            return;
        // Replaces the drive weight in place, because the parameter is passed by reference.
        muscleWeightMaster = FractureRules.Drive(muscleWeightMaster);
    }
}

[HarmonyPatch(typeof(SimpleExplosionForce), nameof(SimpleExplosionForce.OnEnable))]
static class ExplosionPatch
{
    /// <summary>
    /// Taking the absolute value keeps a negative radius from being rejected by NotifyExplosion.
    /// </summary>
    static void Postfix(SimpleExplosionForce __instance) => CrimsonApi.NotifyExplosion(__instance.transform.position, Mathf.Abs(__instance.radius));
}

[HarmonyPatch(typeof(Arena_Bomb), nameof(Arena_Bomb.ExplodeBomb))]
static class ArenaExplosionPatch
{
    /// <summary>
    /// This bomb exposes no radius here, so the same 8 m as NotifyExplosion's default is used.
    /// </summary>
    static void Prefix(Arena_Bomb __instance) => CrimsonApi.NotifyExplosion(__instance.transform.position, 8f);
}

/// <summary>
/// The cutoff is passed by reference, so AudioEffects can both read and replace it.
/// </summary>
[HarmonyPatch(typeof(Audio3dManager), nameof(Audio3dManager.SetLowPassFilter))]
static class MufflePatch { static void Prefix(Audio3dManager __instance, ref float lpf) => CrimsonMod.Instance?.Audio.ObserveCutoff(__instance, ref lpf); }
