// Stand-in for the game's NPC ragdoll puppets: a puppet with muscles and behaviours; a muscle's collision
// broadcaster hands an attack to the puppet's health.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

namespace Il2CppSLZ.Marrow.PuppetMasta;

public class PuppetMaster : MonoBehaviour
{
    public Muscle[] muscles;
    public BehaviourBase[] behaviours;
    public Animator targetAnimator;
    public Transform targetRoot;
    public bool initiated, hasBeenDespawned;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPoolSpawn() { hasBeenDespawned = false; initiated = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable() { }
}

public class Muscle : Il2CppObjectBase
{
    public enum Group { Hips, Spine, Head, Arm, Hand, Leg, Foot, Tail }
    public class Props { public Group group; }
    public Transform transform, target;
    public Collider[] colliders;
    public Props props = new();
    /// <summary>The drive weight the last MusclePdDrive applied.</summary>
    public float lastDriveWeight = 1f;

    /// <summary>
    /// This stub only records the master weight and ignores spring and damper, whereas in
    /// PuppetMaster this method sets the muscle joint's drive from all three.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MusclePdDrive(float muscleWeightMaster, float muscleSpring, float muscleDamper) => lastDriveWeight = muscleWeightMaster;
}

public class MuscleCollisionBroadcaster : MonoBehaviour
{
    public PuppetMaster puppetMaster;
    public int muscleIndex;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveAttack(Attack attack)
    {
        if (!puppetMaster || puppetMaster.behaviours == null) return;
        foreach (var behaviour in puppetMaster.behaviours)
            if (behaviour?.TryCast<BehaviourBaseNav>()?.health is { } health) { health.TakeDamage(muscleIndex, attack); return; }
    }
}

public class BehaviourBase : MonoBehaviour { public PuppetMaster puppetMaster; }

public class BehaviourBaseNav : BehaviourBase
{
    public SubBehaviourHealth health;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Resurrect() { }
}

public class SubBehaviourHealth : Il2CppObjectBase
{
    public BehaviourBase behaviour;
    public bool isOrganic = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeDamage(int m, Attack attack) { }
}
