/*
 * Turns damage taken by players into blood effects. A Harmony prefix on
 * PlayerDamageReceiver.ReceiveAttack hands each attack to Hit, which maps the body part to a
 * humanoid bone and calls Apply. Apply filters by settings and a short per-bone repeat window,
 * sprays blood, adds piercing wounds or blunt bruises, forwards local hits over the network, and
 * records or refreshes a timed Wound keyed by rig instance ID and bone. Update then turns live
 * wounds into drips and smears at the entry and optional exit points until they expire, and Clear
 * empties both tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.PuppetMasta;
using Il2CppSLZ.VRMK;
using HarmonyLib;
using MelonLoader;
using UnityEngine;

namespace Crimson;

internal sealed class PlayerBleeding(BloodSimulation blood)
{
    /// <summary>
    /// Point and ExitPoint are kept in Anchor's local space so the bleeding follows the bone as it
    /// moves; Previous and HasContact carry smear state from one Update call to the next.
    /// </summary>
    private sealed class Wound
    {
        internal RigManager Rig;
        internal Il2CppSLZ.VRMK.Avatar Avatar;
        internal Transform Anchor;
        internal Vector3 Point;
        /// <summary>
        /// Started and Expires bound the bleed window used for the remaining fraction; Next and
        /// NextSmear are Time.time deadlines for the next drip and smear.
        /// </summary>
        internal float Started, Expires, Next, NextSmear;
        internal RaycastHit Previous;
        internal bool HasContact;
        internal Core.Organ Organ;
        internal Vector3 ExitPoint;
        internal bool HasExit, ExitContact;
        internal RaycastHit ExitPrevious;
    }
    private readonly BloodSimulation _blood = blood;
    private readonly Dictionary<(int Rig, HumanBodyBones Bone), Wound> _wounds = [];
    /// <summary>
    /// Last accepted hit per rig and bone: unscaled time, hit point in bone-local space, and
    /// sender, used to drop repeated reports of the same hit.
    /// </summary>
    private readonly Dictionary<(int Rig, HumanBodyBones Bone), (float Time, Vector3 Point, int Sender)> _seen = [];
    /// <summary>
    /// Counts hits that pass the repeat filter; ExitHits counts those that also got an exit point.
    /// </summary>
    internal int Hits;
    internal int ExitHits;
    internal Core.Organ LastOrgan;

    internal static Transform Bone(RigManager rig, HumanBodyBones bone)
    {
        // GetBoneTransform needs a humanoid animator, so any missing link or a non-human rig
        // yields null.
        if (!rig || !rig.avatar || !rig.avatar.animator || !rig.avatar.animator.isHuman) return null;
        return rig.avatar.animator.GetBoneTransform(bone);
    }

    internal bool Hit(PlayerDamageReceiver receiver, Attack attack)
    {
        if (!receiver || attack == null) return false;
        var rig = receiver.GetComponentInParent<RigManager>();
        // Falls back to searching from the health component when the receiver itself is not under
        // a RigManager.
        if (!rig && receiver.health) rig = receiver.health.GetComponentInParent<RigManager>();
        if (!rig) return false;
        return Hit(rig, receiver.bodyPart, attack);
    }

    internal bool Hit(RigManager rig, PlayerDamageReceiver.BodyPart bodyPart, Attack attack)
    {
        if (!rig || attack == null) return false;
        var t = attack.attackType;
        // Burning and freezing produce no blood but still report the hit as handled.
        if (t == AttackType.Burning || t == AttackType.Freezing) return true;
        return Apply(rig, BodyBone(bodyPart), attack.origin, attack.direction, attack.normal, attack.damage, false, System.Random.Shared.Next(), attackType: attack.attackType);
    }

    /// <summary>
    /// Matches on the enum name; any name not listed maps to Chest.
    /// </summary>
    internal static HumanBodyBones BodyBone(PlayerDamageReceiver.BodyPart bodyPart) => bodyPart.ToString() switch
    {
        "Head" => HumanBodyBones.Head,
        "Neck" => HumanBodyBones.Neck,
        "Spine" => HumanBodyBones.Spine,
        "Pelvis" => HumanBodyBones.Hips,
        "ArmUpperLf" => HumanBodyBones.LeftUpperArm,
        "ArmLowerLf" => HumanBodyBones.LeftLowerArm,
        "HandLf" => HumanBodyBones.LeftHand,
        "ArmUpperRt" => HumanBodyBones.RightUpperArm,
        "ArmLowerRt" => HumanBodyBones.RightLowerArm,
        "HandRt" => HumanBodyBones.RightHand,
        "LegUpperLf" => HumanBodyBones.LeftUpperLeg,
        "LegLowerLf" => HumanBodyBones.LeftLowerLeg,
        "FootLf" => HumanBodyBones.LeftFoot,
        "LegUpperRt" => HumanBodyBones.RightUpperLeg,
        "LegLowerRt" => HumanBodyBones.RightLowerLeg,
        "FootRt" => HumanBodyBones.RightFoot,
        _ => HumanBodyBones.Chest,
    };

    internal bool Apply(RigManager rig, HumanBodyBones bone, Vector3 point, Vector3 direction, Vector3 normal, float damage, bool remote, int seed, int sender = -1, AttackType attackType = AttackType.Piercing, Core.Organ? organ = null, Vector3? exitPoint = null)
    {
        // Disabled settings and tiny or non-finite damage return true, so false means only that no
        // bone transform could be found.
        if (CrimsonMod.Instance?.Ready != true || !Settings.Enabled.Value || !Settings.Blood.Value || !Settings.PlayerBlood.Value)
            return true;
        if (!rig || !float.IsFinite(damage) || damage <= .1f) return true;
        var transform = Bone(rig, bone);
        if (!transform) { bone = HumanBodyBones.Hips; transform = Bone(rig, bone); }
        if (!transform) return false;
        // A non-finite point or one more than 0.8 units from the bone is replaced by the bone
        // position; missing direction falls back to the rig's backward vector, and missing normal
        // to the reverse of direction.
        if (!Finite(point) || Vector3.Distance(point, transform.position) > .8f) point = transform.position;
        direction = Finite(direction) && direction.sqrMagnitude > .001f ? direction.normalized : -rig.transform.forward;
        normal = Finite(normal) && normal.sqrMagnitude > .001f ? normal.normalized : -direction;
        var key = (rig.GetInstanceID(), bone);
        var local = transform.InverseTransformPoint(point);
        if (_seen.TryGetValue(key, out var older))
        {
            // && binds tighter than ||: a repeat within 0.35 s from a different sender, or within
            // 0.012 s from anyone, is dropped if it moved under 0.02 units on the bone. A second
            // hit 0.1 s later from another sender 1 cm away gives 0.0001 < 0.0004 and is skipped.
            if (UnityEngine.Time.unscaledTime - older.Time < .35f && older.Sender != sender || UnityEngine.Time.unscaledTime - older.Time < .012f)
            {
                var travel = transform.TransformVector(local - older.Point);
                if (travel.sqrMagnitude < .02f * .02f) return true;
            }
        }
        _seen[key] = (UnityEngine.Time.unscaledTime, local, sender);
        Hits++;
        // Past 256 entries the whole table is cleared at once, which also forgets every repeat
        // window.
        if (_seen.Count > 256) _seen.Clear();
        // Remote hits use the exit point sent with them; local piercing hits compute one; other
        // attack types have none.
        Vector3? exit = remote ? exitPoint : attackType == AttackType.Piercing
            ? HitAnatomy.PlayerExit(rig, bone, point, direction) : null;
        // A supplied organ wins; otherwise it is classified from entry and exit, or the entry
        // alone.
        var resolved = organ ?? HitAnatomy.Player(rig, bone, point, exit ?? point);
        LastOrgan = resolved;
        if (exit.HasValue) ExitHits++;
        _blood.WoundSpray(point, exit, direction, normal, damage, rig.GetInstanceID(), seed, Core.BloodKind.Red, resolved);
        if (attackType == AttackType.Piercing) CrimsonMod.Instance?.Wounds.Hit(rig.gameObject, rig.avatar.transform, transform, rig, point, normal, direction, exit, seed, Core.BloodKind.Red);
        else if (attackType == AttackType.Blunt) CrimsonMod.Instance?.Wounds.BruiseHit(rig.gameObject, rig.avatar.transform, transform, rig, point, normal, seed);
        // Only local hits are broadcast, so received hits are not sent back out.
        if (!remote) NetworkEffects.PlayerHit(rig, bone, point, direction, normal, damage, seed, (int)attackType, resolved, exit);
        if (!_wounds.TryGetValue(key, out var wound))
        {
            // At 96 tracked wounds the first entry in enumeration order is dropped to make room.
            if (_wounds.Count >= 96) _wounds.Remove(_wounds.First().Key);
            wound = new();
            _wounds.Add(key, wound);
        }
        // A still-running wound on the same avatar whose organ bleeds faster is kept, though the
        // spray and network message above have already happened; a new Wound has no avatar and
        // always passes.
        if (wound.Avatar == rig.avatar && wound.Expires > UnityEngine.Time.time && Core.HitBleeding.Profile(wound.Organ).Flow > Core.HitBleeding.Profile(resolved).Flow)
            return true;
        wound.Rig = rig; wound.Avatar = rig.avatar; wound.Anchor = transform; wound.Point = transform.InverseTransformPoint(point);
        wound.Organ = resolved;
        wound.Started = UnityEngine.Time.time; wound.Expires = UnityEngine.Time.time + Core.HitBleeding.Duration(resolved, Settings.BleedSeconds.Value);
        wound.Next = UnityEngine.Time.time + Core.HitBleeding.Interval(resolved, .3f, 1f);
        // Contact flags are reset so smears restart from the new point instead of joining the old
        // trail.
        wound.HasContact = wound.ExitContact = false; wound.HasExit = exit.HasValue;
        if (exit.HasValue) wound.ExitPoint = transform.InverseTransformPoint(exit.Value);
        return true;
    }

    internal void Update()
    {
        // Iterates over a snapshot so wounds can be removed inside the loop.
        foreach (var pair in _wounds.ToArray())
        {
            var wound = pair.Value;
            // Removed when the rig or bone is destroyed, the rig is inactive, the avatar has
            // changed, the window has ended, or blood is switched off.
            if (!wound.Rig || !wound.Anchor || !wound.Rig.gameObject.activeInHierarchy || wound.Rig.avatar != wound.Avatar || Time.time >= wound.Expires || !Settings.PlayerBlood.Value || !Settings.Blood.Value)
            { _wounds.Remove(pair.Key); continue; }
            // Falls from 1 to 0 over the window: Started 10, Expires 20, time 15 gives 0.5, which
            // slows drips and thins smears.
            float remaining = Mathf.Clamp01((wound.Expires - Time.time) / (wound.Expires - wound.Started));
            Vector3 point = wound.Anchor.TransformPoint(wound.Point);
            if (Time.time >= wound.Next)
            {
                _blood.Drip(point, pair.Key.Rig, wound.Organ == Core.Organ.Extremity, Core.BloodKind.Red);
                if (wound.HasExit) _blood.Drip(wound.Anchor.TransformPoint(wound.ExitPoint), pair.Key.Rig, wound.Organ == Core.Organ.Extremity, Core.BloodKind.Red);
                wound.Next = Time.time + Core.HitBleeding.Interval(wound.Organ, UnityEngine.Random.Range(.3f, .8f), remaining);
            }
            if (Settings.Smears.Value && Time.time >= wound.NextSmear)
            {
                // Smears run at most every 0.065 s per wound.
                wound.NextSmear = Time.time + .065f;
                _blood.Smear(point, pair.Key.Rig, remaining, ref wound.Previous, ref wound.HasContact, Core.BloodKind.Red);
                if (wound.HasExit) _blood.Smear(wound.Anchor.TransformPoint(wound.ExitPoint), pair.Key.Rig, remaining, ref wound.ExitPrevious, ref wound.ExitContact, Core.BloodKind.Red);
            }
            else if (!Settings.Smears.Value) wound.HasContact = wound.ExitContact = false;
        }
    }

    static bool Finite(Vector3 v) => float.IsFinite(v.x) && float.IsFinite(v.y) && float.IsFinite(v.z);
    internal void Clear() { _wounds.Clear(); _seen.Clear(); CrimsonMod.Instance?.Wounds.ClearPlayers(); }
}

[HarmonyPatch(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack))]
internal static class PlayerBloodPatch
{
    /// <summary>
    /// Runs before other prefixes; the catch reports failures so they do not propagate into
    /// ReceiveAttack.
    /// </summary>
    [HarmonyPriority(Priority.First)]
    private static void Prefix(PlayerDamageReceiver __instance, Attack attack)
    {
        try { CrimsonMod.Instance?.Players.Hit(__instance, attack); }
        catch (Exception ex) { CrimsonMod.Report("player blood", ex); }
    }
}
