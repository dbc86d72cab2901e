/*
 * Sorts a hit into an Organ zone and finds where a shot leaves a collider. NPC hits are sorted by
 * ragdoll muscle group, and player hits by humanoid bone. Torso hits on either are passed to
 * Torso, which builds a body frame from the hip, head and upper-arm positions. HitBleeding then
 * classifies the entry-to-end path in that frame. Exit points come from a ray cast back toward the
 * entry from beyond the collider's far side.
 */
using Crimson.Core;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;

namespace Crimson;

static class HitAnatomy
{
    internal static Organ Npc(PuppetMaster puppet, Muscle muscle, Vector3 entry, Vector3 end)
    {
        switch (muscle.props.group)
        {
            case Muscle.Group.Head: return Organ.Brain;
            case Muscle.Group.Arm: case Muscle.Group.Leg: case Muscle.Group.Tail: return Organ.SoftTissue;
            case Muscle.Group.Hand: case Muscle.Group.Foot: return Organ.Extremity;
            case Muscle.Group.Hips: case Muscle.Group.Spine:
                var animator = puppet.targetAnimator;
                // Without a humanoid animator the torso bones cannot be found, so the zone stays
                // Unknown.
                if (!animator || !animator.isHuman) return Organ.Unknown;
                // Maps an animator bone to the ragdoll muscle that targets it, so positions follow
                // the physical body. It falls back to the animator bone when no such muscle
                // exists.
                Transform Source(HumanBodyBones bone)
                {
                    var target = animator.GetBoneTransform(bone);
                    if (!target) return null;
                    foreach (var candidate in puppet.muscles)
                        if (candidate != null && candidate.target == target && candidate.transform) return candidate.transform;
                    return target;
                }
                return Torso(Source(HumanBodyBones.Hips), Source(HumanBodyBones.Head), Source(HumanBodyBones.LeftUpperArm), Source(HumanBodyBones.RightUpperArm), entry, end);
            default: return Organ.Unknown;
        }
    }
    internal static Organ Player(RigManager rig, HumanBodyBones bone, Vector3 entry, Vector3 end)
    {
        if (bone == HumanBodyBones.Head) return Organ.Brain;
        if (bone == HumanBodyBones.Neck) return Organ.Neck;
        if (bone == HumanBodyBones.LeftHand || bone == HumanBodyBones.RightHand || bone == HumanBodyBones.LeftLowerArm || bone == HumanBodyBones.RightLowerArm || bone == HumanBodyBones.LeftFoot || bone == HumanBodyBones.RightFoot) return Organ.Extremity;
        // Any remaining bone that is not part of the torso, such as an upper arm or a leg, counts
        // as soft tissue.
        if (bone != HumanBodyBones.Hips && bone != HumanBodyBones.Chest && bone != HumanBodyBones.Spine && bone != HumanBodyBones.UpperChest) return Organ.SoftTissue;
        return Torso(PlayerBleeding.Bone(rig, HumanBodyBones.Hips), PlayerBleeding.Bone(rig, HumanBodyBones.Head), PlayerBleeding.Bone(rig, HumanBodyBones.LeftUpperArm), PlayerBleeding.Bone(rig, HumanBodyBones.RightUpperArm), entry, end);
    }
    private static Organ Torso(Transform hips, Transform head, Transform left, Transform right, Vector3 entry, Vector3 end)
    {
        // All four reference transforms are needed to build the frame; if any is missing the zone
        // is Unknown.
        if (!hips || !head || !left || !right) return Organ.Unknown;
        var origin = NetworkEffects.ToNumerics(hips.position);
        // The side axis runs from the left upper arm to the right one, and a frame that cannot be
        // built gives Unknown.
        if (!HitBleeding.TryFrame(origin, NetworkEffects.ToNumerics(head.position), NetworkEffects.ToNumerics(right.position - left.position), out var up, out var side, out var forward, out var height))
            return Organ.Unknown;
        return HitBleeding.AlongPath(HitBleeding.BodyPoint(NetworkEffects.ToNumerics(entry), origin, up, side, forward, height), HitBleeding.BodyPoint(NetworkEffects.ToNumerics(end), origin, up, side, forward, height));
    }
    internal static bool Exit(Collider collider, Vector3 entry, Vector3 direction, out Vector3 exit)
    {
        exit = default;
        // Trigger, disabled and inactive colliders cannot give an exit.
        if (!collider || collider.isTrigger || !collider.enabled || !collider.gameObject.activeInHierarchy) return false;

        var width = collider.bounds.size;
        // The entry must be within 0.03 m of the collider (0.0009 is 0.03 squared); otherwise this
        // collider was not the one hit.
        if ((collider.ClosestPoint(entry) - entry).sqrMagnitude > 0.0009f) return false;
        direction = direction.normalized;
        // The cast length is the bounds diagonal plus 0.1 m, clamped to between 0.1 and 6 m; for
        // example, bounds of 0.3 by 0.4 by 0 give 0.6 m.
        var distance = Mathf.Clamp(width.magnitude + 0.1f, 0.1f, 6f);
        // Collider.Raycast tests only this collider, so a ray started beyond the far side and
        // aimed back at the entry first strikes the exit face.
        if (!collider.Raycast(new Ray(entry + direction * distance, -direction), out var backward, distance)) return false;
        if (!HitBleeding.ValidExit(NetworkEffects.ToNumerics(entry), NetworkEffects.ToNumerics(backward.point), NetworkEffects.ToNumerics(direction), NetworkEffects.ToNumerics(backward.normal), distance)) return false;
        exit = backward.point; return true;
    }
    internal static Vector3? NpcExit(Muscle muscle, Vector3 entry, Vector3 direction)
    {
        // The first collider on the muscle that yields a valid exit wins.
        if (muscle.colliders != null) foreach (var collider in muscle.colliders)
                if (Exit(collider, entry, direction, out var point)) return point;
        return null;
    }
    internal static Vector3? PlayerExit(RigManager rig, HumanBodyBones bone, Vector3 entry, Vector3 direction)
    {
        // Every damage receiver on the rig is scanned on each call, and only those whose body part
        // maps to the hit bone are tested.
        foreach (var receiver in rig.GetComponentsInChildren<PlayerDamageReceiver>())
        {
            if (!receiver || PlayerBleeding.BodyBone(receiver.bodyPart) != bone) continue;
            foreach (var collider in receiver.GetComponentsInChildren<Collider>()) if (Exit(collider, entry, direction, out var point)) return point;
        }
        return null;
    }
}
