// Stand-in for the game's player rig: body-part damage receivers pass attacks to the player's health.
using System.Runtime.CompilerServices;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;

namespace Il2CppSLZ.Marrow;

public class RigManager : MonoBehaviour { public Il2CppSLZ.VRMK.Avatar avatar; }

public class PlayerDamageReceiver : MonoBehaviour
{
    public enum BodyPart { Head, Neck, Chest, Spine, Pelvis, ArmUpperLf, ArmLowerLf, HandLf, ArmUpperRt, ArmLowerRt, HandRt, LegUpperLf, LegLowerLf, FootLf, LegUpperRt, LegLowerRt, FootRt }
    public BodyPart bodyPart;
    public Player_Health health;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReceiveAttack(Attack attack) { if (health) health.OnReceivedDamage(attack, bodyPart); }
}

public class Player_Health : MonoBehaviour
{
    /// <summary>
    /// Empty here, unlike the game, where this applies the damage to the player's health.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceivedDamage(Attack attack, PlayerDamageReceiver.BodyPart part) { }
}
